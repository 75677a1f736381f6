/*
 * Replaces each discipline's plain toolbar with a ribbon of captioned command groups and sets up
 * the engineering workspace's factor bars, scope add-on drawer and tab headers.
 * ConfigureEngineeringRibbon pulls controls out of their old parents and regroups them, adds a
 * zoom stepper and a "More" popup, and registers a callback that relabels the ribbon when the
 * language changes. InitializeEngineeringWorkspace builds the shared pieces and subscribes to
 * view-model events. It then raises _engineeringWorkspaceReady. From then on,
 * RefreshEngineeringWorkspaceHeaders can rebuild the tab headers and their count badges after
 * scope or workspace changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>
/// Builds the engineering workspace ribbon, with one anchored Popup for secondary toolbar
/// commands and one reusable surface for the scope add-on drawer.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Builds one discipline's ribbon in row 0 of page; mechanical selects the search box, the
    /// full-screen caption and the automation id. Every control passed in, or fetched from the
    /// worksheet by name, is detached from its current parent and placed into a ribbon group or the
    /// More popup.
    /// </summary>
    private void ConfigureEngineeringRibbon(Grid page, bool mechanical, ComplexBreakdownWorkspaceControl workstation,
        Grid oldToolbar, System.Windows.Controls.Button source, Grid search, System.Windows.Controls.Button add,
        ComboBox stages, System.Windows.Controls.Button filters, System.Windows.Controls.Button actions,
        System.Windows.Controls.Button factors, System.Windows.Controls.Button full)
    {
        // Clearing the old toolbar first detaches its children, because a WPF element can have
        // only one parent and these controls are added to ribbon groups below.
        oldToolbar.Children.Clear();
        page.Children.Remove(oldToolbar);
        // The names read from this collection below are Selected, Rfq, Combine, Delete, Undo, Fit,
        // Move, Export, Hidden, Profile, Collapse and Expand.
        var controls = workstation.TakeRibbonControls();
        var captions = new List<(TextBlock Text, string English, string Arabic)>();
        // A WrapPanel lets whole groups move to a further line when the window is too narrow for
        // one row.
        var groups = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(3), UseLayoutRounding = true };
        var ribbon = new Border
        {
            Child = groups, Background = EngineeringWorkspaceUi.Brush("#FDFDFB"), BorderBrush = EngineeringWorkspaceUi.Brush("#D8DFE5"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(3), UseLayoutRounding = true
        };
        // The shadow is a separate backing shape drawn first in the same Grid cell, so the blur
        // and 12% opacity apply only to it and not to the ribbon's content. It ignores hit
        // testing, so clicks pass through to the ribbon.
        var shadow = new Border
        {
            Background = EngineeringWorkspaceUi.Brush("#334150"), CornerRadius = new CornerRadius(10), IsHitTestVisible = false,
            Opacity = .12, CacheMode = new System.Windows.Media.BitmapCache(),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(39,51,64), BlurRadius = 12, ShadowDepth = 3, Direction = 270 }
        };
        var frame = new Grid { Margin = new Thickness(0,2,0,8) };
        frame.Children.Add(shadow); frame.Children.Add(ribbon);
        AutomationProperties.SetAutomationId(ribbon, mechanical ? "Mechanical.Ribbon" : "Electrical.Ribbon");
        // frame is added with no row set, so it lands in row 0. Making that row Auto lets it grow
        // when the groups wrap onto a second line.
        page.RowDefinitions[0].Height = GridLength.Auto;
        page.Children.Add(frame);

        ConfigureRibbonButton(source, "Source", EngineeringIconKind.Specification, 76);
        search.Width = 156; search.Margin=new Thickness(3,0,4,0); search.VerticalAlignment = VerticalAlignment.Center;
        // The discipline's search box sits inside the search grid and is restyled to the 34-pixel
        // ribbon height.
        var searchBox = mechanical ? MechanicalSearchBox : ElectricalSearchBox;
        searchBox.Margin = new Thickness(0); searchBox.FontSize = 11; searchBox.MinHeight = 34; searchBox.Padding=new Thickness(8,4,8,4);
        AddRibbonGroup("Source", "Source & Search", "المصدر والبحث", source, search);
        ConfigureRibbonButton(add, "Add", EngineeringIconKind.Add, 59, "#00864E");
        stages.Width = 108; stages.Margin = new Thickness(2,0,2,0); stages.Height=34; stages.MinHeight=34; stages.FontSize=11;
        var stagePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin=new Thickness(0,5,0,0)};
        var stageIcon = EngineeringWorkspaceUi.Icon(EngineeringIconKind.RibbonLayers, 22); stageIcon.Foreground = EngineeringWorkspaceUi.Brush("#344454"); stageIcon.AccentOpacity=0; stageIcon.HorizontalAlignment=System.Windows.HorizontalAlignment.Center; stageIcon.Margin=new Thickness(0,0,0,4);
        stagePanel.Children.Add(stageIcon); stagePanel.Children.Add(stages);
        AddRibbonGroup("Items", "Items", "البنود", add, stagePanel);
        // The worksheet's "Selected" control must be a TextBlock for this cast to succeed. It
        // becomes the selection count shown under the selection commands.
        var selectedCount = (TextBlock)controls["Selected"]; selectedCount.FontSize = 11; selectedCount.Foreground = EngineeringWorkspaceUi.Brush("#647586"); selectedCount.Margin=new Thickness(3,3,3,1); selectedCount.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var selectedActions = new StackPanel();
        var selectedCommands = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        selectedCommands.Children.Add(RibbonControl("Rfq", EngineeringIconKind.RibbonSend, 49));
        selectedCommands.Children.Add(RibbonControl("Combine", EngineeringIconKind.RibbonLink, 58));
        selectedCommands.Children.Add(RibbonControl("Delete", EngineeringIconKind.Delete, 69, "#AF3D4B"));
        selectedCommands.Children.Add(RibbonControl("Undo", EngineeringIconKind.Undo, 48));
        selectedActions.Children.Add(selectedCommands);
        selectedActions.Children.Add(selectedCount);
        AddRibbonGroup("Selection", "Selection Actions", "إجراءات التحديد", selectedActions);

        var fullText = mechanical ? MechanicalFullScreenButtonText : ElectricalFullScreenButtonText;
        // The caption element is taken out of its panel before it becomes the button's content,
        // since it can have only one parent.
        if (fullText.Parent is Panel p)
        {
            p.Children.Remove(fullText);
        }

        fullText.TextWrapping = TextWrapping.Wrap; fullText.TextAlignment = TextAlignment.Center;
        full.Content = fullText;
        ConfigureRibbonButton(full, "FullScreen", EngineeringIconKind.FullScreen, 72);
        var view = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        System.Windows.Controls.Button zoomOut = new() { Content = "−", Style = TenderWorkspaceUi.Style("TenderButton") };
        System.Windows.Controls.Button zoomIn = new() { Content = "+", Style = TenderWorkspaceUi.Style("TenderButton") };
        // The zoom choices are fixed percentages. SelectedItem is set before the SelectionChanged
        // handler is attached, so the initial 100 is not pushed to the worksheet.
        ComboBox zoomValue = new() { ItemsSource = new[] { 75, 90, 100, 110, 125, 150 }, SelectedItem = 100, Style = TenderWorkspaceUi.Style("TenderComboBox"), Width=72, Height=30, MinHeight=30, FontSize=11, ToolTip=UCaption("Worksheet zoom (%)", "تكبير ورقة العمل (%)") };
        // value holds the last percent applied to the worksheet and is shared by the Zoom and
        // SelectZoomValue closures. It starts at 100 to match the initial selection.
        var value = 100; zoomOut.Click += (_, _) => Zoom(-.1); zoomIn.Click += (_, _) => Zoom(.1); zoomValue.SelectionChanged += (_, _) => SelectZoomValue();
        foreach (var b in new[]{zoomOut,zoomIn}) { b.Width=26; b.MinWidth=0; b.Padding=new Thickness(0); b.Height=30; b.MinHeight=30; b.Margin=new Thickness(0); }
        zoomOut.SetBinding(AutomationProperties.NameProperty, LocalizationService.UiBinding("Zoom out")); zoomIn.SetBinding(AutomationProperties.NameProperty, LocalizationService.UiBinding("Zoom in"));
        zoomValue.SetBinding(AutomationProperties.NameProperty, LocalizationService.UiBinding("Worksheet zoom percent")); zoomValue.SetBinding(FrameworkElement.ToolTipProperty, LocalizationService.UiBinding("Worksheet zoom (%)"));
        view.Children.Add(zoomOut); view.Children.Add(zoomValue); view.Children.Add(zoomIn);
        AddRibbonGroup("View", "View & Display", "العرض", RibbonControl("Fit", EngineeringIconKind.FitColumns, 78), view, full);
        ConfigureRibbonButton(filters, "Filters", EngineeringIconKind.Filter, 54);
        ConfigureRibbonButton(factors, "Factors", EngineeringIconKind.CostDatabase, 66);
        AddRibbonGroup("Project", "Project Tools", "أدوات المشروع", filters, factors);
        AddRibbonGroup("Transfer", "Transfer & Export", "النقل والتصدير",
            RibbonControl("Move", EngineeringIconKind.RibbonTransfer, 98), RibbonControl("Export", EngineeringIconKind.RibbonExcel, 79, "#287557"));
        // The More button opens a popup that holds the less common worksheet commands plus the
        // actions button.
        System.Windows.Controls.Button more = new() { Content = UCaption("More", "المزيد") };
        ConfigureRibbonButton(more, "More", EngineeringIconKind.More, 55);
        var utilities = new StackPanel { Margin = new Thickness(8), MinWidth = 220 };
        var utilityTitle = EngineeringWorkspaceUi.Text(UCaption("Cost breakdown per BOQ unit", "تحليل التكلفة لكل وحدة مقايسة"), 11, true, "#082B58");
        utilityTitle.Margin = new Thickness(6,4,6,8);
        utilities.Children.Add(utilityTitle);
        foreach (FrameworkElement command in new FrameworkElement[]
        {
            controls["Hidden"], controls["Profile"], controls["Collapse"], controls["Expand"], actions
        })
        {
            // Only buttons are restyled into full-width, left-aligned menu rows. A Width of NaN
            // means automatic width, so Stretch can fill the popup. Other elements are added
            // unchanged.
            if (command is System.Windows.Controls.Button ribbonCommand)
            {
                ActionMenus.Apply(ribbonCommand);
                ribbonCommand.Width = double.NaN;
                ribbonCommand.Height = 38;
                ribbonCommand.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                ribbonCommand.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                ribbonCommand.Margin = new Thickness(0,2,0,2);
            }

            utilities.Children.Add(command);
        }

        // StaysOpen = false closes the popup on an outside click. AllowsTransparency lets the
        // rounded corners and the margin around the border show the drop shadow instead of an
        // opaque rectangle.
        var popup = new Popup { PlacementTarget = more, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = new Border
        {
            Child = utilities, Background = System.Windows.Media.Brushes.White, BorderBrush = EngineeringWorkspaceUi.Brush("#CBD8E5"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Margin = new Thickness(12,9,12,16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(48,57,67), BlurRadius = 20, ShadowDepth = 5, Opacity = .18 }
        } };
        // Tab and Shift+Tab wrap around inside the popup instead of leaving it.
        KeyboardNavigation.SetTabNavigation(utilities, KeyboardNavigationMode.Cycle);
        // Focus is deferred through the dispatcher so it runs after the Opened handler returns. It
        // lands on the first enabled, visible button. If there is none, focus stays where it was.
        popup.Opened += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (utilities.Children.OfType<System.Windows.Controls.Button>().FirstOrDefault(
                    button => button.IsEnabled && button.Visibility == Visibility.Visible) is { } command)
            {
                command.Focus();
            }
        }));
        // Escape closes the popup and returns focus to More, so keyboard users are not left on a
        // hidden element.
        utilities.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { popup.IsOpen = false; more.Focus(); e.Handled = true; } };
        more.PreviewKeyDown += (_, e) =>
        {
            // While the popup is closed, Down, Enter and Space are turned into a Click, which the
            // handler below uses to open it. While it is open, these keys are not intercepted
            // here.
            if ((e.Key == Key.Down || e.Key == Key.Enter || e.Key == Key.Space) && !popup.IsOpen)
            {
                e.Handled = true;
                more.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        };
        more.Click += (_, e) => { popup.IsOpen = !popup.IsOpen; e.Handled = true; };

        // The handler is attached to the container, so a Click bubbling up from any command inside
        // the popup closes it.
        utilities.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => popup.IsOpen = false));
        // The chained assignment sets both discipline filter popups, both actions-open flags and
        // this popup to false when the ribbon leaves the visual tree.
        ribbon.Unloaded += (_, _) => MechanicalFilterPopup.IsOpen = ElectricalFilterPopup.IsOpen =_mechanicalActionsOpen=_electricalActionsOpen=popup.IsOpen = false;
        AddRibbonGroup("More", "Utilities", "أدوات", more);
        // The callback is kept in a shared list, and then every registered callback runs. This
        // sets this ribbon's captions and those of any ribbon configured earlier for the current
        // language.
        _complexToolbarLocalization.Add(ApplyComplexToolbarLocalization);
        foreach (var action in _complexToolbarLocalization) action();

        // One ribbon group: its commands in a row over a caption, closed by a thin divider. The
        // caption is remembered so a language change can relabel it.
        void AddRibbonGroup(string id, string english, string arabic, params FrameworkElement[] commands)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            foreach (var command in commands)
            {
                // Only Panel and Decorator parents are detached here. A command with no parent is
                // added directly.
                if (command.Parent is Panel owner) owner.Children.Remove(command);
                else if (command.Parent is Decorator decorator) decorator.Child = null;
                row.Children.Add(command);
            }
            var caption = EngineeringWorkspaceUi.Text(UCaption(english, arabic), 10, false, "#647586");
            caption.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; caption.Margin = new Thickness(0, 3, 0, 0);
            // Each caption is kept together with both of its texts, so
            // ApplyComplexToolbarLocalization can relabel it later.
            captions.Add((caption, english, arabic));
            var group = new StackPanel { Margin = new Thickness(4, 0, 4, 0) };
            group.Children.Add(row); group.Children.Add(caption);
            AutomationProperties.SetAutomationId(group, $"Ribbon.Group.{id}");
            // The one-pixel right border draws the divider between neighbouring groups.
            groups.Children.Add(new Border { Child = group, BorderBrush = EngineeringWorkspaceUi.Brush("#E3E8EE"), BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(2, 0, 2, 0) });
        }

        // A command the worksheet handed over, dressed as a ribbon button.
        FrameworkElement RibbonControl(string name, EngineeringIconKind icon, double width, string? color = null)
        {
            var control = controls[name];
            // Controls that are not buttons, such as the selection count, are returned without
            // styling.
            if (control is System.Windows.Controls.Button button) ConfigureRibbonButton(button, name, icon, width, color);
            return control;
        }

        // The zoom buttons step to the next fixed zoom value; choosing one applies it to the worksheet.
        void Zoom(double step)
        {
            var steps = (int[])zoomValue.ItemsSource;
            // Only the sign of step matters. For example, from 100 a positive step selects the
            // first value above it, 110. At 150 nothing is higher, so the fallback steps[^1] keeps
            // 150. Stepping down from 75 falls back to steps[0], which is 75.
            zoomValue.SelectedItem = step > 0 ? steps.FirstOrDefault(percent => percent > value, steps[^1]) : steps.LastOrDefault(percent => percent < value, steps[0]);
        }

        void SelectZoomValue()
        {
            // A null selection or a repeat of the current percent is ignored, so the worksheet is
            // not re-zoomed for nothing.
            if (zoomValue.SelectedItem is not int percent || percent == value) return;
            value = percent;
            // The worksheet takes a factor, so 125 becomes 1.25.
            workstation.SetWorksheetDisplayZoom(percent / 100.0);
        }

        void ApplyComplexToolbarLocalization()
        {
            // UCaption picks the text for the active language, so this runs again after each
            // language switch.
            foreach (var (text, english, arabic) in captions) text.Text = UCaption(english, arabic);
            more.Content = UCaption("More", "المزيد");
            utilityTitle.Text = UCaption("Cost breakdown per BOQ unit", "تحليل التكلفة لكل وحدة مقايسة");
        }
    }

    /// <summary>
    /// Creates the shared engineering pieces once, wires the view-model events, and only then
    /// enables header refreshes.
    /// </summary>
    private void InitializeEngineeringWorkspace()
    {
        MechanicalFactorBar = new(_viewModel, MepDiscipline.Mechanical, IsArabic);
        ElectricalFactorBar = new(_viewModel, MepDiscipline.Electrical, IsArabic);
        MechanicalFactorsHost.Content = MechanicalFactorBar;
        ElectricalFactorsHost.Content = ElectricalFactorBar;
        // When an item is chosen in the scope drawer, the scope drawer closes before the source
        // drawer opens for that item.
        _scopeDrawer = new ScopeAddOnDrawer(_viewModel, CloseScopeDrawer, item => { CloseScopeDrawer(); OpenSourceDrawer(item); });
        // The drawer surface starts collapsed. It is placed in column 1 of ApplicationLayout with
        // z-index 35, so it draws over lower-indexed children there.
        _scopeDrawerSurface = new Border
        {
            Child = _scopeDrawer, Background = System.Windows.Media.Brushes.White, BorderBrush = EngineeringWorkspaceUi.Brush("#D7E4F1"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(17), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 91, 8, 8), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(23,59,100), BlurRadius = 20, ShadowDepth = -3, Opacity = .12 }
        };
        Grid.SetColumn(_scopeDrawerSurface, 1);
        Panel.SetZIndex(_scopeDrawerSurface, 35);
        ApplicationLayout.Children.Add(_scopeDrawerSurface);
        ConfigureEngineeringBands(MechanicalBreakdownGrid, MechanicalGroupedHeader);
        ConfigureEngineeringBands(ElectricalBreakdownGrid, ElectricalGroupedHeader);
        ConfigureEngineeringMoreMenu(MechanicalMoreButton, MepDiscipline.Mechanical);
        ConfigureEngineeringMoreMenu(ElectricalMoreButton, MepDiscipline.Electrical);
        // An event raised before the ready flag is set reaches RefreshEngineeringWorkspaceHeaders
        // and returns early.
        _viewModel.ScopeStateChanged += (_, _) => RefreshEngineeringWorkspaceHeaders();
        _viewModel.WorkspaceChanged += (_, _) =>
        {
            // A workspace switch closes both drawers and drops the drawer item, the context data
            // and the source grids' item sources, so nothing from the previous workspace stays on
            // screen.
            CloseScopeDrawer(); CloseDrawer(); _drawerItem = null; ContextDrawer.DataContext = null; EngineeringPricingInsight.ReleaseItem(); if (_sourceOccurrencesGrid is not null) _sourceOccurrencesGrid.ItemsSource = null; if (_sourceLocationGrid is not null) _sourceLocationGrid.ItemsSource = null;
            RefreshEngineeringWorkspaceHeaders();
        };
        ConfigureEngineeringContextSelectors();
        SetEngineeringGrouping(MepDiscipline.Mechanical, false); SetEngineeringGrouping(MepDiscipline.Electrical, false);
        // The flag is set only after the factor bars, drawer and groupings exist, which is what
        // the following refresh relies on.
        _engineeringWorkspaceReady = true;
        RefreshEngineeringWorkspaceHeaders();
        SizeChanged += (_, _) => ResizeScopeDrawer();
    }

    private bool IsArabic => _localization.Language == AppLanguage.Arabic;

    private void RefreshEngineeringWorkspaceHeaders()
    {
        // This returns early until InitializeEngineeringWorkspace has finished, since the factor
        // bars it uses are created there.
        if (!_engineeringWorkspaceReady)
        {
            return;
        }

        // Both factor bars are told the current language on every refresh, not only when it
        // changes.
        MechanicalFactorBar.SetLanguage(IsArabic); ElectricalFactorBar.SetLanguage(IsArabic);
        foreach (var workspace in new[] { (Tabs: MechanicalWorkspaceTabs, Discipline: MepDiscipline.Mechanical), (Tabs: ElectricalWorkspaceTabs, Discipline: MepDiscipline.Electrical) })
        {
            var tabs = workspace.Tabs;
            var items = workspace.Discipline == MepDiscipline.Mechanical ? _viewModel.MechanicalItems : _viewModel.ElectricalItems;
            // Source files are counted once per name regardless of letter case. For example,
            // "A.xlsx" and "a.XLSX" occurring under several items count as 1.
            var addOnCount = items.Sum(item => item.ScopeAddOnCount); var sourceFileCount = items.SelectMany(item => item.SourceOccurrences).Select(source => source.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var titles = new[] { EngineeringWorkspaceUi.L(IsArabic, "Breakdown", "تحليل الأسعار"), EngineeringWorkspaceUi.L(IsArabic, "Scope Add-ons", "إضافات النطاق"), EngineeringWorkspaceUi.L(IsArabic, "Imported BOQs", "المقايسات المستوردة"), EngineeringWorkspaceUi.L(IsArabic, "Cost Factors", "عوامل التكلفة") };
            var icons = new[] { EngineeringIconKind.Breakdown, EngineeringIconKind.ExportPackage, EngineeringIconKind.ImportBoq, EngineeringIconKind.Pricing };
            // The tab at each index takes the title and icon at the same index of the four-entry
            // arrays.
            for (var index = 0; index < tabs.Items.Count; index++)
            {
                var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var icon = EngineeringWorkspaceUi.Icon(icons[index], 18); icon.Margin = new Thickness(0,0,9,0); content.Children.Add(icon);
                content.Children.Add(EngineeringWorkspaceUi.Text(titles[index], 13, true, "#082B58"));
                // Only tab 1 (scope add-ons) and tab 2 (imported BOQs) get a count. A count of
                // zero shows no badge.
                var count = index == 1 ? addOnCount : index == 2 ? sourceFileCount : 0;
                if (count > 0)
                {
                    var badge = EngineeringWorkspaceUi.Card(EngineeringWorkspaceUi.Text(count.ToString("N0"), 11, true, "#086CFF"), "#E4F0FF", 3);
                    badge.Margin = new Thickness(12,0,0,0); badge.MinWidth = 25; content.Children.Add(badge);
                }
                ((TabItem)tabs.Items[index]).Header = content;
            }
        }
        RefreshContextCaptions();
        RefreshEngineeringColumnCaptions();
        foreach (var refresh in _refreshHeaderBands.Values) refresh();
        // The scope drawer is relabelled only while it is visible.
        if (_scopeDrawerSurface.Visibility == Visibility.Visible)
        {
            _scopeDrawer.SetLanguage(IsArabic);
        }

        // The tender workspace is refreshed at the end of every header refresh.
        RefreshTenderWorkspace();
    }
}
