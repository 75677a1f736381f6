/*
 * Supports spreadsheet-style copy and paste of breakdown inputs and mouse-picked formula
 * references in the item grid. A copy stores each selected cell's literal and manual formula in a
 * CopiedSelection and puts a random stamp on the clipboard. A paste only reuses those formulas
 * when the clipboard text and stamp still match and the same control and project are current, and
 * it shifts each formula by the row and column offset. While a draft starting with '=' is pending,
 * clicking or dragging over editable input cells writes an address or range into the editor at the
 * saved selection and highlights those cells. The gesture state is the _reference* fields, mouse
 * capture and the highlighted cell list, and FinishFormulaGesture resets all of it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using RenriRio.Wpf.ViewModels;
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis;
using System.IO;

namespace RenriRio.Wpf
{
    public sealed partial class ComplexBreakdownWorkspaceControl {
    /// <summary>
    /// Builds one CopiedInput per cell of the selected rows and columns, keeping any manual formula
    /// beside an invariant-culture literal; the target profit margin rate is divided by 0.01, so a
    /// read value of 0.15 is copied as "15".
    /// </summary>
    internal CopiedSelection CaptureSpreadsheetCopy()
    {
        var (rows, columns) = SelectedSpreadsheetRectangle(true);
        var cells = rows.Select(item => columns.Select(column =>
        {
            var property = Property(column);
            item.ManualNumericInputs.TryGetValue(property, out var manual);
            // Folder-filtered quantities copy the effective folder quantity with no formula, so
            // they always paste as plain values; an unresolved source quantity copies as empty
            // text.
            if (property == nameof(BoqItem.Quantity) && HasFolderSourceFilter(item)) return new CopiedInput(item, column, item.HasUnresolvedSourceQuantity ? "" : EffectiveFolderQuantity(item).ToString(System.Globalization.CultureInfo.InvariantCulture), null);
            return new CopiedInput(item, column, item.HasUnresolvedSourceQuantity && property == nameof(BoqItem.Quantity) ? "" : (BreakdownSpreadsheet.Read(item, property) / (property == nameof(BoqItem.TargetProfitMarginRate) ? 0.01m : 1m)).ToString(System.Globalization.CultureInfo.InvariantCulture), manual);
        }).ToArray()).ToArray();
        // The owner and project are later compared by reference, and the "N" GUID stamp is the
        // only link between this object and the clipboard contents.
        return new(this, _vm.State, Guid.NewGuid().ToString("N"), SpreadsheetSelectionText(), cells);
    }
    /// <summary>
    /// Called with formulas false for cut, which puts plain text on the clipboard and drops any
    /// formula capture.
    /// </summary>
    private void WriteSpreadsheetClipboard(bool formulas)
    {
        var text = SpreadsheetSelectionText();
        CopiedSelection? copied = null;
        // With no selected cells the current cell alone decides whether formulas can be captured.
        var selected = _boq.SelectedCells.Count > 0 ? _boq.SelectedCells.ToArray() : [_boq.CurrentCell];
        // Formulas are captured only when every selected cell is a valid, editable text column
        // bound to an input property; one protected or calculated cell makes the whole copy
        // text-only.
        if (formulas && selected.All(c => c.IsValid && c.Column is DataGridTextColumn column && !column.IsReadOnly && BreakdownSpreadsheet.InputProperties.Contains(Property(column))))
            copied = CaptureSpreadsheetCopy();
        var data = new DataObject();
        data.SetText(text);
        if (copied is not null) data.SetData(FormulaClipboardFormat, copied.Stamp);
        // Passing true asks the clipboard to keep the data after this application exits.
        Clipboard.SetDataObject(data, true);
        // Storing null when nothing was captured invalidates an earlier copy, so a later paste
        // falls back to the text.
        _copiedInputs = copied;
        if (!formulas) _vm.ReportBreakdownInputIssue(L("Cut copies values; use Copy or Fill Down to preserve formulas.", "القص ينسخ القيم؛ استخدم النسخ أو التعبئة لأسفل للحفاظ على المعادلات."));
    }
    /// <summary>
    /// Returns null, meaning the paste is treated as ordinary text, when no copy exists or when the
    /// clipboard text or stamp no longer match it, for example after another program overwrote the
    /// clipboard.
    /// </summary>
    private CopiedSelection? ReadInternalSpreadsheetClipboard(string text)
    {
        var copy = _copiedInputs;
        if (copy is null || copy.Text != text || !System.Windows.Clipboard.ContainsData(FormulaClipboardFormat) ||
            System.Windows.Clipboard.GetData(FormulaClipboardFormat) as string != copy.Stamp) return null;
        // A matching stamp from another control or project is rejected outright instead of being
        // pasted as values.
        if (!ReferenceEquals(copy.Owner, this) || !ReferenceEquals(copy.Project, _vm.State))
            throw new ArgumentException("Formula copy is restricted to the same current Breakdown. Paste explicit values for another project or discipline.");
        return copy;
    }
    /// <summary>
    /// Returns the text to paste for copied cell (row, column) into target; literals pass through
    /// unchanged, and formulas are shifted by the distance from the source cell to the target cell.
    /// </summary>
    internal string TranslateCopiedInput(CopiedSelection copy, int row, int column, BoqItem target, DataGridTextColumn targetColumn)
    {
        if (!ReferenceEquals(copy.Owner, this) || !ReferenceEquals(copy.Project, _vm.State) || row >= copy.Cells.Length || column >= copy.Cells[row].Length)
            throw new ArgumentException("The copied worksheet context changed. No cells were changed.");
        var input = copy.Cells[row][column];
        if (input.Formula is null) return input.Literal;
        var rows = SpreadsheetRows();
        var columns = SpreadsheetColumns();
        // Despite its name, c0 is the target item's row index, so the row shift is c0 - r0; a
        // formula copied from row index 2, column index 3 and pasted at row index 5, column index
        // 4 is shifted 3 rows and 1 column.
        int r0 = Array.IndexOf(rows, input.Item), c0 = Array.IndexOf(rows, target), col0 = Array.IndexOf(columns, input.Column), col1 = Array.IndexOf(columns, targetColumn);
        if (Math.Min(r0, c0) < 0 || Math.Min(col0, col1) < 0) throw new ArgumentException("A copied item or column is no longer available. No cells were changed.");
        // Renders the stored formula through the inverted address map; a source that no longer
        // maps shows up as #REF! and stops the paste before any cell changes.
        var source = BreakdownSpreadsheet.Display(input.Formula, SpreadsheetAddresses().ToDictionary(p => p.Value, p => p.Key));
        if (source.Contains("#REF!", StringComparison.Ordinal)) throw new ArgumentException("A copied formula source is no longer available. No cells were changed.");
        // Translation errors are rethrown as ArgumentException, the same type as the other paste
        // rejections here.
        try { return QsFormula.Translate(source.ToUpperInvariant(), c0 - r0, col1 - col0, false); }
        catch (InvalidDataException ex) { throw new ArgumentException(ex.Message, ex); }
    }
    /// <summary>
    /// The last attached editor counts as current only while its enclosing cell is still in edit
    /// mode.
    /// </summary>
    private TextBox? CurrentFormulaEditor => _activeFormulaEditor is { } editor && FormulaCellAncestor(editor) is { IsEditing: true } ? editor : null;
    /// <summary>
    /// Reapplies each numeric column's recorded style if something has replaced it since
    /// configuration.
    /// </summary>
    internal void RestoreNumericSpreadsheetStyles()
    {
        foreach (var entry in _numericCellStyles)
            if (!ReferenceEquals(entry.Key.CellStyle, entry.Value)) entry.Key.CellStyle = entry.Value;
    }
    /// <summary>
    /// Restyles the tender numeric, quantity and final amount columns; read-only quantity and
    /// amount columns that are not tender columns are rebound to captured values shown with two
    /// decimals.
    /// </summary>
    private void ConfigureNumericSpreadsheetInteraction()
    {
        foreach (var column in SpreadsheetColumns().Where(c => c is TenderNumericColumn || Property(c) is nameof(BoqItem.Quantity) or nameof(BoqItem.FinalAmount)))
        {
            if (column is not TenderNumericColumn && column.IsReadOnly)
            {
                if (Property(column) is nameof(BoqItem.Quantity))
                    column.Binding = new Binding(nameof(BoqItem.CapturedQuantity)) { StringFormat = "N2" };
                if (Property(column) is nameof(BoqItem.FinalAmount))
                    column.Binding = new Binding(nameof(BoqItem.CapturedAmount)) { StringFormat = "N2" };
            }
            // Each new style is based on the column's existing one, so earlier setters still apply
            // under the added ones.
            var cell = new Style(typeof(TextBlock), column.ElementStyle);
            cell.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            cell.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            cell.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));
            cell.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(3, 0, 3, 0)));
            column.ElementStyle = cell;
            var edit = new Style(typeof(TextBox), column.EditingElementStyle);
            edit.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Center));
            edit.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            edit.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(3)));
            edit.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(3, 6, 3, 6)));
            column.EditingElementStyle = edit;
            var style = new Style(typeof(DataGridCell), column.CellStyle);
            // Only rows whose viewport kind is Boq get the white background, right border and a
            // template that shows selection shading and a focus outline.
            var viewportTrigger = new DataTrigger { Binding = new Binding(nameof(BoqItem.QsViewportKind)), Value = QsViewportKind.Boq };
            viewportTrigger.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.White));
            viewportTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, EngineeringWorkspaceUi.Brush("#D6EAF2")));
            viewportTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 0)));
            viewportTrigger.Setters.Add(new Setter(Control.TemplateProperty, System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='DataGridCell'><Grid><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ContentPresenter VerticalAlignment='Center'/></Border><Border x:Name='focus' BorderBrush='#086CFF' BorderThickness='1' Visibility='Collapsed' IsHitTestVisible='False'/></Grid><ControlTemplate.Triggers><Trigger Property='IsSelected' Value='True'><Setter Property='Background' Value='#EDF5FF'/></Trigger><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='focus' Property='Visibility' Value='Visible'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")));
            style.Triggers.Add(viewportTrigger);
            // Cells picked as formula references get this highlight through
            // FormulaReferenceProperty, which InsertFormulaReference sets.
            var reference = new Trigger { Property = FormulaReferenceProperty, Value = true };
            reference.Setters.Add(new Setter(Control.BackgroundProperty, EngineeringWorkspaceUi.Brush("#E5F6F2")));
            reference.Setters.Add(new Setter(Control.BorderBrushProperty, EngineeringWorkspaceUi.Brush("#319B84")));
            style.Triggers.Add(reference);
            column.CellStyle = style;
            // Recorded so RestoreNumericSpreadsheetStyles can put this style back later.
            _numericCellStyles[column] = style;
        }
        var rowStyle = new Style(typeof(DataGridRow), _boq.RowStyle);
        var rowTrigger = new DataTrigger { Binding = new Binding(nameof(BoqItem.QsViewportKind)), Value = QsViewportKind.Boq };
        rowTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, EngineeringWorkspaceUi.Brush("#D6EAF2")));
        rowStyle.Triggers.Add(rowTrigger);
        _boq.RowStyle = rowStyle;
        PreviewMouseLeftButtonDown += ReferenceMouseDown;
        PreviewMouseMove += ReferenceMouseMove;
        // Releasing the button ends the drag but keeps the highlights, so the picked range stays
        // visible while the formula is still being edited.
        PreviewMouseLeftButtonUp += (_, e) => { if (_referenceDragging) { FinishFormulaGesture(false); e.Handled = true; } };
        LostMouseCapture += (_, _) => _referenceDragging = false;
        Unloaded += (_, _) => FinishFormulaGesture(true);
        // QS may swap its editors after a staged Enter commit. Refresh the preserved formula
        // from the grid the next time dispatcher work is otherwise idle.
        _boq.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(() => { if (CurrentFormulaEditor is null) { _activeFormulaEditor = null; FinishFormulaGesture(true); SyncFormula(true); } }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    /// <summary>
    /// Makes the editor the active formula editor for the item and column; every handler first
    /// checks it is still the active one, so events from replaced editors are ignored.
    /// </summary>
    private void AttachFormulaEditor(TextBox editor, BoqItem item, DataGridTextColumn column)
    {
        _activeFormulaEditor = editor;
        _formulaItem = item;
        _formulaColumn = column;
        editor.TextChanged += (_, _) =>
        {
            // _formulaSync is set while MirrorFormulaDraft writes text, which stops the mirrored
            // change from echoing back or marking the draft dirty a second time.
            if (_formulaSync || !ReferenceEquals(editor, _activeFormulaEditor)) return;
            _formulaDirty = true;
            MirrorFormulaDraft(editor);
            SyncFormulaButtons();
        };
        editor.PreviewKeyDown += (_, e) =>
        {
            // Escape and Enter are handled here so the grid's own key handling does not commit or
            // cancel the draft first.
            if (e.Key == Key.Escape) { CancelFormulaEdit(); e.Handled = true; }
            else if (e.Key == Key.Enter) { CommitFormula(); e.Handled = true; }
        };
        editor.Unloaded += (_, _) =>
        {
            if (!ReferenceEquals(editor, _activeFormulaEditor)) return;
            _activeFormulaEditor = null;
            FinishFormulaGesture();
            // QS may swap its visible editor several times after a staged commit or while
            // refreshing calculated cells. Only synchronize once no cell editor is active and
            // the formula bar has no keyboard focus.
            Dispatcher.BeginInvoke(() =>
            {
                if (_activeFormulaEditor is null && !((UIElement)_formulaText).IsKeyboardFocusWithin)
                    SyncFormula(true);
            }, System.Windows.Threading.DispatcherPriority.DataBind);
        };
    }
    // The formula bar and inline cell editor describe the same draft. Keep them
    // synchronized without committing so transient QS editor swaps cannot lose text.
    private void MirrorFormulaDraft(TextBox source)
    {
        // Text typed in the formula bar goes to the current cell editor and text typed in a cell
        // goes to the formula bar; with no live cell editor nothing is mirrored.
        var target = ReferenceEquals(source, _formulaText) ? CurrentFormulaEditor : _formulaText;
        if (target is null || target.Text == source.Text) return;
        _formulaSync = true;
        try { target.Text = source.Text; }
        finally { _formulaSync = false; }
    }
    private void CancelFormulaEdit()
    {
        FinishFormulaGesture();
        // Cancel every editing unit so a rejected draft cannot commit.
        _boq.CancelEdit(DataGridEditingUnit.Cell);
        _boq.CancelEdit(DataGridEditingUnit.Row);
        _activeFormulaEditor = null;
        SyncFormula(true);
        _boq.Focus();
    }
    /// <summary>
    /// Walks up from a hit element to the nearest DataGridCell, using visual parents for visual
    /// elements and logical parents for the rest; returns null when no cell encloses it.
    /// </summary>
    private static DataGridCell? FormulaCellAncestor(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is DataGridCell cell) return cell;
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node) : System.Windows.LogicalTreeHelper.GetParent(node);
        }
        return null;
    }
    private bool TryReferenceCell(DataGridCell? cell, out BoqItem item, out DataGridTextColumn column)
    {
        item = null!;
        column = null!;
        // Only Boq viewport rows in an editable text column of this grid that is bound to an input
        // property can be referenced.
        if (cell?.DataContext is not BoqItem probe || probe.QsViewportKind != QsViewportKind.Boq || cell.Column is not DataGridTextColumn editable || !_boq.Columns.Contains(editable)) return false;
        if (!BreakdownSpreadsheet.InputProperties.Contains(Property(editable)) || editable.IsReadOnly) return false;
        item = probe;
        column = editable;
        return true;
    }
    private void ReferenceMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks outside the grid's own columns are ignored and keep their normal behaviour.
        var cell = FormulaCellAncestor(e.OriginalSource as DependencyObject);
        if (cell is null || !_boq.Columns.Contains(cell.Column)) return;
        // A pending formula draft, not the gesture path, decides when references are editable.
        var editor = _formulaText.IsKeyboardFocusWithin ? _formulaText : CurrentFormulaEditor;
        // Without a pending '=' draft, or with a read-only formula bar, the click works as usual,
        // and a dirty formula-bar draft is committed first.
        if (editor is not { Text: var text } || !text.TrimStart().StartsWith('=') || _formulaText.IsReadOnly)
        {
            if (_formulaText.IsKeyboardFocusWithin && _formulaDirty) SpreadsheetAction(CommitFormula);
            return;
        }
        // A click inside the cell that is being edited by the same editor only moves the caret.
        if (cell.IsEditing && ReferenceEquals(editor, _activeFormulaEditor)) return;
        // Formula reference is a worksheet gesture.
        e.Handled = true;
        if (!TryReferenceCell(cell, out var item, out var column))
        {
            _vm.ReportBreakdownInputIssue(L("Select an editable item input; calculated outputs and headers remain protected.", "اختر مدخلاً رقمياً للبند؛ النتائج والعناوين محمية."));
            return;
        }
        _referenceEditor = editor;
        _referenceOrigin = (item, column);
        // The selection is saved so every move during the drag replaces the same span instead of
        // appending another reference.
        _referenceStart = editor.SelectionStart; _referenceLength = editor.SelectionLength;
        _referenceDragging = true;
        // Subtree capture keeps move and release events coming to this control while the pointer
        // travels over the grid.
        Mouse.Capture(this, CaptureMode.SubTree);
        InsertFormulaReference(item, column);
        editor.Focus();
    }
    private void ReferenceMouseMove(object sender, MouseEventArgs e)
    {
        if (!_referenceDragging || e.LeftButton != MouseButtonState.Pressed) return;
        // Hit-testing at the pointer position finds the cell under the mouse, since captured
        // events may not originate from it.
        var cell = FormulaCellAncestor(_boq.InputHitTest(e.GetPosition(_boq)) as DependencyObject);
        if (TryReferenceCell(cell, out var item, out var column)) InsertFormulaReference(item, column);
        e.Handled = true;
    }
    private void InsertFormulaReference(BoqItem last, DataGridTextColumn lastColumn)
    {
        if (_referenceOrigin is not { } origin || _referenceEditor is not { } editor) return;
        var rows = SpreadsheetRows();
        var columns = SpreadsheetColumns();
        // Positions in the current row and column order give the reference address; a row or
        // column that is gone leaves the text unchanged.
        int firstRow = Array.IndexOf(rows, origin.Item), lastRow = Array.IndexOf(rows, last);
        int firstColumn = Array.IndexOf(columns, origin.Column), secondColumn = Array.IndexOf(columns, lastColumn);
        if (Math.Min(firstRow, lastRow) < 0 || Math.Min(firstColumn, secondColumn) < 0) return;
        // Only a range of realized, editable input cells is referenced; otherwise the
        // current reference stays as it is.
        var components = new List<DataGridCell>();
        for (int rowIndex = Math.Min(firstRow, lastRow); rowIndex <= Math.Max(firstRow, lastRow); rowIndex++)
        {
            // A row that is not realized, for example one virtualized out of view, aborts the
            // update so the previous reference stays.
            if (_boq.ItemContainerGenerator.ContainerFromItem(rows[rowIndex]) is not DataGridRow row) return;
            var rowCells = Descendants<DataGridCell>(row).ToArray();
            for (int columnIndex = Math.Min(firstColumn, secondColumn); columnIndex <= Math.Max(firstColumn, secondColumn); columnIndex++)
            {
                var component = rowCells.FirstOrDefault(x => x.Column == columns[columnIndex]);
                if (!TryReferenceCell(component, out _, out _)) return;
                components.Add(component!);
            }
        }
        // Rows and columns are made 1-based and ordered, so a drag from a lower-right cell to an
        // upper-left cell still gives the top-left address first.
        string a = QsFormula.ColumnName(Math.Min(firstColumn, secondColumn) + 1) + (Math.Min(firstRow, lastRow) + 1).ToString();
        string b = QsFormula.ColumnName(Math.Max(firstColumn, secondColumn) + 1) + (Math.Max(firstRow, lastRow) + 1).ToString();
        // A single cell gives one address with no colon.
        string range = a == b ? a : a + ":" + b;
        editor.Select(_referenceStart, _referenceLength);
        editor.SelectedText = range;
        // The stored length now covers the inserted text, so the next move replaces it.
        _referenceLength = range.Length;
        editor.CaretIndex = _referenceStart + range.Length;
        // Old highlights are cleared before the cells of the new range are marked.
        ClearFormulaHighlights();
        foreach (var visual in components)
        {
            visual.SetValue(FormulaReferenceProperty, true);
            _formulaReferenceCells.Add(visual);
        }
    }
    private void ClearFormulaHighlights()
    {
        foreach (var cell in _formulaReferenceCells) cell.ClearValue(FormulaReferenceProperty);
        _formulaReferenceCells.Clear();
    }
    /// <summary>
    /// Ends a reference drag and releases capture only if this control holds it; with clear false
    /// the highlighted cells stay marked.
    /// </summary>
    private void FinishFormulaGesture(bool clear = true)
    {
        _referenceDragging = false;
        if (Mouse.Captured == this) Mouse.Capture(null);
        _referenceOrigin = null; _referenceEditor = null;
        if (clear) ClearFormulaHighlights();
    } }
}
