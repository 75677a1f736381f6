/*
 * Groups file paths into package folders by finding directories whose subfolders repeat the same
 * package roles. Detect builds a case-insensitive directory tree and tags each directory with the
 * roles of its files. A post-order pass marks a node repeated when its children share roles,
 * lifting roles upward as it goes. A top-down pass then picks boundary branches, and every file
 * below one maps to that branch's path. ParentsForItems runs item source paths through Detect and
 * keeps a parent only when all of a package's paths agree.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Derives the common, repeated folder boundaries from the paths themselves.</summary>
public static class AdaptivePackageHierarchy
{
    public static IReadOnlyDictionary<string, string> Detect(
        IEnumerable<string> paths,
        CancellationToken token = default)
    {
        var root = new Branch("", null);
        var filePaths = new Dictionary<string, Branch>(StringComparer.OrdinalIgnoreCase);
        // Case-insensitive duplicates are handled once; backslashes become slashes and empty
        // segments drop, so a path made only of separators is skipped.
        foreach (var file in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            var segments = file.Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0) continue;
            var branch = root;
            foreach (var directory in segments.SkipLast(1))
            {
                if (!branch.Children.TryGetValue(directory, out var child))
                    branch.Children[directory] = child = new(directory, branch);
                branch = child;
            }
            filePaths[file] = branch;
            var packageRole = BreakdownPackagePresentation.ResolvePath(file).Key;
            // For FOLDER: keys the directory's own name is recorded as the role in place of the
            // key.
            branch.Roles.Add(packageRole.StartsWith("FOLDER:", StringComparison.Ordinal)
                ? branch.Name
                : packageRole);
        }

        // Children are judged first, so a node is only tested when no descendant is already
        // repeated, which keeps marks at the lowest level.
        bool Visit(Branch node)
        {
            var containsRepeat = false;
            foreach (var child in node.Children.Values) containsRepeat |= Visit(child);
            if (!containsRepeat && node.Children.Count >= 2)
            {
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var child in node.Children.Values)
                    foreach (var role in child.Roles) counts[role] = counts.GetValueOrDefault(role) + 1;
                // counts holds how many children carry each role; e.g. children A{x,y} and
                // B{x,y,z} give x=2 and y=2, so both children have two shared roles and the node
                // is repeated.
                node.Repeated = node.Children.Values.Count(child => child.Roles.Count(role => counts[role] > 1) >= 2) >= 2;
            }
            foreach (var child in node.Children.Values)
            {
                // Roles move up and children are emptied, so the parent is later compared on every
                // role found below it.
                node.Roles.UnionWith(child.Roles);
                child.Roles.Clear();
            }
            return containsRepeat || node.Repeated;
        }
        Visit(root);

        bool ContainsEvidence(Branch ch) => ch.Repeated || ch.Children.Values.Any(ContainsEvidence);
        var boundaries = new List<Branch>();
        // Lone non-repeated paths are followed down; a split into two or more evidence branches
        // yields boundaries, and a branch that itself splits further is searched deeper.
        void Discover(Branch common)
        {
            var evidenceBearing = common.Children.Values.Where(ContainsEvidence).ToArray();
            if (evidenceBearing.Length == 1 && !evidenceBearing[0].Repeated)
            {
                // Do not introduce a boundary above a singular organizer such as
                // Disciplines/Mechanical/227001.
                Discover(evidenceBearing[0]);
                return;
            }
            if (evidenceBearing.Length < 2) return;
            foreach (var ch in evidenceBearing)
            {
                if (ch.Children.Values.Count(ContainsEvidence) > 1) Discover(ch);
                else boundaries.Add(ch);
            }
        }
        Dictionary<Branch, string> byDirectory;
        void Assign(Branch groupRoot, string value)
        { byDirectory[groupRoot] = value; foreach (var ch in groupRoot.Children.Values) Assign(ch, value); }
        Discover(root);
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // One boundary cannot separate anything, so fewer than two gives an empty map.
        if (boundaries.Count < 2) return result;
        byDirectory = new Dictionary<Branch, string>();
        // Every directory under a boundary maps to that boundary's path; files above or outside
        // all boundaries get no entry.
        foreach (var ch in boundaries) Assign(ch, ch.Path);
        foreach (var (path, directory) in filePaths)
            if (byDirectory.TryGetValue(directory, out var group)) result.Add(path, group);
        return result;
    }

    /// <summary>Stable synthetic key for a child slot within an existing parent package.</summary>
    public static string ChildKey(string parent, string group) =>
        "MAIN/" + Uri.EscapeDataString(parent.ToUpperInvariant()) + "/" + group;

    /// <summary>
    /// Maps a file to its trailing subfolder path when at least two such trailing paths each occur
    /// under two or more differently named siblings of one parent.
    /// </summary>
    internal static Dictionary<string, string> RepeatedSubfolders(IEnumerable<string> files)
    {
        var parts = files.Select(file => (
            File: file,
            Directories: file.Split('/').SkipLast(1).ToArray())).ToArray();
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (parts.Length < 2) return result;
        var children = new Dictionary<string, List<(string File, string Child, string Leaf)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (file, directories) in parts)
        {
            var prefix = "";
            for (var depth = 0; depth < directories.Length - 1; depth++)
            {
                if (!children.TryGetValue(prefix, out var values))
                    children[prefix] = values = [];
                // e.g. A/X/src/f.cs records ("", A, X/src) and (A, X, src); the last directory is
                // never a child.
                values.Add((file, directories[depth], string.Join("/", directories.Skip(depth + 1))));
                prefix = prefix.Length == 0 ? directories[depth] : prefix + "/" + directories[depth];
            }
        }
        // Shorter prefixes go first, so a match under a deeper parent overwrites the file's
        // earlier leaf.
        foreach (var entry in children.OrderBy(parent => parent.Key.Length))
        {
            var repeated = entry.Value.GroupBy(value => value.Leaf, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Select(value => value.Child).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() == 2)
                .ToArray();
            if (repeated.Length < 2) continue;
            foreach (var group in repeated)
                foreach (var (file, _, leaf) in group)
                    result[file] = leaf;
        }
        return result;
    }

    public static IReadOnlyDictionary<string, string> ParentsForItems(IEnumerable<BoqItem> items, CancellationToken token)
    {
        var packages = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            token.ThrowIfCancellationRequested();
            var key = BreakdownPackagePresentation.Resolve(item).Key;
            if (!packages.TryGetValue(key, out var paths))
                packages[key] = paths = new(StringComparer.OrdinalIgnoreCase);
            // Items without occurrences use their own path, and an empty occurrence path falls
            // back to it too.
            if (item.SourceOccurrences.Count == 0) paths.Add(item.SourceRelativePath);
            else foreach (var occurrence in item.SourceOccurrences)
                paths.Add(occurrence.SourceRelativePath.Length > 0 ? occurrence.SourceRelativePath : item.SourceRelativePath);
        }
        var parents = Detect(packages.Values.SelectMany(paths => paths), token);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, paths) in packages)
        {
            // A path Detect left out gives null, a separate candidate, so a parent is kept only
            // when every path maps to one non-empty group.
            var candidates = paths.Select(path => parents.GetValueOrDefault(path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
            if (candidates.Length == 1 && candidates[0] is { Length: > 0 } parent) result[key] = parent;
        }
        return result;
    }

    /// <summary>
    /// Path joins names from just below the root, since the root's empty path is skipped.
    /// </summary>
    private sealed class Branch(string name, Branch? parent)
    {
        internal readonly string Name = name;
        internal readonly string Path = parent is null || parent.Path.Length == 0
            ? name
            : parent.Path + "/" + name;
        internal readonly Dictionary<string, Branch> Children = new(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Roles = new(StringComparer.OrdinalIgnoreCase);
        internal bool Repeated;
    }
}
