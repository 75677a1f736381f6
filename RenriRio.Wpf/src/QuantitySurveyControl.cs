using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>
/// The Quantity Survey page: the QS worksheet of the imported packages (mechanical, electrical
/// and the source views) with its item ticks, its search, manual rows, undo and focus mode, and the
/// export setup that generates the quantity survey workbooks (all packages or the ticked items).
/// Everything it shows is bound to a QuantitySurveyViewModel.
/// </summary>
public sealed class QuantitySurveyControl : UserControl
{
    /// <summary>
    /// Null until SetViewModel runs. Every handler reads it when it fires, so the ones wired in the
    /// constructor pick up a model set later.
    /// </summary>
    private QuantitySurveyViewModel? _model;
    /// <summary>
    /// The grid's own headers are hidden because the QsWorksheetHeader docked above it draws them.
    /// Read-only covers the text cells only; the tick's template checkbox still writes through its
    /// binding.
    /// </summary>
    private readonly DataGrid _rows = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        IsReadOnly = true,
        HeadersVisibility = DataGridHeadersVisibility.None,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        SelectionMode = DataGridSelectionMode.Extended,
        Background = Brushes.White
    };

    public QuantitySurveyControl()
    {
        Background = new SolidColorBrush(Color.FromRgb(239, 246, 255));
        // This binds through DataContext, which SetViewModel sets, so the page keeps its default
        // direction until then.
        SetBinding(FlowDirectionProperty, new Binding(nameof(QuantitySurveyViewModel.Direction)));
        // Column A of the header: the item tick, which item rows carry (headers have no source).
        var tick = new FrameworkElementFactory(typeof(CheckBox));
        // Based on the application's QsItemCheck style when one is found; without it, the trigger
        // is added to an unstyled checkbox.
        var tickStyle = new Style(typeof(CheckBox), Application.Current?.TryFindResource("QsItemCheck") as Style);
        var noSource = new DataTrigger { Binding = new Binding(nameof(QuantitySurveyDisplayRow.Source)), Value = null };
        // Hidden rather than Collapsed, so header rows keep the cell's space and the column stays
        // aligned.
        noSource.Setters.Add(new Setter(VisibilityProperty, Visibility.Hidden));
        tickStyle.Triggers.Add(noSource);
        tick.SetValue(StyleProperty, tickStyle);
        tick.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(QuantitySurveyDisplayRow.ItemSelected)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // The gutter under the header's "1": each row's worksheet number.
        _rows.Columns.Add(new DataGridTextColumn { Binding = new Binding(nameof(QuantitySurveyDisplayRow.RowNumber)), Width = new DataGridLength(38) });
        // Column order is relied on: SetViewModel skips these two (number, tick) and binds widths
        // to the next five in order.
        _rows.Columns.Add(new DataGridTemplateColumn { Width = new DataGridLength(38), CellTemplate = new DataTemplate { VisualTree = tick } });
        // These widths hold only until SetViewModel binds them to the model. Quantity shows two
        // decimals with group separators, e.g. 1234.5 as "1,234.50" under an English culture.
        foreach (var (path, width) in new[] { ("Code", new DataGridLength(110)), ("Text", new DataGridLength(1, DataGridLengthUnitType.Star)), ("Unit", new DataGridLength(82)), ("Quantity", new DataGridLength(118)), ("Location", new DataGridLength(182)) })
            _rows.Columns.Add(new DataGridTextColumn { Binding = new Binding(path) { StringFormat = path == "Quantity" ? "N2" : null }, Width = width });
        _rows.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(QuantitySurveyViewModel.Rows)));
        // Acts on the selected row, which the first click of the double-click sets; rows with a
        // null or empty GroupKey are ignored.
        _rows.MouseDoubleClick += (_, _) => { if (_rows.SelectedItem is QuantitySurveyDisplayRow { GroupKey.Length: > 0 } row) _model?.ToggleGroup(row.GroupKey); };

        var title = Text(nameof(QuantitySurveyViewModel.Title), 26, FontWeights.SemiBold);
        var subtitle = Text(nameof(QuantitySurveyViewModel.Subtitle), 13, FontWeights.Normal);
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(title);
        header.Children.Add(subtitle);
        // The header and the export panel follow the same property, so they show and hide
        // together.
        header.SetBinding(VisibilityProperty, new Binding(nameof(QuantitySurveyViewModel.PageChromeVisibility)));

        var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Tab numbers 0 and 1 are written to the model's Tab; the highlight comes from the
        // matching QsActive flag, not from the click.
        tools.Children.Add(TabButton(nameof(QuantitySurveyViewModel.MechanicalLabel), nameof(QuantitySurveyViewModel.MechanicalQsActive), 0));
        tools.Children.Add(TabButton(nameof(QuantitySurveyViewModel.ElectricalLabel), nameof(QuantitySurveyViewModel.ElectricalQsActive), 1));
        var search = new TextBox { Width = 280, MinHeight = 32, Margin = new Thickness(12, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        search.SetBinding(TextBox.TextProperty, new Binding(nameof(QuantitySurveyViewModel.Search)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        search.SetBinding(ToolTipProperty, new Binding(nameof(QuantitySurveyViewModel.SearchLabel)));
        tools.Children.Add(search);
        tools.Children.Add(Action(nameof(QuantitySurveyViewModel.AddLabel), () => AddManual()));
        tools.Children.Add(Action(nameof(QuantitySurveyViewModel.UndoLabel), () => _model?.Undo()));
        tools.Children.Add(Action(nameof(QuantitySurveyViewModel.RemoveLabel), () => RemoveSelected()));
        tools.Children.Add(Action(nameof(QuantitySurveyViewModel.FocusLabel), () => _model?.ToggleFocusMode()));

        var worksheet = new DockPanel();
        var columns = new QsWorksheetHeader();
        // Ticks every visible item row, or unticks them when all are already ticked; a mixed or
        // unknown state (anything but true) ticks.
        columns.SelectAllRequested += () => _model?.SelectItems(_model.Rows.Where(row => row.Source is not null).Select(row => row.Source!), _model.VisibleItemsChecked != true);
        // A negative column clears the active mark.
        columns.ColumnChosen += column => columns.MarkActiveColumn(column >= 0 ? column : null);
        columns.FilterRequested += (column, anchor) =>
        {
            // The column's filter text, applied on Enter; an empty text clears it.
            var text = new TextBox { Width = 200, Text = _model?.ColumnFilter(column) ?? "" };
            // Opens at once beside the header cell; a click outside closes it without applying the
            // text.
            var popup = new Popup { PlacementTarget = anchor, StaysOpen = false, Child = text, IsOpen = true };
            text.KeyDown += (_, e) => { if (e.Key != Key.Enter) return; _model?.SetColumnFilter(column, text.Text); popup.IsOpen = false; };
            text.Focus();
        };
        DockPanel.SetDock(columns, Dock.Top);
        worksheet.Children.Add(columns);
        var footer = Text(nameof(QuantitySurveyViewModel.Footer), 12, FontWeights.Normal);
        DockPanel.SetDock(footer, Dock.Bottom);
        worksheet.Children.Add(footer);
        // Added last, so it fills the space left between the header and the footer.
        worksheet.Children.Add(_rows);
        // The header's width and its star column follow the worksheet's width.
        worksheet.SizeChanged += (_, e) => _model?.SetViewportWidth(e.NewSize.Width);

        var export = new StackPanel { Width = 300, Margin = new Thickness(16, 0, 0, 0) };
        export.SetBinding(VisibilityProperty, new Binding(nameof(QuantitySurveyViewModel.PageChromeVisibility)));
        export.Children.Add(Text(nameof(QuantitySurveyViewModel.ExportTitle), 16, FontWeights.SemiBold));
        export.Children.Add(Text(nameof(QuantitySurveyViewModel.ProjectLabel), 12, FontWeights.Normal));
        export.Children.Add(Field(nameof(QuantitySurveyViewModel.ProjectName)));
        export.Children.Add(Text(nameof(QuantitySurveyViewModel.SaveLabel), 12, FontWeights.Normal));
        export.Children.Add(Field(nameof(QuantitySurveyViewModel.SaveLocation)));
        // The label is shown as text, not used as a binding path. A cancelled Browse leaves the
        // save location as it was.
        export.Children.Add(Action("…", () => { if (_model?.Browse() is { } folder) _model.SaveLocation = folder; }, literal: true));
        var open = new CheckBox { Margin = new Thickness(0, 8, 0, 8) };
        open.SetBinding(ContentProperty, new Binding(nameof(QuantitySurveyViewModel.OpenLabel)));
        open.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(QuantitySurveyViewModel.OpenOutputFolder)));
        export.Children.Add(open);
        var generate = Action(nameof(QuantitySurveyViewModel.GenerateLabel), async () => await GenerateAsync());
        generate.SetBinding(IsEnabledProperty, new Binding(nameof(QuantitySurveyViewModel.CanGenerate)));
        if (Application.Current?.TryFindResource("PrimaryActionButton") is Style primary) generate.Style = primary;
        export.Children.Add(generate);
        var exportSelected = Action(nameof(QuantitySurveyViewModel.ExportSelectedLabel), async () => await GenerateAsync(selectedItems: true));
        exportSelected.SetBinding(IsEnabledProperty, new Binding(nameof(QuantitySurveyViewModel.CanExportSelected)));
        export.Children.Add(exportSelected);
        export.Children.Add(Text(nameof(QuantitySurveyViewModel.Status), 12, FontWeights.Normal));

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition());
        // The worksheet takes the remaining width; the export panel keeps its fixed 300.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(worksheet);
        Grid.SetColumn(export, 1);
        body.Children.Add(export);
        var page = new DockPanel { Margin = new Thickness(24, 20, 24, 16) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(tools, Dock.Top);
        page.Children.Add(header);
        page.Children.Add(tools);
        page.Children.Add(body);
        Content = page;
    }

    public void SetViewModel(QuantitySurveyViewModel model)
    {
        _model = model;
        DataContext = model;
        // The five field columns take the header's widths, so a resize or auto-fit moves both.
        foreach (var (column, width) in _rows.Columns.Skip(2).Zip(new[] { nameof(model.CodeWidth), nameof(model.DescriptionWidth), nameof(model.UnitWidth), nameof(model.QuantityWidth), nameof(model.LocationWidth) }))
            BindingOperations.SetBinding(column, DataGridColumn.WidthProperty, new Binding(width) { Source = model, Converter = new ColumnWidth() });
        // Called after the width bindings are in place, so the first rows appear with the model's
        // widths.
        model.Refresh();
    }

    /// <summary>Shows the packages of a new import from the top of the worksheet.</summary>
    public void ShowImportedData()
    {
        _model?.Refresh(forcePresentation: true);
        // Skipped when the worksheet is empty.
        if (_rows.Items.Count > 0) _rows.ScrollIntoView(_rows.Items[0]);
    }

    /// <summary>Worksheet keys of the page: undo, redo and delete of the selected rows.</summary>
    public bool HandleSelectionKey(KeyEventArgs e)
    {
        // Keys typed into a text box (search, filter, manual form) stay with it, so Ctrl+Z and
        // Delete there edit the text.
        if (_model is null || e.OriginalSource is TextBox) return false;
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool handled = e.Key switch
        {
            Key.Z when control => _model.Undo(),
            Key.Y when control => _model.Redo(),
            Key.Delete => RemoveSelected() > 0,
            _ => false
        };
        // The OR keeps a true already set by an earlier handler.
        e.Handled |= handled;
        return handled;
    }

    /// <summary>Leaves full-screen focus mode; false when the page was not in it.</summary>
    public bool RestoreFocusMode()
    {
        // Also false when no model is set.
        if (_model is not { IsFocusMode: true }) return false;
        _model.ToggleFocusMode();
        return true;
    }

    /// <summary>
    /// The selection is copied first, because removing rows changes the grid's selected items.
    /// Returns 0 when there is no model.
    /// </summary>
    private int RemoveSelected() => _model?.Remove(_rows.SelectedItems.OfType<QuantitySurveyDisplayRow>().ToArray()) ?? 0;

    /// <summary>
    /// The manual-row form under the pointer: code, description, unit and quantity, added to the
    /// package and hierarchy ManualContext takes from the selected row.
    /// </summary>
    private void AddManual()
    {
        if (_model is not { } model) return;
        // Taken when the form opens, so later selection changes do not move where the row is
        // added.
        var context = model.ManualContext(_rows.SelectedItems.OfType<QuantitySurveyDisplayRow>());
        var fields = new[] { new TextBox(), new TextBox(), new TextBox(), new TextBox() };
        var form = new StackPanel { Width = 260, Margin = new Thickness(10), DataContext = model };
        foreach (var (label, field) in new[] { nameof(QuantitySurveyViewModel.CodeLabel), nameof(QuantitySurveyViewModel.ItemLabel), nameof(QuantitySurveyViewModel.UnitLabel), nameof(QuantitySurveyViewModel.QuantityLabel) }.Zip(fields))
        { form.Children.Add(Text(label, 12, FontWeights.Normal)); form.Children.Add(field); }
        var popup = new Popup { Placement = PlacementMode.MousePoint, StaysOpen = false, Child = new Border { Background = Brushes.White, BorderBrush = Brushes.LightSteelBlue, BorderThickness = new Thickness(1), Child = form } };
        form.Children.Add(Action(nameof(QuantitySurveyViewModel.AddLabel), () =>
        {
            // Quantity follows the current culture and allows a sign and group separators, e.g.
            // "1,250.5" under an English culture. A failed parse or a refused AddManual keeps the
            // form open for correction.
            if (decimal.TryParse(fields[3].Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var quantity)
                && model.AddManual(new(context.PackageId, context.Discipline, fields[0].Text.Trim(), fields[1].Text.Trim(), fields[2].Text.Trim(), quantity, context.Hierarchy)))
                popup.IsOpen = false;
        }));
        popup.IsOpen = true;
    }

    private async Task GenerateAsync(bool selectedItems = false)
    {
        if (_model is null) return;
        // Held locally, so the rest of the export keeps using this model even if SetViewModel runs
        // meanwhile.
        var model = _model;
        var destination = model.SaveLocation;
        // With no location, the folder picker is offered; cancelling it ends the export.
        if (string.IsNullOrWhiteSpace(destination) && model.Browse() is { } chosen) model.SaveLocation = destination = chosen;
        if (string.IsNullOrWhiteSpace(destination)) return;
        string? output = null;
        // State and packages are captured before the background run, so edits made during the
        // export do not reach it.
        var state = model.CaptureExport();
        var packages = selectedItems ? model.SelectedItemPackages() : model.SelectedPackages();
        await model.RunExportAsync(token => Task.Run(() => output = QuickDropOutput.ExportQuantitySurvey(state, packages, destination, false, model.Arabic, token), token));
        // Status and folder opening happen only once the export has set output.
        if (output is null) return;
        model.Status = model.L("Quantity survey generated: ", "تم إنشاء حصر الكميات: ") + output;
        // Output may be a folder or a file; for a file, its containing folder is opened.
        if (model.OpenOutputFolder && (Directory.Exists(output) || File.Exists(output)))
            Process.Start(new ProcessStartInfo(Directory.Exists(output) ? output : Path.GetDirectoryName(output)!) { UseShellExecute = true });
    }

    private Button TabButton(string label, string active, int tab)
    {
        var button = Action(label, () => { if (_model is not null) _model.Tab = tab; });
        // Each button gets its own style based on the shared one, so the active trigger adds to it
        // without changing the shared style.
        var style = new Style(typeof(Button), Application.Current?.TryFindResource("SecondaryActionButton") as Style);
        var trigger = new DataTrigger { Binding = new Binding(active), Value = true };
        trigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(8, 108, 255))));
        trigger.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
        style.Triggers.Add(trigger);
        button.Style = style;
        return button;
    }

    private static Button Action(string label, Action click, bool literal = false)
    {
        var button = new Button { Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 6), MinHeight = 32 };
        if (literal) button.Content = label;
        else button.SetBinding(ContentProperty, new Binding(label));
        if (Application.Current?.TryFindResource("SecondaryActionButton") is Style style) button.Style = style;
        button.Click += (_, _) => click();
        return button;
    }

    private static TextBox Field(string path)
    {
        var field = new TextBox { MinHeight = 32, Margin = new Thickness(0, 2, 0, 8), VerticalContentAlignment = VerticalAlignment.Center };
        field.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return field;
    }

    private sealed class ColumnWidth : IValueConverter
    {
        /// <summary>
        /// Star widths stay star and any other length becomes pixels, e.g. 2* stays 2* and 110
        /// stays 110 px. A value that is not a GridLength gives Auto.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            value is GridLength length ? new DataGridLength(length.Value, length.IsStar ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel) : DataGridLength.Auto;
        /// <summary>
        /// One-way: width changes made on the grid side are not written back to the model.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }

    private static TextBlock Text(string path, double size, FontWeight weight)
    {
        var text = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4), Foreground = new SolidColorBrush(Color.FromRgb(8, 43, 88)) };
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
