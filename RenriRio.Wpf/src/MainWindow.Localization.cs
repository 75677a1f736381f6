/*
 * Keeps the main window's language-dependent chrome and the breakdown grids in step with the
 * current language and the user's edits. ApplySidebarLayout puts the navigation on the left or
 * right edge. The Translate methods walk the logical and visual trees and rewrite unbound
 * captions, tooltips and automation names through _localization. AddText builds the grid's text
 * columns. The breakdown handlers then share a pending snapshot and editor flags: BeginningEdit
 * records the value before an edit, PreparingCellForEdit seeds the editor, and CellEditEnding
 * compares the value after WPF finishes committing, then sends one history entry to the view
 * model. Mouse and text-input handlers start those edits, and the scope-group handlers save each
 * group's export and collapse state.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.VisualBasic;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes every placement value on each call, so it can run again after a language switch
    /// or a change to full-screen mode.
    /// </summary>
    private void ApplySidebarLayout()
    {
        // A full-screen breakdown or an expanded quotation workspace takes the whole width, so
        // both sidebar columns shrink to zero and the rail and hover zone are hidden.
        if (_isBreakdownFullScreen || (_quotationCenterControl?.IsWorkspaceExpanded ?? false))
        {
            LeftSidebarColumn.Width = new GridLength(0);
            RightSidebarColumn.Width = new GridLength(0);
            SidebarRail.Visibility = Visibility.Collapsed;
            NavigationActivationZone.Visibility = Visibility.Collapsed;
            return;
        }

        // Arabic is the only language that moves the navigation to the right edge; every other
        // language keeps it on the left.
        var right = _localization.Language == AppLanguage.Arabic;
        SidebarRail.Visibility = Visibility.Visible;
        NavigationActivationZone.Visibility = Visibility.Visible;
        // Only one of the two sidebar columns gets CompactSidebarWidth; the other is zero, so the
        // content area never loses space on both sides.
        LeftSidebarColumn.Width = right ? new GridLength(0) : new GridLength(CompactSidebarWidth);
        RightSidebarColumn.Width = right ? new GridLength(CompactSidebarWidth) : new GridLength(0);

        // Column 2 is the right sidebar and column 0 the left one. The rail and its activation
        // zone move together so the hover target stays over the visible rail.
        var column = right ? 2 : 0;
        // One rectangular scope for the navigation and its revealer keeps the
        // capsule straight in both languages; only the stable Column index
        // changes.
        System.Windows.Controls.Grid.SetColumn(MotionNavigation, 0);
        System.Windows.Controls.Grid.SetColumnSpan(MotionNavigation, 3);
        System.Windows.Controls.Grid.SetColumn(SidebarRail, column);
        System.Windows.Controls.Grid.SetColumn(NavigationActivationZone, column);
        SidebarRail.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        MotionNavigation.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        MotionNavigation.Margin = new Thickness(0);
        // The 8-unit gap is dropped on the side that touches the content, so the chrome sits flush
        // against the seam on either edge.
        RailChrome.Margin = right
            ? new Thickness(0, 8, 8, 8)
            : new Thickness(8, 8, 0, 8);
        NavigationChrome.Margin = right
            ? new Thickness(0, 8, 8, 8)
            : new Thickness(8, 8, 0, 8);

        // This edge cue is decorative: left navigation owns the right seam,
        // and right navigation owns the left seam.
        NavigationEdgeHighlight.HorizontalAlignment = right ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        SidebarJoinMask.HorizontalAlignment = right ? HorizontalAlignment.Left : HorizontalAlignment.Right;

        // Language selects an edge, not a reversed nested coordinate system:
        // mirroring the whole motion layer would also make EaseOut read from
        // the wrong edge in Arabic. Geometry remains LeftToRight throughout.
        MotionNavigation.FlowDirection = FlowDirection.LeftToRight;
        SidebarRail.FlowDirection = _localization.FlowDirection;
        NavigationItemsPanel.FlowDirection = _localization.FlowDirection;
        NavigationFooter.FlowDirection = _localization.FlowDirection;
        // A horizontal ScaleTransform(-1, 1) flips the chrome shapes so their open side faces the
        // content when they sit on the right, while the layout itself stays left to right.
        NavigationChrome.RenderTransform = right
            ? new ScaleTransform(-1, 1) : System.Windows.Media.Transform.Identity;
        RailChrome.RenderTransform = right
            ? new ScaleTransform(-1, 1) : System.Windows.Media.Transform.Identity;
        // Closes the navigation without animation, because a panel left open at the old edge would
        // otherwise animate from the wrong side.
        SetNavigationClosedImmediately();
    }

    /// <summary>
    /// Expects the button content to be a StackPanel that holds a nested StackPanel with a
    /// TextBlock; any other shape is skipped without error.
    /// </summary>
    private void SetNavText(System.Windows.Controls.RadioButton nav, string key)
    {
        if (nav.Content is not StackPanel row)
        {
            return;
        }
        var host = row.Children.OfType<StackPanel>().FirstOrDefault();
        var text = host?.Children.OfType<TextBlock>().FirstOrDefault();
        if (text is not null)
        {
            text.Text = _localization.T(key);
        }
    }

    /// <summary>
    /// Walks the logical tree recursively. A DataGrid ends the descent at its column headers, so
    /// item values in the rows are never passed to the translator.
    /// </summary>
    private void TranslateShellVisuals(DependencyObject parent)
    {
        if (parent is DataGrid grid)
        {
            TranslateGridHeaders(grid);
            return;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            // The two project-name elements show names the user typed, so they and their subtrees
            // are left untranslated.
            if (ReferenceEquals(child, HeaderProjectName) || ReferenceEquals(child, HomeRecentProjectName))
            {
                continue;
            }

            if (child is TextBlock text)
            {
                TranslateTextBlock(text);
            }

            // Bound properties are skipped so translation never overrides data. SetCurrentValue
            // changes the shown value without replacing the property's value source.
            if (child is ContentControl content
                && content.Content is string contentText
                && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
            {
                content.SetCurrentValue(ContentControl.ContentProperty, _localization.TranslateVisible(contentText));
            }

            if (child is HeaderedContentControl headered
                && headered.Header is string headerText
                && !BindingOperations.IsDataBound(headered, HeaderedContentControl.HeaderProperty))
            {
                headered.SetCurrentValue(HeaderedContentControl.HeaderProperty, _localization.TranslateVisible(headerText));
            }

            if (child is FrameworkElement element
                && element.ToolTip is string tooltip
                && !BindingOperations.IsDataBound(element, FrameworkElement.ToolTipProperty))
            {
                element.SetCurrentValue(FrameworkElement.ToolTipProperty, _localization.TranslateVisible(tooltip));
            }

            // An automation name is translated only when one is set and is not bound, so screen
            // readers hear the same language as the visible text.
            if (child is FrameworkElement automated
                && !BindingOperations.IsDataBound(automated, AutomationProperties.NameProperty)
                && AutomationProperties.GetName(automated) is { Length: > 0 } automationName)
            {
                AutomationProperties.SetName(automated, _localization.TranslateVisible(automationName));
            }

            // Recursion goes into every child, including those already translated, so nested
            // panels and templates inside content controls are reached too.
            TranslateShellVisuals(child);
        }
    }
    /// <summary>
    /// Only string headers are replaced; a header that is an element or template stays as it is.
    /// </summary>
    private void TranslateGridHeaders(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            if (column.Header is string text)
            {
                column.Header = _localization.TranslateVisible(text);
            }
        }
    }
    /// <summary>
    /// Uses the visual tree instead of the logical one, so TextBlocks created by templates are
    /// reached. Only TextBlocks are handled here, and DataGrids get no special stop.
    /// </summary>
    private void TranslateVisualTree(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is TextBlock text)
            {
                TranslateTextBlock(text);
            }

            TranslateVisualTree(child);
        }
    }
    /// <summary>
    /// Cases are tried in order: bound text, a local Text string, plain text without inlines, then
    /// inline runs. Each case returns, so a block is translated at most once per call.
    /// </summary>
    private void TranslateTextBlock(TextBlock text)
    {
        if (BindingOperations.IsDataBound(text, TextBlock.TextProperty))
        {
            return;
        }

        // A locally set string is written back only when translation changes it, which avoids
        // extra property-change work on text the translator leaves as it is.
        if (text.ReadLocalValue(TextBlock.TextProperty) is string localText)
        {
            var translated = _localization.TranslateVisible(localText);
            if (translated != localText)
            {
                text.SetCurrentValue(TextBlock.TextProperty, translated);
            }

            return;
        }

        if (text.Inlines.Count == 0)
        {
            if (text.Text.Length > 0)
            {
                text.SetCurrentValue(TextBlock.TextProperty, _localization.TranslateVisible(text.Text));
            }

            return;
        }

        var runs = text.Inlines.OfType<Run>().ToArray();
        var original = string.Concat(runs.Select(run => run.Text));
        // This three-run heading is matched in either language, so switching back and forth
        // rebuilds it each time. For example, runs joined as "Start your MEP estimate" are set to
        // "Start your ", "MEP" and " estimate" in English.
        if (runs.Length == 3
            && (original == "Start your MEP estimate" || original == "ابدأ تقدير أعمال MEP"))
        {
            if (_localization.Language == AppLanguage.Arabic)
            {
                // In Arabic the whole phrase fits before the MEP run, so the third run is emptied
                // but kept, and the three-run shape still matches on the next switch.
                runs[0].Text = "ابدأ تقدير أعمال ";
                runs[1].Text = "MEP";
                runs[2].Text = string.Empty;
                return;
            }

            runs[0].Text = "Start your ";
            runs[1].Text = "MEP";
            runs[2].Text = " estimate";
            return;
        }

        foreach (var run in runs)
        {
            // Runs with a binding or no text are left alone; the others are translated one by one,
            // so mixed formatting inside the block survives.
            if (BindingOperations.GetBindingExpressionBase(run, Run.TextProperty) is null && run.Text.Length > 0)
            {
                run.SetCurrentValue(Run.TextProperty, _localization.TranslateVisible(run.Text));
            }
        }
    }
    /// <summary>
    /// Read-only columns bind one way and refresh on every change. Editable columns bind two way,
    /// write back on lost focus, and report exceptions and NonNegativeDecimalValidationRule
    /// failures as validation errors.
    /// </summary>
    private static void AddText(
        DataGrid grid,
        string header,
        string property,
        double width,
        Style headerStyle,
        bool readOnly,
        string? format = null,
        Style? cellStyle = null)
    {
        var binding = new Binding(property)
        {
            StringFormat = format,
            Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            UpdateSourceTrigger = readOnly ? UpdateSourceTrigger.PropertyChanged : UpdateSourceTrigger.LostFocus,
            ValidatesOnExceptions = !readOnly,
            NotifyOnValidationError = !readOnly
        };
        if (!readOnly)
        {
            binding.ValidationRules.Add(new NonNegativeDecimalValidationRule());
        }

        var elementStyle = new Style(typeof(TextBlock));
        elementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        elementStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(8, 0, 8, 0)));
        elementStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        // A format string marks a numeric column, so its cells are right-aligned; plain text
        // columns keep the default alignment.
        if (format is not null)
        {
            elementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        }

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Width = width,
            Binding = binding,
            ElementStyle = elementStyle,
            IsReadOnly = readOnly,
            HeaderStyle = headerStyle,
            CellStyle = cellStyle
        });
    }
    /// <summary>
    /// Runs before a cell enters edit mode. It can cancel the edit, and in the normal path it
    /// records the snapshot that CellEditEnding later compares against.
    /// </summary>
    private void BreakdownGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Editing is a gated commercial feature; when the gate refuses, the cell never enters edit
        // mode.
        if (!TryUseCommercialFeature(CommercialFeature.NewProcessing))
        {
            e.Cancel = true;
            return;
        }

        if (sender is not DataGrid
            || e.Row.Item is not BoqItem
            || !TryGetEditableProperty(e.Column, out _))
        {
            // A row or column that cannot be edited clears any older snapshot, so a later commit
            // cannot pair with stale values.
            _pendingBreakdownCellEdit = null;
            return;
        }

        var item = (BoqItem)e.Row.Item;
        // The editability check already passed above, so property is non-null here, and the
        // null-forgiving uses below depend on that.
        var editableProperty = TryGetEditableProperty(e.Column, out var property) ? property : null;
        if (_complexWorkspaces.ContainsKey((DataGrid)sender)
            && editableProperty is "MaterialSupplyRate" or "InstallationLabour" or "PlantAndEquipment" or "Accessories")
        {
            var allocation = EngineeringPriceAnalysisService.Allocate(item, null);
            // && binds tighter than ||, so each property is checked only against its own replace
            // flag. For example, editing Accessories is blocked only when
            // allocation.ReplaceAccessories is true.
            if (editableProperty == "MaterialSupplyRate" && allocation.ReplaceMaterial
                || editableProperty == "InstallationLabour" && allocation.ReplaceLabour
                || editableProperty == "PlantAndEquipment" && allocation.ReplacePlant
                || editableProperty == "Accessories" && allocation.ReplaceAccessories)
            {
                e.Cancel = true;
                _viewModel.ReportBreakdownInputIssue(UCaption(
                    "This cost is built from confirmed components. Use Analysis to edit their rates.",
                    "التكلفة محسوبة من مكونات معتمدة. افتح التحليل لتعديل أسعارها."));
                return;
            }
        }
        // In tender mode the item's full edit state is captured for CompleteTenderCellEdit, and no
        // numeric snapshot is made.
        if (_tenderReady)
        {
            _tenderCellEdit = (item, TenderItemEditState.Capture(item));
            return;
        }
        // Stores the item id, property, numeric value and final amount before the edit, so the
        // commit can record both sides of the change.
        _pendingBreakdownCellEdit = new BreakdownCellEditSnapshot(
            item.Id,
            editableProperty!,
            GetBreakdownNumericValue(item, editableProperty!),
            item.FinalAmount);
    }

    private void BreakdownGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox editor)
        {
            return;
        }

        // Description, variant, notes and supplier text follow the language direction; numeric
        // cells always edit left to right so digits and separators stay in order.
        var editableProperty = TryGetEditableProperty(e.Column, out var property) ? property : null;
        editor.FlowDirection = editableProperty is "TenderDescription" or "TenderVariant" or "TenderNotes" or "Supplier"
            ? _localization.FlowDirection
            : FlowDirection.LeftToRight;

        // DataGrid can select the row after creating/preparing the editor.
        // Apply the committed text on the next dispatcher turn so the very
        // first editor already contains the typed value and caret position.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            editor.Focus();
            // Text from a typed key replaces the cell content with the caret at the end; a
            // double-click instead selects everything so the next keystroke overwrites it.
            if (_breakdownEditorInitialText is { } initial)
            {
                editor.Text = initial;
                editor.CaretIndex = editor.Text.Length;
            }
            else if (_selectBreakdownEditorText)
            {
                editor.SelectAll();
            }
            else
            {
                editor.CaretIndex = editor.Text.Length;
            }

            // Both flags are one-shot and are cleared after each editor is prepared, so a later
            // edit started another way falls back to placing the caret at the end.
            _breakdownEditorInitialText = null;
            _selectBreakdownEditorText = false;
        }), DispatcherPriority.Input);
    }

    private void BreakdownGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Tender edits go through their own completion path and never use the numeric snapshot.
        if (_tenderReady)
        {
            CompleteTenderCellEdit(sender, e);
            return;
        }

        // The snapshot is taken and cleared before any check, so each one is used by at most one
        // commit, even when the edit is cancelled.
        var pending = _pendingBreakdownCellEdit;
        _pendingBreakdownCellEdit = null;
        // A cancelled edit, a different row, a non-editable column or a different property means
        // the snapshot does not describe this edit, and nothing is recorded.
        if (e.EditAction != DataGridEditAction.Commit
            || e.Row.Item is not BoqItem item
            || pending is null
            || pending.ItemId != item.Id
            || !TryGetEditableProperty(e.Column, out var propertyName)
            || !string.Equals(pending.PropertyName, propertyName, StringComparison.Ordinal))
        {
            return;
        }

        // DataGrid mutates the source before WPF has necessarily raised the
        // final cell-commit event. Evaluate the edit after that event returns;
        // otherwise a valid arrow navigation can see a "committed" value too
        // early and get rejected by the commit-only history contract.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            // If the grid's view is still adding or editing an item, the commit has not settled,
            // so this deferred pass records nothing.
            if (sender is not DataGrid grid
                || System.Windows.Data.CollectionViewSource.GetDefaultView(grid.ItemsSource) is System.ComponentModel.IEditableCollectionView editableView
                && (editableView.IsAddingNew || editableView.IsEditingItem))
            {
                return;
            }

            var currentValue = GetBreakdownNumericValue(item, propertyName);
            // An unchanged value, such as retyping 12 over 12, creates no history entry and does
            // not refresh the totals.
            if (currentValue == pending.PreviousValue)
            {
                return;
            }

            // Sends a one-element batch with the old and new values and final amounts, so the view
            // model can record the change and undo it.
            _viewModel.CommitBreakdownCellEdits(item.Discipline, new[]
            {
                new BreakdownCellValueEdit(item.Id, propertyName, pending.PreviousValue, currentValue, pending.PreviousFinalAmount, item.FinalAmount)
            });
            RefreshVisibleBreakdownTotals(grid);
        }), DispatcherPriority.DataBind);
    }

    private async void BreakdownScopeExport_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox control
            || control.DataContext is not System.Windows.Data.CollectionViewGroup { Name: BreakdownScopeGroupKey scope })
        {
            return;
        }

        // Walks up the visual parents until a DataGrid is found, because the checkbox sits inside
        // a group header template.
        DependencyObject? cursor = control;
        DataGrid? grid = null;
        while (cursor is not null && grid is null)
        {
            grid = cursor as DataGrid;
            cursor = grid is null ? VisualTreeHelper.GetParent(cursor) : null;
        }
        // Any grid other than the electrical one is treated as mechanical, including the case
        // where no grid was found.
        var discipline = ReferenceEquals(grid, ElectricalBreakdownGrid)
            ? MepDiscipline.Electrical
            : MepDiscipline.Mechanical;
        await _viewModel.SetScopePackageIncludedAsync(
            discipline,
            scope.Key,
            control.IsChecked == true);
    }

    /// <summary>
    /// Expanding stores collapsed = false and collapsing stores true, so each group's state is
    /// saved under its discipline and scope key.
    /// </summary>
    private async void BreakdownScopeGroup_Expanded(object? sender, RoutedEventArgs e)
        => await PersistScopeGroupExpansionAsync(sender, false, e);

    private async void BreakdownScopeGroup_Collapsed(object? sender, RoutedEventArgs e)
        => await PersistScopeGroupExpansionAsync(sender, true, e);

    private async Task PersistScopeGroupExpansionAsync(
        object? sender,
        bool collapsed,
        RoutedEventArgs e)
    {
        if (sender is not Expander { DataContext: System.Windows.Data.CollectionViewGroup { Name: BreakdownScopeGroupKey scope } })
        {
            return;
        }
        if (FindVisualAncestor<DataGrid>(sender as DependencyObject) is not { } grid)
        {
            return;
        }
        var discipline = ReferenceEquals(grid, ElectricalBreakdownGrid)
            ? MepDiscipline.Electrical
            : MepDiscipline.Mechanical;
        await _viewModel.SetScopePackageCollapsedAsync(discipline, scope.Key, collapsed);
        e.Handled = true;
    }

    /// <summary>
    /// Clicks on buttons, such as group header controls, are ignored. Any other click on an item
    /// cell makes that cell current and focuses it, and default selection still proceeds because
    /// the event is not handled.
    /// </summary>
    private void BreakdownGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid
            || FindVisualAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null
            || FindVisualAncestor<DataGridCell>(e.OriginalSource as DependencyObject) is not { DataContext: BoqItem item } cell)
        {
            return;
        }
        grid.CurrentCell = new DataGridCellInfo(item, cell.Column);
        cell.Focus();
    }

    private void BreakdownGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid
            || FindVisualAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null
            || FindVisualAncestor<DataGridCell>(e.OriginalSource as DependencyObject) is not { DataContext: BoqItem item } cell)
        {
            return;
        }
        // In analysis-enabled grids, editable columns open the editor with all text selected;
        // other columns open the QS analysis worksheet for the row.
        if (_complexWorkspaces.TryGetValue(grid, out var worksheet))
        {
            grid.CurrentCell = new DataGridCellInfo(item, cell.Column);
            if (TryGetEditableProperty(cell.Column, out _))
            {
                BeginBreakdownEdit(grid, selectAll: true);
                e.Handled = true;
                return;
            }
            // The current cell must commit first; if it cannot, the worksheet stays closed so a
            // pending value is not lost.
            if (!CommitCurrentBreakdownCell(grid))
            {
                return;
            }
            // The worksheet opens at background priority, after the double-click and the commit
            // have finished processing.
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                worksheet.Configure(item, IsArabic);
                worksheet.OpenQsAnalysis();
            }), DispatcherPriority.Background);
            e.Handled = true;
            return;
        }
        // In ordinary grids, double-clicks on read-only columns keep DataGrid's default behaviour.
        if (!TryGetEditableProperty(cell.Column, out _))
        {
            return;
        }
        grid.CurrentCell = new DataGridCellInfo(item, cell.Column);
        BeginBreakdownEdit(grid, selectAll: true);
        e.Handled = true;
    }

    private void BreakdownGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Text typed into an existing native editor, empty input, control characters, non-item
        // rows and read-only columns are left to normal processing.
        if (sender is not DataGrid grid
            || UsesNativeTextEditing(e.OriginalSource as DependencyObject)
            || string.IsNullOrEmpty(e.Text)
            || e.Text.All(char.IsControl)
            || grid.CurrentCell.Item is not BoqItem
            || !TryGetEditableProperty(grid.CurrentCell.Column, out var propertyName))
        {
            return;
        }

        // Complex rates and amounts select the scalar editor simply because the
        // user starts typing, then the next (deferred) preparation focuses it.
        // They must never open the staged analysis worksheet implicitly.
        BeginBreakdownEdit(grid, selectAll: false, initialText: e.Text);
        e.Handled = true;
    }
}
