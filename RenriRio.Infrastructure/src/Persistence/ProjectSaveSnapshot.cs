/*
 * Builds detached deep copies of ProjectState graphs for saving, export and pricing. Each copy
 * runs through a reference-keyed "seen" map that records every clone, so shared references and
 * cycles resolve to one copy. Entry points seed that map before calling Copy: item lists go to
 * replacement lists, evidence maps to itself so it is shared, and excluded subgraphs map to null.
 * Copy handles scalars, arrays, dictionaries and lists itself and hands other types from the
 * ProjectState assembly to compiled per-type plans cached in Plans. Large row lists are copied by
 * CopyItems in parallel slices; CaptureInventoryAsync instead copies rows in timed slices between
 * caller-supplied yields.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Persistence;

internal static class ProjectSaveSnapshot
{
    /// <summary>
    /// MemberwiseClone is protected, so it is fetched by reflection to let Volume and the compiled
    /// plans make shallow copies of any object.
    /// </summary>
    private static readonly MethodInfo Memberwise = typeof(object).GetMethod(
        "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Holds one compiled copy plan per runtime type, built once by BuildPlan; it is concurrent
    /// because CopyItems runs Copy on several threads at once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type,
        Func<object, Dictionary<object, object?>, object?>> Plans = new();

    /// <summary>
    /// Makes a shallow copy, so every reference other than the two item lists and the tree stays
    /// shared with detachedGroup; items of any discipline other than Mechanical or Electrical end
    /// up in neither list.
    /// </summary>
    internal static ProjectState Volume(
        ProjectState detachedGroup,
        IReadOnlyList<BoqItem> items)
    {
        var volume = (ProjectState)Memberwise.Invoke(detachedGroup, null)!;
        volume.MechanicalItems = [.. items.Where(i => i.Discipline ==
            MepDiscipline.Mechanical)];
        volume.ElectricalItems = [.. items.Where(i => i.Discipline ==
            MepDiscipline.Electrical)];
        volume.BreakdownTree = null;
        return volume;
    }

    /// <summary>
    /// Rows are not cloned: each item list is pre-mapped to a shallow ToList copy, so the snapshot
    /// gets new lists holding the same BoqItem instances. The breakdown tree is dropped, and the
    /// workspace and import evidence are shared by reference.
    /// </summary>
    internal static ProjectState ForPreparedExport(ProjectState state)
    {
        var seen = new Dictionary<object, object?>(
            ReferenceEqualityComparer.Instance)
        {
            [state.MechanicalItems] = state.MechanicalItems.ToList(),
            [state.ElectricalItems] = state.ElectricalItems.ToList()
        };
        if (state.BreakdownTree is not null) seen[state.BreakdownTree] = null;
        if (state.QuantitySurvey is { } workspace)
            seen[workspace] = workspace;
        ShareImportEvidence(state, seen);
        return (ProjectState)Copy(state, seen)!;
    }

    /// <summary>
    /// Using SaveCopies makes every empty List&lt;T&gt; of one type collapse into a single shared
    /// instance. Lists of 1000 or more rows are pre-copied in parallel, while smaller ones are
    /// copied inline by the final Copy.
    /// </summary>
    public static ProjectState CaptureForSave(ProjectState state)
    {
        SaveCopies seen = [];
        void CaptureRows(List<BoqItem> rows)
        {
            // The ContainsKey check stops a list instance reached twice, such as a source list
            // that is also an item list, from being copied a second time.
            if (rows.Count >= 1000 &&
                !seen.ContainsKey(rows))
            {
                seen[rows] = CopyItems(rows, forSave: true);
            }
        }

        CaptureRows(state.MechanicalItems);
        CaptureRows(state.ElectricalItems);
        if (state.QuantitySurvey is { } quantitySurvey)
        {
            CaptureRows(quantitySurvey.MechanicalSources);
            CaptureRows(quantitySurvey.ElectricalSources);
        }
        return (ProjectState)Copy(state, seen)!;
    }

    /// <summary>
    /// A fresh map gives a full deep copy of the workspace alone, with nothing shared with the
    /// project.
    /// </summary>
    public static QuantitySurveyWorkspace CaptureQuantitySurvey(
        QuantitySurveyWorkspace workspace) =>
        (QuantitySurveyWorkspace)Copy(workspace, new(
            ReferenceEqualityComparer.Instance))!;

    /// <summary>
    /// Starts from an empty map, so nothing is shared with the source except what Copy itself
    /// returns unchanged.
    /// </summary>
    public static ProjectState Capture(
        ProjectState state, bool includeQuantitySurvey = true,
        bool includeBreakdownTree = true, CancellationToken token = default) =>
        CaptureCore(state, includeQuantitySurvey, includeBreakdownTree, token,
            new(ReferenceEqualityComparer.Instance));

    /// <summary>
    /// Returns null unless the state qualifies for the package-at-a-time path. That needs a large
    /// row set, a ledger that is not one of the item lists, no non-empty survey sources when the
    /// survey is included, and independent package order in both lists. Otherwise it returns a
    /// snapshot whose item lists hold the projected package rows.
    /// </summary>
    internal static ProjectState? TryCapturePackagePricing(
        ProjectState state, bool includeQuantitySurvey, bool filterPackages,
        bool validateSource, CancellationToken token)
    {
        // Each package, grouped by ordinal LogicalPackageId, is copied on its own with a bounded
        // map. Only the rows returned by ProjectOwnedRows are appended.
        void Project(List<BoqItem> source, List<BoqItem> destination)
        {
            var includedItems = filterPackages
                ? source.Where(item => item.ScopePackageIncludedInExport)
                : source;
            BreakdownPackagePresentation.ValidateOwnership(includedItems);
            foreach (var package in includedItems.GroupBy(
                item => item.LogicalPackageId, StringComparer.Ordinal))
            {
                token.ThrowIfCancellationRequested();
                var packageItems = CopyItems([.. package], forSave: false,
                    boundedProjection: true, token);
                destination.AddRange(
                    UniquePackagePricing.ProjectOwnedRows(packageItems));
            }
        }

        // Counts are summed as long so two very large lists cannot overflow int.
        var rowCount = (long)state.MechanicalItems.Count +
            state.ElectricalItems.Count;
        var largeGroup = rowCount >= 8192 ||
            UniquePackagePricing.IsLargeProjection(state.MechanicalItems) ||
            UniquePackagePricing.IsLargeProjection(state.ElectricalItems);
        // If the ledger were the same instance as an item list, the seeded map would make the
        // snapshot's ledger resolve to the projected list.
        var sharedWorkbookEvidence = ReferenceEquals(
                state.DiscoveryLedger, state.MechanicalItems) ||
            ReferenceEquals(state.DiscoveryLedger, state.ElectricalItems);
        var genuinelyEqualQs = includeQuantitySurvey &&
            state.QuantitySurvey is { } workspace &&
            (workspace.MechanicalSources.Count > 0 ||
             workspace.ElectricalSources.Count > 0);
        if (!largeGroup ||
            sharedWorkbookEvidence ||
            genuinelyEqualQs ||
            !UniquePackagePricing.HasIndependentPackageOrder(
                state.MechanicalItems, token) ||
            !UniquePackagePricing.HasIndependentPackageOrder(
                state.ElectricalItems, token))
            return null;
        using var timing = PipelineTiming.Measure(
            "Package-at-a-time export snapshot");
        if (validateSource)
            DisciplineIntegrityGuard.ValidateProjectState(state, token);
        // These empty lists are seeded before Copy so the snapshot points at them; Project fills
        // them afterwards, and the returned snapshot sees the rows.
        List<BoqItem> mechanical = [], electrical = [];
        var seen = new Dictionary<object, object?>(
            ReferenceEqualityComparer.Instance)
        {
            [state.MechanicalItems] = mechanical,
            [state.ElectricalItems] = electrical
        };
        if (state.BreakdownTree is not null) seen[state.BreakdownTree] = null;
        if (!includeQuantitySurvey && state.QuantitySurvey is { } omittedQs)
            seen[omittedQs] = null;
        // The pending history is disposed on exit; TransferToProject runs only after both
        // projections finish without throwing.
        using var pending = new TemporaryRowStore.PendingHistory();
        if (state.DiscoveryLedger is List<BoqItem> discovery &&
            discovery.Count >= 8192)
        {
            // A ledger of 8192 or more rows is not cloned: the map returns the frozen store, and
            // Copy returns ITemporaryRows values unchanged.
            seen[discovery] = pending.Begin().Freeze(discovery, token);
        }
        var volume = (ProjectState)Copy(state, seen)!;
        // Project never reads this map, so clearing it releases everything the state copy
        // collected before the row copies start.
        seen.Clear();
        Project(state.MechanicalItems, mechanical);
        Project(state.ElectricalItems, electrical);
        pending.TransferToProject();
        return volume;
    }

    /// <summary>
    /// Shares import evidence and omits both the survey and the tree, so CaptureCore takes its
    /// bounded, parallel path.
    /// </summary>
    internal static ProjectState CapturePricingGroup(ProjectState state,
        CancellationToken token)
    {
        var seen = new Dictionary<object, object?>(
            ReferenceEqualityComparer.Instance);
        ShareImportEvidence(state, seen);
        return CaptureCore(state, false, false, token, seen);
    }

    private static void ShareImportEvidence(ProjectState state,
        Dictionary<object, object?> seen)
    {
        // Mapping each evidence object to itself makes Copy return the original instance; null
        // entries are skipped because a dictionary key cannot be null.
        foreach (var evidence in new object?[]
        {
            state.DiscoveryLedger, state.ImportAudits,
            state.ImportContributionCheckpoints,
            state.EligibilityReviewItems, state.ImportBatches,
            state.ImportContextEvidence, state.MepRelevanceReview,
            state.UnclassifiedItems, state.Candidates,
            state.QsAnalysisAudit, state.Logs
        })
        {
            if (evidence is not null) seen[evidence] = evidence;
        }
    }

    /// <summary>
    /// Excluded parts are mapped to null before anything is copied. With the tree included and
    /// fewer than 1000 rows in total, for example 600 mechanical plus 300 electrical, one Copy call
    /// clones everything through a single map. Otherwise the item lists are pre-copied in parallel,
    /// bounded only when the tree is omitted.
    /// </summary>
    private static ProjectState CaptureCore(ProjectState state,
        bool includeQuantitySurvey, bool includeBreakdownTree,
        CancellationToken token, Dictionary<object, object?> seen)
    {
        if (!includeQuantitySurvey && state.QuantitySurvey is { } workspace)
            seen[workspace] = null;
        if (!includeBreakdownTree && state.BreakdownTree is not null)
            seen[state.BreakdownTree] = null;
        if (includeBreakdownTree &&
            state.MechanicalItems.Count + state.ElectricalItems.Count <
            1000)
            return (ProjectState)Copy(state, seen)!;

        seen[state.MechanicalItems] = CopyItems(state.MechanicalItems,
            boundedProjection: !includeBreakdownTree, token: token);
        seen[state.ElectricalItems] = CopyItems(state.ElectricalItems,
            boundedProjection: !includeBreakdownTree, token: token);
        // The ContainsKey check skips a ledger that is already mapped, either because it is an
        // item list or because ShareImportEvidence shared it.
        if (!includeBreakdownTree &&
            state.DiscoveryLedger is List<BoqItem> ledger &&
            ledger.Count >= 1000 &&
            !seen.ContainsKey(ledger))
        {
            seen[ledger] = CopyItems(ledger, boundedProjection: true,
                token: token);
        }
        if (!includeBreakdownTree && includeQuantitySurvey &&
            state.QuantitySurvey is { } quantitySurvey)
        {
            foreach (var rows in new[]
            {
                quantitySurvey.MechanicalSources,
                quantitySurvey.ElectricalSources
            })
            {
                if (rows.Count >= 1000 &&
                    !seen.ContainsKey(rows))
                {
                    seen[rows] = CopyItems(rows, boundedProjection: true,
                        token: token);
                }
            }
        }
        return (ProjectState)Copy(state, seen)!;
    }

    /// <summary>
    /// The row lists are copied to arrays first, so iteration is fixed before any await. The
    /// snapshot itself is built synchronously with the survey and tree dropped; its empty lists are
    /// filled afterwards.
    /// </summary>
    internal static async Task<ProjectState> CaptureInventoryAsync(
        ProjectState state, Func<Task> yield, CancellationToken token)
    {
        var mechanicalRows = state.MechanicalItems.ToArray();
        var electricalRows = state.ElectricalItems.ToArray();
        List<BoqItem> mechanical = new(mechanicalRows.Length),
            electrical = new(electricalRows.Length);
        var seen = new Dictionary<object, object?>(
            ReferenceEqualityComparer.Instance)
        {
            [state.MechanicalItems] = mechanical,
            [state.ElectricalItems] = electrical
        };
        if (state.BreakdownTree is not null) seen[state.BreakdownTree] = null;
        if (state.QuantitySurvey is { } workspace) seen[workspace] = null;
        var snapshot = (ProjectState)Copy(state, seen)!;
        seen.Clear();
        async Task CopySlice(BoqItem[] rows, List<BoqItem> destination)
        {
            var clones = new Dictionary<object, object?>(
                ReferenceEqualityComparer.Instance);
            var slice = Stopwatch.StartNew();
            for (var i = 0; i < rows.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                destination.Add((BoqItem)Copy(rows[i], clones)!);
                // Rows share clones only within blocks of 128: rows 0 to 127 use one map, and row
                // 128 starts with an empty one.
                if ((i + 1) % 128 == 0) clones.Clear();
                // Control returns to the caller through yield after about 12 ms of copying, and
                // the timer then restarts.
                if (slice.ElapsedMilliseconds >= 12)
                {
                    await yield();
                    slice.Restart();
                }
            }
        }
        await CopySlice(mechanicalRows, mechanical);
        await CopySlice(electricalRows, electrical);
        return snapshot;
    }

    /// <summary>
    /// Splits the rows into contiguous slices, one per worker, with worker count of half the
    /// processors clamped to 1 to 4. With 8 processors and 1000 rows, four workers take 0-249,
    /// 250-499, 500-749 and 750-999. Each worker writes only its own indices of copies.
    /// </summary>
    private static List<BoqItem> CopyItems(List<BoqItem> items,
        bool forSave = false, bool boundedProjection = false,
        CancellationToken token = default)
    {
        var copies = new BoqItem[items.Count];
        var workers = Math.Min(4, Math.Max(1, Environment.ProcessorCount / 2));
        Parallel.For(0, workers, new ParallelOptions
        {
            MaxDegreeOfParallelism = workers,
            CancellationToken = token
        }, worker =>
        {
            // Each worker has a private map, so clones are never shared across slices.
            Dictionary<object, object?> seen = forSave
                ? new SaveCopies()
                : new Dictionary<object, object?>(ReferenceEqualityComparer.Instance);
            var start = items.Count * worker / workers;
            var end = items.Count * (worker + 1) / workers;
            for (var i = start; i < end; i++)
            {
                // Every 128 rows within a slice, cancellation is checked; save and bounded copies
                // also reset the map to cap its size, while other copies keep it for the whole
                // slice.
                if ((i - start) % 128 == 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (forSave || boundedProjection) seen.Clear();
                }
                copies[i] = (BoqItem)Copy(items[i], seen)!;
            }
        });
        return [.. copies];
    }

    /// <summary>
    /// Marks a map as save mode. EmptyLists is a separate field, so the shared empty lists survive
    /// the Clear calls made on the map itself.
    /// </summary>
    private sealed class SaveCopies :
        Dictionary<object, object?>
    {
        internal readonly Dictionary<Type, object> EmptyLists = new();
        public SaveCopies() : base(ReferenceEqualityComparer.Instance) { }
    }

    /// <summary>
    /// Strings, value types and ITemporaryRows are returned unchanged, and delegates become null. A
    /// map hit returns the mapped value, including null for excluded subgraphs. Each clone is
    /// registered before its contents are copied, so cycles resolve to the clone.
    /// </summary>
    private static object? Copy(object? value,
        Dictionary<object, object?> seen)
    {
        if (value is null || value is string || value is
            ITemporaryRows || value.GetType().IsValueType) return value;
        if (value is Delegate) return null;
        if (seen.TryGetValue(value, out var existing)) return existing;
        var type = value.GetType();
        if (value is Array array)
        {
            // Empty arrays are returned as the same instance, and arrays of value types or strings
            // need only the shallow Clone.
            if (array.Length == 0) return array;
            var clone = (Array)array.Clone();
            seen[value] = clone;
            if (!type.GetElementType()!.IsValueType &&
                type.GetElementType() != typeof(string))
            {
                for (var i = 0; i < array.Length; i++)
                    clone.SetValue(Copy(array.GetValue(i), seen), i);
            }
            return clone;
        }
        // Strings need no copying, so a new dictionary with the same comparer is enough.
        if (value is Dictionary<string, string> stringDictionary)
        {
            var copy = new Dictionary<string, string>(stringDictionary,
                stringDictionary.Comparer);
            seen[value] = copy;
            return copy;
        }
        // Other dictionaries are rebuilt through a parameterless constructor of their own type;
        // keys are reused as-is, and only values are copied.
        if (value is System.Collections.IDictionary dictionary)
        {
            var copy = (System.Collections.IDictionary)
                Activator.CreateInstance(type)!;
            seen[value] = copy;
            foreach (System.Collections.DictionaryEntry entry in dictionary)
                copy.Add(entry.Key, Copy(entry.Value, seen));
            return copy;
        }
        if (value is System.Collections.IList list)
        {
            if (list.Count == 0 &&
                seen is SaveCopies saveCopies &&
                type is { IsGenericType: true } &&
                type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (!saveCopies.EmptyLists.TryGetValue(type, out var empty))
                    saveCopies.EmptyLists[type] = empty = Activator.CreateInstance(type)!;
                return empty;
            }
            // Read-only or fixed-size lists are rebuilt as List<T>, with T taken from the list's
            // IEnumerable<T> interface; other lists keep their own type.
            var clone = (System.Collections.IList)Activator.CreateInstance(
                list.IsReadOnly || list.IsFixedSize ? typeof(List<>)
                .MakeGenericType(type.GetInterfaces()
                    .First(contract => contract.IsGenericType &&
                        contract.GetGenericTypeDefinition() ==
                            typeof(IEnumerable<>)).GetGenericArguments()[0])
                : type)!;
            seen[value] = clone;
            foreach (var item in list) clone.Add(Copy(item, seen));
            return clone;
        }
        // Unknown reference types from other assemblies throw here instead of being shared into
        // the snapshot.
        if (type.Assembly != typeof(ProjectState).Assembly)
            throw new NotSupportedException(
                $"Unsupported mutable project snapshot value: {type.FullName}");
        return Plans.GetOrAdd(type, BuildPlan)(value, seen);
    }

    private static bool IsImmutableScalar(Type type)
    {
        // Nullable wrappers are unwrapped, so int? counts as immutable just like int.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(string) || type.IsPrimitive || type.IsEnum ||
            type == typeof(decimal) || type == typeof(Guid) ||
            type == typeof(DateTime) || type == typeof(DateTimeOffset) ||
            type == typeof(DateOnly) || type == typeof(TimeOnly) ||
            type == typeof(TimeSpan);
    }

    /// <summary>
    /// A sealed record that derives from object and has only readonly immutable-scalar fields is
    /// shared as-is. Any other type gets a compiled lambda that shallow-clones the value, registers
    /// the clone and replaces each reference-typed field other than string with Copy of it.
    /// </summary>
    private static Func<object, Dictionary<object, object?>, object?> BuildPlan(
        Type type)
    {
        var fields = type.GetFields(BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic);
        if (type is { IsSealed: true, BaseType: { } baseType }
            && baseType == typeof(object)
            && type.GetMethod("<Clone>$") is not null
            && fields.All(field => field.IsInitOnly &&
                IsImmutableScalar(field.FieldType)))
        {
            return (value, _) => value;
        }

        var source = Expression.Parameter(typeof(object), "input");
        var seen = Expression.Parameter(typeof(Dictionary<object, object?>),
            "seen");
        var clone = Expression.Variable(type, "clone");
        var body = new List<Expression>
        {
            Expression.Assign(clone, Expression.Convert(Expression.Call(
                source, Memberwise), type)),
            Expression.Assign(Expression.Property(seen, "Item", source),
                Expression.Convert(clone, typeof(object)))
        };
        var copy = typeof(ProjectSaveSnapshot)
            .GetMethod(nameof(Copy), BindingFlags.NonPublic | BindingFlags.Static)!;
        foreach (var field in fields.Where(field =>
            !field.FieldType.IsValueType && field.FieldType != typeof(string)))
        {
            // The BoqItem clone starts with no cached pricing instead of sharing or copying the
            // original's.
            if (type == typeof(BoqItem) && field.Name == "_cachedPricing")
            {
                body.Add(Expression.Assign(Expression.Field(clone, field),
                    Expression.Constant(null, field.FieldType)));
                continue;
            }
            var value = Expression.Call(copy, Expression.Convert(Expression.Field(
                clone, field), typeof(object)), seen);
            // A backing field such as "<Rows>k__BackingField" yields the property name "Rows".
            var propertyName = field.Name.StartsWith('<') && field.Name.Contains('>')
                ? field.Name[1..field.Name.IndexOf('>')] : "";
            var setter = propertyName.Length > 0
                ? type.GetProperty(propertyName)?.SetMethod : null;
            // Writable fields are assigned directly. A readonly backing field is written through
            // its property's setter when one exists; any other readonly field is written through
            // FieldInfo.SetValue.
            body.Add(!field.IsInitOnly
                ? Expression.Assign(Expression.Field(clone, field),
                    Expression.Convert(value, field.FieldType))
                : setter is not null
                    ? Expression.Call(clone, setter, Expression.Convert(value,
                        field.FieldType))
                    : Expression.Call(Expression.Constant(field),
                        typeof(FieldInfo).GetMethod(nameof(FieldInfo.SetValue),
                            [typeof(object), typeof(object)])!,
                        Expression.Convert(clone, typeof(object)), value));
        }
        body.Add(Expression.Convert(clone, typeof(object)));
        return Expression.Lambda<Func<object, Dictionary<object, object?>,
            object?>>(Expression.Block([clone], body), source, seen).Compile();
    }
}
