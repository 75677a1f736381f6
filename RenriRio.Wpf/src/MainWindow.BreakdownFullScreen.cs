/*
 * Handles the breakdown grids in the main window. It pastes tab-separated clipboard numbers into
 * editable cells and commits them to the view model as one batch, tracks which grouped rows sit
 * under collapsed expanders, and switches a mechanical or electrical breakdown page into and out
 * of a maximized full-screen layout. Full-screen state is shared through _isBreakdownFullScreen,
 * _fullScreenBreakdownPage and _windowStateBeforeBreakdownFullScreen. Entering records the prior
 * window state and exiting restores it. The Escape and arrow-key helpers walk upward from the
 * event source through GetParent to decide whether a control should keep the key for itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Anchors the paste at the grid's current cell. Each clipboard line goes to the next visible
    /// row and each tab-separated cell to the next editable column. Cells that fail to parse, or
    /// that fall past the last editable column, are counted as skipped instead of stopping the
    /// paste. Changed values are set on the rows right away and then committed together, so one
    /// paste produces one batch of edits.
    /// </summary>
    private void PasteBreakdownCells(DataGrid grid)
    {
        if (!TryUseCommercialFeature(CommercialFeature.NewProcessing))
            return;

        // In tender mode the paste is handed to PasteTenderCells and none of the logic below runs.
        if (_tenderReady)
        {
            PasteTenderCells(grid);
            return;
        }

        string text;
        // Reading the clipboard can throw, for example when another process holds it open, so any
        // failure is treated as having nothing to paste.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty; }
        catch { return; }

        if (string.IsNullOrWhiteSpace(text)) return;

        var rows = VisibleBreakdownItems(grid);
        var columns = EditableBreakdownColumns(grid);
        // The current cell must be on a BoqItem row, because that row is the anchor for the whole
        // block.
        if (rows.Count == 0 || columns.Count == 0 || grid.CurrentCell.Item is not BoqItem startRow) return;

        var rowIndex = rows.IndexOf(startRow);
        var columnIndex = columns.IndexOf(grid.CurrentCell.Column!);
        if (rowIndex < 0) return;
        // When the current column is not editable, the paste starts at the first editable column
        // to its right in display order. FindIndex returns -1 if there is none, and Math.Max turns
        // that into column 0. Example: current display index 2, with editable columns at display
        // indexes 1, 4 and 5, gives list index 1 (display 4).
        if (columnIndex < 0)
            columnIndex = Math.Max(0, columns.FindIndex(column => column.DisplayIndex > (grid.CurrentCell.Column?.DisplayIndex ?? -1)));

        // Converts CRLF and lone CR to LF so that splitting on '\n' alone handles clipboard text
        // from any source.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        var edits = new List<BreakdownCellValueEdit>();
        var skipped = 0;
        BoqItem? lastRow = null;
        DataGridColumn? lastColumn = null;

        // Lines past the last visible row are dropped without being counted as skipped.
        for (var lineOffset = 0; lineOffset < lines.Length && rowIndex + lineOffset < rows.Count; lineOffset++)
        {
            // Spreadsheet copies usually end with a newline, which leaves an empty last element.
            // That element is ignored here so it is not processed as a row with one empty cell.
            if (lineOffset == lines.Length - 1 && lines[lineOffset].Length == 0)
                continue;

            var cells = lines[lineOffset].Split('\t');
            for (var cellOffset = 0; cellOffset < cells.Length; cellOffset++)
            {
                var currentColumnIndex = columnIndex + cellOffset;
                // Example: the anchor is editable column 3 of 5 and the line is "1\t2\t3". The
                // first two values land in columns 3 and 4, and the third is counted as skipped.
                if (currentColumnIndex >= columns.Count || !TryParseNonNegativeDecimal(cells[cellOffset], out var value))
                {
                    skipped++;
                    continue;
                }

                var row = rows[rowIndex + lineOffset];
                var column = columns[currentColumnIndex];
                if (!TryGetEditableProperty(column, out var propertyName))
                {
                    skipped++;
                    continue;
                }

                var previous = GetBreakdownNumericValue(row, propertyName);
                // Values that are already equal produce no edit, so pasting identical data commits
                // nothing and leaves the selection where it was.
                if (previous == value)
                    continue;

                // FinalAmount is read both before and after the set, so each edit record carries
                // the row total on both sides of the change.
                var previousTotal = row.FinalAmount;
                SetBreakdownNumericValue(row, propertyName, value);
                edits.Add(new BreakdownCellValueEdit(row.Id, propertyName, previous, value, previousTotal, row.FinalAmount));
                lastRow = row;
                lastColumn = column;
            }
        }

        if (edits.Count > 0)
        {
            // Any grid other than the mechanical grid is treated as electrical.
            var discipline = ReferenceEquals(grid, MechanicalBreakdownGrid)
                ? MepDiscipline.Mechanical
                : MepDiscipline.Electrical;
            _viewModel.CommitBreakdownCellEdits(discipline, edits);
            // Forces the group header text blocks to re-read their bindings so the group totals
            // match the new values.
            RefreshVisibleBreakdownTotals(grid);
            // Leaves the selection on the last cell that actually changed.
            if (lastRow is not null && lastColumn is not null)
                SelectBreakdownCell(grid, lastRow, lastColumn);
        }
        // Skipped cells are reported even when other cells were pasted successfully.
        if (skipped > 0)
            _viewModel.ReportBreakdownInputIssue($"Paste completed safely; {skipped:N0} incompatible or invalid value(s) were skipped.");
    }

    /// <summary>
    /// Parses using the current UI culture.
    /// </summary>
    private static bool TryParseNonNegativeDecimal(string text, out decimal value)
    {
        return TryParseValidatedBreakdownDecimal(text, System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Accepts anything NumericInputExpression can evaluate, then rejects negative results. A
    /// failed evaluation yields 0 with false. Zero itself is accepted. The culture is a parameter
    /// so callers can parse with a fixed culture.
    /// </summary>
    internal static bool TryParseValidatedBreakdownDecimal(
        string text,
        System.Globalization.CultureInfo cultureInfo,
        out decimal value)
    {
        var evaluation = RenriRio.Core.Analysis.NumericInputExpression.TryEvaluate(
            text,
            cultureInfo,
            out var result);
        value = result?.Value ?? decimal.Zero;
        return evaluation && value >= decimal.Zero;
    }

    /// <summary>
    /// Collapsing and expanding both trigger the same full rebuild.
    /// </summary>
    private void BreakdownGroup_Collapsed(object sender, RoutedEventArgs e)
        => ScheduleCollapsedBreakdownRebuild(sender);

    private void BreakdownGroup_Expanded(object sender, RoutedEventArgs e)
        => ScheduleCollapsedBreakdownRebuild(sender);

    /// <summary>
    /// Only reacts when the handler is attached to the DataGrid itself. The rebuild is queued at
    /// Loaded priority so it runs after pending layout work, and the walk then reads the expanders
    /// in their new state.
    /// </summary>
    private void ScheduleCollapsedBreakdownRebuild(object sender)
    {
        if (sender is not DataGrid grid)
            return;
        Dispatcher.BeginInvoke(() => RebuildCollapsedBreakdownItems(grid), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Recomputes from scratch the set of row ids hidden under collapsed group expanders. Grids
    /// without an entry in _collapsedBreakdownItemIds are not tracked and are left alone.
    /// </summary>
    private void RebuildCollapsedBreakdownItems(DataGrid grid)
    {
        if (!_collapsedBreakdownItemIds.TryGetValue(grid, out var ids))
            return;
        ids.Clear();
        foreach (var expander in EnumerateVisualDescendants<Expander>(grid).Where(expander => !expander.IsExpanded))
        {
            if (expander.DataContext is CollectionViewGroup group)
                foreach (var row in EnumerateGroupItems(group))
                    ids.Add(row.Id);
        }
    }

    /// <summary>
    /// Flattens nested groups depth-first. Items that are neither a BoqItem nor a group are
    /// ignored.
    /// </summary>
    private static IEnumerable<BoqItem> EnumerateGroupItems(CollectionViewGroup group)
    {
        foreach (var item in group.Items)
        {
            if (item is BoqItem row)
                yield return row;
            else if (item is CollectionViewGroup child)
                foreach (var nested in EnumerateGroupItems(child))
                    yield return nested;
        }
    }

    /// <summary>
    /// Depth-first pre-order walk. After yielding a match it keeps descending, so matches nested
    /// inside other matches are returned too.
    /// </summary>
    private static IEnumerable<T> EnumerateVisualDescendants<T>(DependencyObject parent)
        where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                yield return typed;
            foreach (var descendant in EnumerateVisualDescendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Walks upward with GetParent, so it can cross from visual to logical parents. The source
    /// itself is returned if it already matches.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? source)
        where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T match)
                return match;
        }
        return null;
    }

    /// <summary>
    /// Only TextBlocks whose DataContext is a CollectionViewGroup are refreshed, which limits the
    /// refresh to group headers.
    /// </summary>
    private static void RefreshVisibleBreakdownTotals(DataGrid grid)
    {
        foreach (var text in EnumerateVisualDescendants<TextBlock>(grid)
            .Where(text => text.DataContext is CollectionViewGroup))
        {
            BindingOperations.GetBindingExpressionBase(text, TextBlock.TextProperty)?.UpdateTarget();
        }
    }

    /// <summary>
    /// A Tag of "Electrical", in any case, selects the electrical page; any other tag, or no tag,
    /// means mechanical. While in full screen, the click always exits, whichever page's button
    /// raised it.
    /// </summary>
    private void ToggleBreakdownFullScreen_Click(object sender, RoutedEventArgs e)
    {
        var page = sender is FrameworkElement { Tag: string tag } && tag.Equals("Electrical", StringComparison.OrdinalIgnoreCase)
            ? AppPage.Electrical
            : AppPage.Mechanical;
        if (_isBreakdownFullScreen)
            ExitBreakdownFullScreen();
        else
            EnterBreakdownFullScreen(page);
    }

    private void EnterBreakdownFullScreen(AppPage page)
    {
        if (page is not (AppPage.Mechanical or AppPage.Electrical))
            return;

        // Navigates first, so the target page is current before the layout is collapsed around it.
        if (_currentPage != page)
            NavigateTo(page, true, true);

        // In tender mode a pending cell edit must commit first. If it fails, the method returns
        // and the normal layout stays, although any navigation above has already happened.
        if (_tenderReady && !CommitCurrentBreakdownCell(page == AppPage.Mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid))
            return;

        // The window state is saved before maximizing so that ExitBreakdownFullScreen can restore
        // it.
        _windowStateBeforeBreakdownFullScreen = WindowState;
        _isBreakdownFullScreen = true;
        _fullScreenBreakdownPage = page;
        UpdateBreakdownFullScreenControls();
        SetNavigationClosedImmediately();

        // The header, footer and sidebars are hidden and their rows and columns set to zero so the
        // grid can fill the window. Only the chosen page's margin is reduced.
        ShellHeader.Visibility = Visibility.Collapsed;
        ShellFooter.Visibility = Visibility.Collapsed;
        ShellHeaderRow.Height = new GridLength(0);
        ShellFooterRow.Height = new GridLength(0);
        SidebarRail.Visibility = Visibility.Collapsed;
        NavigationActivationZone.Visibility = Visibility.Collapsed;
        LeftSidebarColumn.Width = new GridLength(0);
        RightSidebarColumn.Width = new GridLength(0);

        var mechanical = page == AppPage.Mechanical;
        (mechanical ? MechanicalBreakdownPage : ElectricalBreakdownPage).Margin = new Thickness(8);
        SetBreakdownPresentationRows(mechanical, fullScreen: true);

        WindowState = WindowState.Maximized;
        var grid = mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid;
        // Focus is queued at Input priority so it lands after the layout changes take effect.
        Dispatcher.BeginInvoke(() => grid.Focus(), DispatcherPriority.Input);
    }

    private void ExitBreakdownFullScreen()
    {
        // This guard makes repeated calls harmless, for example from the Escape handling.
        if (!_isBreakdownFullScreen)
            return;

        var page = _fullScreenBreakdownPage;
        _isBreakdownFullScreen = false;
        _fullScreenBreakdownPage = null;
        UpdateBreakdownFullScreenControls();

        ShellHeader.Visibility = Visibility.Visible;
        ShellFooter.Visibility = Visibility.Visible;
        // These fixed sizes are the normal shell layout, written back after full screen set them
        // to zero.
        ShellHeaderRow.Height = new GridLength(76);
        ShellFooterRow.Height = new GridLength(44);
        MechanicalBreakdownPage.Margin = new Thickness(22, 10, 22, 14);
        ElectricalBreakdownPage.Margin = new Thickness(22, 10, 22, 14);
        // Both pages are reset, even though entering full screen changed only one of them.
        SetBreakdownPresentationRows(true, fullScreen: false);
        SetBreakdownPresentationRows(false, fullScreen: false);
        // The sidebar columns and rail are not reset here; they are left to ApplySidebarLayout.
        ApplySidebarLayout();

        WindowState = _windowStateBeforeBreakdownFullScreen;
        // If no full-screen page was recorded, focus falls back to the mechanical grid.
        var grid = page == AppPage.Electrical ? ElectricalBreakdownGrid : MechanicalBreakdownGrid;
        Dispatcher.BeginInvoke(() => grid.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Sets the button text, tooltip and menu header for each page in Arabic or English. Only the
    /// page that is currently full screen shows the exit label. Each tooltip appends the F11
    /// shortcut hint.
    /// </summary>
    private void UpdateBreakdownFullScreenControls()
    {
        var arabic = _localization.Language == AppLanguage.Arabic;
        var enter = arabic ? "ملء الشاشة" : "Full Screen";
        var exit = arabic ? "الخروج من ملء الشاشة" : "Exit Full Screen";
        var mechanical = _isBreakdownFullScreen && _fullScreenBreakdownPage == AppPage.Mechanical;
        var electrical = _isBreakdownFullScreen && _fullScreenBreakdownPage == AppPage.Electrical;

        MechanicalFullScreenButtonText.Text = mechanical ? exit : enter;
        ElectricalFullScreenButtonText.Text = electrical ? exit : enter;
        MechanicalFullScreenButton.ToolTip = (mechanical ? exit : enter) + " · F11";
        ElectricalFullScreenButton.ToolTip = (electrical ? exit : enter) + " · F11";
        MechanicalFullScreenMenuItem.Header = mechanical ? exit : enter;
        ElectricalFullScreenMenuItem.Header = electrical ? exit : enter;
    }

    /// <summary>
    /// When _complexReady is set, the title row is Auto. Otherwise it is 0 in full screen, 72 in
    /// tender mode and 68 in all other cases. The context row is 0 in full screen or tender mode
    /// and 64 otherwise. The factors and toolbar rows are always 0.
    /// </summary>
    private void SetBreakdownPresentationRows(bool mechanical, bool fullScreen)
    {
        var titleRow = mechanical ? MechanicalTitleRow : ElectricalTitleRow;
        var contextRow = mechanical ? MechanicalContextRow : ElectricalContextRow;
        var factorsRow = mechanical ? MechanicalFactorsRow : ElectricalFactorsRow;
        var toolbarRow = mechanical ? MechanicalToolbarRow : ElectricalToolbarRow;

        titleRow.Height = _complexReady
            ? GridLength.Auto
            : fullScreen ? new GridLength(0) : new GridLength(_tenderReady ? 72 : 68);
        contextRow.Height = fullScreen || _tenderReady ? new GridLength(0) : new GridLength(64);
        factorsRow.Height = new GridLength(0);
        toolbarRow.Height = new GridLength(0);
    }

    /// <summary>
    /// Unwinds several layers in one Escape press, in this order: full screen, the context drawer,
    /// motion navigation, then any non-normal window state. Exiting full screen can restore a
    /// maximized state, which the last check then sets back to Normal. Returns whether anything
    /// changed.
    /// </summary>
    private bool ReturnToSmallWindowFromEscape()
    {
        var changed = false;
        if (_isBreakdownFullScreen)
        {
            ExitBreakdownFullScreen();
            changed = true;
        }
        if (ContextDrawer.Visibility == Visibility.Visible)
        {
            CloseDrawer();
            changed = true;
        }
        if (_navigationState != NavigationMotionState.Closed)
        {
            CloseMotionNavigation();
            changed = true;
        }
        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The window closes only when the user confirms the dialog. The question and title are shown
    /// in the current language.
    /// </summary>
    private void ConfirmExitFromEscape()
    {
        var arabic = _localization.Language == AppLanguage.Arabic;
        if (!ModernDialogWindow.ShowYesNoConfirmation(
                this,
                arabic
                    ? "هل تريد الخروج من برنامج MEP RalviNo؟"
                    : "Do you want to exit MEP RalviNo?",
                arabic ? "تأكيد الخروج" : "Confirm exit",
                _localization.Language,
                true))
        {
            return;
        }

        Close();
    }


    /// <summary>
    /// Returns true when Escape belongs to a control: an open combo box dropdown, a combo box or
    /// menu item, a context menu, or a DataGrid whose items view is editing or adding a row.
    /// </summary>
    private static bool UsesNativeEscapeHandling(DependencyObject? source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is ComboBox { IsDropDownOpen: true } or ComboBoxItem or MenuItem or System.Windows.Controls.ContextMenu)
                return true;
            // When the grid's default view is not an IEditableCollectionView, the grid does not
            // claim Escape.
            if (current is DataGrid grid &&
                CollectionViewSource.GetDefaultView(grid.ItemsSource) is System.ComponentModel.IEditableCollectionView editable &&
                (editable.IsEditingItem || editable.IsAddingNew))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Handles only unmodified arrow keys outside controls that use arrows themselves. It first
    /// tries to move keyboard focus in the arrow's direction. If that fails on a breakdown page, it
    /// focuses that page's grid and selects an edge row.
    /// </summary>
    private bool TryHandleGlobalArrowNavigation(KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.None ||
            e.Key is not (Key.Up or Key.Down or Key.Left or Key.Right))
        {
            return false;
        }

        if (UsesNativeArrowKeys(e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject))
            return false;

        var direction = e.Key switch
        {
            Key.Up => FocusNavigationDirection.Up,
            Key.Down => FocusNavigationDirection.Down,
            Key.Left => FocusNavigationDirection.Left,
            _ => FocusNavigationDirection.Right
        };

        if (Keyboard.FocusedElement is UIElement focused &&
            focused.MoveFocus(new TraversalRequest(direction)))
        {
            e.Handled = true;
            return true;
        }

        if (_currentPage is AppPage.Mechanical or AppPage.Electrical)
        {
            var grid = _currentPage == AppPage.Mechanical
                ? MechanicalBreakdownGrid
                : ElectricalBreakdownGrid;

            if (grid.Items.Count == 0) return false;

            grid.Focus();
            // Example: with 10 items, Up selects index 9, while Down, Left and Right all select
            // index 0.
            grid.SelectedIndex = e.Key == Key.Up ? grid.Items.Count - 1 : 0;

            if (grid.SelectedItem is object selected)
                grid.ScrollIntoView(selected);

            e.Handled = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Arrows stay with the control if any ancestor, or the source itself, is one of these types.
    /// </summary>
    private static bool UsesNativeArrowKeys(DependencyObject? source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is TextBoxBase or PasswordBox or ComboBox or DataGrid or ListBox
                or TreeView or Slider or ScrollBar)
                return true;
        }
        return false;
    }


    /// <summary>
    /// A narrower set than the arrow-key check, limited to controls that edit text.
    /// </summary>
    private static bool UsesNativeTextEditing(DependencyObject? source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is TextBoxBase or PasswordBox or ComboBox)
                return true;
        }
        return false;
    }


    /// <summary>
    /// The check includes the source itself, so a source equal to the ancestor counts as within it.
    /// </summary>
    private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Visual and Visual3D nodes use their visual parent. Other nodes, such as content elements,
    /// use their logical parent, so upward walks can continue past elements that are not in the
    /// visual tree.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject current)
        => current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);

    /// <summary>
    /// Returns the first match in depth-first pre-order, or null when nothing matches.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                return match;

            var nested = FindVisualDescendant<T>(child);
            if (nested is not null)
                return nested;
        }
        return null;
    }
}
