/*
 * Groups BOQ items into source folders keyed by discipline and breakdown package, and turns each
 * source occurrence into hashed folder, workbook and sheet ids. SetExcluded and ApplySelection
 * store per-folder exclusion lists and filters in ProjectState. Evaluate reads them back and
 * checks each source's address against the exclusions and its classification against the filters.
 * ApplyToExportSnapshot uses Evaluate to rewrite a snapshot's item lists. AllocationIssues reports
 * items whose counted sources cannot account for their quantity.
 */
using RenriRio.Core.Domain;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace RenriRio.Core.UseCases;
public static class SourceFolderVisibility
{
    /// <summary>
    /// The id is a JSON array of a version tag, the discipline and the package key, so two items
    /// share a folder only when all three serialize identically.
    /// </summary>
    public static string FolderId(MepDiscipline discipline, string packageKey) => JsonSerializer.Serialize(new object[] { "source-folders-v1", discipline, packageKey });
    public static string FolderId(BoqItem item) => FolderId(item.Discipline, BreakdownPackagePresentation.Resolve(item).Key);
    /// <summary>
    /// Recomputes every item's folder id on each call and compares with ordinal string equality.
    /// </summary>
    public static IReadOnlyList<BoqItem> Members(ProjectState state, string folderId) => state.MechanicalItems.Concat(state.ElectricalItems).Where(i => FolderId(i) == folderId).ToArray();
    /// <summary>
    /// Sources that Locate cannot place are dropped, and a repeated location id keeps only its
    /// first occurrence.
    /// </summary>
    public static IReadOnlyList<SourceFolderLocation> Discover(ProjectState state, string folderId) => Members(state, folderId).SelectMany(i => i.SourceOccurrences).Select(s => Locate(state, s)).OfType<SourceFolderLocation>().DistinctBy(s => s.Id).OrderBy(s => s.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
    public static IReadOnlyList<SourceFolderAllocationIssue> AllocationIssues(ProjectState state, string folderId) => Members(state, folderId).Select(item => {
        var counted = item.SourceOccurrences.Where(s => s.MepQuantityCounted).ToArray();
        var contributed = counted.Sum(s => s.Quantity);
        var unlocated = counted.Where(s => s.Quantity != 0 && Locate(state, s) is null).ToArray();
        // Loss defaults to the whole item quantity; only the missing-folder case narrows it to the
        // unlocated sources' total.
        string? reason = null; decimal loss = item.Quantity;
        // Reasons are checked in priority order. For example, quantity 10 with counted sources 4 +
        // 5 gives a mismatch, reported as a manual adjustment when Quantity was entered by hand.
        if (counted.Length == 0 && item.Quantity != 0) reason = "missing-counted-allocation";
        else if (contributed != item.Quantity) reason = item.ManualNumericInputs.ContainsKey("Quantity") ? "manual-quantity-adjustment" : "quantity-allocation-mismatch";
        else if (counted.Any(s => s.QuantityUnresolved) && (item.Quantity != 0 || counted.Any(s => s.Quantity != 0))) reason = "unresolved-source-quantity";
        else if (unlocated.Length != 0) { reason = "missing-source-folder"; loss = unlocated.Sum(s => s.Quantity); }
        // A missing-folder issue carries only the unlocated sources; every other reason carries
        // all counted sources.
        return reason is null ? null : new SourceFolderAllocationIssue(item.Id, item.ItemNumber, item.Description, item.Unit, item.Quantity, contributed, loss, reason, reason == "missing-source-folder" ? unlocated : counted);
    }).OfType<SourceFolderAllocationIssue>().ToArray();
    public static SourceFolderLocation? Locate(ProjectState state, SourceOccurrence source)
    {
        // Prefers the relative path and falls back to the source file path when it is blank.
        var raw = source.SourceRelativePath.Replace('\\', '/').Trim(); if (raw.Length == 0) raw = source.SourceFile.Replace('\\', '/').Trim();
        if (raw.Length == 0) return null;
        // OriginalProjectRoot is tried before RootFolder, and only the first matching prefix is
        // stripped (case-insensitive).
        foreach (var root in new[] { state.OriginalProjectRoot, state.RootFolder }.Where(r => r.Length > 0))
        {
            var prefix = root.Replace('\\', '/').TrimEnd('/') + "/";
            if (raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { raw = raw[prefix.Length..]; break; }
        }
        // Needs at least one folder plus a file name, and rejects ".." segments. "Mech/Pkg
        // A/boq.xlsx" gives the folders Mech and Pkg A.
        var all = raw.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(p => p != ".").ToArray(); if (all.Length < 2 || all.Any(p => p == "..")) return null;
        var folders = all.SkipLast(1).ToArray(); var pkg = BreakdownPackagePresentation.ResolvePath(raw);
        // Package names are the logical package name plus the resolved title, unless the resolved
        // key is a FOLDER: key; all are normalized before comparison.
        var packageNames = new[] { source.SourceLogicalPackageName, pkg.Key.StartsWith("FOLDER:", StringComparison.Ordinal) ? "" : pkg.Title }.Where(n => !string.IsNullOrWhiteSpace(n)).Select(UniquePackagePricing.Normalize).ToHashSet();
        // The last folder named like the package marks the boundary, and only the folders above it
        // form the identity. With Site/Mech/Pkg A the boundary is 2 and the identity is Site/Mech.
        // A boundary of 0 or no match keeps every folder.
        var boundary = Array.FindLastIndex(folders, f => packageNames.Contains(UniquePackagePricing.Normalize(f))); var taken = boundary > 0 ? boundary : folders.Length;
        // An empty identity, or one ending in ':' such as a bare drive, gives no location.
        var identity = string.Join('/', folders.Take(taken)) is { Length: > 0 } d && !d.EndsWith(':') ? d : null; if (identity is null) return null;
        // The identity is upper-cased before hashing, so paths that differ only in case share one
        // id.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToUpperInvariant())));
        // For drive-rooted or "//" paths, the display keeps only the last three folders and skips
        // drive segments.
        var display = identity.StartsWith('/') || folders.Length > 0 && folders[0].EndsWith(':') || raw.StartsWith("//") ? string.Join('/', folders.Take(taken).TakeLast(3).Where(p => !p.EndsWith(':'))) : identity;
        return new(id, folders[taken - 1], display);
    }
    /// <summary>
    /// Stored ids that Discover no longer finds are kept, and discovered ids are replaced by the
    /// new selection. Requested ids that are not discovered are dropped. An empty result removes
    /// the folder's entry.
    /// </summary>
    public static void SetExcluded(ProjectState state, string folderId, IEnumerable<string> excluded) { var known = Discover(state, folderId).Select(s => s.Id).ToHashSet(StringComparer.Ordinal); var z = (state.BreakdownSourceExclusions.GetValueOrDefault(folderId, new()).Where(id => !known.Contains(id)).Concat(excluded.Where(known.Contains)).Distinct(StringComparer.Ordinal)).Order().ToList(); if (z.Count == 0) state.BreakdownSourceExclusions.Remove(folderId); else state.BreakdownSourceExclusions[folderId] = z; }
    public static SourceFolderEffect Evaluate(ProjectState state, BoqItem item, IReadOnlySet<string>? hiddenPartitions = null)
    {
        // If partition export throws InvalidOperationException, the item falls back to its full
        // quantity, stays visible with the third flag set, and keeps all its sources.
        decimal authoritative; try { authoritative = hiddenPartitions is null ? item.Quantity : SourcePartitionRegistry.ExportQuantity(item, hiddenPartitions); }
        catch (InvalidOperationException) { return new(item.Quantity, true, true, item.SourceOccurrences); }
        IReadOnlyList<SourceOccurrence> eligible = hiddenPartitions is null ? item.SourceOccurrences : item.SourceOccurrences.Where(s => SourcePartitionRegistry.ExportEligible(s, hiddenPartitions)).ToArray();
        // With no settings anywhere, the item is visible unless it had sources and none are
        // export-eligible.
        if (state.BreakdownSourceExclusions.Count == 0 && state.BreakdownSourceFilters.Count == 0) return new(authoritative, item.SourceOccurrences.Count == 0 || eligible.Count > 0, false, eligible);
        var folder = FolderId(item); var raw = state.BreakdownSourceExclusions.GetValueOrDefault(folder); var filters = state.BreakdownSourceFilters.GetValueOrDefault(folder) ?? new();
        if (raw?.Count is not > 0 && filters.IsEmpty) return new(authoritative, item.SourceOccurrences.Count == 0 || eligible.Count > 0, false, eligible);
        // Settings exist but every source is hidden by partitions, so the item becomes invisible
        // with quantity 0.
        if (item.SourceOccurrences.Count > 0 && eligible.Count == 0) return new(0, false, false, eligible);
        // Selections are applied only when counted sources exactly rebuild the authoritative
        // quantity. With authoritative 10 and counted sources summing to 9, the exclusions are
        // ignored and the third flag is set.
        var counted = eligible.Where(s => s.MepQuantityCounted).ToArray(); if (counted.Length == 0 || counted.Any(s => s.QuantityUnresolved) || counted.Sum(s => s.Quantity) != authoritative) return new(authoritative, true, true, eligible);
        var switches = (raw ?? []).ToHashSet(StringComparer.Ordinal);
        var included = eligible.Where(s => ContributionEnabled(state, item, s, switches, filters)).ToArray();
        // The quantity is the sum of counted included sources: excluding a counted 4 from 4 + 6
        // gives 6. The item stays visible only while some counted source survives.
        return new(included.Where(s => s.MepQuantityCounted).Sum(s => s.Quantity), included.Any(s => s.MepQuantityCounted), eligible.Any(s => s.MepQuantityCounted && Locate(state, s) is null), included);
    }
    public static void ApplyToExportSnapshot(ProjectState snapshot)
    {
        // Mutates the snapshot in place and leaves it untouched when no settings exist.
        if (snapshot.BreakdownSourceExclusions.Count == 0 && snapshot.BreakdownSourceFilters.Count == 0) return;
        // The pre-filter quantity is saved once (??= keeps an earlier value) and the manual
        // Quantity marker is dropped, since the quantity is now derived. Invisible items are
        // removed from the list.
        List<BoqItem> Project(List<BoqItem> items) { var visible = new List<BoqItem>(); foreach (var item in items) { var effect = Evaluate(snapshot, item); if (!effect.IsVisible) continue; if (effect.Quantity != item.Quantity) { item.BreakdownSourcePricingQuantity ??= item.Quantity; item.Quantity = effect.Quantity; item.ManualNumericInputs.Remove(nameof(BoqItem.Quantity)); } item.SourceOccurrences = effect.Sources.ToList(); visible.Add(item); } return visible; }
        snapshot.MechanicalItems = Project(snapshot.MechanicalItems);
        snapshot.ElectricalItems = Project(snapshot.ElectricalItems);
        snapshot.BreakdownTree = null;
    }
    /// <summary>
    /// Returns early when both dictionaries are empty, which skips the FolderId computation.
    /// </summary>
    public static bool HasSettings(ProjectState state, BoqItem item) { if (state.BreakdownSourceExclusions.Count == 0 && state.BreakdownSourceFilters.Count == 0) return false; var folder = FolderId(item); return state.BreakdownSourceExclusions.ContainsKey(folder) || state.BreakdownSourceFilters.ContainsKey(folder); }
    public static SourceVisibilityAddress Address(ProjectState state, SourceOccurrence source)
    {
        var raw = source.SourceRelativePath.Replace('\\', '/').Trim(); var fileName = source.SourceFile.Replace('\\', '/').Trim();
        // Uses whichever path contains a slash, relative path first; otherwise it uses the
        // non-empty one.
        var physical = raw.Contains('/') ? raw : fileName.Contains('/') ? fileName : (raw.Length > 0 ? raw : fileName);
        foreach (var root in new[] { state.OriginalProjectRoot, state.RootFolder }.Where(r => !string.IsNullOrWhiteSpace(r))) { var prefix = root.Replace('\\', '/').TrimEnd('/') + "/"; if (physical.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { physical = physical[prefix.Length..]; break; } }
        // A bare file name, or a path with "..", gets no workbook id.
        var fileKey = physical.Length > 0 && !physical.Split('/').Contains("..") && (raw.Contains('/') || fileName.Contains('/')) ? physical : null;
        // The sheet id hashes the workbook id, a U+001F separator and the sheet name, so equal
        // sheet names in different workbooks get different ids.
        var file = fileKey is null ? null : "workbook:" + Hash(fileKey); var sheet = file is not null && !string.IsNullOrWhiteSpace(source.SourceSheet) ? "worksheet:" + Hash(file + "\u001f" + source.SourceSheet) : null;
        return new(Locate(state, source)?.Id, file, sheet, physical, physical.Split('/').LastOrDefault() ?? "", source.SourceSheet);
    }
    /// <summary>
    /// Upper-cases before hashing, so ids ignore case, matching the scheme in Locate.
    /// </summary>
    private static string Hash(string value) => string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToUpperInvariant())).Select(b => b.ToString("X2")));
    public static SourceVisibilityClassification Classification(BoqItem item, SourceOccurrence source)
    {
        // An enum default means unset: the source discipline wins, then the item's final resolved
        // discipline, then its own.
        var discipline = source.SourceDiscipline != default ? source.SourceDiscipline : item.FinalResolvedDiscipline != default ? item.FinalResolvedDiscipline : item.Discipline;
        if (discipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical or MepDiscipline.Plumbing)) discipline = MepDiscipline.Unknown;
        var stage = source.SourceWorkStage != WorkStage.Unclassified ? source.SourceWorkStage : item.WorkStage;
        if (stage == WorkStage.Unclassified)
        {
            // The classifier runs only when both source and item stages are unclassified, and only
            // an authoritative decision is used.
            var decision = RenriRio.Core.Classification.WorkStageClassifier.Classify("", "", source.SourceSection, source.InheritedDescriptionContext, source.OriginalDescription.Length > 0 ? source.OriginalDescription : item.Description, WorkStage.Unclassified);
            if (decision.IsAuthoritative) stage = decision.Stage;
        }
        var system = new[] { item.Engineering?.System, item.MepSystem, item.System, item.ClassificationSubdiscipline }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "Unclassified";
        return new(discipline, stage, system, PackageScope(item, source));
    }
    private static string PackageScope(BoqItem item, SourceOccurrence source)
    {
        // A recognised explicit scope key on the item wins over any text detection.
        var key = item.ScopePackageKey.ToUpperInvariant(); if (key is "CORE_AND_SHELL" or "FULLY_FINISHED" or "FIT_OUT" or "VARIATION" or "ADDITIONAL" or "OPTIONAL" or "ALTERNATIVE" or "CUSTOM") return key;
        var text = string.Join(' ', (new[] { source.Package, source.SourceSection, source.InheritedDescriptionContext }).Concat(source.OriginalHierarchy ?? [])).ToLowerInvariant();
        // Underscores and hyphens become spaces, so "Fit-Out_Works" reads "fit out works" and
        // matches FIT_OUT.
        text = Regex.Replace(text, @"[_\-]+", " ");
        var found = new List<string>(); if (Regex.IsMatch(text, @"\bcore\s*(?:&|and)?\s*shell\b") || text.Contains("عظم")) found.Add("CORE_AND_SHELL");
        if (Regex.IsMatch(text, @"\bfully\s+finished\b") || text.Contains("تشطيب كامل")) found.Add("FULLY_FINISHED");
        if (Regex.IsMatch(text, @"\bfit\s*out\b")) found.Add("FIT_OUT");
        // Exactly one detected scope is required; none or several give UNCLASSIFIED.
        return found.Count == 1 ? found[0] : "UNCLASSIFIED";
    }
    /// <summary>
    /// A null or empty filter field matches anything; System and Scope compare case-insensitively.
    /// </summary>
    public static bool Matches(SourceVisibilityClassification value, BreakdownSourceFilters filters) => (filters.Discipline is null || filters.Discipline == value.Discipline) && (filters.Stage is null || filters.Stage == value.Stage) && (filters.System.Length == 0 || filters.System.Equals(value.System, StringComparison.OrdinalIgnoreCase)) && (filters.Scope.Length == 0 || filters.Scope.Equals(value.Scope, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A source is enabled only when none of its folder, workbook or sheet ids is excluded; null
    /// ids are skipped.
    /// </summary>
    internal static bool Enabled(SourceVisibilityAddress a, IReadOnlySet<string> excluded) => (a.FolderId is null || !excluded.Contains(a.FolderId)) && (a.WorkbookId is null || !excluded.Contains(a.WorkbookId)) && (a.SheetId is null || !excluded.Contains(a.SheetId));
    private static bool ContributionEnabled(ProjectState state, BoqItem item, SourceOccurrence source, IReadOnlySet<string> excluded, BreakdownSourceFilters filters) => Enabled(Address(state, source), excluded) && Matches(Classification(item, source), filters);
    public static void ApplySelection(ProjectState state, string folderId, IEnumerable<string> excluded, BreakdownSourceFilters filters)
    {
        // Unlike SetExcluded, this replaces the stored list wholesale without merging, sorted
        // ordinally.
        var z = excluded.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        if (z.Count == 0) state.BreakdownSourceExclusions.Remove(folderId); else state.BreakdownSourceExclusions[folderId] = z;
        if (filters.IsEmpty) state.BreakdownSourceFilters.Remove(folderId); else state.BreakdownSourceFilters[folderId] = filters;
    }
}
