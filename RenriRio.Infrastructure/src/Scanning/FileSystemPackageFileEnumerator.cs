/*
 * Walks a folder tree breadth-first from a root and yields spreadsheet files that pass extension,
 * name and size checks as package candidates. Other files accepted by the pricing-document policy
 * are kept as context. Supported archives found on the way are inspected and counted against a
 * shared entry and byte budget. They are then expanded to a retained folder and queued as one more
 * folder, one nesting level deeper. Each call to EnumerateAsync clears the warnings, context list,
 * retained roots and counters, so those properties describe only the latest enumeration.
 * Unreadable folders and archives become warnings rather than failures.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Packaging;

namespace RenriRio.Infrastructure.Scanning;

/// <summary>
/// Local-only package enumerator. It never descends into reparse points, skips ordinary temporary Office lock files,
/// and uses a caller-provided budget so selecting a large project folder remains user initiated but bounded.
/// </summary>
[SuppressMessage("Encapsulation", "CA1003:Use generic event handler instances",
    Justification = "The ratified public contract exposes a plain event.")]
public sealed class FileSystemPackageFileEnumerator : IPackageFileEnumerator
{
    /// <summary>
    /// Case-insensitive, so ".XLSX" matches too.
    /// </summary>
    static readonly HashSet<string> ExcelExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xlsm", ".xls", ".xlsb"
    };
    /// <summary>
    /// Matched against a single folder name, in any case and at any depth.
    /// </summary>
    static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", "node_modules", "bin", "obj", "AppPackages", "$RECYCLE.BIN", "System Volume Information"
    };
    /// <summary>
    /// Holds at most 256 entries; later matches only raise ContextFilesOmitted.
    /// </summary>
    readonly List<PackageFileCandidate> contextFiles = [];
    readonly List<string> warnings = [];
    readonly List<string> retainedArchiveRoots = [];

    /// <summary>Extraction roots created for explicitly selected archives; the controller keeps them open for read only.</summary>
    public IReadOnlyList<string> RetainedArchiveRoots => retainedArchiveRoots;

    /// <param name="progress">Lightweight progress, normally forwarded only to the UI thread by the caller.</param>
    /// <param name="cancellationToken">Allows Cancel to abandon enumeration promptly.</param>
    public async IAsyncEnumerable<PackageFileCandidate> EnumerateAsync(string rootFolder,
        PackageScanOptions options,
        IProgress<ScanProgress>? progress,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The fields are per-instance, so two enumerations running on one instance would overwrite
        // each other's results.
        contextFiles.Clear();
        warnings.Clear();
        ContextFilesOmitted = 0;
        retainedArchiveRoots.Clear();
        LastFoldersScanned = 0;
        LastExcelFilesFound = 0;
        var root = Path.GetFullPath(rootFolder);
        // Logical is the path shown to users, with an archive's name standing in for its
        // extraction folder. Depth counts archive nesting only; ordinary subfolders inherit their
        // parent's depth.
        var pending = new Queue<(string Directory, string Logical, int Depth)>();
        // A directory already dequeued is skipped and not counted again.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        pending.Enqueue((root, string.Empty, 0));
        // These totals add up across every archive in one enumeration.
        long expandedBytes = 0;
        int expandedEntries = 0;

    // Extracted archive roots count toward MaximumFolders like ordinary folders.
    while (pending.Count > 0 && LastFoldersScanned < options.MaximumFolders && LastExcelFilesFound < options.MaximumExcelFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (directory, logical, depth) = pending.Dequeue();
            if (!visited.Add(directory)) continue;
            LastFoldersScanned++;
            progress?.Report(new ScanProgress("Folder scan", logical, LastFoldersScanned, LastExcelFilesFound, 0, 0, 0, $"Scanning folder {LastFoldersScanned:N0}"));

            foreach (var file in SafeFiles(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked per file, so reaching the limit mid-folder ends the whole enumeration
                // here with its own warning.
                if (LastExcelFilesFound >= options.MaximumExcelFiles)
                {
                    warnings.Add("Workbook discovery limit reached; remaining content was not scanned.");
                    yield break;
                }
                // Archives are handled before the workbook and context checks, so an archive is
                // never yielded or listed as context.
                if (ProjectArchiveSource.SupportedExtensions.Contains(file.Extension) && !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    var archiveLogical = Path.Combine(logical, file.Name);
                    try
                    {
                        // An archive found at depth 16 is refused, which allows at most 16 levels
                        // of expanded archives.
                        if (depth >= 16) throw new InvalidDataException("Maximum archive nesting of 16 reached.");
                        var entries = ProjectArchiveSource.Inspect(file.FullName, cancellationToken);
                        // Inspect lists entries before anything is extracted. For example, with
                        // 60,000 entries already counted, another 60,000-entry archive makes
                        // 120,000 and is refused, but its entries stay in the total.
                        expandedEntries = checked(expandedEntries + entries.Count);
                        expandedBytes = checked(expandedBytes + entries.Sum(e => e.Length));
                        // 21,474,836,480 bytes is 20 × 1024³, the 20 GiB in the message.
                        if (expandedEntries > 100_000 || expandedBytes > 21_474_836_480)
                            throw new InvalidDataException("Recursive archive budget exceeded: 100,000 entries / 20 GiB expanded.");
                        var extracted = await DurableArchiveSources.ExpandAsync(file.FullName, cancellationToken);
                        // Kept so the caller can hold the extracted copy open. Files found inside
                        // it get logical paths under the archive's name.
                        retainedArchiveRoots.Add(extracted);
                        pending.Enqueue((extracted, archiveLogical, depth + 1));
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
                    {
                        // The archive is skipped and scanning carries on with the next file.
                        warnings.Add(archiveLogical + ": " + ex.Message);
                        progress?.Report(new ScanProgress("Archive unread", archiveLogical, LastFoldersScanned, LastExcelFilesFound, 0, 0, 0, ex.Message));
                    }
                    continue;
                }
                // The policy sees the logical path, so archive names in it are visible. A file can
                // be both a context file and a yielded workbook.
                if (!file.Attributes.HasFlag(FileAttributes.ReparsePoint) && Core.PricingIntelligence.PricingDocumentPolicy.IsCandidate(Path.Combine(logical, file.Name)))
                {
                    if (contextFiles.Count < 256)
                        contextFiles.Add(new PackageFileCandidate(file.FullName, Path.Combine(logical, file.Name), file.Name, file.Extension.ToLowerInvariant(), file.Length, file.LastWriteTimeUtc));
                    else ContextFilesOmitted++;
                }
                // Applies whether or not the file was just taken as context.
                if (!IsSafeCandidate(file, options)) continue;
                LastExcelFilesFound++;
                yield return new PackageFileCandidate(file.FullName, Path.Combine(logical, file.Name), file.Name, file.Extension.ToLowerInvariant(), file.Length, file.LastWriteTimeUtc);
                // Every 25 yields, control returns to the scheduler so a long scan does not
                // monopolise the thread.
                if (LastExcelFilesFound % 25 == 0) await Task.Yield();
            }
            foreach (var child in SafeDirectories(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Adds queued but unscanned folders so the queue cannot outgrow the budget. The
                // break drops only this folder's remaining children.
                if (pending.Count + LastFoldersScanned >= options.MaximumFolders) { warnings.Add("Folder discovery limit reached; remaining content was not scanned."); break; }
                // Skipped and reparse-point folders cost nothing from the budget.
                if (SkippedFolders.Contains(child.Name) || child.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                pending.Enqueue((child.FullName, Path.Combine(logical, child.Name), depth));
            }
        }
        // Reached only when a budget stopped the loop with folders still queued.
        if (pending.Count > 0) warnings.Add("Source discovery limits reached; remaining folders/archives were not scanned.");
    }

    public IReadOnlyList<string> Warnings => warnings;

    // Non-quantitative supporting files are useful context and never spawn extracting/scanning work.
    public IReadOnlyList<PackageFileCandidate> ContextFiles => contextFiles;

    /// <summary>
    /// Number of context matches beyond the 256 kept.
    /// </summary>
    public int ContextFilesOmitted { get; private set; }

    /// <summary>Directories the last enumeration examined (budget- and cancellation-aware).</summary>
    public int LastFoldersScanned { get; private set; }

    /// <summary>Workbook candidates yielded by the last enumeration.</summary>
    public int LastExcelFilesFound { get; private set; }

    IEnumerable<FileInfo> SafeFiles(string folder)
    {
        // ToArray forces the listing inside the try, so access errors become a warning here
        // instead of surfacing later.
        try { return new DirectoryInfo(folder).EnumerateFiles().ToArray(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        { warnings.Add($"{folder}: unread files: {ex.Message}"); return Array.Empty<FileInfo>(); }
    }
    IEnumerable<DirectoryInfo> SafeDirectories(string folder)
    {
        try { return new DirectoryInfo(folder).EnumerateDirectories().ToArray(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        { warnings.Add($"{folder}: unread folders: {ex.Message}"); return Array.Empty<DirectoryInfo>(); }
    }
    /// <summary>
    /// Rejects Office lock files ("~$"), dot-prefixed names, empty or oversized files, and names
    /// containing either listed phrase.
    /// </summary>
    static bool IsSafeCandidate(FileInfo file, PackageScanOptions options)
    {
        if (!ExcelExtensions.Contains(file.Extension) || file.Name.StartsWith("~$", StringComparison.Ordinal)
            || file.Name.StartsWith(".", StringComparison.Ordinal) || file.Length <= 0 || file.Length > options.MaximumFileBytes) return false;
        return !file.Name.Contains("MEP RalviNo", StringComparison.OrdinalIgnoreCase)
               && !file.Name.Contains("MEP Control Center", StringComparison.OrdinalIgnoreCase);
    }
}
