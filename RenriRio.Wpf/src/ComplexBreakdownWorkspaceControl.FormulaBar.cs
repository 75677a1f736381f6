/*
 * Builds the source-section header above the breakdown grid and the spreadsheet-style formula bar,
 * and keeps both in step with the view model. RefreshSourceHeaders picks the visible partitions
 * for the current discipline, fills the selector and builds the header for the chosen section. It
 * then calls RefreshSourceQuantities, which swaps the Quantity and FinalAmount column bindings for
 * converter-driven read-only ones while a section is selected or any section is hidden.
 * SpreadsheetAddresses maps letter-plus-row names to item and property pairs; this map is used
 * both to evaluate typed input and to display stored expressions. BuildFormulaBar wires the bar's
 * controls, editable numeric columns and grid events, and routes button actions through
 * SpreadsheetAction, which reports selected exception types instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyboardNavigation = System.Windows.Input.KeyboardNavigation;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    /// <summary>
    /// Clears and rebuilds the whole header on every call, then always finishes by refreshing the
    /// quantity columns.
    /// </summary>
    private void RefreshSourceHeaders()
    {
        sourceHeader.Children.Clear();
        var partitions = _discipline == MepDiscipline.Mechanical ? _vm.MechanicalSourcePartitions : _vm.ElectricalSourcePartitions;
        // Hidden partitions are filtered out here, so every later check on ordered only sees
        // visible sections.
        var ordered = SourcePartitionPresentation.InSourceOrder(_vm.State, partitions).Where(p => !p.IsHidden).ToArray();
        // On the first call that finds a visible section, the selection is reset to the overview
        // (null) and the flag is set. With no visible sections the flag stays false, so the reset
        // is tried again on the next call.
        if (!sourceViewInitialized) { if (ordered.Any(p => !p.IsHidden)) { selectedSourcePartition = null; sourceViewInitialized = true; } }
        // If the selected section is no longer listed, for example because it was just hidden, the
        // selection falls back to the first visible section, or to null when none remain.
        if (selectedSourcePartition is not null && !ordered.Any(p => p.Id == selectedSourcePartition)) selectedSourcePartition = ordered.FirstOrDefault()?.Id;
        // refreshingSources stays true only while the selector's items and selection are being
        // replaced.
        refreshingSources = true;
        // Choices are numbered from 1 in source order, e.g. the second visible section reads "2. "
        // followed by its title.
        var choices = ordered.Select((partition, index) => new SourceChoice(partition.Id, $"{index + 1}. {SourcePartitionPresentation.Title(_vm.State, partition)}")).ToList();
        // The overview entry has a null id and is always the last choice.
        choices.Add(new SourceChoice(null, LocalizationService.Ui("All active sources · overview")));
        sourceSelector.ItemsSource = choices;
        // Single throws unless exactly one choice matches; the fallback above keeps the selection
        // either null or the id of a listed section.
        sourceSelector.SelectedItem = choices.Single(choice => choice.Id == selectedSourcePartition);
        refreshingSources = false;
        if (hiddenSourceButton is not null) hiddenSourceButton.Content = _arabic ? $"الأقسام المخفية ({_vm.HiddenSourcePartitionCount})" : $"Hidden Sections ({_vm.HiddenSourcePartitionCount})";
        var partition = ordered.FirstOrDefault(candidate => candidate.Id == selectedSourcePartition);
        // Right-docked children are placed from the right edge in the order they are added. Hide
        // therefore ends up rightmost, then Source Details, then View Source Tree; the title is
        // added last with no dock setting.
        if (partition is not null)
        {
            var hide = TenderWorkspaceUi.Button(LocalizationService.Ui("Hide"), async () => await _vm.SetSourcePartitionHiddenAsync(partition.Id, true), null, false);
            hide.MinWidth = 62; hide.FontWeight = FontWeights.SemiBold;
            hide.ToolTip = LocalizationService.Ui("Hide this entire source section from active Breakdown and exports. Data and prices remain stored.");
            AutomationProperties.SetAutomationId(hide, "SourcePartition.Toggle." + partition.Id); DockPanel.SetDock(hide, Dock.Right);
            sourceHeader.Children.Add(hide);
            var details = TenderWorkspaceUi.Button(LocalizationService.Ui("Source Details"), () => ShowSourcePartitionDetails(partition), null, false);
            DockPanel.SetDock(details, Dock.Right);
            sourceHeader.Children.Add(details);
            // View Source Tree and Source Details open the same details view.
            var tree = TenderWorkspaceUi.Button(LocalizationService.Ui("View Source Tree"), () => ShowSourcePartitionDetails(partition), null, false);
            DockPanel.SetDock(tree, Dock.Right);
            sourceHeader.Children.Add(tree);
            var title = TenderWorkspaceUi.Button(SourcePartitionPresentation.Title(_vm.State, partition), () => ShowSourcePartitionDetails(partition), null, false);
            // The plain caption is replaced with a TextBlock so long titles are trimmed with an
            // ellipsis.
            title.Content = new TextBlock { Text = SourcePartitionPresentation.Title(_vm.State, partition), TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold };
            // The tooltip combines path, worksheet and row span, e.g. "path · Sheet1 · rows
            // 5–120".
            title.HorizontalContentAlignment = HorizontalAlignment.Left; title.ToolTip = partition.RelativePath + " · " + partition.Worksheet + (_arabic ? " · الصفوف " : " · rows ") + partition.FirstRow + "–" + partition.LastRow;
            sourceHeader.Children.Add(title);
            sourceSummary.Text = _arabic ? $"مصدر نشط · صفوف مستوردة: {partition.OccurrenceCount:N0} · {partition.Worksheet} · الصفوف {partition.FirstRow}–{partition.LastRow} · مشمول في التصدير" : $"Active source · imported rows: {partition.OccurrenceCount:N0} · {partition.Worksheet} · rows {partition.FirstRow}–{partition.LastRow} · included in export";
        }
        else
        {
            // Reached both when no visible sections exist and when the overview is selected; the
            // text tells these two cases apart by the count.
            sourceHeader.Children.Add(EngineeringWorkspaceUi.Text(ordered.Length == 0 ? LocalizationService.Ui("No active source sections") : LocalizationService.Ui("All active sources"), 12, true, "#082B58"));
            sourceSummary.Text = ordered.Length == 0 ? LocalizationService.Ui("Import a BOQ or restore a section from Hidden Sections.") : LocalizationService.Ui("Combined pricing overview · choose a source section to view its original hierarchy and Hide action.");
        }
        RefreshSourceQuantities();
    }
    private void RefreshSourceQuantities()
    {
        // Uses all partitions of the state, not only this discipline's, when checking for hidden
        // ones.
        bool multiple = selectedSourcePartition is not null || _vm.State.SourcePartitions.Any(p => p.IsHidden);
        foreach (var column in _boq.Columns.OfType<DataGridTextColumn>())
        {
            // The original binding and read-only flag are cached the first time a Quantity or
            // FinalAmount column is seen. After the swap below its binding is no longer a plain
            // Binding on those paths, so the cache is the only way to restore it.
            if (!sourceColumnBindings.ContainsKey(column) && ((DataGridBoundColumn)column).Binding is Binding { Path.Path: "Quantity" or "FinalAmount" })
                sourceColumnBindings[column] = (((DataGridBoundColumn)column).Binding, column.IsReadOnly);
            if (!sourceColumnBindings.TryGetValue(column, out var original)) continue;
            // With no selection and nothing hidden, the cached binding and editability are put
            // back.
            if (!multiple) { ((DataGridBoundColumn)column).Binding = original.Binding; column.IsReadOnly = original.ReadOnly; continue; }
            // Tells the converter whether the column shows an amount rather than a quantity.
            bool amount = (original.Binding as Binding)?.Path.Path == "FinalAmount";
            var binding = new MultiBinding { Converter = new SourceQuantityConverter(this, amount) };
            // The converter receives the whole row item, then Quantity, then FinalUnitRate, in
            // that order.
            binding.Bindings.Add(new Binding());
            binding.Bindings.Add(new Binding("Quantity"));
            binding.Bindings.Add(new Binding("FinalUnitRate"));
            ((DataGridBoundColumn)column).Binding = binding;
            // The computed value cannot be edited, so the column is locked while the swap is in
            // place.
            column.IsReadOnly = true;
        }
    }
    private IReadOnlyList<TenderFamilyGroup> SourceFamilies(IReadOnlyList<TenderFamilyGroup> families) =>
        SourcePartitionPresentation.OrderedFamilies(families,
            SourcePartitionPresentation.InSourceOrder(_vm.State, _vm.State.SourcePartitions),
            selectedSourcePartition, SourcePartitionRegistry.HiddenIds(_vm.State));
    /// <summary>
    /// Only Boq-kind rows of the current discipline count; their order defines the spreadsheet row
    /// numbers.
    /// </summary>
    private BoqItem[] SpreadsheetRows() => (_discipline == MepDiscipline.Mechanical ? _vm.MechanicalItems : _vm.ElectricalItems)
        .Where(i => i.QsViewportKind == QsViewportKind.Boq).ToArray();
    /// <summary>
    /// Columns are taken in display order, so moving a column changes its letter.
    /// </summary>
    private DataGridTextColumn[] SpreadsheetColumns() => _worksheetColumns.Select(e => e.Column).OfType<DataGridTextColumn>().OrderBy(c => c.DisplayIndex).ToArray();
    /// <summary>
    /// Uses the binding path when there is one; otherwise the sort path is used, with the captured
    /// quantity and amount paths mapped back to their item properties.
    /// </summary>
    private static string Property(DataGridTextColumn column) => ((DataGridBoundColumn)column).Binding is Binding binding ? binding.Path.Path :
        column.SortMemberPath switch { "CapturedQuantity" => nameof(BoqItem.Quantity), "CapturedAmount" => nameof(BoqItem.FinalAmount), var value => value };
    internal bool IsNumericSpreadsheetCell => _boq.CurrentCell.Column is DataGridTextColumn column && !column.IsReadOnly && BreakdownSpreadsheet.InputProperties.Contains(Property(column));
    /// <summary>
    /// Busy while any rebuild, update or filter is queued, an index cancellation is pending, or the
    /// index gate has no free slot.
    /// </summary>
    internal bool IsSpreadsheetProjectionBusy => qsRebuildQueued || qsIndexCancellation is not null || qsUpdateQueued || qsFilterQueued || qsIndexGate.CurrentCount == 0;
    private Dictionary<string, BreakdownCellBinding> SpreadsheetAddresses()
    {
        // Rebuilt on each call by scanning every row and column, so each address lookup costs rows
        // × columns.
        var rows = SpreadsheetRows(); var columns = SpreadsheetColumns(); var result = new Dictionary<string, BreakdownCellBinding>();
        // Letters come from the column's 1-based position among all columns, so non-input columns
        // leave gaps. For example, the third column of the second row becomes
        // QsFormula.ColumnName(3) + "2".
        for (int r = 0; r < rows.Length; r++) for (int c = 0; c < columns.Length; c++)
            if (BreakdownSpreadsheet.InputProperties.Contains(Property(columns[c]))) result[QsFormula.ColumnName(c + 1) + (r + 1)] = new(rows[r].Id, Property(columns[c]));
        return result;
    }
    private string? BoundExpression(BoqItem item, string property)
    {
        // Returns null when the item has no manual input stored for this property.
        if (!item.ManualNumericInputs.TryGetValue(property, out var input)) return null;
        // The address map is inverted so stored references to item and property are shown as
        // current cell addresses.
        return BreakdownSpreadsheet.Display(input, SpreadsheetAddresses().ToDictionary(pair => pair.Value, pair => pair.Key));
    }
    private NumericExpressionResult EvaluateWorksheetInput(BoqItem item, string property, string text)
    {
        // All rows are passed with a single request, and the result for this exact item instance
        // and property is picked out.
        var prepared = BreakdownSpreadsheet.Prepare(SpreadsheetRows(), [new(item, property, text, SpreadsheetAddresses())]).Single(r => ReferenceEquals(r.Item, item) && r.Property == property);
        // Profit margin values are divided by 0.01, e.g. a prepared 0.15 is returned as 15.
        decimal percentScale = property == nameof(BoqItem.TargetProfitMarginRate) ? .01m : 1m;
        // The expression falls back to the raw text when preparation produced no input.
        return new(prepared.Value / percentScale, prepared.Input?.Expression ?? text, prepared.Input?.ExcelFormula) { WorksheetInput = prepared.Input };
    }
    private UIElement BuildFormulaBar()
    {
        // The bar is forced left-to-right so its layout stays the same under Arabic.
        var grid = new Grid { Height = 38, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        // Eight columns: address, confirm, cancel, the ƒx glyph, the stretching text box,
        // functions, the auto-sized alignment group and more.
        foreach (var width in new GridLength[] { new(72), new(28), new(28), new(27), new(1, GridUnitType.Star), new(72), new(GridLength.Auto.Value, GridUnitType.Auto), new(30) })
            grid.ColumnDefinitions.Add(new() { Width = width });
        var bar = new Border { Child = grid, Background = EngineeringWorkspaceUi.Brush("#F8FAFC"), BorderBrush = EngineeringWorkspaceUi.Brush("#D9E2EC"), BorderThickness = new(1), CornerRadius = new(7), Margin = new(0, 0, 0, 6) };
        AutomationProperties.SetAutomationId(bar, "Breakdown.FormulaBar");
        void Place(UIElement value, int column) { Grid.SetColumn(value, column); grid.Children.Add(value); }
        var address = new Border { Child = _cellAddress, Background = Brushes.White, CornerRadius = new(5), Margin = new(3), BorderBrush = EngineeringWorkspaceUi.Brush("#E1E7EE"), BorderThickness = new(1) };
        Place(address, 0);
        _cellAddress.SetBinding(ToolTipProperty, LocalizationService.UiBinding("Data-row address (folder/header rows excluded). References stay bound to item identities."));
        _formulaConfirm = FormulaButton("✓", "Confirm / Enter", "تأكيد / Enter", CommitFormula); Place(_formulaConfirm, 1);
        _formulaCancel = FormulaButton("×", "Cancel / Esc", "إلغاء / Esc", CancelFormulaEdit); Place(_formulaCancel, 2);
        Place(new TextBlock { Text = "ƒx", FontStyle = FontStyles.Italic, FontSize = 17, Foreground = EngineeringWorkspaceUi.Brush("#263C54"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }, 3);
        _formulaText.BorderThickness = new(1); _formulaText.BorderBrush = EngineeringWorkspaceUi.Brush("#D9E2EC"); _formulaText.Background = Brushes.White; _formulaText.Margin = new(0, 4, 5, 4);
        AutomationProperties.SetName(_formulaText, "Breakdown formula input"); AutomationProperties.SetAutomationId(_formulaText, "Breakdown.FormulaInput");
        Place(_formulaText, 4);
        _formulaText.TextChanged += FormulaText_TextChanged;
        // Enter and Escape are marked handled so the grid does not also act on them.
        _formulaText.PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Enter) { e.Handled = true; CommitFormula(); return; }
            if (e.Key == Key.Escape) { e.Handled = true; CancelFormulaEdit(); }
        };
        // The no-op action exists only because FormulaButton requires one; the menu is opened by a
        // separate click handler that needs the button for placement.
        var functions = FormulaButton("SUM⌄", "Insert function", "إدراج دالة", () => { });
        functions.Click += (_, _) => ShowFormulaFunctionsMenu(functions);
        Place(functions, 5);
        var align = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }; Place(align, 6);
        align.Children.Add(FormulaButton("≡", "Align selected column left", "محاذاة العمود لليسار", () => FormatSpreadsheetColumn(null, TextAlignment.Left)));
        align.Children.Add(FormulaButton("≣", "Align selected column right", "محاذاة العمود لليمين", () => FormatSpreadsheetColumn(null, TextAlignment.Right)));
        align.Children.Add(FormulaButton("%", "Percentage display (column only)", "عرض النسبة المئوية للعمود", () => FormatSpreadsheetColumn("P2", null)));
        align.Children.Add(FormulaButton("0.00", "Number display (column only)", "عرض أرقام العمود", () => FormatSpreadsheetColumn("N2", null)));
        var more = FormulaButton("⋯", "Spreadsheet commands", "أوامر ورقة العمل", () => { }); Place(more, 7);
        // Reading the clipboard runs inside SpreadsheetAction, so a clipboard ExternalException is
        // reported rather than thrown.
        more.Click += (_, _) => ShowSpreadsheetMoreMenu(more, (_, _) => SpreadsheetAction(() => TrackPaste(PasteSpreadsheetTextAsync(Clipboard.GetText()))));
        // Only columns that are editable when the bar is built get evaluators attached here.
        foreach (TenderNumericColumn column in SpreadsheetColumns().OfType<TenderNumericColumn>().Where(c => !c.IsReadOnly))
        {
            // property is captured once per column so each closure evaluates and displays its own
            // property.
            var property = Property(column); column.WorksheetEvaluate = (item, text) => EvaluateWorksheetInput(item, property, text); column.WorksheetExpression = item => BoundExpression(item, property);
            // Each cell editor is attached to the formula bar, which mirrors its draft and picks references.
            column.WorksheetEditorReady = (editor, item) => AttachFormulaEditor(editor, item, column);
        }
        ConfigureNumericSpreadsheetInteraction();
        // The formula bar follows the current cell unless a draft is pending.
        _boq.CurrentCellChanged += SyncFormulaIfClean;
        _boq.SelectedCellsChanged += Spreadsheet_SelectedCellsChanged;
        _boq.PreviewKeyDown += Spreadsheet_KeyDown;
        _vm.ScopeStateChanged += SyncFormulaWhenNotEditing;
        _localizeControls.Add(() => functions.ToolTip = L("Excel functions: SUM, IF, LOOKUP, CONVERTUNIT, and more", "دوال Excel: SUM وIF والبحث وتحويل الوحدات وغيرها"));
        // Performs an initial sync so the bar shows the current cell before any event fires.
        SyncFormula(true);
        return bar;
    }
    private Button FormulaButton(string glyph, string en, string ar, Action action)
    {
        // Focusable is false so clicking a bar button does not take keyboard focus away from the
        // grid or editor.
        var button = new Button { Content = glyph, ToolTip = L(en, ar), FontSize = 12, MinWidth = 26, Height = 28, Margin = new(1, 4, 1, 4), Padding = new(4, 0, 4, 0), Foreground = EngineeringWorkspaceUi.Brush("#31475E"), Background = Brushes.Transparent, BorderThickness = new(0), Focusable = false };
        // A template is parsed per button, giving hover and pressed backgrounds and 40% opacity
        // when disabled.
        button.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border x:Name='b' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' CornerRadius='4' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#E7EDF4'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Background' Value='#D5E1ED'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.4'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        button.Click += (_, _) => SpreadsheetAction(action);
        _localizeControls.Add(() => button.ToolTip = L(en, ar));
        return button;
    }
    /// <summary>
    /// Only argument, invalid-operation and external exceptions are caught; any other exception
    /// propagates. A caught message is reported to the view model, shown as the formula tooltip and
    /// marked by a red border, and this method does not reset either.
    /// </summary>
    private void SpreadsheetAction(Action action) { try { action(); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.ExternalException) { _vm.ReportBreakdownInputIssue(ex.Message); _formulaText.ToolTip = ex.Message; _formulaText.BorderBrush = EngineeringWorkspaceUi.Brush("#B74C4C"); } }
}
