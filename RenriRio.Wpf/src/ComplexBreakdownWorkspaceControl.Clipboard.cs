/*
 * Runs the spreadsheet-style editing around the BOQ grid: the formula bar, paste, copy, cut, fill
 * down, column formats and the sum of the selection. SyncFormula copies the current grid cell into
 * the formula box and records _formulaItem and _formulaColumn. CommitFormula later writes that
 * text back to the same cell. Paste, cut, fill down and formula commits each collect
 * BreakdownCellEdit objects that share one SpreadsheetAddresses map. They pass them to
 * _vm.ApplySpreadsheetValues in a single call with a label, then call SyncFormula(true) to reset
 * the bar. _formulaDirty guards the user's unsaved text, so most refreshes leave a half-typed
 * formula alone unless asked to discard it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using System.Windows.Data;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// With discard false, a dirty formula box is left untouched so cell navigation cannot wipe
    /// unsaved typing. _formulaSync stays true only while the box is being rewritten, and the
    /// finally block clears it even if a lookup throws.
    /// </summary>
    private void SyncFormula(bool discard)
    {
        if (_formulaDirty && !discard) return;
        _formulaItem = _boq.CurrentCell.Item as RenriRio.Core.Domain.BoqItem;
        _formulaColumn = _boq.CurrentCell.Column as System.Windows.Controls.DataGridTextColumn;
        _formulaSync = true;
        try
        {
            var rows = SpreadsheetRows();
            var columns = SpreadsheetColumns();
            var rowIndex = System.Array.IndexOf(rows, _formulaItem);
            var columnIndex = System.Array.IndexOf(columns, _formulaColumn);
            // Builds an A1-style address from zero-based positions, for example column index 2 and
            // row index 4 give ColumnName(3) followed by "5". It shows a dash when the cell is not
            // in the spreadsheet row or column lists.
            _cellAddress.Text = rowIndex >= 0 && columnIndex >= 0 ? $"{RenriRio.Core.Analysis.QsFormula.ColumnName(columnIndex + 1)}{rowIndex + 1}" : "—";
            // Only item rows, writable text columns and properties listed as spreadsheet inputs
            // can be edited. Calculated columns stay read-only in the bar.
            var editable = _formulaItem?.QsViewportKind == QsViewportKind.Boq && _formulaColumn is not null && !_formulaColumn.IsReadOnly && RenriRio.Core.Analysis.BreakdownSpreadsheet.InputProperties.Contains(Property(_formulaColumn));
            _formulaText.IsReadOnly = !editable;
            _formulaText.ToolTip = editable ? L("Enter formula; Enter applies, Esc cancels. Calculated outputs remain protected.", "أدخل المعادلة؛ Enter للتطبيق وEsc للإلغاء. النتائج المحسوبة محمية.") : L("Protected / non-numeric cell", "خلية محمية أو غير رقمية");
            _formulaText.Text = string.Empty;
            if (_formulaItem?.QsViewportKind == QsViewportKind.Boq && _formulaColumn is { } column)
            {
                var property = Property(column);
                // An unresolved source quantity shows as blank. Input properties show their stored
                // expression, or else their number: the margin rate is divided by 0.01, so 0.15
                // shows as 15, and the format drops trailing zeros. Other columns copy the text
                // the grid shows.
                if (property == "Quantity" && _formulaItem.HasUnresolvedSourceQuantity) _formulaText.Text = string.Empty;
                else if (RenriRio.Core.Analysis.BreakdownSpreadsheet.InputProperties.Contains(property))
                    _formulaText.Text = BoundExpression(_formulaItem, property) ?? (RenriRio.Core.Analysis.BreakdownSpreadsheet.Read(_formulaItem, property) / (property == nameof(BoqItem.TargetProfitMarginRate) ? 0.01m : 1m)).ToString("0.############################", System.Globalization.CultureInfo.CurrentCulture);
                else if (column.GetCellContent(_formulaItem) is TextBlock block) _formulaText.Text = block.Text;
            }
            // Resets the dirty flag and border colour so the buttons below see a clean state.
            _formulaDirty = false;
            _formulaText.BorderBrush = RenriRio.Wpf.EngineeringWorkspaceUi.Brush("#D9E2EC");
            SyncFormulaButtons();
        }
        finally { _formulaSync = false; }
    }

    /// <summary>
    /// Returns early when the buttons have not been created yet.
    /// </summary>
    private void SyncFormulaButtons()
    {
        if (_formulaConfirm is null)
            return;

        // Confirm needs pending text, a writable cell and an idle view model. Cancel needs only
        // pending text.
        _formulaConfirm.IsEnabled = _formulaDirty && !_formulaText.IsReadOnly && !_vm.IsBusy && !_vm.IsBreakdownEditBusy;
        _formulaCancel.IsEnabled = _formulaDirty;
    }

    private void CommitFormula()
    {
        // Access is checked before any state check, so even a commit with nothing to do still
        // enforces productive access.
        _vm.RequireProductiveAccess();
        if (!_formulaDirty || _formulaText.IsReadOnly || _formulaItem is null || _formulaColumn is null) return;
        // When an in-cell formula editor is open, the value travels through the grid's own commit
        // rather than through ApplySpreadsheetValues.
        if (CurrentFormulaEditor is not null)
        {
            // Both cell and row commits must succeed. If either fails, the method returns with the
            // dirty text kept for correction.
            if (!_boq.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true) || !_boq.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true)) return;
            FinishFormulaGesture(true); _activeFormulaEditor = null; SyncFormula(true); return;
        }
        // Target and text are captured before the grid commits run, so the edit applies to the
        // cell that was active when commit was requested.
        var item = _formulaItem; var column = _formulaColumn; var text = _formulaText.Text;
        if (!_boq.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true) || !_boq.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true)) return;
        // Whitespace-only text applies nothing but still ends the gesture. The finally block
        // resyncs the bar even when applying throws.
        try { if (!string.IsNullOrWhiteSpace(text)) _vm.ApplySpreadsheetValues([new RenriRio.Core.Analysis.BreakdownCellEdit(item, Property(column), text, SpreadsheetAddresses())], "Formula bar edit"); }
        finally { FinishFormulaGesture(true); SyncFormula(true); }
    }

    /// <summary>
    /// Validates every destination before applying anything, so a rejected paste changes no cells.
    /// </summary>
    internal async System.Threading.Tasks.Task PasteSpreadsheetTextAsync(string text, bool useInternalClipboard = false)
    {
        _vm.RequireProductiveAccess();
        if (!IsNumericSpreadsheetCell || _boq.CurrentCell.Item is not RenriRio.Core.Domain.BoqItem current)
            throw new System.ArgumentException("Select an editable numeric input first.");
        if (text.Length > 1_000_000)
            throw new System.ArgumentException("Clipboard input exceeds the safe limit.");
        // Normalises line endings and drops trailing newlines, so "1\t2\r\n3\t4\r\n" becomes two
        // rows instead of three.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n', '\r').Split('\n');
        if (lines.Length > 10_000)
            throw new System.ArgumentException("Paste is limited to 10,000 cells per transaction.");
        // These snapshots let the code detect a grid change during the awaits below.
        var originalView = _boq.ItemsSource; var originalColumn = _boq.CurrentCell.Column;
        RenriRio.Core.Domain.BoqItem[] items;
        // A worksheet view loads only lines.Length pricing rows, starting at the current item,
        // while holding qsIndexGate. Any other source uses every loaded item row.
        if (originalView is RenriRio.Wpf.Controls.QsWorksheetView worksheetView)
        {
            await qsIndexGate.WaitAsync();
            try
            {
                // If the view was replaced while waiting for the gate, the store positions would
                // belong to another worksheet.
                if (!ReferenceEquals(worksheetView, qsView) || qsStore is null)
                    throw new System.InvalidOperationException("The worksheet refreshed while preparing paste. No cells were changed.");
                var startPosition = await qsStore.FindPositionAsync(current.Id);
                if (startPosition is null)
                    throw new System.InvalidOperationException("The selected item is no longer in this worksheet. No cells were changed.");
                items = (await worksheetView.PricingRowsAsync(startPosition.Value, lines.Length)).ToArray();
            }
            finally { qsIndexGate.Release(); }
        }
        else items = _boq.Items.OfType<RenriRio.Core.Domain.BoqItem>().Where(i => i.QsViewportKind == QsViewportKind.Boq).ToArray();
        // The awaits may let the user switch sheet, row or column, so a mismatch aborts before any
        // edit is built.
        if (!ReferenceEquals(originalView, _boq.ItemsSource) || !ReferenceEquals(current, _boq.CurrentCell.Item) || !ReferenceEquals(originalColumn, _boq.CurrentCell.Column))
            throw new System.InvalidOperationException("The active worksheet changed while preparing paste. No cells were changed.");
        // Visible columns in display order, so tab offsets in the text follow the on-screen column
        // order.
        var columns = _boq.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToArray();
        var row = System.Array.IndexOf(items, current); var column = System.Array.IndexOf(columns, _boq.CurrentCell.Column);
        var map = SpreadsheetAddresses();
        var edits = new System.Collections.Generic.List<RenriRio.Core.Analysis.BreakdownCellEdit>();
        if (row < 0) throw new System.ArgumentException("The selected item is not in the current visible pricing rows. No cells were changed.");
        if (column < 0) throw new System.ArgumentException("The selected column is not visible in this worksheet. No cells were changed.");
        // For an internal copy, each pasted value is produced by TranslateCopiedInput from the
        // parsed payload instead of the raw cell text.
        var copied = useInternalClipboard ? ReadInternalSpreadsheetClipboard(text) : null;
        // Each line keeps its own cell count. Example: current at row 0, column 3, with a 2×2
        // block targets rows 0–1 and columns 3–4. A read-only column 4 throws before anything is
        // applied.
        for(var r=0;r<lines.Length;r++){var cells=lines[r].Split('\t');for(var c=0;c<cells.Length;c++){DataGridTextColumn? destination;if(row<0||column<0||row+r>=items.Length||column+c>=columns.Length||columns[column+c] is not DataGridTextColumn target||target.IsReadOnly||!RenriRio.Core.Analysis.BreakdownSpreadsheet.InputProperties.Contains(Property(destination=target)))throw new System.ArgumentException("Paste crosses a protected cell, unloaded row or item boundary. No cells were changed.");var value=copied is null?cells[c]:TranslateCopiedInput(copied,r,c,items[row+r],destination);edits.Add(new RenriRio.Core.Analysis.BreakdownCellEdit(items[row+r],Property(destination),value,map));}}
        // All cells go through one ApplySpreadsheetValues call labelled as a paste.
        _vm.ApplySpreadsheetValues(edits, "Spreadsheet paste"); SyncFormula(true);
    }

    private (RenriRio.Core.Domain.BoqItem[] Items, System.Windows.Controls.DataGridTextColumn[] Columns) SelectedSpreadsheetRectangle(bool editable)
    {
        // Falls back to the current cell when nothing is selected. It rejects the selection if any
        // selected cell lies on a non-item row.
        var selected = _boq.SelectedCells.ToArray(); if(selected.Length==0&&_boq.CurrentCell.IsValid)selected=[_boq.CurrentCell]; var cells=selected.Where(c=>c.Item is RenriRio.Core.Domain.BoqItem i&&i.QsViewportKind==QsViewportKind.Boq).ToArray(); if(cells.Length==0 || cells.Length!=selected.Length)throw new System.ArgumentException("Select a rectangular range of item cells, excluding folder headers.");
        // Rows follow spreadsheet order and columns follow display order. The distinct rows times
        // distinct columns must equal the cell count: two rows by three columns need six cells, so
        // an L-shaped five-cell selection fails. With editable set, every column must be a
        // writable input.
        var ordered=SpreadsheetRows(); var rows=cells.Select(c=>(RenriRio.Core.Domain.BoqItem)c.Item).Distinct().OrderBy(i=>System.Array.IndexOf(ordered,i)).ToArray(); var columns=cells.Select(c=>c.Column).Distinct().OrderBy(c=>c.DisplayIndex).ToArray(); if(rows.Length*columns.Length!=cells.Length||columns.Any(c=>c is not DataGridTextColumn||editable&&(c.IsReadOnly||!RenriRio.Core.Analysis.BreakdownSpreadsheet.InputProperties.Contains(Property((DataGridTextColumn)c))))) throw new System.ArgumentException("Selection must be one complete rectangle of compatible cells.");
        return (rows, columns.Cast<DataGridTextColumn>().ToArray());
    }

    internal string SpreadsheetSelectionText()
    {
        // Rows are joined with CRLF and cells with tabs, the usual layout for spreadsheet paste.
        var (rows,cols)=SelectedSpreadsheetRectangle(false);
        return string.Join("\r\n",rows.Select(row=>string.Join("\t",cols.Select(col=>BreakdownCellTsv(row,col)))));
    }
    /// <summary>The text a cell shows, as copied to the clipboard.</summary>
    private string BreakdownCellTsv(RenriRio.Core.Domain.BoqItem item, DataGridTextColumn column)
    {
        // Unresolved source quantities, and the amounts derived from them, copy as blanks.
        if (item.HasUnresolvedSourceQuantity && Property(column) is "Quantity" or "FinalAmount")
            return "";
        // Folder-filtered items copy the folder-adjusted figure that FolderDisplayConverter
        // produces.
        if (HasFolderSourceFilter(item) && Property(column) is "Quantity" or "FinalAmount")
            return (string)new FolderDisplayConverter(this, column, Property(column) == "FinalAmount").Convert(new object[] { item }, typeof(string), null, CultureInfo.CurrentCulture);
        // A detached TextBlock evaluates the column binding, so the copied text carries the same
        // format and converter as the cell.
        var text = new TextBlock { DataContext = item };
        // A numeric column with a DisplayPath copies its display path and format. Otherwise the
        // clipboard binding is used, or the main binding if there is none.
        BindingBase binding = column is TenderNumericColumn numeric && numeric.DisplayPath != null
            ? new Binding(numeric.DisplayPath) { StringFormat = numeric.DisplayFormat }
            : column.ClipboardContentBinding ?? column.Binding;
        // Rebuilds the binding with the item as Source and OneWay mode, keeping converter, format
        // and fallbacks, so reading the text cannot write back into the item.
        if (binding is Binding s)
            binding = new Binding { Path = s.Path, Source = item, Mode = BindingMode.OneWay, Converter = s.Converter, ConverterParameter = s.ConverterParameter, ConverterCulture = s.ConverterCulture, StringFormat = s.StringFormat, TargetNullValue = s.TargetNullValue, FallbackValue = s.FallbackValue };
        BindingOperations.SetBinding(text, TextBlock.TextProperty, binding);
        // The TextBlock is never placed in a visual tree, so the target is refreshed explicitly
        // before reading.
        text.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
        // The binding is cleared after reading so the temporary element holds no link to the item.
        try { return text.Text; }
        finally { BindingOperations.ClearBinding(text, TextBlock.TextProperty); }
    }
    private void CopySpreadsheetCells() => WriteSpreadsheetClipboard(true);
    internal void CopyCurrentWorksheetCells() => SpreadsheetAction(CopySpreadsheetCells);
    /// <summary>
    /// Cut is a copy followed by writing "0" into every cell of an editable rectangle.
    /// </summary>
    private void CutSpreadsheetCells()
    {
        var (rows,cols)=SelectedSpreadsheetRectangle(true);
        var map=SpreadsheetAddresses();
        // Quantity columns are refused outright, so cut never zeroes a quantity.
        if(cols.Any(c=>Property(c)=="Quantity")) throw new System.ArgumentException("Cut cannot clear BOQ quantities. Use an explicit validated edit instead.");
        var edits=rows.SelectMany(item=>cols.Select(col=>new RenriRio.Core.Analysis.BreakdownCellEdit(item,Property(col),"0",map))).ToArray();
        // Prepare runs before the clipboard is written, so if it throws, neither the clipboard nor
        // the values change.
        BreakdownSpreadsheet.Prepare(SpreadsheetRows(), edits); WriteSpreadsheetClipboard(false); _vm.ApplySpreadsheetValues(edits,"Spreadsheet cut"); SyncFormula(true);
    }
    private void FillSpreadsheetDown()
    {
        // The first selected row in spreadsheet order is the source, so at least two rows are
        // needed.
        var (rows,cols)=SelectedSpreadsheetRectangle(true); if(rows.Length<2)throw new System.ArgumentException("Select a source row and destination rows.");
        var ordered=SpreadsheetRows(); var first=System.Array.IndexOf(ordered,rows[0]); var map=SpreadsheetAddresses(); var edits=new System.Collections.Generic.List<RenriRio.Core.Analysis.BreakdownCellEdit>();
        // The source is the stored expression, or else the invariant-culture value with the margin
        // rate scaled by 100. It is translated by each target's row offset with no column shift,
        // for example from source index 4 to target index 6 is an offset of 2.
        foreach(var col in cols){var p=Property(col);var source=BoundExpression(rows[0],p)??(RenriRio.Core.Analysis.BreakdownSpreadsheet.Read(rows[0],p)/(p=="TargetProfitMarginRate"?.01m:1m)).ToString(System.Globalization.CultureInfo.InvariantCulture);foreach(var item in rows.Skip(1))edits.Add(new RenriRio.Core.Analysis.BreakdownCellEdit(item,p,RenriRio.Core.Analysis.QsFormula.Translate(source.ToUpperInvariant(),System.Array.IndexOf(ordered,item)-first,0,false),map));}
        _vm.ApplySpreadsheetValues(edits,"Spreadsheet fill down"); SyncFormula(true);
    }
    private void FormatSpreadsheetColumn(string? format, System.Windows.TextAlignment? alignment)
    {
        // Only numeric tender columns can be formatted. Any other column is left as it is.
        if (_boq.CurrentCell.Column is not TenderNumericColumn column)
            return;
        if (format is not null)
        {
            // Stores the format per column in _worksheetFormats and sets it as the display format
            // as well as the cell binding.
            _worksheetFormats[column] = format;
            column.DisplayFormat = format;
            if (column.Binding is Binding old)
            {
                // A binding instance is immutable after ItemsControl binds it; retain validation/conversion while applying format.
                var next = new Binding(old.Path.Path) { Mode=old.Mode, UpdateSourceTrigger=old.UpdateSourceTrigger, StringFormat=format, Converter=old.Converter, ConverterParameter=old.ConverterParameter, ConverterCulture=old.ConverterCulture, ValidatesOnExceptions=old.ValidatesOnExceptions, ValidatesOnDataErrors=old.ValidatesOnDataErrors, ValidatesOnNotifyDataErrors=old.ValidatesOnNotifyDataErrors, NotifyOnValidationError=old.NotifyOnValidationError };
                // Validation rules are copied across so the new binding rejects the same input as
                // the old one.
                foreach (var rule in old.ValidationRules) next.ValidationRules.Add(rule);
                column.Binding = next;
            }
        }
        // Template elements are shared by every item row and indentation container.  Never mutate the element StaticResource
        // to change one column's alignment; provide an explicit column style whose base remains the shared layout template.
        var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock), column.ElementStyle);
        // Each call builds on the current ElementStyle, so repeated calls stack derived styles and
        // the newest alignment setter wins. A null alignment adds only the extra layer.
        if (alignment is { } a) style.Setters.Add(new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, a));
        column.ElementStyle = style;
    }

    private void UpdateCellSummary()
    {
        try
        {
            // Only input cells on item rows count. A folder-filtered quantity uses its effective
            // folder quantity, and taking 10,001 values is enough to tell when the limit of 10,000
            // is passed.
            var values = _boq.SelectedCells
                .Where(c => c.Item is RenriRio.Core.Domain.BoqItem i && i.QsViewportKind==QsViewportKind.Boq && c.Column is DataGridTextColumn col && RenriRio.Core.Analysis.BreakdownSpreadsheet.InputProperties.Contains(Property(col)))
                .Select(c => Property((DataGridTextColumn)c.Column)=="Quantity"&&HasFolderSourceFilter((RenriRio.Core.Domain.BoqItem)c.Item)?EffectiveFolderQuantity((RenriRio.Core.Domain.BoqItem)c.Item):RenriRio.Core.Analysis.BreakdownSpreadsheet.Read((RenriRio.Core.Domain.BoqItem)c.Item, Property((DataGridTextColumn)c.Column))).Take(10_001).ToArray();
            // An empty selection or one over 10,000 cells shows no summary.
            _cellSummary.Text = values.Length <= 10_000 && values.Length > 0 ? L($"Sum {values.Sum():N2} · Avg {values.Average():N2} · Count {values.Length}", $"المجموع {values.Sum():N2} · المتوسط {values.Average():N2} · العدد {values.Length}") : string.Empty;
        }
        catch (System.OverflowException) { _cellSummary.Text = L("Selection total exceeds numeric limit", "مجموع التحديد يتجاوز الحد الرقمي"); }
        catch (System.InvalidOperationException) { _cellSummary.Text = L("Review source quantity allocation", "راجع توزيع كمية المصادر"); }
        // The tooltip repeats the text so a summary cut off in the status area can still be read
        // in full.
        _cellSummary.ToolTip = _cellSummary.Text;
    }

    /// <summary>
    /// These read-only CLR wrappers expose the control's dependency properties to code.
    /// </summary>
    public string WorksheetLocationCaption => (string)GetValue(ComplexBreakdownWorkspaceControl.WorksheetLocationCaptionProperty);
    public string WorksheetAnalysisCaption => (string)GetValue(ComplexBreakdownWorkspaceControl.WorksheetAnalysisCaptionProperty);
    public double WorksheetContentWidth => (double)GetValue(ComplexBreakdownWorkspaceControl.WorksheetContentWidthProperty);
    public double WorksheetViewportWidth => (double)GetValue(ComplexBreakdownWorkspaceControl.WorksheetViewportWidthProperty);
    /// <summary>
    /// Lists the registered worksheet columns in on-screen order.
    /// </summary>
    internal IEnumerable<System.Windows.Controls.DataGridColumn> WorksheetColumns => _worksheetColumns.Select(entry => entry.Item1).OrderBy(column => column.DisplayIndex);
    /// <summary>
    /// True exactly while an analysis popup instance exists.
    /// </summary>
    public bool IsAnalysisOpen => _analysisPopup is not null;
    public ModernWorkspacePopup? AnalysisPopup => _analysisPopup;
}
