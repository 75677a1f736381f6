/*
 * Holds the main view model's shared state and wires it up: it builds the mechanical and
 * electrical item collections, attaches one filter predicate and a common view setup to both, and
 * creates the commands, most of whose can-execute rules depend on busy or export state. Commercial
 * access gates processing and full package export: a feature is requested first, a denial raises
 * CommercialAccessRequested for the UI, and refusals with known codes become a false result
 * instead of an exception. The State property stamps the current engineer identity onto the
 * project state on every read and write. Busy, status, progress and search setters raise dependent
 * notifications or refresh views so bound controls stay in step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Engineering;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One-slot semaphore: at most one caller can hold it at a time.
    /// </summary>
    private readonly SemaphoreSlim _breakdownEditGate = new(1, 1);
    private string _breakdownEditFeedback = string.Empty;
    /// <summary>
    /// Cache folder is the app storage root plus a fixed "v1" subfolder, so changing that suffix
    /// points at a new, empty location and existing entries are no longer found.
    /// </summary>
    private readonly EngineeringEvidenceCache _engineeringEvidenceCache = new(
        Path.Combine(AppStorageOptions.CreateDefault().RootFolder, "EngineeringEvidenceCache", "v1"));
    private readonly EngineeringDependencyIndex _engineeringDependencies = new();
    /// <summary>
    /// Case-insensitive set, so two document keys that differ only in letter case count as one
    /// pending entry.
    /// </summary>
    private readonly HashSet<string> _pendingEngineeringDocuments = new(StringComparer.OrdinalIgnoreCase);
    private readonly EngineeringRecommendationService _engineeringRecommendations = new();
    private readonly SemaphoreSlim _knowledgeGate = new(1, 1);
    private string _status = "Ready";
    private string _progressDetail = "Select a package or open the full automation workflow.";
    private string _searchText = string.Empty;
    private string _mechanicalSearchText = string.Empty;
    private string _electricalSearchText = string.Empty;
    private string _mechanicalSystemFilter = string.Empty;
    private string _electricalSystemFilter = string.Empty;
    private string _mechanicalLocationFilter = string.Empty;
    private string _electricalLocationFilter = string.Empty;
    private string _mechanicalBuildingTypeFilter = string.Empty;
    private string _electricalBuildingTypeFilter = string.Empty;
    private string _mechanicalUnitFilter = string.Empty;
    private string _electricalUnitFilter = string.Empty;
    private string _mechanicalRfqFilter = string.Empty;
    private string _electricalRfqFilter = string.Empty;
    /// <summary>
    /// Selections are kept per discipline as sets, so selecting the same item twice has no extra
    /// effect.
    /// </summary>
    private readonly HashSet<Guid> _mechanicalSelectedIds = [];
    private readonly HashSet<Guid> _electricalSelectedIds = [];
    /// <summary>
    /// Lookup by item id; IndexBreakdownItems is attached to both item collections'
    /// CollectionChanged in the constructor.
    /// </summary>
    private readonly Dictionary<Guid, BoqItem> _breakdownItemIndex = [];
    /// <summary>
    /// Undo and redo histories; the undo and redo edit commands are enabled only while the matching
    /// list is non-empty.
    /// </summary>
    private readonly List<BreakdownEditTransaction> _undoBreakdownEdits = [];
    private readonly List<BreakdownEditTransaction> _redoBreakdownEdits = [];
    /// <summary>
    /// Not readonly, so an editor can be replaced; each starts from fresh
    /// DisciplinePricingDefaults.
    /// </summary>
    private BreakdownPercentageEditor _mechanicalPricing = new(MepDiscipline.Mechanical, new DisciplinePricingDefaults());
    private BreakdownPercentageEditor _electricalPricing = new(MepDiscipline.Electrical, new DisciplinePricingDefaults());
    /// <summary>
    /// Backing field for State; read it through State so the output identity is stamped.
    /// </summary>
    private ProjectState _state = new();
    public ObservableCollection<CustomBreakdownTemplateDefinition> CustomBreakdownTemplates { get; } = [];
    public ImportBoqsSession ImportSession { get; } = new();
    /// <summary>
    /// Started at construction, so elapsed time runs from view model creation unless restarted.
    /// </summary>
    private readonly Stopwatch _operationProgressClock = Stopwatch.StartNew();
    private string _lastOperationProgressStage = string.Empty;
    private bool _isProgressIndeterminate = true;
    private string _operationTitle = "";
    private string _progressCountText = "";
    private string _operationSubtitle = "";
    /// <summary>
    /// Stacks, so undo and redo return the most recently pushed workspace first.
    /// </summary>
    private readonly Stack<ExportPackageWorkspace> _packageUndo = [];
    private readonly Stack<ExportPackageWorkspace> _packageRedo = [];
    /// <summary>
    /// Starts as a completed task, so awaiting it before any preparation has run returns at once.
    /// </summary>
    private Task _scopePreparation = Task.CompletedTask;
    private readonly Dictionary<MepDiscipline, string> _tenderPricingFilters = [];

    /// <summary>
    /// Optional dependencies fall back to local defaults; the identity provider is assigned first
    /// because every State read goes through CurrentEngineerIdentity.
    /// </summary>
    public MainViewModel(
        IUserInteraction ui,
        IProjectStateStore store,
        IWorkbookDataService workbooks,
        IPackageFileEnumerator files,
        IReadOnlyList<TaxonomyRule> taxonomy,
        IReadOnlyList<PriceReference> mechanicalPrices,
        IReadOnlyList<PriceReference> electricalPrices,
        WorkbookReportExporter reports,
        QuotationTemplateExporter quotationTemplates,
        BuildingBoqExporter buildingExporter,
        FullTenderPackageExporter fullPackageExporter,
        CustomBreakdownTemplateService? customTemplates = null,
        IBoqSemanticAnalyzer? semanticAnalyzer = null,
        IEngineerIdentityProvider? engineerIdentity = null,
        ICommercialAccessRuntime? commercialAccess = null)
    {
        _engineerIdentity = engineerIdentity ?? new EngineerIdentityContext(EngineerIdentity.Empty);
        // Only providers that raise PropertyChanged are observed; the weak event manager does not
        // let the provider keep this view model alive, and only changes to Current re-raise
        // CurrentEngineerIdentity.
        if (_engineerIdentity is INotifyPropertyChanged identityChanged)
        {
            PropertyChangedEventManager.AddHandler(identityChanged, (_, _) => OnPropertyChanged(nameof(CurrentEngineerIdentity)), nameof(IEngineerIdentityProvider.Current));
        }
        // Without a supplied runtime, access is backed by an unavailable API client.
        _commercialAccess = commercialAccess ?? new CommercialAccessRuntime(
            new UnavailableCommercialAccessApiClient());
        _ui = ui;
        _store = store;
        _workbooks = workbooks;
        _files = files;
        _taxonomy = taxonomy;
    // Semantic enrichment is skipped (null) when no analyzer is given, while tender preparation is
    // always built and receives the analyzer even if it is null.
    _semanticContext = semanticAnalyzer is null ? null : new BoqImportContextEnricher(semanticAnalyzer);
    _tenderPreparation = new TenderScopePreparation(semanticAnalyzer);
        _mechanicalPrices = mechanicalPrices;
        _electricalPrices = electricalPrices;
        _reports = reports;
        _quotationTemplates = quotationTemplates;
        _buildingExporter = buildingExporter;
        _fullPackageExporter = fullPackageExporter;
        // The default template service stores under the user's local application data folder; its
        // analyzer reuses the workbook service only when it is an OpenXmlWorkbookProbeService,
        // otherwise a new one is created.
        _customTemplates = customTemplates ?? new CustomBreakdownTemplateService(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Engineer", "MEP RalviNo"),
            new CustomBreakdownTemplateAnalyzer(workbooks as OpenXmlWorkbookProbeService ?? new OpenXmlWorkbookProbeService()));
        MechanicalItems = [];
        ElectricalItems = [];
        Candidates = [];
        // Handlers are attached right after the collections are created, before any items can be
        // added, so the id index sees every change.
        MechanicalItems.CollectionChanged += IndexBreakdownItems;
        ElectricalItems.CollectionChanged += IndexBreakdownItems;
        // The default view is shared by all controls bound directly to the collection, so this
        // filter applies to each of them; both disciplines share one predicate.
        MechanicalView = CollectionViewSource.GetDefaultView(MechanicalItems);
        ElectricalView = CollectionViewSource.GetDefaultView(ElectricalItems);
        MechanicalView.Filter = FilterItem;
        ElectricalView.Filter = FilterItem;
        ConfigureBreakdownView(MechanicalView);
        ConfigureBreakdownView(ElectricalView);
        // Commands gated on IsBusy are requeried by RaiseCommandStates whenever the long-operation
        // flag changes.
        StartFullAutomationCommand = new AsyncCommand(StartFullAutomationAsync, () => !IsBusy);
        ExecuteConfiguredImportCommand = new AsyncCommand(ExecuteConfiguredImportAsync, () => !IsBusy);
        EditAutomationSetupCommand = new AsyncCommand(EditAutomationSetupAsync, () => !IsBusy);
        MechanicalBoqsCommand = new AsyncCommand(() => ImportDisciplineAsync(MepDiscipline.Mechanical), () => !IsBusy);
        ElectricalBoqsCommand = new AsyncCommand(() => ImportDisciplineAsync(MepDiscipline.Electrical), () => !IsBusy);
        // Re-extraction also needs at least one scanned candidate; rate hunting needs items in
        // that discipline.
        BringMechanicalItemsCommand = new AsyncCommand(() => ReExtractAsync(MepDiscipline.Mechanical), () => !IsBusy && Candidates.Count > 0);
        BringElectricalItemsCommand = new AsyncCommand(() => ReExtractAsync(MepDiscipline.Electrical), () => !IsBusy && Candidates.Count > 0);
        SupplyRateMechanicalCommand = new AsyncCommand(() => HuntRatesAsync(MepDiscipline.Mechanical), () => !IsBusy && MechanicalItems.Count > 0);
        SupplyRateElectricalCommand = new AsyncCommand(() => HuntRatesAsync(MepDiscipline.Electrical), () => !IsBusy && ElectricalItems.Count > 0);
        // Export commands are gated on IsExportOperationActive rather than IsBusy.
        ExportBreakdownCommand = new AsyncCommand(ExportBreakdownAsync, () => !IsExportOperationActive);
        ExportFullTenderPackageCommand = new AsyncCommand(ExportFullTenderPackageAsync, () => !IsExportOperationActive);
    MechanicalRfqCommand = new AsyncCommand(() => SendToQuotationCenterAsync(MepDiscipline.Mechanical), () => CanSendToQuotationCenter(MepDiscipline.Mechanical));
    ElectricalRfqCommand = new AsyncCommand(() => SendToQuotationCenterAsync(MepDiscipline.Electrical), () => CanSendToQuotationCenter(MepDiscipline.Electrical));
        ExportBuildingBoqsCommand = new AsyncCommand(ExportBuildingBoqsAsync, () => !IsExportOperationActive);
    UndoLastImportCommand = new AsyncCommand(UndoLastImportAsync, () => CanChangeImportSession && ImportSessionRollback.Latest(State) is not null);
        // Directory.Exists returns false for a null or empty path, so the command stays disabled
        // until an existing RFQ folder is recorded.
        OpenRfqFolderCommand = new RelayCommand(OpenRfqFolder, () => !IsBusy && Directory.Exists(State.LastRfqFolder));
        ClearRfqSelectionCommand = new AsyncCommand(
            ClearRfqSelectionAsync,
            () => !IsBusy && MechanicalItems.Concat(ElectricalItems).Any(item => item.SelectedForRfq));
        // Uses the raw _isBusy flag, so a breakdown edit or import-session change alone does not
        // enable cancel; it also needs a cancellation source and no cancellation already
        // requested.
        CancelCommand = new RelayCommand(RequestOperationCancellation, () => _isBusy && _operationCts is not null && !IsCancellationRequested);
        PauseOperationCommand = new RelayCommand(ToggleOperationPause, () => _isBusy && _execution is not null && !IsCancellationRequested);
        SaveProjectCommand = new AsyncCommand(SaveStateAsync, () => !IsBusy);
        ApplyMechanicalDefaultsCommand = new RelayCommand(() => ApplyPricingDefaults(MepDiscipline.Mechanical), () => !IsBusy && MechanicalItems.Count > 0);
        ApplyElectricalDefaultsCommand = new RelayCommand(() => ApplyPricingDefaults(MepDiscipline.Electrical), () => !IsBusy && ElectricalItems.Count > 0);
        UndoBreakdownEditCommand = new AsyncCommand(UndoBreakdownEditAsync, () => !IsBusy && !IsBreakdownEditBusy && _undoBreakdownEdits.Count > 0);
        RedoBreakdownEditCommand = new AsyncCommand(RedoBreakdownEditAsync, () => !IsBusy && !IsBreakdownEditBusy && _redoBreakdownEdits.Count > 0);
        ExportVendorsCommand = new AsyncCommand(ExportVendorsAsync, () => !IsExportOperationActive);
        AboutCommand = new RelayCommand(_ui.About);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? WorkspaceChanged;
    public event EventHandler? CurrencyChanged;
    public event EventHandler? QuotationCenterRequested;
    public event EventHandler<NavigationRequestedEventArgs>? NavigationRequested;
    public event Action<CommercialFeature>? CommercialAccessRequested;

    internal ICommercialAccessRuntime CommercialAccessRuntime => _commercialAccess;
    public bool IsDemoCommercialAccess => _commercialAccess.CurrentSnapshot.Access == CommercialAccessKind.Demo;
    public bool AllowsCommercialFeature(CommercialFeature feature) => _commercialAccess.Allows(feature);

    /// <summary>
    /// Returns true when the feature is allowed; otherwise it raises CommercialAccessRequested for
    /// that feature and returns false, leaving the caller to stop.
    /// </summary>
    public bool RequestCommercialFeature(CommercialFeature feature)
    {
        if (AllowsCommercialFeature(feature))
            return true;
        CommercialAccessRequested?.Invoke(feature);
        return false;
    }

    /// <summary>
    /// The denial event has already been raised before the throw; the code is
    /// "export_limit_reached" for FullPackageExport, "entitlement_required" for NewProcessing, and
    /// "pro_required" for any other feature.
    /// </summary>
    internal void RequireCommercialFeature(CommercialFeature feature)
    {
        if (RequestCommercialFeature(feature))
            return;
        throw new CommercialAccessException(
            feature == CommercialFeature.FullPackageExport ? "export_limit_reached"
            : feature == CommercialFeature.NewProcessing ? "entitlement_required"
            : "pro_required");
    }

    internal void RequireProductiveAccess() =>
        RequireCommercialFeature(CommercialFeature.NewProcessing);

    /// <summary>
    /// Checks features in order: QuickDropBox only for a quick drop, then NewProcessing; a local
    /// denial raises the event for the denied feature and returns (false, null). The revision is
    /// computed on the thread pool before the runtime is asked for a lease. Refusals with the four
    /// listed codes become the NewProcessing event and (false, null); any other exception,
    /// including other codes, propagates.
    /// </summary>
    private async Task<(bool Allowed, CommercialUsageLease? Lease)> TryBeginProcessingAsync(
        PackageScanResult scan,
        CancellationToken token,
        bool quickDrop = false)
    {
        if (quickDrop && !RequestCommercialFeature(CommercialFeature.QuickDropBox))
            return (false, null);
        if (!RequestCommercialFeature(CommercialFeature.NewProcessing))
            return (false, null);
        var revision = await Task.Run(
            () => ProcessingSourceRevision(State.ProjectId, scan),
            token);
        try
        {
            return (true, await _commercialAccess.BeginProjectProcessingAsync(
                revision,
                State.ProjectId,
                quickDrop,
                token));
        }
        catch (CommercialAccessException exception) when (
            exception.PublicCode is "preview_completed"
                or "processing_balance_used"
                or "entitlement_required"
                or "pro_required")
        {
            CommercialAccessRequested?.Invoke(CommercialFeature.NewProcessing);
            return (false, null);
        }
    }

    /// <summary>
    /// Same pattern for export: a local denial or a refusal coded "export_limit_reached",
    /// "entitlement_required" or "pro_required" raises the FullPackageExport event and returns
    /// (false, null); a new operation revision is made on every call.
    /// </summary>
    private async Task<(bool Allowed, CommercialUsageLease? Lease)> TryBeginFullPackageExportAsync(
        CancellationToken token)
    {
        if (!RequestCommercialFeature(CommercialFeature.FullPackageExport))
            return (false, null);
        try
        {
            return (true, await _commercialAccess.BeginFullPackageExportAsync(
                CommercialSourceRevision.NewOperation("full-package-export"),
                token));
        }
        catch (CommercialAccessException exception) when (
            exception.PublicCode is "export_limit_reached" or "entitlement_required" or "pro_required")
        {
            CommercialAccessRequested?.Invoke(CommercialFeature.FullPackageExport);
            return (false, null);
        }
    }

    /// <summary>
    /// Builds a revision from the scanned files' content, not their order: empty fingerprints are
    /// dropped, duplicates removed and the rest sorted ordinally. For example, candidates scanned
    /// as B, A, B give parts [A, B], the same as A, B. The content value is then combined with the
    /// project id in "N" format, so the same files under another project give a different revision.
    /// </summary>
    private static string ProcessingSourceRevision(
        Guid projectId,
        PackageScanResult scan)
    {
        var contentParts = scan.Candidates
            .Select(candidate => CanonicalMepItemEngine.SourceFileFingerprint(candidate.File))
            .Where(fingerprint => fingerprint.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        var content = CommercialSourceRevision.FromStableParts(
            ["mepx-tender-content-v1", .. contentParts]);
        return CommercialSourceRevision.FromStableParts(
            ["mepx-processing-v2", projectId.ToString("N"), content]);
    }

    /// <summary>
    /// Both getter and setter stamp the current engineer identity, so a change of identity shows up
    /// on the next access without reassigning the state.
    /// </summary>
    public ProjectState State
    {
        get
        {
            _state.OutputIdentity = CurrentEngineerIdentity;
            return _state;
        }
        private set
        {
            _state = value;
            _state.OutputIdentity = CurrentEngineerIdentity;
        }
    }

    public EngineerIdentity CurrentEngineerIdentity => _engineerIdentity.Current;

    /// <summary>
    /// Stamps any other state the same way and returns the same instance; a null argument throws.
    /// </summary>
    public ProjectState StampOutputIdentity(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        state.OutputIdentity = CurrentEngineerIdentity;
        return state;
    }

    public BatchObservableCollection<BoqItem> MechanicalItems { get; }
    public BatchObservableCollection<BoqItem> ElectricalItems { get; }
    public BatchObservableCollection<ScannedBoqCandidate> Candidates { get; }
    public ICollectionView MechanicalView { get; }
    public ICollectionView ElectricalView { get; }
    public ICommand StartFullAutomationCommand { get; }
    public ICommand ExecuteConfiguredImportCommand { get; }
    public ICommand EditAutomationSetupCommand { get; }
    public ICommand MechanicalBoqsCommand { get; }
    public ICommand ElectricalBoqsCommand { get; }
    public ICommand BringMechanicalItemsCommand { get; }
    public ICommand BringElectricalItemsCommand { get; }
    public ICommand SupplyRateMechanicalCommand { get; }
    public ICommand SupplyRateElectricalCommand { get; }
    public ICommand ExportBreakdownCommand { get; }
    public ICommand ExportFullTenderPackageCommand { get; }
    public ICommand MechanicalRfqCommand { get; }
    public ICommand ElectricalRfqCommand { get; }
    public ICommand ExportBuildingBoqsCommand { get; }
    public ICommand UndoLastImportCommand { get; }
    public ICommand OpenRfqFolderCommand { get; }
    public ICommand ClearRfqSelectionCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand PauseOperationCommand { get; }
    public ICommand SaveProjectCommand { get; }
    public ICommand ApplyMechanicalDefaultsCommand { get; }
    public ICommand ApplyElectricalDefaultsCommand { get; }
    public ICommand UndoBreakdownEditCommand { get; }
    public ICommand RedoBreakdownEditCommand { get; }
    public ICommand ExportVendorsCommand { get; }
    public ICommand AboutCommand { get; }

    /// <summary>
    /// Busy if a long operation, an import-session change or a breakdown edit is running, but the
    /// setter only writes the long-operation flag. When Set reports no change it returns early, so
    /// no notifications or command requery happen.
    /// </summary>
    public bool IsBusy
    {
        get => _changingImportSession || _isBusy || IsBreakdownEditBusy;
        private set
        {
            if (!Set(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsLongOperationBusy));
            OnPropertyChanged(nameof(CanChangeImportSession));
            RaiseCommandStates();
            OnPropertyChanged(nameof(ProjectLifecycleStatus));
        }
    }

    /// <summary>
    /// Only the long-operation flag, without edit or import-session activity.
    /// </summary>
    public bool IsLongOperationBusy => _isBusy;

    public string Status
    {
        get => _status;
        private set
        {
            if (Set(ref _status, value)) OnPropertyChanged(nameof(ProjectLifecycleStatus));
        }
    }

    /// <summary>
    /// While busy the raw Status is shown; otherwise "Modified" only when Status equals "Unsaved
    /// changes" ignoring case, else "Saved". Example: not busy with Status "Ready" gives "Saved".
    /// </summary>
    public string ProjectLifecycleStatus => IsBusy
        ? Status
        : Status.Equals("Unsaved changes", StringComparison.OrdinalIgnoreCase)
            ? "Modified"
            : "Saved";
    public string ProgressDetail { get => _progressDetail; private set => Set(ref _progressDetail, value); }
    /// <summary>
    /// A changed value also raises ProgressPercentText so the percentage label updates.
    /// </summary>
    public double ProgressValue { get => _progressValue; private set { if (Set(ref _progressValue, value)) OnPropertyChanged(nameof(ProgressPercentText)); } }
    /// <summary>
    /// Pushes the text into both discipline search boxes, each refreshing its own view; setting a
    /// discipline text directly does not change SearchText.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value))
            {
                MechanicalSearchText = value;
                ElectricalSearchText = value;
            }
        }
    }
    public string MechanicalSearchText { get => _mechanicalSearchText; set { if (Set(ref _mechanicalSearchText, value)) MechanicalView.Refresh(); } }
    public string ElectricalSearchText { get => _electricalSearchText; set { if (Set(ref _electricalSearchText, value)) ElectricalView.Refresh(); } }
    /// <summary>
    /// Null is stored as empty text, so clearing a filter that is already empty causes no refresh.
    /// </summary>
    public string MechanicalSystemFilter { get => _mechanicalSystemFilter; set { if (Set(ref _mechanicalSystemFilter, value ?? string.Empty)) MechanicalView.Refresh(); } }
    public string ElectricalSystemFilter { get => _electricalSystemFilter; set { if (Set(ref _electricalSystemFilter, value ?? string.Empty)) ElectricalView.Refresh(); } }
}
