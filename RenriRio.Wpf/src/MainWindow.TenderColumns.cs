/*
 * Turns a discipline's breakdown page, mechanical or electrical, into a tender pricing workspace.
 * ConfigureTenderWorkspace picks the matching set of controls and creates a rate build-up panel
 * and an analysis control. It stores them in per-grid dictionaries keyed by the DataGrid and wires
 * their events back to grid selection and the source drawer. It then calls ConfigureTenderContext
 * to rebuild the heading rows and ConfigureTenderColumns to rebuild the column set. Column refits
 * go through the header-band refresh delegate registered for the grid, so nothing refits until
 * that delegate exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// The flag selects every discipline-specific control, so the same code serves both pages. It
    /// assumes the existing layout: the first tab holds a Grid with rows up to index 3, and a
    /// Border sits in row 3; the casts and First throw otherwise.
    /// </summary>
    private void ConfigureTenderWorkspace(bool mechanical)
    {
        var grid = mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid;
        var page = mechanical ? MechanicalBreakdownPage : ElectricalBreakdownPage;
        var tabs = mechanical ? MechanicalWorkspaceTabs : ElectricalWorkspaceTabs;
        var discipline = mechanical ? MepDiscipline.Mechanical : MepDiscipline.Electrical;
        var surface = mechanical ? MechanicalCommandSurface : ElectricalCommandSurface;
        var proToolbar = mechanical ? MechanicalDefaultToolbar : ElectricalDefaultToolbar;
        var workStage = mechanical ? MechanicalWorkStageCombo : ElectricalWorkStageCombo;
        var filterHeader = mechanical ? MechanicalGroupedHeader : ElectricalGroupedHeader;
        var content = (Grid)((TabItem)tabs.Items[0]).Content;
        var rate = new TenderRateBuildUpControl(_viewModel);
        // Keying by the grid lets other handlers in the window find this discipline's rate panel,
        // analysis control, build button, filter panel and description column from the grid alone.
        _tenderRates[grid] = rate;
        var analysis = new TenderAnalysisWorkspaceControl(_viewModel, discipline);
        _tenderAnalyses[grid] = analysis;
        (mechanical ? MechanicalScopeHost : ElectricalScopeHost).Content = analysis;
        // Selects the requested item, moves the current cell to its description column and then
        // opens the source drawer, so the grid and drawer show the same row.
        analysis.OpenItemRequested += item =>
        {
            grid.SelectedItem = item;
            grid.CurrentCell = new DataGridCellInfo(item, GetColumnByMember(grid, nameof(BoqItem.TenderDescription)));
            OpenSourceDrawer(item);
        };
        rate.SourcesRequested += (item, _) =>
        {
            grid.SelectedItem = item;
            OpenSourceDrawer(item);
        };
        // Markup factors live in the worksheet's factor popup; the engineering fields in their dialog.
        rate.FactorsRequested += () => { if (_complexWorkspaces.TryGetValue(grid, out var workspace)) workspace.OpenFactors(); };
        // The null-conditional skips ShowDialog when EngineeringFieldsDialog returns null.
        rate.EngineeringFieldsRequested += item => EngineeringFieldsDialog(item)?.ShowDialog();

        // The appended Auto row is meant for the rate panel placed in row 4; it is that row only
        // when the content grid had four rows before the call.
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions[1].Height = new GridLength(36);
        content.RowDefinitions[3].Height = new GridLength(36);
        Grid.SetRow(rate, 4);
        content.Children.Add(rate);
        // Forces a layout pass on both the rate panel and the grid whenever the tab content
        // resizes.
        content.SizeChanged += (_, _) => { rate.UpdateLayout(); grid.UpdateLayout(); };
        // Refreshes the build-up panel only when the current cell belongs to the selected row and
        // is not a unit-rate column. For example, moving to the Qty cell of the selected row
        // refreshes the panel, while entering the Unit Rate cell does not.
        grid.CurrentCellChanged += (_, _) =>
        {
            var cell = grid.CurrentCell;
            var column = cell.Column?.SortMemberPath;
            if (cell.Item is BoqItem current && ReferenceEquals(grid.SelectedItem, current) && column is not (nameof(BoqItem.FinalUnitRate) or nameof(BoqItem.EditableFinalUnitRate)))
            {
                rate.RefreshViewModel();
            }
        };

        page.Background = Brushes.White;
        page.Margin = new Thickness(22, 4, 22, 12);
        ConfigureTenderContext(page, mechanical);
        tabs.Style = TenderWorkspaceUi.Style("TenderTabs");
        foreach (TabItem tab in tabs.Items) tab.Style = TenderWorkspaceUi.Style("TenderTab");
        surface.Style = TenderWorkspaceUi.Style("TenderSurface");
        surface.Margin = new Thickness(8, 7, 8, 2);
        surface.Padding = new Thickness(0);

        foreach (var button in proToolbar.Children.OfType<Button>())
        {
            // The button in toolbar column 0 gets the primary style; all others get the plain
            // tender style.
            button.Style = TenderWorkspaceUi.Style(Grid.GetColumn(button) == 0 ? "TenderPrimaryButton" : "TenderButton");
            button.Margin = new Thickness(2, 0, 2, 0);
        }

        // The combo is detached here because a WPF element can have only one parent; it is
        // re-added to the filter row further down.
        proToolbar.Children.Remove(workStage);
        workStage.Style = TenderWorkspaceUi.Style("TenderComboBox");
        workStage.Height = 29; workStage.MinHeight = 29;
        workStage.Width = 146; workStage.Margin = new Thickness(6, 0, 0, 0);
        // The label uses the Arabic text when IsArabic is set, and the button goes into toolbar
        // column 2.
        var buildUp = TenderWorkspaceUi.Button(EngineeringWorkspaceUi.L(IsArabic, "Rate Build-Up", "تحليل سعر البند"), ToggleRateBuildUp, EngineeringIconKind.Pricing);
        Grid.SetColumn(buildUp, 2);
        proToolbar.Children.Add(buildUp);
        _tenderBuildButtons[grid] = buildUp;

        // The full-screen button leaves the toolbar and is overlaid on the grid row (row 4) at the
        // top right. ZIndex 3 keeps it above the grid.
        var fullScreen = mechanical ? MechanicalFullScreenButton : ElectricalFullScreenButton;
        proToolbar.Children.Remove(fullScreen);
        fullScreen.Style = TenderWorkspaceUi.Style("TenderIconButton");
        fullScreen.Content = EngineeringWorkspaceUi.Icon(EngineeringIconKind.FullScreen, 15);
        fullScreen.Visibility = Visibility.Visible;
        fullScreen.VerticalAlignment = VerticalAlignment.Top;
        fullScreen.HorizontalAlignment = HorizontalAlignment.Right;
        fullScreen.Margin = new Thickness(0, 5, 8, 0);
        Grid.SetRow(fullScreen, 4); Panel.SetZIndex(fullScreen, 3);
        page.Children.Add(fullScreen);

        // The work-stage combo is docked right, and the filter StackPanel fills the remaining
        // width; that panel is stored per grid so filter chips can be added to it later.
        var filterRow = new DockPanel { Margin = new Thickness(9, 1, 9, 4), LastChildFill = true };
        DockPanel.SetDock(workStage, Dock.Right);
        filterRow.Children.Add(workStage);
        var filters = new StackPanel { Orientation = Orientation.Horizontal };
        _tenderFilters[grid] = filters;
        filterRow.Children.Add(filters);
        filterHeader.Child = filterRow;
        filterHeader.Background = Brushes.White;
        filterHeader.CornerRadius = new CornerRadius(0);
        filterHeader.ClipToBounds = false;

        ConfigureTenderColumns(grid);
        // The footer is the Border in content row 3. First throws if there is none.
        var footer = content.Children.OfType<Border>().First(child => Grid.GetRow(child) == 3);
        footer.Style = TenderWorkspaceUi.Style("TenderSurface");
        footer.Padding = new Thickness(12, 0, 12, 0);
        // Only when the footer has the expected shape is its first label renamed. It is recorded
        // with its English and Arabic text in _tenderLabels so its text can be swapped later.
        if (footer.Child is Grid footerGrid && footerGrid.Children.OfType<Border>().FirstOrDefault() is { } leftPanel)
        {
            leftPanel.Background = Brushes.Transparent;
            leftPanel.BorderThickness = new Thickness(0);
            leftPanel.Padding = new Thickness(0);
            leftPanel.CornerRadius = new CornerRadius(0);
            if (leftPanel.Child is StackPanel footerText && footerText.Children[0] is TextBlock footerLabel)
            {
                footerLabel.Text = mechanical ? "Mechanical total" : "Electrical total";
                _tenderLabels.Add((footerLabel, footerLabel.Text, mechanical ? "إجمالي الميكانيكا" : "إجمالي الكهرباء"));
            }
        }
        TenderWorkspaceUi.Modernize(footer);


        // Replaces any existing context menu; the entries below are added to this new menu in
        // order.
        grid.ContextMenu = new ActionContextMenu();
        AddTenderMenu("Rate Build-Up", item => SelectTenderItem(grid, item, true));
        AddTenderMenu("Sources / original BOQ", OpenSourceDrawer);
        AddTenderMenu("Edit engineering fields", item => EngineeringFieldsDialog(item)?.ShowDialog());
        var rfq = new MenuItem { Header = "RFQ selection mode", IsCheckable = true };
        // The RFQ item only toggles its own check state; its click just returns focus to the main
        // window.
        rfq.Click += (_, _) => Application.Current.MainWindow?.Focus();
        ((ContextMenu)grid.ContextMenu).Items.Add(new Separator());
        ((ContextMenu)grid.ContextMenu).Items.Add(rfq);

        // A grid menu command acting on the row under the current cell (or the selected row).
        void AddTenderMenu(string header, Action<BoqItem> open)
        {
            var entry = new MenuItem { Header = header };
            // Uses the row under the current cell, falling back to the selected row. Rows that are
            // not BoqItem, such as the new-item placeholder, are ignored.
            entry.Click += (_, _) => { if ((grid.CurrentCell.Item ?? grid.SelectedItem) is BoqItem item) open(item); };
            ((ContextMenu)grid.ContextMenu).Items.Add(entry);
        }
    }

    /// <summary>
    /// Throws with the member name instead of returning null, so a missing column fails at
    /// configuration time rather than later.
    /// </summary>
    private static DataGridColumn TenderColumn(DataGrid grid, string member) =>
        GetColumnByMember(grid, member) ?? throw new InvalidOperationException($"The breakdown grid has no {member} column.");

    /// <summary>The tender columns are fitted by the header-band pass, which folds repeated requests into one.</summary>
    private void ScheduleTenderColumnFit(DataGrid grid) => _refreshHeaderBands.GetValueOrDefault(grid)?.Invoke();

    /// <summary>
    /// Hides the page's original heading rows (every child in rows 0–3) and gives row 0 a fixed 72
    /// px. It collapses row 1 to zero height and puts a three-column header in row 0: title and
    /// subtitle, the location and discipline selectors moved from their old parents, and the
    /// project total.
    /// </summary>
    private void ConfigureTenderContext(Grid page, bool mechanical)
    {
        foreach (var child in page.Children.OfType<UIElement>().Where(child => Grid.GetRow(child) < 4).ToArray()) child.Visibility = Visibility.Collapsed;
        page.RowDefinitions[0].Height = new GridLength(72);
        page.RowDefinitions[1].Height = new GridLength(0);
        var context = new Grid { Margin = new Thickness(8, 0, 8, 0) };
        context.ColumnDefinitions.Add(new ColumnDefinition());
        context.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        context.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = EngineeringWorkspaceUi.Text(mechanical ? "Mechanical Breakdown" : "Electrical Breakdown", 23, true, "#082B58");
        title.Tag = "TenderTitle";
        heading.Children.Add(title);
        heading.Children.Add(TenderLabel("BOQ workspace · engineering scope · precise tender pricing", "مساحة المقايسة · النطاق الهندسي · تسعير العطاء", 10.5, false, "#70849C"));
        context.Children.Add(heading);
        var choices = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var host in new[] { mechanical ? MechanicalLocationContext : ElectricalLocationContext, mechanical ? MechanicalDisciplineContext : ElectricalDisciplineContext })
        {
            // The selectors must be detached from their current panel before they can be added to
            // the new StackPanel.
            if (host.Parent is Panel p) p.Children.Remove(host);
            host.Style = TenderWorkspaceUi.Style("TenderSurface");
            host.BorderThickness = new Thickness(1);
            host.BorderBrush = EngineeringWorkspaceUi.Brush("#DEE7F1");
            host.Padding = new Thickness(8, 3, 8, 3);
            // NaN clears any fixed width so the selector sizes to its content, no narrower than
            // 125.
            host.Width = double.NaN;
            host.MinWidth = 125;
            host.Height = 40;
            host.Margin = new Thickness(7, 0, 0, 0);
            choices.Children.Add(host);
        }
        Grid.SetColumn(choices, 1);
        context.Children.Add(choices);
        var total = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(25, 0, 0, 0) };
        total.Children.Add(TenderLabel("ALL MEP · PROJECT TOTAL", "كل الأعمال · إجمالي المشروع", 8.5, true, "#70849C"));
        var money = EngineeringWorkspaceUi.Text(string.Empty, 18, true, "#082B58");
        money.HorizontalAlignment = HorizontalAlignment.Right;
        // The bindings have no source, so they resolve against the inherited DataContext. With
        // GrandTotal 12345.6 and currency SAR, the default en-US binding culture shows "12,345.60
        // SAR".
        var binding = new MultiBinding { StringFormat = "{0:N2} {1}" };
        binding.Bindings.Add(new Binding(nameof(MainViewModel.GrandTotal)));
        binding.Bindings.Add(new Binding(nameof(MainViewModel.ProjectCurrency)));
        money.SetBinding(TextBlock.TextProperty, binding);
        total.Children.Add(money);
        Grid.SetColumn(total, 2);
        context.Children.Add(total);
        page.Children.Add(context);
        // Responsive rules: at 1000 px or wider the selectors show and the title is 23; at 900 the
        // selectors are hidden and the title stays 23; at 750 both shrink, with the title at 20.
        context.SizeChanged += (_, _) =>
        {
            choices.Visibility = context.ActualWidth >= 1000 ? Visibility.Visible : Visibility.Collapsed;
            title.FontSize = context.ActualWidth >= 800 ? 23 : 20;
        };
    }

    /// <summary>
    /// Hides every column and restyles it, then swaps in tender-specific columns for Description,
    /// System and Work Stage. It rebinds the unit-rate column for editing and adds a status column,
    /// showing just eight columns in a fixed order. A hidden Notes column follows, and every other
    /// text column is replaced by a numeric column. Finally it hooks size, load and visibility
    /// changes to the column fit.
    /// </summary>
    private void ConfigureTenderColumns(DataGrid grid)
    {
        foreach (var column in grid.Columns)
        {
            column.Visibility = Visibility.Collapsed;
            column.HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader");
            column.CellStyle = TenderWorkspaceUi.Style("TenderGridCell");
            if (column is DataGridTextColumn text) text.EditingElementStyle = TenderWorkspaceUi.Style("TenderCellEditor");
        }
        // The old index is saved so the replacement keeps the same position in the Columns
        // collection.
        var original = grid.Columns.First(column => column.SortMemberPath == nameof(BoqItem.Description));
        var oldIndex = grid.Columns.IndexOf(original);
        grid.Columns.Remove(original);
        var description = new TenderDescriptionColumn
        {
            Header = "Description",
            SortMemberPath = nameof(BoqItem.TenderDescription),
            MinWidth = 270,
            Width = new DataGridLength(420),
            IsReadOnly = false,
            Binding = new Binding(nameof(BoqItem.TenderDescription)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader"),
            CellStyle = TenderWorkspaceUi.Style("TenderGridCell"),
            EditingElementStyle = TenderTextEditorStyle()
        };
        grid.Columns.Insert(oldIndex, description);
        _tenderDescriptions[grid] = description;

        var system = grid.Columns.First(column => column.SortMemberPath == "System");
        var workStage = grid.Columns.First(column => column.SortMemberPath == "WorkStageDisplay");
        foreach (var engineering in new[] { system, workStage })
        {
            // System gets width 100 and Work Stage 112; the old column's sort member is kept.
            var replacement = TenderEngineeringColumn(grid, engineering.SortMemberPath, engineering == system ? "System" : "Work Stage", engineering == system ? 100 : 112);
            var engineeringIndex = grid.Columns.IndexOf(engineering);
            grid.Columns.Remove(engineering);
            grid.Columns.Insert(engineeringIndex, replacement);
            // The locals are repointed at the replacements so the column order below refers to
            // columns still in the grid.
            if (engineering == system) system = replacement; else workStage = replacement;
        }

        // The cast requires the FinalUnitRate column to be a DataGridTextColumn.
        var editRate = (DataGridTextColumn)TenderColumn(grid, nameof(BoqItem.FinalUnitRate));
        // Edits write to EditableFinalUnitRate while sorting stays on FinalUnitRate. Negative
        // values are rejected by the validation rule, and setter exceptions surface as validation
        // errors.
        var rateBinding = new Binding(nameof(BoqItem.EditableFinalUnitRate)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, StringFormat = "N2", ValidatesOnExceptions = true };
        rateBinding.ValidationRules.Add(new NonNegativeDecimalValidationRule());
        editRate.Binding = rateBinding;
        editRate.IsReadOnly = false; editRate.Header = "Unit Rate"; editRate.SortMemberPath = nameof(BoqItem.FinalUnitRate);
        editRate.Width = new DataGridLength(118); editRate.MinWidth = 110;

        var status = CreateTenderStatusColumn();
        grid.Columns.Add(status);
        // Each column's position in this array becomes its DisplayIndex, so # is 0, Description 1
        // and Status 7; only these eight are made visible.
        var columnOrder = new DataGridColumn[] { TenderColumn(grid, nameof(BoqItem.ItemNumber)), description, system, workStage, TenderColumn(grid, nameof(BoqItem.Quantity)), TenderColumn(grid, nameof(BoqItem.Unit)), editRate, status };
        for (var index = 0; index < columnOrder.Length; index++)
        {
            columnOrder[index].Visibility = Visibility.Visible;
            columnOrder[index].DisplayIndex = index;
        }
        // Headers are set by array position: 0 is ItemNumber, 4 Quantity and 5 Unit.
        columnOrder[0].Header = "#";
        columnOrder[4].Header = "Qty";
        columnOrder[5].Header = "Unit";
        var notes = new DataGridTextColumn
        {
            Header = "Notes",
            SortMemberPath = nameof(BoqItem.TenderNotes),
            Width = new DataGridLength(220),
            MinWidth = 160,
            Visibility = Visibility.Collapsed,
            Binding = new Binding(nameof(BoqItem.TenderNotes)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            HeaderStyle = TenderWorkspaceUi.Style("TenderGridHeader"),
            CellStyle = TenderWorkspaceUi.Style("TenderGridCell"),
            ElementStyle = TenderTextStyle(false),
            EditingElementStyle = TenderTextEditorStyle()
        };
        grid.Columns.Add(notes);
        // ToArray snapshots the list because the loop removes and inserts columns. Description and
        // Notes are excluded by reference, so every other text column, including the edited rate
        // column, is wrapped in a TenderNumericColumn.
        foreach (var column in grid.Columns.OfType<DataGridTextColumn>().Where(column => !ReferenceEquals(column, description) && !ReferenceEquals(column, notes)).ToArray())
        {
            var index = grid.Columns.IndexOf(column); var display = column.DisplayIndex;
            var replacement = new TenderNumericColumn
            {
                Header = column.Header, Binding = column.Binding, SortMemberPath = column.SortMemberPath, Width = column.Width, MinWidth = column.MinWidth,
                Visibility = column.Visibility, HeaderStyle = column.HeaderStyle, CellStyle = column.CellStyle, ElementStyle = column.ElementStyle,
                EditingElementStyle = TenderWorkspaceUi.Style("TenderCellEditor")
            };
            // DisplayIndex is restored after insertion because re-adding a column changes display
            // positions.
            grid.Columns.Remove(column); grid.Columns.Insert(index, replacement); replacement.DisplayIndex = display;
        }
        // Freezing two columns keeps # and Description, the first two by display order, in view
        // during horizontal scrolling.
        grid.FrozenColumnCount = 2; grid.RowStyle = TenderWorkspaceUi.Style("TenderGridRow"); grid.CellStyle = TenderWorkspaceUi.Style("TenderGridCell");
        grid.RowHeight = 50; grid.MinRowHeight = 50; grid.ColumnHeaderHeight = 35; grid.Background = Brushes.White;
        grid.BorderThickness = new Thickness(0); grid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        grid.HorizontalGridLinesBrush = EngineeringWorkspaceUi.Brush("#E6EDF5"); grid.AlternatingRowBackground = Brushes.White;
        // Both resizing and loading request a fit; repeated requests are folded into one by the
        // header-band pass.
        grid.SizeChanged += (_, _) =>
        {
            ScheduleTenderColumnFit(grid);
        };
        grid.Loaded += (_, _) =>
        {
            ScheduleTenderColumnFit(grid);
        };
        foreach (var column in grid.Columns)
        {
            // Only columns present now are watched, Notes included, so showing or hiding any of
            // them triggers a refit.
            DependencyPropertyDescriptor.FromProperty(DataGridColumn.VisibilityProperty, typeof(DataGridColumn))?.AddValueChanged(column, delegate { ScheduleTenderColumnFit(grid); });
        }
    }

    /// <summary>
    /// Builds a TextBlock style with 10 px side margins, vertical centring and ellipsis trimming;
    /// when numeric is true, text is also right-aligned.
    /// </summary>
    private static Style TenderTextStyle(bool numeric)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(10, 0, 10, 0)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (numeric) style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        return style;
    }

    private static Style TenderTextEditorStyle()
    {
        // Inherits the shared cell-editor style but forces left alignment for free-text editing.
        var style = new Style(typeof(TextBox), TenderWorkspaceUi.Style("TenderCellEditor"));
        style.Setters.Add(new Setter(TextBox.TextAlignmentProperty, TextAlignment.Left));
        return style;
    }
}
