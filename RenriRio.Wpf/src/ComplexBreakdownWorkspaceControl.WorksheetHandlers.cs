/*
 * Event handlers for the breakdown worksheet grid, its formula bar and its menus. Each row action
 * button reads the BoqItem from the clicked element's DataContext, forwards it to a view-model or
 * workspace method, and marks the routed event handled. The formula bar depends on two flags.
 * _formulaSync marks text changes made by the code, and _formulaDirty marks a user draft that
 * selection changes must not overwrite. Keyboard shortcuts and menu entries run their work through
 * SpreadsheetAction. The source partition helpers compare ids with selectedSourcePartition.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using BoqItem = RenriRio.Core.Domain.BoqItem;
using SourcePartition = RenriRio.Core.Domain.SourcePartition;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    private async void WorksheetRfq_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoqItem item })
        {
            // Passes the row's own SelectedForRfq value as it is when the click is handled, so the
            // flag comes from the item and not from the sender control.
            await SetWorksheetRfqAsync([item], item.SelectedForRfq);
        }

        // Set even when the DataContext is not a BoqItem, so handlers further along the route that
        // ignore handled events never see this click.
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing when qsView is null. An indeterminate check box counts as unchecked through
    /// GetValueOrDefault.
    /// </summary>
    private async void WorksheetSelectAll_Click(CheckBox selectAll)
    {
        var view = qsView;
        if (view is null)
        {
            return;
        }

        // Offset 0 with a count of int.MaxValue requests every row the view can return, not just
        // one page.
        var rows = await view.PricingRowsAsync(0, int.MaxValue, default);
        await SetWorksheetRfqAsync(rows, selectAll.IsChecked.GetValueOrDefault());
        SyncWorksheetSelection();
    }

    private void WorksheetLocation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoqItem item })
        {
            OpenItemLocation(item);
        }

        e.Handled = true;
    }

    private void WorksheetAttention_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoqItem item })
        {
            OpenItemAttention(item);
        }

        e.Handled = true;
    }

    private void WorksheetAnalysis_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoqItem item })
        {
            Configure(item, _arabic);
            // Queued at Background priority, so OpenQsAnalysis runs after the dispatcher has
            // processed higher-priority work such as layout, once Configure has returned.
            Dispatcher.BeginInvoke(new Action(() => OpenQsAnalysis()), DispatcherPriority.Background);
        }

        e.Handled = true;
    }

    private async void WorksheetDeleteRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BoqItem item })
        {
            // Pending edits are committed first. If the cell commit fails, the row commit is
            // skipped because of short-circuiting, and the delete is abandoned.
            if (!_boq.CommitEdit(DataGridEditingUnit.Cell, true) || !_boq.CommitEdit(DataGridEditingUnit.Row, true))
            {
                return;
            }

            // Clears the logical selection and replaces the grid selection with this single row.
            // DeleteSelectedBreakdownItemsAsync then removes only the clicked item, even if
            // several rows were selected before.
            qsLogicalSelection = null;
            _boq.UnselectAll();
            _boq.SelectedItems.Add(item);
            _vm.UpdateBreakdownSelection(_discipline, [item]);
            await Run(() => _vm.DeleteSelectedBreakdownItemsAsync(_discipline));
        }

        e.Handled = true;
    }

    private void LocalizeWorksheetChrome(CheckBox selectAll, DataGridTemplateColumn actionColumn)
    {
        SetValue(WorksheetLocationCaptionProperty, L("Location", "المصدر"));
        SetValue(WorksheetAnalysisCaptionProperty, L("Analysis", "تحليل"));
        actionColumn.Header = L("Actions", "إجراءات");
        _selectionCount.Text = L($"Selected: {SelectedWorksheetItems.Count}", $"المحدد: {SelectedWorksheetItems.Count}");
        selectAll.ToolTip = L("Select / clear all filtered rows", "تحديد / إلغاء جميع البنود المطابقة");
    }

    private void WorksheetBands_Changed(object sender, EventArgs e)
    {
        QueueBands();
    }

    private async void OnDeleteWorksheetSelection()
    {
        // An async void wrapper lets a plain delegate start the awaited delete. Exceptions are not
        // returned to any caller.
        await DeleteWorksheetSelectionAsync();
    }

    private async void OnCombineWorksheetSelection()
    {
        await CombineWorksheetSelectionAsync();
    }

    private void UndoBreakdownEdit()
    {
        // Checks CanExecute first, so calling this when there is nothing to undo has no effect.
        if (_vm.UndoBreakdownEditCommand.CanExecute(null))
        {
            _vm.UndoBreakdownEditCommand.Execute(null);
        }
    }

    private bool IsSelectedSourcePartition(SourcePartition partition)
    {
        return partition.Id == selectedSourcePartition;
    }

    private bool IsSelectedSourceChoice(SourceChoice choice)
    {
        return choice.Id == selectedSourcePartition;
    }

    private SourceChoice ToSourceChoice(SourcePartition partition, int index)
    {
        // The zero-based index is shown one-based, so index 0 gives a title like "1. <partition
        // title>".
        return new SourceChoice(partition.Id, $"{index + 1}. {SourcePartitionPresentation.Title(_vm.State, partition)}");
    }

    private void HideSourcePartition(SourcePartition partition)
    {
        // The task returned by Run is not awaited, so this method returns before the partition is
        // hidden.
        Run(async () => await _vm.SetSourcePartitionHiddenAsync(partition.Id, true));
    }

    private void ShowSourcePartitionDetails(SourcePartition partition)
    {
        // The details window (source trace and tree) toggles the partition's hidden state, as the
        // main window's hidden-sections menu does.
        new SourcePartitionDetailsWindow(_vm.State, partition, async () =>
        {
            // Flips the hidden state using the value of partition.IsHidden before the await. The
            // callback then returns IsHidden as it reads after the awaited call.
            await _vm.SetSourcePartitionHiddenAsync(partition.Id, !partition.IsHidden);
            return partition.IsHidden;
        }) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private static void PlaceInColumn(Grid content, UIElement element, int column)
    {
        // The attached column is set before the element is added, so it is in the right column
        // when the grid first lays it out.
        Grid.SetColumn(element, column);
        content.Children.Add(element);
    }

    private void FormulaText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text changes made by the code during a sync are ignored, so they do not mark the draft
        // dirty.
        if (_formulaSync)
        {
            return;
        }

        // A dirty draft stops SyncFormulaIfClean from replacing the user's text when the selection
        // changes.
        _formulaDirty = true;
        MirrorFormulaDraft(_formulaText);
        SyncFormulaButtons();
    }

    private void FormulaText_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits through SpreadsheetAction and Escape cancels. Any other key reaches the
        // text box unchanged.
        if (e.Key == Key.Enter)
        {
            SpreadsheetAction(CommitFormula);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            CancelFormulaEdit();
            e.Handled = true;
        }
    }

    private void ShowFormulaFunctionsMenu(Button functions)
    {
        var menu = new ActionContextMenu();
        foreach (var name in new[] { "SUM", "AVERAGE", "MIN", "MAX", "COUNT", "IF", "ROUND", "ROUNDUP", "ROUNDDOWN", "ABS" })
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) =>
            {
                // The read-only state is checked when the item is clicked, not when the menu is
                // built.
                if (_formulaText.IsReadOnly)
                {
                    return;
                }

                // Replaces the whole formula text. For "SUM", the text "=SUM()" has length 6, so
                // caret index 5 puts the cursor between the parentheses.
                _formulaText.Text = "=" + name + "()";
                _formulaText.Focus();
                _formulaText.CaretIndex = _formulaText.Text.Length - 1;
            };
            menu.Items.Add(item);
        }

        menu.PlacementTarget = functions;
        menu.IsOpen = true;
    }

    private void ShowSpreadsheetMoreMenu(Button more, RoutedEventHandler pasteNumeric)
    {
        var menu = new ActionContextMenu();

        void Add(string en, string ar, Action action)
        {
            var item = new MenuItem { Header = L(en, ar) };
            item.Click += (_, _) => SpreadsheetAction(action);
            menu.Items.Add(item);
        }

        Add("Copy selected cells", "نسخ الخلايا المحددة", CopySpreadsheetCells);
        var paste = new MenuItem { Header = L("Paste numeric rectangle", "لصق نطاق رقمي") };
        // The caller supplies the paste handler and attaches it directly, so it does not go
        // through SpreadsheetAction as the other entries do.
        paste.Click += pasteNumeric;
        menu.Items.Add(paste);
        Add("Cut selected numeric inputs", "قص المدخلات الرقمية المحددة", CutSpreadsheetCells);
        Add("Fill down (Ctrl+D)", "تعبئة لأسفل (Ctrl+D)", FillSpreadsheetDown);
        menu.Items.Add(new Separator());
        Add("Align column left", "محاذاة العمود لليسار", () => FormatSpreadsheetColumn(null, TextAlignment.Left));
        Add("Align column center", "محاذاة العمود للوسط", () => FormatSpreadsheetColumn(null, TextAlignment.Center));
        Add("Align column right", "محاذاة العمود لليمين", () => FormatSpreadsheetColumn(null, TextAlignment.Right));
        // "N2", "N4" and "P1" are standard .NET numeric format strings: two decimals, four
        // decimals, and a percentage with one decimal.
        Add("Column: number 0.00", "العمود: رقم 0.00", () => FormatSpreadsheetColumn("N2", null));
        Add("Column: number 0.0000", "العمود: رقم 0.0000", () => FormatSpreadsheetColumn("N4", null));
        Add("Column: percentage", "العمود: نسبة مئوية", () => FormatSpreadsheetColumn("P1", null));
        menu.PlacementTarget = more;
        menu.IsOpen = true;
    }

    private static void UpdateSecondaryToolbar(Grid content, StackPanel secondary)
    {
        // Below 790 device-independent units of width, the secondary toolbar collapses and takes
        // no layout space.
        secondary.Visibility = content.ActualWidth >= 790d ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncFormulaWhenNotEditing(object sender, EventArgs e)
    {
        // Does not sync while the formula box has keyboard focus or a reference drag is under way,
        // so the text being typed or built is kept.
        if (!_formulaText.IsKeyboardFocusWithin && !_referenceDragging)
        {
            SyncFormula(true);
        }
    }

    private void Spreadsheet_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        UpdateCellSummary();
    }

    private void Spreadsheet_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys already handled, or keys coming from a cell's TextBox editor, are left alone so
        // that editor's own Ctrl+C and Ctrl+X still work.
        if (e.Handled || e.OriginalSource is TextBox)
        {
            return;
        }

        // This is a bit test on the Control modifier, so combinations such as Ctrl+Shift+D also
        // match.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        if (e.Key == Key.D)
        {
            SpreadsheetAction(FillSpreadsheetDown);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.X)
        {
            SpreadsheetAction(CutSpreadsheetCells);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.C)
        {
            SpreadsheetAction(CopySpreadsheetCells);
            e.Handled = true;
        }
    }

    /// <summary>
    /// This overload matches the EventHandler signature so it can be attached to events, and it
    /// forwards to the parameterless version.
    /// </summary>
    private void SyncFormulaIfClean(object sender, EventArgs e)
    {
        SyncFormulaIfClean();
    }

    private void SyncFormulaIfClean()
    {
        if (!_formulaDirty)
        {
            SyncFormula(true);
        }
    }
}
