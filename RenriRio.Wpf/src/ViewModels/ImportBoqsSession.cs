using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// Wraps one imported workbook for the session list and holds its selection flag; Update swaps the
/// workbook in place so the row object, and with it the selection, survives a resync.
/// </summary>
public sealed class ImportBoqsSessionRow(ImportedFileRow workbook) : INotifyPropertyChanged
{
    private bool _selected;
    public ImportedFileRow Workbook { get; private set; } = workbook;
    public bool IsSelected { get => _selected; set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raises a change only when the new workbook differs by ==, so passing the same instance again
    /// stays silent.
    /// </summary>
    internal void Update(ImportedFileRow workbook) { if (Workbook == workbook) return; Workbook = workbook; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Workbook))); }
}

public sealed class ImportBoqsSession : INotifyPropertyChanged
{
    /// <summary>
    /// Rows, View and every count read this one collection; Rows and View are wrappers over it, not
    /// copies.
    /// </summary>
    private readonly ObservableCollection<ImportBoqsSessionRow> _rows = [];
    /// <summary>
    /// Session keys the user removed, compared case-insensitively; Synchronize drops workbooks with
    /// these keys, so a resync cannot bring removed rows back.
    /// </summary>
    private readonly HashSet<string> _removed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the latest removal batch; each RemoveSelected replaces it, so undo restores just
    /// that batch.
    /// </summary>
    private readonly List<ImportBoqsSessionRow> _lastRemoved = [];
    private Guid? _projectId;
    /// <summary>
    /// Set by ResetAfterSuccessfulUndo; while it is set, Synchronize ignores updates for the same
    /// project until CompleteImport, Start or ReconcileAfterUndo clears it.
    /// </summary>
    private bool _afterUndo;
    private string _filter = "All";
    /// <summary>
    /// Set during bulk selection or collection changes so that SelectionChanged does not raise one
    /// notification per row; callers raise a single Notify afterwards.
    /// </summary>
    private bool _updating;
    private bool _reviewOnly;
    private bool _confirmRemoval;
    public ImportBoqsSession()
    {
        Rows = new ReadOnlyObservableCollection<ImportBoqsSessionRow>(_rows);
        // The filter delegate reads _filter and _reviewOnly when it runs, so changing them only
        // takes effect after View.Refresh.
        View = new ListCollectionView(_rows) { Filter = item => Matches((ImportBoqsSessionRow)item) };
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public ReadOnlyObservableCollection<ImportBoqsSessionRow> Rows { get; }
    public System.ComponentModel.ICollectionView View { get; }
    public IEnumerable<ImportedFileRow> TrayFiles => _rows.Select(row => row.Workbook);
    public int Count => _rows.Count;
    public int MechanicalCount => _rows.Count(row => IsMechanical(row.Workbook));
    public int ElectricalCount => _rows.Count(row => IsElectrical(row.Workbook));
    public int ReviewCount => _rows.Count(row => IsReview(row.Workbook));
    public int SelectedCount => _rows.Count(row => row.IsSelected);
    public bool HasSelection => SelectedCount > 0;
    public bool IsEmpty => Count == 0;
    public bool HasNoVisibleRows => View.IsEmpty;
    public int RemovedCount => _lastRemoved.Count;
    public bool CanUndoRemoval => RemovedCount > 0;
    public bool ConfirmRemoval => _confirmRemoval;
    /// <summary>
    /// Example: 4 visible rows with 0 selected gives false, with 4 selected gives true, and with 2
    /// selected gives null.
    /// </summary>
    public bool? AllVisibleSelected { get { var values = View.Cast<ImportBoqsSessionRow>().ToArray(); var count = values.Count(row => row.IsSelected); return count == 0 ? false : count == values.Length ? true : null; } }
    public string Filter
    {
        get => _filter;
        set { if (_filter == value) return; _filter = value; RefreshFilter(); }
    }
    public bool ReviewOnly
    {
        get => _reviewOnly;
        set { if (_reviewOnly == value) return; _reviewOnly = value; RefreshFilter(); }
    }
    public void Synchronize(Guid projectId, IReadOnlyList<ImportedFileRow> workbooks)
    {
        // A different project restarts the session; Start clears state and then calls back in here
        // with _projectId already equal, so it does not recurse again.
        if (_projectId != projectId) { Start(projectId, workbooks); return; }
        if (_afterUndo) return;
        // Existing rows are looked up by session key so that a refreshed workbook reuses its row
        // and keeps its selection, while new keys get fresh rows with the handler attached.
        var prior = _rows.ToDictionary(row => row.Workbook.SessionKey, StringComparer.OrdinalIgnoreCase);
        var next = workbooks.Where(row => !_removed.Contains(row.SessionKey)).Select(row =>
        {
            if (!prior.TryGetValue(row.SessionKey, out var item)) { item = new ImportBoqsSessionRow(row); item.PropertyChanged += SelectionChanged; }
            else item.Update(row);
            return item;
        }).ToArray();
        // Compares row references in order; the collection is rebuilt only when membership or
        // order changes, and dropped rows are detached first so they stop notifying.
        if (!_rows.SequenceEqual(next))
        {
            foreach (var removed in _rows.Except(next)) removed.PropertyChanged -= SelectionChanged;
            _updating = true; _rows.Clear(); foreach (var row in next) _rows.Add(row); _updating = false;
        }
        // Runs even when nothing changed: it deselects rows the filter now hides, clears the
        // confirmation flag and notifies every property.
        RefreshFilter();
    }
    public void Start(Guid projectId, IReadOnlyList<ImportedFileRow> workbooks)
    {
        Clear();
        _projectId = projectId;
        _afterUndo = false;
        Synchronize(projectId, workbooks);
    }
    public void ResetAfterSuccessfulUndo()
    {
        Clear();
        _afterUndo = true;
        Notify();
    }
    public void CompleteImport(Guid projectId, IReadOnlyList<ImportedFileRow> workbooks)
    {
        if (_projectId != projectId || _afterUndo) { Start(projectId, workbooks); return; }
        Synchronize(projectId, workbooks);
    }
    public void ReconcileAfterUndo(Guid projectId, IReadOnlyList<ImportedFileRow> workbooks)
    {
        // An empty workbook list after undo returns to the after-undo state; otherwise the session
        // resumes normal syncing and the previous removal can no longer be undone.
        if (workbooks.Count == 0) { ResetAfterSuccessfulUndo(); return; }
        _afterUndo = false;
        _lastRemoved.Clear();
        Synchronize(projectId, workbooks);
    }
    private void Clear()
    {
        foreach (var row in _rows) row.PropertyChanged -= SelectionChanged;
        // Raises nothing itself; every caller notifies afterwards, either directly or through
        // Synchronize.
        _rows.Clear(); _removed.Clear(); _lastRemoved.Clear(); _filter = "All"; _reviewOnly = false; _confirmRemoval = false;
    }
    public void ToggleVisibleSelection()
    {
        // Null and false both lead to selecting every visible row; only a fully selected view is
        // cleared.
        var value = !AllVisibleSelected.GetValueOrDefault();
        _updating = true;
        foreach (ImportBoqsSessionRow row in View) row.IsSelected = value;
        _updating = false;
        _confirmRemoval = false;
        Notify();
    }
    public void ClearSelection()
    {
        _updating = true; foreach (var row in _rows) row.IsSelected = false; _updating = false; _confirmRemoval = false; Notify();
    }
    /// <summary>
    /// A single selected row is removed at once; two or more only set ConfirmRemoval, which any
    /// later selection or filter change resets.
    /// </summary>
    public void RequestRemoval() { if (!HasSelection) return; if (SelectedCount == 1) { RemoveSelected(); return; } _confirmRemoval = true; Notify(); }
    public void CancelRemoval() { _confirmRemoval = false; Notify(); }
    public void RemoveSelected()
    {
        // Rows hidden by the current filter are left alone even if they are selected.
        var selected = _rows.Where(row => row.IsSelected && Matches(row)).ToArray();
        if (selected.Length == 0) return;
        _lastRemoved.Clear(); _lastRemoved.AddRange(selected);
        _updating = true;
        foreach (var row in selected) { _removed.Add(row.Workbook.SessionKey); row.IsSelected = false; _rows.Remove(row); }
        _updating = false;
        // Once the list is empty, the filter returns to All so that later rows are not hidden.
        if (_rows.Count == 0) { _filter = "All"; _reviewOnly = false; }
        _confirmRemoval = false;
        View.Refresh(); Notify();
    }
    public void UndoRemoval(IReadOnlyList<ImportedFileRow> currentWorkbooks)
    {
        if (_afterUndo || !CanUndoRemoval) return;
        // The old row objects are detached and dropped; Synchronize rebuilds those workbooks as
        // new, unselected rows in the order of currentWorkbooks.
        foreach (var row in _lastRemoved) { _removed.Remove(row.Workbook.SessionKey); row.PropertyChanged -= SelectionChanged; }
        _lastRemoved.Clear(); Synchronize(_projectId!.Value, currentWorkbooks);
    }
    private void RefreshFilter()
    {
        _updating = true; foreach (var row in _rows.Where(row => !Matches(row))) row.IsSelected = false; _updating = false;
        _confirmRemoval = false;
        View.Refresh(); Notify();
    }
    /// <summary>
    /// Both conditions must hold; any filter name other than the three listed, including All, lets
    /// every row through.
    /// </summary>
    private bool Matches(ImportBoqsSessionRow row) => (!_reviewOnly || IsReview(row.Workbook)) && _filter switch { "Mechanical" => IsMechanical(row.Workbook), "Electrical" => IsElectrical(row.Workbook), "Review" => IsReview(row.Workbook), _ => true };
    private static bool IsMechanical(ImportedFileRow row) => row.MechanicalItems > 0 || row.Discipline.Contains("Mechanical", StringComparison.OrdinalIgnoreCase);
    private static bool IsElectrical(ImportedFileRow row) => row.ElectricalItems > 0 || row.Discipline.Contains("Electrical", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Counts as review when any item needs review or when the result is anything other than
    /// Accepted, in any letter case.
    /// </summary>
    private static bool IsReview(ImportedFileRow row) => row.NeedsReview > 0 || !row.Result.Equals("Accepted", StringComparison.OrdinalIgnoreCase);
    private void SelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_updating || e.PropertyName != nameof(ImportBoqsSessionRow.IsSelected)) return;
        _confirmRemoval = false;
        Notify();
    }
    /// <summary>
    /// The empty property name tells bindings that every property may have changed, so the computed
    /// counts are read again.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
