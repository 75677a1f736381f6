/*
 * Makes the breakdown data grids respond to the keyboard like a spreadsheet: keys are intercepted
 * on the preview pass, then paste, tick toggling, editing, commit-and-move and caret-style
 * navigation are applied. The preview handler first checks whether a text editor has the key and
 * then sends each key to one helper. The move helpers work out a target item and column from the
 * visible items and the visible columns in display order. They then call SelectBreakdownCell,
 * which sets the current and selected cell and focuses the cell, either at once or after a
 * deferred scroll. Grids bound to a QsWorksheetView are sent to separate Qs methods instead.
 * Shared fields carry edit options, collapsed ids and a per-grid request counter, so that retries
 * and deferred dispatcher callbacks can tell whether they still apply.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on the tunnelling preview pass, so setting Handled stops the DataGrid's own key
    /// handling. The order of the checks matters: paste, Back/Delete and Space come before F2,
    /// Enter and Tab. Once Tab has been checked, every other key is left alone while a text editor
    /// is active, so arrows, Home and End move the caret and not the cell.
    /// </summary>
    private async void BreakdownGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        var control = (modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // This flag decides which keys are treated as text input and which as grid commands in
        // every branch below.
        var nativeTextEditing = UsesNativeTextEditing(e.OriginalSource as DependencyObject);

        if (control && e.Key == Key.V && !nativeTextEditing)
        {
            PasteBreakdownCells(grid);
            e.Handled = true;
            return;
        }

        // With no editor active, a plain Back or Delete is swallowed, so it neither clears the
        // cell nor reaches the grid.
        if (!nativeTextEditing &&
            modifiers == ModifierKeys.None &&
            e.Key is Key.Back or Key.Delete)
        {
            e.Handled = true;
            return;
        }

        if (!nativeTextEditing &&
            modifiers == ModifierKeys.None &&
            e.Key == Key.Space &&
            grid.CurrentCell.Item is RenriRio.Core.Domain.BoqItem rfqItem &&
            IsRfqColumn(grid.CurrentCell.Column))
        {
            // The tick is flipped in memory first and then committed through the view model, so
            // the box updates before the await completes. The key is marked handled before the
            // await, while the event is still routing, so the grid does not toggle the tick again.
            rfqItem.SelectedForRfq = !rfqItem.SelectedForRfq;
            // Handled must be set before the await. After the first await the routed event has
            // already moved on, and a later assignment would have no effect.
            e.Handled = true;
            await _viewModel.CommitRfqItemSelectionAsync(rfqItem);
            return;
        }

        if (e.Key == Key.F2 && !nativeTextEditing)
        {
            // F2 on the System or WorkStageDisplay column opens the engineering editor once the
            // tender is ready. The editor is anchored to the realized cell, or to the grid when
            // that row is not generated.
            if (_tenderReady &&
                grid.CurrentCell.Item is RenriRio.Core.Domain.BoqItem engineeringItem &&
                (grid.CurrentCell.Column.SortMemberPath is "System" or "WorkStageDisplay"))
            {
                OpenTenderEngineeringEditor(
                    grid,
                    engineeringItem,
                    grid.CurrentCell.Column.SortMemberPath ?? string.Empty,
                    (UIElement?)FindRealizedBreakdownCell(grid, engineeringItem, grid.CurrentCell.Column) ?? grid);
                e.Handled = true;
                return;
            }

            // F2 starts an edit with the caret kept (selectAll false), but only on editable
            // columns. The key is consumed either way.
            if (TryGetEditableProperty(grid.CurrentCell.Column, out _))
            {
                BeginBreakdownEdit(grid, selectAll: false);
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // A failed commit, such as a validation error, keeps focus in the editor and does not
            // move. On success the selection moves one row down, or one row up with Shift.
            if (nativeTextEditing)
            {
                if (!CommitCurrentBreakdownCell(grid))
                {
                    e.Handled = true;
                    return;
                }

                MoveBreakdownByRows(grid, shift ? -1 : 1);
            }
            else if (TryGetEditableProperty(grid.CurrentCell.Column, out _))
            {
                // Enter outside an editor starts the edit with all text selected, so typing
                // replaces the value.
                BeginBreakdownEdit(grid, selectAll: true);
            }

            e.Handled = true;
            return;
        }

        if (e.Key == Key.Tab)
        {
            // Tab commits first and moves only if the commit succeeds. Shift+Tab moves backwards
            // through the editable columns.
            if (nativeTextEditing && !CommitCurrentBreakdownCell(grid))
            {
                e.Handled = true;
                return;
            }

            MoveBreakdownTab(grid, shift);
            e.Handled = true;
            return;
        }

        if (nativeTextEditing)
        {
            return;
        }

        // Only a plain Up or Down arrives here. Ctrl+Up and Ctrl+Down fall through to the edge
        // jump below, and Shift with an arrow reaches neither branch.
        if (!control && !shift && e.Key is Key.Down or Key.Up)
        {
            MoveBreakdownByRows(grid, e.Key == Key.Down ? 1 : -1);
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Home or Key.End)
        {
            MoveBreakdownHomeEnd(grid, e.Key == Key.End, control);
            e.Handled = true;
            return;
        }

        if (control && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            MoveBreakdownToEdge(grid, e.Key);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns without doing anything unless the current cell is a BoqItem in an editable column.
    /// The selectAll and initialText options are kept in shared fields so they are still set if the
    /// edit only starts during a later asynchronous retry.
    /// </summary>
    private void BeginBreakdownEdit(DataGrid grid, bool selectAll, string? initialText = null)
    {
        if (grid.CurrentCell.Item is not RenriRio.Core.Domain.BoqItem item ||
            grid.CurrentCell.Column is not { } column ||
            !TryGetEditableProperty(column, out _))
        {
            return;
        }

        _selectBreakdownEditorText = selectAll;
        _breakdownEditorInitialText = initialText;
        if (TryBeginBreakdownEdit(grid, item, column))
        {
            return;
        }

        grid.ScrollIntoView(item, column);
        // The cell may be virtualized out of view, so it is scrolled into view and the edit is
        // retried after layout has run.
        RetryBeginBreakdownEditAsync(grid, item, column);
    }

    /// <summary>
    /// Makes up to five attempts. The first yields at Loaded priority so the layout triggered by
    /// the scroll can finish, the later ones at Input priority with a 16 ms wait between attempts.
    /// It stops early if the current cell has changed. Giving up or stopping clears both edit
    /// option fields, so they do not affect a later edit.
    /// </summary>
    private async void RetryBeginBreakdownEditAsync(
        DataGrid grid,
        RenriRio.Core.Domain.BoqItem item,
        DataGridColumn column)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await Dispatcher.Yield(attempt == 0
                ? DispatcherPriority.Loaded
                : DispatcherPriority.Input);

            if (!ReferenceEquals(grid.CurrentCell.Item, item) || !ReferenceEquals(grid.CurrentCell.Column, column))
            {
                break;
            }

            grid.ScrollIntoView(item, column);
            if (TryBeginBreakdownEdit(grid, item, column))
            {
                return;
            }

            await System.Threading.Tasks.Task.Delay(16);
        }

        _selectBreakdownEditorText = false;
        _breakdownEditorInitialText = null;
    }

    /// <summary>
    /// Makes the cell current, keeps the existing selection if it already contains the cell and
    /// otherwise selects only that cell. It then focuses the grid, the cell and the keyboard before
    /// trying BeginEdit. If BeginEdit returns false, it tries BeginEditCommand on the cell and
    /// counts the edit as started if a TextBox now exists inside the cell.
    /// </summary>
    private static bool TryBeginBreakdownEdit(DataGrid grid, object item, DataGridColumn column)
    {
        var cell = FindRealizedBreakdownCell(grid, item, column);
        if (cell is null)
        {
            return false;
        }

        var cellInfo = new DataGridCellInfo(cell);
        grid.CurrentCell = cellInfo;
        if (!grid.SelectedCells.Contains(cellInfo))
        {
            grid.SelectedCells.Clear();
            grid.SelectedCells.Add(cellInfo);
        }

        grid.Focus();
        cell.Focus();
        Keyboard.Focus(cell);
        if (grid.BeginEdit())
        {
            return true;
        }

        if (DataGrid.BeginEditCommand.CanExecute(null, cell))
        {
            DataGrid.BeginEditCommand.Execute(null, cell);
        }

        var elementEditor = FindVisualDescendant<TextBox>(cell);
        return elementEditor is not null;
    }

    /// <summary>
    /// Returns false when the value could not be committed, and callers then stay in the editor.
    /// </summary>
    private static bool CommitCurrentBreakdownCell(DataGrid grid)
    {
        // Columns with a worksheet evaluator commit only through the grid. The row is committed
        // only if the cell commit succeeds, because && stops early.
        if (grid.CurrentCell.Column is TenderNumericColumn { WorksheetEvaluate: not null })
        {
            return grid.CommitEdit(DataGridEditingUnit.Cell, true) &&
                   grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        // The editor is found from keyboard focus first and then from the current cell. Pushing
        // its text to the source before the grid commits exposes binding and validation errors, so
        // the commit can be refused with focus back in the editor.
        var editor = FindVisualAncestor<TextBox>(Keyboard.FocusedElement as DependencyObject) ??
                     FindCurrentBreakdownEditor(grid);
        if (editor is not null)
        {
            var expression = editor.GetBindingExpression(TextBox.TextProperty);
            expression?.UpdateSource();
            if ((expression?.HasError ?? false) || Validation.GetHasError(editor))
            {
                editor.Focus();
                return false;
            }
        }

        if (!grid.CommitEdit(DataGridEditingUnit.Cell, true))
        {
            return false;
        }

        // The row commit result is ignored: once the cell has committed, the move goes ahead.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        return true;
    }

    private static TextBox? FindCurrentBreakdownEditor(DataGrid grid)
    {
        if (grid.CurrentCell.Item is null || grid.CurrentCell.Column is null)
        {
            return null;
        }

        var cell = FindRealizedBreakdownCell(grid, grid.CurrentCell.Item, grid.CurrentCell.Column);
        return cell is null ? null : FindVisualDescendant<TextBox>(cell);
    }

    /// <summary>
    /// Tries three lookups in turn: from the column's cell content, from the row container that the
    /// generator knows, and by scanning the realized rows. It returns null when the row has not
    /// been generated.
    /// </summary>
    private static DataGridCell? FindRealizedBreakdownCell(
        DataGrid grid,
        object item,
        DataGridColumn column)
    {
        var cellContent = column.GetCellContent(item);
        if (cellContent is not null &&
            FindVisualAncestor<DataGridCell>(cellContent) is { } directCell)
        {
            return directCell;
        }

        if (grid.ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row)
        {
            return EnumerateVisualDescendants<DataGridCell>(row)
                .FirstOrDefault(cell => ReferenceEquals(cell.Column, column));
        }

        var realizedRow = EnumerateVisualDescendants<DataGridRow>(grid)
            .FirstOrDefault(candidate => ReferenceEquals(candidate.Item, item));
        return realizedRow is null
            ? null
            : EnumerateVisualDescendants<DataGridCell>(realizedRow)
                .FirstOrDefault(cell => ReferenceEquals(cell.Column, column));
    }

    /// <summary>
    /// Example: with 10 visible items and the current item at index 9, delta 1 gives 10, which the
    /// clamp keeps at 9. If the current item is not visible, for instance collapsed, delta +1 goes
    /// to index 0 and delta -1 goes to index 9.
    /// </summary>
    private void MoveBreakdownByRows(DataGrid grid, int delta)
    {
        if (grid.ItemsSource is RenriRio.Wpf.Controls.QsWorksheetView qsView)
        {
            MoveQsRows(grid, qsView, delta);
            return;
        }

        var visibleItems = VisibleBreakdownItems(grid);
        if (visibleItems.Count == 0)
        {
            return;
        }

        // The current column is kept, and the first useful column is used only when there is no
        // current column.
        var column = grid.CurrentCell.Column ?? UsefulBreakdownColumns(grid).FirstOrDefault();
        if (column is null)
        {
            return;
        }

        var currentRow = grid.CurrentCell.Item is RenriRio.Core.Domain.BoqItem currentItem
            ? visibleItems.IndexOf(currentItem)
            : -1;
        var targetRow = Math.Clamp(
            currentRow < 0 ? (delta > 0 ? 0 : visibleItems.Count - 1) : currentRow + delta,
            0,
            visibleItems.Count - 1);
        SelectBreakdownCell(grid, visibleItems[targetRow], column);
    }

    /// <summary>
    /// Imitates real input by raising PreviewKeyDown and then KeyDown on the focused element, or on
    /// the grid when nothing is focused. KeyDown is skipped when the preview event was handled.
    /// </summary>
    private static void RaiseBreakdownNavigationKey(DataGrid grid, Key key)
    {
        var source = PresentationSource.FromVisual(grid);
        var target = Keyboard.FocusedElement as UIElement ?? grid;
        var previewEvent = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        };
        target.RaiseEvent(previewEvent);
        if (previewEvent.Handled)
        {
            return;
        }

        target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
        {
            RoutedEvent = Keyboard.KeyDownEvent
        });
    }

    /// <summary>
    /// Returns true when any part of the cell overlaps the first ScrollViewer found in the grid. An
    /// unrealized cell, a missing viewport or a zero-height cell gives false.
    /// </summary>
    private static bool IsBreakdownCellInsideViewport(DataGrid grid, object item, DataGridColumn column)
    {
        var cell = FindRealizedBreakdownCell(grid, item, column);
        var viewport = FindVisualDescendant<ScrollViewer>(grid);
        if (cell is null || viewport is null || cell.ActualHeight <= 0)
        {
            return false;
        }

        var topLeft = cell.TranslatePoint(new Point(0, 0), viewport);
        var bottomRight = cell.TranslatePoint(new Point(cell.ActualWidth, cell.ActualHeight), viewport);
        return bottomRight.X > 0 &&
               bottomRight.Y > 0 &&
               topLeft.X < viewport.ActualWidth &&
               topLeft.Y < viewport.ActualHeight;
    }

    /// <summary>
    /// Moves through the editable columns in display order and wraps to the next or previous row.
    /// Example with 3 columns: at index 2 going forward, index 3 wraps to column 0 of the next row.
    /// On the last row it stays on that row at column 0.
    /// </summary>
    private void MoveBreakdownTab(DataGrid grid, bool backwards)
    {
        if (grid.ItemsSource is RenriRio.Wpf.Controls.QsWorksheetView qsView)
        {
            MoveQsTab(grid, qsView, backwards);
            return;
        }

        var visibleItems = VisibleBreakdownItems(grid);
        var columns = EditableBreakdownColumns(grid);
        if (visibleItems.Count == 0 || columns.Count == 0)
        {
            return;
        }

        var row = grid.CurrentCell.Item is RenriRio.Core.Domain.BoqItem currentItem
            ? visibleItems.IndexOf(currentItem)
            : -1;
        if (row < 0)
        {
            row = backwards ? visibleItems.Count - 1 : 0;
        }

        // If the current column is not editable, IndexOf returns -1. Forward this gives 0, which
        // the <= 0 test sends to column 0 of the next row. Backward it gives -2, which goes to the
        // last column of the previous row.
        var columnIndex = columns.IndexOf(grid.CurrentCell.Column);
        if (backwards)
        {
            columnIndex--;
            if (columnIndex < 0)
            {
                columnIndex = columns.Count - 1;
                row = Math.Max(0, row - 1);
            }
        }
        else
        {
            columnIndex++;
            if (columnIndex <= 0 || columnIndex >= columns.Count)
            {
                columnIndex = 0;
                row = Math.Min(visibleItems.Count - 1, row + 1);
            }
        }

        SelectBreakdownCell(grid, visibleItems[row], columns[columnIndex]);
    }

    /// <summary>
    /// Home goes to the first useful column and End to the last, on the same item. With Ctrl, the
    /// item also becomes the first or last visible item. Without a current BoqItem the first
    /// visible item is used.
    /// </summary>
    private void MoveBreakdownHomeEnd(DataGrid grid, bool end, bool entireGrid)
    {
        if (grid.ItemsSource is RenriRio.Wpf.Controls.QsWorksheetView qsView)
        {
            var columns = UsefulBreakdownColumns(grid);
            if (columns.Count == 0)
            {
                return;
            }

            MoveQsRows(grid, qsView,
                delta: end ? -1 : 1,
                requestedColumn: columns[end ? columns.Count - 1 : 0],
                absolute: entireGrid ? (end ? qsView.Count - 1 : 0)
                             : grid.CurrentCell.Item is RenriRio.Core.Domain.BoqItem current
                                 ? qsView.IndexOf(current)
                                 : 0);
            return;
        }

        var visibleItems = VisibleBreakdownItems(grid);
        var usefulColumns = UsefulBreakdownColumns(grid);
        if (visibleItems.Count == 0 || usefulColumns.Count == 0)
        {
            return;
        }

        var item = entireGrid
            ? visibleItems[end ? visibleItems.Count - 1 : 0]
            : grid.CurrentCell.Item as RenriRio.Core.Domain.BoqItem ?? visibleItems[0];
        SelectBreakdownCell(grid, item, usefulColumns[end ? usefulColumns.Count - 1 : 0]);
    }

    /// <summary>
    /// Ctrl+Left and Ctrl+Right go to the first or last useful column in the same row. Ctrl+Up and
    /// Ctrl+Down stay in the current column and jump to the end of the run of neighbouring rows
    /// that share the current EngineeringSystemGroup, compared without regard to case.
    /// </summary>
    private void MoveBreakdownToEdge(DataGrid grid, Key key)
    {
        if (grid.ItemsSource is RenriRio.Wpf.Controls.QsWorksheetView qsView)
        {
            if (key is Key.Up or Key.Down)
            {
                MoveQsRows(grid, qsView,
                    delta: key == Key.Up ? 1 : -1,
                    absolute: key == Key.Up ? 0 : qsView.Count - 1);
                return;
            }

            MoveBreakdownHomeEnd(grid, end: key == Key.Right, entireGrid: false);
            return;
        }

        var visibleItems = VisibleBreakdownItems(grid);
        var usefulColumns = UsefulBreakdownColumns(grid);
        if (visibleItems.Count == 0 || usefulColumns.Count == 0)
        {
            return;
        }

        var currentItem = grid.CurrentCell.Item as RenriRio.Core.Domain.BoqItem ?? visibleItems[0];
        var currentColumn = grid.CurrentCell.Column ?? usefulColumns[0];
        if (key == Key.Left)
        {
            SelectBreakdownCell(grid, currentItem, usefulColumns[0]);
            return;
        }

        if (key == Key.Right)
        {
            SelectBreakdownCell(grid, currentItem, usefulColumns[^1]);
            return;
        }

        // Math.Max turns a current item that is not visible (-1) into row 0. Example with groups
        // A,A,B,B,B: from row 3, Up gives row 2 and Down gives row 4. At row 2, Up stays put
        // because row 1 belongs to group A.
        var row = Math.Max(0, visibleItems.IndexOf(currentItem));
        var group = currentItem.EngineeringSystemGroup;
        if (key == Key.Up)
        {
            while (row > 0 &&
                   visibleItems[row - 1].EngineeringSystemGroup.Equals(group, StringComparison.OrdinalIgnoreCase))
            {
                row--;
            }
        }
        else
        {
            while (row < visibleItems.Count - 1 &&
                   visibleItems[row + 1].EngineeringSystemGroup.Equals(group, StringComparison.OrdinalIgnoreCase))
            {
                row++;
            }
        }

        SelectBreakdownCell(grid, visibleItems[row], currentColumn);
    }

    private void SelectBreakdownCell(DataGrid grid, object item, DataGridColumn column)
    {
        // A Qs item that is not among the view's items is passed to SelectQsItem.
        if (grid.ItemsSource is RenriRio.Wpf.Controls.QsWorksheetView qsView &&
            qsView.IndexOf(item) < 0 && item is RenriRio.Core.Domain.BoqItem qsItem)
        {
            SelectQsItem(grid, qsView, qsItem, column);
            return;
        }

        var cellInfo = new DataGridCellInfo(item, column);
        grid.CurrentCell = cellInfo;
        grid.SelectedCells.Clear();
        grid.SelectedCells.Add(cellInfo);
        // Every selection raises this grid's request counter. Deferred callbacks compare against
        // it, so after two quick moves only the newest one scrolls and focuses.
        var requestVersion = _breakdownViewportRequestVersion.TryGetValue(grid, out var current)
            ? current + 1
            : 1;
        _breakdownViewportRequestVersion[grid] = requestVersion;
        // A realized cell is focused at once. Otherwise the scroll runs at Background priority and
        // focus follows at Input priority after the containers have been generated.
        if (FindRealizedBreakdownCell(grid, item, column) is { } realizedCell)
        {
            Keyboard.Focus(realizedCell);
            return;
        }

        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_breakdownViewportRequestVersion.TryGetValue(grid, out var latestVersion) ||
                latestVersion != requestVersion ||
                !ReferenceEquals(grid.CurrentCell.Item, item) ||
                !ReferenceEquals(grid.CurrentCell.Column, column))
            {
                return;
            }

            grid.ScrollIntoView(item, column);
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_breakdownViewportRequestVersion.TryGetValue(grid, out latestVersion) ||
                    latestVersion != requestVersion ||
                    !ReferenceEquals(grid.CurrentCell.Item, item) ||
                    !ReferenceEquals(grid.CurrentCell.Column, column))
                {
                    return;
                }

                // Falls back to focusing the grid when the cell is still not realized after the
                // scroll.
                IInputElement target = FindRealizedBreakdownCell(grid, item, column);
                Keyboard.Focus(target ?? grid);
            }), DispatcherPriority.Input);
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// For Qs views only the items already loaded count. For other grids, items whose Id is in this
    /// grid's collapsed set are left out, so navigation skips collapsed rows.
    /// </summary>
    private System.Collections.Generic.List<RenriRio.Core.Domain.BoqItem> VisibleBreakdownItems(DataGrid grid)
    {
        if (grid.ItemsSource is RenriRio.Wpf.Controls.QsWorksheetView qsView)
        {
            return qsView.LoadedItems.ToList();
        }

        var collapsed = _collapsedBreakdownItemIds.TryGetValue(grid, out var ids)
            ? ids
            : [];
        return grid.ItemsSource.Cast<RenriRio.Core.Domain.BoqItem>()
            .Where(item => !collapsed.Contains(item.Id))
            .ToList();
    }

    /// <summary>
    /// DisplayIndex ordering follows the columns as the user has reordered them, not their
    /// declaration order.
    /// </summary>
    private static System.Collections.Generic.List<DataGridColumn> EditableBreakdownColumns(DataGrid grid)
    {
        return grid.Columns
            .Where(column => column.Visibility == Visibility.Visible && TryGetEditableProperty(column, out _))
            .OrderBy(column => column.DisplayIndex)
            .ToList();
    }

    /// <summary>
    /// Lists the columns that navigation targets: every visible column except the RFQ and ACTIONS
    /// ones.
    /// </summary>
    private static System.Collections.Generic.List<DataGridColumn> UsefulBreakdownColumns(DataGrid grid)
    {
        return grid.Columns
            .Where(column => column.Visibility == Visibility.Visible &&
                             !IsRfqColumn(column) &&
                             !IsActionsColumn(column))
            .OrderBy(column => column.DisplayIndex)
            .ToList();
    }

    /// <summary>
    /// Only read-write DataGridTextColumns with a Binding whose path is in this list count as
    /// editable. On those early failures propertyName stays empty. For a bound path that is not in
    /// the list, propertyName holds that path even though the method returns false.
    /// </summary>
    private static bool TryGetEditableProperty(DataGridColumn column, out string propertyName)
    {
        propertyName = string.Empty;
        if (column is not DataGridTextColumn textColumn ||
            column.IsReadOnly ||
            textColumn.Binding is not System.Windows.Data.Binding binding)
        {
            return false;
        }

        propertyName = binding.Path?.Path ?? string.Empty;
        return propertyName is "Quantity"
            or "Supplier"
            or "MaterialSupplyRate"
            or "InstallationLabour"
            or "PlantAndEquipment"
            or "TenderDescription"
            or "Accessories"
            or "TenderNotes"
            or "EditableFinalUnitRate"
            or "TargetProfitMarginRate"
            or "TenderVariant"
            or "Unit";
    }

    private static bool IsRfqColumn(DataGridColumn? column)
    {
        // A header that is not a string never matches. The text match ignores case.
        return column?.Header is string header &&
               header.Equals("RFQ", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsActionsColumn(DataGridColumn column)
    {
        return column.Header is string header &&
               header.Equals("ACTIONS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Covers only the four decimal fields. Any other name throws, including editable text
    /// properties such as Supplier.
    /// </summary>
    private static decimal GetBreakdownNumericValue(
        RenriRio.Core.Domain.BoqItem item,
        string propertyName)
    {
        return propertyName switch
        {
            "Quantity" => item.Quantity,
            "MaterialSupplyRate" => item.MaterialSupplyRate,
            "InstallationLabour" => item.InstallationLabour,
            "PlantAndEquipment" => item.PlantAndEquipment,
            _ => throw new InvalidOperationException($"{propertyName} is not an editable Breakdown numeric field.")
        };
    }

    private static void SetBreakdownNumericValue(
        RenriRio.Core.Domain.BoqItem item,
        string propertyName,
        decimal value)
    {
        // Names other than these four cases leave the item unchanged.
        switch (propertyName)
        {
            case "Quantity":
                item.Quantity = value;
                break;
            case "MaterialSupplyRate":
                item.MaterialSupplyRate = value;
                break;
            case "InstallationLabour":
                item.InstallationLabour = value;
                break;
            case "PlantAndEquipment":
                item.PlantAndEquipment = value;
                break;
        }
    }
}
