/*
 * Holds a user's pending edits to a quantity survey as overlay state over the untouched source
 * packages: manually added rows, removals by row id or by package/item key, row overrides and
 * package renames. Apply rebuilds the visible packages from the source plus this overlay, and the
 * editing methods read that view to decide which requests really change something. Every editing
 * method validates its input, then calls Remember before mutating, so a rejected or no-op call
 * leaves both state and history unchanged. Undo and Redo swap whole snapshots of the overlay
 * between two stacks.
 */
using System.Collections.Immutable;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Pure UI command/session state. All undo/redo and overlay decisions remain independent of
/// UI controls and renderer objects.
/// </summary>
public sealed class QuantitySurveyEditSession
{
    /// <summary>
    /// Maximum number of undo steps kept; Remember drops the oldest snapshot once a push exceeds
    /// it.
    /// </summary>
    private const int UndoLimit = 32;
    /// <summary>
    /// Source row ids hidden by Remove; manual rows are deleted outright rather than listed here.
    /// </summary>
    private readonly HashSet<Guid> _excluded = [];
    private readonly List<QuantitySurveyRow> _manual = [];
    private readonly Stack<Snapshot> _undo = new();
    private readonly Stack<Snapshot> _redo = new();
    /// <summary>
    /// Package/item keys hidden by RemoveKeys, checked in Apply alongside the id set.
    /// </summary>
    private readonly HashSet<QsItemKey> _excludedKeys = [];
    /// <summary>
    /// Replacement rows from UpdateRows, substituted in Apply after filtering and concatenation, so
    /// they can target both source and manual rows.
    /// </summary>
    private ImmutableDictionary<QsItemKey, QuantitySurveyRow> _overrides = ImmutableDictionary<QsItemKey, QuantitySurveyRow>.Empty;
    private ImmutableDictionary<string, string> _packageNames = ImmutableDictionary<string, string>.Empty;

    /// <summary>
    /// The mutable collections are copied into arrays, while the immutable dictionaries can be held
    /// by reference because they never change in place.
    /// </summary>
    private sealed record Snapshot(
        Guid[] Excluded,
        QuantitySurveyRow[] Manual,
        QsItemKey[] Keys,
        ImmutableDictionary<QsItemKey, QuantitySurveyRow> Overrides,
        ImmutableDictionary<string, string> PackageNames);

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public IReadOnlyCollection<Guid> ExcludedIds => _excluded;
    public IReadOnlyList<QuantitySurveyRow> ManualRows => _manual;

    public QuantitySurveyRow AddItem(
        QuantitySurveyPackage package,
        MepDiscipline discipline,
        string code,
        string description,
        string unit,
        decimal quantity,
        IReadOnlyList<string> hierarchy)
    {
        // Both checks run before Remember, so a rejected add creates no undo step.
        if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Item description is required.", nameof(description));
        if (quantity < 0m) throw new ArgumentOutOfRangeException(nameof(quantity), "Quantity cannot be negative.");
        Remember();
        var row = new QuantitySurveyRow(
            Guid.NewGuid(),
            package.Id,
            package.Name,
            code.Trim(),
            description.Trim(),
            unit.Trim(),
            quantity,
            Array.Empty<SourceOccurrence>())
        {
            Discipline = discipline,
            IsManualEntry = true,
            Hierarchy = hierarchy.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray()
        };
        _manual.Add(row);
        return row;
    }

    public int Remove(IEnumerable<Guid> ids, IReadOnlyList<QuantitySurveyPackage> source)
    {
        var requested = ids.Distinct().ToHashSet();
        var sourceIds = source.SelectMany(package => package.Rows).Select(row => row.Id).ToHashSet();
        // Counts manual matches plus source ids not already excluded; for example, requesting one
        // manual id and two source ids, one already excluded, returns 2.
        var count = _manual.Count(row => requested.Contains(row.Id)) + requested.Count(id => sourceIds.Contains(id) && !_excluded.Contains(id));
        // Nothing would change, so no undo step is recorded.
        if (count == 0) return 0;
        Remember();
        _manual.RemoveAll(row => requested.Contains(row.Id));
        _excluded.UnionWith(requested.Where(sourceIds.Contains));
        return count;
    }

    public bool Undo()
    {
        if (!_undo.TryPop(out var snapshot)) return false;
        // The current state goes onto redo before the restore, so Redo can return to it.
        _redo.Push(Capture());
        Restore(snapshot);
        return true;
    }

    public void Reset()
    {
        _excluded.Clear();
        _excludedKeys.Clear();
        _manual.Clear();
        _undo.Clear();
        _redo.Clear();
        _overrides = ImmutableDictionary<QsItemKey, QuantitySurveyRow>.Empty;
        _packageNames = ImmutableDictionary<string, string>.Empty;
    }

    /// <summary>
    /// Order matters: rows are filtered, manual rows for the same package are appended, then
    /// overrides replace rows by key, and the renamed name is used when one exists.
    /// </summary>
    public IReadOnlyList<QuantitySurveyPackage> Apply(IReadOnlyList<QuantitySurveyPackage> source) =>
        source
            .Select(package => new QuantitySurveyPackage(
                package.Id,
                _packageNames.GetValueOrDefault(package.Id, package.Name),
                package.Rows
                    .Where(row => !_excluded.Contains(row.Id) && !_excludedKeys.Contains(new(row.PackageId, row.Id)))
                    .Concat(_manual.Where(row => row.PackageId == package.Id))
                    .Select(row => _overrides.GetValueOrDefault(new(row.PackageId, row.Id), row))
                    .ToArray()))
            .ToArray();

    private void Remember()
    {
        _redo.Clear();
        _undo.Push(Capture());
        // When 33 snapshots are held, the oldest is dropped, leaving 32.
        if (_undo.Count <= UndoLimit) return;
        // Stack enumeration runs newest first, so Reverse gives oldest first; Skip(1) drops the
        // oldest and re-pushing in that order puts the newest back on top.
        var retained = _undo.Reverse().Skip(1).ToArray();
        _undo.Clear();
        foreach (var item in retained) _undo.Push(item);
    }

    private Snapshot Capture() =>
        new([.. _excluded], [.. _manual], [.. _excludedKeys], _overrides, _packageNames);

    private void Restore(Snapshot s)
    {
        _excluded.Clear(); _excluded.UnionWith(s.Excluded);
        _excludedKeys.Clear(); _excludedKeys.UnionWith(s.Keys);
        _manual.Clear(); _manual.AddRange(s.Manual);
        _overrides = s.Overrides; _packageNames = s.PackageNames;
    }

    public bool Redo()
    {
        if (!_redo.TryPop(out var snapshot)) return false;
        _undo.Push(Capture());
        Restore(snapshot);
        return true;
    }

    public int RemoveKeys(IEnumerable<QsItemKey> keys, IReadOnlyList<QuantitySurveyPackage> source)
    {
        // Only keys visible in the current effective view count, so repeated or stale keys are
        // ignored.
        var current = Apply(source).SelectMany(p => p.Rows).Select(r => new QsItemKey(r.PackageId, r.Id)).ToHashSet();
        var requested = keys.Where(current.Contains).ToHashSet();
        if (requested.Count == 0) return 0;
        // Matching manual rows are deleted, and the keys are also recorded so matching source rows
        // stay hidden.
        Remember(); _manual.RemoveAll(r => requested.Contains(new(r.PackageId, r.Id))); _excludedKeys.UnionWith(requested);
        return requested.Count;
    }

    public void UpdateManual(IReadOnlyDictionary<QsItemKey, QuantitySurveyRow> replacements)
    {
        foreach (var (key, row) in replacements)
        {
            // Each key must name an existing manual row, and the replacement must keep that key's
            // id and package.
            if (!_manual.Any(r => r.Id == key.ItemId && r.PackageId == key.PackageId) || row.Id != key.ItemId || row.PackageId != key.PackageId)
                throw new InvalidOperationException("Source-controlled cells are read-only.");
            if (row.Quantity < 0m) throw new ArgumentException("Quantity must be non-negative.");
        }
        // Validation runs even when empty, but an empty map records no undo step.
        if (replacements.Count == 0) return;
        Remember();
        // Any override for an edited manual row is dropped so the new manual value shows in Apply.
        _overrides = _overrides.RemoveRange(replacements.Keys);
        for (var i = 0; i < _manual.Count; i++)
            if (replacements.TryGetValue(new(_manual[i].PackageId, _manual[i].Id), out var row)) _manual[i] = row;
    }

    public bool UpdateRows(
        IReadOnlyDictionary<QsItemKey, QuantitySurveyRow> replacements,
        IReadOnlyList<QuantitySurveyPackage> source,
        string? packageId = null,
        string? packageName = null)
    {
        var current = Apply(source).SelectMany(p => p.Rows).ToDictionary(r => new QsItemKey(r.PackageId, r.Id));
        foreach (var (key, row) in replacements)
        {
            if (!current.TryGetValue(key, out var existing) || row.Id != key.ItemId || row.PackageId != key.PackageId
                || row.Discipline != existing.Discipline || !row.Sources.SequenceEqual(existing.Sources))
                throw new InvalidOperationException("QS identity and source links cannot be edited.");
            if (row.Quantity < 0m) throw new ArgumentException("Quantity must be non-negative.");
        }
        // Replacements equal to the current row are skipped so an unchanged save records no undo
        // step.
        var effective = replacements.Where(p => p.Value != current[p.Key]).ToArray();
        if (packageId is not null && !source.Any(p => p.Id == packageId)) throw new ArgumentException("Unknown package.");
        // A rename counts only when both id and name are given and the name differs from the
        // currently shown one.
        var rename = packageId is not null && packageName is not null && Apply(source).First(p => p.Id == packageId).Name != packageName;
        if (effective.Length == 0 && !rename) return false;
        Remember(); _overrides = _overrides.SetItems(effective);
        if (rename) _packageNames = _packageNames.SetItem(packageId!, packageName!);
        return true;
    }
}
