/*
 * Turns the mechanical or electrical breakdown page into a worksheet-style workspace.
 * ConfigureComplexWorkspace moves the existing breakdown grid into a
 * ComplexBreakdownWorkspaceControl, hides the page's upper rows, and builds a toolbar from new
 * buttons and controls taken from elsewhere on the page. The grid is the key shared by
 * _complexWorkspaces, _complexWorkspaceMenus and _complexActionMenus, so OpenComplexPageMenu and
 * OpenComplexActions depend on ConfigureComplexWorkspace having already run for that grid. Caption
 * refreshers are queued in _complexToolbarLocalization. The actions menu is cached per grid and
 * language, and RefreshColumnChoices brings its column checkboxes back in line when it is
 * reopened.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Meant to run once per discipline: a second call with the same grid makes
    /// _complexWorkspaces.Add throw on the duplicate key.
    /// </summary>
    private void ConfigureComplexWorkspace(bool mechanical)
    {
        var grid = mechanical ? MechanicalBreakdownGrid : ElectricalBreakdownGrid;
        var page = mechanical ? MechanicalBreakdownPage : ElectricalBreakdownPage;
        var tabs = mechanical ? MechanicalWorkspaceTabs : ElectricalWorkspaceTabs;
        var discipline = mechanical ? MepDiscipline.Mechanical : MepDiscipline.Electrical;
        // The first tab's content must be a Grid or this cast throws. The breakdown grid is
        // removed from it before it goes to the workspace control, because a WPF element can have
        // only one logical parent.
        var worksheet = (Grid)((TabItem)tabs.Items[0]).Content;
        worksheet.Children.Remove(grid);
        var workstation = new ComplexBreakdownWorkspaceControl(_viewModel, discipline, grid, IsArabic);
        _complexWorkspaces.Add(grid, workstation);
        // The analysis popup is closed before the source drawer opens. The assumptions flag
        // decides whether the pricing insight panel is shown or collapsed.
        workstation.SourcesRequested += (item, assumptions) =>
        {
            workstation.AnalysisPopup?.Close();
            OpenSourceDrawer(item);
            EngineeringPricingInsight.Visibility = assumptions ? Visibility.Visible : Visibility.Collapsed;
            ModernizeTenderSecondarySurfaces();
        };
        workstation.EngineeringFieldsRequested += item =>
        {
            workstation.AnalysisPopup?.Close();
            _drawerItem = item;
            // Reuses the override click handler, passing a throwaway Button whose DataContext is
            // the requested item as the sender.
            DrawerOverride_Click(new Button { DataContext = item }, new RoutedEventArgs());
        };
        workstation.DisciplineRequested += target => NavigateTo(target == MepDiscipline.Mechanical ? AppPage.Mechanical : AppPage.Electrical);
        ((TabItem)tabs.Items[0]).Content = workstation;
        tabs.Style = TenderWorkspaceUi.Style("ComplexHeadlessTabs");
        tabs.SelectedIndex = 0;
        // Collapses every child placed in rows 0 to 3. The toolbar, added later with no row set,
        // lands in row 0, now 46 px high, and row 1 shrinks to zero.
        foreach (var element in page.Children.OfType<UIElement>().Where(element => Grid.GetRow(element) < 4).ToArray())
            element.Visibility = Visibility.Collapsed;
        page.RowDefinitions[0].Height = new GridLength(46);
        page.RowDefinitions[1].Height = new GridLength(0);
        page.Margin = new Thickness(12, 2, 12, 8);
        page.Background = EngineeringWorkspaceUi.Brush("#F4F7FB");
        var toolbar = new Grid { Margin = new Thickness(0, 2, 0, 5) };
        // Eight columns: page menu, stretching search, add, work stage, filters, actions, cost
        // factors, full screen. Columns 0 and 3 are resized later by the SizeChanged handler.
        foreach (var width in new[] { new GridLength(160), new GridLength(1, GridUnitType.Star), new GridLength(107), new GridLength(135), new GridLength(94), new GridLength(94), new GridLength(126), new GridLength(34) })
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        var workspaceMenu = TenderWorkspaceUi.Button(UCaption("Tender worksheet", "مقايسة العطاء"), () => OpenComplexPageMenu(grid, discipline));
        // Stored so OpenComplexPageMenu can anchor its popup under this button.
        _complexWorkspaceMenus[grid] = workspaceMenu;
        toolbar.Children.Add(workspaceMenu);
        var search = mechanical ? MechanicalSearchBox : ElectricalSearchBox;
        (search.Parent as Panel)?.Children.Remove(search);
        search.Visibility = Visibility.Visible;
        search.Background = Brushes.White;
        search.BorderThickness = new Thickness(1);
        search.Style = TenderWorkspaceUi.Style("TenderTextBox");
        search.Padding = new Thickness(8, 3, 8, 3);
        search.MinHeight = 32;
        search.Margin = new Thickness(4, 0, 8, 0);
        search.VerticalContentAlignment = VerticalAlignment.Center;
        search.ToolTip = UCaption("Search BOQ · Ctrl+F", "بحث المقايسة · Ctrl+F");
        // searchField stacks the hint over the search box in one cell, so the hint works as a
        // placeholder.
        var searchField = new Grid();
        Grid.SetColumn(searchField, 1);
        Grid.SetColumn(search, 0);
        searchField.Children.Add(search);
        var hint = EngineeringWorkspaceUi.Text(UCaption("Search BOQ…", "بحث المقايسة…"), 11, false, "#7187A0");
        hint.Margin = new Thickness(14, 0, 14, 0);
        // Not hit-testable, so clicks on the placeholder reach the text box underneath.
        hint.IsHitTestVisible = false;
        // The hint is collapsed by default and shown only while the search box's Text equals the
        // empty string.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        var trigger = new DataTrigger { Binding = new Binding("Text") { Source = search }, Value = "" };
        trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
        style.Triggers.Add(trigger);
        hint.Style = style;
        searchField.Children.Add(hint);
        toolbar.Children.Add(searchField);
        var add = TenderWorkspaceUi.Button(UCaption("+ Add item", "+ بند"), () =>
        {
            // The handler is invoked as if from a button click, with a Button tagged with the
            // discipline name as the sender.
            var button = new Button { Tag = discipline.ToString() };
            AddBreakdownItem_Click(button, new RoutedEventArgs());
        }, primary: true);
        Grid.SetColumn(add, 2);
        toolbar.Children.Add(add);
        var workStageCombo = mechanical ? MechanicalWorkStageCombo : ElectricalWorkStageCombo;
        (workStageCombo.Parent as Panel)?.Children.Remove(workStageCombo);
        // NaN width means automatic, so the combo fills grid column 3 instead of keeping a fixed
        // width.
        workStageCombo.Width = double.NaN;
        workStageCombo.Margin = new Thickness(4, 0, 6, 0);
        workStageCombo.Height = 32;
        workStageCombo.MinHeight = 32;
        Grid.SetColumn(workStageCombo, 3);
        toolbar.Children.Add(workStageCombo);
        var filters = TenderWorkspaceUi.Button(UCaption("Filters", "تصفية"), () =>
        {
            var button = new Button { Tag = discipline.ToString() };
            OpenBreakdownFilters_Click(button, new RoutedEventArgs());
        }, EngineeringIconKind.Filter);
        Grid.SetColumn(filters, 4);
        toolbar.Children.Add(filters);
        var actions = TenderWorkspaceUi.Button(UCaption("Actions", "الأوامر"), () => OpenComplexActions(grid, discipline), EngineeringIconKind.More);
        Grid.SetColumn(actions, 5);
        toolbar.Children.Add(actions);
        var factors = TenderWorkspaceUi.Button(UCaption("Cost Factors", "عوامل التكلفة"), () => workstation.OpenFactors(), EngineeringIconKind.Settings);
        TenderWorkspaceUi.EmphasizeAction(factors, false);
        Grid.SetColumn(factors, 6);
        toolbar.Children.Add(factors);
        var fullScreenButton = mechanical ? MechanicalFullScreenButton : ElectricalFullScreenButton;
        (fullScreenButton.Parent as Panel)?.Children.Remove(fullScreenButton);
        fullScreenButton.Margin = new Thickness(0);
        fullScreenButton.VerticalAlignment = VerticalAlignment.Center;
        fullScreenButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        Grid.SetColumn(fullScreenButton, 7);
        Grid.SetRow(fullScreenButton, 0);
        toolbar.Children.Add(fullScreenButton);
        page.Children.Add(toolbar);
        // Recomputes every toolbar caption on a language change. The menu caption follows the
        // selected tab rather than resetting to the worksheet title.
        _complexToolbarLocalization.Add(() =>
        {
            factors.Content = UCaption("Cost Factors", "عوامل التكلفة");
            workspaceMenu.Content = tabs.SelectedIndex switch
            {
                1 => UCaption("Pricing review", "مراجعة التسعير"),
                2 => UCaption("Source BOQs", "المقايسات الأصلية"),
                3 => UCaption("Project factors", "عوامل المشروع"),
                _ => UCaption("Tender worksheet", "مقايسة العطاء")
            };
            add.Content = UCaption("+ Add item", "+ بند");
            filters.Content = UCaption("Filters", "تصفية");
            actions.Content = UCaption("Actions", "الأوامر");
            search.ToolTip = UCaption("Search BOQ · Ctrl+F", "بحث المقايسة · Ctrl+F");
            hint.Text = UCaption("Search BOQ…", "بحث المقايسة…");
        });
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes or the
            // DataGrid inside the tabs, so only changes raised by the tab control itself update
            // the caption.
            if (e.Source != tabs) return;
            // For example, index 2 gives "Source BOQs"; index 0 or any unlisted index falls back
            // to "Tender worksheet".
            workspaceMenu.Content = tabs.SelectedIndex switch
            {
                1 => UCaption("Pricing review", "مراجعة التسعير"),
                2 => UCaption("Source BOQs", "المقايسات الأصلية"),
                3 => UCaption("Project factors", "عوامل المشروع"),
                _ => UCaption("Tender worksheet", "مقايسة العطاء")
            };
        };
        toolbar.SizeChanged += (_, _) =>
        {
            // Below 1050 px the menu column narrows from 160 to 125 and the work stage column from
            // 135 to 110.
            toolbar.ColumnDefinitions[0].Width = new GridLength(toolbar.ActualWidth < 1050 ? 125 : 160);
            toolbar.ColumnDefinitions[3].Width = new GridLength(toolbar.ActualWidth < 1050 ? 110 : 135);
        };
        ConfigureEngineeringRibbon(page, mechanical, workstation, toolbar, workspaceMenu, searchField, add, workStageCombo, filters, actions, factors, fullScreenButton);
    }
    /// <summary>
    /// Builds a fresh menu on each call. It throws if the grid was never configured, because both
    /// dictionary lookups require the key.
    /// </summary>
    private void OpenComplexPageMenu(DataGrid grid, MepDiscipline discipline)
    {
        var tabs = discipline == MepDiscipline.Mechanical ? MechanicalWorkspaceTabs : ElectricalWorkspaceTabs;
        var menu = new ActionContextMenu
        {
            PlacementTarget = _complexWorkspaceMenus[grid],
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            FlowDirection = _localization.FlowDirection
        };
        // Index 3 never selects a tab; its click opens the cost factors through the workspace
        // control instead.
        var pages = new[]
        {
            (english: "Tender worksheet", arabic: "مقايسة العطاء", index: 0),
            (english: "Pricing review", arabic: "مراجعة التسعير", index: 1),
            (english: "Imported source BOQs", arabic: "المقايسات الأصلية المستوردة", index: 2),
            (english: "Project / selection factors", arabic: "عوامل المشروع / المحدد", index: 3)
        };
        foreach (var page in pages)
        {
            // Copied into a local so each click closure keeps its own page index.
            var index = page.index;
            // The check mark shows the tab selected when the menu opens.
            var item = new MenuItem { Header = UCaption(page.english, page.arabic), IsChecked = tabs.SelectedIndex == index };
            item.Click += (_, _) =>
            {
                if (index == 3) _complexWorkspaces[grid].OpenFactors();
                else tabs.SelectedIndex = index;
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
    /// <summary>
    /// Header text comes from a string, a TextBlock or string content, and otherwise falls back to
    /// SortMemberPath. The pseudo-paths "$selection" and "$actions" get fixed captions. For
    /// example, "Unit\nRate" becomes "Unit Rate", while a blank header with a blank path becomes
    /// "Column".
    /// </summary>
    private string WorksheetColumnCaption(DataGridColumn column)
    {
        if (column.SortMemberPath == "$selection") return UCaption("Select rows", "تحديد البنود");
        if (column.SortMemberPath == "$actions") return UCaption("Item actions", "إجراءات البند");
        var caption = column.Header switch
        {
            string text => text,
            TextBlock text => text.Text,
            ContentControl { Content: string text } => text,
            _ => column.SortMemberPath
        };
        return string.IsNullOrWhiteSpace(caption) ? UCaption("Column", "عمود") : caption.Replace('\n', ' ').Replace('\r', ' ').Trim();
    }
    /// <summary>
    /// Menus are cached by grid and language because captions are fixed when a menu is built. After
    /// a language switch a new menu is created, and the old one stays cached for switching back.
    /// </summary>
    private ContextMenu OpenComplexActions(DataGrid grid, MepDiscipline discipline)
    {
        var key = (grid, IsArabic);
        if (_complexActionMenus.TryGetValue(key, out var existing))
        {
            // A cached menu only needs its column captions and checks refreshed before reopening.
            RefreshColumnChoices(existing);
            existing.IsOpen = true;
            return existing;
        }
        var menu = new ActionContextMenu { FlowDirection = _localization.FlowDirection };
        void Add(string english, string arabic, Action action) =>
            menu.Items.Add(TenderWorkspaceUi.Item(UCaption(english, arabic), action));
        // The worksheet's own analysis of the current item (components, loadings, scope add-ons).
        Add("Item cost analysis", "تحليل تكلفة البند", () => _complexWorkspaces[grid].OpenAnalysis());
        // Picks the mechanical or electrical supply-rate command by discipline and executes it
        // with a null parameter.
        Add("Apply verified rates", "تطبيق الأسعار المعتمدة", () => (discipline == MepDiscipline.Mechanical ? _viewModel.SupplyRateMechanicalCommand : _viewModel.SupplyRateElectricalCommand).Execute(null));
        Add("Save project", "حفظ المشروع", () => MenuSaveProject_Click(new MenuItem(), new RoutedEventArgs()));
        Add("Undo", "تراجع", () => MenuUndo_Click(new MenuItem(), new RoutedEventArgs()));
        Add("Redo", "إعادة", () => MenuRedo_Click(new MenuItem(), new RoutedEventArgs()));
        Add("Send to Quotation Center", "إرسال لمركز عروض الأسعار", () =>
        {
            var button = new Button { Tag = discipline.ToString() };
            SendBreakdownToQuotation_Click(button, new RoutedEventArgs());
        });
        Add("Export", "تصدير", () =>
        {
            var button = new Button { Tag = discipline.ToString() };
            ExportDisciplineBreakdown_Click(button, new RoutedEventArgs());
        });
        Add("Sources / original description", "المصادر / التوصيف الأصلي", () =>
        {
            // Works on the row of the current cell and does nothing when that row is not a
            // BoqItem.
            if (grid.CurrentCell.Item is not BoqItem item) return;
            OpenSourceDrawer(item);
            // Unlike the SourcesRequested path, this entry always shows the pricing insight panel.
            EngineeringPricingInsight.Visibility = Visibility.Visible;
            ModernizeTenderSecondarySurfaces();
        });
        Add("Scope Add-ons", "إضافات النطاق", () => { if (grid.CurrentCell.Item is BoqItem item) OpenScopeDrawer(item, null); });
        Add("Clear filters", "إلغاء التصفية", () =>
        {
            // Clears the breakdown filters and resets the pricing filter to "All".
            _viewModel.ClearBreakdownFilters(discipline);
            _viewModel.SetTenderPricingFilter(discipline, "All");
        });
        var columns = new MenuItem { Header = UCaption("BOQ columns", "أعمدة المقايسة") };
        foreach (var column in _complexWorkspaces[grid].WorksheetColumns)
        {
            // The Tag holds the column itself, which RefreshColumnChoices uses to find these items
            // again.
            var item = new MenuItem { Header = WorksheetColumnCaption(column), Tag = column, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible };
            // A checkable MenuItem flips IsChecked before Click fires, so the handler reads the
            // new state.
            item.Click += (_, _) => column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            columns.Items.Add(item);
        }
        menu.Items.Add(columns);
        _complexActionMenus[key] = menu;
        menu.IsOpen = true;
        return menu;
    }
    /// <summary>
    /// Walks only one level of submenus and updates only items tagged with a DataGridColumn,
    /// recomputing the header and the check from the column's current state.
    /// </summary>
    private void RefreshColumnChoices(ContextMenu menu)
    {
        foreach (var parent in menu.Items.OfType<MenuItem>())
            foreach (var item in parent.Items.OfType<MenuItem>())
                if (item.Tag is DataGridColumn column)
                {
                    item.Header = WorksheetColumnCaption(column);
                    item.IsChecked = column.Visibility == Visibility.Visible;
                }
    }
}
