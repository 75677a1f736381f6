/*
 * Validates ZIP, RAR and 7z project archives through SharpCompress and extracts them into a folder
 * that does not exist yet. Inspect opens the archive and turns each entry into a
 * ProjectArchiveEntry only after it passes checks on encryption, splitting, links, paths,
 * duplicates and sizes. ExtractAsync calls Inspect again, reopens the archive and writes only the
 * approved entries, finding each one again by its normalized key. SafeRelativePath is the path
 * rule for both passes, so a key maps to the same relative path in each. When a receipt is given,
 * the root, each created directory and each written file with its SHA-256 are recorded as
 * extraction proceeds.
 */
namespace RenriRio.Infrastructure.Packaging;

using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System.IO;

public static class ProjectArchiveSource
{
    /// <summary>
    /// Matching ignores case, so ".ZIP" counts; SafeArchiveExtractor uses this same set to send
    /// archives here.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedExtensions =
        new HashSet<string>(new[] { ".zip", ".rar", ".7z" }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Limits are 100,000 entries, 20 GiB expanded in total and 1 GiB for a single entry.
    /// </summary>
    private const int MaximumEntries = 100_000;
    private const long MaximumExpanded = 21_474_836_480L;
    private const long MaximumEntry = 1_073_741_824L;

    /// <summary>
    /// A list is returned only when every entry passed; entries keep archive order. Unclassified
    /// library errors, including an OverflowException from the checked total, become
    /// InvalidDataException, while IOException and cancellation pass through unchanged.
    /// </summary>
    public static IReadOnlyList<ProjectArchiveEntry> Inspect(string source, CancellationToken token = default)
    {
        DemandSupported(source);
        try
        {
            using var archive = ArchiveFactory.OpenArchive(source, new ReaderOptions());
            if (archive.IsEncrypted) throw new NotSupportedException("Password-protected project archives are not supported. Extract the archive manually and drop the folder.");
            // seen stores each path without its trailing separator, ignoring case, so "docs/" and
            // "docs", or "A.txt" and "a.txt", collide as duplicates.
            List<ProjectArchiveEntry> entries = new(); HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase); long expanded = 0;
            foreach (IArchiveEntry entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                // The count is checked before adding, so the 100,001st entry throws.
                if (entries.Count >= MaximumEntries) throw new InvalidDataException("Archive exceeds the 100,000 entry safety limit. Split the package before retrying.");
                if (entry.IsEncrypted) throw new NotSupportedException("Password-protected project archives are not supported. Extract the archive manually and drop the folder.");
                if (entry.IsSplitAfter || entry.VolumeIndexFirst != entry.VolumeIndexLast) throw new NotSupportedException("Split project archives are not supported. Combine or extract the archive before retrying.");
                if (!string.IsNullOrEmpty(entry.LinkTarget) || IsLink(entry.Attrib)) throw new InvalidDataException("Archive contains linked entries.");
                string relative = SafeRelativePath(entry.Key ?? string.Empty);
                if (!seen.Add(relative.TrimEnd(Path.DirectorySeparatorChar))) throw new InvalidDataException("Archive contains duplicate paths.");
                if (entry.Size < 0 || entry.CompressedSize < 0) throw new InvalidDataException("Archive contains invalid entry sizes.");
                // checked turns an overflowing total into an exception instead of a wrapped
                // negative sum.
                expanded = checked(expanded + entry.Size);
                // Ratio example: an entry packed into 0 or 1 byte may expand to 2,000 bytes, and
                // one packed into 10,000 bytes to 20,000,000; one byte more throws. Solid entries
                // skip only the ratio test.
                if (expanded > MaximumExpanded || entry.Size > MaximumEntry || (!entry.IsSolid && entry.Size > Math.Max(1L, entry.CompressedSize) * 2_000L))
                    throw new InvalidDataException("Archive expansion exceeds safe limits. Review or split this package.");
                // A missing timestamp becomes UnixEpoch, which ExtractAsync treats as no
                // timestamp; a present one is read as local time and converted to UTC.
                entries.Add(new(relative, entry.Size, entry.CompressedSize,
                    entry.LastModifiedTime is DateTime modified
                        ? new DateTimeOffset(DateTime.SpecifyKind(modified, DateTimeKind.Local)).ToUniversalTime()
                        : DateTimeOffset.UnixEpoch, entry.IsDirectory));
            }
            return entries;
        }
        catch (OperationCanceledException) { throw; }
        catch (CryptographicException exception) { throw new NotSupportedException("Password-protected project archives are not supported. Extract the archive manually and drop the folder.", exception); }
        catch (Exception exception) when (exception is not InvalidDataException and not NotSupportedException and not IOException)
        { throw new InvalidDataException("The project archive is corrupt, unreadable, or uses an unsupported compression method.", exception); }
    }

    /// <summary>
    /// Free space must cover the expanded total plus 512 MiB, so 2 GiB of files needs 2.5 GiB free.
    /// Progress reports whole percentages of total bytes.
    /// </summary>
    public static async Task ExtractAsync(string source, string target, IProgress<int>? progress = null, CancellationToken token = default, string? receipt = null)
    {
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("The extraction folder must be unused.");
        // Inspecting here enforces every limit and path rule before anything is written.
        IReadOnlyList<ProjectArchiveEntry> approved = Inspect(source, token);
        ProjectArchiveEntry[] files = approved.Where(entry => !entry.IsDirectory).ToArray();
        long total = files.Sum(entry => entry.Length);
        DriveInfo drive = new(Path.GetPathRoot(Path.GetFullPath(target))!);
        if (drive.AvailableFreeSpace < total + 512L * 1024 * 1024) throw new IOException("Insufficient free space for safe extraction.");
        // The root is recorded before the folder is created, so the receipt names it even if a
        // later step throws.
        if (receipt != null) PackageStagingCleanup.Record(receipt, new("root", target, "", 0));
        Directory.CreateDirectory(target);
        try
        {
            using var archive = ArchiveFactory.OpenArchive(source, new ReaderOptions());
            // First throws when no key matches, and the catch below reports that as
            // InvalidDataException.
            IArchiveEntry[] entries = archive.Entries.ToArray();
            long written = 0;
            foreach (ProjectArchiveEntry approvedEntry in approved)
            {
                token.ThrowIfCancellationRequested();
                Core.Diagnostics.OperationExecution.Checkpoint(token);
                IArchiveEntry entry = entries.First(candidate => SafeRelativePath(candidate.Key ?? string.Empty).Equals(approvedEntry.RelativePath, StringComparison.OrdinalIgnoreCase));
                string path = LocalBridge.BridgePaths.RequireChild(target, Path.Combine(target, approvedEntry.RelativePath));
                if (approvedEntry.IsDirectory) { CreateFolders(target, path, receipt); continue; }
                CreateFolders(target, Path.GetDirectoryName(path)!, receipt);
                await using Stream content = await entry.OpenEntryStreamAsync(token);
                // CreateNew refuses to overwrite an existing file; its IOException passes through
                // unwrapped.
                await using FileStream output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, true);
                byte[] buffer = new byte[65_536]; long entryBytes = 0, read;
                while ((read = await content.ReadAsync(buffer, token)) > 0)
                {
                    entryBytes += read; written += read;
                    // Sizes are enforced while streaming, not only from the headers, so an entry
                    // yielding more than it declared stops before the excess buffer is written.
                    if (entryBytes > approvedEntry.Length || written > MaximumExpanded) throw new InvalidDataException("Unexpected archive expansion.");
                    await output.WriteAsync(buffer.AsMemory(0, (int)read), token);
                    // Max guards against dividing by zero; 750 MB written of 1,500 MB reports 50.
                    progress?.Report((int)(written * 100 / Math.Max(1, total)));
                }
                if (entryBytes != approvedEntry.Length) throw new InvalidDataException("Archive entry was incomplete.");
                // The handle must close before File.OpenRead below, because it was opened with
                // FileShare.None.
                await output.FlushAsync(token); output.Close();
                if (approvedEntry.LastWriteTimeUtc > DateTimeOffset.UnixEpoch) File.SetLastWriteTimeUtc(path, approvedEntry.LastWriteTimeUtc.UtcDateTime);
                // The file is hashed as it lies on disk, with its path relative to target.
                if (receipt != null) { using var stream = File.OpenRead(path); PackageStagingCleanup.Record(receipt, new("file", Path.GetRelativePath(target, path), Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)), stream.Length)); }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is not InvalidDataException and not NotSupportedException and not IOException)
        { throw new InvalidDataException("The project archive could not be extracted. It may be corrupt, encrypted, or use an unsupported compression method.", exception); }
    }

    /// <summary>
    /// Both slash kinds become the platform separator. Empty, rooted or colon-bearing paths, "." or
    /// ".." segments and segments ending in a space or dot are rejected; empty segments pass, so
    /// "docs/" is allowed but "docs/../x" and "report./f" throw.
    /// </summary>
    public static string SafeRelativePath(string value)
    {
        string path = value.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        if (path.Length == 0 || Path.IsPathRooted(path) || path.Contains(':')
            || path.Split(Path.DirectorySeparatorChar).Any(part => part is ".." or "." || (part.Length > 0 && part.TrimEnd(' ', '.') != part)))
            throw new InvalidDataException("Archive contains an unsafe path.");
        return path;
    }

    private static void DemandSupported(string source)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("The project archive is no longer available.", source);
        if (!SupportedExtensions.Contains(Path.GetExtension(source))) throw new NotSupportedException("Supported project archives are ZIP, RAR, and 7z.");
    }
    /// <summary>
    /// Null attributes mean no link; otherwise the upper 16 bits are tested for type 0xA000 and the
    /// lower bits for 0x400.
    /// </summary>
    private static bool IsLink(int? attributes) => attributes is { } value && ((value >> 16 & 0xF000) == 0xA000 || (value & 0x400) != 0);

    /// <summary>
    /// Walks up to the first existing ancestor, passing each missing level through RequireChild,
    /// then creates them outermost first. With T existing and folder T\a\b, T\a is recorded and
    /// created before T\a\b.
    /// </summary>
    private static void CreateFolders(string root, string folder, string? receipt)
    {
        Stack<string> missing = new();
        for (string? current = folder; !Directory.Exists(current); current = Path.GetDirectoryName(current))
        { LocalBridge.BridgePaths.RequireChild(root, current!); missing.Push(current!); }
        while (missing.TryPop(out string? created))
        {
            if (receipt != null) PackageStagingCleanup.Record(receipt, new("directory", Path.GetRelativePath(root, created), "", 0));
            Directory.CreateDirectory(created);
        }
    }
}

public sealed record ProjectArchiveEntry(string RelativePath, long Length, long PackedLength, DateTimeOffset LastWriteTimeUtc, bool IsDirectory);
