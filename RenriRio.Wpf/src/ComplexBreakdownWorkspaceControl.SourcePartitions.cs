/*
 * Sets up the worksheet grid `_boq` with a row-selection checkbox column, a per-row action column
 * and extra toolbar buttons. It also lets checkbox drag-painting mark rows for RFQ, and filters
 * shown quantities and amounts by source folder and partition. Selection state flows from the row
 * checkboxes (`SelectedForRfq`) through `SyncWorksheetSelection`, and bulk painting goes through
 * `QsWorksheetView` into `SetWorksheetRfqAsync`. Folder filtering combines the registry's hidden
 * partition ids with `selectedSourcePartition` in `EffectiveFolderQuantity`. Changes to that
 * selection, to the partition lists or to the visibility revision lead to header refreshes, a
 * queued rebuild, or a re-run of the display converter.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
    void AddWorksheetRowActions()
    {
        // Cell template for the selection column: a checkbox two-way bound to SelectedForRfq with
        // the PropertyChanged trigger, so the item receives each toggle at once instead of when
        // the row commits.
        var selection = new FrameworkElementFactory(typeof(CheckBox));
        selection.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        selection.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        selection.SetBinding(ToolTipProperty, LocalizationService.UiBinding("Select item for actions and RFQ"));
        selection.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(nameof(BoqItem.SelectedForRfq)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // ToggleButton flips IsChecked before raising Click, so with this trigger the item already
        // holds the new value when SyncWorksheetSelection runs.
        selection.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, _) => SyncWorksheetSelection()));
        var selectAll = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = L("Select / clear all filtered rows", "تحديد / إلغاء جميع البنود المطابقة")
        };
        // The header checkbox passes itself so the handler can read its checked state.
        selectAll.Click += (_, _) => WorksheetSelectAll_Click(selectAll);
        var selectionColumn = new DataGridTemplateColumn
        {
            Header = selectAll,
            SortMemberPath = "$selection",
            Width = 36,
            MinWidth = 32,
            CanUserSort = false,
            IsReadOnly = true,
            HeaderStyle = TenderWorkspaceUi.Style("WorksheetColumnHeader"),
            CellStyle = TenderWorkspaceUi.Style("WorksheetCell"),
            CellTemplate = new DataTemplate { VisualTree = selection }
        };
        // The column is appended and then moved to display position 0. It is also put first in
        // `_worksheetColumns`, paired with 0, just as the action column below is paired with 4.
        _boq.Columns.Add(selectionColumn);
        selectionColumn.DisplayIndex = 0;
        _worksheetColumns.Insert(0, (selectionColumn, 0));
        // First throws if no column has the header text "RFQ", so that column must already exist
        // here. It is collapsed but still watched by the width and visibility listeners below.
        var v28DecisionColumn = _boq.Columns.First(column => column.Header?.ToString() == "RFQ");
        v28DecisionColumn.Visibility = Visibility.Collapsed;

        // Action cell with location, attention, analysis and delete buttons. The location and
        // analysis captions bind to this control (Source = this), so every row shows the same
        // caption, while attention binds to the row's item.
        var actions = new FrameworkElementFactory(typeof(StackPanel));
        actions.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        actions.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        var location = new FrameworkElementFactory(typeof(Button));
        location.SetBinding(ContentProperty, new Binding(nameof(WorksheetLocationCaption)) { Source = this });
        location.SetValue(StyleProperty, TenderWorkspaceUi.Style("TenderButton"));
        location.SetValue(PaddingProperty, new Thickness(4, 2, 4, 2));
        location.SetValue(FontSizeProperty, 10.0);
        location.AddHandler(Button.ClickEvent, new RoutedEventHandler(WorksheetLocation_Click));
        actions.AppendChild(location);
        var attention = new FrameworkElementFactory(typeof(Button));
        attention.SetValue(ContentProperty, "!");
        attention.SetValue(StyleProperty, TenderWorkspaceUi.Style("TenderButton"));
        attention.SetValue(FontWeightProperty, FontWeights.Bold);
        attention.SetValue(ForegroundProperty, Brushes.DarkOrange);
        attention.SetValue(PaddingProperty, new Thickness(3, 2, 3, 2));
        // BooleanToVisibilityConverter maps false to Collapsed, so the "!" button takes no space
        // on rows without pricing attention.
        attention.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(BoqItem.HasPricingAttention))
        {
            Converter = new BooleanToVisibilityConverter()
        });
        attention.SetBinding(ToolTipProperty, new Binding(nameof(BoqItem.PricingAttentionReason)));
        attention.AddHandler(Button.ClickEvent, new RoutedEventHandler(WorksheetAttention_Click));
        actions.AppendChild(attention);
        var analyze = new FrameworkElementFactory(typeof(Button));
        analyze.SetBinding(ContentProperty, new Binding(nameof(WorksheetAnalysisCaption)) { Source = this });
        analyze.SetValue(StyleProperty, TenderWorkspaceUi.Style("TenderButton"));
        analyze.SetValue(PaddingProperty, new Thickness(5, 2, 5, 2));
        analyze.SetValue(FontSizeProperty, 10.0);
        analyze.AddHandler(Button.ClickEvent, new RoutedEventHandler(WorksheetAnalysis_Click));
        actions.AppendChild(analyze);
        var delete = new FrameworkElementFactory(typeof(Button));
        delete.SetValue(ContentProperty, "×");
        delete.SetBinding(ToolTipProperty, LocalizationService.UiBinding("Delete this item"));
        delete.SetValue(StyleProperty, TenderWorkspaceUi.Style("TenderButton"));
        delete.SetValue(PaddingProperty, new Thickness(5, 2, 5, 2));
        delete.AddHandler(Button.ClickEvent, new RoutedEventHandler(WorksheetDeleteRow_Click));
        actions.AppendChild(delete);
        var actionColumn = new DataGridTemplateColumn
        {
            Header = L("Actions", "إجراءات"),
            SortMemberPath = "$actions",
            Width = 190,
            MinWidth = 190,
            CanUserSort = false,
            IsReadOnly = true,
            HeaderStyle = TenderWorkspaceUi.Style("WorksheetColumnHeader"),
            CellStyle = TenderWorkspaceUi.Style("WorksheetCell"),
            CellTemplate = new DataTemplate { VisualTree = actions }
        };
        _boq.Columns.Add(actionColumn);
        _worksheetColumns.Add((actionColumn, 4));
        // No column stays pinned while scrolling horizontally.
        _boq.FrozenColumnCount = 0;
        RefreshWorksheetSortState();
        // Registered in `_localizeControls` so the sort state is refreshed again together with the
        // other localisation refreshes.
        _localizeControls.Add(RefreshWorksheetSortState);
        // A width or visibility change in any of these three columns refits the text of the
        // breakdown columns.
        foreach (var column in new DataGridColumn[] { selectionColumn, v28DecisionColumn, actionColumn })
        {
            DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn))
                .AddValueChanged(column, (_, _) => FitTextToWorksheetBreakdownColumns());
            DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn))
                .AddValueChanged(column, (_, _) => FitTextToWorksheetBreakdownColumns());
        }
        // Extended selection with CellOrRowHeader lets the user select ranges of cells, or whole
        // rows through the row header.
        _boq.SelectionMode = DataGridSelectionMode.Extended;
        _boq.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
        // The toolbar buttons and discipline actions are added only when the first layout child is
        // a WrapPanel. Otherwise this block is skipped.
        if (_layout.Children[0] is WrapPanel toolbar)
        {
            var fit = LocalButton("Fit columns", "ضبط الأعمدة", FitWorksheetColumns);
            fit.MinHeight = 27;
            fit.FontSize = 10.5;
            var deleteSelected = LocalButton("Delete selected", "حذف المحدد", OnDeleteWorksheetSelection);
            deleteSelected.MinHeight = 27;
            deleteSelected.FontSize = 10.5;
            _deleteSelectedButton = deleteSelected;
            TenderWorkspaceUi.EmphasizeAction(deleteSelected);
            var combine = LocalButton("Combine", "دمج", OnCombineWorksheetSelection);
            combine.MinHeight = 27;
            combine.FontSize = 10.5;
            combine.SetBinding(ToolTipProperty, LocalizationService.UiBinding(
                "Combine selected compatible BOQ items into one shared pricing rate; click again to uncombine a complete group."));
            _combineSelectedButton = combine;
            TenderWorkspaceUi.EmphasizeAction(combine);
            var undo = LocalButton("Undo", "تراجع", UndoBreakdownEdit);
            undo.MinHeight = 27;
            undo.FontSize = 10.5;
            undo.SetBinding(ToolTipProperty, LocalizationService.UiBinding(
                "Undo the latest Breakdown Combine, Delete or edit (Ctrl+Z)."));
            _undoBreakdownButton = undo;
            // Declared before assignment so the click lambda can capture the variable and pass the
            // created button as the menu anchor.
            Button? rfq = null;
            rfq = TenderWorkspaceUi.Button("RFQ ▾", () =>
            {
                if (rfq != null)
                {
                    OpenWorksheetRfqMenu(rfq);
                }
            });
            rfq.MinHeight = 27;
            rfq.FontSize = 10.5;
            TenderWorkspaceUi.EmphasizeAction(rfq);
            // Each element is inserted at index 0, so they end up in reverse order ahead of the
            // existing children: `_selectionCount`, RFQ, Combine, Delete selected, Undo, Fit.
            foreach (var element in new FrameworkElement[] { fit, undo, deleteSelected, combine, rfq, _selectionCount })
            {
                element.Margin = new Thickness(3, 0, 3, 0);
                DockPanel.SetDock(element, Dock.Right);
                toolbar.Children.Insert(0, element);
            }
            _ribbonControls["Fit"] = fit;
            _ribbonControls["Undo"] = undo;
            _ribbonControls["Delete"] = deleteSelected;
            _ribbonControls["Combine"] = combine;
            _ribbonControls["Rfq"] = rfq;
            _ribbonControls["Selected"] = _selectionCount;
            AddDisciplineActions(toolbar);
        }
        // Run once after the columns and toolbar buttons exist, so the initial selection state is
        // applied to them.
        SyncWorksheetSelection();
        InitializeSelectionPainting();
    }
    /// <summary>
    /// False when no range selection has been created yet.
    /// </summary>
    bool paintingSelection => checkboxSelection?.IsActive == true;
    void InitializeSelectionPainting()
    {
        // Painting only affects checkboxes whose item is a BoqItem in the Boq viewport and whose
        // IsChecked binding path is SelectedForRfq, so the header checkbox and other checkboxes
        // are ignored. The callback maps the painted row indexes to pricing rows. It applies the
        // new state only if `qsView` is still the same view after the await, so a view swapped
        // meanwhile is left unchanged. Errors are shown in a dialog in the current language.
        checkboxSelection = new CheckboxRangeSelection(
            _boq,
            checkbox => checkbox.DataContext is BoqItem item && item.QsViewportKind == QsViewportKind.Boq &&
                   checkbox.GetBindingExpression(ToggleButton.IsCheckedProperty)?.ParentBinding.Path?.Path == nameof(BoqItem.SelectedForRfq),
            async (source, indexes, selected) =>
            {
                if (source is not QsWorksheetView view)
                {
                    return;
                }
                var rows = await view.PricingRowsAtAsync(indexes);
                if (qsView == view)
                {
                    await SetWorksheetRfqAsync(rows, selected);
                }
            }, error => ModernDialogWindow.ShowMessage(Window.GetWindow(this), error.Message, "MEP RalviNo", MepDialogTone.Error,
                _arabic ? AppLanguage.Arabic : AppLanguage.English));
    }
    bool HasFolderSourceFilter(BoqItem item) =>
        SourceFolderVisibility.HasSettings(_vm.State, item);
    /// <summary>
    /// Items without folder settings show their raw Quantity. Otherwise the exclusions start with
    /// the hidden partition ids. When a partition is selected, every other partition is added.
    /// Example: partitions A, B and C, with B hidden and A selected, give {B, C}, because the set
    /// drops the duplicate B. An InvalidOperationException from Evaluate falls back to the raw
    /// Quantity.
    /// </summary>
    decimal EffectiveFolderQuantity(BoqItem item)
    {
        if (!HasFolderSourceFilter(item))
        {
            return item.Quantity;
        }
        var exclusions = SourcePartitionRegistry.HiddenIds(_vm.State)
            .ToHashSet(StringComparer.Ordinal);
        if (selectedSourcePartition != null)
        {
            exclusions.UnionWith(_vm.State.SourcePartitions
                .Where(partition => partition.Id != selectedSourcePartition)
                .Select(partition => partition.Id));
        }
        try
        {
            return SourceFolderVisibility.Evaluate(_vm.State, item, exclusions).Quantity;
        }
        catch (InvalidOperationException)
        {
            return item.Quantity;
        }
    }
    /// <summary>
    /// Does nothing while painting, while a breakdown edit is busy, or when the pending cell or row
    /// edit cannot be committed. The cell is committed before the row. Requires `package.Items` to
    /// have at least one item, because its first item supplies the folder key.
    /// </summary>
    void OpenSourceFolderVisibility(FrameworkElement anchor, QsPackageState package)
    {
        if (paintingSelection || _vm.IsBreakdownEditBusy ||
            !_boq.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !_boq.CommitEdit(DataGridEditingUnit.Row, true))
        {
            return;
        }
        var project = _vm.State;
        var presentation = BreakdownPackagePresentation.Resolve(package.Items[0]);
        var key = SourceFolderVisibility.FolderId(_discipline, presentation.Key);
        // Opening the same folder again while its popup is open is a no-op. A different folder
        // closes the previous popup first.
        if (sourceFolderPopup is { IsOpen: true } && sourceFolderPopupKey == key)
        {
            return;
        }
        sourceFolderPopup?.Close();
        sourceFolderPopupKey = key;
        var issues = SourceFolderVisibility.AllocationIssues(project, key);
        // The project is captured when the popup opens. The apply callback throws if `_vm.State`
        // has since been replaced, so exclusions and filters are never written to a different
        // project than the one shown.
        sourceFolderPopup = new SourceFolderVisibilityPopup(
            anchor, package.Title, new SourceVisibilitySession(project, key), _arabic, async (exclusions, filters) =>
            {
                if (!ReferenceEquals(project, _vm.State))
                {
                    throw new InvalidOperationException(L("The project changed. Reopen this folder.",
                        "تغير المشروع. أعد فتح المجلد."));
                }
                await _vm.SetSourceVisibilityAsync(key, exclusions, filters);
            }, issues);
    }
    /// <summary>
    /// Gives the Quantity and FinalAmount text columns a style based on their existing one. When
    /// each TextBlock loads, its Text is rebound to a MultiBinding over the item, Quantity,
    /// FinalUnitRate and the view model's SourceFolderVisibilityRevision. The last three act as
    /// change triggers, so FolderDisplayConverter runs again whenever the quantity, the rate or the
    /// folder visibility changes. The `amount` flag tells the converter which of the two columns it
    /// is formatting.
    /// </summary>
    void InitializeSourceFolderDisplays()
    {
        foreach (var column in _boq.Columns.OfType<DataGridTextColumn>()
                     .Where(column => Property(column) is "Quantity" or "FinalAmount"))
        {
            var amount = Property(column) == "FinalAmount";
            var style = new Style(typeof(TextBlock), column.ElementStyle);
            style.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                if (sender is not TextBlock text)
                {
                    return;
                }
                var binding = new MultiBinding
                {
                    Converter = new FolderDisplayConverter(this, column, amount)
                };
                binding.Bindings.Add(new Binding());
                binding.Bindings.Add(new Binding(nameof(BoqItem.Quantity)));
                binding.Bindings.Add(new Binding(nameof(BoqItem.FinalUnitRate)));
                binding.Bindings.Add(new Binding(nameof(MainViewModel.SourceFolderVisibilityRevision)) { Source = _vm });
                text.SetBinding(TextBlock.TextProperty, binding);
            })));
            column.ElementStyle = style;
        }
        // The popup is closed on workspace changes and on unload, so it is not left open over data
        // it no longer matches.
        _vm.WorkspaceChanged += (_, _) => sourceFolderPopup?.Close();
        Unloaded += (_, _) => sourceFolderPopup?.Close();
    }
    internal string? SelectedSourcePartition => selectedSourcePartition;
    void InitializeSourcePartitions()
    {
        // The cast throws if the first layout child is not a Panel.
        var toolbar = (Panel)_layout.Children[0];
        // Opens the hidden-sections view only when the hosting window is a MainWindow.
        var hide = TenderWorkspaceUi.Button("Hidden Sections", () =>
        {
            if (Window.GetWindow(this) is MainWindow main)
            {
                main.OpenHiddenSourcePartitions(this);
            }
        });
        hiddenSourceButton = hide;
        _ribbonControls["Hidden"] = hide;
        // A fixed automation id lets UI automation find this button.
        AutomationProperties.SetAutomationId(hide, "SourcePartitions.HiddenSections");
        hide.MinHeight = 27;
        hide.FontSize = 10.5;
        DockPanel.SetDock(hide, Dock.Right);
        toolbar.Children.Insert(0, hide);
        // A change to either discipline's partition list refreshes the headers and queues a
        // rebuild of the worksheet.
        _vm.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName is nameof(MainViewModel.MechanicalSourcePartitions) or
                nameof(MainViewModel.ElectricalSourcePartitions))
            {
                RefreshSourceHeaders();
                QueueQsRebuild();
            }
        };
        RefreshSourceHeaders();
    }
    /// <summary>
    /// Keeps the current selection if a pending cell or row edit fails to commit. A null id means
    /// no partition is selected, so EffectiveFolderQuantity adds no extra exclusions. A successful
    /// change refreshes the headers and queues a rebuild.
    /// </summary>
    internal void SelectSourcePartition(string? id)
    {
        if (!_boq.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !_boq.CommitEdit(DataGridEditingUnit.Row, true))
        {
            return;
        }
        selectedSourcePartition = id;
        RefreshSourceHeaders();
        QueueQsRebuild();
    }
}
