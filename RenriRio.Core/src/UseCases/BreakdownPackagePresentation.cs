/*
 * Assigns imported BOQ rows and source files to pricing packages, and arranges tender families for
 * display and export. An item's explicit logical package id wins when present. Otherwise the
 * package is inferred from its source path: discipline, fit-out and general BOQ folder names come
 * first, then core-and-shell or fully-finish filename phrases, and last a FOLDER: key built from
 * the directory. Detect and DetectExisting classify a whole set of relative paths together, so
 * sibling files can shift each other into shared, role-split or merged packages. ValidateOwnership
 * rejects sources that contradict their item's package, and InSourceOrder regroups families into
 * contiguous runs per package, file, sheet and family.
 */
using System.IO;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static partial class BreakdownPackagePresentation
{
    /// <summary>
    /// Throws InvalidDataException in two cases: a source occurrence names a logical package other
    /// than the one its item resolves to, or one workbook row is claimed by two packages. A
    /// mismatched package id is tolerated only for items in a combined pricing group whose source
    /// carries a non-empty SourceBoqItemId.
    /// </summary>
    public static void ValidateOwnership(IEnumerable<BoqItem> items)
    {
        // Keyed by upper-cased file name, sheet and row, so the same row referenced under a
        // different file-name casing still collides; the value is the owning package key.
        var rows = new Dictionary<(string File, string Sheet, int Row), string>();
        foreach (var item in items)
        {
            var owner = Resolve(item).Key;
            foreach (var source in item.SourceOccurrences)
            {
                if (source.SourceLogicalPackageId.Length > 0 && source.SourceLogicalPackageId != owner && (!item.CombinedPricingGroupId.HasValue || source.SourceBoqItemId == Guid.Empty)) throw new InvalidDataException($"Source/package ownership conflict for item {item.Id}");
                // Occurrences without a file or with a row of zero or less cannot identify a row,
                // so they are left out of the collision check.
                if (source.SourceFile.Length == 0 || source.SourceRow <= 0) continue;
                var row = (source.SourceFile.ToUpperInvariant(), source.SourceSheet, source.SourceRow);
                if (rows.TryGetValue(row, out var previous) && previous != owner) throw new InvalidDataException($"The same source pricing row belongs to different packages: {item.Id}");
                rows[row] = owner;
            }
        }
    }

    /// <summary>
    /// Without a LogicalPackageId, the package is inferred from the relative path, or from the bare
    /// file name when no relative path was recorded.
    /// </summary>
    public static BreakdownPackageSection Resolve(BoqItem item)
        => string.IsNullOrWhiteSpace(item.LogicalPackageId)
            ? ResolvePath(string.IsNullOrWhiteSpace(item.SourceRelativePath) ? item.SourceFile : item.SourceRelativePath)
            : new(item.LogicalPackageId, item.LogicalPackageName, item.SourceRelativePath);

    /// <summary>
    /// Flattens all families into items, keeping the first occurrence of a duplicated item id. It
    /// sorts them by package key, path, sheet order, sheet and row, then splits the sorted stream
    /// into runs. A new run starts whenever the package key, file, sheet or original family key
    /// changes, so one family can yield several groups: items A and B of family F on sheet S1, then
    /// C of G, then D of F give three runs.
    /// </summary>
    public static IReadOnlyList<TenderFamilyGroup> InSourceOrder(IEnumerable<TenderFamilyGroup> families)
    {
        // Keep each BOQ (source profile) together even when multiple sources have the same filename/title.
        var ordered = families.SelectMany(f => f.Items.Select(i => (Family: f, Item: i))).DistinctBy(x => x.Item.Id)
            .OrderBy(x => Resolve(x.Item).Key, StringComparer.Ordinal)
            .ThenBy(x => x.Item.SourceRelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Item.SourceSheetOrder).ThenBy(x => x.Item.SourceSheet, StringComparer.Ordinal).ThenBy(x => x.Item.SourceRow)
            .ToArray();
        var result = new List<TenderFamilyGroup>();
        string? previous = null;
        List<BoqItem>? run = null;
        foreach (var (family, item) in ordered)
        {
            var owner = Resolve(item);
            var source = string.Join("|", owner.Key, item.SourceFile, item.SourceSheet, family.Key);
            if (source != previous)
            {
                run = new List<BoqItem>();
                // Appending the first item's id keeps keys unique when the same
                // package/file/sheet/family combination recurs later in the order.
                result.Add(family with { Key = source + "|run|" + item.Id, Items = run, Package = owner.Title });
                previous = source;
            }
            run!.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Organisation is built first and manual ordering is applied on top of it, so the manual order
    /// works on already organised families.
    /// </summary>
    public static IReadOnlyList<TenderFamilyGroup> PricingFamilies(IEnumerable<TenderFamilyGroup> families, ProjectState? project = null)
        => BreakdownManualOrdering.Apply(BreakdownFamilyOrganization.Build(families, project), project);

    /// <summary>
    /// Same families as PricingFamilies, minus any family with no items and, within each family,
    /// any context with no items.
    /// </summary>
    public static IReadOnlyList<TenderFamilyGroup> ExportFamilies(IEnumerable<TenderFamilyGroup> families, ProjectState project)
        => PricingFamilies(families, project).Where(f => f.Items.Count > 0).Select(f => f with { Contexts = f.Contexts.Where(c => c.Items.Count > 0).ToArray() }).ToArray();

    /// <summary>
    /// Only directory segments are examined, deepest first. Discipline and fit-out folder names
    /// return immediately, so they outrank a filename role. The deepest general BOQ folder is kept
    /// as a fallback that a core-and-shell or fully-finish filename still overrides. Example:
    /// "Building/03 MEP/182.xlsx" normalises "03 MEP" to "MEP" and yields MEP_BOQS_03_MEP titled
    /// "03 MEP".
    /// </summary>
    public static BreakdownPackageSection ResolvePath(string source)
    {
        var parts = source.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).SkipLast(1).ToArray();
        string? fallback = null;
        foreach (var folder in parts.AsEnumerable().Reverse())
        {
            var normalized = NormalizeFolder(folder);
            // A discipline named as its own branch directory is the owner: e.g. Building/MEP/182 -> MEP.
            if (normalized is "MEP" or "MEP BOQ" or "MEP BOQS" or "MECHANICAL ELECTRICAL" or "MECHANICAL AND ELECTRICAL") return new("MEP_BOQS_03_MEP", folder, source);
            if (normalized is "FULLY FINISH" or "FIT OUT BOQS" or "FULL FINISH" or "FITOUT BOQS" or "FIT OUT BOQ" or "FULLY FINISHED" or "FITOUT" or "FIT OUT" or "FULLY FINISH BOQ" or "FULLY FINISH BOQS" or "FULLY FINISHED BOQ" or "FULLY FINISHED BOQS" or "FITOUT BOQ") return new("FULLY_FINISH_BOQS", folder, source);
            if (IsGeneralFolder(folder) && fallback is null) fallback = folder;
        }

        var filenameRole = ResolveFilenameRole(source);
        if (filenameRole is not null) return filenameRole;
        if (fallback is not null) return new("BOQ_GENERAL", fallback, source);
        // With no recognised folder, the whole directory forms the key; a file at the root gets
        // key "FOLDER:" and title "Imported BOQs".
        var last = parts.LastOrDefault() ?? "Imported BOQs";
        return new("FOLDER:" + string.Join("/", parts).ToUpperInvariant(), last, source);
    }

    /// <summary>
    /// Paths are de-duplicated case-insensitively. When the hierarchy detector finds parent
    /// branches, each branch's paths are classified relative to that branch and their keys are
    /// namespaced by ChildKey. Paths without a branch are classified as one flat set.
    /// </summary>
    public static IReadOnlyDictionary<string, BreakdownPackageSection> Detect(IEnumerable<string> relativePaths)
    {
        var paths = relativePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var parents = AdaptivePackageHierarchy.Detect(paths);
        if (parents.Count == 0) return DetectExisting(paths);
        var result = new Dictionary<string, BreakdownPackageSection>(StringComparer.OrdinalIgnoreCase);
        foreach (var branch in paths.GroupBy(p => parents.GetValueOrDefault(p) ?? "", StringComparer.OrdinalIgnoreCase))
        {
            if (branch.Key.Length == 0) { foreach (var item in DetectExisting(branch)) result.Add(item.Key, item.Value); continue; }
            // Strips the branch prefix and its separator so classification sees only the part
            // below the branch; the map leads back to the original path, which remains the result
            // key.
            var childPaths = branch.ToDictionary(p => p.Replace('\\', '/').TrimStart('/').Substring(branch.Key.Length + 1), p => p, StringComparer.OrdinalIgnoreCase);
            var repeated = AdaptivePackageHierarchy.RepeatedSubfolders(childPaths.Keys);
            foreach (var (child, section) in DetectExisting(childPaths.Keys))
            {
                var path = childPaths[child];
                // Folder-derived and role|anchor keys inside a repeated subfolder are replaced by
                // one SUB/ key for that subfolder; named roles such as MEP or BOQ_GENERAL keep
                // their section.
                var localized = repeated.TryGetValue(child, out var root) && (section.Key.StartsWith("FOLDER:", StringComparison.Ordinal) || section.Key.Contains('|'))
                    ? new BreakdownPackageSection("SUB/" + root.ToUpperInvariant(), root.Split('/')[^1], path)
                    : section;
                result.Add(path, localized with { Key = AdaptivePackageHierarchy.ChildKey(branch.Key, localized.Key), Evidence = path });
            }
        }
        return result;
    }

    /// <summary>
    /// Classifies the paths together in passes, each refining the previous result: per-path
    /// ResolvePath, direct files adopting a neighbouring BOQ folder, role splitting by anchor,
    /// complementary discipline pairing, and finally merging leftover FOLDER: keys into a shared
    /// ancestor.
    /// </summary>
    static IReadOnlyDictionary<string, BreakdownPackageSection> DetectExisting(IEnumerable<string> relativePaths)
    {
        var paths = relativePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var result = paths.ToDictionary(p => p, ResolvePath, StringComparer.OrdinalIgnoreCase);
        // Finds general-BOQ files lying directly inside a general folder (X/BOQ/a.xlsx) and maps
        // their grandparent directory X to that folder's title; a FOLDER: file directly in X
        // (X/b.xlsx) then joins the same BOQ_GENERAL package.
        var ownerByDirectory = result.Where(p => p.Value.Key == "BOQ_GENERAL" && IsGeneralFolder(Path(p.Key).Split('/')[^1])).GroupBy(p => Path(Path(p.Key)), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value.Title, StringComparer.OrdinalIgnoreCase);
        foreach (var p in paths.Where(p => result[p].Key.StartsWith("FOLDER:", StringComparison.Ordinal)))
            if (ownerByDirectory.TryGetValue(Path(p), out var owner)) result[p] = new("BOQ_GENERAL", owner, "Direct BOQ at the same source branch as its BOQ folder: " + p);
        // Maps each role and grandparent directory to the directories of classified files;
        // RoleAnchor queries it with a file's own directory, which finds same-role files one
        // folder deeper.
        var anchors = result.Where(p => !p.Value.Key.StartsWith("FOLDER:", StringComparison.Ordinal)).ToLookup(p => (p.Value.Key, Path(Path(p.Key)).ToUpperInvariant()), p => Path(p.Key));
        var directAnchors = result.Where(p => !p.Value.Key.StartsWith("FOLDER:", StringComparison.Ordinal)).Select(p => new { Path = p.Key, Role = p.Value.Key, Anchor = RoleAnchor(p.Key, p.Value.Key), FilenameRole = ResolveFilenameRole(p.Key)?.Key == p.Value.Key }).ToArray();
        // Role sets are keyed by each anchor's parent, so for filename anchors the key is the
        // wrapper-free directory itself.
        var roleSets = directAnchors.GroupBy(p => Path(p.Anchor), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(p => p.Role).ToHashSet(StringComparer.Ordinal), StringComparer.OrdinalIgnoreCase);
        // Returns the directory that defines a file's role. For a filename role it is the
        // directory above any BOQ or Documents wrapper folders plus "@role", e.g. "Villa/BOQ/Core
        // Shell.xlsx" anchors at "Villa/@CORE_SHELL_BOQS". Otherwise it is the shortest directory
        // prefix that resolves to the role on its own, probed with a dummy file name that carries
        // no filename role.
        string RoleAnchor(string path, string role)
        {
            if (ResolveFilenameRole(path)?.Key == role)
            {
                var leaf = Path(path);
                while (leaf.Length > 0 && IsFilenameRoleWrapper(leaf.Split('/')[^1])) leaf = Path(leaf);
                return (leaf.Length > 0 ? leaf + "/" : string.Empty) + "@" + role;
            }
            var parts = Path(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var length = 1; length <= parts.Length; length++) { var candidate = string.Join('/', parts.Take(length)); if (ResolvePath(candidate + "/source.xlsx").Key == role) return candidate; }
            return anchors[(role, Path(path).ToUpperInvariant())].FirstOrDefault() ?? Path(path);
        }
        // Only roles spread over two or more anchors are split. Anchors are clustered by
        // grandparent. A cluster counts as repeated when its anchors sit in several sibling
        // directories and at least two of them hold both core-and-shell and fully-finish (for
        // filename-paired roles), or at least two roles otherwise. Repeated clusters are keyed by
        // their root and the others per anchor; when exactly one cluster is repeated, that cluster
        // keeps its plain role key.
        foreach (var role in directAnchors.GroupBy(p => p.Role))
        {
            if (role.Select(p => p.Anchor).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2) continue;
            var clusters = role.GroupBy(p => Path(Path(p.Anchor)), StringComparer.OrdinalIgnoreCase).Select(cluster =>
            {
                var sources = cluster.ToArray(); var currentLeaves = sources.Select(p => p.Anchor).Distinct(StringComparer.OrdinalIgnoreCase).Select(Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var filenamePair = role.Key is "CORE_SHELL_BOQS" or "FULLY_FINISH_BOQS" && sources.Any(p => p.FilenameRole);
                var repeated = currentLeaves.Length > 1 && currentLeaves.Select(Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 && currentLeaves.Count(owner => filenamePair ? roleSets[owner].Contains("CORE_SHELL_BOQS") && roleSets[owner].Contains("FULLY_FINISH_BOQS") : roleSets[owner].Count >= 2) >= 2;
                return (Root: cluster.Key, Sources: sources, Repeated: repeated);
            }).ToArray();
            var repeatedCount = clusters.Count(c => c.Repeated);
            foreach (var entry in clusters)
                if (!entry.Repeated || repeatedCount != 1)
                    foreach (var source in entry.Sources) result[source.Path] = result[source.Path] with { Key = source.Role + "|" + (entry.Repeated ? entry.Root : source.Anchor).ToUpperInvariant() };
        }
        // Two specifically named complementary discipline BOQ folders at one source branch are one package, not accidental siblings.
        foreach (var pair in paths.Where(p => result[p].Key.StartsWith("FOLDER:", StringComparison.Ordinal)).Select(p => TryDisciplineBoqBranch(p, out var branch, out var side) ? new { Path = p, Branch = branch, Side = side } : null).Where(p => p is not null).Select(p => p!).ToArray().GroupBy(p => p.Branch, StringComparer.OrdinalIgnoreCase).Where(g => g.Select(p => p.Side).Distinct(StringComparer.Ordinal).Count() == 2))
        { var title = pair.Key.Length > 0 ? pair.Key.Split('/')[^1] : "Root BOQs"; foreach (var source in pair) result[source.Path] = new("MEP_DISCIPLINE_BOQS|" + pair.Key.ToUpperInvariant(), title, "Complementary discipline BOQ folders at the same source branch: " + source.Path); }
        // location holds directories that directly contain still-unclassified files.
        // childrenByDirectory records every directory's immediate subfolder names, using "" for
        // the root. A directory is inheritable when it has at most one subfolder, or only
        // discipline subfolders such as Mechanical or Electrical.
        var location = new HashSet<string>(paths.Where(p => result[p].Key.StartsWith("FOLDER:", StringComparison.Ordinal)).Select(p => Path(p)).Where(p => p.Length > 0), StringComparer.OrdinalIgnoreCase); var childrenByDirectory = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase); foreach (var dir in paths.Select(Path).Distinct(StringComparer.OrdinalIgnoreCase)) { var current = ""; foreach (var part in dir.Split('/', StringSplitOptions.RemoveEmptyEntries)) { if (!childrenByDirectory.TryGetValue(current, out var children)) childrenByDirectory[current] = children = new(StringComparer.OrdinalIgnoreCase); children.Add(part); current = current.Length == 0 ? part : current + "/" + part; } } var inheritable = childrenByDirectory.Where(p => p.Value.Count <= 1 || p.Value.All(IsDisciplineBranch)).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each leftover file moves to the highest ancestor that itself holds unclassified files
        // and is inheritable. Trailing discipline or location folders are then dropped while more
        // than one segment remains. Example: "Project/a.xlsx" and "Project/Mechanical/b.xlsx" both
        // end as FOLDER:PROJECT, and "Site/Tower 1/c.xlsx" becomes FOLDER:SITE.
        foreach (var path in paths.Where(p => result[p].Key.StartsWith("FOLDER:", StringComparison.Ordinal)).ToArray()) { var selected = Path(path); var current = selected; while (current.Contains('/')) { current = Path(current); if (location.Contains(current) && (!childrenByDirectory.ContainsKey(current) || inheritable.Contains(current))) selected = current; } var selectedParts = selected.Split('/', StringSplitOptions.RemoveEmptyEntries); while (selectedParts.Length > 1 && (IsDisciplineBranch(selectedParts[^1]) || LocationBranch(selectedParts[^1]))) { selected = Path(selected); selectedParts = selected.Split('/', StringSplitOptions.RemoveEmptyEntries); } result[path] = new("FOLDER:" + selected.ToUpperInvariant(), selected.Length == 0 ? "Root BOQs" : selected.Split('/')[^1], path); }
        return result;
    }
    /// <summary>
    /// True when the first word after normalisation, with leading numbers dropped, is one of the
    /// listed English or Arabic location words; "Tower 1" and "02 Block A" both match.
    /// </summary>
    static bool LocationBranch(string segment) => NormalizeFolder(segment).Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var first, ..] && first is "BUILDING" or "BLOCK" or "TOWER" or "VILLA" or "FLOOR" or "LEVEL" or "HOUSE" or "ANNEX" or "منطقة" or "UNIT" or "WING" or "ZONE" or "PLOT" or "AREA" or "مبنى" or "فيلا" or "بلوك" or "قطاع" or "طابق" or "SECTOR" or "CHALET" or "PARCEL" or "LOT" or "برج" or "دور" or "RESIDENCE" or "APARTMENT" or "CLUSTER";

    /// <summary>
    /// Returns a role only when exactly one of the core-and-shell or fully-finish phrases appears;
    /// both or neither gives null. Punctuation becomes word breaks, so "Villa_Core &amp;
    /// Shell.xlsx" reads " VILLA CORE SHELL " and matches CORE SHELL.
    /// </summary>
    static BreakdownPackageSection? ResolveFilenameRole(string source)
    {
        var file = source.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? source;
        // Requiring dot > 0 leaves names that begin with a dot intact.
        var dot = file.LastIndexOf('.'); if (dot > 0) file = file[..dot];
        var tokens = Token().Replace(file.ToUpperInvariant(), " ").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var normalized = " " + string.Join(" ", tokens) + " ";
        // The space padding makes phrases match on whole words only.
        bool Has(string phrase) => normalized.Contains(" " + phrase + " ", StringComparison.Ordinal);
        var hasCoreShell = Has("CORE SHELL") || Has("CORE AND SHELL");
        var hasFf = Has("FULLY FINISH") || Has("FULLY FINISHED") || Has("FULLY FINSHED");
        if (hasCoreShell == hasFf) return null;
        return hasFf ? new("FULLY_FINISH_BOQS", "Fully Finish BOQs", source) : new("CORE_SHELL_BOQS", "Core & Shell BOQs", source);
    }

    /// <summary>
    /// Folders treated as transparent wrappers when anchoring a filename-derived role.
    /// </summary>
    static bool IsFilenameRoleWrapper(string folder) { var f = NormalizeFolder(folder); return f is "BOQ" or "B O Q" or "BOQS" or "DOCUMENT" or "DOCUMENTS"; }

    /// <summary>
    /// Scans folders deepest first and maps mechanical-side names (AC, HVAC, mechanical, plumbing,
    /// fire fighting BOQ) or electrical-side names (electrical, ELV BOQ) to a side. The branch is
    /// the path above that folder, empty when the folder is top-level.
    /// </summary>
    static bool TryDisciplineBoqBranch(string path, out string branch, out string side)
    {
        // Source fields cannot distinguish a discipline directory from an arbitrary location named like one; source structure can.
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).SkipLast(1).ToArray();
        for (var i = parts.Length - 1; i >= 0; i--) if ((side = NormalizeFolder(parts[i]) switch { "AC BOQ" or "HVAC BOQ" or "MECH BOQ" or "MECHANICAL BOQ" or "PLM BOQ" or "PLUMBING BOQ" or "FIRE FIGHTING BOQ" => "MECHANICAL", "ELEC BOQ" or "ELECTRICAL BOQ" or "ELV BOQ" or "ELECT BOQ" => "ELECTRICAL", _ => string.Empty }).Length > 0) { branch = string.Join("/", parts.Take(i)); return true; }
        side = branch = string.Empty; return false;
    }

    /// <summary>
    /// Upper-cases, collapses runs of non-letter/digit characters into single spaces and drops
    /// leading all-digit words: "03 - MEP BOQs" becomes "MEP BOQS" and "B.O.Q" becomes "B O Q".
    /// </summary>
    static string NormalizeFolder(string folder)
    {
        var words = Token().Replace(folder.ToUpperInvariant(), " ").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).SkipWhile(w => w.All(char.IsDigit));
        return string.Join(" ", words);
    }
    static bool IsGeneralFolder(string folder) => NormalizeFolder(folder) is "BOQ" or "B O Q" or "BOQS" or "BILL OF QUANTITIES" or "TENDER BOQ" or "TENDER BOQS" or "MAIN BOQ" or "FULL BOQ" or "MAIN BOQS" or "FULL BOQS";

    /// <summary>
    /// Matches runs of characters that are neither letters nor digits in any script.
    /// </summary>
    [GeneratedRegex("[^\\p{L}\\p{N}]+", RegexOptions.CultureInvariant)] private static partial Regex Token();
    /// <summary>
    /// Drops the last segment after turning backslashes into slashes: "a\b\c.xlsx" gives "a/b", and
    /// a bare name gives "".
    /// </summary>
    internal static string Path(string path) => string.Join("/", path.Replace('\\', '/').Split('/')[..^1]);
    /// <summary>
    /// Bare discipline folder names, used both for inheritance and for trimming package folders.
    /// </summary>
    internal static bool IsDisciplineBranch(string segment) => NormalizeFolder(segment) is "MECHANICAL" or "ELECTRICAL" or "HVAC" or "PLUMBING" or "FIRE FIGHTING";
}
