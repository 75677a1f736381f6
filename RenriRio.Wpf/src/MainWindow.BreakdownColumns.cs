/*
 * Builds the DataGrids that show imported source rows and the editable cost breakdown.
 * ImportedTabs flattens each mechanical or electrical item into its source occurrences, groups
 * them by file and sheet, and yields one read-only tab per group. ConfigureBreakdownGrid attaches
 * selection, editing, keyboard, mouse and expander handlers to an existing breakdown grid and adds
 * its columns in a fixed order. It then normalises every column in a final pass. The helper
 * methods build per-row cell content (checkbox, status text, menu button) through
 * FrameworkElementFactory templates, so each row gets its own bound element.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Controls;
using System.Linq;
using System.Windows.Shapes;
using System.Net.Http;
using System.Text.Json;
using RenriRio.Wpf.Services;
using System.Windows.Interop;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lazy iterator: each tab and grid is built only when the caller enumerates, and enumerating
    /// again builds new grids. Any discipline other than Mechanical reads the electrical items.
    /// </summary>
    private IEnumerable<TabItem> ImportedTabs(MepDiscipline discipline)
    {
        // One entry per source occurrence, so an item found on three sheets appears in three tabs.
        // Grouping uses the tuple's default, case-sensitive string equality, while sorting ignores
        // case. So "A.xlsx" and "a.xlsx" stay separate groups that sort next to each other.
        var rows = (discipline == MepDiscipline.Mechanical ? _viewModel.MechanicalItems : _viewModel.ElectricalItems)
            .SelectMany(item => item.SourceOccurrences.Select(source => (Item: item, Source: source)))
            .GroupBy(entry => (entry.Source.SourceFile, entry.Source.SourceSheet))
            .OrderBy(group => group.Key.SourceFile, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.SourceSheet, StringComparer.OrdinalIgnoreCase);

        foreach (var rowGroup in rows)
        {
            // Rows keep the imported order by source row. Item number, description and unit fall
            // back to the linked item's values when the imported text is empty. The linked amount
            // is source quantity times the item's final rate, so 12.5 × 80 gives 1000, while the
            // original rate and amount are carried through unchanged.
            var sourceRows = rowGroup
                .OrderBy(entry => entry.Source.SourceRow)
                .Select(entry => new ImportedRow(
                    entry.Item,
                    entry.Source.ItemNumber.Length > 0 ? entry.Source.ItemNumber : entry.Item.ItemNumber,
                    entry.Source.OriginalDescription.Length > 0 ? entry.Source.OriginalDescription : entry.Item.Description,
                    entry.Source.OriginalUnit.Length > 0 ? entry.Source.OriginalUnit : entry.Item.Unit,
                    entry.Source.Quantity,
                    entry.Item.FinalUnitRate,
                    entry.Source.Quantity * entry.Item.FinalUnitRate,
                    entry.Source.SourceSection,
                    1,
                    entry.Source.SourceRow,
                    entry.Source.OriginalUnitRate,
                    entry.Source.OriginalAmount))
                .ToArray();
            // Each tab gets its own read-only grid; the row and header heights here differ from
            // the breakdown grid's 58 and 42.
            var grid = new DataGrid
            {
                ItemsSource = sourceRows,
                IsReadOnly = true,
                AutoGenerateColumns = false,
                Background = Brushes.White,
                RowHeight = 44,
                ColumnHeaderHeight = 42,
                FontSize = 12,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true,
                ColumnHeaderStyle = (Style)FindResource("EngineeringTableHeader"),
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            // Binding paths are ImportedRow property names as strings. After a rename, WPF reports
            // a binding error and shows blank cells instead of throwing.
            grid.Columns.Add(new DataGridTextColumn { Header = "Source row", Binding = new Binding("SourceRow"), Width = 75 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Item No.", Binding = new Binding("ItemNumber"), Width = 90 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Original description", Binding = new Binding("Description"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 280 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Unit", Binding = new Binding("Unit"), Width = 65 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Source quantity", Binding = new Binding("Quantity") { StringFormat = "N2" }, Width = 105 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Original rate", Binding = new Binding("OriginalRate") { StringFormat = "N2" }, Width = 100 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Original amount", Binding = new Binding("OriginalAmount") { StringFormat = "N2" }, Width = 115 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Linked rate", Binding = new Binding("FinalRate") { StringFormat = "N2" }, Width = 105 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Linked amount", Binding = new Binding("Amount") { StringFormat = "N2" }, Width = 115 });
            grid.Columns.Add(new DataGridTextColumn { Header = "Source section", Binding = new Binding("Section"), Width = 170 });
            // Both columns bind through the Item path, so they show the linked breakdown item
            // rather than the source occurrence.
            AddKnowledgeColumn(grid, nameof(ImportedRow.Item));
            AddCostColumn(grid, nameof(ImportedRow.Item));
            // Opens the drawer for whichever row is selected, so a double click on empty space or
            // a header still uses the current selection. With nothing selected it does nothing.
            grid.MouseDoubleClick += (_, _) =>
            {
                if (grid.SelectedItem is ImportedRow selected)
                {
                    OpenSourceDrawer(selected.Item);
                }
            };
            // Runs after every column is added so all headers, including the knowledge and cost
            // columns, are translated.
            TranslateGridHeaders(grid);
            // The tooltip carries the full file path and sheet because the header may be
            // shortened.
            yield return new TabItem
            {
                Header = UniqueTabTitle(System.IO.Path.GetFileNameWithoutExtension(rowGroup.Key.SourceFile), rowGroup.Key.SourceSheet),
                ToolTip = rowGroup.Key.SourceFile + "\n" + rowGroup.Key.SourceSheet,
                Content = grid,
                Style = (Style)FindResource("DocumentTabStyle")
            };
        }
    }

    /// <summary>
    /// When file and sheet match ignoring case only the file is shown: "HVAC" with sheet "hvac"
    /// gives "HVAC". "HVAC BOQ" with "Sheet1" gives "HVAC BOQ · Sheet1", which has 17 characters
    /// and stays whole. Titles over 32 characters keep their first 32 characters plus an ellipsis,
    /// 33 in all.
    /// </summary>
    private static string UniqueTabTitle(string file, string sheet)
    {
        var title = string.Equals(file, sheet, StringComparison.OrdinalIgnoreCase) ? file : $"{file} · {sheet}";
        return title.Length <= 32 ? title : title[..32] + "…";
    }

    /// <summary>
    /// Each call adds handlers and columns again and resets the grid's collapsed-item entry, so it
    /// is meant to run once per grid.
    /// </summary>
    private void ConfigureBreakdownGrid(DataGrid grid)
{
    // Loaded fires each time the grid re-enters the visual tree, such as on a tab switch, so the
    // project-change check repeats then.
    grid.Loaded += (_, _) => RefreshBreakdownIfProjectChanged(grid);

    // FindResource throws if a key is missing, so every style below must exist in the window's
    // resources.
    var identityHeader = (Style)FindResource("BreakdownIdentityHeader");
    var costHeader = (Style)FindResource("BreakdownCostHeader");
    var directHeader = (Style)FindResource("BreakdownDirectHeader");
    var indirectHeader = (Style)FindResource("BreakdownIndirectHeader");
    var resultHeader = (Style)FindResource("BreakdownResultHeader");
    var editableStyle = (Style)FindResource("EditableCostCell");
    var calculatedStyle = (Style)FindResource("CalculatedCostCell");
    var directStyle = (Style)FindResource("DirectCostCell");
    var indirectStyle = (Style)FindResource("IndirectCostCell");

    grid.SelectionMode = DataGridSelectionMode.Extended;
    // Extended selection with CellOrRowHeader allows rectangular cell ranges; copies omit the
    // header row.
    grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
    // Freezes the first three columns added below, RFQ, # and description, so reordering those
    // calls changes what stays pinned.
    grid.FrozenColumnCount = 3;
    grid.EnableRowVirtualization = true;
    grid.EnableColumnVirtualization = true;
    grid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
    grid.CellStyle = (Style)FindResource("BreakdownCell");
    grid.SelectionChanged += BreakdownGrid_SelectionChanged;
    grid.BeginningEdit += BreakdownGrid_BeginningEdit;
    grid.PreparingCellForEdit += BreakdownGrid_PreparingCellForEdit;
    grid.PreviewKeyDown += BreakdownGrid_PreviewKeyDown;
    grid.PreviewTextInput += BreakdownGrid_PreviewTextInput;
    grid.PreviewMouseLeftButtonDown += BreakdownGrid_PreviewMouseLeftButtonDown;
    grid.MouseDoubleClick += BreakdownGrid_MouseDoubleClick;
    // handledEventsToo is true so collapse and expand events from group Expanders arrive even
    // after an inner handler marks them handled.
    grid.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler(BreakdownGroup_Collapsed), true);
    grid.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler(BreakdownGroup_Expanded), true);
    // Starts an empty collapsed set keyed by this grid, replacing any earlier one for the same
    // grid.
    _collapsedBreakdownItemIds[grid] = [];

    grid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
    AddRfqSelectionColumn(grid, identityHeader);
    // Across these calls the boolean is false only for QTY and the material, labour and plant
    // columns, which are also the only ones given the editable cell style.
    AddText(grid, "#", nameof(BreakdownRowViewModel.ItemNumber), 54, identityHeader, true);
    AddDescriptionColumn(grid, identityHeader);
    AddEngineeringPillColumn(grid, "SYSTEM", nameof(BreakdownRowViewModel.System), 112);
    AddEngineeringPillColumn(grid, "WORK STAGE", nameof(BreakdownRowViewModel.WorkStageDisplay), 112, true);
    AddText(
        grid,
        "LOCATION\n(BUILDING / AREA)",
        nameof(BreakdownRowViewModel.DisplayLocation),
        135,
        identityHeader,
        true);
    AddText(
        grid,
        "TYPE OF\nBUILDING",
        nameof(BreakdownRowViewModel.DisplayBuildingType),
        105,
        identityHeader,
        true);
    AddText(
        grid,
        "QTY",
        nameof(BreakdownRowViewModel.Quantity),
        72,
        identityHeader,
        false,
        "N2",
        editableStyle);
    AddText(grid, "UNIT", nameof(BreakdownRowViewModel.Unit), 56, identityHeader, true);
    AddScopeColumn(grid);
    // The currency code is interpolated once here, so the header keeps the code that was current
    // when the column was built.
    AddText(
        grid,
        $"Unit Cost\n({_viewModel.ProjectCurrency})",
        nameof(BreakdownRowViewModel.FinalUnitRate),
        114,
        resultHeader,
        true,
        "N2",
        calculatedStyle);
    AddText(
        grid,
        $"Total Cost\n({_viewModel.ProjectCurrency})",
        nameof(BreakdownRowViewModel.FinalAmount),
        125,
        resultHeader,
        true,
        "N2",
        calculatedStyle);
    // The direct and indirect columns are added but hidden by the loop at the end, along with the
    // material, labour, plant and building-type columns.
    AddText(
        grid,
        $"DIRECT COST\n({_viewModel.ProjectCurrency})",
        nameof(BreakdownRowViewModel.DirectBaseCost),
        116,
        directHeader,
        true,
        "N2",
        directStyle);
    AddText(
        grid,
        $"INDIRECT COST\n& ADD-ONS ({_viewModel.ProjectCurrency})",
        nameof(BreakdownRowViewModel.TotalIndirectCost),
        126,
        indirectHeader,
        true,
        "N2",
        indirectStyle);
    AddText(
        grid,
        $"MATERIAL RATE\n({_viewModel.ProjectCurrency})",
        nameof(BreakdownRowViewModel.MaterialSupplyRate),
        105,
        costHeader,
        false,
        "N2",
        editableStyle);
    AddText(
        grid,
        "LABOR /\nINSTALLATION",
        nameof(BreakdownRowViewModel.InstallationLabour),
        102,
        costHeader,
        false,
        "N2",
        editableStyle);
    AddText(
        grid,
        "PLANT &\nEQUIPMENT",
        nameof(BreakdownRowViewModel.PlantAndEquipment),
        98,
        costHeader,
        false,
        "N2",
        editableStyle);

    // Local helper that captures grid, costHeader and calculatedStyle so each derived cost column
    // is added with the same header, format and style.
    void AddCalculatedCostColumn(string header, string path, double width) =>
        AddText(grid, header, path, width, costHeader, true, "N2", calculatedStyle);

    AddCalculatedCostColumn("FREIGHT /\nDELIVERY", nameof(BreakdownRowViewModel.TransportationCost), 94);
    AddCalculatedCostColumn("STORAGE &\nHANDLING", nameof(BreakdownRowViewModel.StorageHandlingCost), 94);
    AddCalculatedCostColumn("WASTAGE", nameof(BreakdownRowViewModel.MaterialWastageCost), 86);
    AddCalculatedCostColumn("SMALL TOOLS", nameof(BreakdownRowViewModel.ToolsAndEquipmentCost), 90);
    AddCalculatedCostColumn("PLANT FACTOR", nameof(BreakdownRowViewModel.PlantEquipmentFactorCost), 90);
    AddCalculatedCostColumn("TESTING &\nCOMMISSIONING", nameof(BreakdownRowViewModel.TestingAndCommissioningCost), 104);
    AddCalculatedCostColumn("SITE INDIRECTS\n& PRELIM.", nameof(BreakdownRowViewModel.HseQaQcBimCost), 105);
    // These two columns reuse the CompactSidebarWidth value as their width.
    AddCalculatedCostColumn("RISK /\nCONTINGENCY", nameof(BreakdownRowViewModel.RiskContingencyCost), CompactSidebarWidth);
    AddCalculatedCostColumn("CORPORATE\nOVERHEAD", nameof(BreakdownRowViewModel.CorporateOverheadCost), CompactSidebarWidth);
    AddCalculatedCostColumn("TARGET PROFIT\nMARGIN", nameof(BreakdownRowViewModel.TargetProfitAmount), 98);
    // Added last, so the actions button sits at the far right after all cost columns.
    AddBreakdownActionsColumn(grid, identityHeader);
    // Overrides any row height set earlier; MinRowHeight keeps rows from shrinking below 58.
    grid.RowHeight = 58;
    grid.MinRowHeight = 58;
    grid.ColumnHeaderHeight = 42;
    grid.FontSize = 12;
    grid.HeadersVisibility = DataGridHeadersVisibility.Column;
    // Runs after every column exists. It replaces the identity, cost, result, direct and indirect
    // header styles passed above with EngineeringTableHeader.
    foreach (var column in grid.Columns)
    {
        column.HeaderStyle = (Style)FindResource("EngineeringTableHeader");
        // A fixed width becomes the minimum, so users can widen but not narrow these columns; star
        // widths are skipped.
        if (column.Width.IsAbsolute) column.MinWidth = column.Width.Value;
        // Matches literal path strings, so they must stay equal to the nameof values used above.
        // Template columns never match because only text columns are checked.
        if (column is DataGridTextColumn textColumn && textColumn.Binding is Binding { Path.Path: "DirectBaseCost" or "TotalIndirectCost" or "MaterialSupplyRate" or "InstallationLabour" or "PlantAndEquipment" or "DisplayBuildingType" })
            column.Visibility = Visibility.Collapsed;

        if (column is DataGridTextColumn locationColumn && locationColumn.Binding is Binding { Path.Path: "DisplayLocation" })
        {
            // Location takes two shares of the leftover width; its minimum stays at its built
            // width of 135.
            column.Width = new DataGridLength(2, DataGridLengthUnitType.Star);
            column.MinWidth = 135;
        }
    }
}

    /// <summary>
    /// The tooltip language is chosen when the column is built.
    /// </summary>
    private void AddRfqSelectionColumn(DataGrid grid, Style headerStyle)
    {
        var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
        checkFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        checkFactory.SetValue(
            ToolTipProperty,
            _localization.Language == AppLanguage.Arabic ? "اختيار صريح لطلب السعر" : "Explicitly select for RFQ");
        // With PropertyChanged, SelectedForRfq is updated as the box toggles. ToggleButton raises
        // Click after toggling, so RfqItemCheckBox_Click sees the new value.
        checkFactory.SetBinding(
            ToggleButton.IsCheckedProperty,
            new Binding(nameof(BreakdownRowViewModel.SelectedForRfq))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        checkFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RfqItemCheckBox_Click));

        // Only a cell template is given, so the checkbox works in display mode and no cell edit is
        // needed to tick it.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "RFQ",
            Width = 52,
            HeaderStyle = headerStyle,
            IsReadOnly = false,
            CellTemplate = new DataTemplate { VisualTree = checkFactory }
        });
    }

    /// <summary>
    /// The converter receives the row and both discipline pricing settings from the nearest
    /// Window's DataContext and produces the status text.
    /// </summary>
    private static void AddPricingModeColumn(DataGrid grid, Style headerStyle)
    {
        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetValue(TextBlock.FontSizeProperty, 9.0);
        textFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(8, 108, 255)));
        textFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        textFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        textFactory.SetValue(
            ToolTipProperty,
            "Custom means one or more item percentages differ from the discipline project defaults. Select the row to reset it.");
        var binding = new MultiBinding { Converter = new PricingOverrideStatusConverter() };
        // A Binding with no path passes the whole row object as the first converter value.
        binding.Bindings.Add(new Binding());
        binding.Bindings.Add(new Binding("DataContext.MechanicalPricing")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1)
        });
        binding.Bindings.Add(new Binding("DataContext.ElectricalPricing")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1)
        });
        textFactory.SetBinding(TextBlock.TextProperty, binding);

        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "% MODE",
            Width = 64,
            HeaderStyle = headerStyle,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = textFactory }
        });
    }

    /// <summary>
    /// One button per row shows a More icon. Its DataContext is the row, and clicks go to
    /// OpenItemActionMenu_Click.
    /// </summary>
    private void AddBreakdownActionsColumn(DataGrid grid, Style headerStyle)
    {
        var buttonFactory = new FrameworkElementFactory(typeof(Button));
        buttonFactory.SetValue(StyleProperty, FindResource("BreakdownMoreButton"));
        buttonFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        buttonFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        buttonFactory.SetValue(WidthProperty, 30.0);
        var icon = new FrameworkElementFactory(typeof(EngineeringIcon));
        icon.SetValue(EngineeringIcon.KindProperty, EngineeringIconKind.More);
        icon.SetValue(WidthProperty, 16.0);
        icon.SetValue(HeightProperty, 16.0);
        buttonFactory.AppendChild(icon);
        buttonFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(OpenItemActionMenu_Click));

        // The header template is an empty Border, so the "ACTIONS" text is set but never drawn.
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "ACTIONS",
            Width = 42,
            HeaderStyle = headerStyle,
            IsReadOnly = true,
            HeaderTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(Border)) },
            CellTemplate = new DataTemplate { VisualTree = buttonFactory }
        });
    }
}
