using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Persistence;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using System.IO;
using System.Threading;
using Microsoft.Win32;
namespace RenriRio.Wpf;

public partial class MainWindow
{
    // Holds the current application preferences.
    private ApplicationPreferences preferences = new(false, "default", true, true, true, true, true);

    // Declares SettingsLifetime alongside the owning type so contributors can audit the domain contract directly.
    private readonly CancellationTokenSource settingsLifetime = new();

    // Stores bookmark delay so the related feature can continue without shared-field coupling.
    private readonly DispatcherTimer bookmarkDelay = new() { Interval = TimeSpan.FromMilliseconds(900) };

    // Keeps active reply mailbox observable while the view follows the view model state.
    private string activeReplyMailbox = "";

    // Keeps connection state observable while the view follows the view model state.
    private string replyConnectionState = "permission";

    // Waits for wake asynchronously while keeping the owning object responsive.
    private readonly SemaphoreSlim replyWake = new(0, 1);

    // Receives work from a lightweight queue when an item is completed.
    private readonly Dictionary<DataGrid, ComplexBreakdownWorkspaceControl> _complexWorkspaces = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly Dictionary<DataGrid, Button> _complexWorkspaceMenus = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly Dictionary<(DataGrid Grid, bool Montage), ContextMenu> _complexActionMenus = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly List<Action> _complexToolbarLocalization = new();

    // Keeps descriptive context visible for each header band while collection values can change without overwriting localized captions.
    private readonly Dictionary<DataGrid, Action> _refreshHeaderBands = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly List<Action> _homeChromeRestore = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly List<FrameworkElement> _staticEngineeringLayers = new();

    // Keeps native deactivation task so the release cleanup has an explicit owner.
    private Task _nativeDeactivationTask = Task.CompletedTask;

    // Keeps quantity survey navigation versions so the release cleanup has an explicit owner.
    private readonly Dictionary<DataGrid, int> qsNavigationVersions = new();

    // Keeps quick drop lifetime so the release cleanup has an explicit owner.
    private readonly CancellationTokenSource quickDropLifetime = new();

    // Keeps main bridge pipe so the release cleanup has an explicit owner.
    private readonly string mainBridgePipe = MainSessionDiscovery.MainPipe;

    // Receives work from a lightweight queue when an item is completed.
    private readonly Queue<QuickDropRequest> quickDropQueue = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly Dictionary<Guid, JobRecord> quickDropResults = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly List<Action> _quotationChromeRestore = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly List<(TextBlock Label, string English, string Arabic)> _tenderLabels = new();

    // Keeps tender controls available to the responsive BOQ layout without relying on parser declaration order.
    private readonly Dictionary<DataGrid, TenderRateBuildUpControl> _tenderRates = new();

    // Keeps tender controls available to the responsive BOQ layout without relying on parser declaration order.
    private readonly Dictionary<DataGrid, TenderAnalysisWorkspaceControl> _tenderAnalyses = new();

    // Keeps tender controls available to the responsive BOQ layout without relying on parser declaration order.
    private readonly Dictionary<DataGrid, StackPanel> _tenderFilters = new();

    // Keeps tender controls available to the responsive BOQ layout without relying on parser declaration order.
    private readonly Dictionary<DataGrid, DataGridColumn> _tenderDescriptions = new();

    // Keeps tender controls available to the responsive BOQ layout without relying on parser declaration order.
    private readonly Dictionary<DataGrid, Button> _tenderBuildButtons = new();

    // Receives work from a lightweight queue when an item is completed.
    private readonly List<(MepDiscipline Discipline, string Text, TextBlock Label)> _contextCaptions = new();

    // Gates language initializing so the related work only runs when its required data is ready.
    private bool _languageInitializing = true;

    // Coordinates media failure so shared state changes stay consistent.
    private string _homeHeroMediaFailure = string.Empty;

    // Holds back history in FIFO order so related background work remains ordered.
    private readonly Stack<NavigationSnapshot> _backHistory = new();

    // Holds forward history in FIFO order so related background work remains ordered.
    private readonly Stack<NavigationSnapshot> _forwardHistory = new();

    // Declares navigation close timer alongside the owning type so contributors can audit the domain contract directly.
    private readonly DispatcherTimer _navigationCloseTimer = new() { Interval = TimeSpan.FromMilliseconds(140) };

    // Refreshes while the window is active so a revoked or expired access state cannot remain usable indefinitely.
    private readonly DispatcherTimer _commercialAccessRefreshTimer = new() { Interval = TimeSpan.FromMinutes(1) };

    // Cancels the active-window monitor when the shell closes.
    private readonly CancellationTokenSource _commercialAccessMonitorLifetime = new();

    // Exposes windowStateBeforeBreakdownFullScreen through the owning type.
    private WindowState _windowStateBeforeBreakdownFullScreen = WindowState.Maximized;

    // Records when first commercial activation is initialized.
    private bool _firstCommercialActivation = true;

    // Receives work from a lightweight queue when an item is completed.
    private readonly Dictionary<DataGrid, HashSet<Guid>> _collapsedBreakdownItemIds = new();

    // Tracks viewport request version independently so stale asynchronous requests cannot overwrite a newer import or filter.
    private readonly Dictionary<DataGrid, int> _breakdownViewportRequestVersion = new();

    // Connects shell to the host workflow.
    public MainWindow(
        MainViewModel viewModel,
        IKnowledgeRepository knowledgeRepository,
        KnowledgeMatcher knowledgeMatcher,
        LocalizationService localization,
        ICostDatabase costDatabase,
        ICostImportPreviewService costPreviewService,
        ITenderWorkbookAnalyzer tenderAnalyzer,
        IUserInteraction interaction,
        QuotationTemplateExporter quotationExporter,
        SupplierQuotationWorkbookImporter quotationImporter,
        IProjectRegistryService projectRegistry,
        IProjectDiscoveryService projectDiscovery,
        IProjectContextService projectContext,
        Task optionalServicesReady,
        Wpf.CommercialAccess.ICommercialAccessRuntime? commercialAccess = null,
        IBoqSemanticAnalyzer? semanticAnalyzer = null)
    {
        _viewModel = viewModel;
        _knowledgeRepository = knowledgeRepository;
        _knowledgeMatcher = knowledgeMatcher;
        _localization = localization;
        _costDatabase = costDatabase;
        _costPreviewService = costPreviewService;
        _tenderAnalyzer = tenderAnalyzer;
        _quotationExporter = quotationExporter;
        _quotationImporter = quotationImporter;
        _optionalServicesReady = optionalServicesReady;
        _semanticAnalyzer = semanticAnalyzer;
        _interaction = interaction;
        _projectRegistry = projectRegistry;
        _projectDiscovery = projectDiscovery;
        _projectContext = projectContext;

        // The optional runtime argument wins; without it the shell uses the runtime the view model
        // already holds, so both always share one access state.
        _commercialAccess = commercialAccess ?? viewModel.CommercialAccessRuntime;
        viewModel.QuotationCenterRequested += (_, _) =>
        {
            // The quotation center is created and refreshed only when navigation to Pricing
            // succeeds; a refused navigation leaves it untouched.
            if (NavigateTo(AppPage.Pricing)) EnsureQuotationCenterControl().RefreshAll();
        };
        viewModel.CommercialAccessRequested += ViewModel_CommercialAccessRequested;
        // Handlers for named elements are attached only after InitializeComponent, because
        // CostDatabaseHost and the other XAML fields are null before it runs.
        InitializeComponent();
        // Mouse and key input to the cost database host pass through the productive-workspace
        // guard before any child control sees them, since preview events tunnel from the host
        // down.
        CostDatabaseHost.PreviewMouseDown += GuardProductiveWorkspaceInput;
        CostDatabaseHost.PreviewKeyDown += GuardProductiveWorkspaceInput;
        RefreshAccountPresentation();
        InitializeShellPresentation();
        SharedOperationCard.LayoutUpdated += (_, _) =>
        {
            // Keep the progress card proportioned while WPF updates the shared right-side container.
            if (SharedOperationCard.IsVisible && IsImportWorkspaceActive)
                ImportBoqsView.FitProgressCard(SharedOperationCard);
        };
        SharedOperationCard.IsVisibleChanged += (_, _) =>
        {
            // Restore the standard layout after quick estimate progress is no longer active.
            if (!SharedOperationCard.IsVisible)
                ImportBoqsView.ResetProgressCardLayout(SharedOperationCard);
        };
        // The data context is set after the shell presentation is built, so bindings resolve
        // against the view model once the visual tree exists.
        DataContext = viewModel;
        InitializeQuickDropBridge();
        EngineeringPricingInsight.EvidenceRequested += (_, _) =>
        {
            // The evidence panel is built once per insight: a second request finds the host
            // already populated and adds nothing.
            if (EngineeringPricingInsight.Item is not null && EngineeringPricingInsight.EvidenceHost.Children.Count == 0)
                EngineeringPricingInsight.EvidenceHost.Children.Add(new EngineeringEvidencePanel(
                    _viewModel, EngineeringPricingInsight, _localization.Language == AppLanguage.Arabic));
        };
        _navigationCloseTimer.Tick += (_, _) =>
        {
            // The timer is one-shot; it is stopped first so the delayed close runs at most once
            // per leave.
            _navigationCloseTimer.Stop();
            // Pointer back over either the flyout or the rail cancels the close, so moving between
            // the two does not collapse navigation.
            if (!MotionNavigation.IsMouseOver && !SidebarRail.IsMouseOver)
                CloseMotionNavigation();
        };
        SizeChanged += (_, _) =>
        {
            // Only the visible workspace is re-laid out on resize; other pages recompute their
            // layout when they are next shown.
            if (_currentPage == AppPage.Home) UpdateHomeHeroLayout();
            else if (_currentPage is AppPage.Mechanical or AppPage.Electrical) UpdateBreakdownResponsiveLayout();
        };
        PrepareHomeHeroMedia();
        InitializeAnalysisNavigation();

        // Controls poll or commit currency changes so values remain synchronized after an edit or import.
        _viewModel.CurrencyChanged += (_, _) => Dispatcher.Invoke(RefreshBreakdownCurrencyHeaders);
        // The selector is set while _languageInitializing is still true, so its change handler can
        // tell this start-up assignment from a user choice.
        ShellLanguageSelector.LanguageSelected += (_, language) => { if (!_languageInitializing) _localization.SetLanguage(language); };
        ShellLanguageSelector.SelectedLanguage = localization.Language;
        _languageInitializing = false;
        ExportWorkspace.ConfigureLocalization(localization);
        // Language, currency and workspace events may arrive off the UI thread, so each handler
        // marshals onto the dispatcher before touching controls.
        _localization.LanguageChanged += (_, _) => Dispatcher.Invoke(ApplyShellLocalization);
        _viewModel.WorkspaceChanged += (_, _) => Dispatcher.Invoke(() =>
        {
            // A workspace change resets the source workspaces and refreshes only the secondary
            // workspaces that already exist; unbuilt ones are left to build fresh.
            ResetSourceWorkspaces();
            _quotationCenterControl?.RefreshAll();
            if (_variationOrdersInitialized) VariationOrdersWorkspace.RefreshAll();
        });
        _viewModel.NavigationRequested += ViewModel_NavigationRequested;
        _viewModel.QuantitySurveyReady += (_, _) =>
        {
            NavigateTo(AppPage.QuantitySurvey);
            QuantitySurveyWorkspace.ShowImportedData();
        };
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        ContentRendered += MainWindow_ContentRendered;
        Loaded += async (_, _) =>
        {
            // The flag keeps the scan to one run even if Loaded fires again after the window is
            // re-parented.
            if (_startupProjectScanStarted) return;
            _startupProjectScanStarted = true;
            // Demo access never scans registered project folders.
            if (_commercialAccess.CurrentSnapshot.Access == Wpf.CommercialAccess.CommercialAccessKind.Demo) return;
            // Yielding at background priority lets the first frame render before the registry is
            // read; the window may close meanwhile, hence the IsLoaded check.
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (!IsLoaded) return;
            // A set value of ScanRegisteredRootsOnStartup takes precedence; only null falls back
            // to the saved registry setting, which also needs at least one root.
            var startupScanEnabled = ScanRegisteredRootsOnStartup;
            if (startupScanEnabled is null)
            {
                var registry = await _projectRegistry.LoadAsync();
                startupScanEnabled = registry.Settings.ScanAtStartup && registry.Roots.Count > 0;
            }
            if (startupScanEnabled == true) await RescanConnectedRootsAsync(offerNewProjects: true);
        };
        ResetSourceWorkspaces();
        // Home is shown first without recording history or animation, so Back has nothing to
        // return to on start-up.
        NavigateTo(AppPage.Home, false, false);
        ApplyShellLocalization();
        InitializeCommercialAccessMonitoring();
        InitializeApplicationSettings();
        Closed += (_, _) =>
        {
            // Closing cancels background discovery and evidence validation and releases the video
            // file so nothing keeps running after the window is gone.
            _projectDiscoveryCts?.Cancel();
            _engineeringEvidenceValidation?.Cancel();
            DisposeHomeHeroMedia();
            _viewModel.DisposeEngineeringEvidence();
        };
        // The update menu item shows only when the running App has a customer update service.
        CheckUpdatesMenuItem.Visibility = System.Windows.Application.Current is App app && app.CustomerUpdates is not null
            ? Visibility.Visible : Visibility.Collapsed;

        Closing += MainWindow_Closing;
    }

    private async Task<CostDatabaseControl> EnsureCostDatabaseControlAsync()
    {
        // Cost workspaces may initialize semantic and autosaved database services after startup; wait for that startup operation.
        await _optionalServicesReady;
        if (_costDatabaseControl is not null) return _costDatabaseControl;
        _costDatabaseControl = new CostDatabaseControl(_costDatabase, _costPreviewService, _tenderAnalyzer, _viewModel, _localization);
        CostDatabaseHost.Children.Add(_costDatabaseControl);
        return _costDatabaseControl;
    }

    private QuotationCenterControl EnsureQuotationCenterControl()
    {
        if (_quotationCenterControl is not null) return _quotationCenterControl;
        // Quotation center answers to central app context, material alias history, supplier/source mapping, and template export behavior.
        _quotationCenterControl = new QuotationCenterControl(_viewModel, _localization, _interaction, _quotationExporter, _quotationImporter);
        _quotationCenterControl.WorkspaceExpansionChanged += SetQuotationWorkspaceExpanded;
        // On first use the host is moved out of its Grid and ScrollViewer into the tab directly,
        // so the quotation center gets its own scrolling instead of the outer viewer's. It runs
        // only when that exact parent chain is present.
        if (QuotationCenterHost.Parent is Grid host && host.Parent is ScrollViewer scroller && scroller.Parent is TabItem item)
        {
            host.Children.Remove(QuotationCenterHost);
            item.Content = QuotationCenterHost;
            QuotationCenterHost.Margin = new Thickness(8, 0, 8, 0);
        }
        QuotationCenterHost.Children.Add(_quotationCenterControl);
        return _quotationCenterControl;
    }

    private void EnsureVariationOrdersWorkspace()
    {
        if (_variationOrdersInitialized) return;
        VariationOrdersWorkspace.Initialize(_viewModel, _localization);
        _variationOrdersInitialized = true;
    }

    private void EnsureBreakdownEditors()
    {
        // The breakdown grids are configured once; the later steps depend on both grids already
        // being set up.
        if (_complexReady) return;
        ConfigureBreakdownGrid(MechanicalBreakdownGrid);
        ConfigureBreakdownGrid(ElectricalBreakdownGrid);
        InitializeEngineeringWorkspace();
        InitializeTenderWorkspace();
        InitializeComplexWorkspaces();
        // Tender secondary surfaces need a loaded visual tree; when this runs before Loaded they
        // are left for a later pass.
        if (IsLoaded) ModernizeTenderSecondarySurfaces();
    }

    /// <summary>
    /// This is async void, so failures are caught here and shown to the user; an escaping exception
    /// would reach the dispatcher instead.
    /// </summary>
    private async void EnsureWorkspaceReady(AppPage page)
    {
        using var timing = PipelineTiming.Measure("Workspace ready: " + page);
        try
        {
            if (page == AppPage.QuantitySurvey)
            {
                // The quantity survey view model is created once and reused, but refreshed on
                // every visit so it reflects the current workspace.
                _quantitySurveyViewModel ??= new QuantitySurveyViewModel(_viewModel, _localization);
                QuantitySurveyWorkspace.SetViewModel(_quantitySurveyViewModel);
                _quantitySurveyViewModel.Refresh();
                return;
            }
            if (page == AppPage.CostDatabase) { await EnsureCostDatabaseControlAsync(); return; }
            if (page == AppPage.Pricing) { EnsureQuotationCenterControl(); return; }
            if (page == AppPage.VariationOrders) EnsureVariationOrdersWorkspace();
        }
        catch (Exception ex)
        {
            _interaction.Info(ex.Message, "MEP RalviNo — Workspace initialization");
        }
    }

    private async void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        _firstShellFrameRendered = true;
        RefreshHomeHeroPreview();
    }

    private void PrepareHomeHeroMedia()
    {
        if (HomeHeroPreviewEnabled)
        {
            InitializeHomeHeroPreview();
            return;
        }
        try
        {
            var resource = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/MEP-Home-Hero-Infinite-Premium-White.mp4", UriKind.Absolute));
            // A missing embedded resource leaves the media unset without hiding the host; any
            // thrown error hides it.
            if (resource is null) return;
            // The media element plays from a file, so the embedded clip is extracted when missing or changed in size.
            var mediaFolder = Path.Combine(Path.GetTempPath(), "MEP RalviNo", "Media");
            Directory.CreateDirectory(mediaFolder);
            var mediaPath = Path.Combine(mediaFolder, "MEP-Home-Hero-Infinite-Premium-White-4936134E.mp4");
            // The cached file is rewritten only when absent or when its length differs from the
            // resource, so a same-length file is reused as is.
            var length = resource.Stream.Length;
            if (!File.Exists(mediaPath) || new FileInfo(mediaPath).Length != length)
            {
                // FileShare.Read lets another running instance read the clip while this one writes
                // it.
                using var target = new FileStream(mediaPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                resource.Stream.CopyTo(target);
            }
            resource.Stream.Dispose();
            HomeHeroMedia.Source = new Uri(mediaPath, UriKind.Absolute);
            // The clip is decorative, so it is muted and set to zero volume.
            HomeHeroMedia.IsMuted = true;
            HomeHeroMedia.Volume = 0;
        }
        catch
        {
            HomeHeroMediaHost.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateHomeHeroMediaPlayback(AppPage page)
    {
        if (HomeHeroPreviewEnabled)
        {
            ApplyHomeHeroPreviewChrome(page == AppPage.Home);
            RefreshHomeHeroPreview();
            return;
        }
        _homeHeroPlaybackRequested = page == AppPage.Home;
        if (_homeHeroPlaybackRequested)
        {
            StartOrResumeHomeHeroMedia();
            return;
        }
        HomeHeroMedia.Pause();
    }

    private async void HomeHeroMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Readiness is recorded only for the main media element; the surface and playback update
        // runs for any sender.
        if (ReferenceEquals(sender, HomeHeroMedia)) _homeHeroMediaReady = true;
        UpdateHomeHeroMediaSurface();
        // The short delay lets layout settle around the opened media before playback is chosen for
        // the current page; no page counts as Home.
        await Task.Delay(80);
        UpdateHomeHeroMediaPlayback(_currentPage.GetValueOrDefault());
    }

    private void HomeHeroMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, HomeHeroMedia)) return;
        // The failure text is kept and the media released, so later playback requests find it not
        // ready and do nothing.
        _homeHeroMediaFailure = e.ErrorException?.Message ?? "Unknown media failure";
        HomeHeroMediaHost.Visibility = Visibility.Collapsed;
        DisposeHomeHeroMedia();
    }

    private void StartOrResumeHomeHeroMedia()
    {
        // Playback needs both a Home request and opened media; whichever comes second starts it.
        if (!_homeHeroPlaybackRequested || !_homeHeroMediaReady) return;
        if (!_homeHeroPlaybackStarted)
        {
            // Rewinding happens only on the first start; later returns to Home resume from the
            // paused position.
            HomeHeroMedia.Position = TimeSpan.Zero;
            _homeHeroPlaybackStarted = true;
        }
        HomeHeroMedia.Play();
    }

    private void HomeHeroMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Looping continues only while Home is showing, so the clip stops at its end once another
        // page is active.
        if (!_homeHeroPlaybackRequested) return;
        _homeHeroLoopCount++;
        HomeHeroMedia.Position = TimeSpan.Zero;
        HomeHeroMedia.Play();
    }

    private void DisposeHomeHeroMedia()
    {
        _homeHeroPlaybackRequested = false;
        HomeHeroMedia.IsMuted = true;
        HomeHeroMedia.Stop();
        HomeHeroMedia.Close();
        // Clearing Source after Close lets the extracted temporary file be rewritten on a later
        // start.
        HomeHeroMedia.Source = null;
    }

    private void HomeHero_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateHomeHeroMediaSurface();
    }

    private void UpdateHomeHeroLayout()
    {
        if (HomeHeroPreviewEnabled)
        {
            RefreshHomeHeroPreview();
            return;
        }
        if (HomeHero is null) return;
        // The hero takes half the window height, held between 420 and 510; for a 900-pixel window
        // that is 450, for 1200 it is 510.
        var height = Math.Clamp(ActualHeight * 0.5, 420, 510);
        // The half-pixel tolerance avoids reassigning Height on every resize and re-triggering
        // layout.
        if (Math.Abs(HomeHero.Height - height) > 0.5) HomeHero.Height = height;
        UpdateHomeHeroMediaSurface();
    }

    private void UpdateHomeHeroMediaSurface()
    {
        if (HomeHeroMediaSurface is null || HomeHero is null) return;
        // NaN width and height return the surface to automatic sizing so its actual size reflects
        // the space available.
        HomeHeroMediaSurface.Height = double.NaN;
        HomeHeroMediaSurface.Width = double.NaN;
        HomeHeroMediaSurface.Margin = new Thickness(-24, 4, 0, 4);
        // Until the surface has been measured with a non-zero size there is nothing to fit, so the
        // frame keeps its previous size.
        if (HomeHeroMediaFrame is null || HomeHeroMediaSurface.ActualWidth <= 0 || HomeHeroMediaSurface.ActualHeight <= 0) return;
        // Fit the frame to the video aspect ratio inside the available surface.
        double videoWidth = HomeHeroMedia.NaturalVideoWidth > 0 ? HomeHeroMedia.NaturalVideoWidth : 1104d;
        double videoHeight = HomeHeroMedia.NaturalVideoHeight > 0 ? HomeHeroMedia.NaturalVideoHeight : 720d;
        var aspect = videoWidth / videoHeight;
        var width = Math.Min(HomeHeroMediaSurface.ActualWidth, HomeHeroMediaSurface.ActualHeight * aspect);
        var height = width / aspect;
        if (height > HomeHeroMediaSurface.ActualHeight)
        {
            height = HomeHeroMediaSurface.ActualHeight;
            width = height * aspect;
        }
        HomeHeroMediaFrame.Width = width;
        HomeHeroMediaFrame.Height = height;
    }

    private void ViewModel_NavigationRequested(object? sender, NavigationRequestedEventArgs e)
    {
        // Import requests win over the discipline; any discipline other than Mechanical or
        // Electrical lands on Home.
        Dispatcher.Invoke(() => NavigateTo(e.ImportWorkspace
            ? AppPage.Import
            : e.Discipline switch
            {
                MepDiscipline.Mechanical => AppPage.Mechanical,
                MepDiscipline.Electrical => AppPage.Electrical,
                _ => AppPage.Home
            }, true, true));
    }

    private void SidebarNav_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose string Tag parses as an AppPage navigate; anything else is ignored.
        if (sender is not FrameworkElement { Tag: string tag } || !Enum.TryParse(tag, out AppPage page)) return;
        // The state is Navigating during the call so motion handlers do not close the flyout
        // mid-navigation, and is then back to Open.
        _navigationState = NavigationMotionState.Navigating;
        NavigateTo(page, true, true);
        _navigationState = NavigationMotionState.Open;
    }

    private void NavigationActivationZone_MouseEnter(object sender, MouseEventArgs e)
    {
        OpenMotionNavigation();
    }

    private void SidebarRail_MouseEnter(object sender, MouseEventArgs e)
    {
        OpenMotionNavigation();
    }

    private void SidebarRail_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving restarts the 140 ms close delay rather than closing at once, so brief exits do
        // not flicker the flyout.
        _navigationCloseTimer.Stop();
        _navigationCloseTimer.Start();
    }

    private void MotionNavigation_MouseEnter(object sender, MouseEventArgs e)
    {
        _navigationCloseTimer.Stop();
        // Re-entering cancels a pending close and reopens only when the flyout is closed or
        // closing.
        if (_navigationState is NavigationMotionState.Closed or NavigationMotionState.Closing)
            OpenMotionNavigation();
    }

    private void MotionNavigation_MouseLeave(object sender, MouseEventArgs e)
    {
        _navigationCloseTimer.Stop();
        _navigationCloseTimer.Start();
    }

    private void NavigationScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CloseMotionNavigation();
    }

    private void PinNavigation_Click(object sender, RoutedEventArgs e)
    {
        // Pinning as shown here closes the motion flyout, leaving the fixed rail.
        CloseMotionNavigation();
    }
}
