using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RenriRio.LocalBridge;

namespace RenriRio.QuickDrop;

public sealed partial class BoxWindow : Window
{
    private async Task ReviewAsync()
    {
        if (job is null || busy) return;
        // Ids are matched case-insensitively against the rows returned over the pipe.
        HashSet<string> selected = job.SelectedIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        DataGrid grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            EnableRowVirtualization = true, EnableColumnVirtualization = true,
            Background = Brushes.White, BorderBrush = Brush("#D1E3F9"), GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Brush("#E3EDF9"), RowHeaderWidth = 0, RowHeight = 43,
            SelectionMode = DataGridSelectionMode.Single };
        Column(grid, L("Original source", "المصدر"), "Source", 210);
        Column(grid, L("Proposed location", "المكان المقترح"), "Destination", 245);
        Column(grid, L("Discipline", "التخصص"), "Discipline", 90);
        Column(grid, L("Evidence / conflict", "الدليل / التعارض"), "Reason", 320);
        StackPanel footer = new() { Margin = new(0, 12, 0, 0) };
        footer.Children.Add(Text(L("Read-only source and validation evidence.", "المصدر وأدلة التحقق للقراءة فقط."), 12, "#536F90"));
        StackPanel pager = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        footer.Children.Add(pager);
        const int pageSize = 120;
        int page = 0; TextBlock pageLabel = Text("", 12, "#536F90", margin: new(12));
        List<EditableRow> rows = new();
        // Declared before the buttons so their Close handlers can capture it. It is assigned once
        // the shell has been built.
        Window dialog = null;
        pager.Children.Add(ActionButton("‹", () => { page = Math.Max(0, page - 1); Render(); return Task.CompletedTask; }));
        pager.Children.Add(pageLabel);
        // The last page index is (count − 1) / 120. With 250 rows, pages 0 to 2 exist, and an
        // empty list stays on page 0.
        pager.Children.Add(ActionButton("›", () => { page = Math.Min(Math.Max(0, (rows.Count - 1) / pageSize), page + 1); Render(); return Task.CompletedTask; }));
        pager.Children.Add(ActionButton(L("Close", "إغلاق"), () => { dialog?.Close(); return Task.CompletedTask; }));
        dialog = ReviewShell(L("Review source & proposed changes", "مراجعة المصدر والتغييرات"), grid, footer);
        void Render()
        {
            int end = Math.Min(rows.Count, (page + 1) * pageSize);
            grid.ItemsSource = rows.Skip(page * pageSize).Take(end - page * pageSize).ToArray();
            // Shows the index of the last visible row over the total. Page 1 of 250 reads "240 /
            // 250".
            pageLabel.Text = $"{end} / {rows.Count}";
        }
        await Task.Run(() => {
            if (string.IsNullOrWhiteSpace(source)) return;
            using PipeStream stream = new NamedPipeClientStream(".", source, PipeDirection.InOut, PipeOptions.Asynchronous);
            ((NamedPipeClientStream)stream).Connect(500);
            // Uses UTF-8 without a BOM and a single "\n"-terminated line per message. The writer
            // leaves the stream open so the reply can be read from the same pipe.
            new System.IO.StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\n", AutoFlush = true }.WriteLine(
                JsonSerializer.Serialize(new BridgeMessage { Type = "get-flagged-export-rows" }));
            using JsonDocument document = JsonDocument.Parse(stream.ReadStreamReply(256 * 1024 * 1024));
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                string id = item.GetProperty("documentElement").GetString() ?? "";
                if (!selected.Contains(id)) continue;
                string category = item.TryGetProperty("category", out JsonElement categoryValue) ? categoryValue.GetString() ?? "" : "";
                // Only selected items flagged "Needs review" or "Blocked" are listed.
                if (category != "Needs review" && category != "Blocked") continue;
                // When an explicit source text is absent or blank, it is built from the main
                // group, sub-group and detail. The destination below uses the target fields in the
                // same way.
                string pipeSource = item.TryGetProperty("source", out JsonElement sourceText) &&
                    !string.IsNullOrWhiteSpace(sourceText.GetString())
                    ? sourceText.GetString() ?? ""
                    : TextGeometry.Join(TextGeometry.Join(item.GetProperty("mainGroup").GetString() ?? "",
                        item.GetProperty("subGroup").GetString() ?? ""), item.GetProperty("detail").GetString() ?? "");
                string pipeDestination = item.TryGetProperty("destination", out JsonElement destinationText) &&
                    !string.IsNullOrWhiteSpace(destinationText.GetString())
                    ? destinationText.GetString() ?? ""
                    : TextGeometry.Join(TextGeometry.Join(item.GetProperty("targetMainGroup").GetString() ?? "",
                        item.GetProperty("targetSubGroup").GetString() ?? ""), item.GetProperty("targetDetail").GetString() ?? "");
                string reason = item.TryGetProperty("reason", out JsonElement reasonText)
                    ? reasonText.GetString() ?? ""
                    : item.GetProperty("reasons").EnumerateArray().FirstOrDefault().GetString() ?? "";
                // Line breaks are flattened to spaces so each row keeps its fixed 43-unit height.
                rows.Add(new(id, pipeSource.Replace("\r", " ").Replace("\n", " "),
                    pipeDestination.Replace("\r", " ").Replace("\n", " "),
                    (item.TryGetProperty("discipline", out JsonElement discipline) ? discipline.GetString() : null) ?? "Other",
                    reason));
            }
        });
        // A placeholder row keeps the dialog from opening empty when nothing matches.
        if (rows.Count == 0) rows.Add(new("", L("No reviewable source changes in this run.", "لا توجد تغييرات مصدر للمراجعة في هذا التشغيل."), "", "", ""));
        Render(); dialog.ShowDialog();
    }
}
