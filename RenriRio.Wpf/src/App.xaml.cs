/*
 * Runs the desktop application's startup and session lifecycle. Startup first refuses to run while
 * an interrupted installation is pending, then starts the update agent, and either opens only the
 * updater window or runs the full sequence. That sequence covers single-session ownership,
 * sign-in, commercial access, storage and project selection, service wiring and main-window
 * presentation. The properties hold the session, access and update objects that later calls share.
 * Sign-out and device deactivation clear the session and relaunch the executable with
 * `--signed-out`. WriteCrashLog is the single sink for startup failures and unhandled exceptions.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Data;
using RenriRio.Infrastructure.Data.Knowledge;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Scanning;
using RenriRio.Infrastructure.Services;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Updates;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class App : Application
{
    /// <summary>
    /// Being async void, the method hands control back to the dispatcher at its first await. Any
    /// exception that escapes the inner catch cannot be observed by a caller. Exit code 2 means an
    /// installation is pending, and exit code 1 means startup failed.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Disable hardware acceleration before anything is rendered.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;

        base.OnStartup(e);

        // This check runs before any service or window is created. A half-finished installation
        // therefore never starts the rest of the application; the user only sees the warning and
        // the process exits.
        if (RenriRio.Updates.UpdateRecovery.InstallationPending(AppContext.BaseDirectory))
        {
            // Arabic is chosen only when the current UI culture's two-letter code is exactly "ar".
            // Every other culture gets the English text.
            bool arabic = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";
            RenriRio.Updates.Presentation.UpdateMessageWindow.Show(
                owner: null,
                title: arabic ? "\u064a\u0644\u0632\u0645 \u0625\u0643\u0645\u0627\u0644 \u0627\u0644\u062a\u062b\u0628\u064a\u062a" : "Installation needs to finish",
                text: arabic
                    ? "\u062a\u0648\u0642\u0641 \u062a\u062b\u0628\u064a\u062a \u0633\u0627\u0628\u0642 \u0642\u0628\u0644 \u0627\u0643\u062a\u0645\u0627\u0644\u0647. \u0628\u064a\u0627\u0646\u0627\u062a\u0643 \u0645\u062d\u0641\u0648\u0638\u0629 \u0641\u064a \u0645\u0648\u0642\u0639\u0647\u0627 \u0627\u0644\u0645\u0639\u062a\u0627\u062f. \u0623\u0639\u062f \u062a\u0634\u063a\u064a\u0644 \u062d\u0632\u0645\u0629 \u0627\u0644\u062a\u062b\u0628\u064a\u062a \u0627\u0644\u0645\u0648\u062b\u0642\u0629 \u0644\u0644\u0625\u0635\u062f\u0627\u0631 \u0646\u0641\u0633\u0647 \u0623\u0648 \u0625\u0635\u062f\u0627\u0631 \u0623\u062d\u062f\u062b\u060c \u0623\u0648 \u062a\u0648\u0627\u0635\u0644 \u0645\u0639 \u0627\u0644\u062f\u0639\u0645. \u0644\u0627 \u062a\u062d\u0630\u0641 \u0645\u0644\u0641\u0627\u062a \u0627\u0644\u0627\u0633\u062a\u0639\u0627\u062f\u0629."
                    : "A previous installation stopped before completion. Your data remains in its usual location. Run the verified installer for the same or a newer version, or contact support. Keep the recovery files.",
                isArabic: arabic,
                tone: RenriRio.Updates.Presentation.UpdateMessageTone.Warning);
            // Exit code 2 is reserved for the pending-installation case, which keeps it separate
            // from code 1 used for startup failures below.
            Shutdown(2);
            return;
        }
        // The receipt is taken outside the try so that the finally can dispose it on every path,
        // including the updater-mode return and the early shutdowns. It is only Set after the
        // shell and background initialization have completed.
        var updateStartupReceipt = RenriRio.Updates.UpdateRecovery.TakeStartupReceipt();

        try
        {
            // The update agent is created before the mode split, so updater mode and normal mode
            // share one instance. The Exit handler calls OnApplicationExit before Dispose, in that
            // order.
            CustomerUpdates = new CustomerUpdateAgent();
            Exit += (_, _) =>
            {
                CustomerUpdates.OnApplicationExit();
                CustomerUpdates.Dispose();
            };
            CustomerUpdates.Start();

            // Updater mode: `--check-for-updates` starts only the updater, never
            // the estimating shell.
            if (e.Args.Length == 1 && e.Args[0] == "--check-for-updates")
            {
                // In updater mode the process lives exactly as long as the update window.
                // CheckAsync is started without being awaited, so OnStartup returns while the
                // check runs.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow = new UpdateWindow(CustomerUpdates);
                MainWindow.Show();
                CustomerUpdates.CheckAsync();
                return;
            }

            // Explicit shutdown stops the sign-in and commercial dialogs from ending the
            // application when they close, because each one briefly becomes MainWindow. The mode
            // is switched to OnMainWindowClose only after the main shell is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The value stays null until storage is resolved. The dispatcher handler captures this
            // variable rather than its value, so error dialogs are localized once it has been
            // assigned.
            LocalizationService? startupLocalization = null;

            // With no localization service yet, the English source text is shown unchanged.
            static string LocalizeStartupMessage(LocalizationService? loc, string text) =>
                loc?.TranslateMessage(text) ?? text;

            // UI-thread exceptions are logged and reported, and then marked handled so the
            // application keeps running instead of terminating.
            DispatcherUnhandledException += (_, args) =>
            {
                WriteCrashLog(args.Exception, "DispatcherUnhandledException");
                ModernDialogWindow.ShowMessage(
                    MainWindow,
                    LocalizeStartupMessage(startupLocalization, "The operation could not be completed. Technical details were written to the application log."),
                    LocalizeStartupMessage(startupLocalization, "MEP RalviNo — Unexpected error"),
                    MepDialogTone.Error,
                    startupLocalization?.Language ?? AppLanguage.English);
                args.Handled = true;
            };
        // Also log exceptions that escape to the runtime or remain unobserved in tasks.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Runtime-level throws can carry a non-Exception object. Such an object is wrapped so
            // the crash log still records its string form.
            WriteCrashLog(
                args.ExceptionObject as Exception
                    ?? new InvalidOperationException($"Unhandled runtime object: {args.ExceptionObject}"),
                $"AppDomain.UnhandledException (terminating={args.IsTerminating})");
        };
        // SetObserved stops a faulted, unawaited task from escalating once it has been logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog(args.Exception, "TaskScheduler.UnobservedTaskException");
            args.SetObserved();
        };

            try
            {
                // The preferences file is bound to the default storage root here, before any
                // switch to preview storage below. The language preference is therefore always
                // read from the real root.
                var storage = AppStorageOptions.CreateDefault();
                startupLocalization = new LocalizationService(
                    new UserPreferencesStore(Path.Combine(storage.RootFolder, "user-preferences.json")));
                // When ownership is not granted, the process shuts down before any window is
                // shown. The Release handler is registered only after ownership succeeds.
                var ownsRunningSession = await AppActivation.OwnSessionAsync(e.Args);
                if (!ownsRunningSession)
                {
                    Shutdown();
                    return;
                }
                Exit += (_, _) => AppActivation.Release();

                CommercialAccessActionKind? pendingCheckoutAction = null;
                // One coordinator serves session restore, the device-bound authorizer, commercial
                // access and the account profile. Its Exit handler uses a null-conditional call
                // because the property is nullable.
                AuthenticationSessions = new AuthenticationSessionCoordinator(
                    CustomerProductionComposition.Current.CreateAuthenticationClient(),
                    CustomerProductionDesktopConfiguration.CreateCredentialStore());
                Exit += (_, _) => AuthenticationSessions?.Dispose();
                // RestartAtAuthenticationGate relaunches with `--signed-out`. The new process
                // therefore skips silent restore and goes straight to the sign-in screen.
                if (!e.Args.Contains("--signed-out", StringComparer.Ordinal))
                {
                    CurrentAuthenticationSession = await AuthenticationSessions.RestoreForStartupAsync(
                        HttpAuthenticationClient.CurrentAppVersion);
                }
                AuthenticationWindow? authenticationWindow = null;
                // No restored session means a modal sign-in window is required before anything
                // else can continue.
                if (CurrentAuthenticationSession is null)
                {
                    pendingCheckoutAction = CommercialAccessActionKind.SignIn;
                    authenticationWindow = new AuthenticationWindow(
                        startupLocalization,
                        AuthenticationSessions,
                        pendingCheckoutAction == CommercialAccessActionKind.CreateAccount
                            ? AuthenticationScreen.CreateAccount
                            : AuthenticationScreen.SignIn);
                    // The coordinator's restore error code, if any, is passed to the window so it
                    // can explain why the saved session was not reused.
                    authenticationWindow.ShowStartupRecoveryMessage(
                        AuthenticationSessions.StartupRestoreErrorCode);
                    // The window is made MainWindow only while the dialog is open, and the
                    // property is cleared afterwards so the later main shell can take it over.
                    MainWindow = authenticationWindow;
                    bool? loggedIn = authenticationWindow.ShowDialog();
                    // Startup stops unless the dialog returned true with a session, or the user
                    // asked for review-only access.
                    if ((loggedIn != true
                        || authenticationWindow.Session is null)
                        && !authenticationWindow.ReviewOnlyRequested)
                    {
                        Shutdown();
                        return;
                    }
                    CurrentAuthenticationSession = authenticationWindow.Session;
                    MainWindow = null;
                }

                // The device-bound authorizer exists only with a session. It gates the remote
                // semantic booster created further down.
                if (CurrentAuthenticationSession is not null)
                {
                    SemanticRequestAuthorizer = new DeviceBoundRequestAuthorizer(
                        AuthenticationSessions,
                        CustomerProductionDesktopConfiguration.CreateDeviceIdentity());
                }
                Exit += (_, _) => SemanticRequestAuthorizer?.Dispose();

                Microsoft.Win32.PowerModeChangedEventHandler? suspendHandler = null;
                // A missing coordinator becomes a non-retryable authentication error. Like the
                // missing-session throw on ownerUserId, it lands in the startup catch, which logs
                // it and shows the startup error dialog.
                var sessions = AuthenticationSessions
                    ?? throw new AuthenticationUiException("service_unavailable", retryable: false);
                // Usage completions are journalled under the commercial journal root and not under
                // the data root. The two delegates read the coordinator's current session each
                // time they are called, so they follow later sign-outs and refreshes.
                CommercialAccess = new CommercialAccessRuntime(
                    CustomerProductionComposition.Current.CreateCommercialAccessClient(sessions),
                    usageCompletionsPath: Path.Combine(
                        CustomerProductionDesktopConfiguration.CommercialJournalRoot,
                        "usage-completions.v1.bin"),
                    dataRootPath: storage.RootFolder,
                    ownerUserId: CurrentAuthenticationSession?.User.Id
                        ?? throw new AuthenticationUiException("session_invalid", retryable: false),
                    hasActiveCalculationOperation: () => sessions.CurrentSession is not null,
                    serverAccessExpiresAt: () => sessions.CurrentSession?.AccessExpiresAt);
                Exit += (_, _) => CommercialAccess?.Dispose();
                // The runtime is initialized before CurrentSnapshot is read below, so the
                // entry-screen decision is based on the initialized state.
                await ((CommercialAccessRuntime)CommercialAccess).InitializeForStartupAsync();
                // On system suspend the cached access is invalidated. The Exit handler removes the
                // subscription because SystemEvents is a static event source that would otherwise
                // keep referencing the handler.
                suspendHandler = (_, eventArgs) =>
                {
                    if (eventArgs.Mode == Microsoft.Win32.PowerModes.Suspend)
                        (CommercialAccess as CommercialAccessRuntime)?.InvalidateForSuspend();
                };
                Microsoft.Win32.SystemEvents.PowerModeChanged += suspendHandler;
                Exit += (_, _) => Microsoft.Win32.SystemEvents.PowerModeChanged -= suspendHandler;

                // ChooseAccess and ProInactive each map to an entry screen. Any other access kind
                // yields null, and no commercial dialog is shown.
                CommercialAccessScreen? commercialScreen =
                    CommercialAccess.CurrentSnapshot.Access switch
                    {
                        CommercialAccessKind.ChooseAccess => CommercialAccessScreen.ChooseAccess,
                        CommercialAccessKind.ProInactive => CommercialAccessScreen.FeatureLockedProRequired,
                        _ => null
                    };
                string? commercialEntryError = null;
                // A pending preview or purchase action is executed right away. The continuation's
                // next screen replaces the entry screen, falling back to ChooseAccess, and a
                // failure's public error code is handed to the window.
                if (CommercialAccess.CurrentSnapshot.Access == CommercialAccessKind.ChooseAccess &&
                    pendingCheckoutAction is CommercialAccessActionKind.StartFreePreview or
                        CommercialAccessActionKind.StartProPurchase)
                {
                    var continuation = await CommercialAccess.ExecuteAsync(
                        new CommercialAccessCommand(
                            CommercialAccessScreen.ChooseAccess,
                            pendingCheckoutAction.Value,
                            CommercialAccess.CreatePresentationContext()),
                        CancellationToken.None);
                    commercialScreen = continuation.NextScreen ?? CommercialAccessScreen.ChooseAccess;
                    if (!continuation.Succeeded)
                        commercialEntryError = continuation.PublicErrorCode;
                }
                // The commercial dialog is modal. If access is still ChooseAccess afterwards and
                // no checkout is pending, the user made no choice and the application exits.
                if (commercialScreen is CommercialAccessScreen entryScreen)
                {
                    var commercialWindow = new CommercialAccessWindow(
                        startupLocalization, CommercialAccess,
                        CommercialAccess.CreatePresentationContext(), entryScreen);
                    commercialWindow.ReportEntryError(commercialEntryError);
                    MainWindow = commercialWindow;
                    commercialWindow.ShowDialog();
                    MainWindow = null;
                    if (CommercialAccess.CurrentSnapshot.Access == CommercialAccessKind.ChooseAccess &&
                        !CommercialAccess.CreatePresentationContext().HasPendingCheckout)
                    {
                        Shutdown();
                        return;
                    }
                }

                var localizationService = startupLocalization;

                // From here on, the non-null local is used instead of the nullable property.
                var commercialAccess = CommercialAccess ?? throw new InvalidOperationException("Commercial access was not initialized.");
                // The free preview uses a temporary folder per process, such as
                // %TEMP%\MEP-RalviNo\Demo\4812 for process 4812. Concurrent previews never
                // share data, and the real data root is not touched. Seed and template folders are
                // kept.
                if (commercialAccess.CurrentSnapshot.Access == CommercialAccessKind.Demo)
                {
                    // The free preview keeps its data in a per-process temporary folder.
                    var previewRoot = Path.Combine(
                        Path.GetTempPath(), "MEP-RalviNo", "Demo",
                        Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                    // Every service constructed below from storage (registry, repository,
                    // templates, knowledge and cost databases) uses the preview root. The
                    // preferences store bound earlier does not.
                    storage = new AppStorageOptions(previewRoot,
                        Path.Combine(previewRoot, "Data", "mep-ralvino.db"),
                        storage.SeedDataFolder, storage.TemplateFolder);
                }
                // The initial identity has only name and company. BindAccountProfile then replaces
                // it with the full profile from the account service.
                var authenticatedForIdentity = CurrentAuthenticationSession?.User
                    ?? throw new AuthenticationUiException("session_invalid", retryable: false);
                var initialIdentity = new EngineerIdentity(
                    authenticatedForIdentity.FullName,
                    authenticatedForIdentity.CompanyName);
                var identityContext = new EngineerIdentityContext(initialIdentity);
                BindAccountProfile(identityContext);

                var registry = new ProjectRegistryService(storage);
                var discovery = new ProjectDiscoveryService();
                var projectContext = new ProjectContextService();
                // The taxonomy and both discipline price catalogs load on the thread pool while
                // the registry and repository load. The result is awaited only when the view model
                // needs it.
                var referenceCatalogLoad = Task.Run(() =>
                    (EmbeddedReferenceCatalog.LoadTaxonomy(),
                     EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Mechanical),
                     EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Electrical)));
                // The registry snapshot provides the current project id, which the repository must
                // be pointed at before InitializeAsync.
                var registrySnapshot = await registry.LoadAsync();

                var repository = new SqliteProjectRepository(storage);
                repository.UseProject(registrySnapshot.CurrentProjectId);
                await repository.InitializeAsync();

                var workbookProbe = new OpenXmlWorkbookProbeService();
                var interaction = new WpfUserInteraction(localizationService!);
                var exporter = new QuotationTemplateExporter();
                var supplierImporter = new SupplierQuotationWorkbookImporter();
                var reportExporter = new WorkbookReportExporter();
                var semanticAnalyzer = ProductionSemanticAccess.Create();
                // The remote booster is built only when a device-bound authorizer exists, so
                // without a session the analyzer runs with a null booster.
                var semanticBooster = SemanticRequestAuthorizer is null
                    ? (CompanyTemplateBooster?)null
                    : new CompanyTemplateBooster(
                        ProductionSemanticAccess.CreateRemote(
                            CustomerProductionComposition.Current.RequireApprovedGatewayOrigin(),
                            SemanticRequestAuthorizer.AuthorizeAsync),
                        ProjectPrivacyPolicy.ForRoot(storage.RootFolder));
                // Analyzer profiles are kept in CustomBreakdownTemplates\Profiles under the
                // storage root, beside the templates the service manages.
                var customBreakdownService = new CustomBreakdownTemplateService(
                    storage.RootFolder,
                    new CustomBreakdownTemplateAnalyzer(
                        workbookProbe, semanticAnalyzer,
                        Path.Combine(storage.RootFolder, "CustomBreakdownTemplates", "Profiles"),
                        semanticBooster));
                var fullTenderPackageExporter = new FullTenderPackageExporter(
                    reportExporter, exporter, workbookProbe, customBreakdownService);

                var (taxonomy, mechanicalCatalog, electricalCatalog) = await referenceCatalogLoad;
                var viewModel = new MainViewModel(
                    interaction,
                    repository,
                    workbookProbe,
                    new FileSystemPackageFileEnumerator(),
                    taxonomy,
                    mechanicalCatalog,
                    electricalCatalog,
                    reportExporter,
                    exporter,
                    new BuildingBoqExporter(workbookProbe),
                    fullTenderPackageExporter,
                    customBreakdownService,
                    semanticAnalyzer,
                    identityContext,
                    commercialAccess);
                // The view model is initialized before the legacy check because that check reads
                // State.RootFolder.
                await viewModel.InitializeAsync();

                // Register the existing data folder as the first project when none is registered yet.
                if (commercialAccess.CurrentSnapshot.Access != CommercialAccessKind.Demo &&
                    registrySnapshot.Projects.Count == 0 &&
                    Directory.Exists(viewModel.State.RootFolder))
                {
                    var legacyCandidate = await discovery.InspectProjectAsync(
                        viewModel.State.RootFolder,
                        Path.GetDirectoryName(viewModel.State.RootFolder) ?? viewModel.State.RootFolder);
                    var registered = await registry.RegisterAsync(new[] { legacyCandidate });
                    // Single throws unless registration returns exactly one project. That
                    // exception then goes to the startup catch.
                    var legacyProject = registered.Single();
                    await registry.SetCurrentProjectAsync(legacyProject.ProjectId);
                    repository.UseProject(legacyProject.ProjectId);
                    viewModel.State.ProjectId = legacyProject.ProjectId;
                    viewModel.State.ProjectName = legacyProject.DisplayName;
                    await repository.SaveAsync(viewModel.State);
                    registrySnapshot = await registry.LoadAsync();
                }

                // If the current id matches no registered project, the project context stays
                // inactive.
                var selectedProject = registrySnapshot.Projects.FirstOrDefault(project =>
                    project.ProjectId == registrySnapshot.CurrentProjectId);
                if (selectedProject is not null)
                    projectContext.Activate(selectedProject);
                var knowledgeRepository = new SqliteKnowledgeRepository(storage.KnowledgeDatabasePath);
                var knowledgeMatcher = new KnowledgeMatcher(knowledgeRepository);
                // The cost database shares the same matcher instance as the knowledge repository,
                // so both use one matching state.
                var costDatabase = new SqliteCostDatabase(storage.DatabasePath, knowledgeMatcher);
                var analyticalEngineReady = true;
                // RunContinuationsAsynchronously keeps the TrySetResult call on the dispatcher
                // from running the awaiting initialization inline on the UI thread.
                var shellPresented = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Because analyticalEngineReady is true, this branch always produces the Task.Run
                // that waits for the shell to be presented and then initializes the knowledge
                // repository and, after it, the cost database.
                var backgroundInitialization = analyticalEngineReady
                    ? Task.Run(async () =>
                    {
                        // Keep first paint deterministic; expensive knowledge and
                        // database initialization begins only after the shell is presented.
                        await shellPresented.Task.ConfigureAwait(false);
                        await knowledgeRepository.InitializeAsync();
                        await costDatabase.InitializeAsync();
                    })
                    : Task.CompletedTask;
                var documentCache = Path.Combine(storage.RootFolder, "DocumentCache");
                var localModels = new LocalModelManager(storage.RootFolder);
                // Two OCR providers, an embedded analyzer and a local-model provider all share one
                // document cache folder under the storage root.
                var documentIntelligence = new PriceListDocumentIntelligenceService(
                    new IDocumentOcrProvider[]
                    {
                        new PaddleOcrProvider(localModels, documentCache),
                        new WindowsPriceListOcrProvider(documentCache)
                    }, documentCache,
                    new EmbeddedLocalDocumentIntelligence(),
                    new QwenLocalDocumentProvider(localModels, documentCache));
                var costImportPreview = new CostImportPreviewService(
                    workbookProbe, documentIntelligence);
                var tenderWorkbookAnalyzer = new TenderWorkbookAnalyzer(workbookProbe);
                // The window receives the background initialization task, so it can wait for the
                // knowledge and cost databases without blocking first paint. Startup root scanning
                // is requested only when the registry setting is on and at least one root is
                // registered.
                var window = new MainWindow(
                    viewModel,
                    knowledgeRepository,
                    knowledgeMatcher,
                    localizationService!,
                    costDatabase,
                    costImportPreview,
                    tenderWorkbookAnalyzer,
                    interaction,
                    exporter,
                    supplierImporter,
                    registry,
                    discovery,
                    projectContext,
                    backgroundInitialization,
                    commercialAccess,
                    semanticAnalyzer)
                {
                    ScanRegisteredRootsOnStartup = registrySnapshot.Settings.ScanAtStartup && registrySnapshot.Roots.Count > 0
                };
                MainWindow = window;
                window.PrepareForFirstPresentation();
                var quickDrop = e.Args.Contains("--quickdrop", StringComparer.OrdinalIgnoreCase);
                // AppActivation.Attach may override the command-line quick-drop flag, and its
                // returned value is used from here on.
                quickDrop = AppActivation.Attach(window, quickDrop);
                // When the quick drop box is allowed, start the shell invisible and
                // without activation so the drop box presents first.
                if (quickDrop && commercialAccess.Allows(CommercialFeature.QuickDropBox))
                {
                    // Opacity 0 with ShowActivated false keeps the shell invisible and unfocused,
                    // so the quick drop box is what the user sees first.
                    window.Opacity = 0;
                    window.ShowActivated = false;
                }

                // Release background initialization once the first frame has been rendered.
                _ = Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => shellPresented.TrySetResult()));
                // The release callback is queued before Show at Background priority, which runs
                // below render priority. It therefore fires only after the first frame has been
                // drawn.
                window.Show();
                if (quickDrop)
                    await window.ShowQuickDropDirectAsync();
                // Only now does closing the main window end the application. Earlier windows
                // closed under explicit shutdown.
                ShutdownMode = ShutdownMode.OnMainWindowClose;

                // A failure in knowledge or cost initialization surfaces here and reaches the
                // startup catch even though the shell is already visible. When initialization
                // succeeds, the knowledge engine is handed to the view model.
                await backgroundInitialization;
                if (analyticalEngineReady)
                    viewModel.ConfigureKnowledgeEngine(knowledgeMatcher, knowledgeRepository);
                // The receipt is Set at ContextIdle, after pending UI work has drained, to mark
                // that the first start after an update got this far.
                if (updateStartupReceipt is not null)
                    await Dispatcher.InvokeAsync(() => updateStartupReceipt.Set(), DispatcherPriority.ContextIdle);
            }
            catch (Exception exception)
            {
                // Every startup failure is logged first. With an update receipt the process exits
                // with code 1 and shows no dialog.
                WriteCrashLog(exception, "OnStartup");
                if (updateStartupReceipt is not null)
                {
                    // After an update the failure is reported through the exit code only.
                    Shutdown(1);
                    return;
                }
                var loc = startupLocalization;

                static string Localize(LocalizationService? loc, string text) =>
                    LocalizeStartupMessage(loc, text);

                // No owner is passed because the failing startup may have no usable window. The
                // language falls back to English when localization was never created.
                ModernDialogWindow.ShowMessage(
                    null!,
                    Localize(
                        loc,
                        "MEP RalviNo could not start. Technical details were written to the application log."),
                    Localize(loc, "MEP RalviNo — Startup error"),
                    MepDialogTone.Error,
                    loc?.Language ?? AppLanguage.English);
                Shutdown(1);
            }
        }
        finally
        {
            // Disposal runs on every exit from the try, including returns, so the receipt is never
            // left open.
            updateStartupReceipt?.Dispose();
        }
    }

    /// <summary>
    /// The process path is checked before logout so the relaunch can happen afterwards. Only a
    /// secure_storage_unavailable error is tolerated, as a warning; any other logout exception
    /// propagates to the caller before the session is cleared.
    /// </summary>
    internal async Task SignOutAndRestartAsync(Window authenticatedWindow)
    {
        var sessions = AuthenticationSessions
            ?? throw new AuthenticationUiException("service_unavailable", retryable: false);
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            throw new AuthenticationUiException("service_unavailable", retryable: false);
        }
        AuthenticationUiException? localCleanupWarning = null;
        try
        {
            await sessions.LogoutAsync();
        }
        catch (AuthenticationUiException exception)
            when (exception.PublicCode == "secure_storage_unavailable")
        {
            localCleanupWarning = exception;
        }
        // The in-memory session is dropped even when local credential cleanup failed.
        CurrentAuthenticationSession = null;
        if (localCleanupWarning is not null)
        {
            // The warning's language is taken from the window's flow direction: right-to-left
            // selects Arabic.
            bool arabic = authenticatedWindow.FlowDirection == FlowDirection.RightToLeft;
            ModernDialogWindow.ShowMessage(
                authenticatedWindow,
                arabic
                    ? "\u062a\u0645 \u0625\u0644\u063a\u0627\u0621 \u062c\u0644\u0633\u0629 \u0627\u0644\u062e\u0627\u062f\u0645 \u0648\u062a\u0633\u062c\u064a\u0644 \u062e\u0631\u0648\u062c\u0643. \u062a\u0639\u0630\u0631 \u0639\u0644\u0649 Windows \u062d\u0630\u0641 \u0630\u0627\u0643\u0631\u0629 \u062a\u0633\u062c\u064a\u0644 \u0627\u0644\u062f\u062e\u0648\u0644 \u0627\u0644\u0645\u0634\u0641\u0631\u0629\u061b \u0644\u0645 \u062a\u0639\u062f \u0635\u0627\u0644\u062d\u0629 \u0648\u0633\u062a\u062a\u0645 \u0625\u0639\u0627\u062f\u0629 \u0645\u062d\u0627\u0648\u0644\u0629 \u0627\u0644\u062a\u0646\u0638\u064a\u0641 \u0639\u0646\u062f \u062a\u0633\u062c\u064a\u0644 \u0627\u0644\u062f\u062e\u0648\u0644 \u0627\u0644\u062a\u0627\u0644\u064a."
                    : "The server session was revoked and you are signed out. Windows could not remove the encrypted sign-in cache; it is no longer valid and cleanup will be retried on the next sign-in.",
                arabic ? "MEP RalviNo — \u062a\u0645 \u062a\u0633\u062c\u064a\u0644 \u0627\u0644\u062e\u0631\u0648\u062c" : "MEP RalviNo — Signed out",
                MepDialogTone.Warning,
                arabic ? AppLanguage.Arabic : AppLanguage.English);
        }
        // The fallback text is shown only if relaunching the executable fails.
        RestartAtAuthenticationGate(
            authenticatedWindow,
            "You have been signed out securely. Reopen MEP RalviNo to sign in again.",
            "MEP RalviNo — Signed out");
    }

    /// <summary>
    /// This follows the same pattern as sign-out. Here the tolerated error is any authentication
    /// exception whose ServerStateChanged is true, meaning the server-side revocation took effect
    /// even though local cleanup did not.
    /// </summary>
    internal async Task DeactivateDeviceAndRestartAsync(Window authenticatedWindow)
    {
        var sessions = AuthenticationSessions
            ?? throw new AuthenticationUiException("service_unavailable", retryable: false);
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            throw new AuthenticationUiException("service_unavailable", retryable: false);
        }
        AuthenticationUiException? localCleanupWarning = null;
        try
        {
            // Exceptions for which ServerStateChanged is false propagate, and the current session
            // is then left in place.
            await sessions.DeactivateCurrentDeviceAsync();
        }
        catch (AuthenticationUiException exception)
            when (exception.ServerStateChanged)
        {
            localCleanupWarning = exception;
        }
        // Clearing the session here means nothing in this process keeps using the revoked device's
        // session.
        CurrentAuthenticationSession = null;
        if (localCleanupWarning is not null)
        {
            bool arabic = authenticatedWindow.FlowDirection == FlowDirection.RightToLeft;
            ModernDialogWindow.ShowMessage(
                authenticatedWindow,
                arabic
                    ? "ألغى الخادم اعتماد هذا الكمبيوتر وجلساته. تعذر حذف بعض البيانات الآمنة محليًا، لكنها لم تعد تمنح وصولًا."
                    : "The server revoked this computer and its sessions. Some secure local data could not be deleted, but it no longer grants access.",
                arabic ? "تم إلغاء اعتماد الجهاز" : "Device deactivated",
                MepDialogTone.Warning,
                arabic ? AppLanguage.Arabic : AppLanguage.English);
        }
        RestartAtAuthenticationGate(
            authenticatedWindow,
            "This device was deactivated. Reopen MEP RalviNo to sign in or activate a replacement device.",
            "MEP RalviNo — Device deactivated");
    }

    /// <summary>
    /// The authenticated window is hidden, and explicit shutdown is set so that hiding it cannot
    /// close the application early. The activation session is released before the new process
    /// starts, so the relaunched instance can own it. Shutdown runs whether or not the launch
    /// succeeded.
    /// </summary>
    private void RestartAtAuthenticationGate(
        Window authenticatedWindow,
        string fallbackMessage,
        string fallbackTitle)
    {
        // Callers have already verified the path. This throw only covers a null process path when
        // the method is reached another way.
        var processPath = Environment.ProcessPath
            ?? throw new AuthenticationUiException("service_unavailable", retryable: false);
        authenticatedWindow.Hide();
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        AppActivation.Release();
        try
        {
            // `--signed-out` makes the new process skip session restore and open the sign-in
            // screen, with the application folder as working directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(processPath)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
                ArgumentList = { "--signed-out" }
            });
        }
        catch
        {
            // If the relaunch fails, a message box tells the user to reopen the application
            // manually before this process exits.
            System.Windows.MessageBox.Show(
                fallbackMessage, fallbackTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Shutdown();
    }

    /// <summary>
    /// These properties are set during startup and read later by windows and the sign-out paths.
    /// Only this class assigns them.
    /// </summary>
    internal CustomerUpdateAgent? CustomerUpdates { get; private set; }
    internal AuthenticationSession? CurrentAuthenticationSession { get; private set; }
    internal AuthenticationSessionCoordinator? AuthenticationSessions { get; private set; }
    internal ICommercialAccessRuntime? CommercialAccess { get; private set; }
    internal IAccountProfileService? AccountProfile { get; private set; }
    /// <summary>
    /// It is created only when a session exists at startup, and it is disposed on Exit.
    /// </summary>
    private DeviceBoundRequestAuthorizer? SemanticRequestAuthorizer { get; set; }

    /// <summary>
    /// The authentication coordinator acts as the account profile source. The identity context is
    /// filled once, refreshed on every ProfileChanged event, and hydrated from the server in the
    /// background.
    /// </summary>
    private void BindAccountProfile(EngineerIdentityContext identity)
    {
        if (AccountProfile is null)
        {
            var authenticatedProfile = AuthenticationSessions;
            // This branch runs only while no profile service is set, so repeated calls keep the
            // first service.
            AccountProfile = authenticatedProfile;
        }

        if (AccountProfile is null)
            return;

        // Apply rebuilds the full identity, or uses EngineerIdentity.Empty when there is no user.
        // It also resyncs CurrentAuthenticationSession from the coordinator and refreshes the main
        // shell's account display when the shell is the current MainWindow.
        void Apply()
        {
            var user = AccountProfile.CurrentUser;
            identity.Replace(user is null
                ? EngineerIdentity.Empty
                : new EngineerIdentity(user.FullName, user.CompanyName)
                {
                    JobTitle = user.JobTitle,
                    CompanyPhone = user.CompanyPhone,
                    CompanyAddress = user.CompanyAddress,
                    Email = user.Email
                });
            if (AuthenticationSessions is not null)
                CurrentAuthenticationSession = AuthenticationSessions.CurrentSession;
            if (MainWindow is MainWindow main)
                main.RefreshAccountProfilePresentation();
        }

        // Apply runs once synchronously, so the identity is complete before the view model is
        // built with this context.
        Apply();
        // ProfileChanged may fire off the UI thread, so Apply is marshalled to the dispatcher when
        // the current thread lacks access.
        AccountProfile.ProfileChanged += (_, _) =>
        {
            if (Dispatcher.CheckAccess()) Apply();
            else Dispatcher.BeginInvoke(new Action(Apply));
        };
        // The refresh is started without being awaited. Its result reaches the identity through
        // ProfileChanged.
        if (AuthenticationSessions is not null)
            _ = HydrateAccountProfileAsync(AccountProfile);
    }

    private static async Task HydrateAccountProfileAsync(
        IAccountProfileService service)
    {
        // A failed refresh is discarded, so the identity stays as last applied and startup is not
        // affected.
        try { await service.RefreshProfileAsync(CancellationToken.None); }
        catch { }
    }

    /// <summary>
    /// This is always false in this build.
    /// </summary>
    internal static bool IsTestBuild => false;

    // Appends to startup-errors.log in the Logs folder under the runtime root. The same
    // file captures both startup failures and uncaught Dispatcher exceptions.
    internal static string WriteCrashLog(Exception exception, string source)
    {
        // Stays null if building the log path fails, and the return statement then recomputes the
        // path.
        string? moduleLogPath = null;
        try
        {
            var logRoot = Path.Combine(
                Authentication.CustomerProductionDesktopConfiguration.RuntimeRoot,
                "Logs");
            Directory.CreateDirectory(logRoot);
            moduleLogPath = Path.Combine(logRoot, "startup-errors.log");
            // The informational version is preferred, then the assembly version, then the literal
            // "unknown".
            var version = System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
                .InformationalVersion
                ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
                ?? "unknown";
            // Each entry is a header line with an ISO 8601 timestamp, source, version, process and
            // thread ids, followed by the exception description and a blank line.
            File.AppendAllText(
                moduleLogPath,
                $"[{DateTimeOffset.Now:O}] source={source} version={version} " +
                $"process={Environment.ProcessId} thread={Environment.CurrentManagedThreadId}{Environment.NewLine}" +
                Core.Diagnostics.SafeExceptionDiagnostics.Describe(exception) + Environment.NewLine + Environment.NewLine);
        }
        catch
        {
            // Never let the diagnostic path throw.
        }
        // The log path is returned even if writing failed, so callers can always point the user at
        // the expected file.
        return moduleLogPath
            ?? Path.Combine(Authentication.CustomerProductionDesktopConfiguration.RuntimeRoot, "Logs", "startup-errors.log");
    }
}
