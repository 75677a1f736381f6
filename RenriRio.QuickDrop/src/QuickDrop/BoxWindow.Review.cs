/*
 * Shows a paged dialog in which the user ticks which review rows of the current job to apply. Rows
 * come 100 at a time from review-rows.json in the job folder, streamed so only the requested page
 * is kept, or from job.Rows when that file is absent. Ticks live in a set of ids that survives
 * page changes. Each page switch first copies the visible page's ticks into that set. Finishing
 * writes the set and the unchanged count back to the job, saves it and shows the job view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.LocalBridge;
namespace RenriRio.QuickDrop;

public sealed partial class BoxWindow : Window
{
    private sealed record ForegroundPart(FrameworkElement Element, RadioButton? Mode = null, bool Brand = false, bool Decorative = false, bool Fill = false);
    private sealed record ModeVisual(RadioButton Mode, FrameworkElement Indicator);

    /// <summary>
    /// Grid-bound wrapper over a ReviewRow; a conflicting row can never read as selected, either
    /// from its initial state or after the user ticks it.
    /// </summary>
    private sealed class EditableRow(ReviewRow row, bool selected)
    {
        public string Id => row.Id;
        public string Source => row.Source;
        public string Destination => row.Destination;
        public string Discipline => row.Discipline;
        public string Reason => row.Reason;
        public bool Conflict => row.Conflict;
        public bool Selected { get => chosen; set => chosen = value && !row.Conflict; }
        private bool chosen = selected && !row.Conflict;
    }

    private async void ShowReview()
    {
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, HorizontalGridLinesBrush = System.Windows.Media.Brushes.Transparent, VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent };
        void Column(string title, string property, double width)
        {
            grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new System.Windows.Data.Binding(property), IsReadOnly = true, Width = width });
        }
        Column(L("Table", "الجدول"), nameof(EditableRow.Source), 150);
        Column(L("Change", "التغيير"), nameof(EditableRow.Destination), 120);
        Column(L("Discipline", "الاختصاص"), nameof(EditableRow.Discipline), 90);
        Column(L("Reason", "السبب"), nameof(EditableRow.Reason), 520);
        var columns = new DataGridCheckBoxColumn { Header = L("Apply", "تطبيق"), Binding = new System.Windows.Data.Binding(nameof(EditableRow.Selected)), Width = 80 };
        columns.CellStyle = new Style(typeof(DataGridCell));
        columns.CellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, L("Checked rows are added to the current project. Unchecked rows are left unchanged.", "الصفوف المحددة تُضاف إلى المشروع الحالي. الصفوف غير المحددة تبقى كما هي.")));
        grid.Columns.Add(columns);
        var rows = new List<EditableRow>();
        // Seeded from the job's stored ids, so reopening the review restores earlier choices on
        // every page.
        var selected = new HashSet<string>(job.SelectedIds);
        int page = 0;
        TextBlock pageLabel = new();
        Window? dialog = null;
        async Task LoadPageAsync()
        {
            var file = Path.Combine(BridgePaths.JobFolder(job.Id), "review-rows.json");
            var pageRows = await Task.Run(async () =>
            {
                var result = new List<ReviewRow>();
                // Page index times page size gives the offset; for example page 2 skips 200 rows
                // and returns rows 200 to 299.
                int skip = page * 100;
                int count = 0;
                if (!File.Exists(file)) return job.Rows.Skip(skip).Take(100).ToList();
                using var stream = File.OpenRead(file);
                await foreach (var r in JsonSerializer.DeserializeAsyncEnumerable<ReviewRow>(stream, BridgePaths.Json))
                {
                    // Null entries are dropped before the counter increments, so page offsets
                    // count only real rows.
                    if (r is null) continue;
                    if (count++ < skip) continue;
                    result.Add(r);
                    // Stops reading as soon as the page is full, leaving the rest of the file
                    // unread.
                    if (result.Count >= 100) break;
                }
                return result;
            });
            rows = pageRows.Select(r => new EditableRow(r, selected.Contains(r.Id))).ToList();
            grid.ItemsSource = rows;
            // Ceiling division for the page total, at least 1; 250 rows gives (250 + 99) / 100 =
            // 3, and 0 rows still shows 1 / 1.
            pageLabel.Text = $"{page + 1} / {Math.Max(1, (job.TotalRows + 100 - 1) / 100)}";
        }
        void SaveReviewSelection()
        {
            // Commits the cell and then the row, so a checkbox still in edit mode pushes its value
            // into Selected before the rows are read.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            foreach (var r in rows)
            {
                // Unticked rows are removed from the set, so clearing a tick on a revisited page
                // undoes the earlier choice.
                if (r.Selected && !r.Conflict) selected.Add(r.Id); else selected.Remove(r.Id);
            }
        }
        var previous = new Button { Content = "◀" };
        var next = new Button { Content = "▶" };
        previous.Click += async (_, _) => { if (page == 0) return; SaveReviewSelection(); page--; await LoadPageAsync(); };
        // Stops when the next page would start at or past the total; with 250 rows on page 2, 300
        // >= 250 blocks the move.
        next.Click += async (_, _) => { if ((page + 1) * 100 >= job.TotalRows) return; SaveReviewSelection(); page++; await LoadPageAsync(); };
        // Closes without saving, so job.SelectedIds keeps its previous value.
        var cancel = Button(L("Cancel", "إلغاء"), () =>
        {
            dialog?.Close();
            return Task.CompletedTask;
        });
        var dialogContent = new StackPanel { Margin = new Thickness(18) };
        dialogContent.Children.Add(Title(L("Workbook review", "مراجعة المصنف")));
        dialogContent.Children.Add(new WrapPanel { Children = { previous, new TextBlock { Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center, Text = L("Page", "الصفحة") }, pageLabel, next } });
        dialogContent.Children.Add(grid);
        var ignore = Button(L("Finish review", "إنهاء المراجعة"), () =>
        {
            SaveReviewSelection();
            job.SelectedIds = selected.ToList();
            // Every row not in the set counts as unchanged; for example 250 rows with 40 ticked
            // gives 210.
            job.Unchanged = job.TotalRows - selected.Count;
            BridgePaths.Save(job);
            dialog?.Close();
            ShowJob();
            return Task.CompletedTask;
        });
        dialogContent.Children.Add(new WrapPanel { Children = { ignore, cancel } });
        // Assigned before any button can be clicked, so the close calls in the handlers find the
        // dialog.
        dialog = ApplyDialog(dialogContent);
        // The first page is loaded before Show, so the grid already has rows when the dialog
        // appears.
        await LoadPageAsync();
        dialog.Show();
    }
}
