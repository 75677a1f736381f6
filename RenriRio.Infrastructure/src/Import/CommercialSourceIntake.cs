/*
 * Turns a selection of files, folders and archives into individual document files on disk.
 * ExpandAsync and DiscoverAsync each walk a breadth-first queue of paths, skip repeats and reparse
 * points, descend into folders, and extract ZIP and RAR entries into folders named by the
 * archive's SHA-256. Extracted files are queued again, so nested archives are unpacked in turn.
 * Every entry passes path checks and a running expansion budget, then DemandSafeTarget, and is
 * written through PreserveEntryAsync. ExpandAsync returns only paths with a listed extension,
 * while DiscoverAsync records every file with hashes, timings and per-item errors, and ReadOrigin
 * reads back the metadata it stages.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Diagnostics;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;

namespace RenriRio.Infrastructure.Import;

public static class CommercialSourceIntake
{
    /// <summary>
    /// Compared against Path.GetExtension lowered with ToLowerInvariant, so ".PDF" matches; only
    /// ExpandAsync filters by this list.
    /// </summary>
    public static readonly string[] Extensions = [".pdf", ".xlsx", ".xlsm", ".xls", ".csv", ".tsv", ".docx", ".txt", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".webp"];
    /// <summary>
    /// Applies to source files, to each entry's declared size and to the bytes actually streamed in
    /// PreserveEntryAsync.
    /// </summary>
    private const long MaximumFile = 256L * 1024 * 1024;
    /// <summary>
    /// Caps the sum of declared entry sizes across all archives in one call; RAR expansion receives
    /// whatever remains of it as its budget.
    /// </summary>
    private const long MaximumExpanded = 1024L * 1024 * 1024;

    public static async Task<IReadOnlyList<string>> ExpandAsync(IReadOnlyList<string> paths, CancellationToken token = default)
    {
        var output = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Queue<(string Path, int Depth)>(paths.Select(p => (Path.GetFullPath(p), 0))); var inspected = 0;
        long expanded = 0;
        while (pending.TryDequeue(out var item))
        {
            token.ThrowIfCancellationRequested();
            // The count rises before the duplicate check, so repeated paths also use up the 10,000
            // allowance; any item at depth 9, file or folder, throws.
            if (++inspected > 10_000 || item.Depth > 8) throw new InvalidDataException("The selected source exceeds the safe file count or nesting limit.");
            // Reparse points such as symbolic links and junctions are skipped without being
            // followed or reported.
            if (!seen.Add(item.Path) || (File.GetAttributes(item.Path) & FileAttributes.ReparsePoint) != 0) continue;
            if (Directory.Exists(item.Path))
            {
                foreach (var child in Directory.EnumerateFileSystemEntries(item.Path))
                {
                    // The check runs before each enqueue, so one listing can take the queue to
                    // 10,001 items before the next child throws.
                    if (pending.Count > 10_000) throw new InvalidDataException("The selected folder contains too many files.");
                    pending.Enqueue((child, item.Depth + 1));
                }
                continue;
            }
            var extension = Path.GetExtension(item.Path).ToLowerInvariant();
            // Length is checked for every file, so an oversized file with an unsupported extension
            // still aborts the whole call.
            var length = new FileInfo(item.Path).Length;
            if (length > MaximumFile) throw new InvalidDataException($"{Path.GetFileName(item.Path)} exceeds the 256 MB source limit.");
            if (extension == ".rar")
            {
                // Every extracted path is queued one level deeper regardless of extension, so the
                // final branch decides whether it is kept, unpacked again or dropped.
                var extracted = await ExpandRarAsync(item.Path, MaximumExpanded - expanded, token);
                expanded += extracted.Size;
                foreach (var child in extracted.Paths) pending.Enqueue((child, item.Depth + 1));
            }
            else if (extension == ".zip")
            {
                await using var source = File.OpenRead(item.Path);
                // Naming the folder by content hash sends identical archives to the same folder,
                // where PreserveEntryAsync compares against copies already there; the stream is
                // rewound because hashing read it to the end.
                var archiveHash = Convert.ToHexString(await SHA256.HashDataAsync(source, token));
                source.Position = 0;
                var destination = Path.Combine(AppStorageOptions.CreateDefault().RootFolder, "CostSources", archiveHash);
                Directory.CreateDirectory(destination);
                using var archive = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
                if (archive.Entries.Count > 5_000) throw new InvalidDataException("Archive contains too many entries.");
                foreach (var entry in archive.Entries.Where(e => !e.FullName.EndsWith('/')))
                {
                    token.ThrowIfCancellationRequested();
                    // The upper 16 bits hold Unix mode bits; mode 0o120777 is 0xA1FF, which masks
                    // to 0xA000, the symbolic-link file type.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Archive symbolic links are not supported.");
                    // Limits in order: per-file size, running total, then a 500:1 ratio. An entry
                    // declaring 600,000 bytes from 1,000 compressed bytes exceeds 500,000 and
                    // throws; Math.Max lets a zero compressed length declare at most 500 bytes.
                    if (entry.Length > MaximumFile || (expanded += entry.Length) > MaximumExpanded || entry.Length > Math.Max(1, entry.CompressedLength) * 500L) throw new InvalidDataException("Archive exceeds safe expansion limits.");
                    // Both separators are split because entries may use either; colons and "." or
                    // ".." segments are refused before combining.
                    if (entry.FullName.Contains(':') || entry.FullName.Split('/', '\\').Any(part => part == ".." || part == ".")) throw new InvalidDataException("Archive contains an unsafe path.");
                    // The resolved path must still lie under the cache folder, and no existing
                    // reparse point may sit on the way.
                    var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    DemandSafeTarget(destination, target);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await using var input = entry.Open();
                    await PreserveEntryAsync(input, target, entry.Length, token);
                    pending.Enqueue((target, item.Depth + 1));
                }
                // Written only after every entry succeeded, recording which selected archive
                // filled this folder.
                await File.WriteAllTextAsync(Path.Combine(destination, "archive-origin.txt"), item.Path, token);
            }
            else if (Extensions.Contains(extension)) output.Add(item.Path);
        }
        // An empty result is an error rather than an empty list.
        if (output.Count == 0) throw new InvalidDataException("No supported documents were found in the selected source.");
        return output;
    }

    /// <summary>
    /// Hashes the file to name its folder under the app storage root, extracts each file entry
    /// within the given budget, and returns the written paths with the sum of their declared sizes.
    /// DiscoverAsync also uses this root rather than its staging folder.
    /// </summary>
    private static async Task<(IReadOnlyList<string> Paths, long Size)> ExpandRarAsync(string file, long budget, CancellationToken token)
    {
        await using var original = File.OpenRead(file);
        var archiveHash = Convert.ToHexString(await SHA256.HashDataAsync(original, token));
        var destination = Path.Combine(AppStorageOptions.CreateDefault().RootFolder, "CostSources", archiveHash);
        Directory.CreateDirectory(destination);
        using var archive = RarArchive.OpenArchive(file)!;
        var output = new List<string>(); long expanded = 0; var count = 0;
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Directory entries count toward the 5,000 limit because the increment comes before
            // the IsDirectory skip.
            if (++count > 5_000) throw new InvalidDataException("RAR contains too many entries.");
            if (entry.IsDirectory) continue;
            // Encrypted entries and entries spanning volumes are refused outright instead of being
            // extracted.
            if (entry.IsEncrypted || entry.IsSplitAfter || entry.VolumeIndexFirst != entry.VolumeIndexLast) throw new NotSupportedException("Encrypted or split RAR sources require an extracted folder. No source files were changed.");
            if (!string.IsNullOrEmpty(entry.LinkTarget)) throw new InvalidDataException("RAR symbolic links are not allowed.");
            // An entry without a key is treated as an unsafe path too.
            var key = entry.Key ?? ""; if (key.Length == 0 || key.Contains(':') || key.Split('/', '\\').Any(part => part == ".." || part == ".")) throw new InvalidDataException("RAR contains an unsafe path.");
            // The ratio test is applied only to non-solid entries. If earlier ZIPs used 900 MiB,
            // the budget is 124 MiB, so a 200 MiB entry passes the 256 MiB check but throws here.
            if (entry.Size < 0 || entry.Size > MaximumFile || (expanded += entry.Size) > budget || (!entry.IsSolid && entry.Size > Math.Max(1, entry.CompressedSize) * 500L)) throw new InvalidDataException("RAR exceeds safe expansion limits.");
            var target = Path.GetFullPath(Path.Combine(destination, key));
            DemandSafeTarget(destination, target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var content = entry.OpenEntryStream();
            await PreserveEntryAsync(content, target, entry.Size, token);
            output.Add(target);
        }
        await File.WriteAllTextAsync(Path.Combine(destination, "archive-origin.txt"), file, token);
        return (output, expanded);
    }

    /// <summary>
    /// Prefix tests are case-insensitive; appending the separator stops a sibling such as
    /// "...\AbcX\f" from matching root "...\Abc". The loop then walks from the target's parent
    /// upward while still under the root, rejecting any existing directory that is a reparse point,
    /// and finally rejects an existing target that is one.
    /// </summary>
    private static void DemandSafeTarget(string root, string target)
    {
        var full = Path.GetFullPath(root); if (!target.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive path escapes its source folder.");
        for (var p = Path.GetDirectoryName(target); p is not null && p.StartsWith(full, StringComparison.OrdinalIgnoreCase); p = Path.GetDirectoryName(p))
            if (Directory.Exists(p) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Archive extraction cannot traverse symbolic links.");
        if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Archive cache contains a symbolic link.");
    }

    /// <summary>
    /// CreateNew on a uniquely named .tmp sibling never opens an existing file. With an expected
    /// size of 1,000, a stream yielding 1,200 throws on the first read before anything is written,
    /// and one yielding 800 throws after the loop.
    /// </summary>
    private static async Task PreserveEntryAsync(Stream input, string target, long expected, CancellationToken token)
    {
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
            {
                var buffer = new byte[64 * 1024]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer, token)) > 0)
                {
                    if ((total += read) > expected || total > MaximumFile) throw new InvalidDataException("Archive entry expanded beyond its declared size.");
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                }
                if (total != expected) throw new InvalidDataException("Archive entry was incomplete.");
            }
            // An existing target with the same SHA-256 is left in place and the temporary copy is
            // deleted by the finally block; a differing one throws without being touched.
            if (File.Exists(target))
            {
                await using var existing = File.OpenRead(target);
                var old = await SHA256.HashDataAsync(existing, token);
                await using var copy = File.OpenRead(temporary);
                if (!Enumerable.SequenceEqual(old, await SHA256.HashDataAsync(copy, token))) throw new InvalidDataException("An extracted source copy has changed. Select the original source for review; the cached file was not overwritten.");
            }
            else File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Unlike ExpandAsync, most failures become records carrying the exception message and do not
    /// stop the walk; cancellation and the 10,000-entry limit still propagate. Depth rises only
    /// with archive levels, not folders.
    /// </summary>
    public static async Task<CommercialDiscoveryResult> DiscoverAsync(IReadOnlyList<string> sources, string stagingRoot, IProgress<CommercialDiscoveredFile>? progress = null, CancellationToken token = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var output = new List<CommercialDiscoveredFile>();
        double extraction = 0;
        // Origin is the archive an item came from, empty for selected paths, and Container is the
        // path shown for it within the selection.
        var pending = new Queue<(string Source, string Origin, string Container, int Depth)>();
        foreach (var source in sources)
            pending.Enqueue((Path.GetFullPath(source), "", Path.GetFileName(source), 0));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        var inspected = 0;
        var explicitlySelected = sources.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each record is flagged ExplicitlySelected when its SourceFile is one of the selected
        // full paths, then reported to progress as it is added.
        void Emit(CommercialDiscoveredFile file)
        {
            file = file with { ExplicitlySelected = explicitlySelected.Contains(file.SourceFile) };
            output.Add(file);
            progress?.Report(file);
        }
        while (pending.TryDequeue(out var item))
        {
            token.ThrowIfCancellationRequested();
            if (++inspected > 10_000)
                throw new InvalidDataException("Source discovery exceeds 10,000 entries; remaining entries require a separate batch.");
            if (!seen.Add(item.Source)) continue;
            try
            {
                // Unlike ExpandAsync, reparse points are reported as error records rather than
                // skipped silently.
                if ((File.GetAttributes(item.Source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Symbolic links are not traversed.");
                if (Directory.Exists(item.Source))
                {
                    foreach (var child in Directory.EnumerateFileSystemEntries(item.Source))
                        pending.Enqueue((child, item.Origin, Path.Combine(item.Container, Path.GetFileName(child)), item.Depth));
                    continue;
                }
                var extension = Path.GetExtension(item.Source).ToLowerInvariant();
                if (extension == ".zip")
                {
                    // Checked only for ZIPs, so a ZIP at depth 8 is reported as an error record.
                    if (item.Depth >= 8) throw new InvalidDataException("Nested archive limit reached; extract this archive separately.");
                    var archive = Stopwatch.StartNew();
                    await using var original = File.OpenRead(item.Source);
                    var archiveHash = Convert.ToHexString(await SHA256.HashDataAsync(original, token));
                    original.Position = 0;
                    // The first 16 hex characters of the hash name the archive's folder under the
                    // staging root.
                    var archiveFolder = Path.Combine(stagingRoot, archiveHash[..16]);
                    Directory.CreateDirectory(archiveFolder);
                    using var zip = new System.IO.Compression.ZipArchive(original, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true);
                    if (zip.Entries.Count > 5_000) throw new InvalidDataException("Archive exceeds 5,000 entries.");
                    foreach (var entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        // Backslashes are normalized first so archives written with either
                        // separator split and filter the same way.
                        var entryPath = entry.FullName.Replace('\\', '/');
                        if (entryPath.EndsWith('/')) continue;
                        var entryName = entryPath.Split('/').Last();
                        var entryExtension = Path.GetExtension(entryName).ToLowerInvariant();
                        var entryWatch = Stopwatch.StartNew();
                        try
                        {
                            if (entryPath.StartsWith('/') || entryPath.Contains(':') || entryPath.Split('/').Any(p => p == ".." || p == ".") || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                                throw new InvalidDataException("Unsafe archive entry path or symbolic link.");
                            if (entry.Length > MaximumFile || (expanded += entry.Length) > MaximumExpanded || entry.Length > Math.Max(1, entry.CompressedLength) * 500L) throw new InvalidDataException("Archive entry exceeds safe expansion limits.");
                            // A folder per entry, named from a hash of its full name, keeps
                            // same-named entries from different archive folders apart while the
                            // file name itself is kept.
                            var entryHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entry.FullName)))[..16];
                            var entryFolder = Path.Combine(archiveFolder, entryHash);
                            Directory.CreateDirectory(entryFolder);
                            var safeName = entryName.Normalize(NormalizationForm.FormC);
                            // Overlong names, invalid characters, trailing spaces or dots, the
                            // metadata file's own name and reserved device names fall back to
                            // "source" plus the extension; "CON.pdf" becomes "source.pdf".
                            if (safeName.Length > 90 || safeName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || safeName.TrimEnd(' ', '.') != safeName || safeName.Equals("source-origin.json", StringComparison.OrdinalIgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(safeName, @"(?i)^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\.|$)"))
                                safeName = "source" + entryExtension;
                            var target = Path.Combine(entryFolder, safeName);
                            CommercialSourceIntake.DemandSafeTarget(stagingRoot, target);
                            await using (var input = entry.Open()) await CommercialSourceIntake.PreserveEntryAsync(input, target, entry.Length, token);
                            var discovered = new CommercialDiscoveredFile(item.Source, entry.FullName, entryName, target, entryExtension, "", "", 0, 0);
                            // Serialized before hashing, so the metadata carries the blank and
                            // zero values given here rather than the final hash.
                            await File.WriteAllTextAsync(Path.Combine(entryFolder, "source-origin.json"), JsonSerializer.Serialize(discovered), token);
                            // Nested archives are queued with this ZIP as origin; every other
                            // extension, listed or not, is hashed and emitted.
                            if (entryExtension is ".zip" or ".rar")
                                pending.Enqueue((target, item.Source, entry.FullName, item.Depth + 1));
                            else
                            {
                                var hashWatch = Stopwatch.StartNew();
                                await using var hashInput = File.OpenRead(target);
                                var hash = Convert.ToHexString(await SHA256.HashDataAsync(hashInput, token));
                                // Extraction time excludes hashing: 2.5 s for the entry with 0.5 s
                                // hashing records 2.0 s.
                                Emit(discovered with { Hash = hash, ExtractionSeconds = entryWatch.Elapsed.TotalSeconds - hashWatch.Elapsed.TotalSeconds, HashSeconds = hashWatch.Elapsed.TotalSeconds });
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // The failing entry is recorded with its elapsed time and no staged
                            // path, and the loop moves on to the next entry.
                            Emit(new(item.Source, entry.FullName, entryName, "", entryExtension, "", ex.Message, entryWatch.Elapsed.TotalSeconds, 0));
                        }
                    }
                    // Whole-archive time, hashing included, is summed here and subtracted from the
                    // total at the end.
                    extraction += archive.Elapsed.TotalSeconds;
                }
                else if (extension == ".rar")
                {
                    // Any RAR failure aborts that whole archive and becomes a single error record
                    // through the outer catch.
                    var rar = await ExpandRarAsync(item.Source, MaximumExpanded - expanded, token);
                    expanded += rar.Size;
                    foreach (var child in rar.Paths)
                        pending.Enqueue((child, item.Source, Path.GetFileName(child), item.Depth + 1));
                }
                else
                {
                    var watch = Stopwatch.StartNew();
                    await using var input = File.OpenRead(item.Source);
                    // The size is checked on the opened stream before hashing, and the check
                    // covers all extensions.
                    if (input.Length > MaximumFile) throw new InvalidDataException("File exceeds the 256 MB limit.");
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
                    Emit(new CommercialDiscoveredFile(item.Origin, item.Container, Path.GetFileName(item.Source), item.Source, extension, hash, "", 0, watch.Elapsed.TotalSeconds));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Emit(new(item.Origin, item.Container, Path.GetFileName(item.Source), item.Source, Path.GetExtension(item.Source).ToLowerInvariant(), "", ex.Message, 0, 0)); }
        }
        // The remainder is clamped at zero; 10 s in total with 7 s of extraction leaves 3 s.
        return new CommercialDiscoveryResult(output, extraction, Math.Max(0, stopwatch.Elapsed.TotalSeconds - extraction));
    }

    /// <summary>
    /// Looks for source-origin.json beside the given file and returns null when it is absent, which
    /// holds for RAR output and ExpandAsync's cache, where no such file is written.
    /// </summary>
    public static CommercialDiscoveredFile? ReadOrigin(string file)
    {
        var metadata = Path.Combine(Path.GetDirectoryName(file)!, "source-origin.json");
        return File.Exists(metadata) ? JsonSerializer.Deserialize<CommercialDiscoveredFile>(File.ReadAllText(metadata)) : null;
    }
}
