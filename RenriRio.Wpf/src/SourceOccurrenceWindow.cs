/*
 * Shows one source occurrence in a read-only window. On load it first asks
 * SourceWorkbookNavigation to open the exact source location, and closes itself if that succeeds.
 * Otherwise it shows the returned message and, when the file exists, reads the sheet through
 * OpenXmlWorkbookProbeService and highlights the occurrence's row and description cell in the
 * embedded preview. A cancellation source tied to the Closed event stops the read and prevents
 * updates after the window closes.
 */
using System;
using System.Linq;
using System.Threading;
using RenriRio.Core.Domain;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Controls;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Wpf;

internal sealed class SourceOccurrenceWindow : Window
{
    private readonly SourceOccurrence source;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) };
    private readonly CompanySheetPreview preview = new();
    /// <summary>
    /// Cancelled from Closed, then checked after the navigation await and passed to the workbook
    /// read, so work that is still running after closing does not touch the window.
    /// </summary>
    private readonly CancellationTokenSource closed = new();
    internal SourceOccurrenceWindow(SourceOccurrence occurrence, bool arabic)
    {
        source = occurrence;
        Title = arabic ? "المصدر الأصلي — للقراءة فقط" : "Original source — read only"; Width = 1050; Height = 680; MinWidth = 620; MinHeight = 400; MaxWidth = SystemParameters.WorkArea.Width; MaxHeight = SystemParameters.WorkArea.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false; Background = System.Windows.Media.Brushes.White;
        DockPanel root = new() { Margin = new Thickness(18), FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        // Forced left-to-right whatever the arabic flag is, so the file path, sheet, row and
        // quantity keep their order in a right-to-left layout.
        TextBlock file = new() { Text = $"{source.SourceFile}\n{source.SourceSheet} · Row {source.SourceRow} · Qty {source.Quantity} {source.OriginalUnit}", TextWrapping = TextWrapping.Wrap, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.MidnightBlue, FlowDirection = FlowDirection.LeftToRight };
        DockPanel.SetDock(file, Dock.Top); root.Children.Add(file);
        DockPanel.SetDock(status, Dock.Top); root.Children.Add(status);
        // Null notes become an empty sequence, which leaves an empty text block rather than
        // failing.
        TextBlock notes = new() { Text = string.Join("\n", (source.SourceNotes ?? Array.Empty<SourceItemNote>()).Select(note => $"{note.Text} [{note.CellReference} · {note.Kind}]")), Foreground = System.Windows.Media.Brushes.Firebrick, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,10) };
        DockPanel.SetDock(notes, Dock.Top); root.Children.Add(notes);
        Button close = new() { Content = arabic ? "إغلاق" : "Close", MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,10,0,0) };
        close.SetResourceReference(System.Windows.Controls.Control.StyleProperty, "PrimaryActionButton"); close.Click += (_, _) => Close(); DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
        // Added last so the DockPanel's default last-child fill gives the preview the space left
        // between the header blocks and the close button.
        root.Children.Add(preview);
        Content = root;
        Closed += (_, _) => closed.Cancel();
        Loaded += async (_, _) =>
        {
            try
            {
                status.Text = arabic ? "جار فتح موضع المصدر للقراءة فقط…" : "Opening exact source read-only…";
                (bool ok, string message) = await SourceWorkbookNavigation.OpenAsync(source);
                // The window may have closed while navigation was awaited; returning here avoids
                // closing it twice or writing to its status.
                if (closed.IsCancellationRequested) return;
                if (ok) { Close(); return; }
                status.Text = message + "\n" + (arabic ? "معاينة مستقلة للقراءة فقط؛ لا تعدّل المصدر." : "Independent read-only preview; the original is not modified.");
                if (!System.IO.File.Exists(source.SourceFile)) return;
                // Reads at least 50 rows, or five past the source row, so row 120 reads 125 rows.
                // It reads at least 128 columns, or more when the description column lies further
                // right.
                WorkbookData data = await new OpenXmlWorkbookProbeService().ReadAsync(source.SourceFile, new[] { source.SourceSheet }, System.Math.Max(50, source.SourceRow + 5), System.Math.Max(128, source.SourceDescriptionColumn), closed.Token);
                if (!data.Succeeded) throw new System.IO.IOException(data.FailureReason);
                WorkbookSheetData sheet = data.Sheets.SingleOrDefault(value => value.Name == source.SourceSheet) ?? throw new System.IO.IOException("Exact source worksheet not found.");
                // The exact row must be present; no nearby row is used in its place.
                if (!sheet.Rows.Any(row => row.RowIndex == source.SourceRow)) throw new System.IO.IOException("Exact source row not found; no replacement row was selected.");
                // A description column of 0 or below is clamped to 1; the highlighted range is
                // that single cell on the source row.
                int descriptionColumn = System.Math.Max(1, source.SourceDescriptionColumn);
                preview.Show(sheet, new CompanyRange(source.SourceRow, source.SourceRow, descriptionColumn, descriptionColumn));
            }
            catch (OperationCanceledException) { }
            catch (System.Exception ex) { status.Text = ex.Message; }
        };
    }
}
