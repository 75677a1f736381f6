/*
 * Builds the WPF pieces of the tender review screens. TenderAnalysisWorkspaceControl lists the
 * mechanical or electrical BOQ items that still need attention, rebuilds that list on each visible
 * Refresh, and raises OpenItemRequested with the chosen item. TenderNumericColumn swaps its editor
 * binding for one that runs through a per-editor NumericEditorConverter. That lets a cell be
 * edited as expression text rather than as the formatted number, and the column widens while the
 * editor is open. The converter evaluates typed text on the way back and keeps the result, so the
 * same text reappears when the stored value is read again. TenderSupplierColumn keeps the supplier
 * editor on one scrolling line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>Scoped review lane only; final prices and the workbook remain in the existing explicit-save BOQ editor.</summary>
public sealed class TenderAnalysisWorkspaceControl : UserControl
{
    /// <summary>
    /// Source of the mechanical and electrical item lists and of the project currency shown in the
    /// summary.
    /// </summary>
    private readonly MainViewModel m_vm;
    private readonly MepDiscipline m_discipline;
    /// <summary>
    /// Language passed to the last Refresh call; IsVisibleChanged reuses it so the list is redrawn
    /// in the same language when the control is shown again.
    /// </summary>
    private bool m_arabic;
    /// <summary>
    /// Raised with the BoqItem behind the selected row; with no subscriber, opening a row does
    /// nothing.
    /// </summary>
    public event Action<BoqItem>? OpenItemRequested;
    private readonly DataGrid _queue = new DataGrid();
    private readonly TextBlock _summary = EngineeringWorkspaceUi.Text("", 12, false, "#60738B");
    private readonly TextBlock _heading = EngineeringWorkspaceUi.Text("", 18, true, "#082B58");

    /// <summary>
    /// Lays out three rows: a fixed 74-pixel heading, the star-sized queue, and an auto-height
    /// footer. Columns are added here in a fixed order, and Refresh relabels them by index 0 to 4.
    /// </summary>
    public TenderAnalysisWorkspaceControl(MainViewModel vm, MepDiscipline discipline)
    {
        m_vm = vm;
        m_discipline = discipline;
        var grid = new Grid { Margin = new Thickness(18, 16, 18, 12), Background = System.Windows.Media.Brushes.White };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var heading = new StackPanel();
        heading.Children.Add(_heading);
        _summary.Margin = new Thickness(0, 7, 0, 0);
        heading.Children.Add(_summary);
        grid.Children.Add(heading);

        // The queue is display-only; edits happen wherever OpenItemRequested leads.
        _queue.AutoGenerateColumns = false;
        _queue.IsReadOnly = true;
        _queue.EnableRowVirtualization = true;
        _queue.EnableColumnVirtualization = true;
        _queue.RowStyle = TenderWorkspaceUi.Style("TenderGridRow");
        _queue.CellStyle = TenderWorkspaceUi.Style("TenderGridCell");
        _queue.ColumnHeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader");
        _queue.RowHeight = 51;
        _queue.ColumnHeaderHeight = 36;
        _queue.HeadersVisibility = DataGridHeadersVisibility.Column;
        _queue.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        _queue.HorizontalGridLinesBrush = EngineeringWorkspaceUi.Brush("#E6EDF5");
        _queue.BorderThickness = new Thickness(0);
        _queue.Background = System.Windows.Media.Brushes.White;
        // Fixed columns keep their pixel widths, and the two star columns split the remaining
        // space 2:1 between description and evidence.
        col("#", "Number", 55);
        col("BOQ item", "Description", 2, star: true);
        col("Review required", "Issue", 210);
        col("Known impact", "Impact", 135);
        col("Evidence", "Evidence", 1, star: true);
        // Double-click and Enter both go through OpenSelected; Enter is marked handled so the grid
        // does not also move the selection down a row.
        _queue.MouseDoubleClick += (_, _) => OpenSelected();
        _queue.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { OpenSelected(); e.Handled = true; } };
        Grid.SetRow(_queue, 1);
        grid.Children.Add(_queue);

        var notes = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var open = TenderWorkspaceUi.Button("Review selected item", OpenSelected, RenriRio.Wpf.Controls.EngineeringIconKind.Pricing);
        DockPanel.SetDock(open, Dock.Right);
        notes.Children.Add(open);

        // When the button content is a panel, each TextBlock in it is bound to localized text; any
        // other content keeps its static label.
        if (open.Content is Panel actionPanel)
        {
            foreach (var label in actionPanel.Children.OfType<System.Windows.Controls.TextBlock>())
            {
                label.SetBinding(System.Windows.Controls.TextBlock.TextProperty, Services.LocalizationService.UiBinding("Review selected item"));
            }
        }

        var hint = EngineeringWorkspaceUi.Text("Double-click a row or press Enter to review its rate and source evidence.", 11, false, "#70839A");
        hint.SetBinding(System.Windows.Controls.TextBlock.TextProperty, Services.LocalizationService.UiBinding("Double-click a row or press Enter to review its rate and source evidence."));
        notes.Children.Add(hint);
        Grid.SetRow(notes, 2);
        grid.Children.Add(notes);
        Content = grid;
        // Refresh returns early while the control is hidden, so the rows are rebuilt here once it
        // becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(m_arabic); };
    }

    private void OpenSelected()
    {
        // Does nothing when no row is selected.
        if (_queue.SelectedItem is ReviewRow row) OpenItemRequested?.Invoke(row.Item);
    }

    /// <summary>
    /// Stores the language even when hidden, then rebuilds the rows, summary and headers only while
    /// the control is visible.
    /// </summary>
    public void Refresh(bool arabic)
    {
        m_arabic = arabic;
        if (!IsVisible) return;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Snapshotting the list once keeps the row build, counts and sums on the same set of
        // items.
        var items = (m_discipline == MepDiscipline.Mechanical ? m_vm.MechanicalItems : m_vm.ElectricalItems).ToArray();
        // Rows are rebuilt as new ReviewRow instances, so the selection is carried over by item Id
        // rather than by row reference.
        var selected = (_queue.SelectedItem as ReviewRow)?.Item.Id;
        var rows = new System.Collections.Generic.List<ReviewRow>();
        // Each item yields at most one row, and the first matching case wins: NeedsReview, then
        // Unpriced, then pending add-ons above zero. An Unpriced item with two pending add-ons
        // shows only "Unit rate required".
        foreach (var item in items)
        {
            if (item.TenderPricingStatus == TenderPricingState.NeedsReview)
                rows.Add(new ReviewRow(item, item.ItemNumber, item.TenderDisplayTitle,
                    EngineeringWorkspaceUi.L(arabic, "Engineering decision / evidence", "قرار هندسي / دليل"),
                    EngineeringWorkspaceUi.L(arabic, "Not confirmed", "غير مؤكد"), item.SourceSheet));
            else if (item.TenderPricingStatus == TenderPricingState.Unpriced)
                rows.Add(new ReviewRow(item, item.ItemNumber, item.TenderDisplayTitle,
                    EngineeringWorkspaceUi.L(arabic, "Unit rate required", "سعر الوحدة مطلوب"), "—", item.SourceSheet));
            else if (item.PendingTenderAddOns > 0)
                rows.Add(new ReviewRow(item, item.ItemNumber, item.TenderDisplayTitle,
                    EngineeringWorkspaceUi.L(arabic, "Recommended add-ons", "إضافات موصى بها"), EngineeringWorkspaceUi.L(arabic, "Not included", "غير مشمولة"), item.SourceSheet));
        }
        _queue.ItemsSource = rows;
        // If the previously selected item no longer needs review, FirstOrDefault returns null and
        // the selection is cleared.
        _queue.SelectedItem = rows.FirstOrDefault(row => row.Item.Id == selected);
        _heading.Text = EngineeringWorkspaceUi.L(arabic, "Engineering & pricing review", "مراجعة الهندسة والتسعير");
        // The English summary includes the priced count and the discipline; the Arabic one omits
        // both. The total sums FinalAmount over base-scope items whatever their pricing status.
        _summary.Text = EngineeringWorkspaceUi.L(arabic,
            $"{items.Length:N0} items  ·  {items.Count(item => item.TenderPricingStatus == TenderPricingState.Priced):N0} priced  ·  {rows.Count:N0} to review  ·  Confirmed {m_discipline} total: {items.Where(item => item.IsBaseTenderScope).Sum(item => item.FinalAmount):N2} {m_vm.ProjectCurrency}",
            $"{items.Length:N0} بند  ·  {rows.Count:N0} للمراجعة  ·  الإجمالي المؤكد: {items.Where(item => item.IsBaseTenderScope).Sum(item => item.FinalAmount):N2} {m_vm.ProjectCurrency}");
        // Header order must match the col calls in the constructor, since headers are assigned by
        // column index.
        string[] headers = arabic ? ["#", "بند المقايسة", "المراجعة المطلوبة", "الأثر المعروف", "الدليل"] : ["#", "BOQ item", "Review required", "Known impact", "Evidence"];
        for (var index = 0; index < headers.Length; index++) _queue.Columns[index].Header = headers[index];
    }

    /// <summary>
    /// Fixed columns get a MinWidth equal to their width, so col("#", "Number", 55) cannot shrink
    /// below 55 pixels; star columns get a 160-pixel minimum.
    /// </summary>
    private void col(string heading, string property, double width, bool star = false)
    {
        _queue.Columns.Add(new DataGridTextColumn { Header = heading, Binding = new System.Windows.Data.Binding(property),
            Width = star ? new DataGridLength(width, DataGridLengthUnitType.Star) : new DataGridLength(width), MinWidth = star ? 160 : width });
    }

    /// <summary>
    /// Property names must match the column binding paths; Item carries the BoqItem for the event
    /// and for restoring the selection.
    /// </summary>
    private sealed record ReviewRow(BoqItem Item, string Number, string Description, string Issue, string Impact, string Evidence);
}

/// <summary>Keeps the pasted worksheet equation as the editable value instead of
/// overwriting it with formatted source rows such as 2.4+3+(4.6+9.9)×2.2.
/// Blank imported quantities remain visibly unresolved and are not converted to zero.</summary>
internal sealed class TenderNumericColumn : TenderEditableTextColumn
{
    /// <summary>
    /// Width before the editor opened; null while no edit is in progress. The ??= keeps a repeated
    /// editor generation from capturing the already widened width.
    /// </summary>
    private DataGridLength? restingWidth;
    internal WorksheetNumberRole WorksheetRole { get; set; }
    public string DisplayFormat { get; set; } = "N2";
    public string? DisplayPath { get; set; }
    public bool IsPercentage { get; set; }
    /// <summary>
    /// When set, replaces the default expression evaluator in both the converter and RememberInput,
    /// and stops the copy of NonNegativeDecimalValidationRule.
    /// </summary>
    internal Func<BoqItem, string, Core.Analysis.NumericExpressionResult>? WorksheetEvaluate { get; set; }
    internal Func<BoqItem, string>? WorksheetExpression { get; set; }
    /// <summary>
    /// When set, the editor binding uses an Explicit update trigger, so the handler receiving the
    /// editor and item is what pushes the value; otherwise the source updates on LostFocus.
    /// </summary>
    internal Action<TextBox, BoqItem>? WorksheetEditorReady { get; set; }

    /// <summary>
    /// The Quantity and FinalAmount checks run after DisplayPath, so these cells show
    /// CapturedQuantity or CapturedAmount even when a DisplayPath is set.
    /// </summary>
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var text = (TextBlock)base.GenerateElement(cell, dataItem);
        if (DisplayPath is not null)
            text.SetBinding(TextBlock.TextProperty, new Binding(DisplayPath) { StringFormat = DisplayFormat });
        if (Binding is Binding { Path.Path: "Quantity" })
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(BoqItem.CapturedQuantity)) { StringFormat = DisplayFormat });
        if (Binding is Binding { Path.Path: "FinalAmount" })
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(BoqItem.CapturedAmount)) { StringFormat = DisplayFormat });
        return text;
    }

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        var editor = (TextBox)base.GenerateEditingElement(cell, dataItem);
        if (Binding is Binding editBinding)
        {
            // A new converter is created for each editing element, so its remembered input belongs
            // to this one edit of this one item.
            var worksheetEditor = new Binding(editBinding.Path.Path)
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = WorksheetEditorReady == null
                    ? UpdateSourceTrigger.LostFocus
                    : UpdateSourceTrigger.Explicit,
                Converter = new NumericEditorConverter(dataItem as BoqItem, editBinding.Path.Path, IsPercentage, WorksheetEvaluate, WorksheetExpression),
                ValidatesOnExceptions = true,
                NotifyOnValidationError = true
            };
            // With a custom evaluator the non-negative rule is dropped, because ConvertBack
            // already rejects a negative final result while allowing negative intermediate terms;
            // its exception surfaces through ValidatesOnExceptions.
            foreach (var rule in editBinding.ValidationRules)
            {
                if (WorksheetEvaluate is null || rule is not NonNegativeDecimalValidationRule)
                    worksheetEditor.ValidationRules.Add(rule);
            }
            editor.SetBinding(TextBox.TextProperty, worksheetEditor);
        }
        // Widen the column while the in-place editor is open so the expression can be
        // read, within fixed limits; the resting width is restored on commit or cancel.
        restingWidth ??= Width;
        // Measures the editor text as the converter produced it, in the editor's own font and DPI.
        var wholeExpression = new System.Windows.Media.FormattedText(
            editor.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new System.Windows.Media.Typeface(editor.FontFamily, editor.FontStyle, editor.FontWeight, editor.FontStretch),
            editor.FontSize, System.Windows.Media.Brushes.Black,
            System.Windows.Media.VisualTreeHelper.GetDpi(editor).PixelsPerDip);
        // Width is the text width plus 40, clamped to 220 to 520 pixels: text 100 wide gives 220,
        // 300 gives 340, 600 gives 520.
        Width = new DataGridLength(Math.Min(520d, Math.Max(220d, wholeExpression.WidthIncludingTrailingWhitespace + 40d)));
        editor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        editor.MaxLength = 4096;
        // The handler runs after the binding and width are in place, so it sees the editor as the
        // user will.
        if (dataItem is BoqItem item) WorksheetEditorReady?.Invoke(editor, item);
        return editor;
    }

    protected override bool CommitCellEdit(FrameworkElement editingElement)
    {
        // A failed commit, such as a validation error, returns before RestoreWidth, so the column
        // stays widened while the editor remains open.
        if (!base.CommitCellEdit(editingElement))
            return false;
        RestoreWidth();
        return true;
    }

    protected override void CancelCellEdit(FrameworkElement editingElement, object uneditedValue)
    {
        base.CancelCellEdit(editingElement, uneditedValue);
        // Cancel always restores the resting width.
        RestoreWidth();
    }

    private void RestoreWidth()
    {
        if (restingWidth is DataGridLength width)
        {
            Width = width;
            restingWidth = null;
        }
    }

    /// <summary>
    /// Records the evaluated text against the bound property, scaled by 0.01 for percentage columns
    /// and 1 otherwise; nothing is recorded when the binding has no path.
    /// </summary>
    internal void RememberInput(BoqItem item, string text)
    {
        if (Binding is Binding { Path.Path: { } property })
            item.RememberNumericInput(property,
                WorksheetEvaluate?.Invoke(item, text) ?? Core.Analysis.NumericInputExpression.Evaluate(text),
                IsPercentage ? 0.01m : 1m);
    }
}

/// <summary>Shows the preserved source expression as the editable value until the cell
/// is committed, and keeps a blank quantity blank rather than zeroing it.</summary>
internal sealed class NumericEditorConverter : System.Windows.Data.IValueConverter
{
    private readonly BoqItem? item;
    private readonly string property;
    private readonly bool percentage;
    private readonly Func<BoqItem, string, Core.Analysis.NumericExpressionResult>? evaluate;
    private readonly Func<BoqItem, string>? worksheetExpression;
    /// <summary>
    /// Result of the last accepted ConvertBack, kept so Convert can show the typed text again once
    /// the source updates and the binding reads back.
    /// </summary>
    private Core.Analysis.NumericExpressionResult? pendingInput;

    public NumericEditorConverter(BoqItem? item, string property, bool percentage,
        Func<BoqItem, string, Core.Analysis.NumericExpressionResult>? worksheetEvaluate = null,
        Func<BoqItem, string>? worksheetExpression = null)
    {
        this.item = item;
        this.property = property;
        this.percentage = percentage;
        evaluate = worksheetEvaluate;
        this.worksheetExpression = worksheetExpression;
    }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A quantity with an unresolved source stays blank, not zero, until something has been
        // accepted in this editor.
        if (property == nameof(BoqItem.Quantity) && item?.HasUnresolvedSourceQuantity == true && pendingInput is null)
            return string.Empty;
        // Non-decimal values pass through unchanged.
        if (value is not decimal amount)
            return value;
        var pending = pendingInput;
        // For percentages the typed value is compared as a fraction: typing "10+2.5" evaluates to
        // 12.5 and is stored as 0.125, so an amount of 0.125 shows "10+2.5" again.
        if (pending is not null)
        {
            var pendingValue = percentage ? pending.Value / 100m : pending.Value;
            if (pendingValue == amount)
                return pending.OriginalText;
        }
        // Fallback order is the worksheet expression, then the item's remembered expression for
        // this amount, then the plain number without grouping. Percentages are multiplied back, so
        // 0.125 shows as "12.5".
        return (item is null ? null : worksheetExpression?.Invoke(item))
            ?? item?.CurrentNumericInput(property, amount)?.Expression
            ?? (percentage ? amount * 100m : amount).ToString("0.############################", culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // The default evaluator receives the culture but a custom evaluator does not; a null value
        // is treated as empty text.
        var input = item is null || evaluate is null
            ? Core.Analysis.NumericInputExpression.Evaluate(value?.ToString() ?? "", culture)
            : evaluate(item, value?.ToString() ?? "");
        var result = input.Value;
        // Throwing leaves pendingInput unchanged and becomes a validation error on the editor.
        if (result < 0) throw new ArgumentException("The final cost/quantity must be non-negative; negative intermediate terms are allowed.");
        // Margins must be at least 0 and below 100: 99.9 is accepted and stored as 0.999, while
        // 100 is rejected.
        if (percentage && result >= 100m) throw new ArgumentException("Enter a margin from 0 to less than 100 percent.");
        pendingInput = input;
        return percentage ? result / 100m : result;
    }
}

/// <summary>Supplier wording is often longer than a tender grid should make every row.
/// Keep the existing virtualization and editor, but contain the text while editing so
/// one unusually long supplier name does not resize every row.</summary>
internal sealed class TenderSupplierColumn : DataGridTextColumn
{
    protected override System.Windows.FrameworkElement GenerateEditingElement(System.Windows.Controls.DataGridCell cell, object dataItem)
    {
        // The cast relies on the base text column producing a TextBox as its editor.
        var editor = (System.Windows.Controls.TextBox)base.GenerateEditingElement(cell, dataItem);
        editor.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
        editor.TextWrapping = System.Windows.TextWrapping.NoWrap;
        // The DataGrid cell should not truncate stored supplier evidence; the open editor
        // scrolls horizontally instead of changing the resting row height.
        editor.MaxLength = 0;
        // The tooltip follows the editor's own text, so a long supplier value stays readable while
        // the editor scrolls sideways.
        editor.SetBinding(System.Windows.FrameworkElement.ToolTipProperty, new Binding("Text") { Source = editor });
        return editor;
    }
}
