/*
 * Captures a metadata-only inventory of a source package, which is either an archive file or a
 * directory tree, and derives a SHA-256 Id from it. Capture passes the path through the bridge
 * drop check, collects the entries, sorts them and hashes a version/source header together with
 * each entry's Fingerprint. VerifyUnchanged compares a later state against that snapshot. For
 * archives it checks only the file's length and write time. For directories it recaptures the tree
 * and compares Ids.
 */
using System.Collections.Immutable;

namespace RenriRio.Infrastructure.Packaging;

public sealed record PackageManifestEntry(
    string RelativePath,
    long Length,
    DateTimeOffset LastWriteTimeUtc,
    string Extension,
    long PackedLength = 0)
{
    /// <summary>
    /// Extensions are matched exactly, so this relies on the lowercasing done in Capture. Empty
    /// files, files over 262,144,000 bytes (250 MiB) and "~$" lock files are excluded.
    /// </summary>
    public bool WorkbookCandidate =>
        Extension is ".xlsx" or ".xlsm" or ".xls" or ".xlsb"
        && Length > 0
        && Length <= 262_144_000
        && !Path.GetFileName(RelativePath).StartsWith("~$", StringComparison.Ordinal);

    /// <summary>
    /// Built only from metadata, so an edit that keeps the path, length and write time yields the
    /// same fingerprint. Directory entries always hash PackedLength as 0.
    /// </summary>
    public string Fingerprint =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{RelativePath}|{Length}|{LastWriteTimeUtc.UtcTicks}|{PackedLength}")));
}

public sealed record PackageManifest(
    string Id,
    string Source,
    bool Archive,
    long SourceLength,
    DateTimeOffset SourceModified,
    System.Collections.Immutable.ImmutableArray<PackageManifestEntry> Entries)
{
    /// <summary>
    /// Part of the hash material, so changing it gives every manifest a new Id.
    /// </summary>
    public const string Version = "8.19.6-project-source-2";
    public static PackageManifest Capture(string source, CancellationToken token = default)
    {
        using var _ = RenriRio.Core.Diagnostics.PipelineTiming.Measure("Stage A metadata manifest");
        source = RenriRio.LocalBridge.BridgePaths.ValidateDrop(source);
        var entries = System.Collections.Immutable.ImmutableArray.CreateBuilder<PackageManifestEntry>();
        // A path that is not an existing file is walked as a directory. A missing path therefore
        // fails inside the enumeration.
        var archive = File.Exists(source);
        long sourceLength = 0;
        DateTimeOffset sourceModified = default;
        if (archive)
        {
            var sourceFile = new FileInfo(source);
            sourceLength = sourceFile.Length;
            sourceModified = sourceFile.LastWriteTimeUtc;
            foreach (var entry in ProjectArchiveSource.Inspect(source, token).Where(entry => !entry.IsDirectory))
                entries.Add(new PackageManifestEntry(entry.RelativePath, entry.Length, entry.LastWriteTimeUtc,
                    Path.GetExtension(entry.RelativePath).ToLowerInvariant(), entry.PackedLength));
        }
        else
            // Iterative enumeration keeps large source packages bounded in stack depth.
            // Never follow reparse points: shortcuts/links can escape the drop and create cycles.
            AppendDirectory(entries, new DirectoryInfo(source), source, token);
        // Sorting makes the Id independent of enumeration order.
        var ordered = entries.ToImmutable().OrderBy(e => e.RelativePath, StringComparer.OrdinalIgnoreCase).ToImmutableArray();
        // The source is uppercased so case-only path differences keep the same Id. Directories
        // hash a length of 0 and the default time, so only their entries vary the Id.
        var material = $"{Version}|{source.ToUpperInvariant()}|{sourceLength}|{sourceModified.UtcTicks}\n" +
            string.Join('\n', ordered.Select(e => e.Fingerprint));
        return new PackageManifest(
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material))),
            source, archive, sourceLength, sourceModified, ordered);
    }
    public void VerifyUnchanged(CancellationToken token = default)
    {
        if (Archive)
        {
            var current = new FileInfo(Source);
            // Compared against UtcDateTime because LastWriteTimeUtc is a UTC DateTime.
            if (!current.Exists || current.Length != SourceLength || current.LastWriteTimeUtc != SourceModified.UtcDateTime)
                throw new IOException("Source archive changed. Rescan the package.");
            return;
        }
        // Any added, removed, resized or retouched file changes the Id. Files under pruned
        // generated folders do not.
        if (Capture(Source, token).Id != Id) throw new IOException("Source inventory changed. Rescan to refresh affected document decisions.");
    }
    private static void AppendDirectory(System.Collections.Immutable.ImmutableArray<PackageManifestEntry>.Builder entries, DirectoryInfo root, string sourceRoot, CancellationToken token)
    {
        // Traversal order does not matter here because Capture sorts afterwards.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(root);
        while (pending.TryPop(out var current))
        {
            token.ThrowIfCancellationRequested();
            foreach (var node in current.EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                // Linked entries abort the whole capture instead of being skipped.
                if (node.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Linked source entry requires review: " + node.FullName);
                if (node is DirectoryInfo directory)
                {
                    // Pruning matches by name at any depth, so a nested "bin" folder and its whole
                    // subtree are omitted.
                    if (!Generated(directory.Name)) pending.Push(directory);
                    continue;
                }
                var file = (FileInfo)node;
                entries.Add(new PackageManifestEntry(Path.GetRelativePath(sourceRoot, file.FullName), file.Length, file.LastWriteTimeUtc, file.Extension.ToLowerInvariant()));
                // The check runs after the add, so the capture throws on the 100,001st file.
                if (entries.Count > 100_000) throw new IOException("Package exceeds 100,000 files.");
            }
        }
    }
    private static bool Generated(string name) =>
        name.StartsWith(".mepx-", StringComparison.OrdinalIgnoreCase) is true ||
        name is ".git" or ".svn" or "node_modules" or "$RECYCLE.BIN" or "bin" or "obj" or "System Volume Information" ||
        name.Contains(" - Full MEP Package", StringComparison.OrdinalIgnoreCase);
}
