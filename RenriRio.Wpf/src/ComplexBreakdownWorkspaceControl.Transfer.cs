/*
 * Decides which BOQ rows the discipline's move and export actions work on, and adds the two
 * toolbar buttons for those actions. TransferSelection prefers checked rows and falls back to the
 * items under the selected grid cells. AddDisciplineActions builds the buttons and gives them to a
 * DisciplineActions object. That object also receives the grid's cell-selection and check-box
 * events and the view model's property changes, so it can keep the buttons' labels and enabled
 * state in step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl
{
    /// <summary>
    /// Checked rows of this discipline, or the items of the selected cells when none are checked.
    /// </summary>
    private IReadOnlyList<BoqItem> TransferSelection()
    {
        var checkedItems = SelectedWorksheetItems;
        // The fallback runs only when nothing is checked. It keeps only BOQ-viewport items of this
        // discipline, and Distinct collapses several selected cells of one row into a single item:
        // three cells on one row yield one item.
        return checkedItems.Count > 0
            ? checkedItems
            : _boq.SelectedCells.Select(cell => cell.Item).OfType<BoqItem>()
                .Where(item => item.Discipline == _discipline && item.QsViewportKind == QsViewportKind.Boq).Distinct().ToArray();
    }

    /// <summary>Adds the discipline's move and export buttons to the worksheet toolbar.</summary>
    private void AddDisciplineActions(Panel toolbar)
    {
        var actions = new DisciplineActions { owner = this, move = new Button(), export = new Button() };
        foreach (var button in new[] { actions.move, actions.export })
        {
            button.MinHeight = 27;
            button.FontSize = 10.5;
            button.Margin = new Thickness(3, 0, 3, 0);
            button.SetResourceReference(StyleProperty, "TenderButton");
            DockPanel.SetDock(button, Dock.Right);
            // Inserting at index 0 with Dock.Right puts export ahead of move in the child list. In
            // a DockPanel the earlier right-docked child sits furthest right, so export ends up
            // rightmost.
            toolbar.Children.Insert(0, button);
        }
        actions.move.Click += actions.OnMoveClick;
        actions.export.Click += actions.OnExportClick;
        _boq.SelectedCellsChanged += actions.OnSelectedCellsChanged;
        // Checked and Unchecked bubble up from check boxes inside the grid's rows, so a handler on
        // the grid itself catches a toggle in any row.
        _boq.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(actions.OnCheckChanged));
        _boq.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(actions.OnCheckChanged));
        _vm.PropertyChanged += actions.OnViewModelPropertyChanged;
        _localizeControls.Add(actions.ApplyLabels);
        // ApplyLabels is registered for later language switches and also runs now, so the buttons
        // start labelled. UpdateEnabled then sets their state before any event arrives.
        actions.ApplyLabels();
        actions.UpdateEnabled();
        _ribbonControls["Move"] = actions.move;
        _ribbonControls["Export"] = actions.export;
    }
}
