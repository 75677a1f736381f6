/*
 * Collapses bill-of-quantities rows that describe the same priced work into one pricing row per
 * group, and can expand such merged rows back into one row per source occurrence. Apply hands each
 * discipline list to Project, which may split the input by package. ProjectPackage expands earlier
 * merges, copies and stamps the rows, then groups them through ProjectionGroups. Grouping starts
 * from a unit-free fingerprint, merges clusters whose wording differs only in spelling, and then
 * settles units. A merged representative copies the first member and collects every member's
 * source occurrences, quantities and provenance. Attention text is appended wherever the merge or
 * a unit choice needs review.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Presentation-only replacement for ordinary pricing rows. Source parsers retain every occurrence until
/// commit; only the presentation/save copy collapses rows that already use the same backend pricing engine.
/// </summary>
public static partial class UniquePackagePricing
{
    /// <summary>
    /// Counts input rows plus the extra rows that expanding merged rows would add. At or above this
    /// value, Project may run package by package instead of over the whole list.
    /// </summary>
    private const long LargeProjectionThreshold = 8192;
    /// <summary>
    /// Compared ordinally with MepEngineVersion in EngineeringIdentity; count rows stamped with any
    /// other version have their identity recomputed.
    /// </summary>
    private const string ConfirmedTradeEngineVersion = "5.2.13-confirmed-trade-pricing";

    /// <summary>
    /// Null becomes empty. The text is Unicode-normalized and upper-cased, marks from Punctuation()
    /// become spaces, whitespace runs collapse and the result is trimmed. Example: "Valve, brass."
    /// gives "VALVE  BRASS " after the replacements and "VALVE BRASS" after collapsing and
    /// trimming. "1,5" keeps its comma because digits sit on both sides.
    /// </summary>
    public static string Normalize(string? text) =>
        Whitespace().Replace(Punctuation().Replace((text ?? "").Normalize().ToUpperInvariant(), " "), " ").Trim();

    /// <summary>
    /// Public identity that includes the unit. Checks run in a fixed order: a combined group wins
    /// over isolation, and isolation wins over engineering identity. Two items get the same string
    /// only if package, discipline, stage, scope, unit key, parent context, identity and commercial
    /// scope all agree after normalization.
    /// </summary>
    public static string Fingerprint(BoqItem item)
    {
        // Format "N" prints the group id as 32 hex digits without hyphens. Every member of a
        // combined group gets this key, whatever its wording.
        if (item.CombinedPricingGroupId is { } combined) return $"COMBINED:{combined:N}";
        // The item's own Id makes the key unique to this row, so it never groups with another row.
        if (RequiresIsolation(item)) return $"ISOLATED:{item.Id}";
        var identity = EngineeringIdentity(item);
        // Two items with an empty identity would both serialize "" and false-merge; isolation
        // is the safe fallback.
        if (identity.Length == 0) return $"ISOLATED:{item.Id}";
        // The anonymous object serializes its properties in declaration order, so equal inputs
        // always produce equal strings.
        return JsonSerializer.Serialize(new
        {
            item.LogicalPackageId, item.Discipline, item.WorkStage, Scope = PricingScope(item),
            Unit = UnitKey(item.Unit), Parent = ParentTechnicalContext(item),
            Description = identity, Commercial = CommercialScope(item)
        });
    }

    // The fingerprint WITHOUT the user-visible unit. It decides only grouping/row identity; the
    // unit of every resulting row is decided afterwards by ProjectionGroups, so occurrences it
    // cannot place safely stay separate rows.
    private static string ProjectionBaseFingerprint(BoqItem item)
    {
        if (item.CombinedPricingGroupId is { } combined) return $"COMBINED:{combined:N}";
        if (RequiresIsolation(item)) return $"ISOLATED:{item.Id}";
        // With includeUnit false, the UNIT attribute is dropped from the identity. Rows that
        // differ only in unit spelling, or that lack a unit, can then land in one cluster for
        // ProjectionGroups to split or resolve.
        var identity = EngineeringIdentity(item, includeUnit: false);
        if (identity.Length == 0) return $"ISOLATED:{item.Id}";
        return JsonSerializer.Serialize(new
        {
            item.LogicalPackageId, item.Discipline, item.WorkStage, Scope = PricingScope(item),
            Parent = ParentTechnicalContext(item), Description = identity, Commercial = CommercialScope(item)
        });
    }

    /// <summary>
    /// Returns "BASE" or one of four boundary names. Example: ScopePackageKey "Option" maps to
    /// "OPTIONAL". If the item's text contains "optional works", the result is "OPTIONAL". If the
    /// text has no such wording and no engineer evidence, the result is "BASE".
    /// </summary>
    private static string PricingScope(BoqItem item)
    {
        // An unrecognised or blank key returns "BASE" before any item text is gathered.
        var boundary = BoundaryKey(item.ScopePackageKey);
        if (boundary.Length == 0) return "BASE";
        var content = ScopeContent(item);
        var confirmed = EngineerConfirmedBoundary(item, boundary)
            || boundary switch
            {
                "OPTIONAL" => OptionalBoundary().IsMatch(content),
                "ALTERNATIVE" => AlternativeBoundary().IsMatch(content),
                "VARIATION" => VariationBoundary().IsMatch(content),
                "ADDITIONAL" => AdditionalBoundary().IsMatch(content),
                _ => false
            };
        // A scope key alone is not enough: it must be backed by engineer-confirmed evidence or by
        // matching wording in the item's own text; otherwise the item stays in the base scope.
        return confirmed ? boundary : "BASE";
    }

    /// <summary>
    /// All of these must hold: the evidence is not empty, it contains "ENGINEER", and it contains
    /// one of "CONFIRM", "APPROV" or "OVERRIDE". The last two are substrings, so "APPROVED" and
    /// "OVERRIDDEN" count. The evidence must also match the regex of the same boundary. Example:
    /// "Engineer approved optional scope" confirms OPTIONAL but not VARIATION.
    /// </summary>
    private static bool EngineerConfirmedBoundary(BoqItem item, string boundary)
    {
        var evidence = Normalize(item.ScopePackageEvidence);
        // Normalize never returns null, so this test only rejects an empty evidence string.
        return evidence is not { Length: 0 }
            && evidence.Contains("ENGINEER", StringComparison.Ordinal)
            && (evidence.Contains("CONFIRM", StringComparison.Ordinal) || evidence.Contains("APPROV", StringComparison.Ordinal)
                || evidence.Contains("OVERRIDE", StringComparison.Ordinal))
            && boundary switch
            {
                "OPTIONAL" => OptionalBoundary().IsMatch(evidence),
                "ALTERNATIVE" => AlternativeBoundary().IsMatch(evidence),
                "VARIATION" => VariationBoundary().IsMatch(evidence),
                "ADDITIONAL" => AdditionalBoundary().IsMatch(evidence),
                _ => false
            };
    }

    // Accepts the short and long spellings of each boundary ("Option"/"Optional", "Alternate"/"Alternative",
    // "Variation order", "Additional work(s)"); anything else is a base item.
    private static string BoundaryKey(string? value) => Normalize(value).Replace("-", "_", StringComparison.Ordinal).Replace(" ", "_", StringComparison.Ordinal) switch
    {
        "OPTION" or "OPTIONAL" => "OPTIONAL", "ALTERNATE" or "ALTERNATIVE" => "ALTERNATIVE",
        "VARIATION" or "VARIATION_ORDER" => "VARIATION", "ADDITIONAL_WORK" or "ADDITIONAL" or "ADDITIONAL_WORKS" => "ADDITIONAL",
        _ => string.Empty
    };

    // The item's own text and headings plus the sheet, item number, section, package and hierarchy of
    // every source occurrence.
    private static string ScopeContent(BoqItem item)
    {
        // string.Join writes null entries as empty text. A null OriginalHierarchy becomes an empty
        // array, so occurrences without a hierarchy still add their sheet, number, section and
        // package.
        return string.Join(" ", new[]
        {
            item.SourceSheet, item.ItemNumber, item.Description, item.GeneralDescription,
            item.Section, item.Group, item.Specification, item.WorkingFamilyTitle, item.WorkingFamilyScope
        }.Concat(item.SourceOccurrences.SelectMany(source => new[] { source.SourceSheet, source.ItemNumber, source.SourceSection, source.Package }.Concat(source.OriginalHierarchy ?? Array.Empty<string>()))));
    }

    /// <summary>
    /// Rows pass through DetachedItemCopy.Capture before they are stamped or given attention text.
    /// </summary>
    public static List<BoqItem> Project(IEnumerable<BoqItem> source) => Project(source, false);
    /// <summary>
    /// Skips the Capture step, so the caller's rows are stamped and changed in place.
    /// </summary>
    public static List<BoqItem> ProjectOwnedRows(List<BoqItem> detachedRows) => Project(detachedRows, true);

    /// <summary>
    /// The whole body runs inside a timing scope. ValidateOwnership is called on the full input
    /// before any grouping.
    /// </summary>
    private static List<BoqItem> Project(IEnumerable<BoqItem> source, bool ownsItems)
    {
        using var _ = PipelineTiming.Measure("Unique pricing projection");
        // Materializes the input once, so a lazy sequence is not enumerated again by the checks
        // and the grouping below.
        var input = source as IReadOnlyList<BoqItem> ?? source.ToArray();
        BreakdownPackagePresentation.ValidateOwnership(input);
        // Every non-special key includes LogicalPackageId, and a combined row makes
        // HasIndependentPackageOrder false. Rows of different packages would therefore not share a
        // key in the full pass either. GroupBy returns packages in order of first appearance, and
        // each package is one contiguous run, so the concatenated result keeps the input's package
        // order.
        if (IsLargeProjection(input) && HasIndependentPackageOrder(input))
        {
            var projected = new List<BoqItem>();
            foreach (var package in input.GroupBy(row => row.LogicalPackageId, StringComparer.Ordinal))
                projected.AddRange(ProjectPackage(package, ownsItems));
            return projected;
        }
        return ProjectPackage(input, ownsItems);
    }

    /// <summary>
    /// Starts from the row count. Each merged row then adds its occurrence count minus one, and the
    /// count stops as soon as the threshold is reached. Example: 8000 rows, one of them merged over
    /// 200 occurrences, gives 8000 + 199 = 8199, which returns true. Math.Max keeps a merged row
    /// with no occurrences from subtracting one.
    /// </summary>
    public static bool IsLargeProjection(IReadOnlyList<BoqItem> rows)
    {
        long expandedSources = rows.Count;
        if (expandedSources >= LargeProjectionThreshold) return true;
        foreach (var row in rows)
        {
            if (row.IsUniquePackagePricingItem) expandedSources += Math.Max(0, row.SourceOccurrences.Count - 1);
            if (expandedSources >= LargeProjectionThreshold) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true only if each package's rows form one unbroken run, no row is in a combined
    /// group, no package id is blank, and no merged row holds an occurrence stamped with another
    /// package. Example: the order A, A, B, A fails when A comes back. The token is checked once
    /// per row.
    /// </summary>
    public static bool HasIndependentPackageOrder(IReadOnlyList<BoqItem> source, CancellationToken token = default)
    {
        var active = (string?)null;
        var ended = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in source)
        {
            token.ThrowIfCancellationRequested();
            // Any of these rows could tie rows of different packages together, so the per-package
            // split is refused.
            if (row.CombinedPricingGroupId is not null || string.IsNullOrWhiteSpace(row.LogicalPackageId)
                || (row.IsUniquePackagePricingItem && row.SourceOccurrences.Any(s => s.SourceLogicalPackageId.Length > 0 && s.SourceLogicalPackageId != row.LogicalPackageId))) return false;
            // On each change of package, the new id must not have been seen before. A package that
            // appears again means its rows are not contiguous.
            if (active != row.LogicalPackageId)
            {
                if (!ended.Add(row.LogicalPackageId)) return false;
                active = row.LogicalPackageId;
            }
        }
        return true;
    }

    /// <summary>
    /// Merged rows are first expanded back to single occurrences, so grouping always starts again
    /// from one row per occurrence.
    /// </summary>
    private static List<BoqItem> ProjectPackage(IEnumerable<BoqItem> source, bool ownsItems)
    {
        // Throws InvalidDataException when a merged row lacks distinct, non-empty source item ids.
        // The whole projection then fails.
        var expanded = ExpandForReimport(source).ToArray();
        // Callers that own their rows skip the detached copy.
        var detached = ownsItems ? expanded : DetachedItemCopy.Capture(expanded);
        // Rows with a package are stamped now, so each occurrence carries its owner's id, package
        // and notes. Rows without a package are stamped only when they join a merged row.
        foreach (var item in detached.Where(i => !string.IsNullOrWhiteSpace(i.LogicalPackageId)))
            item.SourceOccurrences = item.SourceOccurrences.Select(s => Stamp(s, item)).ToList();
        var projected = new List<BoqItem>();
        foreach (var bucket in ProjectionGroups(detached))
        {
            var members = bucket.Members;
            // A single-member bucket keeps the row itself, not a copy. It is not flagged as a
            // unique pricing row, and its quantity and unit stay as they are; only the attention
            // text is added.
            if (members.Length == 1) { members[0].PricingAttentionReason = AppendAttention(members[0].PricingAttentionReason, bucket.Attention); projected.Add(members[0]); continue; }
            var first = members[0];
            // The representative is a copy of the first member, so that member's rates, supplier
            // and other pricing fields become the merged row's pricing.
            var representative = DetachedItemCopy.Capture(first);
            representative.SourceOccurrences = members
                .SelectMany(i => !string.IsNullOrWhiteSpace(i.LogicalPackageId) ? i.SourceOccurrences : i.SourceOccurrences.Select(s => Stamp(s, i)))
                .ToList();
            // Two occurrences from the same file (compared case-insensitively through
            // upper-casing), sheet and row would count one cell twice. That throws and stops the
            // projection.
            if (representative.SourceOccurrences.GroupBy(s =>
                (s.SourceFile.ToUpperInvariant(), s.SourceSheet, s.SourceRow)).Any(g => g.Count() > 1))
                throw new InvalidDataException("Duplicate source ownership in unique pricing projection.");
            // Occurrences without a persistent id are skipped here. A repeated non-empty id throws
            // because expansion relies on one id per occurrence.
            if (representative.SourceOccurrences.Where(s => s.SourceBoqItemId != Guid.Empty)
                .GroupBy(s => s.SourceBoqItemId).Any(g => g.Count() > 1))
                throw new InvalidDataException("Duplicate persistent source item identity in unique pricing projection.");
            // Members of a combined group add their own quantities. Other groups add the counted
            // occurrences. Example: counted 4 and 6 plus an uncounted 3 gives 10.
            // RequiresIsolation has already removed rows whose quantity differs from their counted
            // sum.
            representative.Quantity = first.CombinedPricingGroupId is not null
                ? members.Sum(i => i.Quantity)
                : representative.SourceOccurrences.Where(s => s.MepQuantityCounted).Sum(s => s.Quantity);
            representative.IsUniquePackagePricingItem = true;
            // The merged row is selected for RFQ if any one member was.
            representative.SelectedForRfq = members.Any(i => i.SelectedForRfq);
            // Provenance is concatenated from all members. ExpandUniquePricingOccurrences later
            // splits it back by path, sheet and row.
            representative.MepProvenance = members.SelectMany(i => i.MepProvenance).ToList();
            // The bucket's unit fills only a blank representative unit and never replaces one that
            // is set.
            if (bucket.ResolvedUnit is { Length: > 0 } resolvedUnit && string.IsNullOrWhiteSpace(representative.Unit)) representative.Unit = resolvedUnit;
            // Signatures compare rates, supplier and PO number as JSON strings. More than one
            // distinct signature means the members were priced differently.
            if (PricingSignatures(members).Length > 1)
                representative.PricingAttentionReason = AppendAttention(representative.PricingAttentionReason, "Equivalent source occurrences had different stored pricing inputs. The first occurrence remains the pricing owner; review before issue.");
            representative.PricingAttentionReason = AppendAttention(representative.PricingAttentionReason, bucket.Attention);
            projected.Add(representative);
        }
        // Runs once over the complete result, after every row has been built.
        PricingAttention.Annotate(projected);
        return projected;
    }

    /// <summary>
    /// One pricing row produced from the projection clusters: its member items, the unit to use when the
    /// representative has none, and the attention text to append.
    /// </summary>
    private sealed record ProjectionBucket(BoqItem[] Members, string? ResolvedUnit, string Attention);

    // A projection cluster's Attention accumulates while clusters are reconciled, so it stays a class.
    private sealed class ProjectionCluster(string key, BoqItem[] members, int position)
    {
        public string Key { get; } = key;
        public BoqItem[] Members { get; } = members;
        /// <summary>
        /// The smallest input index of any member. Output is ordered by it, so each row appears
        /// where its earliest occurrence was.
        /// </summary>
        public int Position { get; } = position;
        public string Attention { get; set; } = string.Empty;
        /// <summary>
        /// Only ISOLATED and COMBINED keys count as special. SEMANTIC-EVIDENCE and
        /// RESOLVED-MISSING-UNIT clusters are ordinary and still go through unit handling.
        /// </summary>
        public bool IsSpecial => Key.StartsWith("ISOLATED:", StringComparison.Ordinal)
            || Key.StartsWith("COMBINED:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits base identity groups into quantity-safe projection buckets. Rows keep their original
    /// order. Equivalent rows with at most one explicit unit share one pricing row and keep each
    /// original unit in its source occurrence. Missing-unit clusters merge with an equivalent cluster
    /// only when exactly one explicit cluster with a single unit exists; conflicting explicit units
    /// keep separate rows per unit, and blank-unit occurrences then stay single.
    /// </summary>
    private static IEnumerable<ProjectionBucket> ProjectionGroups(IEnumerable<BoqItem> input)
    {
        // The input is materialized once because it is indexed and grouped more than once.
        var source = input.ToArray();
        var positions = new Dictionary<BoqItem, int>(ReferenceEqualityComparer.Instance);
        // Keyed by reference, so equal-valued items keep separate positions. TryAdd keeps the
        // first index if the same instance appears twice.
        for (var i = 0; i < source.Length; i++) positions.TryAdd(source[i], i);
        // Clusters appear in order of the first member of each fingerprint, and each records its
        // earliest position.
        var clustered = source
            .GroupBy(ProjectionBaseFingerprint, StringComparer.Ordinal)
            .Select(group => new ProjectionCluster(group.Key, group.ToArray(), group.Min(item => positions[item]))).ToArray();
        // Spelling merges run before unit resolution, so resolution works on the merged clusters.
        clustered = ReconcileSemanticEvidenceClusters(clustered, positions);
        var consumed = new HashSet<ProjectionCluster>();
        var rescued = new List<ProjectionCluster>();
        // Resolution runs only when some ordinary cluster has no unit on any member. Otherwise the
        // candidate list is empty and the loop does nothing.
        var resolutionCandidates = clustered.Any(cluster => !cluster.IsSpecial && cluster.Members.All(item => UnitKey(item.Unit).Length == 0))
            ? clustered.Where(cluster => !cluster.IsSpecial)
            : Array.Empty<ProjectionCluster>();
        // Each cluster is keyed by its first member only, using a key without unit or unit-bearing
        // attributes.
        foreach (var group in resolutionCandidates.GroupBy(cluster => BlankUnitResolutionKey(cluster.Members[0]), StringComparer.Ordinal))
        {
            // A cluster counts as missing only if every member lacks a unit. A cluster with some
            // blank and some explicit units counts as explicit.
            var missing = group.Where(cluster => cluster.Members.All(item => UnitKey(item.Unit).Length == 0)).ToArray();
            if (missing.Length == 0) continue;
            var explicitClusters = group.Where(cluster => cluster.Members.Any(item => UnitKey(item.Unit).Length > 0)).ToArray();
            var candidateUnits = explicitClusters.SelectMany(cluster => cluster.Members).Select(item => UnitKey(item.Unit))
                .Where(unit => unit.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
            // The merge happens only with exactly one explicit cluster that has exactly one unit
            // key. Example: blank clusters X and Y plus cluster Z in "m" become one cluster with
            // all their members in input order. The branch at 268 then assigns "m".
            if (explicitClusters.Length == 1 && candidateUnits.Length == 1)
            {
                var mergedParts = missing.Append(explicitClusters[0]).ToArray();
                foreach (var part in mergedParts) consumed.Add(part);
                rescued.Add(new ProjectionCluster(
                    "RESOLVED-MISSING-UNIT:" + group.Key,
                    mergedParts.SelectMany(part => part.Members).OrderBy(item => positions[item]).ToArray(),
                    mergedParts.Min(part => part.Position)));
            }
            else if (explicitClusters.Length > 0)
            {
                var candidates = candidateUnits.Length == 0 ? "unknown" : string.Join(", ", candidateUnits.Order(StringComparer.Ordinal));
                var attention = $"A missing-unit occurrence matches conflicting explicit source units or engineering candidates ({candidates}). It remains separate until Location evidence is reviewed.";
                foreach (var cluster in group) cluster.Attention = AppendAttention(cluster.Attention, attention);
            }
        }
        // Clusters not absorbed are combined with the rescued ones and sorted by position. OrderBy
        // is stable, so clusters with the same position keep this order.
        foreach (var cluster in clustered.Where(cluster => !consumed.Contains(cluster)).Concat(rescued).OrderBy(cluster => cluster.Position))
        {
            var members = cluster.Members;
            // Special clusters never get a resolved unit.
            if (cluster.IsSpecial) yield return new ProjectionBucket(Members: members, ResolvedUnit: null, Attention: cluster.Attention);
            else if (members.Length == 1)
                yield return new ProjectionBucket(Members: members, ResolvedUnit: UnitKey(members[0].Unit).Length > 0 ? members[0].Unit : null, Attention: cluster.Attention);
            else
            {
                // Distinct values are compared by unit key, so "m2" and "SQM" count as one unit.
                var explicitUnits = members.Select(item => UnitKey(item.Unit)).Where(unit => unit.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
                if (explicitUnits.Length <= 1)
                {
                    // The unit's spelling comes from the first member whose key matches.
                    var resolvedUnit = explicitUnits.Length == 1 ? members.First(item => UnitKey(item.Unit) == explicitUnits[0]).Unit : null;
                    var blankUnitCount = members.Count(item => UnitKey(item.Unit).Length == 0);
                    // The recovery note is written only when both blank units and one explicit
                    // unit are present.
                    var unitRecovery = blankUnitCount > 0 && resolvedUnit is not null
                        ? $"{blankUnitCount} equivalent source occurrence(s) had a missing unit. The unique pricing row uses the only explicit source unit '{resolvedUnit}'; original units remain in Location evidence."
                        : string.Empty;
                    yield return new ProjectionBucket(Members: members, ResolvedUnit: resolvedUnit, Attention: AppendAttention(cluster.Attention, unitRecovery));
                }
                else
                {
                    // Each explicit unit keeps its own row; every blank-unit occurrence stays a row of its own.
                    var candidates = string.Join(", ", explicitUnits.Order(StringComparer.Ordinal));
                    // Explicit units group by key in order of first appearance. Example: members
                    // in m, m, m2 and blank give the buckets {m, m}, {m2} and {blank}.
                    var conflict = $"Equivalent engineering occurrences use conflicting explicit source units ({candidates}). They remain separate pricing rows; review Location before any manual Combine.";
                    foreach (var conflictGroup in members.Where(item => UnitKey(item.Unit).Length > 0).GroupBy(item => UnitKey(item.Unit), StringComparer.Ordinal))
                        yield return new ProjectionBucket(Members: conflictGroup.ToArray(), ResolvedUnit: null, Attention: AppendAttention(cluster.Attention, conflict));
                    foreach (var item in members.Where(item => UnitKey(item.Unit).Length == 0))
                        yield return new ProjectionBucket(Members: new[] { item }, ResolvedUnit: null, Attention: AppendAttention(cluster.Attention, AppendAttention(conflict, "This occurrence has no unit and cannot be assigned safely while multiple explicit units exist.")));
                }
            }
        }
    }

    // Merges non-special clusters whose wording differs only in spelling, punctuation or repeated
    // commercial wording, so they share one pricing row. Special clusters are kept as they are.
    private static ProjectionCluster[] ReconcileSemanticEvidenceClusters(ProjectionCluster[] clusters, IReadOnlyDictionary<BoqItem, int> positions)
    {
        // Special clusters pass through unchanged and are added before the merged groups.
        var reconciled = new List<ProjectionCluster>();
        reconciled.AddRange(clusters.Where(cluster => cluster.IsSpecial));
        // Each cluster is keyed by its first member's spelling-insensitive evidence.
        foreach (var group in clusters.Where(cluster => !cluster.IsSpecial).GroupBy(cluster => SemanticEvidenceKey(cluster.Members[0]), StringComparer.Ordinal))
        {
            var parts = group.ToArray();
            if (parts.Length == 1)
            {
                // When the source occurrences of a single cluster carry differently written wording that
                // normalizes to one phrase, the shared row is marked for audit.
                var sourceDescriptions = parts[0].Members.SelectMany(item => item.SourceOccurrences)
                    .Select(source => source.OriginalDescription).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToArray();
                // The note is added only if there are at least two different non-blank original
                // descriptions and all of them reduce to the same text.
                if (sourceDescriptions.Length > 1 && sourceDescriptions.Select(SemanticEvidenceText).Distinct(StringComparer.Ordinal).Count() == 1)
                    parts[0].Attention = AppendAttention(parts[0].Attention, "Equivalent source occurrences used harmless spelling, punctuation, or repeated commercial wording. They share one pricing row; original wording remains in Location evidence.");
                reconciled.Add(parts[0]);
                continue;
            }
            // Members of all parts are ordered by input position, so the first member, which owns
            // the pricing, is the earliest occurrence.
            var members = parts.SelectMany(part => part.Members).OrderBy(item => positions[item]).ToArray();
            // Attention text already on the parts is carried over. AppendAttention skips blank
            // values and collapses equal ones.
            var attention = parts.Select(part => part.Attention).Aggregate(string.Empty, AppendAttention);
            if (parts.Select(part => part.Key).Distinct(StringComparer.Ordinal).Skip(1).Any())
                attention = AppendAttention(attention, "Equivalent source occurrences used harmless spelling, punctuation, or repeated commercial wording. They share one pricing row; original wording remains in Location evidence.");
            // The merged cluster takes the earliest position of its parts.
            reconciled.Add(new ProjectionCluster("SEMANTIC-EVIDENCE:" + group.Key, members, parts.Min(part => part.Position)) { Attention = attention });
        }
        // Restores input order, because special clusters were added first.
        return reconciled.OrderBy(cluster => cluster.Position).ToArray();
    }

    /// <summary>
    /// Unlike the fingerprints, the text fields go through SemanticEvidenceText and no engineering
    /// identity or parent context is used. The unit key is part of the key, so a blank unit never
    /// merges with an explicit one here. Attributes other than UNIT are sorted case-insensitively
    /// by key.
    /// </summary>
    private static string SemanticEvidenceKey(BoqItem item) => JsonSerializer.Serialize(new
    {
        item.LogicalPackageId, item.Discipline, item.WorkStage, Scope = PricingScope(item), Unit = UnitKey(item.Unit),
        Commercial = CommercialScope(item),
        TenderDescription = SemanticEvidenceText(item.TenderDescription),
        GeneralDescription = SemanticEvidenceText(item.GeneralDescription),
        Section = SemanticEvidenceText(item.Section), Group = SemanticEvidenceText(item.Group),
        Family = SemanticEvidenceText(item.WorkingFamilyTitle), Scope2 = SemanticEvidenceText(item.WorkingFamilyScope),
        System = Normalize(item.System), ProductFamily = Normalize(item.Family), ProductType = Normalize(item.ItemType),
        Material = Normalize(item.Material), Size = Normalize(item.SizeOrCapacity), Rating = Normalize(item.PressureOrRating),
        Application = Normalize(item.Application), Qualifiers = Normalize(item.TechnicalQualifiers),
        WorkingTechnical = SemanticEvidenceText(item.Specification),
        Attributes = item.MepTechnicalAttributes.Where(pair => Normalize(pair.Key) != "UNIT").OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => new[] { Normalize(pair.Key), Normalize(pair.Value) }).ToArray()
    });

    /// <summary>
    /// Example: "Supplying, installing and testing of valves" splits into SUPPLY INSTALL AND TEST
    /// OF VALVE. The action run absorbs the AND and emits SUPPLY INSTALL TEST, then OF and VALVE
    /// follow. Any order of the same action words gives the same run.
    /// </summary>
    private static string SemanticEvidenceText(string? value)
    {
        // Every run of characters that are neither letters nor digits becomes a space, so "1.5"
        // becomes the two words "1" and "5".
        var words = SemanticPunctuation().Replace((value ?? string.Empty).Normalize().ToUpperInvariant(), " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(NormalizeEvidenceWord).ToArray();
        var normalized = new List<string>(words.Length);
        for (var index = 0; index < words.Length;)
        {
            if (!IsCommercialAction(words[index]))
            {
                // Collapse repeated exact non-action words as well (SOURCE & SOURCE) without destroying
                // distinct technical words.
                if (normalized.Count == 0 || normalized[^1] != words[index]) normalized.Add(words[index]);
                index++;
                continue;
            }
            var actions = new HashSet<string>(StringComparer.Ordinal);
            while (index < words.Length)
            {
                if (IsCommercialAction(words[index])) { actions.Add(words[index++]); continue; }
                // AND is absorbed only when an action word follows it. Otherwise the run ends and
                // AND is kept as an ordinary word on the next pass.
                if (words[index] != "AND" || index + 1 >= words.Length || !IsCommercialAction(words[index + 1])) break;
                index++;
            }
            // "to be supplying and installed" and "to be installed" describe the same work.
            if (normalized.Count >= 2 && normalized[^2] == "TO" && normalized[^1] == "BE" && actions.Contains("INSTALL")) actions.Remove("SUPPLY");
            // The HashSet removes repeats, and the fixed order makes the result independent of the
            // source's word order.
            foreach (var action in CommercialActionOrder.Where(actions.Contains)) normalized.Add(action);
        }
        return string.Join(' ', normalized);
    }

    /// <summary>
    /// Must list the same words as IsCommercialAction; an action missing here would be collected
    /// but never written out.
    /// </summary>
    private static readonly string[] CommercialActionOrder = { "SUPPLY", "INSTALL", "CONNECT", "TEST" };
    /// <summary>
    /// Maps inflections and the listed misspellings onto one base word after upper-casing. Any
    /// other word passes through unchanged.
    /// </summary>
    private static string NormalizeEvidenceWord(string word) => word switch
    {
        "SUPPLYING" or "SUPPLING" => "SUPPLY",
        "INSTALLED" or "INSTALLING" or "INSTALLATION" => "INSTALL",
        "CONNECTED" or "CONNECTING" or "CONNECTION" => "CONNECT",
        "TESTING" or "TESTED" => "TEST",
        "SPECFICATION" or "SPECIFICATIONS" or "SPECFICATIONS" => "SPECIFICATION",
        "ACCSESSORIES" or "ACCCESSORIES" or "ACCESSORIES" => "ACCESSORY",
        "DISPANSER" => "DISPENSER", "FIXTURES" => "FIXTURE", "VALVES" => "VALVE", "PIPING" or "PIPES" => "PIPE",
        _ => word
    };
    private static bool IsCommercialAction(string word) => word is "SUPPLY" or "INSTALL" or "CONNECT" or "TEST";

    /// <summary>
    /// A base candidate identity that also excludes whether an equivalent source occurrence happened to expose
    /// a finite unit.
    /// </summary>
    private static string BlankUnitResolutionKey(BoqItem item)
    {
        // The canonical key is recomputed for this comparison only; the item itself is not changed.
        var canonical = CanonicalMepItemEngine.Analyze(item.Discipline, item.Section, item.GeneralDescription,
            item.TenderDescription, string.Empty, item.WorkStage);
        // Uses plain Normalize rather than SemanticEvidenceText, so clusters resolve together only
        // when their text fields match after normalization. UNIT is left out of the attributes,
        // and no unit field is included.
        return JsonSerializer.Serialize(new { item.LogicalPackageId, item.Discipline, item.WorkStage, Scope = PricingScope(item), Commercial = CommercialScope(item),
            Parent = ParentTechnicalContext(item), canonical.CanonicalKey,
            TenderDescription = Normalize(item.TenderDescription), GeneralDescription = Normalize(item.GeneralDescription), Section = Normalize(item.Section),
            System = Normalize(item.System), Family = Normalize(item.Family), ItemType = Normalize(item.ItemType), Material = Normalize(item.Material),
            Size = Normalize(item.SizeOrCapacity), Rating = Normalize(item.PressureOrRating), Application = Normalize(item.Application),
            Qualifiers = Normalize(item.TechnicalQualifiers), Working = Normalize(item.Specification),
            Attributes = item.MepTechnicalAttributes.Where(pair => Normalize(pair.Key) != "UNIT").OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => new[] { Normalize(pair.Key), Normalize(pair.Value) }).ToArray() });
    }

    /// <summary>
    /// Both discipline lists are projected from copies, so the state's old rows are left unchanged.
    /// </summary>
    public static void Apply(ProjectState state) => Apply(state, ownsItems: false);

    /// <summary>
    /// Same as Apply, with cancellation checked before each list.
    /// </summary>
    public static void PreparePrivateImport(ProjectState state, CancellationToken token) => Apply(state, false, token);
    /// <summary>
    /// The snapshot's own rows are projected in place without copying.
    /// </summary>
    public static void ApplyToExportSnapshot(ProjectState snapshot) => Apply(snapshot, true);

    /// <summary>
    /// Mechanical and electrical lists are projected separately, so rows of the two lists never
    /// merge.
    /// </summary>
    private static void Apply(ProjectState state, bool ownsItems, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // When the number of rows changes, the stored breakdown tree no longer matches and is dropped.
        var previousCount = state.MechanicalItems.Count + state.ElectricalItems.Count;
        state.MechanicalItems = Project(state.MechanicalItems, ownsItems);
        token.ThrowIfCancellationRequested();
        state.ElectricalItems = Project(state.ElectricalItems, ownsItems);
        // Example: 10 + 5 rows becoming 7 + 5 clears the tree. A projection that keeps the total
        // count keeps the tree.
        if (previousCount != state.MechanicalItems.Count + state.ElectricalItems.Count) state.BreakdownTree = null;
    }

    /// <summary>
    /// Expands every unique pricing row with several source occurrences back into one row per occurrence.
    /// Pricing and marks are inherited; quantity, provenance, source location, package, item number,
    /// description and unit come from the occurrence. Combined groups and single-occurrence rows are
    /// returned unchanged.
    /// </summary>
    public static IReadOnlyList<BoqItem> ExpandForReimport(IEnumerable<BoqItem> items) => items.SelectMany(item =>
        !item.IsUniquePackagePricingItem || item.CombinedPricingGroupId is not null || item.SourceOccurrences.Count <= 1
            ? new[] { item }
            : item.SourceOccurrences.Any(s => s.SourceBoqItemId == Guid.Empty) || item.SourceOccurrences.Select(s => s.SourceBoqItemId).Distinct().Count() != item.SourceOccurrences.Count
                ? throw new InvalidDataException("Legacy automatic pricing group needs original source IDs before safe expansion.")
                : ExpandUniquePricingOccurrences(item)).ToArray();

    /// <summary>
    /// A common template is copied from the merged row with its occurrences and provenance cleared.
    /// One copy of it is made per occurrence. Example: three occurrences with quantities 4 and 6
    /// counted and 3 uncounted give rows with quantities 4, 6 and 0.
    /// </summary>
    private static BoqItem[] ExpandUniquePricingOccurrences(BoqItem item)
    {
        var common = DetachedItemCopy.Capture(item);
        common.SourceOccurrences = new List<SourceOccurrence>();
        common.MepProvenance = new List<PersistedMepSourceProvenance>();
        var provenance = item.MepProvenance.ToLookup(p => (p.RelativePath, p.Sheet, p.SourceRow));
        return item.SourceOccurrences.Select(source =>
        {
            var expanded = DetachedItemCopy.Capture(common);
            // ExpandForReimport has already required non-empty distinct ids, so each expanded row
            // gets its occurrence's own id.
            expanded.Id = source.SourceBoqItemId == Guid.Empty ? item.Id : source.SourceBoqItemId;
            expanded.SourceOccurrences = [source];
            expanded.Quantity = source.MepQuantityCounted ? source.Quantity : 0m;
            expanded.IsUniquePackagePricingItem = false;
            // Provenance entries whose relative path, sheet and row match the occurrence go to its
            // row. An occurrence with no match gets an empty list.
            expanded.MepProvenance = DetachedItemCopy.Capture(provenance[(source.SourceRelativePath, source.SourceSheet, source.SourceRow)].ToList());
            expanded.SourceFile = source.SourceFile; expanded.SourceRelativePath = source.SourceRelativePath;
            expanded.SourceSheet = source.SourceSheet; expanded.SourceRow = source.SourceRow;
            expanded.SourceSheetOrder = source.SourceSheetOrder;
            // The logical package stamped on the occurrence takes precedence over the merged row's.
            if (source.SourceLogicalPackageId.Length > 0) expanded.LogicalPackageId = source.SourceLogicalPackageId;
            if (source.SourceLogicalPackageName.Length > 0) expanded.LogicalPackageName = source.SourceLogicalPackageName;
            expanded.ItemNumber = source.ItemNumber;
            // Each occurrence gets back its own original unit; when it is equivalent to the merged row's
            // unit the row's spelling is kept. A blank source unit stays blank.
            if (expanded.WorkingDescription is null && source.OriginalDescription.Length > 0) expanded.Description = source.ItemDescription;
            // Example: merged unit "m²" with occurrence unit "SQM" both have key M2, so the row
            // keeps "m²". Occurrence "m" keeps "m". A blank occurrence unit is copied as it is.
            expanded.Unit = string.IsNullOrWhiteSpace(source.OriginalUnit) ? source.OriginalUnit
                : UnitKey(source.OriginalUnit) == UnitKey(item.Unit) ? item.Unit : source.OriginalUnit;
            // Keeps the Unit attribute equal to the row's unit, which EngineeringIdentity compares
            // through UnitKey.
            expanded.MepTechnicalAttributes["Unit"] = expanded.Unit;
            // The hierarchy is cleared on every expanded row.
            expanded.BreakdownHierarchy = null;
            return expanded;
        }).ToArray();
    }

    /// <summary>
    /// Returns a new occurrence through a record with-expression and leaves the original unchanged.
    /// Values already on the occurrence are kept; blank ids and packages are filled from the owner.
    /// The owner's Notes and WorkingNotes are added unless a note with the same normalized text
    /// already exists.
    /// </summary>
    private static SourceOccurrence Stamp(SourceOccurrence source, BoqItem owner)
    {
        var notes = (source.SourceNotes ?? Array.Empty<SourceItemNote>()).ToList();
        foreach (var note in new[] { owner.Notes, owner.WorkingNotes }.Where(value => !string.IsNullOrWhiteSpace(value)))
            if (!notes.Any(existing => Normalize(existing.Text) == Normalize(note))) notes.Add(new SourceItemNote(note, "", "Imported item note"));
        return source with
        {
            SourceBoqItemId = source.SourceBoqItemId == Guid.Empty ? owner.Id : source.SourceBoqItemId,
            SourceNotes = notes,
            SourceLogicalPackageId = source.SourceLogicalPackageId.Length > 0 ? source.SourceLogicalPackageId : owner.LogicalPackageId,
            SourceLogicalPackageName = source.SourceLogicalPackageName.Length > 0 ? source.SourceLogicalPackageName : owner.LogicalPackageName
        };
    }

    /// <summary>
    /// Rows that merging would falsify stay single: rows with no source occurrence, manual additions
    /// (they share row 0 of their target sheet), unresolved quantities, and quantities edited away
    /// from the sum of the counted occurrences, which a merged row would recompute.
    /// </summary>
    private static bool RequiresIsolation(BoqItem item) =>
        item.SourceOccurrences.Count == 0
        || item.SourceOccurrences.Any(s => s.ManualAdditionId is not null || s.QuantityUnresolved)
        || item.Quantity != item.SourceOccurrences.Where(s => s.MepQuantityCounted).Sum(s => s.Quantity);

    /// <summary>
    /// Count rows whose unit key is "NO" are recomputed if they are unvalidated or stamped with a
    /// different engine version. Example: unit "Nos" gives key NO, so a row stamped with an older
    /// version is recomputed.
    /// </summary>
    private static string EngineeringIdentity(BoqItem item, bool includeUnit = true)
    {
        var unit = UnitKey(item.Unit);
        // The identity is recomputed only when it is not validated, carries engineering overrides, or is a
        // count ("No.") row validated by an engine older than the confirmed-trade pricing version.
        var revalidatePreConfirmedTradeRow = unit == "NO" &&
            (!item.HasValidatedMepIdentity || !string.Equals(item.MepEngineVersion, ConfirmedTradeEngineVersion, StringComparison.Ordinal));
        // Rows with engineering overrides are also recomputed, even when validated.
        var validated = item.HasValidatedMepIdentity && !item.HasEngineeringOverrides && !revalidatePreConfirmedTradeRow;
        var computed = item;
        if (!validated)
        {
            // The copy keeps the stored item unchanged. Its description is set to the tender text
            // and its unit to the key before the identity engine runs.
            computed = DetachedItemCopy.Capture(item);
            computed.Description = item.TenderDescription;
            computed.Unit = unit;
            CanonicalMepItemEngine.ApplyIdentity(computed);
        }
        // A validated row keeps its stored canonical identity even when the other fields are
        // recomputed.
        var canonicalKey = item.HasValidatedMepIdentity ? item.MepCanonicalIdentity : computed.CanonicalKey;
        // Pre-confirmed-trade count rows use the understanding match key in place of the canonical
        // key.
        if (revalidatePreConfirmedTradeRow) canonicalKey = EngineeringItemUnderstanding.Describe(computed).MatchKey;
        // For each field the item's own value wins. System, family and type then fall back to the
        // stored identity fields for validated rows, and otherwise to the computed copy. For a
        // validated row the computed copy is the item itself.
        return JsonSerializer.Serialize(new
        {
            Identity = canonicalKey,
            System = Normalize(item.System.Length > 0 ? item.System : validated ? item.MepSystem : computed.System),
            Family = Normalize(item.Family.Length > 0 ? item.Family : validated ? item.MepFamily : computed.Family),
            ItemType = Normalize(item.ItemType.Length > 0 ? item.ItemType : validated ? item.MepProductType : computed.ItemType),
            Material = Normalize(item.Material.Length > 0 ? item.Material : computed.Material),
            Size = Normalize(item.SizeOrCapacity.Length > 0 ? item.SizeOrCapacity : computed.SizeOrCapacity),
            Rating = Normalize(item.PressureOrRating.Length > 0 ? item.PressureOrRating : computed.PressureOrRating),
            Application = Normalize(item.Application.Length > 0 ? item.Application : computed.Application),
            Qualifiers = Normalize(item.TechnicalQualifiers.Length > 0 ? item.TechnicalQualifiers : computed.TechnicalQualifiers),
            Working = Normalize(item.Specification),
            Attributes = item.MepTechnicalAttributes.Where(pair => includeUnit || Normalize(pair.Key) != "UNIT")
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(pair => new[] { Normalize(pair.Key), ProjectionAttribute(pair.Key, pair.Value) }).ToArray()
        });
    }

    /// <summary>
    /// Only the UNIT attribute is normalized through UnitKey; other values use plain Normalize.
    /// </summary>
    private static string ProjectionAttribute(string name, string value) =>
        Normalize(name) == "UNIT" ? UnitKey(value) : Normalize(value);

    /// <summary>
    /// Example: "L.S." normalizes to "L.S" (only a full stop at the end of a word is removed), and
    /// the switch maps it to "LS". "Nos." becomes "NOS" and then "NO" when the normalizer does not
    /// recognise it as a known unit.
    /// </summary>
    private static string UnitKey(string? value)
    {
        var unit = EngineeringUnitNormalizer.Normalize(value);
        // Known units use their symbol; spaces and surrounding dots are ignored and common spellings
        // of area, volume, count and lump-sum units share one key.
        var text = Normalize(unit.IsKnown ? unit.Symbol : value).Replace(" ", "", StringComparison.Ordinal).Trim('.');
        return text switch
        {
            "M²" or "M2" or "SQM" => "M2", "M³" or "M3" or "CUM" => "M3",
            "NO" or "NR" or "PC" or "NOS" or "PCS" or "عدد" or "NUMBER" or "EACH" => "NO",
            "LS" or "L.S" => "LS",
            _ => text
        };
    }

    /// <summary>
    /// The checks run in a fixed precedence. Text containing both "installation only" and "supply
    /// and install" is INSTALLATION_ONLY, and "supply only" wins over "free issued".
    /// </summary>
    private static string CommercialScope(BoqItem item)
    {
        // Description, general description, specification, notes, working notes and any source
        // item notes are all searched together.
        var text = CommercialText(string.Join(" ", new[] { item.Description, item.GeneralDescription, item.Specification, item.Notes, item.WorkingNotes }.Concat(SourceItemNotes.Texts(item))));
        if (InstallationOnly().IsMatch(text)) return "INSTALLATION_ONLY";
        if (SupplyOnly().IsMatch(text)) return "SUPPLY_ONLY";
        if (FreeIssued().IsMatch(text)) return "FREE_ISSUED";
        return SupplyInstall().IsMatch(text) ? "SUPPLY_AND_INSTALL" : "UNSPECIFIED";
    }

    /// <summary>
    /// Parent and original-source technical context deliberately exclude child-specific size, colour,
    /// quantity and incidental unit text. It preserves families such as concealed versus exposed or
    /// accessible versus recessed while allowing each child to carry its own engineering dimensions.
    /// </summary>
    private static string ParentTechnicalContext(BoqItem item)
    {
        // Item description and child-specific fields are excluded. Only the general description,
        // section, group, family titles and each occurrence's section and hierarchy are searched.
        var text = SemanticEvidenceText(string.Join(" ", new[] { item.GeneralDescription, item.Section, item.Group, item.WorkingFamilyTitle, item.WorkingFamilyScope }
            .Concat(item.SourceOccurrences.SelectMany(source => new[] { source.SourceSection }.Concat(source.OriginalHierarchy ?? Array.Empty<string>())))));
        // Example: "Concealed wall mounted" yields "CONCEALED|WALL MOUNTED". Qualifiers are
        // deduplicated and sorted ordinally, so their order in the text does not matter.
        var qualifiers = ParentTechnicalQualifier().Matches(text).Select(match => Normalize(match.Value)).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal);
        return string.Join('|', qualifiers);
    }

    /// <summary>
    /// Apostrophes become spaces and spacing is collapsed again before the commercial regexes run.
    /// </summary>
    private static string CommercialText(string? value) => Whitespace().Replace(Apostrophe().Replace(Normalize(value), " "), " ").Trim();
    /// <summary>
    /// Blank values are dropped and two equal strings collapse to one; the remaining values are
    /// joined with a newline.
    /// </summary>
    private static string AppendAttention(string? left, string? right) => string.Join('\n',
        new[] { left, right }.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// Each item's rates, supplier and PO number are serialized to JSON, and the distinct strings
    /// are returned.
    /// </summary>
    private static string[] PricingSignatures(IEnumerable<BoqItem> items) =>
        items.Select(item => JsonSerializer.Serialize(new
        {
            item.FinalUnitRate, item.MaterialSupplyRate, item.InstallationLabour, item.PlantAndEquipment, item.Accessories,
            item.CivilWorks, item.Excavation, item.Backfilling, item.TestingRate, item.OverheadsRate,
            item.TargetProfitMarginRate, item.Supplier, item.PoNumber
        })).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Matches any run of whitespace.
    /// </summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)] private static partial Regex Whitespace();
    /// <summary>
    /// Matches "optional" with or without "item", "works" or "scope", and "option" only when a
    /// number follows, as in "Option No. 3".
    /// </summary>
    [GeneratedRegex(@"\b(?:optional(?:\s+(?:item|works?|scope))?|option(?:\s+(?:no\.?|number|#))?\s*\d+)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex OptionalBoundary();
    /// <summary>
    /// The trailing word and number are optional, so a bare "alternative" or "alternate" matches.
    /// </summary>
    [GeneratedRegex(@"\b(?:alternative|alternate)(?:\s+(?:item|works?|scope|no\.?|number|#)\s*\d*)?\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AlternativeBoundary();
    /// <summary>
    /// A bare "variation" or "vo" matches, because the number words and digits are optional.
    /// </summary>
    [GeneratedRegex(@"\b(?:variation(?:\s+order)?|vo)\s*(?:no\.?|number|#)?\s*\d*\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex VariationBoundary();
    /// <summary>
    /// "additional" must be followed by item, work, works, scope or option.
    /// </summary>
    [GeneratedRegex(@"\badditional\s+(?:item|works?|scope|option)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex AdditionalBoundary();
    // Commas, semicolons and colons outside numbers and a full stop ending a word are insignificant;
    // a decimal point or separator inside a number is kept.
    [GeneratedRegex(@"(?<!\d)[,;:](?!\d)|(?<=\p{L})\.(?=\s|$)", RegexOptions.CultureInvariant)]
    private static partial Regex Punctuation();
    // Apostrophes are replaced with a space before commercial wording is matched.
    [GeneratedRegex("['’‘`]", RegexOptions.CultureInvariant)] private static partial Regex Apostrophe();
    /// <summary>
    /// Any run of characters that are not letters or decimal digits matches as one unit.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{Nd}]+", RegexOptions.CultureInvariant)] private static partial Regex SemanticPunctuation();
    /// <summary>
    /// Matches mounting, location and outlet words; the optional "mounted" is included in the match
    /// when present.
    /// </summary>
    [GeneratedRegex(@"\b(?:concealed|exposed|recessed|surface(?:\s+mounted)?|embedded|flush(?:\s+mounted)?|wall(?:\s+mounted)?|ceiling(?:\s+mounted)?|floor(?:\s+mounted)?|suspended|pendant|horizontal|vertical|underground|above\s+ground|indoor|outdoor|internal|external|side\s+outlet|bottom\s+outlet|top\s+outlet)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ParentTechnicalQualifier();
    /// <summary>
    /// Matches install, installation, erection or labour followed by "only".
    /// </summary>
    [GeneratedRegex(@"\b(?:installation|install|installing|erection|labou?r)\s+only\b|تركيب\s+فقط", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex InstallationOnly();
    /// <summary>
    /// Matches supply or its listed spellings followed by "only".
    /// </summary>
    [GeneratedRegex(@"\b(?:supply|supplying|suppling)\s+only\b|توريد\s+فقط", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex SupplyOnly();
    /// <summary>
    /// Matches free-issue and owner- or client-supplied wording.
    /// </summary>
    [GeneratedRegex(@"\b(?:free[ -]?issued|owner\s+supplied|supplied\s+by\s+(?:owner|client)|material\s+by\s+others)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex FreeIssued();
    /// <summary>
    /// Allows "&amp;", "and" or nothing between the supply and install words.
    /// </summary>
    [GeneratedRegex(@"\b(?:supply|supplying|suppling)\s*(?:(?:&|and)\s*)?(?:install|installation|installing)\b|توريد\s+وتركيب", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex SupplyInstall();
}
