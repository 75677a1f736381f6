/*
 * A WPF view model for a quantity survey worksheet. It reads the workspace's published QS
 * packages, layers the local edit session and source-visibility projection over them, and flattens
 * the selected packages into header, description and item rows for the active discipline tab.
 * Refresh reloads, and resets its per-load state when the project, generation or package list
 * changes; RebuildRows then regenerates the rows, the group bookkeeping and the selection summary.
 * Add, remove, cell edits, undo and redo go through the edit session and are written back into the
 * workspace by EditChanged, which also starts a save. Search, filters, collapse state, sort and
 * widths are kept per tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// Many setters raise PropertyChanged for several names by hand, because the computed properties
/// bound in the view have no notification of their own.
/// </summary>
public sealed class QuantitySurveyViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The setter notifies even when the value is unchanged.
    /// </summary>
    public bool SelectItemsMode { get => _selectItems; set { _selectItems = value; Changed(nameof(SelectItemsMode)); Changed(nameof(ItemSelectionVisibility)); } }
    public System.Windows.Visibility ItemSelectionVisibility => System.Windows.Visibility.Visible;
    public string SelectItemsLabel => L("Select Items", "تحديد البنود");
    public string ExportSelectedLabel => L("Export Selected QS", "تصدير حصر البنود المحددة");
    /// <summary>
    /// The three counts come from ItemSelection and the cached EligibleSelectedCount and
    /// HiddenSelectedCount, which RefreshSelectionSummary maintains. For example, 5 selected keys,
    /// of which 3 are in the active discipline of selected packages and 2 have no display row, read
    /// "Selected: 5 · Export eligible: 3 · Not visible: 2".
    /// </summary>
    public string SelectionLabel => L(
        "Selected: " + ItemSelection.Count.ToString("N0") + " · Export eligible: " + EligibleSelectedCount.ToString("N0") + " · Not visible: " + HiddenSelectedCount.ToString("N0"),
        "المحدد: " + ItemSelection.Count.ToString("N0") + " · مؤهل للتصدير: " + EligibleSelectedCount.ToString("N0") + " · غير ظاهر: " + HiddenSelectedCount.ToString("N0"));
    public bool CanExportSelected => !IsBusy && !_workspace.IsExportOperationActive && EligibleSelectedCount > 0;
    /// <summary>
    /// Takes the effective rows of the selected packages and narrows each package to the active
    /// discipline. It then hands those packages, with the current item selection, to
    /// QuantitySurveySelectedExport.Create.
    /// </summary>
    public IReadOnlyList<QuantitySurveyPackage> SelectedItemPackages() => QuantitySurveySelectedExport.Create(SelectedPackages().Select(p => p with { Rows = p.Rows.Where(r => r.Discipline == ActiveDiscipline).ToArray() }), ItemSelection);
    /// <summary>
    /// HashSet Add and Remove return whether membership changed. Repeated rows, or rows already in
    /// the requested state, therefore leave group counts alone, and each header count moves by
    /// exactly one per real change. The summary is refreshed once, after the whole batch.
    /// </summary>
    public void SelectItems(IEnumerable<QuantitySurveyRow> rows, bool selected) {
        foreach (var row in rows) {
            var key = new QsItemKey(row.PackageId, row.Id);
            var changed = selected ? ItemSelection.Add(key) : ItemSelection.Remove(key);
            if (changed && _groupsByItem.TryGetValue(key, out var groups)) foreach (var group in groups) group.SetGroupCount(group.GroupSelectedCount + (selected ? 1 : -1));
            if (changed && _displayById.TryGetValue(key, out var displayed)) foreach (var value in displayed) value.RefreshSelected(ItemSelection);
        }
        RefreshSelectionSummary();
    }
    /// <summary>
    /// The keys are copied before clearing so their display rows can still be found and refreshed
    /// afterwards. Header counts are set to zero directly rather than decremented per item.
    /// </summary>
    public void ClearItemSelection() {
        var removed = ItemSelection.ToArray(); ItemSelection.Clear();
        foreach (var group in Rows.Where(r => r.Kind == "Header")) group.SetGroupCount(0);
        foreach (var key in removed) if (_displayById.TryGetValue(key, out var displayed)) foreach (var value in displayed) value.RefreshSelected(ItemSelection);
        // With an empty sequence this changes nothing and only runs RefreshSelectionSummary.
        SelectItems(Array.Empty<QuantitySurveyRow>(), false);
    }
    readonly MainViewModel _workspace; readonly LocalizationService _localization;
    /// <summary>
    /// Identities from the last load. Refresh compares them against the workspace to tell a new
    /// project load, a new generation or a replaced package list from a plain repaint.
    /// </summary>
    Guid _projectId; Guid _generationId; ProjectState? _loadedProject; IReadOnlyList<QuantitySurveyPackage>? _publishedPackages;
    /// <summary>
    /// Holds manual additions, removals and cell edits layered over _data. Refresh resets it
    /// whenever the loaded data changes.
    /// </summary>
    readonly QuantitySurveyEditSession _edits = new();
    /// <summary>
    /// Keys of collapsed headers: a JSON array of the package id for package headers, or of package
    /// id, discipline and hierarchy for section headers. They are compared ordinally.
    /// </summary>
    readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    /// <summary>
    /// Normalized published packages before any local edits; the edit session is always applied on
    /// top of this.
    /// </summary>
    IReadOnlyList<QuantitySurveyPackage> _data = Array.Empty<QuantitySurveyPackage>();
    int _tab; bool _busy; string _lastProjectDisplayName = "";
    string _search = ""; string _unit = "";
    string _projectName = ""; string _saveLocation = ""; string _status = "";
    bool _focusMode;
        bool _selectItems;
    /// <summary>
    /// _effectiveCache is cleared whenever edits or source visibility change. _saveRevision lets
    /// only the latest save write its outcome to Status.
    /// </summary>
    IReadOnlyList<QuantitySurveyPackage>? _effectiveCache; int _saveRevision;
    QuantitySurveySourceVisibility? _sourceProjection;
    /// <summary>
    /// Maps each item key to every display row that currently shows it. Keys with no entry count as
    /// hidden selections.
    /// </summary>
    Dictionary<QsItemKey, QuantitySurveyDisplayRow[]> _displayById = new();
    public HashSet<QsItemKey> ItemSelection { get; } = new();
    public IReadOnlyList<QuantitySurveyPackageSummary> Packages { get; private set; } = Array.Empty<QuantitySurveyPackageSummary>();
    public IReadOnlyList<QuantitySurveyDisplayRow> Rows { get; private set; } = Array.Empty<QuantitySurveyDisplayRow>();
    public bool OpenOutputFolder { get; set; } = true;
    /// <summary>
    /// Zoom is a factor, so 1 means 100 %.
    /// </summary>
    bool _wrapText = true; string _textAlignment = "Default"; double _zoom = 1; public string ZoomMode { get; private set; } = "";
    /// <summary>
    /// The task of the most recent save started by EditChanged, so callers can await it.
    /// </summary>
    public System.Threading.Tasks.Task PendingSave { get; private set; } = System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// View state saved per Tab index, restored when that tab is shown again.
    /// </summary>
    readonly Dictionary<int, TabView> _tabViews = new();
    /// <summary>
    /// Text filter per column index 0 to 4 (code, description, unit, quantity, location).
    /// </summary>
    readonly Dictionary<int, string> _columnFilters = new();
    /// <summary>
    /// -1 means no sort. _viewportWidth is the last width reported by the view.
    /// </summary>
    int _sortColumn = -1; double _viewportWidth = 1160;
    /// <summary>
    /// These defaults match the ones RestoreTabView uses for a tab with no saved view.
    /// </summary>
    public GridLength CodeWidth { get; private set; } = new(110);
    public GridLength DescriptionWidth { get; private set; } = new(1, GridUnitType.Star);
    public GridLength UnitWidth { get; private set; } = new(82);
    public GridLength QuantityWidth { get; private set; } = new(118);
    public GridLength LocationWidth { get; private set; } = new(182);
    /// <summary>
    /// Active-discipline rows of the selected effective packages, keyed by package and item id.
    /// This is the set counted as export-eligible, used as group members, and compared by
    /// RefreshEditedCells.
    /// </summary>
    Dictionary<QsItemKey, QuantitySurveyRow> _eligibleRows = new();
    /// <summary>
    /// Reverse index from an item to the header rows whose GroupItems contain it. SelectItems uses
    /// it to adjust header counts without rescanning.
    /// </summary>
    readonly Dictionary<QsItemKey, List<QuantitySurveyDisplayRow>> _groupsByItem = new();
    /// <summary>
    /// Selection snapshots paired with edit undo and redo, so undoing an edit also restores the
    /// item selection from before it.
    /// </summary>
    readonly Stack<HashSet<QsItemKey>> _selectionUndo = new(), _selectionRedo = new();
    /// <summary>
    /// Registers CapturePackageSelection as the workspace's export-selection callback, and
    /// refreshes whenever the workspace or its quantity survey changes.
    /// </summary>
    public QuantitySurveyViewModel(MainViewModel workspace, LocalizationService localization) {
        _workspace = workspace; _localization = localization;
        _workspace.QuantitySurveyExportSelection = CapturePackageSelection;
        _workspace.WorkspaceChanged += (_, _) => Refresh();
        _workspace.QuantitySurveyChanged += (_, _) => Refresh();
        _workspace.PropertyChanged += (_, e) => {
            // The local ProjectName is overwritten only when the workspace name differs from the
            // last one seen here. A user edit to the export name therefore survives unrelated
            // ProjectName notifications that carry the same value.
            if (e.PropertyName == nameof(MainViewModel.ProjectName) && _lastProjectDisplayName != _workspace.ProjectName) { _lastProjectDisplayName = _workspace.ProjectName; ProjectName = _workspace.ProjectName; Changed(nameof(Subtitle)); }
            if (e.PropertyName is nameof(MainViewModel.IsBusy) or nameof(MainViewModel.IsExportOperationActive)) { Changed(nameof(CanGenerate)); Changed(nameof(CanExportSelected)); }
        };
        // The forced refresh rebuilds package summaries and rows in the new language. An empty
        // property name tells WPF bindings that every property may have changed.
        _localization.LanguageChanged += (_, _) => { Refresh(forcePresentation: true); Changed(string.Empty); };
        Refresh();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool Arabic => _localization.Language == AppLanguage.Arabic;
    public AppLanguage Language => _localization.Language;
    public FlowDirection Direction => _localization.FlowDirection;
    public string L(string en, string ar) => Arabic ? ar : en;
    public string Title => L("Quantity Survey", "حصر الكميات");
    /// <summary>
    /// There are three cases: no QS at all, a preserved legacy shared snapshot, or a generated QS
    /// with its local generation time and mode.
    /// </summary>
    public string Subtitle => _workspace.State.QuantitySurvey is not { } qs
        ? L("No QS generated for this project. Select QS during import.", "لم يتم إنشاء حصر لهذا المشروع. اختر QS عند الاستيراد.")
        : qs.LegacySharedSnapshot
            ? L(_workspace.ProjectName + " · Preserved legacy shared view — not generated by the latest import", _workspace.ProjectName + " · عرض مشترك محفوظ من النسخة السابقة — ليس نتيجة الاستيراد الحالي")
            : L(_workspace.ProjectName + " · QS generated " + qs.GeneratedAtUtc.ToLocalTime().ToString("g") + " · " + qs.Mode, _workspace.ProjectName + " · حصر محفوظ بتاريخ " + qs.GeneratedAtUtc.ToLocalTime().ToString("g") + " · " + qs.Mode);
    public string ExportTitle => L("Export Setup", "إعداد التصدير");
    public string ProjectLabel => L("Project name", "اسم المشروع");
    public string SaveLabel => L("Save location", "مسار الحفظ");
    public string OpenLabel => L("Open output folder after generation", "فتح مجلد المخرجات بعد الإنشاء");
    public string GenerateLabel => L("Generate Quantity Survey", "إنشاء حصر الكميات");
    public string AllLabel => L("Select all", "تحديد الكل");
    public string NoneLabel => L("Clear", "إلغاء التحديد");
    public string MechanicalLabel => L("Mechanical QS", "حصر الميكانيكا");
    public string ElectricalLabel => L("Electrical QS", "حصر الكهرباء");
    public bool MechanicalQsActive => Tab == 0;
    public bool ElectricalQsActive => Tab == 1;
    public string SourceDisciplineLabel => L("Source discipline", "تخصص المصادر");
    public string MechanicalDisciplineLabel => L("Mechanical", "ميكانيكا");
    public string ElectricalDisciplineLabel => L("Electrical", "كهرباء");
    /// <summary>
    /// Tabs 0 and 1 are the mechanical and electrical QS views, and tabs 2 and 3 are the matching
    /// source views, so Tab % 2 is the discipline. The setter only acts in a source view; for
    /// example, on Tab 2 setting 1 moves to Tab 3.
    /// </summary>
    public int SourceDisciplineIndex { get => Tab % 2; set { if (IsSources && value is >= 0 and <= 1) Tab = 2 + value; } }
    public string SearchLabel => L("Search items, codes, descriptions…", "بحث في البنود والأكواد والأوصاف…");
    public string FiltersLabel => L("Filters", "تصفية");
    public string AddLabel => L("Add", "إضافة");
    public string RemoveLabel => L("Remove", "إزالة");
    public string UndoLabel => L("Undo", "تراجع");
    public string FocusLabel => IsFocusMode ? L("Restore", "استعادة") : L("Full Screen", "ملء الشاشة");
    public string CodeLabel => L("Code", "الكود");
    public string ItemLabel => IsSources ? L("Package / Item", "الحزمة / البند") : L("BOQ Hierarchy / Item", "تسلسل المقايسة / البند");
    public string UnitLabel => L("Unit", "الوحدة");
    public string QuantityLabel => L("Total Qty", "إجمالي الكمية");
    public string LocationLabel => L("Location", "الموقع");
    public string EmptyLabel => Packages.Count == 0 ? L("Import BOQs to view their quantity survey.", "استورد المقايسات لعرض حصر الكميات.") : L("No items match this selection.", "لا توجد بنود مطابقة للاختيار.");
    /// <summary>
    /// Counts only item rows, not headers or description rows.
    /// </summary>
    public string Footer => L($"{Rows.Count(r => r.Kind == "Item"):N0} items · {Packages.Count(p => p.IsSelected)} of {Packages.Count} packages", $"{Rows.Count(r => r.Kind == "Item"):N0} بند · {Packages.Count(p => p.IsSelected)} من {Packages.Count} حزمة");
    /// <summary>
    /// The leading empty string is the "no unit filter" entry, followed by the distinct non-blank
    /// units of the effective packages in sorted order.
    /// </summary>
    public IReadOnlyList<string> Units => new[] { "" }.Concat(EffectivePackages().SelectMany(p => p.Rows).Select(r => r.Unit).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct().OrderBy(u => u)).ToArray();
    public bool IsSources => Tab >= 2;
    public bool HasRows => Rows.Count > 0;
    public bool CanUndo => _edits.CanUndo;
    public bool CanGenerate => !IsBusy && !_workspace.IsExportOperationActive;
    /// <summary>
    /// Setting the same value returns early, so dependent properties are only notified on a real
    /// change.
    /// </summary>
    public bool IsBusy { get => _busy; set { if (_busy == value) return; _busy = value; Changed(nameof(IsBusy)); Changed(nameof(CanGenerate)); Changed(nameof(CanExportSelected)); Changed(nameof(StatusPresentation)); } }
    public bool IsFocusMode { get => _focusMode; private set { if (_focusMode == value) return; _focusMode = value; Changed(nameof(IsFocusMode)); Changed(nameof(PageChromeVisibility)); Changed(nameof(FocusLabel)); } }
    public Visibility PageChromeVisibility => IsFocusMode ? Visibility.Collapsed : Visibility.Visible;
    public string ProjectName { get => _projectName; set { _projectName = value; Changed(); } }
    public string SaveLocation { get => _saveLocation; set { _saveLocation = value; Changed(); Changed(nameof(CanGenerate)); } }
    public string Status { get => _status; set { if (_status == value) return; _status = value; Changed(); Changed(nameof(StatusPresentation)); } }
    public OperationalStatusPresentation StatusPresentation => OperationalStatusPresentation.Create(Status, string.Empty, busy: IsBusy, arabic: Arabic);
    /// <summary>
    /// Each keystroke that changes the text rebuilds the rows.
    /// </summary>
    public string Search { get => _search; set { if (_search == value) return; _search = value; Changed(); Changed(nameof(HasActiveFilters)); RebuildRows(); } }
    /// <summary>
    /// A null value is coerced to an empty string. There is no equality check, so every set
    /// rebuilds.
    /// </summary>
    public string UnitFilter { get => _unit; set { _unit = value ?? ""; Changed(); Changed(nameof(HasActiveFilters)); RebuildRows(); } }
    /// <summary>
    /// SaveTabView runs before _tab changes so the old tab's state is stored under its own index.
    /// RestoreTabView then loads the new tab's state before the rebuild.
    /// </summary>
    public int Tab { get => _tab; set { if (_tab == value) return; SaveTabView(); _tab = value; RestoreTabView(value); Changed(); Changed(nameof(IsSources)); Changed(nameof(MechanicalQsActive)); Changed(nameof(ElectricalQsActive)); Changed(nameof(SourceDisciplineIndex)); Changed(nameof(ItemLabel)); RebuildRows(); } }
    /// <summary>
    /// Every card is updated first so the rows are rebuilt only once.
    /// </summary>
    public void SelectAll(bool selected) { foreach (var package in Packages) package.SetSelected(selected); RebuildRows(); }
    public void ToggleFocusMode() => IsFocusMode = !IsFocusMode;
    /// <summary>
    /// HashSet.Add returning false means the key was already collapsed, so it is removed instead,
    /// which makes this a toggle.
    /// </summary>
    public void ToggleGroup(string key) { if (string.IsNullOrEmpty(key)) return; if (!_collapsed.Add(key)) _collapsed.Remove(key); RebuildRows(); }
    /// <summary>
    /// Returns null without opening a dialog when the BasicExport feature is refused.
    /// </summary>
    public string? Browse() => _workspace.RequestCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.BasicExport)
        ? _workspace.BrowseExportWorkspaceDestination(SaveLocation) : null;
    /// <summary>
    /// completed is set only after the action finishes. If the workspace wrapper returns without
    /// that happening, whether through refusal, failure or cancellation, its ProgressDetail is
    /// copied to Status.
    /// </summary>
    public async Task RunExportAsync(Func<System.Threading.CancellationToken, Task> action) {
        if (!_workspace.RequestCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.BasicExport)) {
            Status = _workspace.ProgressDetail; return;
        }
        var completed = false;
        await _workspace.RunExportAsync(L("Export Quantity Survey", "تصدير حصر الكميات"), async token => {
            await action(token); completed = true;
        });
        if (!completed) Status = _workspace.ProgressDetail;
    }
    /// <summary>
    /// The project id comes from the QS source project when one is recorded, otherwise from the
    /// current project.
    /// </summary>
    public ProjectState CaptureExport() => new() { ProjectId = _workspace.State.QuantitySurvey?.SourceProjectId ?? _workspace.State.ProjectId, ProjectName = ProjectName, PricingCurrency = _workspace.State.PricingCurrency, OutputIdentity = _workspace.CurrentEngineerIdentity };
    /// <summary>
    /// Effective packages whose summary card is currently checked.
    /// </summary>
    public IReadOnlyList<QuantitySurveyPackage> SelectedPackages() => EffectivePackages().Where(p => Packages.Any(card => card.Id == p.Id && card.IsSelected)).ToArray();
    /// <summary>
    /// Refreshes first so the captured packages reflect the current workspace state. It returns
    /// null when the project has no quantity survey.
    /// </summary>
    QuantitySurveyWorkspace? CapturePackageSelection() {
        Refresh();
        if (_workspace.State.QuantitySurvey is not { } source) return null;
        return new QuantitySurveyWorkspace {
            SourceProjectId = source.SourceProjectId, GenerationId = source.GenerationId,
            ProjectName = source.SourceProjectId is null || source.SourceProjectId == _workspace.State.ProjectId ? ProjectName : source.ProjectName,
            RootFolder = source.RootFolder, GeneratedAtUtc = source.GeneratedAtUtc,
            Mode = source.Mode, LegacySharedSnapshot = source.LegacySharedSnapshot,
            Packages = SelectedPackages().ToList()
        };
    }
    /// <summary>
    /// The normalized published data, without local edits or source visibility applied.
    /// </summary>
    public IReadOnlyList<QuantitySurveyPackage> AvailablePackages() => _data;
    /// <summary>
    /// The package is chosen in order: the package of the first selected row that has a source
    /// item, then the first checked package, then the first package at all. The id is empty when
    /// there are no packages.
    /// </summary>
    public QuantitySurveyManualContext ManualContext(IEnumerable<QuantitySurveyDisplayRow> selection) {
        var selected = selection.FirstOrDefault(row => row.Source is not null)?.Source;
        var package = (selected is null ? null : _data.FirstOrDefault(value => value.Id == selected.PackageId))
            ?? _data.FirstOrDefault(value => Packages.Any(card => card.Id == value.Id && card.IsSelected))
            ?? _data.FirstOrDefault();
        return new(
            package?.Id ?? "",
            selected?.Hierarchy ?? Array.Empty<string>(),
            Tab % 2 == 0 ? MepDiscipline.Mechanical : MepDiscipline.Electrical);
    }
    /// <summary>
    /// The selection is remembered before the edit so Undo can restore it together with the edit.
    /// </summary>
    public bool AddManual(QuantitySurveyManualItemRequest request) {
        if (!_workspace.RequestCommercialFeature(CommercialFeature.NewProcessing)) {
            return false;
        }
        var package = _data.FirstOrDefault(value => value.Id == request.PackageId);
        if (package is null) return false;
        RememberSelection();
        _edits.AddItem(package, request.Discipline, request.Code, request.Description, request.Unit, request.Quantity, request.Hierarchy);
        Status = L("Manual QS item added · Undo is available.", "تمت إضافة بند حصر يدوي · التراجع متاح.");
        EditChanged(); return true;
    }
    internal bool RequestProductiveAccess() => _workspace.RequestCommercialFeature(CommercialFeature.NewProcessing);
    /// <summary>
    /// Only rows backed by a source item can be removed. The selection snapshot is taken only when
    /// the edit session actually removed something, so a no-op leaves the undo stacks untouched.
    /// </summary>
    public int Remove(IEnumerable<QuantitySurveyDisplayRow> selection) {
        if (!_workspace.RequestCommercialFeature(CommercialFeature.NewProcessing)) {
            return 0;
        }
        var keys = selection.Where(row => row.Source is not null).Select(row => new QsItemKey(row.Source!.PackageId, row.Source.Id)).ToArray();
        if (keys.Length == 0) return 0;
        var removed = _edits.RemoveKeys(keys, _data);
        if (removed == 0) return 0;
        RememberSelection();
        Status = L($"Removed {removed:N0} QS item(s) · source BOQs are unchanged.", $"تمت إزالة {removed:N0} بند من الحصر · المقايسات الأصلية لم تتغير.");
        EditChanged(); return removed;
    }
    /// <summary>
    /// The current selection goes to the redo stack before the remembered one is restored. If the
    /// undo stack is empty, the current selection stays as it is.
    /// </summary>
    public bool Undo() {
        if (!_workspace.RequestCommercialFeature(CommercialFeature.NewProcessing)) {
            return false;
        }
        if (!_edits.Undo()) return false;
        _selectionRedo.Push(ItemSelection.ToHashSet());
        if (_selectionUndo.TryPop(out var remembered)) { ItemSelection.Clear(); ItemSelection.UnionWith(remembered); }
        Status = L("Last QS edit restored.", "تم استعادة آخر تعديل في الحصر.");
        EditChanged(); return true;
    }
    /// <summary>
    /// A non-empty _projectId marks a completed first load. After that, nothing happens unless the
    /// project state object, the generation id or the package list reference changed, or a
    /// presentation refresh is forced.
    /// </summary>
    public void Refresh(bool forcePresentation = false) {
        var loadChanged = _loadedProject is not null && !ReferenceEquals(_loadedProject, _workspace.State);
        var publicationChanged = _generationId != (_workspace.State.QuantitySurvey?.GenerationId ?? Guid.Empty);
        var packageSetChanged = !ReferenceEquals(_publishedPackages, _workspace.State.QuantitySurvey?.Packages);
        if (_projectId != Guid.Empty && !loadChanged && !publicationChanged && !packageSetChanged && !forcePresentation) return;
        // Any real data change discards per-tab views, filters, sort, edits, collapse state, item
        // selection and selection history, because item keys may no longer match.
        if (loadChanged || publicationChanged || packageSetChanged) {
            _tabViews.Clear(); _columnFilters.Clear(); _sortColumn = -1; _edits.Reset(); _collapsed.Clear(); ItemSelection.Clear(); _selectionUndo.Clear(); _selectionRedo.Clear();
        }
        _loadedProject = _workspace.State; _projectId = _workspace.State.ProjectId;
        _generationId = _workspace.State.QuantitySurvey?.GenerationId ?? Guid.Empty;
        // Package checkboxes survive a refresh of the same project. A new project starts empty, so
        // every package defaults to checked through the GetValueOrDefault fallback of true.
        var selections = loadChanged ? new Dictionary<string, bool>() : Packages.ToDictionary(p => p.Id, p => p.IsSelected);
        // A forced presentation refresh reuses _data, so descriptions are normalized again only
        // when the source data changed or nothing was loaded yet.
        if (loadChanged || publicationChanged || packageSetChanged || _publishedPackages is null)
            _data = QuantitySurveyIntegrity.NormalizeDescriptions(_workspace.State.QuantitySurvey?.Packages ?? new List<QuantitySurveyPackage>());
        _publishedPackages = _workspace.State.QuantitySurvey?.Packages;
        _sourceProjection = null; _effectiveCache = null;
        // Each summary gets RebuildRows as a callback, so checking a package card rebuilds the
        // worksheet, and L for its localized text.
        Packages = _data.Select(p => new QuantitySurveyPackageSummary(p, selections.GetValueOrDefault(p.Id, true), RebuildRows, L)).ToArray();
        _lastProjectDisplayName = _workspace.ProjectName;
        ProjectName = _workspace.State.ProjectName;
        // A location the user already chose is kept; the project's last export folder only fills a
        // blank one.
        if (string.IsNullOrWhiteSpace(SaveLocation))
            SaveLocation = _workspace.State.LastExportFolder;
        Changed(nameof(Packages)); Changed(nameof(Units)); Changed(nameof(EmptyLabel)); Changed(nameof(Subtitle)); RebuildRows();
    }
    /// <summary>
    /// With no source exclusions or filters, the edited data is used directly. Otherwise
    /// SourceProjection, which is built over the same edited data, supplies only the visible
    /// contributions. The result is cached until an edit or visibility change clears it.
    /// </summary>
    IReadOnlyList<QuantitySurveyPackage> EffectivePackages() => _effectiveCache ??=
        _workspace.State.QuantitySurveySourceExclusions.Count == 0 && _workspace.State.QuantitySurveySourceFilters.Count == 0
            ? _edits.Apply(_data)
            : SourceProjection.VisiblePackages();
    void EditChanged() {
        // The edited packages are written back into the workspace QS. Recording the new list as
        // _publishedPackages stops the next Refresh from seeing a replaced package set and
        // resetting the edit session.
        if (_workspace.State.QuantitySurvey is { } qs) { qs.Packages = _edits.Apply(_data).ToList(); _publishedPackages = qs.Packages; }
        PendingSave = SaveEditsAsync(_workspace.State);
        _sourceProjection = null; _effectiveCache = null;
        Changed(nameof(CanUndo)); Changed(nameof(CanRedo)); Changed(nameof(Units));
        // RefreshEditedCells updates existing rows in place when the structure is unchanged;
        // otherwise the whole worksheet is rebuilt.
        if (!RefreshEditedCells()) RebuildRows();
    }
    /// <summary>
    /// The rows are regenerated from scratch. After that, the item-to-row index, group headers,
    /// selection callbacks and the selection summary are rebuilt against the new rows.
    /// </summary>
    void RebuildRows() {
        var rows = new List<QuantitySurveyDisplayRow>();
        _eligibleRows = SelectedPackages().SelectMany(p => p.Rows).Where(r => r.Discipline == ActiveDiscipline).ToDictionary(r => new QsItemKey(r.PackageId, r.Id));
        var discipline = Tab % 2 == 0 ? MepDiscipline.Mechanical : MepDiscipline.Electrical;
        var manualRows = _edits.ManualRows.Select(row => row.Id).ToHashSet();
        foreach (var package in SelectedPackages()) {
            // An item is kept when it is in the tab's discipline, passes every column filter,
            // equals the unit filter exactly, and contains the search text somewhere in its code,
            // descriptions, hierarchy or package name. The search ignores case.
            var rowsOfPackage = SortWorksheetItems(package.Rows.Where(r => r.Discipline == discipline
                && MatchesColumnFilters(r)
                && (UnitFilter.Length == 0 || r.Unit == UnitFilter) && (Search.Length == 0 ||
                    string.Join(" ", [r.Code, r.Description, r.GeneralDescription, string.Join(" ", r.Hierarchy), package.Name])
                        .Contains(Search, StringComparison.CurrentCultureIgnoreCase)))).ToArray();
            // A package is skipped when nothing matches while any filter is active, or when its
            // unedited data has no rows of this discipline. A package whose discipline rows are
            // all hidden by source visibility therefore still shows its header when no filter is
            // set.
            if (rowsOfPackage.Length == 0 && (Search.Length > 0 || UnitFilter.Length > 0 || _columnFilters.Count > 0
                || !_data.Any(p => p.Id == package.Id && p.Rows.Any(r => r.Discipline == discipline)))) continue;
            // The same JSON form as CollapseAll, so both address the same key.
            var packageKey = JsonSerializer.Serialize(new[] { package.Id });
            // The trailing package id marks this as a package header; ConfigureGroups and
            // ApplyCellEdits tell package headers apart from section headers by it.
            rows.Add(new("Header", "", package.Name, "", null, "", null, false, packageKey, _collapsed.Contains(packageKey), package.Id));
            if (_collapsed.Contains(packageKey)) continue;
            var section = ""; var lastGeneral = "";
            foreach (var item in rowsOfPackage) {
                // Blank hierarchy levels, and levels equal to the item's own description or
                // general description, are dropped. For example, ["Level 1", "Pumps"] with
                // description "Pumps" gives "Level 1".
                var locationText = string.Join(" › ", item.Hierarchy.Where(h => !string.IsNullOrWhiteSpace(h) && h != item.Description && h != item.GeneralDescription));
                // The section key serializes the package id, discipline and full hierarchy.
                // ConfigureGroups and ApplyCellEdits rebuild this exact form to find the section's
                // members.
                var key = JsonSerializer.Serialize(new[] { package.Id, item.Discipline.ToString() }.Concat(item.Hierarchy));
                // QS views only: a section header is emitted each time the location text differs
                // from the previous item's. Items with the same location that are not adjacent
                // therefore get a second header.
                if (!IsSources && locationText != section) {
                    if (locationText.Length > 0) rows.Add(new("Header", "", locationText, "", null, "", null, false, key, _collapsed.Contains(key)));
                    section = locationText; lastGeneral = "";
                }
                // A collapsed section still shows its header but hides its items. Items with an
                // empty location are never hidden this way.
                if (!IsSources && locationText.Length > 0 && _collapsed.Contains(key)) continue;
                // A description row starts whenever the general description changes within a
                // section. Its group is every matching item of this package with the same
                // hierarchy and general description.
                if (!IsSources && !string.IsNullOrWhiteSpace(item.GeneralDescription) && item.GeneralDescription != lastGeneral)
                { rows.Add(new("Description", "", item.GeneralDescription, "", null, "", null, false, key)
                    { GroupItems = rowsOfPackage.Where(r => r.Hierarchy.SequenceEqual(item.Hierarchy) && r.GeneralDescription == item.GeneralDescription).ToArray() }); lastGeneral = item.GeneralDescription; }
                var itemLocation = IsSources ? QuantitySurveyLocations.Summary(item) : "";
                // Rows are also treated as manual when the edit session reports their id as a
                // manual row.
                var manual = item.IsManualEntry || manualRows.Contains(item.Id);
                // The location column shows "Manual Entry" for manual items, the source summary in
                // source views, a distinct-source count such as "Location (3)" in QS views, or a
                // dash when there are no sources.
                rows.Add(new("Item", item.Code, item.Description, item.Unit, item.Quantity,
                    manual ? L("Manual Entry", "إدخال يدوي") : IsSources ? itemLocation : item.Sources.Count > 0 ? L($"Location ({item.Sources.Distinct().Count()})", $"الموقع ({item.Sources.Distinct().Count()})") : "—", item, manual));
            }
        }
        // Row numbers start at 2 for the first displayed row.
        for (var i = 0; i < rows.Count; i++) rows[i].RowNumber = i + 2;
        Rows = rows;
        _displayById = Rows.Where(r => r.Source is not null).GroupBy(r => new QsItemKey(r.Source!.PackageId, r.Source.Id)).ToDictionary(g => g.Key, g => g.ToArray());
        // ConfigureGroups needs Rows and _eligibleRows already set, since it iterates the new
        // headers.
        ConfigureGroups();
        // Each row's checkbox routes through SelectItems so group counts and the summary stay
        // consistent.
        foreach (var row in Rows) { row.SelectionChanged = (item, value) => SelectItems([item], value); row.RefreshSelected(ItemSelection); }
        // Selection is pruned only to items that still exist after edits. Selected items that are
        // filtered, collapsed or in another discipline stay selected.
        var active = _edits.Apply(_data).SelectMany(p => p.Rows).Select(r => new QsItemKey(r.PackageId, r.Id)).ToHashSet();
        ItemSelection.IntersectWith(active);
        RefreshSelectionSummary();
        Changed(nameof(Rows)); Changed(nameof(HasRows)); Changed(nameof(Footer)); Changed(nameof(CanGenerate));
    }
    void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    public string TextViewLabel => L("Text View", "عرض النص");
    public string ZoomLabel => L("Zoom", "تكبير");
    public TextWrapping DescriptionWrapping => _wrapText ? TextWrapping.Wrap : TextWrapping.NoWrap;
    public TextTrimming DescriptionTrimming => _wrapText ? TextTrimming.None : TextTrimming.CharacterEllipsis;
    public bool WrapText { get => _wrapText; set { _wrapText = value; Changed(); Changed(nameof(DescriptionWrapping)); Changed(nameof(DescriptionTrimming)); } }
    public string DescriptionAlignment { get => _textAlignment; set { _textAlignment = value; Changed(); } }
    /// <summary>
    /// Changes smaller than 0.00001 are ignored, which keeps floating-point noise from raising
    /// notifications.
    /// </summary>
    public double WorksheetZoom { get => _zoom; private set { if (Math.Abs(_zoom - value) < .00001) return; _zoom = value; Changed(); Changed(nameof(ZoomPercent)); } }
    /// <summary>
    /// Invariant "P0" formatting, so 1.25 shows as "125 %" followed by the dropdown marker.
    /// </summary>
    public string ZoomPercent => WorksheetZoom.ToString("P0", System.Globalization.CultureInfo.InvariantCulture) + " ▾";
    public static readonly int[] ZoomPresets = { 50, 75, 85, 90, 100, 110, 125, 150, 175, 200 };
    /// <summary>
    /// The zoom is clamped to 1 % through 200 %.
    /// </summary>
    public void SetZoom(double zoom, string mode = "") { ZoomMode = mode; WorksheetZoom = Math.Clamp(zoom, .01, 2); }
    /// <summary>
    /// Moves to the next preset above or below the current percentage. For example, 100 steps up to
    /// 110, and 103 steps down to 100. The 0.01 margin stops a value sitting on a preset from
    /// selecting that same preset. Past either end, the fallback is 200 or 50.
    /// </summary>
    public void StepZoom(int step) { var percent = WorksheetZoom * 100; SetZoom((step > 0 ? ZoomPresets.FirstOrDefault(p => p > percent + .01, 200) : ZoomPresets.LastOrDefault(p => p < percent - .01, 50)) / 100.0); }
    /// <summary>
    /// The fast path is refused when a filter or sort is active, because an edit could change which
    /// rows match or their order.
    /// </summary>
    bool RefreshEditedCells() {
        if (HasActiveFilters || _sortColumn >= 0) return false;
        var next = SelectedPackages().SelectMany(p => p.Rows).Where(r => r.Discipline == ActiveDiscipline)
            .ToDictionary(r => new QsItemKey(r.PackageId, r.Id));
        // Any added or removed item, or a change to package name, general description or
        // hierarchy, alters headers or grouping, so it returns false for a full rebuild.
        if (next.Count != _eligibleRows.Count) return false;
        foreach (var (key, row) in next)
            if (!_eligibleRows.TryGetValue(key, out var before) || row.PackageName != before.PackageName || row.GeneralDescription != before.GeneralDescription
                || !row.Hierarchy.SequenceEqual(before.Hierarchy)) return false;
        // Only display rows whose record no longer equals the previous one receive the new data.
        foreach (var (key, row) in next) if (row != _eligibleRows[key] && _displayById.TryGetValue(key, out var displayed)) foreach (var item in displayed) item.RefreshData(row);
        // Group lists are remapped to the new row instances so group selection and heading edits
        // see the current values.
        _eligibleRows = next; foreach (var display in Rows.Where(r => r.GroupItems.Count > 0)) display.GroupItems = display.GroupItems.Select(r => next.GetValueOrDefault(new(r.PackageId, r.Id), r)).ToArray();
        RefreshSelectionSummary();
        return true;
    }
    /// <summary>
    /// The revision is captured before awaiting. Status is written only if the same project is
    /// still loaded and no later save has started since, so a slow earlier save cannot overwrite a
    /// newer message.
    /// </summary>
    async Task SaveEditsAsync(ProjectState project) {
        var revision = ++_saveRevision;
        try { await _workspace.SaveStateAsync(); if (ReferenceEquals(project, _workspace.State) && revision == _saveRevision) Status = L("QS changes saved · original BOQs unchanged.", "تم حفظ تعديلات الحصر · المقايسات الأصلية دون تغيير."); }
        catch (Exception ex) { if (ReferenceEquals(project, _workspace.State) && revision == _saveRevision) Status = L("QS edits remain in memory; saving failed: ", "تعديلات الحصر في الذاكرة؛ تعذر الحفظ: ") + ex.Message; }
    }
    /// <summary>
    /// Item rows allow columns 0 to 3 (code, description, unit, quantity). Header and description
    /// rows allow only the text column, and only when they have group items to rename.
    /// </summary>
    public bool CanEditCell(QuantitySurveyDisplayRow row, int column) => row.Source is not null ? column is >= 0 and <= 3 : column == 1 && row.GroupItems.Count > 0;
    /// <summary>
    /// The quantity uses the invariant culture so ParseQuantity can read it back. A row without a
    /// quantity gives an empty string.
    /// </summary>
    public string EditValue(QuantitySurveyDisplayRow row, int column) => column switch { 0 => row.Code, 2 => row.Unit, 3 => row.Quantity?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", _ => row.Text };
    /// <summary>
    /// OriginalQuantity is present only once a total has been overridden, so its presence selects
    /// the override hint.
    /// </summary>
    public string QuantityHint(QuantitySurveyRow row) => row.OriginalQuantity is { } original
        ? L($"QS total override · original {original:G29}; current {row.Quantity:G29}. Partial source visibility uses source quantities.", $"تجاوز إجمالي الحصر · الأصل {original:G29}؛ الحالي {row.Quantity:G29}. عند إخفاء بعض المصادر تُستخدم كمياتها الأصلية.")
        : L("Edit to set an explicit QS total override. Original source quantities remain unchanged.", "عدّل لتعيين تجاوز صريح لإجمالي الحصر. تبقى كميات المصدر الأصلية محفوظة.");
    /// <summary>
    /// Built lazily over the current project state and the edited packages, and rebuilt after every
    /// invalidation.
    /// </summary>
    QuantitySurveySourceVisibility SourceProjection => _sourceProjection ??= new(_workspace.State, _edits.Apply(_data));
    public MepDiscipline ActiveDiscipline => Tab % 2 == 0 ? MepDiscipline.Mechanical : MepDiscipline.Electrical;
    public string SourceFolderHint => L("Open source folder visibility", "فتح إعدادات ظهور مجلدات المصدر");

    public string SourceLabel => L("Sources", "المصادر");
    public string MoreLabel => L("More", "المزيد");
    public string SearchGroupLabel => L("Search", "البحث");
    public string ExportGroupLabel => L("Export", "التصدير");
    public string ClearFiltersLabel => L("Clear filters", "مسح التصفية");
    public bool HasActiveFilters => Search.Length > 0 || UnitFilter.Length > 0 || _columnFilters.Count > 0;
    public string CopyItemsLabel => L("Copy items", "نسخ البنود");
    public bool HasSelectedItems => EligibleSelectedCount > 0;
    /// <summary>
    /// One line per selected eligible row, holding code, description, unit and quantity separated
    /// by tabs. Text fields go through Csv, and the quantity uses invariant G29, so 12.5 never
    /// takes a culture decimal comma.
    /// </summary>
    public string SelectedItemsClipboard() => string.Join(Environment.NewLine,
        SelectedItemPackages().SelectMany(p => p.Rows).Select(row => string.Join("\t", new[] { Csv(row.Code), Csv(row.Description), Csv(row.Unit), row.Quantity.ToString("G29", System.Globalization.CultureInfo.InvariantCulture) })));
    public string ItemsLabel => L("Items", "البنود");
    public string ViewLabel => L("View & Display", "العرض");

    public IReadOnlyList<SourceFolderAllocationIssue> SourceIssues(string folderId) => global::RenriRio.Core.UseCases.SourceFolderVisibility.AllocationIssues(SourceProjection.State, folderId);
    public SourceVisibilitySession OpenSourceVisibility(string packageId) => SourceProjection.Open(packageId, ActiveDiscipline);
    /// <summary>
    /// A session opened for another project or generation is rejected. The state dictionaries are
    /// changed before saving, and if the save throws, the previous entry for this folder is put
    /// back (or removed when there was none) before rethrowing.
    /// </summary>
    public async Task ApplySourceVisibilityAsync(SourceVisibilitySession session, Guid projectId, Guid generationId) {
        if (projectId != _workspace.State.ProjectId || generationId != _workspace.State.QuantitySurvey?.GenerationId) throw new InvalidOperationException(L("The project changed. Reopen Sources.", "تغير المشروع. أعد فتح المصادر."));
        if (!RequestProductiveAccess()) throw new InvalidOperationException(_workspace.ProgressDetail);
        var state = _workspace.State;
        var previous = state.QuantitySurveySourceExclusions.GetValueOrDefault(session.FolderId);
        var previousFilters = state.QuantitySurveySourceFilters.GetValueOrDefault(session.FolderId);
        // An empty exclusion list or empty filter set removes the folder's entry rather than
        // storing an empty value.
        if (session.Excluded.Count == 0) state.QuantitySurveySourceExclusions.Remove(session.FolderId);
        else state.QuantitySurveySourceExclusions[session.FolderId] = session.Excluded.Order().ToList();
        if (session.Filters.IsEmpty) state.QuantitySurveySourceFilters.Remove(session.FolderId);
        else state.QuantitySurveySourceFilters[session.FolderId] = session.Filters;
        try { await _workspace.SaveStateAsync(); }
        catch {
            if (previous is null) state.QuantitySurveySourceExclusions.Remove(session.FolderId);
            else state.QuantitySurveySourceExclusions[session.FolderId] = previous;
            if (previousFilters is null) state.QuantitySurveySourceFilters.Remove(session.FolderId);
            else state.QuantitySurveySourceFilters[session.FolderId] = previousFilters;
            throw;
        }
        // If another project was loaded during the save, this view model's caches belong to that
        // one and must not be rebuilt from the old state.
        if (!ReferenceEquals(state, _workspace.State)) return;
        _sourceProjection = null; _effectiveCache = null;
        RebuildRows(); Changed(nameof(Units));
    }
    /// <summary>
    /// Pairs the current project id with the generation last loaded here, so
    /// ApplySourceVisibilityAsync can detect a newer generation.
    /// </summary>
    public (Guid Project, Guid Generation) SourceRevision => (_workspace.State.ProjectId, _generationId);
    /// <summary>
    /// The backing fields are set directly so the three filters clear with a single rebuild instead
    /// of one per setter. The revision bump makes column filter indicators re-evaluate.
    /// </summary>
    public void ClearFilters() {
        _columnFilters.Clear(); ColumnFilterRevision++; Changed(nameof(ColumnFilterRevision));
        _search = _unit = ""; Changed(nameof(Search)); Changed(nameof(UnitFilter)); Changed(nameof(HasActiveFilters)); RebuildRows();
    }
    public void ExpandAll() { _collapsed.Clear(); RebuildRows(); }
    /// <summary>
    /// Only package headers of checked packages are collapsed; section collapse keys are left as
    /// they are.
    /// </summary>
    public void CollapseAll() { foreach (var p in SelectedPackages()) _collapsed.Add(JsonSerializer.Serialize(new[] { p.Id })); RebuildRows(); }
    /// <summary>
    /// 76 pixels is fixed chrome, and a star description column counts as at least 350. With
    /// defaults, 76 + 110 + 82 + 118 + 182 + 350 = 918, below the default viewport, so the width is
    /// 1160.
    /// </summary>
    public double WorksheetWidth => Math.Max(_viewportWidth, 76 + CodeWidth.Value + UnitWidth.Value + QuantityWidth.Value + LocationWidth.Value + (DescriptionWidth.IsStar ? 350 : DescriptionWidth.Value));
    public double TabStripWidth => Math.Max(420, Math.Min(720, _viewportWidth));
    /// <summary>
    /// With defaults, the star column gets 1160 - 76 - 110 - 82 - 118 - 182 = 592.
    /// </summary>
    public double ActualDescriptionWidth => DescriptionWidth.IsStar ? WorksheetWidth - 76 - CodeWidth.Value - UnitWidth.Value - QuantityWidth.Value - LocationWidth.Value : DescriptionWidth.Value;
    /// <summary>
    /// Widths below 300 are raised to 300, and changes under half a pixel are ignored to avoid
    /// layout feedback loops.
    /// </summary>
    public void SetViewportWidth(double width) { width = Math.Max(300, width); if (Math.Abs(_viewportWidth - width) >= .5) { _viewportWidth = width; Changed(nameof(WorksheetWidth)); Changed(nameof(TabStripWidth)); } }
    /// <summary>
    /// The collapse set and filter dictionary are copied, because the live collections are cleared
    /// and refilled by RestoreTabView.
    /// </summary>
    void SaveTabView() => _tabViews[_tab] = new(_search, _unit, _collapsed.ToArray(), new(_columnFilters), _sortColumn, _sortDescending, [CodeWidth, DescriptionWidth, UnitWidth, QuantityWidth, LocationWidth]);
    /// <summary>
    /// Fields are assigned directly rather than through setters, so no rebuild happens here; the
    /// Tab setter rebuilds once afterwards. A tab with no saved view gets empty filters, no sort
    /// and the default widths.
    /// </summary>
    void RestoreTabView(int tab) {
        _columnFilters.Clear(); _collapsed.Clear();
        var view = _tabViews.GetValueOrDefault(tab);
        _search = view?.Search ?? ""; _unit = view?.Unit ?? ""; _sortColumn = view?.Sort ?? -1; _sortDescending = view?.Descending ?? false;
        if (view is not null) { _collapsed.UnionWith(view.Collapsed); foreach (var f in view.Filters) _columnFilters[f.Key] = f.Value; }
        var widths = view?.Widths ?? new[] { new GridLength(110), new GridLength(1, GridUnitType.Star), new GridLength(82), new GridLength(118), new GridLength(182) };
        CodeWidth = widths[0]; DescriptionWidth = widths[1]; UnitWidth = widths[2]; QuantityWidth = widths[3]; LocationWidth = widths[4];
        foreach (var p in new[] { nameof(Search), nameof(UnitFilter), nameof(HasActiveFilters), nameof(CodeWidth), nameof(DescriptionWidth), nameof(UnitWidth), nameof(QuantityWidth), nameof(LocationWidth), nameof(WorksheetWidth), nameof(ColumnFilterRevision) }) Changed(p);
    }
    /// <summary>
    /// Bumped on every filter or sort change. Bindings that call ColumnFilter, ColumnFiltered or
    /// ColumnSorted watch it to re-evaluate.
    /// </summary>
    public int ColumnFilterRevision { get; private set; }
    public string ColumnFilter(int column) => _columnFilters.GetValueOrDefault(column, "");
    public bool ColumnFiltered(int column) => ColumnFilter(column).Length > 0;
    public bool ColumnSorted(int column) => _sortColumn == column;
    bool _sortDescending; public bool SortDescending => _sortDescending;
    /// <summary>
    /// Indexes outside 0 to 4 are ignored. A value that is empty after trimming removes the filter.
    /// </summary>
    public void SetColumnFilter(int column, string value) {
        if (column is < 0 or > 4) return;
        value = value.Trim();
        if (value.Length == 0) _columnFilters.Remove(column); else _columnFilters[column] = value;
        ColumnFilterRevision++; Changed(nameof(ColumnFilterRevision)); Changed(nameof(HasActiveFilters)); RebuildRows();
    }
    /// <summary>
    /// Sorting rebuilds the rows; a rebuild never resets _sortColumn, so the sort stays on until
    /// the tab view is restored or reset.
    /// </summary>
    public void SortColumn(int column, bool descending) { _sortColumn = column; _sortDescending = descending; ColumnFilterRevision++; Changed(nameof(ColumnFilterRevision)); RebuildRows(); }
    /// <summary>
    /// Column 4 matches against the file, sheet, building, location and row of every source joined
    /// together, so a filter can hit any of them.
    /// </summary>
    static string FilterValue(QuantitySurveyRow row, int column) => column switch {
        0 => row.Code, 1 => row.Description, 2 => row.Unit, 3 => row.Quantity.ToString("G29", System.Globalization.CultureInfo.InvariantCulture),
        4 => string.Join(" ", row.Sources.Select(s => $"{s.SourceFile} {s.SourceSheet} {s.Building} {s.Location} {s.SourceRow}")), _ => "" };
    /// <summary>
    /// Filters combine with AND. Each one is a case-insensitive substring match, and an empty
    /// filter set accepts every row.
    /// </summary>
    bool MatchesColumnFilters(QuantitySurveyRow row) => _columnFilters.All(f => FilterValue(row, f.Key).Contains(f.Value, StringComparison.CurrentCultureIgnoreCase));
    /// <summary>
    /// GroupBy keeps groups in first-appearance order and OrderBy is stable, so sections keep their
    /// place and equal keys keep their original order. Quantity sorts numerically; the other
    /// columns compare text ignoring case.
    /// </summary>
    IEnumerable<QuantitySurveyRow> SortWorksheetItems(IEnumerable<QuantitySurveyRow> items) {
        if (_sortColumn < 0) return items;
        // Sort only within exactly the displayed hierarchy group.
        return items.GroupBy(r => JsonSerializer.Serialize(r.Hierarchy)).SelectMany(group => _sortColumn == 3
            ? (_sortDescending ? group.OrderByDescending(r => r.Quantity) : group.OrderBy(r => r.Quantity))
            : (_sortDescending ? group.OrderByDescending(r => FilterValue(r, _sortColumn), StringComparer.CurrentCultureIgnoreCase)
                : group.OrderBy(r => FilterValue(r, _sortColumn), StringComparer.CurrentCultureIgnoreCase)));
    }
    /// <summary>
    /// Measures every distinct item value in 13-pixel Segoe UI and adds 28 pixels of padding, with
    /// 80 when there are no items. The result is clamped to 220–850 for the description column and
    /// 65–330 for the others. ResizeColumn then applies the difference from the current width.
    /// </summary>
    public void AutoFitColumn(int column) {
        var values = Rows.Where(r => r.Source is not null).Select(r => column switch { 0 => r.Code, 1 => r.Text, 2 => r.Unit, 3 => r.Quantity?.ToString("N2") ?? "", _ => r.Location });
        var typeface = new Typeface("Segoe UI");
        var needed = Math.Clamp(values.Distinct().Select(v => new FormattedText(v, System.Globalization.CultureInfo.CurrentCulture, Controls.QuotationTextDirection.Of(v), typeface, 13, Brushes.Black, 1).WidthIncludingTrailingWhitespace).DefaultIfEmpty(80).Max() + 28, column == 1 ? 220 : 65, column == 1 ? 850 : 330);
        var current = column switch { 0 => CodeWidth.Value, 1 => ActualDescriptionWidth, 2 => UnitWidth.Value, 3 => QuantityWidth.Value, _ => LocationWidth.Value };
        ResizeColumn(column, needed - current);
    }
    /// <summary>
    /// Only manual rows, and only code, description or unit, are affected. Matching ignores case.
    /// With selectionOnly and a null selection nothing matches. The count of changed cells is
    /// returned, or 0 when ApplyCellEdits refuses the batch.
    /// </summary>
    public int ReplaceManualText(string find, string replacement, int column, bool selectionOnly, IReadOnlySet<QsItemKey>? selection = null) {
        if (string.IsNullOrEmpty(find) || column is < 0 or > 2) return 0;
        var edits = Rows.Where(r => r.IsManual && r.Source is not null && (!selectionOnly || selection?.Contains(new(r.Source.PackageId, r.Source.Id)) == true))
            .Select(r => (display: r, column, text: column == 0 ? r.Code : column == 1 ? r.Text : r.Unit))
            .Where(x => x.text.Contains(find, StringComparison.CurrentCultureIgnoreCase))
            .Select(x => (x.display, x.column, replacement: x.text.Replace(find, replacement, StringComparison.CurrentCultureIgnoreCase))).ToArray();
        return edits.Length == 0 || !ApplyCellEdits(edits) ? 0 : edits.Length;
    }
    public string PackageSelectionLabel => L("Included packages…", "الحزم المشمولة…");
    public int EligibleSelectedCount { get; private set; }
    public int HiddenSelectedCount { get; private set; }
    /// <summary>
    /// Visible selected items are the total minus the hidden ones. This gives false when there are
    /// none, true when they equal the number of displayed items, and null otherwise for a tri-state
    /// checkbox.
    /// </summary>
    public bool? VisibleItemsChecked => ItemSelection.Count - HiddenSelectedCount == 0 ? false
        : ItemSelection.Count - HiddenSelectedCount == _displayById.Count ? true : null;
    public string ExportSelectionSummary => L(
        $"{EligibleSelectedCount} eligible items will be exported in the active discipline. {ItemSelection.Count - EligibleSelectedCount} selected items are excluded by source/package visibility or another discipline. {HiddenSelectedCount} selected items are not currently visible (including filtered/collapsed items).",
        $"سيتم تصدير {EligibleSelectedCount} بند مؤهل في التخصص النشط. تم استبعاد {ItemSelection.Count - EligibleSelectedCount} بند بسبب ظهور المصدر/الحزمة أو اختلاف التخصص. يوجد {HiddenSelectedCount} بند محدد غير ظاهر حاليًا (بما فيها البنود المصفاة أو المطوية).");
    public IReadOnlyList<QuantitySurveyRow> EligibleItems() => _eligibleRows.Values.ToArray();
    /// <summary>
    /// Both lists are taken before any change, so deselecting the first group cannot affect which
    /// rows are added.
    /// </summary>
    public void InvertVisibleSelection() {
        var displayed = Rows.Where(r => r.Source is not null).ToArray();
        var add = displayed.Where(r => !r.ItemSelected).Select(r => r.Source!).ToArray();
        var remove = displayed.Where(r => r.ItemSelected).Select(r => r.Source!).ToArray();
        SelectItems(remove, false); SelectItems(add, true);
    }
    /// <summary>
    /// Deselects every existing edited item that has no display row, whatever the reason it is
    /// hidden.
    /// </summary>
    public void ClearHiddenSelection() => SelectItems(_edits.Apply(_data).SelectMany(p => p.Rows).Where(r => !_displayById.ContainsKey(new(r.PackageId, r.Id))), false);
    public void SelectGroup(QuantitySurveyDisplayRow row, bool selected) => SelectItems(row.GroupItems, selected);
    /// <summary>
    /// Eligible counts selected keys present in _eligibleRows; hidden counts selected keys without
    /// a display row. A key can be both.
    /// </summary>
    void RefreshSelectionSummary() {
        EligibleSelectedCount = ItemSelection.Count(_eligibleRows.ContainsKey); HiddenSelectedCount = ItemSelection.Count(k => !_displayById.ContainsKey(k));
        Changed(nameof(SelectionLabel)); Changed(nameof(CanExportSelected)); Changed(nameof(HasSelectedItems)); Changed(nameof(ExportSelectionSummary)); Changed(nameof(VisibleItemsChecked));
    }
    /// <summary>
    /// Package headers take the package's eligible rows, and section headers take the rows whose
    /// section key matches their GroupKey. Description rows keep the groups set in RebuildRows.
    /// Every membership is also recorded in _groupsByItem.
    /// </summary>
    void ConfigureGroups() {
        static string Section(QuantitySurveyRow r) => JsonSerializer.Serialize(new[] { r.PackageId, r.Discipline.ToString() }.Concat(r.Hierarchy));
        _groupsByItem.Clear();
        var byPackage = _eligibleRows.Values.ToLookup(r => r.PackageId);
        var byHierarchy = _eligibleRows.Values.ToLookup(Section);
        foreach (var row in Rows.Where(r => r.Kind == "Header")) {
            row.GroupItems = row.SourcePackageId.Length > 0 ? byPackage[row.SourcePackageId].ToArray() : byHierarchy[row.GroupKey].ToArray();
            row.SetGroupCount(row.GroupItems.Count(r => ItemSelection.Contains(new(r.PackageId, r.Id))));
            foreach (var item in row.GroupItems) {
                var key = new QsItemKey(item.PackageId, item.Id);
                if (!_groupsByItem.TryGetValue(key, out var owners)) _groupsByItem[key] = owners = new();
                owners.Add(row);
            }
            if (row.SourcePackageId.Length > 0) {
                var package = _data.First(p => p.Id == row.SourcePackageId);
                // The file count covers distinct source files across every discipline of the
                // unedited package. The item count covers only the eligible group members.
                row.FolderSummary = L($"{package.Rows.SelectMany(r => r.Sources).Select(s => s.SourceFile).Distinct().Count()} files · {row.GroupItems.Count} included items", $"{package.Rows.SelectMany(r => r.Sources).Select(s => s.SourceFile).Distinct().Count()} ملف · {row.GroupItems.Count} بند مشمول");
                row.FolderEnabled = row.GroupItems.Any(r => r.Sources.Count > 0);
                row.FolderAction = row.FolderEnabled ? L("Hide", "إخفاء") : L("Show", "إظهار");
                row.VisibilityHint = L("Source visibility also controls export inclusion. Click the folder icon to manage sources; double-click its heading to edit the project label.", "ظهور المصادر يحدد شمولها في التصدير. انقر أيقونة المجلد لإدارة المصادر، أو العنوان مرتين لتعديل اسمه داخل المشروع.");
                // Toggling is offered only when the package has active-discipline rows with
                // sources in its unedited data, even if those are currently hidden.
                row.CanToggleFolder = package.Rows.Any(r => r.Discipline == ActiveDiscipline && r.Sources.Count > 0);
            }
        }
    }
    /// <summary>
    /// The revision is captured before the session opens so a project or generation switch during
    /// the operation is detected. Every node is set to the opposite of the folder's current state.
    /// IsBusy blocks re-entry, and errors are shown in Status.
    /// </summary>
    public async Task ToggleFolderAsync(QuantitySurveyDisplayRow row) {
        if (!row.CanToggleFolder || IsBusy) return;
        var revision = SourceRevision;
        var session = OpenSourceVisibility(row.SourcePackageId);
        foreach (var node in session.Nodes) session.SetEnabled(node.Id, !row.FolderEnabled);
        IsBusy = true;
        try { await ApplySourceVisibilityAsync(session, revision.Project, revision.Generation); Status = L("Source visibility updated; export uses included contributions. Selection preserved.", "تم تحديث ظهور المصادر؛ التصدير يستخدم الكميات المشمولة مع حفظ التحديد."); }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// A new edit invalidates redo. Above 32 snapshots the oldest is dropped: stack enumeration
    /// runs newest first, so after Reverse the first element is the oldest, and pushing the rest
    /// back leaves the newest on top.
    /// </summary>
    void RememberSelection() { _selectionUndo.Push(ItemSelection.ToHashSet()); _selectionRedo.Clear(); if (_selectionUndo.Count > 32) { var kept = _selectionUndo.Reverse().Skip(1).ToArray(); _selectionUndo.Clear(); foreach (var item in kept) _selectionUndo.Push(item); } }
    public bool CanRedo => _edits.CanRedo;
    /// <summary>
    /// Mirrors Undo: the current selection goes to the undo stack and the one remembered at undo
    /// time is restored.
    /// </summary>
    public bool Redo() {
        if (!RequestProductiveAccess() || !_edits.Redo()) return false;
        _selectionUndo.Push(ItemSelection.ToHashSet());
        if (_selectionRedo.TryPop(out var remembered)) { ItemSelection.Clear(); ItemSelection.UnionWith(remembered); }
        EditChanged(); return true;
    }
    /// <summary>
    /// Edits are validated and accumulated against the edited rows, so several edits to one item in
    /// a batch stack up. Any validation failure throws; the message goes to Status and nothing is
    /// committed.
    /// </summary>
    public bool ApplyCellEdits(IEnumerable<(QuantitySurveyDisplayRow Row, int Column, string Value)> edits) {
        if (!RequestProductiveAccess()) return false;
        try {
            var baseRows = _edits.Apply(_data).SelectMany(p => p.Rows).ToDictionary(r => new QsItemKey(r.PackageId, r.Id));
            var updated = new Dictionary<QsItemKey, QuantitySurveyRow>();
            string? packageId = null, packageName = null;
            foreach (var (display, column, value) in edits) {
                if (!CanEditCell(display, column)) throw new InvalidOperationException(L("Choose an editable item or heading cell.", "اختر خلية بند أو عنوان قابلة للتحرير."));
                if (display.Source is { } source) {
                    var key = new QsItemKey(source.PackageId, source.Id);
                    if (!baseRows.TryGetValue(key, out var committed)) throw new InvalidOperationException(L("This item is no longer in the project.", "لم يعد هذا البند موجودًا في المشروع."));
                    var current = updated.GetValueOrDefault(key, committed);
                    // A total override is refused when the displayed row has fewer source
                    // occurrences than the committed one, meaning some sources are hidden.
                    if (column == 3 && source.Sources.Count != committed.Sources.Count) throw new InvalidOperationException(L("Show all source occurrences before overriding the item total.", "أظهر جميع مواضع المصدر قبل تجاوز إجمالي كمية البند."));
                    current = column switch {
                        0 => current with { Code = value },
                        1 => current with { Description = value },
                        3 => current with { Quantity = ParseQuantity(value), OriginalQuantity = current.OriginalQuantity ?? current.Quantity },
                        2 => current with { Unit = value },
                        _ => current
                    };
                    updated[key] = current;
                } else {
                    // A package heading rename is also passed to UpdateRows as the package's new
                    // name.
                    if (display.SourcePackageId.Length > 0) { packageId = display.SourcePackageId; packageName = value; }
                    // Targets every row of the package for a package header. For a section or
                    // description row, it targets rows with the same section key, and description
                    // rows also require the same general description.
                    foreach (var committed in baseRows.Values.Where(r => display.SourcePackageId.Length > 0
                        ? r.PackageId == display.SourcePackageId
                        : JsonSerializer.Serialize(new[] { r.PackageId, r.Discipline.ToString() }.Concat(r.Hierarchy)) == display.GroupKey
                            && (display.Kind != "Description" || r.GeneralDescription == display.Text))) {
                        var key = new QsItemKey(committed.PackageId, committed.Id);
                        var current = updated.GetValueOrDefault(key, committed);
                        if (display.Kind == "Description") current = current with { GeneralDescription = value };
                        else if (display.SourcePackageId.Length > 0) current = current with { PackageName = value };
                        else if (current.Hierarchy.ToArray() is { Length: > 0 } parts) {
                        // A full destination path may be entered as "Level 2 › Level 3".
                        var replacement = value.Split(" › ", StringSplitOptions.None);
                        if (replacement.Length == parts.Length) parts = replacement;
                        else if (replacement.Length == 1) parts[^1] = value;
                        else throw new ArgumentException(L("Keep the same hierarchy levels, separated by ›.", "حافظ على مستويات التسلسل مفصولة بالرمز ›."));
                        current = current with { Hierarchy = parts };
                    } else continue;
                        updated[key] = current;
                    }
                }
            }
            // When the session reports no effective change, this counts as success but takes no
            // selection snapshot and starts no save.
            if (!_edits.UpdateRows(updated, _data, packageId, packageName)) return true;
            RememberSelection(); Status = L("QS edit committed · saving project…", "تم تثبيت تعديل الحصر · جارٍ حفظ المشروع…"); EditChanged(); return true;
        } catch (Exception ex) { Status = ex.Message; return false; }
    }
    static decimal ParseQuantity(string value) {
        // The Arabic decimal separator is mapped to '.'. Empty input means zero.
        value = value.Trim().Replace('٫', '.');
        if (value.Length == 0) return 0;
        // Accept Arabic-Indic numerals while preserving exact InvariantCulture decimals.
        value = new string(value.Select(c => c is >= '٠' and <= '٩' ? (char)('0' + c - '٠') : c).ToArray());
        // Only a decimal point and a leading sign are allowed, so thousands separators are
        // rejected. Negatives fail as well. For example, "١٢٫٥" becomes "12.5" and parses to 12.5.
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var quantity) || quantity < 0)
            throw new ArgumentException("Enter a non-negative decimal quantity. / أدخل كمية عشرية غير سالبة.");
        return quantity;
    }
    public void ResizeColumn(int column, double delta) {
        // Non-description columns are clamped to 50–500 pixels.
        GridLength Size(GridLength current) => new(Math.Clamp(current.Value + delta, 50, 500));
        // The description column is converted from star to a fixed width based on its current
        // actual width, clamped to 180–1600.
        switch (column) { case 0: CodeWidth = Size(CodeWidth); Changed(nameof(CodeWidth)); break; case 1: DescriptionWidth = new(Math.Clamp(ActualDescriptionWidth + delta, 180, 1600)); Changed(nameof(DescriptionWidth)); break; case 2: UnitWidth = Size(UnitWidth); Changed(nameof(UnitWidth)); break; case 3: QuantityWidth = Size(QuantityWidth); Changed(nameof(QuantityWidth)); break; case 4: LocationWidth = Size(LocationWidth); Changed(nameof(LocationWidth)); break; }
        Changed(nameof(WorksheetWidth));
    }
    // Quoting/escaping convention for tab/newline-delimited clipboard rows.
    internal static string Csv(string value) => value.IndexOfAny(new[] { '\t', '\n', '\r', '"' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    /// <summary>
    /// Per-tab snapshot restored by RestoreTabView. Widths are stored in the order code,
    /// description, unit, quantity, location.
    /// </summary>
    sealed record TabView(string Search, string Unit, string[] Collapsed, Dictionary<int, string> Filters, int Sort, bool Descending, GridLength[] Widths);
}
