using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>
/// The scope add-ons of one discipline: every recommended, review or gap scope of its BOQ items,
/// with the engineer decision when one is recorded. Opening a row asks the window to show the scope
/// drawer for that item and scope.
/// </summary>
public sealed class ScopeWorkspaceControl : UserControl
{
    private readonly MainViewModel _vm;
    private readonly MepDiscipline _discipline;
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(8, 43, 88)) };
    private readonly TextBlock _summary = new() { Margin = new Thickness(0, 2, 0, 10), Foreground = new SolidColorBrush(Color.FromRgb(43, 93, 140)) };
    private readonly Button _refresh = new() { Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, SelectionMode = DataGridSelectionMode.Single };
    private bool _arabic;

    public event Action<BoqItem, string?>? OpenScopeRequested;

    public ScopeWorkspaceControl(MainViewModel vm, MepDiscipline discipline, bool arabic)
    {
        _vm = vm;
        _discipline = discipline;
        if (Application.Current?.TryFindResource("SecondaryActionButton") is Style style) _refresh.Style = style;
        _refresh.Click += async (_, _) =>
        {
            try { await _vm.RefreshScopeAsync(); }
            catch (InvalidOperationException ex) { _summary.Text = ex.Message; }
        };
        _grid.MouseDoubleClick += (_, _) => Open();
        _grid.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Open(); e.Handled = true; } };
        var header = new Grid();
        var titles = new StackPanel();
        titles.Children.Add(_title);
        titles.Children.Add(_summary);
        header.Children.Add(titles);
        header.Children.Add(_refresh);
        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(_grid);
        Content = layout;
        _vm.ScopeStateChanged += (_, _) => Dispatcher.BeginInvoke(Refresh);
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
        SetLanguage(arabic);
    }

    public void SetLanguage(bool arabic)
    {
        _arabic = arabic;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _title.Text = _discipline == MepDiscipline.Mechanical ? L("Mechanical scope add-ons", "إضافات نطاق الميكانيكا") : L("Electrical scope add-ons", "إضافات نطاق الكهرباء");
        _refresh.Content = L("Refresh recommendations", "تحديث التوصيات");
        _grid.Columns.Clear();
        Column(L("BOQ item", "بند المقايسة"), nameof(ScopeRow.Item), new DataGridLength(1.3, DataGridLengthUnitType.Star));
        Column(L("Scope", "النطاق"), nameof(ScopeRow.Scope), new DataGridLength(1, DataGridLengthUnitType.Star));
        Column(L("Status", "الحالة"), nameof(ScopeRow.Status), new DataGridLength(120));
        Column(L("Quantity", "الكمية"), nameof(ScopeRow.Quantity), new DataGridLength(110));
        Column(L("Reason", "السبب"), nameof(ScopeRow.Reason), new DataGridLength(1.4, DataGridLengthUnitType.Star));
        Refresh();
    }

    private void Refresh()
    {
        var items = _discipline == MepDiscipline.Mechanical ? _vm.MechanicalItems : _vm.ElectricalItems;
        var rows = items
            .Where(item => item.Discipline == _discipline && item.ScopeAddOns is not null)
            .SelectMany(item => item.ScopeAddOns!.Items.Select(scope => new ScopeRow(
                item,
                scope.Id,
                item.Description,
                scope.Decision?.Description is { Length: > 0 } name ? name : scope.Name,
                (scope.Decision?.Status ?? scope.SuggestedStatus).ToString(),
                ((scope.Decision?.Quantity ?? scope.RecommendedQuantity)?.ToString("N2") ?? "") + " " + (scope.Decision?.Unit is { Length: > 0 } unit ? unit : scope.Unit),
                scope.Reason)))
            .ToList();
        _grid.ItemsSource = rows;
        _summary.Text = rows.Count == 0
            ? L("No scope add-ons are recommended for the imported items.", "لا توجد إضافات نطاق موصى بها للبنود المستوردة.")
            : L($"{rows.Count:N0} scope add-on(s) · double-click to review", $"{rows.Count:N0} إضافة نطاق · انقر مرتين للمراجعة");
    }

    private void Open()
    {
        if (_grid.SelectedItem is ScopeRow row) OpenScopeRequested?.Invoke(row.Source, row.ScopeId);
    }

    private void Column(string header, string path, DataGridLength width) =>
        _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width, ElementStyle = Wrapped });

    private static readonly Style Wrapped = CreateWrapped();

    private static Style CreateWrapped()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        return style;
    }

    private string L(string english, string arabic) => _arabic ? arabic : english;

    private sealed record ScopeRow(BoqItem Source, string ScopeId, string Item, string Scope, string Status, string Quantity, string Reason);
}
