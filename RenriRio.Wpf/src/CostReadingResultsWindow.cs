using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Import;

namespace RenriRio.Wpf;

/// <summary>
/// Shows what the batch reader found in each cost source. The engineer opens a read file's
/// preview in the mapping dialog and imports it; the last confirmed import can be undone.
/// </summary>
internal sealed class CostReadingResultsWindow : Window
{
    private readonly AppLanguage _language;
    private readonly Func<CostImportRequest, Task<CostImportResult>> _import;
    private readonly Func<IReadOnlyCollection<string>, Task> _undo;
    private readonly DataGrid _reports = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, RowHeaderWidth = 0, SelectionMode = DataGridSelectionMode.Single, Background = Brushes.White, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
    private readonly Button _review, _undoLast;
    /// <summary>
    /// Each import that returned evidence ids is pushed here, so repeated undos remove imports
    /// newest first.
    /// </summary>
    private readonly Stack<IReadOnlyList<string>> _imported = new();
    private string _project = "";

    /// <summary>
    /// Any language other than Arabic gets the English text.
    /// </summary>
    private string L(string en, string ar) => _language == AppLanguage.Arabic ? ar : en;

    private CostReadingResultsWindow(IReadOnlyList<CommercialFileReport> reports, AppLanguage language,
        Func<CostImportRequest, Task<CostImportResult>> import, Func<IReadOnlyCollection<string>, Task> undo)
    {
        _language = language; _import = import; _undo = undo;
        Title = L("Cost source reading results", "نتائج قراءة مصادر التكلفة"); Width = 980; Height = 620; MinWidth = 700; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false; Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI"); Foreground = new SolidColorBrush(Color.FromRgb(12, 46, 84));
        FlowDirection = language == AppLanguage.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var root = new Grid { Margin = new Thickness(22) };
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        root.Children.Add(new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeights.SemiBold });
        Grid.SetRow(_status, 1); root.Children.Add(_status);
        // A width of 0 makes a star column, so File and Reason share whatever width the fixed
        // columns leave.
        void Column(string en, string ar, string path, double width) =>
            _reports.Columns.Add(new DataGridTextColumn { Header = L(en, ar), Binding = new System.Windows.Data.Binding(path), Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star) });
        Column("File", "الملف", nameof(CommercialFileReport.RelativePath), 0);
        Column("Status", "الحالة", nameof(CommercialFileReport.Status), 110);
        Column("Method", "الطريقة", nameof(CommercialFileReport.Method), 110);
        Column("Read", "مقروء", nameof(CommercialFileReport.Extracted), 70);
        Column("Accepted", "مقبول", nameof(CommercialFileReport.Accepted), 80);
        Column("Review", "مراجعة", nameof(CommercialFileReport.Review), 70);
        Column("Rejected", "مرفوض", nameof(CommercialFileReport.Rejected), 75);
        Column("Reason", "السبب", nameof(CommercialFileReport.Reason), 0);
        _reports.ItemsSource = reports;
        Grid.SetRow(_reports, 2); root.Children.Add(_reports);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        _review = new Button { Content = L("Review and import…", "مراجعة واستيراد…"), MinWidth = 150, Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6) };
        _undoLast = new Button { Content = L("Undo last import", "تراجع عن آخر استيراد"), MinWidth = 150, Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6), IsEnabled = false };
        var close = new Button { Content = L("Close", "إغلاق"), MinWidth = 100, Margin = new Thickness(4), Padding = new Thickness(12, 6, 12, 6), IsCancel = true };
        actions.Children.Add(_undoLast); actions.Children.Add(_review); actions.Children.Add(close);
        Grid.SetRow(actions, 3); root.Children.Add(actions);
        Content = root;
        _review.Click += async (_, _) => await ReviewSelectedAsync();
        _undoLast.Click += async (_, _) => await UndoLastAsync();
        // Rows without a preview cannot be imported, so the button follows the selection.
        _reports.SelectionChanged += (_, _) => _review.IsEnabled = _reports.SelectedItem is CommercialFileReport { Preview: not null };
        // Double-click goes through the same checks as the button, so a row without a preview does
        // nothing.
        _reports.MouseDoubleClick += async (_, _) => await ReviewSelectedAsync();
        // Files with something read come first, so the usual case is selected already.
        _reports.SelectedItem = reports.FirstOrDefault(report => report.Preview is not null && report.Extracted > 0) ?? reports.FirstOrDefault(report => report.Preview is not null);
        // Both candidates above have a preview, so any selection here can be reviewed. With no
        // preview anywhere, the selection stays null and the button stays off.
        _review.IsEnabled = _reports.SelectedItem is not null;
        _status.Text = L($"{reports.Count:N0} file(s) read · {reports.Sum(r => r.Extracted):N0} rows · {reports.Sum(r => r.Review):N0} need review",
            $"{reports.Count:N0} ملف · {reports.Sum(r => r.Extracted):N0} سطر · {reports.Sum(r => r.Review):N0} للمراجعة");
    }

    /// <summary>
    /// The window is built synchronously, so the returned task is already complete.
    /// </summary>
    internal static Task<CostReadingResultsWindow> CreateAsync(IReadOnlyList<CommercialFileReport> reports, AppLanguage language,
        Func<CostImportRequest, Task<CostImportResult>> import, Func<IReadOnlyCollection<string>, Task> undo) =>
        Task.FromResult(new CostReadingResultsWindow(reports, language, import, undo));

    /// <summary>The project name each reviewed import starts with.</summary>
    internal void SetProjectDefault(string project) => _project = project;

    private async Task ReviewSelectedAsync()
    {
        // A row without a preview is ignored.
        if (_reports.SelectedItem is not CommercialFileReport { Preview: { } preview }) return;
        var dialog = new CostImportDialog(preview, _language) { Owner = this };
        dialog.SetIntakeDefaults(_project, "", "", null);
        // A cancelled dialog, or one without a request, imports nothing and leaves the undo stack
        // unchanged.
        if (dialog.ShowDialog() != true || dialog.Request is null) return;
        await RunAsync(async () =>
        {
            var result = await _import(dialog.Request);
            // An import with no evidence ids is not recorded, so undo never targets it.
            if (result.ImportedEvidenceIds is { Count: > 0 } ids) _imported.Push(ids);
            _status.Text = L($"{result.Imported:N0} imported · {result.NeedsReview:N0} require review · {result.Duplicates:N0} duplicates skipped",
                $"تم استيراد {result.Imported:N0} · للمراجعة {result.NeedsReview:N0} · تكرارات {result.Duplicates:N0}");
        });
    }

    private async Task UndoLastAsync()
    {
        // With nothing recorded, there is nothing to undo and the status text stays as it is.
        if (!_imported.TryPop(out var ids)) return;
        await RunAsync(async () =>
        {
            await _undo(ids);
            _status.Text = L($"{ids.Count:N0} imported row(s) removed.", $"تمت إزالة {ids.Count:N0} سطر مستورد.");
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Both buttons are off while the action runs, so a second click cannot start a parallel
        // import or undo.
        _review.IsEnabled = _undoLast.IsEnabled = false;
        // Failures land in the status line instead of escaping the async click handler.
        try { await action(); }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally
        {
            // The buttons are rebuilt from the current state rather than restored. Undo stays on
            // only while some import is still recorded.
            _review.IsEnabled = _reports.SelectedItem is CommercialFileReport { Preview: not null };
            _undoLast.IsEnabled = _imported.Count > 0;
        }
    }
}
