/*
 * Expands a ZIP archive into a per-archive folder under the application storage root and reuses
 * that folder while its content still matches. The folder path comes from a SHA-256 of the
 * archive's full path, either alone or joined with the archive's content hash. A sibling
 * source.sha256 marker records which content the folder holds. ExpandAsync checks the path-only
 * folder, then the hash-keyed folder, and otherwise extracts into a staging folder that it then
 * moves into place. FindRetainedAsync picks a retained folder whose marker matches the source's
 * current hash.
 */
using System.Buffers;
using System.Security.Cryptography;
using RenriRio.Core.Diagnostics;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Packaging;

/// <summary>Workspace cache for massive ZIP projects (never system temp).</summary>
internal static class DurableArchiveSources
{
    /// <summary>Flat expanded directory beside already-extracted user projects.</summary>
    private static string ExpandedPath(string source, string? hash = null)
    {
        // The path is upper-cased so case variants share one key, and "\0" separates path from
        // hash; for C:\a\b.zip with hash H the key is "C:\A\B.ZIP\0H", giving ArchiveSources/<64
        // hex>/b.zip.
        source = Path.GetFullPath(source);
        var key = source.ToUpperInvariant();
        if (hash is not null) key += "\0" + hash;
        var digest = Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(key)));
        var storage = AppStorageOptions.CreateDefault();
        return Path.Combine(storage.RootFolder, "ArchiveSources", digest,
            Path.GetFileName(source));
    }

    private static async Task<bool> MatchesAsync(string root, string hash,
        CancellationToken token)
    {
        BridgePaths.RejectLinks(root);
        var marker = Path.Combine(Path.GetDirectoryName(root)!, "source.sha256");
        BridgePaths.RejectLinks(marker);
        // A match needs both the folder and the marker, and the trimmed marker text must equal the
        // hash exactly.
        var expanded = Directory.Exists(root) && File.Exists(marker);
        if (expanded)
            expanded = (await File.ReadAllTextAsync(marker, token)).Trim() == hash;
        return expanded;
    }

    // One retained copy per archive name/content. A changed copy never
    // substitutes for the file the user chose now.
    internal static async Task<string?> FindRetainedAsync(
        string source, IReadOnlyList<string> retained, CancellationToken token)
    {
        var name = Path.GetFileName(source);
        var candidates = retained.Where(path =>
            string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Candidates are filtered by file name first, so the source is hashed only when a name
        // matches.
        if (candidates.Length == 0) return null;
        BridgePaths.RejectLinks(source);
        await using var file = File.OpenRead(source);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
        var changed = false;
        foreach (var root in candidates)
        {
            var marker = Path.Combine(Path.GetDirectoryName(root)!,
                "source.sha256");
            BridgePaths.RejectLinks(marker);
            if (!File.Exists(marker)) continue;
            var existing = (await File.ReadAllTextAsync(marker, token)).Trim();
            // A root counts only if it is this source's path-only or hash-keyed folder; same-named
            // archives from other paths are skipped.
            if (!(root.Equals(ExpandedPath(source, existing),
                    StringComparison.OrdinalIgnoreCase)
                  || root.Equals(ExpandedPath(source), StringComparison.OrdinalIgnoreCase)))
                continue;
            // A stale copy is remembered but skipped, since a later candidate may still match.
            if (existing != hash)
            {
                changed = true;
                continue;
            }
            BridgePaths.RejectLinks(root);
            if (!Directory.Exists(root))
                throw new DirectoryNotFoundException(
                    "Retained archive files are unavailable. Rescan the source.");
            return root;
        }
        // This is reached only when no candidate matched the current content but at least one held
        // older content of this source.
        if (changed)
            throw new IOException("Archive changed after scanning. " +
                                  "Rescan the updated archive before exporting.");
        return null;
    }

    /// <summary>Safe (member-root confined) extraction under the profile.</summary>
    public static async Task<string> ExpandAsync(
        string source, CancellationToken token)
    {
        source = Path.GetFullPath(source);
        BridgePaths.RejectLinks(source);
        await using var stream = File.OpenRead(source);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
        // The path-only folder is checked before the hash-keyed one.
        var legacy = ExpandedPath(source);
        if (await MatchesAsync(legacy, hash, token)) return legacy;
        var root = ExpandedPath(source, hash);
        var parent = Path.GetDirectoryName(root)!;
        var marker = Path.Combine(parent, "source.sha256");
        if (await MatchesAsync(root, hash, token)) return root;
        var bucket = Path.GetDirectoryName(parent)!;
        Directory.CreateDirectory(bucket);
        // Staging sits in the same ArchiveSources folder as the digest folders, so the finished
        // extraction moves into place in one step.
        var staging = Path.Combine(bucket, ".mepx-extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            OperationExecution.Report("Extracting archive", source, 0, 0, 1, "archives");
            await ProjectArchiveSource.ExtractAsync(source,
                Path.Combine(staging, Path.GetFileName(source)), null, token, null);
            // The marker is written only after extraction finishes, so a folder that has moved
            // into place always has its marker.
            await File.WriteAllTextAsync(Path.Combine(staging, "source.sha256"), hash, token);
            token.ThrowIfCancellationRequested();
            // If another run already created the digest folder, the move fails; that is accepted
            // only when the existing folder's marker matches this hash.
            try { Directory.Move(staging, parent); }
            catch (IOException) when (Directory.Exists(root) && File.Exists(marker))
            {
                if (!await MatchesAsync(root, hash, token)) throw;
            }
        }
        finally
        { BridgePaths.RejectLinks(staging); if (Directory.Exists(staging)) RemoveStaging(staging); }
        return root;
    }

    /// <summary>
    /// Every entry is checked for links before it is entered or deleted.
    /// </summary>
    private static void RemoveStaging(string directory)
    {
        foreach (var child in Directory.EnumerateFileSystemEntries(directory))
        {
            BridgePaths.RejectLinks(child);
            if (Directory.Exists(child)) RemoveStaging(child);
            else File.Delete(child);
        }
        Directory.Delete(directory);
    }
}
