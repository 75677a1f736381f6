/*
 * Builds the main window's whole visual tree in code and keeps each element that the rest of the
 * class reaches in an internal field. InitializeComponent creates a three-column grid with the
 * sidebar rail on the left and the header, page and footer shell in the middle. Above these, by
 * child order, it stacks a click-catching scrim, a sliding navigation panel, a hover zone and a
 * collapsed context drawer. Each region comes from a Build method that fills its own fields and
 * returns its root, while small static helpers (ClickButton, ClickMenuItem, Stack, Place,
 * AddInColumns) wire handlers and grid cells. The Mechanical and Electrical pages are built by two
 * mirrored methods that share every handler and differ only in fields, bound properties and the
 * discipline Tag they pass. Because some steps read commands from _viewModel, that field must
 * already hold the view model before InitializeComponent runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.MepTools;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Root content of the window. It declares columns but no rows, so every child placed in row 0
    /// shares the single implicit row. Elements added later to the same column draw over those
    /// added earlier, and InitializeComponent relies on this for its layering.
    /// </summary>
    internal Grid ApplicationLayout;
    internal ColumnDefinition LeftSidebarColumn;
    /// <summary>
    /// Star column between the two Auto columns, so it takes all the width the rail and the right
    /// column leave. Both the workspace shell and the context drawer are placed in it.
    /// </summary>
    internal ColumnDefinition ProtectedWorkspaceColumn;
    internal ColumnDefinition RightSidebarColumn;
    /// <summary>
    /// Shares cell (0, 1) with WorkspaceShell and is added before it, so the shell is drawn above
    /// this border.
    /// </summary>
    internal Border SmartTemplateTestBuildBanner;
    internal Grid WorkspaceShell;
    /// <summary>
    /// The header and footer rows are kept in fields, unlike the star row between them, so their
    /// heights can be read or changed after building.
    /// </summary>
    internal RowDefinition ShellHeaderRow;
    internal RowDefinition ShellFooterRow;
    internal Border ShellHeader;
    internal Grid HeaderLayout;
    internal Grid HeaderPageContext;
    /// <summary>
    /// Single-cell grid in which the text glyph, the engineering icon and the tool icon overlap, in
    /// that drawing order.
    /// </summary>
    internal Grid HeaderPageMark;
    internal TextBlock EstimationHeaderGlyph;
    internal EngineeringIcon HeaderPageIcon;
    internal ToolIcon MepToolsHeaderGlyph;
    internal StackPanel HeaderPageCopy;
    internal TextBlock HeaderPageTitle;
    internal TextBlock HeaderPageSubtitle;
    internal StackPanel HeaderProjectPanel;
    /// <summary>
    /// Project actions menu, attached as the ContextMenu of HeaderProjectPanel, so it opens on a
    /// right-click over the project area. Each item's click is wired by ClickMenuItem.
    /// </summary>
    internal ContextMenu HomeProjectMenu;
    internal MenuItem ConnectProjectsMenuItem;
    internal MenuItem OpenProjectsMenuItem;
    internal MenuItem ManageProjectsMenuItem;
    internal MenuItem RescanProjectsMenuItem;
    internal MenuItem OpenIndividualProjectMenuItem;
    internal MenuItem ProjectDiscoverySettingsMenuItem;
    internal MenuItem EmailAccountsMenuItem;
    internal TextBlock HeaderProjectLabel;
    internal TextBlock HeaderProjectStatus;
    internal Button HeaderProjectNameDisplay;
    internal TextBlock HeaderProjectName;
    internal Grid HeaderProjectEditRow;
    internal TextBox HeaderProjectEditor;
    internal Button HeaderProjectSaveButton;
    internal Button HeaderProjectCancelButton;
    internal TextBlock HeaderProjectEditError;
    internal ComboBox ProjectCurrencyCombo;
    internal LanguageSegmentedControl ShellLanguageSelector;
    internal StackPanel HeaderHistoryButtons;
    internal Button NavigateBackButton;
    internal Button NavigateForwardButton;
    internal Button NotificationBell;
    internal Border NotificationBadge;
    internal TextBlock NotificationCount;
    internal Button AccountMenuButton;
    internal ContextMenu AccountMenu;
    internal MenuItem SignedInAsMenuItem;
    internal TextBlock AccountProfileInitials;
    internal TextBlock AccountProfileName;
    internal TextBlock AccountProfileCompany;
    internal StackPanel AccountSignedInStatus;
    internal TextBlock AccountSignedInText;
    internal MenuItem MyProfileMenuItem;
    internal MenuItem ApplicationSettingsMenuItem;
    internal MenuItem ProcessingBalanceMenuItem;
    internal MenuItem ManageSubscriptionMenuItem;
    internal MenuItem AccountDeviceSection;
    internal MenuItem DeactivateDeviceMenuItem;
    internal MenuItem AccountSessionSection;
    internal MenuItem SignOutMenuItem;
    internal MenuItem CheckUpdatesMenuItem;
    internal TextBlock AccountInitialsText;
    internal TextBlock AccountButtonText;
    internal StackPanel HeaderWindowButtons;
    /// <summary>
    /// Page host in the shell's star row. It holds nine tabs in a fixed order: home, import,
    /// mechanical, electrical, quantity survey, cost database, pricing, variation orders and
    /// export, so tab indices follow that order. The cost database tab has no button in either
    /// navigation set.
    /// </summary>
    internal TabControl WorkspaceTabs;
    internal TabItem HomeTab;
    internal Grid HomeHero;
    internal Border HomeHeroEngineeringContinuity;
    internal Border HomeHeroCopyCard;
    internal StackPanel HomeHeroCopy;
    internal StackPanel HomeHeroEyebrowBadge;
    internal TextBlock HomeHeroEyebrow;
    internal TextBlock HomeHeroTitle;
    /// <summary>
    /// The hero title is one wrapping TextBlock made of these four runs in this order, so each part
    /// can be set or styled on its own while the whole wraps as one paragraph.
    /// </summary>
    internal Run HomeHeroTitlePrefix;
    internal Run HomeHeroTitleArabicLead;
    internal Run HomeHeroTitleBrand;
    internal Run HomeHeroTitleSuffix;
    internal TextBlock HomeHeroDescription;
    internal WrapPanel HomeHeroActions;
    internal Button HomeStartEstimateButton;
    internal TextBlock HomeHeroStartArrow;
    internal TextBlock HomeHeroImportButtonText;
    internal Button HomeHeroDropTarget;
    internal TextBlock HomeHeroDropTitle;
    internal TextBlock HomeHeroDropDescription;
    internal TextBlock HomeHeroDropHelper;
    internal TextBlock HomeHeroSupportedFiles;
    internal Border HomeHeroMediaHost;
    internal Grid HomeHeroMediaSurface;
    internal Border HomeHeroMediaFrame;
    internal Border HomeHeroHorizontalAlphaFeather;
    internal Border HomeHeroVerticalAlphaFeather;
    internal MediaElement HomeHeroMedia;
    internal Border HomeHeroLeftPipeExtension;
    internal Border HomeHeroLeftPipeVerticalFeather;
    internal Rectangle HomeHeroLeftPipeMedia;
    internal Border HomeWorkflowPanel;
    internal TextBlock HomeRecentProjectName;
    internal Button HomeWebsiteLink;
    internal Button HomeSupportLink;
    internal TabItem ImportTab;
    internal ImportBoqsControl ImportBoqsView;
    internal Grid ImportWorkspace;
    internal TextBlock ImportPackageTitle;
    internal TextBlock ImportPackageDescription;
    internal TextBlock ActiveAutomationSetupTitle;
    internal TextBlock AutomationPricingLabel;
    internal TextBlock AutomationScopeLabel;
    internal TextBlock AutomationStagesLabel;
    internal TextBlock AutomationSystemsLabel;
    internal TextBlock EditAutomationSetupText;
    internal Button ChooseProjectFolderButton;
    internal TextBlock ChooseProjectFolderButtonText;
    internal TextBlock ImportProjectFolderText;
    internal DataGrid ImportTraceGrid;
    internal TextBlock ShowReviewQueueText;
    internal TabItem MechanicalTab;
    internal Grid MechanicalBreakdownPage;
    internal RowDefinition MechanicalTitleRow;
    internal RowDefinition MechanicalContextRow;
    internal RowDefinition MechanicalFactorsRow;
    internal RowDefinition MechanicalToolbarRow;
    internal Border MechanicalLocationContext;
    internal Border MechanicalBuildingContext;
    internal Border MechanicalDisciplineContext;
    internal ItemsControl MechanicalFilterOptionsControl;
    internal TabControl MechanicalWorkspaceTabs;
    internal Border MechanicalCommandSurface;
    internal Grid MechanicalDefaultToolbar;
    internal TextBlock MechanicalAddItemText;
    internal TextBox MechanicalSearchBox;
    internal Border MechanicalSearchShortcut;
    internal ComboBox MechanicalWorkStageCombo;
    internal Button MechanicalViewToolbarButton;
    internal Button MechanicalRfqToolbarButton;
    internal Button MechanicalExportToolbarButton;
    internal Button MechanicalFullScreenButton;
    internal TextBlock MechanicalFullScreenButtonText;
    internal Button MechanicalMoreButton;
    internal MenuItem MechanicalFullScreenMenuItem;
    internal Border MechanicalSelectionBar;
    internal TextBlock MechanicalSelectionCountText;
    internal Border MechanicalGroupedHeader;
    internal DataGrid MechanicalBreakdownGrid;
    internal TextBlock MechanicalFooterSelectionCountText;
    internal StackPanel MechanicalFooterSelectionActions;
    /// <summary>
    /// Kept as a field, unlike the breakdown, sources and factors tabs, which can be reached only
    /// through MechanicalWorkspaceTabs.Items.
    /// </summary>
    internal TabItem MechanicalScopeTab;
    internal ContentControl MechanicalScopeHost;
    internal TabControl MechanicalSourceTabs;
    internal ContentControl MechanicalFactorsHost;
    internal TabItem ElectricalTab;
    internal Grid ElectricalBreakdownPage;
    internal RowDefinition ElectricalTitleRow;
    internal RowDefinition ElectricalContextRow;
    internal RowDefinition ElectricalFactorsRow;
    internal RowDefinition ElectricalToolbarRow;
    internal Border ElectricalLocationContext;
    internal Border ElectricalBuildingContext;
    internal Border ElectricalDisciplineContext;
    internal ItemsControl ElectricalFilterOptionsControl;
    internal TabControl ElectricalWorkspaceTabs;
    internal Border ElectricalCommandSurface;
    internal Grid ElectricalDefaultToolbar;
    internal TextBlock ElectricalAddItemText;
    internal TextBox ElectricalSearchBox;
    internal Border ElectricalSearchShortcut;
    internal ComboBox ElectricalWorkStageCombo;
    internal Button ElectricalViewToolbarButton;
    internal Button ElectricalRfqToolbarButton;
    internal Button ElectricalExportToolbarButton;
    internal Button ElectricalFullScreenButton;
    internal TextBlock ElectricalFullScreenButtonText;
    internal Button ElectricalMoreButton;
    internal MenuItem ElectricalFullScreenMenuItem;
    internal Border ElectricalSelectionBar;
    internal TextBlock ElectricalSelectionCountText;
    internal Border ElectricalGroupedHeader;
    internal DataGrid ElectricalBreakdownGrid;
    internal TextBlock ElectricalFooterSelectionCountText;
    internal StackPanel ElectricalFooterSelectionActions;
    internal TabItem ElectricalScopeTab;
    internal ContentControl ElectricalScopeHost;
    internal TabControl ElectricalSourceTabs;
    internal ContentControl ElectricalFactorsHost;
    internal TabItem QuantitySurveyTab;
    internal QuantitySurveyControl QuantitySurveyWorkspace;
    internal TabItem CostDatabaseTab;
    internal Grid CostDatabaseHost;
    internal TabItem PricingTab;
    internal Grid QuotationCenterHost;
    internal TabItem VariationOrdersTab;
    internal MepToolsControl VariationOrdersWorkspace;
    internal TabItem ExportTab;
    internal ExportPackageControl ExportWorkspace;
    internal Border ShellFooter;
    internal Ellipse FooterStatusDot;
    internal TextBlock FooterStatusText;
    internal TextBlock FooterProgressText;
    internal Button FooterCancelButton;
    /// <summary>
    /// Created by BuildShellFooter but not placed there. InitializeComponent sets its margin and
    /// row span and then puts it in WorkspaceShell, so BuildShellFooter has to run first or those
    /// lines would meet a null field.
    /// </summary>
    internal OperationProgressCard SharedOperationCard;
    internal Grid SidebarRail;
    internal Border RailChrome;
    internal Border SidebarJoinMask;
    internal RalviNoBrandLogo SidebarQuickDropLogo;
    /// <summary>
    /// The rail buttons and the sliding-panel buttons (HomeNav and the rest) are two separate sets
    /// made by the same NavigationButton call. They sit in different panels and have no GroupName,
    /// so each panel forms its own radio group, and checking a rail button does not uncheck a panel
    /// button.
    /// </summary>
    internal RadioButton HomeRailNav;
    internal RadioButton ImportRailNav;
    internal RadioButton MechanicalRailNav;
    internal RadioButton ElectricalRailNav;
    internal RadioButton QuantitySurveyRailNav;
    internal RadioButton PricingRailNav;
    internal RadioButton VariationOrdersRailNav;
    internal RadioButton ExportRailNav;
    /// <summary>
    /// Spans all three columns and is added after the rail and the shell, so it lies above both in
    /// z-order. Presses that land on it go to NavigationScrim_MouseLeftButtonDown, while the
    /// sliding navigation, the activation zone and the drawer, added later, draw above it.
    /// </summary>
    internal Border NavigationScrim;
    internal Grid MotionNavigation;
    /// <summary>
    /// Render transform of MotionNavigation. Offsets set on it move the panel on screen after
    /// layout, so sliding it does not re-measure the columns beneath.
    /// </summary>
    internal TranslateTransform NavigationTranslate;
    internal Border NavigationDepthShadow;
    /// <summary>
    /// Effect of NavigationDepthShadow, the bottom layer of MotionNavigation. It is kept in a field
    /// so its properties can be changed after building.
    /// </summary>
    internal DropShadowEffect NavigationBoundaryShadow;
    internal Border NavigationChrome;
    internal Border NavigationEdgeHighlight;
    internal Grid NavigationBrand;
    internal Button PinNavigationButton;
    internal EngineeringIcon PinNavigationIcon;
    internal StackPanel NavigationItemsPanel;
    internal RadioButton HomeNav;
    internal RadioButton ImportNav;
    internal RadioButton MechanicalNav;
    internal RadioButton ElectricalNav;
    internal RadioButton QuantitySurveyNav;
    internal RadioButton PricingNav;
    internal RadioButton VariationOrdersNav;
    internal RadioButton ExportNav;
    internal Border NavigationFooter;
    /// <summary>
    /// Left-aligned strip added after the sliding navigation in column 0, so it is hit before that
    /// panel wherever they overlap. Its MouseEnter goes to NavigationActivationZone_MouseEnter.
    /// </summary>
    internal Border NavigationActivationZone;
    /// <summary>
    /// Added last to ApplicationLayout, in the workspace column, so while visible it draws above
    /// the shell and the scrim.
    /// </summary>
    internal Border ContextDrawer;
    /// <summary>
    /// Render transform of ContextDrawer. Offsets on it shift the drawer without re-laying out the
    /// workspace column it overlaps.
    /// </summary>
    internal TranslateTransform DrawerTranslate;
    internal TextBlock DrawerRateCaption;
    internal ScrollViewer SourceDrawerScrollViewer;
    internal PricingContextControl PricingContext;
    internal EngineeringPriceAnalysisControl EngineeringPricingInsight;
    internal ContentControl DrawerOccurrencesHost;

    /// <summary>
    /// Builds and wires the window, then sets ApplicationLayout as its Content. The order of calls
    /// matters in three ways. BuildShellFooter must come before the SharedOperationCard lines.
    /// BuildImportPage and BuildShellFooter read commands from _viewModel. The sequence of Place
    /// calls into ApplicationLayout fixes the z-order: the banner, then the shell, then the rail,
    /// scrim, sliding navigation, activation zone and drawer, each drawn above the earlier ones in
    /// the columns they share.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += Window_PreviewKeyDown;

        LeftSidebarColumn = new ColumnDefinition { Width = GridLength.Auto };
        ProtectedWorkspaceColumn = new ColumnDefinition();
        RightSidebarColumn = new ColumnDefinition { Width = GridLength.Auto };
        ApplicationLayout = new Grid();
        ApplicationLayout.ColumnDefinitions.Add(LeftSidebarColumn);
        ApplicationLayout.ColumnDefinitions.Add(ProtectedWorkspaceColumn);
        ApplicationLayout.ColumnDefinitions.Add(RightSidebarColumn);

        SmartTemplateTestBuildBanner = new Border();
        Place(ApplicationLayout, SmartTemplateTestBuildBanner, 0, 1);

        ShellHeaderRow = new RowDefinition { Height = GridLength.Auto };
        ShellFooterRow = new RowDefinition { Height = GridLength.Auto };
        WorkspaceShell = new Grid();
        WorkspaceShell.RowDefinitions.Add(ShellHeaderRow);
        WorkspaceShell.RowDefinitions.Add(new RowDefinition());
        WorkspaceShell.RowDefinitions.Add(ShellFooterRow);
        Place(ApplicationLayout, WorkspaceShell, 0, 1);

        Place(WorkspaceShell, BuildShellHeader(), 0, 0);

        WorkspaceTabs = new TabControl();
        WorkspaceTabs.SelectionChanged += WorkspaceTabs_SelectionChanged;
        HomeTab = new TabItem { Content = BuildHomePage() };
        ImportTab = new TabItem { Content = BuildImportPage() };
        MechanicalTab = new TabItem { Content = BuildMechanicalPage() };
        ElectricalTab = new TabItem { Content = BuildElectricalPage() };
        QuantitySurveyWorkspace = new QuantitySurveyControl();
        QuantitySurveyTab = new TabItem { Content = QuantitySurveyWorkspace };
        CostDatabaseHost = new Grid();
        CostDatabaseTab = new TabItem { Content = CostDatabaseHost };
        QuotationCenterHost = new Grid();
        PricingTab = new TabItem { Content = QuotationCenterHost };
        VariationOrdersWorkspace = new MepToolsControl();
        VariationOrdersTab = new TabItem { Content = VariationOrdersWorkspace };
        ExportWorkspace = new ExportPackageControl();
        ExportTab = new TabItem { Content = ExportWorkspace };
        WorkspaceTabs.Items.Add(HomeTab);
        WorkspaceTabs.Items.Add(ImportTab);
        WorkspaceTabs.Items.Add(MechanicalTab);
        WorkspaceTabs.Items.Add(ElectricalTab);
        WorkspaceTabs.Items.Add(QuantitySurveyTab);
        WorkspaceTabs.Items.Add(CostDatabaseTab);
        WorkspaceTabs.Items.Add(PricingTab);
        WorkspaceTabs.Items.Add(VariationOrdersTab);
        WorkspaceTabs.Items.Add(ExportTab);
        Place(WorkspaceShell, WorkspaceTabs, 1, 0);

        Place(WorkspaceShell, BuildShellFooter(), 2, 0);
        // The operation card floats over the whole shell, centred 166 below its top (the layout
        // ImportBoqsControl.ResetProgressCardLayout restores), above the page and the footer.
        SharedOperationCard.Margin = new Thickness(0, 166, 0, 0);
        Grid.SetRowSpan(SharedOperationCard, 3);
        Place(WorkspaceShell, SharedOperationCard, 0, 0);

        Place(ApplicationLayout, BuildSidebarRail(), 0, 0);

        NavigationScrim = new Border();
        NavigationScrim.MouseLeftButtonDown += NavigationScrim_MouseLeftButtonDown;
        Grid.SetColumnSpan(NavigationScrim, 3);
        Place(ApplicationLayout, NavigationScrim, 0, 0);

        Place(ApplicationLayout, BuildMotionNavigation(), 0, 0);

        NavigationActivationZone = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        NavigationActivationZone.MouseEnter += NavigationActivationZone_MouseEnter;
        Place(ApplicationLayout, NavigationActivationZone, 0, 0);

        Place(ApplicationLayout, BuildContextDrawer(), 0, 1);

        Content = ApplicationLayout;
    }

    /// <summary>
    /// Builds the header bar. The page mark and title sit in a star column on the left, followed by
    /// seven Auto columns running from the project panel to the window buttons. The method fills
    /// the header and account fields and returns ShellHeader, which InitializeComponent places in
    /// the shell's Auto header row.
    /// </summary>
    private Border BuildShellHeader()
    {
        EstimationHeaderGlyph = new TextBlock();
        HeaderPageIcon = new EngineeringIcon();
        MepToolsHeaderGlyph = new ToolIcon();
        HeaderPageMark = new Grid();
        HeaderPageMark.Children.Add(EstimationHeaderGlyph);
        HeaderPageMark.Children.Add(HeaderPageIcon);
        HeaderPageMark.Children.Add(MepToolsHeaderGlyph);

        HeaderPageTitle = new TextBlock();
        HeaderPageSubtitle = new TextBlock();
        // Title above subtitle. Stack adds children in argument order, so argument order is the
        // visual order throughout this file.
        HeaderPageCopy = Stack(Orientation.Vertical, HeaderPageTitle, HeaderPageSubtitle);

        HeaderPageContext = new Grid();
        // Mark in column 0 and text in column 1, both Auto, so the page context takes only the
        // width its content needs.
        AddInColumns(HeaderPageContext, HeaderPageMark, HeaderPageCopy);

        ConnectProjectsMenuItem = ClickMenuItem(ConnectProjectsFolder_Click);
        OpenProjectsMenuItem = ClickMenuItem(OpenProjects_Click);
        ManageProjectsMenuItem = ClickMenuItem(ManageProjects_Click);
        RescanProjectsMenuItem = ClickMenuItem(RescanProjects_Click);
        OpenIndividualProjectMenuItem = ClickMenuItem(OpenIndividualProject_Click);
        ProjectDiscoverySettingsMenuItem = ClickMenuItem(ProjectDiscoverySettings_Click);
        EmailAccountsMenuItem = ClickMenuItem(EmailAccounts_Click);
        HomeProjectMenu = new ContextMenu();
        HomeProjectMenu.Items.Add(ConnectProjectsMenuItem);
        HomeProjectMenu.Items.Add(OpenProjectsMenuItem);
        HomeProjectMenu.Items.Add(ManageProjectsMenuItem);
        HomeProjectMenu.Items.Add(RescanProjectsMenuItem);
        HomeProjectMenu.Items.Add(OpenIndividualProjectMenuItem);
        HomeProjectMenu.Items.Add(ProjectDiscoverySettingsMenuItem);
        HomeProjectMenu.Items.Add(EmailAccountsMenuItem);

        HeaderProjectLabel = new TextBlock();
        HeaderProjectStatus = new TextBlock();
        HeaderProjectName = new TextBlock();
        // The name text sits inside a button, so a click on the displayed name goes to
        // EditProjectName_Click.
        HeaderProjectNameDisplay = ClickButton(HeaderProjectName, EditProjectName_Click);
        HeaderProjectEditor = new TextBox();
        // PreviewKeyDown tunnels, so ProjectNameEditor_KeyDown sees each key before the TextBox
        // acts on it. The window's own PreviewKeyDown handler, wired at the top of
        // InitializeComponent, is higher in the tree and sees the same key first.
        HeaderProjectEditor.PreviewKeyDown += ProjectNameEditor_KeyDown;
        // Save and cancel get no content here, only their click handlers.
        HeaderProjectSaveButton = ClickButton(null, SaveProjectName_Click);
        HeaderProjectCancelButton = ClickButton(null, CancelProjectName_Click);
        // The editor row and its error show only once the name is clicked (EditProjectName_Click).
        HeaderProjectEditRow = new Grid { Visibility = Visibility.Collapsed };
        // Editor, save and cancel each get their own Auto column, left to right.
        AddInColumns(HeaderProjectEditRow, HeaderProjectEditor, HeaderProjectSaveButton, HeaderProjectCancelButton);
        HeaderProjectEditError = new TextBlock { Visibility = Visibility.Collapsed };
        HeaderProjectPanel = Stack(
            Orientation.Vertical,
            HeaderProjectLabel,
            HeaderProjectStatus,
            HeaderProjectNameDisplay,
            HeaderProjectEditRow,
            HeaderProjectEditError);
        // Attached as a ContextMenu, so the project menu opens on a right-click anywhere in the
        // panel, including over the name button and the editor row.
        HeaderProjectPanel.ContextMenu = HomeProjectMenu;

        // The project's pricing currency, chosen by code from the view model's options.
        ProjectCurrencyCombo = new ComboBox { SelectedValuePath = "Code", ItemTemplate = BuildHomeCurrencyTemplate() };
        // Options come from CurrencyOptions on the inherited DataContext. With SelectedValuePath
        // set to Code, the selected value is the chosen option's Code. The two-way binding below
        // writes that code to ProjectCurrency and, when ProjectCurrency changes, selects the
        // option whose Code matches it.
        ProjectCurrencyCombo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.CurrencyOptions)));
        // Selector is written with its full namespace because System.Windows.Controls.Primitives
        // is not imported here.
        ProjectCurrencyCombo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
            new Binding(nameof(MainViewModel.ProjectCurrency)) { Mode = BindingMode.TwoWay });
        ShellLanguageSelector = new LanguageSegmentedControl();

        NavigateBackButton = ClickButton(null, NavigateBack_Click);
        NavigateForwardButton = ClickButton(null, NavigateForward_Click);
        HeaderHistoryButtons = Stack(Orientation.Horizontal, NavigateBackButton, NavigateForwardButton);

        NotificationCount = new TextBlock();
        NotificationBadge = new Border { Child = NotificationCount };
        var bellContent = new Grid();
        bellContent.Children.Add(NotificationBadge);
        // The bell's content is a grid holding only the badge, and the badge holds only the count
        // text.
        NotificationBell = ClickButton(bellContent, NotificationBell_Click);

        AccountProfileInitials = new TextBlock();
        AccountProfileName = new TextBlock();
        AccountProfileCompany = new TextBlock();
        AccountSignedInText = new TextBlock();
        AccountSignedInStatus = Stack(Orientation.Horizontal, AccountSignedInText);
        // The first account item has no click handler. Its header is the profile block: the
        // initials beside a column of name, company and signed-in status.
        SignedInAsMenuItem = new MenuItem
        {
            Header = Stack(
                Orientation.Horizontal,
                AccountProfileInitials,
                Stack(Orientation.Vertical, AccountProfileName, AccountProfileCompany, AccountSignedInStatus))
        };
        MyProfileMenuItem = ClickMenuItem(MyProfile_Click);
        ApplicationSettingsMenuItem = ClickMenuItem(ApplicationSettings_Click);
        ProcessingBalanceMenuItem = ClickMenuItem(ProcessingBalance_Click);
        ManageSubscriptionMenuItem = ClickMenuItem(ManageSubscription_Click);
        // The two section items have no click handler. Each is placed just before the item it
        // precedes in the menu: the device section before deactivate, the session section before
        // sign out.
        AccountDeviceSection = new MenuItem();
        DeactivateDeviceMenuItem = ClickMenuItem(DeactivateDevice_Click);
        AccountSessionSection = new MenuItem();
        SignOutMenuItem = ClickMenuItem(SignOut_Click);
        CheckUpdatesMenuItem = ClickMenuItem(CheckForUpdates_Click);
        AccountMenu = new ContextMenu();
        // Runs each time the account menu opens, whether from a right-click or from code.
        AccountMenu.Opened += AccountMenu_Opened;
        AccountMenu.Items.Add(SignedInAsMenuItem);
        AccountMenu.Items.Add(MyProfileMenuItem);
        AccountMenu.Items.Add(ApplicationSettingsMenuItem);
        AccountMenu.Items.Add(ProcessingBalanceMenuItem);
        AccountMenu.Items.Add(ManageSubscriptionMenuItem);
        AccountMenu.Items.Add(AccountDeviceSection);
        AccountMenu.Items.Add(DeactivateDeviceMenuItem);
        AccountMenu.Items.Add(AccountSessionSection);
        AccountMenu.Items.Add(SignOutMenuItem);
        AccountMenu.Items.Add(CheckUpdatesMenuItem);

        AccountInitialsText = new TextBlock();
        AccountButtonText = new TextBlock();
        AccountMenuButton = ClickButton(
            Stack(Orientation.Horizontal, AccountInitialsText, AccountButtonText),
            AccountMenu_Click);
        // Attached as the button's ContextMenu, so a right-click opens the account menu directly,
        // while a left click goes to AccountMenu_Click.
        AccountMenuButton.ContextMenu = AccountMenu;

        // The three window buttons are not kept in fields. They call Minimize_Click,
        // MaximizeRestore_Click and Close_Click, in that order.
        HeaderWindowButtons = Stack(
            Orientation.Horizontal,
            ClickButton(null, Minimize_Click),
            ClickButton(null, MaximizeRestore_Click),
            ClickButton(null, Close_Click));

        HeaderLayout = new Grid();
        // The first column is star-sized, so HeaderPageContext takes all the width left over by
        // the Auto columns that AddInColumns appends.
        HeaderLayout.ColumnDefinitions.Add(new ColumnDefinition());
        Place(HeaderLayout, HeaderPageContext, 0, 0);
        // Worked example: HeaderLayout already has one column, so AddInColumns places the project
        // panel in column 1, the currency combo in 2, the language selector in 3, the history
        // buttons in 4, the bell in 5, the account button in 6 and the window buttons in 7.
        AddInColumns(
            HeaderLayout,
            HeaderProjectPanel,
            ProjectCurrencyCombo,
            ShellLanguageSelector,
            HeaderHistoryButtons,
            NotificationBell,
            AccountMenuButton,
            HeaderWindowButtons);

        // Left-button presses anywhere on the header that no child handles first bubble to
        // Header_MouseLeftButtonDown.
        ShellHeader = new Border { Child = HeaderLayout };
        ShellHeader.MouseLeftButtonDown += Header_MouseLeftButtonDown;
        return ShellHeader;
    }

    /// <summary>
    /// Builds the home page: a two-column hero with copy on the left and media on the right, and a
    /// workflow panel below it. Both are stacked vertically inside a scroll viewer, which is
    /// returned as HomeTab's content.
    /// </summary>
    private UIElement BuildHomePage()
    {
        HomeHeroEngineeringContinuity = new Border();

        HomeHeroEyebrow = new TextBlock();
        // The eyebrow badge is a horizontal stack holding only the eyebrow text.
        HomeHeroEyebrowBadge = Stack(Orientation.Horizontal, HomeHeroEyebrow);
        HomeHeroTitlePrefix = new Run();
        HomeHeroTitleArabicLead = new Run();
        HomeHeroTitleBrand = new Run();
        HomeHeroTitleSuffix = new Run();
        // Wrapping set on the TextBlock applies across all four runs together.
        HomeHeroTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        HomeHeroTitle.Inlines.Add(HomeHeroTitlePrefix);
        HomeHeroTitle.Inlines.Add(HomeHeroTitleArabicLead);
        HomeHeroTitle.Inlines.Add(HomeHeroTitleBrand);
        HomeHeroTitle.Inlines.Add(HomeHeroTitleSuffix);
        HomeHeroDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };

        HomeHeroStartArrow = new TextBlock();
        // Start opens the same file or folder choice as the drop target; Import opens the Import page.
        HomeStartEstimateButton = ClickButton(HomeHeroStartArrow, HomeHeroDrop_Browse);
        HomeHeroImportButtonText = new TextBlock();
        HomeHeroActions = new WrapPanel();
        HomeHeroActions.Children.Add(HomeStartEstimateButton);
        // This import button is not kept in a field.
        HomeHeroActions.Children.Add(ClickButton(HomeHeroImportButtonText, NavigateImport_Click));

        HomeHeroDropTitle = new TextBlock();
        HomeHeroDropDescription = new TextBlock();
        HomeHeroDropHelper = new TextBlock();
        HomeHeroSupportedFiles = new TextBlock();
        // The drop target is a button, so it accepts drops and, on a click, opens the same browse
        // handler as the start button.
        HomeHeroDropTarget = ClickButton(
            Stack(Orientation.Vertical, HomeHeroDropTitle, HomeHeroDropDescription, HomeHeroDropHelper, HomeHeroSupportedFiles),
            HomeHeroDrop_Browse);
        // Without AllowDrop, none of the drag events wired below would be raised on this button.
        HomeHeroDropTarget.AllowDrop = true;
        // DragEnter and DragOver share one handler, so entering the target and moving over it run
        // the same code. DragLeave and Drop have their own handlers.
        HomeHeroDropTarget.DragEnter += HomeHeroDrop_DragOver;
        HomeHeroDropTarget.DragOver += HomeHeroDrop_DragOver;
        HomeHeroDropTarget.DragLeave += HomeHeroDrop_DragLeave;
        HomeHeroDropTarget.Drop += HomeHeroDrop_Drop;

        HomeHeroCopy = Stack(
            Orientation.Vertical,
            HomeHeroEyebrowBadge,
            HomeHeroTitle,
            HomeHeroDescription,
            HomeHeroActions,
            HomeHeroDropTarget);
        HomeHeroCopyCard = new Border { Child = HomeHeroCopy };

        // Frame, two alpha feathers and the media element share the surface's single cell. The
        // media element is added last, so it draws above the three borders.
        HomeHeroMediaFrame = new Border();
        HomeHeroHorizontalAlphaFeather = new Border();
        HomeHeroVerticalAlphaFeather = new Border();
        HomeHeroMedia = new MediaElement();
        HomeHeroMedia.MediaOpened += HomeHeroMedia_MediaOpened;
        HomeHeroMedia.MediaEnded += HomeHeroMedia_MediaEnded;
        HomeHeroMedia.MediaFailed += HomeHeroMedia_MediaFailed;
        HomeHeroMediaSurface = new Grid();
        HomeHeroMediaSurface.Children.Add(HomeHeroMediaFrame);
        HomeHeroMediaSurface.Children.Add(HomeHeroHorizontalAlphaFeather);
        HomeHeroMediaSurface.Children.Add(HomeHeroVerticalAlphaFeather);
        HomeHeroMediaSurface.Children.Add(HomeHeroMedia);
        HomeHeroMediaHost = new Border { Child = HomeHeroMediaSurface };

        HomeHeroLeftPipeMedia = new Rectangle();
        HomeHeroLeftPipeVerticalFeather = new Border { Child = HomeHeroLeftPipeMedia };
        HomeHeroLeftPipeExtension = new Border { Child = HomeHeroLeftPipeVerticalFeather };

        // Two star columns with no weights split the hero's width equally.
        HomeHero = new Grid();
        // Runs whenever the hero's rendered size changes, including its first layout.
        HomeHero.SizeChanged += HomeHero_SizeChanged;
        HomeHero.ColumnDefinitions.Add(new ColumnDefinition());
        HomeHero.ColumnDefinitions.Add(new ColumnDefinition());
        // The continuity border spans both columns and is added first, so the copy card, the media
        // and the pipe extension all draw above it.
        Grid.SetColumnSpan(HomeHeroEngineeringContinuity, 2);
        Place(HomeHero, HomeHeroEngineeringContinuity, 0, 0);
        Place(HomeHero, HomeHeroCopyCard, 0, 0);
        Place(HomeHero, HomeHeroMediaHost, 0, 1);
        // Added after the copy card into the same cell (row 0, column 0), so the pipe extension
        // draws above the card.
        Place(HomeHero, HomeHeroLeftPipeExtension, 0, 0);

        HomeRecentProjectName = new TextBlock();
        HomeWebsiteLink = ClickButton(null, HomeWebsiteLink_Click);
        HomeSupportLink = ClickButton(null, HomeSupportLink_Click);
        // From top to bottom: a review button, an import button, the recent project name, a second
        // import button with the same handler, and a row holding the website and support links.
        // Only the name and the two links are kept in fields.
        HomeWorkflowPanel = new Border
        {
            Child = Stack(
                Orientation.Vertical,
                ClickButton(null, NavigateReview_Click),
                ClickButton(null, NavigateImport_Click),
                HomeRecentProjectName,
                ClickButton(null, NavigateImport_Click),
                Stack(Orientation.Horizontal, HomeWebsiteLink, HomeSupportLink))
        };

        // Inside a scroll viewer the stack is measured with unlimited height. The page therefore
        // grows with its content and scrolls once it is taller than the tab.
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(Orientation.Vertical, HomeHero, HomeWorkflowPanel)
        };
    }

    /// <summary>
    /// Builds the import page. The BOQ import control and the workspace grid share one cell, and
    /// the workspace is added second, so it would draw over the control: it starts collapsed, as
    /// nothing sets its texts or fills its trace grid, whose background would hide the control.
    /// </summary>
    private UIElement BuildImportPage()
    {
        // Builds the import page. ImportBoqsView is added to the page grid first, so it is the
        // bottom layer of that grid's single cell.
        ImportBoqsView = new ImportBoqsControl();

        ImportPackageTitle = new TextBlock();
        ImportPackageDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ActiveAutomationSetupTitle = new TextBlock();
        AutomationPricingLabel = new TextBlock();
        AutomationScopeLabel = new TextBlock();
        AutomationStagesLabel = new TextBlock();
        AutomationSystemsLabel = new TextBlock();
        EditAutomationSetupText = new TextBlock();
        ChooseProjectFolderButtonText = new TextBlock();
        // The command is assigned once, not bound, so the button keeps the command object
        // _viewModel returns at this moment. Building fails here if _viewModel is still null.
        ChooseProjectFolderButton = new Button { Content = ChooseProjectFolderButtonText, Command = _viewModel.ExecuteConfiguredImportCommand };
        ImportProjectFolderText = new TextBlock();
        // Columns are not generated from the items, so the grid shows only the columns added to
        // it, and users cannot edit its cells.
        ImportTraceGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true };
        ShowReviewQueueText = new TextBlock();

        // Five rows: title, automation setup, folder chooser, the trace grid in the only star row,
        // and the review-queue button.
        ImportWorkspace = new Grid { Visibility = Visibility.Collapsed };
        ImportWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ImportWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ImportWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ImportWorkspace.RowDefinitions.Add(new RowDefinition());
        ImportWorkspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(ImportWorkspace, Stack(Orientation.Vertical, ImportPackageTitle, ImportPackageDescription), 0, 0);
        Place(
            ImportWorkspace,
            Stack(
                Orientation.Vertical,
                ActiveAutomationSetupTitle,
                AutomationPricingLabel,
                AutomationScopeLabel,
                AutomationStagesLabel,
                AutomationSystemsLabel,
                new Button { Content = EditAutomationSetupText, Command = _viewModel.EditAutomationSetupCommand }),
            1,
            0);
        Place(ImportWorkspace, Stack(Orientation.Horizontal, ChooseProjectFolderButton, ImportProjectFolderText), 2, 0);
        Place(ImportWorkspace, ImportTraceGrid, 3, 0);
        // Shares NavigateReview_Click with the first button of the home workflow panel.
        Place(ImportWorkspace, ClickButton(ShowReviewQueueText, NavigateReview_Click), 4, 0);

        var page = new Grid();
        page.Children.Add(ImportBoqsView);
        page.Children.Add(ImportWorkspace);
        return page;
    }

    /// <summary>
    /// Builds the mechanical breakdown page: a five-row grid whose first four rows are Auto and
    /// whose star row holds the discipline's four workspace tabs. Every toolbar, menu and selection
    /// handler is the same method the electrical page wires; here the tagged ones carry
    /// "Mechanical".
    /// </summary>
    private UIElement BuildMechanicalPage()
    {
        // Nothing is placed in the title or toolbar rows here, so as Auto rows they take no height
        // while empty.
        MechanicalTitleRow = new RowDefinition { Height = GridLength.Auto };
        MechanicalContextRow = new RowDefinition { Height = GridLength.Auto };
        MechanicalFactorsRow = new RowDefinition { Height = GridLength.Auto };
        MechanicalToolbarRow = new RowDefinition { Height = GridLength.Auto };
        MechanicalBreakdownPage = new Grid();
        MechanicalBreakdownPage.RowDefinitions.Add(MechanicalTitleRow);
        MechanicalBreakdownPage.RowDefinitions.Add(MechanicalContextRow);
        MechanicalBreakdownPage.RowDefinitions.Add(MechanicalFactorsRow);
        MechanicalBreakdownPage.RowDefinitions.Add(MechanicalToolbarRow);
        MechanicalBreakdownPage.RowDefinitions.Add(new RowDefinition());

        MechanicalLocationContext = new Border();
        MechanicalBuildingContext = new Border();
        MechanicalDisciplineContext = new Border();
        // Location, building and discipline context borders side by side in the context row.
        Place(
            MechanicalBreakdownPage,
            Stack(Orientation.Horizontal, MechanicalLocationContext, MechanicalBuildingContext, MechanicalDisciplineContext),
            1,
            0);

        MechanicalFilterOptionsControl = new ItemsControl();
        // Filter options go in the factors row, row 2.
        Place(MechanicalBreakdownPage, MechanicalFilterOptionsControl, 2, 0);

        MechanicalAddItemText = new TextBlock();
        // Bound to MechanicalSearchText. SearchBox makes each keystroke update that property.
        MechanicalSearchBox = SearchBox(nameof(MainViewModel.MechanicalSearchText));
        MechanicalSearchShortcut = new Border();
        MechanicalWorkStageCombo = WorkStageCombo(nameof(MainViewModel.MechanicalWorkStageFilter));
        // View, export, full screen and the more-menu items all pass "Mechanical" as Tag. The more
        // button itself gets none.
        MechanicalViewToolbarButton = ClickButton(null, OpenEngineeringViewMenu_Click, "Mechanical");
        MechanicalRfqToolbarButton = new Button();
        MechanicalExportToolbarButton = ClickButton(null, ExportDisciplineBreakdown_Click, "Mechanical");
        MechanicalFullScreenButtonText = new TextBlock();
        // The full-screen toolbar button and the full-screen menu item call the same handler with
        // the same Tag.
        MechanicalFullScreenButton = ClickButton(MechanicalFullScreenButtonText, ToggleBreakdownFullScreen_Click, "Mechanical");
        MechanicalFullScreenMenuItem = ClickMenuItem(ToggleBreakdownFullScreen_Click, "Mechanical");
        // More menu, not kept in a field: full screen, cost build-up, clear filters and export.
        // The export item has the same handler and Tag as the toolbar export button.
        var mechanicalMoreMenu = new ContextMenu();
        mechanicalMoreMenu.Items.Add(MechanicalFullScreenMenuItem);
        mechanicalMoreMenu.Items.Add(ClickMenuItem(ToggleCostBuildUp_Click, "Mechanical"));
        mechanicalMoreMenu.Items.Add(ClickMenuItem(ClearBreakdownFilters_Click, "Mechanical"));
        mechanicalMoreMenu.Items.Add(ClickMenuItem(ExportDisciplineBreakdown_Click, "Mechanical"));
        // The menu is attached as a ContextMenu, so a right-click opens it directly, while a left
        // click goes to OpenBreakdownMoreMenu_Click.
        MechanicalMoreButton = ClickButton(null, OpenBreakdownMoreMenu_Click);
        MechanicalMoreButton.ContextMenu = mechanicalMoreMenu;

        // Search box and shortcut border share one cell. The shortcut is added second and draws
        // over the box.
        var mechanicalSearch = new Grid();
        mechanicalSearch.Children.Add(MechanicalSearchBox);
        mechanicalSearch.Children.Add(MechanicalSearchShortcut);

        MechanicalDefaultToolbar = new Grid();
        // Nine Auto columns in this order: add item, search, stage combo, filters, view, RFQ,
        // export, full screen, more. The add-item and filters buttons are not kept in fields.
        AddInColumns(
            MechanicalDefaultToolbar,
            ClickButton(MechanicalAddItemText, AddBreakdownItem_Click, "Mechanical"),
            mechanicalSearch,
            MechanicalWorkStageCombo,
            ClickButton(null, OpenBreakdownFilters_Click, "Mechanical"),
            MechanicalViewToolbarButton,
            MechanicalRfqToolbarButton,
            MechanicalExportToolbarButton,
            MechanicalFullScreenButton,
            MechanicalMoreButton);
        MechanicalCommandSurface = new Border { Child = MechanicalDefaultToolbar };
        // The same handler is wired to the electrical command surface.
        MechanicalCommandSurface.SizeChanged += BreakdownToolbar_SizeChanged;

        MechanicalSelectionCountText = new TextBlock();
        // Count text followed by delete-selected and clear-selection, both tagged "Mechanical".
        MechanicalSelectionBar = new Border
        {
            Child = Stack(
                Orientation.Horizontal,
                MechanicalSelectionCountText,
                ClickButton(null, DeleteSelectedBreakdown_Click, "Mechanical"),
                ClickButton(null, ClearBreakdownSelection_Click, "Mechanical"))
        };

        // One untagged button for hidden source partitions. The electrical page wires the same
        // handler, also without a Tag.
        MechanicalGroupedHeader = new Border { Child = ClickButton(null, OpenHiddenSourcePartitions_Click) };

        // Columns are not generated from the items, so only columns added to the grid are shown.
        // The same CellEditEnding handler serves the electrical grid.
        MechanicalBreakdownGrid = new DataGrid { AutoGenerateColumns = false };
        MechanicalBreakdownGrid.CellEditEnding += BreakdownGrid_CellEditEnding;

        MechanicalFooterSelectionCountText = new TextBlock();
        // The footer offers only delete-selected beside its count text.
        MechanicalFooterSelectionActions = Stack(
            Orientation.Horizontal,
            ClickButton(null, DeleteSelectedBreakdown_Click, "Mechanical"));

        // Four rows, as ConfigureTenderWorkspace reads them: the toolbar (the selection bar takes its
        // place while rows are selected), the filter band, the grid and the footer border.
        var mechanicalBreakdownLayout = new Grid();
        mechanicalBreakdownLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mechanicalBreakdownLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mechanicalBreakdownLayout.RowDefinitions.Add(new RowDefinition());
        mechanicalBreakdownLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(mechanicalBreakdownLayout, MechanicalCommandSurface, 0, 0);
        // Both bars sit in row 0, column 0. The selection bar is added second and is drawn above
        // the command surface.
        Place(mechanicalBreakdownLayout, MechanicalSelectionBar, 0, 0);
        Place(mechanicalBreakdownLayout, MechanicalGroupedHeader, 1, 0);
        Place(mechanicalBreakdownLayout, MechanicalBreakdownGrid, 2, 0);
        Place(
            mechanicalBreakdownLayout,
            new Border { Child = Stack(Orientation.Horizontal, MechanicalFooterSelectionCountText, MechanicalFooterSelectionActions) },
            3,
            0);

        // Empty content host. The scope tab shows whatever content is later put in it.
        MechanicalScopeHost = new ContentControl();
        MechanicalScopeTab = new TabItem { Content = MechanicalScopeHost };
        MechanicalWorkspaceTabs = new TabControl();
        // The same handler is wired to the electrical workspace tabs.
        MechanicalWorkspaceTabs.SelectionChanged += DisciplineWorkspaceTabs_SelectionChanged;
        // Tab order: breakdown at index 0, scope at 1, sources at 2, factors at 3. Only the
        // sources tab carries a Tag.
        MechanicalWorkspaceTabs.Items.Add(new TabItem { Content = mechanicalBreakdownLayout });
        MechanicalWorkspaceTabs.Items.Add(MechanicalScopeTab);
        MechanicalFactorsHost = new ContentControl();
        // Starts with no tabs of its own.
        MechanicalSourceTabs = new TabControl();
        // The imported BOQs tab (its source tabs are filled on first view) and the cost factors tab.
        MechanicalWorkspaceTabs.Items.Add(new TabItem { Tag = "MechanicalSources", Content = MechanicalSourceTabs });
        MechanicalWorkspaceTabs.Items.Add(new TabItem { Content = MechanicalFactorsHost });
        // The workspace tabs take the star row 4, which gives them all remaining height; the
        // configurers hide whatever stands in rows 0 to 3.
        Place(MechanicalBreakdownPage, MechanicalWorkspaceTabs, 4, 0);

        return MechanicalBreakdownPage;
    }

    /// <summary>
    /// Builds the electrical page as a mirror of BuildMechanicalPage. It has the same rows,
    /// columns, toolbar order, shared handlers and tab order, with electrical fields, the
    /// Electrical view-model properties and Tag "Electrical" in place of the mechanical ones.
    /// </summary>
    private UIElement BuildElectricalPage()
    {
        ElectricalTitleRow = new RowDefinition { Height = GridLength.Auto };
        ElectricalContextRow = new RowDefinition { Height = GridLength.Auto };
        ElectricalFactorsRow = new RowDefinition { Height = GridLength.Auto };
        ElectricalToolbarRow = new RowDefinition { Height = GridLength.Auto };
        ElectricalBreakdownPage = new Grid();
        ElectricalBreakdownPage.RowDefinitions.Add(ElectricalTitleRow);
        ElectricalBreakdownPage.RowDefinitions.Add(ElectricalContextRow);
        ElectricalBreakdownPage.RowDefinitions.Add(ElectricalFactorsRow);
        ElectricalBreakdownPage.RowDefinitions.Add(ElectricalToolbarRow);
        ElectricalBreakdownPage.RowDefinitions.Add(new RowDefinition());

        ElectricalLocationContext = new Border();
        ElectricalBuildingContext = new Border();
        ElectricalDisciplineContext = new Border();
        Place(
            ElectricalBreakdownPage,
            Stack(Orientation.Horizontal, ElectricalLocationContext, ElectricalBuildingContext, ElectricalDisciplineContext),
            1,
            0);

        ElectricalFilterOptionsControl = new ItemsControl();
        Place(ElectricalBreakdownPage, ElectricalFilterOptionsControl, 2, 0);

        ElectricalAddItemText = new TextBlock();
        // Bound to ElectricalSearchText, updated on each keystroke.
        ElectricalSearchBox = SearchBox(nameof(MainViewModel.ElectricalSearchText));
        ElectricalSearchShortcut = new Border();
        // Writes the chosen stage to ElectricalWorkStageFilter.
        ElectricalWorkStageCombo = WorkStageCombo(nameof(MainViewModel.ElectricalWorkStageFilter));
        ElectricalViewToolbarButton = ClickButton(null, OpenEngineeringViewMenu_Click, "Electrical");
        ElectricalRfqToolbarButton = new Button();
        ElectricalExportToolbarButton = ClickButton(null, ExportDisciplineBreakdown_Click, "Electrical");
        ElectricalFullScreenButtonText = new TextBlock();
        ElectricalFullScreenButton = ClickButton(ElectricalFullScreenButtonText, ToggleBreakdownFullScreen_Click, "Electrical");
        ElectricalFullScreenMenuItem = ClickMenuItem(ToggleBreakdownFullScreen_Click, "Electrical");
        var electricalMoreMenu = new ContextMenu();
        electricalMoreMenu.Items.Add(ElectricalFullScreenMenuItem);
        electricalMoreMenu.Items.Add(ClickMenuItem(ToggleCostBuildUp_Click, "Electrical"));
        electricalMoreMenu.Items.Add(ClickMenuItem(ClearBreakdownFilters_Click, "Electrical"));
        electricalMoreMenu.Items.Add(ClickMenuItem(ExportDisciplineBreakdown_Click, "Electrical"));
        ElectricalMoreButton = ClickButton(null, OpenBreakdownMoreMenu_Click);
        ElectricalMoreButton.ContextMenu = electricalMoreMenu;

        var electricalSearch = new Grid();
        electricalSearch.Children.Add(ElectricalSearchBox);
        electricalSearch.Children.Add(ElectricalSearchShortcut);

        ElectricalDefaultToolbar = new Grid();
        AddInColumns(
            ElectricalDefaultToolbar,
            ClickButton(ElectricalAddItemText, AddBreakdownItem_Click, "Electrical"),
            electricalSearch,
            ElectricalWorkStageCombo,
            ClickButton(null, OpenBreakdownFilters_Click, "Electrical"),
            ElectricalViewToolbarButton,
            ElectricalRfqToolbarButton,
            ElectricalExportToolbarButton,
            ElectricalFullScreenButton,
            ElectricalMoreButton);
        ElectricalCommandSurface = new Border { Child = ElectricalDefaultToolbar };
        ElectricalCommandSurface.SizeChanged += BreakdownToolbar_SizeChanged;

        ElectricalSelectionCountText = new TextBlock();
        ElectricalSelectionBar = new Border
        {
            Child = Stack(
                Orientation.Horizontal,
                ElectricalSelectionCountText,
                ClickButton(null, DeleteSelectedBreakdown_Click, "Electrical"),
                ClickButton(null, ClearBreakdownSelection_Click, "Electrical"))
        };

        ElectricalGroupedHeader = new Border { Child = ClickButton(null, OpenHiddenSourcePartitions_Click) };

        ElectricalBreakdownGrid = new DataGrid { AutoGenerateColumns = false };
        ElectricalBreakdownGrid.CellEditEnding += BreakdownGrid_CellEditEnding;

        ElectricalFooterSelectionCountText = new TextBlock();
        ElectricalFooterSelectionActions = Stack(
            Orientation.Horizontal,
            ClickButton(null, DeleteSelectedBreakdown_Click, "Electrical"));

        // Four rows, the same as the mechanical layout: toolbar with the selection bar over it,
        // grouped header, grid in the star row, and footer.
        var electricalBreakdownLayout = new Grid();
        electricalBreakdownLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        electricalBreakdownLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        electricalBreakdownLayout.RowDefinitions.Add(new RowDefinition());
        electricalBreakdownLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(electricalBreakdownLayout, ElectricalCommandSurface, 0, 0);
        Place(electricalBreakdownLayout, ElectricalSelectionBar, 0, 0);
        Place(electricalBreakdownLayout, ElectricalGroupedHeader, 1, 0);
        Place(electricalBreakdownLayout, ElectricalBreakdownGrid, 2, 0);
        Place(
            electricalBreakdownLayout,
            new Border { Child = Stack(Orientation.Horizontal, ElectricalFooterSelectionCountText, ElectricalFooterSelectionActions) },
            3,
            0);

        ElectricalScopeHost = new ContentControl();
        ElectricalScopeTab = new TabItem { Content = ElectricalScopeHost };
        ElectricalWorkspaceTabs = new TabControl();
        ElectricalWorkspaceTabs.SelectionChanged += DisciplineWorkspaceTabs_SelectionChanged;
        ElectricalWorkspaceTabs.Items.Add(new TabItem { Content = electricalBreakdownLayout });
        ElectricalWorkspaceTabs.Items.Add(ElectricalScopeTab);
        ElectricalFactorsHost = new ContentControl();
        ElectricalSourceTabs = new TabControl();
        // The imported BOQs tab (its source tabs are filled on first view) and the cost factors tab.
        ElectricalWorkspaceTabs.Items.Add(new TabItem { Tag = "ElectricalSources", Content = ElectricalSourceTabs });
        ElectricalWorkspaceTabs.Items.Add(new TabItem { Content = ElectricalFactorsHost });
        // The star row 4, as on the mechanical page.
        Place(ElectricalBreakdownPage, ElectricalWorkspaceTabs, 4, 0);

        return ElectricalBreakdownPage;
    }

    /// <summary>
    /// Builds the footer row: status dot, status text, progress text and cancel button, each in its
    /// own Auto column. It also creates SharedOperationCard but does not place it;
    /// InitializeComponent does.
    /// </summary>
    private Border BuildShellFooter()
    {
        FooterStatusDot = new Ellipse();
        FooterStatusText = new TextBlock();
        // Follows Status on the inherited DataContext. TextBlock.Text binds one-way by default, so
        // the footer only displays it.
        FooterStatusText.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.Status)));
        FooterProgressText = new TextBlock();
        // Follows ProgressDetail the same way.
        FooterProgressText.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.ProgressDetail)));
        // Assigned once from _viewModel, not bound.
        FooterCancelButton = new Button { Command = _viewModel.CancelCommand };
        // The card gets the operation-details and dismiss handlers as constructor arguments.
        SharedOperationCard = new OperationProgressCard(OperationDetails_Click, DismissOperationCard_Click);

        var footerLayout = new Grid();
        AddInColumns(footerLayout, FooterStatusDot, FooterStatusText, FooterProgressText, FooterCancelButton);
        ShellFooter = new Border { Child = footerLayout };
        return ShellFooter;
    }

    /// <summary>
    /// Builds the narrow rail for column 0: chrome and join mask layered under a vertical stack of
    /// the quick-drop logo and eight page buttons. Pointer entry and exit over the rail go to
    /// SidebarRail_MouseEnter and SidebarRail_MouseLeave.
    /// </summary>
    private Grid BuildSidebarRail()
    {
        RailChrome = new Border();
        SidebarJoinMask = new Border();
        // Keyboard events start at the focused element. Making the logo focusable therefore lets
        // QuickDropLogo_KeyDown receive keys aimed at it.
        SidebarQuickDropLogo = new RalviNoBrandLogo { Focusable = true };
        SidebarQuickDropLogo.MouseDown += QuickDropLogo_MouseDown;
        SidebarQuickDropLogo.KeyDown += QuickDropLogo_KeyDown;
        // One button for each of these eight pages, in tab order with the cost database skipped.
        HomeRailNav = NavigationButton(AppPage.Home);
        ImportRailNav = NavigationButton(AppPage.Import);
        MechanicalRailNav = NavigationButton(AppPage.Mechanical);
        ElectricalRailNav = NavigationButton(AppPage.Electrical);
        QuantitySurveyRailNav = NavigationButton(AppPage.QuantitySurvey);
        PricingRailNav = NavigationButton(AppPage.Pricing);
        VariationOrdersRailNav = NavigationButton(AppPage.VariationOrders);
        ExportRailNav = NavigationButton(AppPage.Export);

        SidebarRail = new Grid();
        SidebarRail.MouseEnter += SidebarRail_MouseEnter;
        SidebarRail.MouseLeave += SidebarRail_MouseLeave;
        // Chrome first and join mask second, then the stack, so the buttons draw above both
        // borders.
        SidebarRail.Children.Add(RailChrome);
        SidebarRail.Children.Add(SidebarJoinMask);
        SidebarRail.Children.Add(Stack(
            Orientation.Vertical,
            SidebarQuickDropLogo,
            HomeRailNav,
            ImportRailNav,
            MechanicalRailNav,
            ElectricalRailNav,
            QuantitySurveyRailNav,
            PricingRailNav,
            VariationOrdersRailNav,
            ExportRailNav));
        return SidebarRail;
    }

    /// <summary>
    /// Builds the sliding navigation panel: depth shadow, chrome and edge highlight layered in one
    /// grid that NavigationTranslate moves. The chrome has three rows: the brand with the pin
    /// button, the eight page buttons in the star row, and a footer.
    /// </summary>
    private Grid BuildMotionNavigation()
    {
        NavigationTranslate = new TranslateTransform();
        NavigationBoundaryShadow = new DropShadowEffect();
        // The shadow effect sits on its own border, the first child, so it renders beneath the
        // chrome.
        NavigationDepthShadow = new Border { Effect = NavigationBoundaryShadow };

        PinNavigationIcon = new EngineeringIcon();
        PinNavigationButton = ClickButton(PinNavigationIcon, PinNavigation_Click);
        NavigationBrand = new Grid();
        NavigationBrand.Children.Add(PinNavigationButton);

        // A second set of the same eight page buttons, separate from the rail's set.
        HomeNav = NavigationButton(AppPage.Home);
        ImportNav = NavigationButton(AppPage.Import);
        MechanicalNav = NavigationButton(AppPage.Mechanical);
        ElectricalNav = NavigationButton(AppPage.Electrical);
        QuantitySurveyNav = NavigationButton(AppPage.QuantitySurvey);
        PricingNav = NavigationButton(AppPage.Pricing);
        VariationOrdersNav = NavigationButton(AppPage.VariationOrders);
        ExportNav = NavigationButton(AppPage.Export);
        NavigationItemsPanel = Stack(
            Orientation.Vertical,
            HomeNav,
            ImportNav,
            MechanicalNav,
            ElectricalNav,
            QuantitySurveyNav,
            PricingNav,
            VariationOrdersNav,
            ExportNav);

        NavigationFooter = new Border();

        var chromeLayout = new Grid();
        chromeLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        chromeLayout.RowDefinitions.Add(new RowDefinition());
        chromeLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(chromeLayout, NavigationBrand, 0, 0);
        Place(chromeLayout, NavigationItemsPanel, 1, 0);
        Place(chromeLayout, NavigationFooter, 2, 0);
        NavigationChrome = new Border { Child = chromeLayout };
        // Not hit-testable, so although it is the top layer, pointer input passes through it to
        // the chrome and buttons below.
        NavigationEdgeHighlight = new Border { IsHitTestVisible = false };

        // Left alignment keeps the panel at its own width at the column's left edge rather than
        // stretching it. The render transform then moves it after layout.
        MotionNavigation = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = NavigationTranslate
        };
        // Entry and exit over any layer of the panel go to these two handlers.
        MotionNavigation.MouseEnter += MotionNavigation_MouseEnter;
        MotionNavigation.MouseLeave += MotionNavigation_MouseLeave;
        MotionNavigation.Children.Add(NavigationDepthShadow);
        MotionNavigation.Children.Add(NavigationChrome);
        MotionNavigation.Children.Add(NavigationEdgeHighlight);
        return MotionNavigation;
    }

    /// <summary>
    /// Builds the context drawer that sits over the workspace column. It has three rows: a close
    /// button with the rate caption, a scrolling column holding the pricing context, the price
    /// analysis and an occurrences host, and a row with find-cost and more buttons.
    /// </summary>
    private Border BuildContextDrawer()
    {
        DrawerTranslate = new TranslateTransform();
        DrawerRateCaption = new TextBlock();

        PricingContext = new PricingContextControl();
        EngineeringPricingInsight = new EngineeringPriceAnalysisControl();
        DrawerOccurrencesHost = new ContentControl();
        // Only the middle, star row scrolls; the top and bottom rows stay fixed.
        SourceDrawerScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Stack(Orientation.Vertical, PricingContext, EngineeringPricingInsight, DrawerOccurrencesHost)
        };

        var drawerLayout = new Grid();
        drawerLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        drawerLayout.RowDefinitions.Add(new RowDefinition());
        drawerLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(
            drawerLayout,
            Stack(Orientation.Vertical, ClickButton(null, CloseDrawer_Click), DrawerRateCaption),
            0,
            0);
        Place(drawerLayout, SourceDrawerScrollViewer, 1, 0);
        Place(
            drawerLayout,
            Stack(Orientation.Horizontal, ClickButton(null, DrawerFindCost_Click), ClickButton(null, DrawerMore_Click)),
            2,
            0);

        // The drawer lies over the workspace column and stays closed until OpenSourceDrawer.
        ContextDrawer = new Border
        {
            RenderTransform = DrawerTranslate,
            Child = drawerLayout,
            Visibility = Visibility.Collapsed
        };
        return ContextDrawer;
    }

    /// <summary>
    /// Every navigation button is a RadioButton, so the buttons in one panel act as a group where
    /// only one is checked at a time. Its content is the row SetNavText fills: a row panel whose
    /// nested panel holds the label.
    /// </summary>
    private RadioButton NavigationButton(AppPage page)
    {
        // Builds one navigation button. The Tag is the enum member name, so
        // NavigationButton(AppPage.Mechanical) carries Tag "Mechanical", matching the Tag strings
        // the discipline pages pass. The label TextBlock starts empty.
        var button = new RadioButton
        {
            Tag = page.ToString(),
            Content = Stack(Orientation.Horizontal, Stack(Orientation.Vertical, new TextBlock()))
        };
        // Click is handled rather than Checked, so the handler also runs when an already-checked
        // button is clicked again, but not when IsChecked is set from code.
        button.Click += SidebarNav_Click;
        return button;
    }

    /// <summary>
    /// Creates a button with the given content (which may be null) and a Tag that stays null unless
    /// one is given. The caller places the returned button.
    /// </summary>
    private static Button ClickButton(object? content, RoutedEventHandler handler, string? tag = null)
    {
        var button = new Button { Content = content, Tag = tag };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// A breakdown search box: every keystroke sets the discipline's search text, which filters the
    /// worksheet.
    /// </summary>
    private static TextBox SearchBox(string searchText)
    {
        var box = new TextBox();
        // TextBox.Text binds two-way but by default updates its source only when focus leaves.
        // PropertyChanged sends every keystroke to the named property on the DataContext.
        box.SetBinding(TextBox.TextProperty, new Binding(searchText) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return box;
    }

    /// <summary>
    /// A breakdown work-stage filter: the view model's stage options, shown in the current
    /// language; the chosen option's stage (null for All Stages) is the discipline's filter.
    /// </summary>
    private ComboBox WorkStageCombo(string stageFilter)
    {
        // Builds the item template in code: a TextBlock showing each option's DisplayName passed
        // through a WorkStageUiConverter made with _localization. Each combo gets its own
        // converter.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(WorkStageFilterOption.DisplayName)) { Converter = new WorkStageUiConverter(_localization) });
        // With this path, the selected value is the option's Value rather than the option object.
        var combo = new ComboBox { SelectedValuePath = nameof(WorkStageFilterOption.Value), ItemTemplate = new DataTemplate { VisualTree = text } };
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainViewModel.WorkStageOptions)));
        // No Mode is set, but Selector.SelectedValue binds two-way by default. A choice writes its
        // Value into the named filter property, and a change to that property selects the matching
        // option.
        combo.SetBinding(ComboBox.SelectedValueProperty, new Binding(stageFilter));
        return combo;
    }

    /// <summary>
    /// Creates a menu item that gets only a click handler and an optional Tag here, with no header.
    /// </summary>
    private static MenuItem ClickMenuItem(RoutedEventHandler handler, string? tag = null)
    {
        var item = new MenuItem { Tag = tag };
        item.Click += handler;
        return item;
    }

    /// <summary>
    /// Adds the elements in argument order. WPF refuses to add an element that already has a
    /// parent, so each element can go into only one Stack or grid.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, params UIElement[] elements)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var element in elements)
        {
            panel.Children.Add(element);
        }

        return panel;
    }

    /// <summary>
    /// Sets the Grid.Row and Grid.Column attached properties and then adds the element. Spans must
    /// be set by the caller, as InitializeComponent does. An index past the last definition is
    /// clamped by Grid to the last row or column, and a grid without definitions has one implicit
    /// cell.
    /// </summary>
    private static void Place(Grid grid, UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static void AddInColumns(Grid grid, params UIElement[] elements)
    {
        foreach (var element in elements)
        {
            // Each element appends one Auto column and goes into that new column, at index Count -
            // 1, in row 0. On an empty footer grid, for example, the dot lands in column 0, the
            // status text in 1, the progress text in 2 and cancel in 3. With no elements, the grid
            // is left unchanged.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Place(grid, element, 0, grid.ColumnDefinitions.Count - 1);
        }
    }
}
