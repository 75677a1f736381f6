/*
 * Caches evidence derived from linked engineering files (content fingerprints, parsed drawing
 * snapshots, extracted text and discovery results) so that repeated requests skip re-hashing and
 * re-parsing. Each cached drawing or text result is keyed by a SHA-256 of the file's content
 * fingerprint plus the request options. A stored result is served only when its own fingerprint
 * matches the current one. Fingerprints are reused while size and timestamps match and no
 * FileSystemWatcher has flagged the path; otherwise the file is hashed again. One semaphore
 * serialises fingerprinting and drawing reads, while compressed JSON files under the cache root
 * persist results and are trimmed oldest first to entry and byte limits.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Engineering;

/// <summary>
/// The disk limits bound only the hashed drawing and text payloads, and values of zero or below act
/// as one when trimming. A null reader is replaced by a default one.
/// </summary>
public sealed class EngineeringEvidenceCache(
    string cacheRoot,
    EngineeringDrawingReader? reader = null,
    int maximumDiskEntries = 256,
    long maximumDiskBytes = 512L * 1024 * 1024) : IDisposable
{
    /// <summary>
    /// Part of every drawing and text cache key, so changing it makes earlier disk entries
    /// unreachable; they are then removed by age when trimming.
    /// </summary>
    public const string DrawingVersion = "drawing-1-acadsharp3.7.1-pdfpig0.1.12";
    private readonly EngineeringDrawingReader _reader = reader ?? new();
    /// <summary>
    /// Held by FingerprintAsync and ReadDrawingAsync for their whole run and briefly by
    /// FindRelevantAsync. The fingerprint table, memory snapshots, discovery map and counters are
    /// only changed while it is held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _diskTrimGate = new(1, 1);
    /// <summary>
    /// Keyed by full path, ignoring case. Each entry holds the size, the write and creation ticks
    /// and the hash from the last full hash, and the table is capped at 1024 entries.
    /// </summary>
    private readonly Dictionary<string, FingerprintEntry> _fingerprints = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parsed drawings keyed by the hex request hash; at most three are kept, and they are evicted
    /// in the order they were added, as recorded in _memoryOrder.
    /// </summary>
    private readonly Dictionary<string, EngineeringDrawingSnapshot> _memory = new(StringComparer.Ordinal);
    private readonly Queue<string> _memoryOrder = new();
    /// <summary>
    /// Discovery results paired with the time they were produced; entries older than five minutes
    /// are ignored but not removed.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset Time, EngineeringEvidenceDiscoveryResult Result)> _discovery = new(StringComparer.Ordinal);
    /// <summary>
    /// Paths flagged by watcher callbacks, which run on other threads, so this map is concurrent. A
    /// flag forces the next fingerprint of that path to hash the file.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _dirty = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _watchLock = new();
    private string _cacheRoot = cacheRoot;
    private int _maximumDiskEntries = maximumDiskEntries;
    private long _maximumDiskBytes = maximumDiskBytes;
    private bool _disposed;
    private bool _loaded;
    public event Action<string>? DocumentChanged;
    private void Watch(string path)
    {
        lock (_watchLock)
            WatchCore(path);
    }

    /// <summary>
    /// Returns early for a path that is already watched, so each full path has at most one watcher.
    /// Once 24 exist, the first entry the dictionary enumerates is disposed; because that path
    /// leaves _watchers, its next fingerprint installs a watcher again.
    /// </summary>
    private void WatchCore(string path)
    {
        if (_disposed || _watchers.ContainsKey(path)) return;
        // Keep a client or graph bug from exhausting Windows watcher tokens. The
        // fingerprint remains correct because an unwatchable file is hashed again.
        if (_watchers.Count >= 24)
        {
            var oldest = _watchers.First();
            oldest.Value.Dispose();
            _watchers.Remove(oldest.Key);
        }
        try
        {
            // Watches the parent directory, filtered to this file name. A missing directory or
            // invalid path throws here, and the catch turns that into a dirty flag, so the path is
            // hashed on each fingerprint until a watcher can be created.
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(path)!, Path.GetFileName(path)) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            // Every change event flags the watched path, not the event's own path, and raises
            // DocumentChanged on the watcher's thread. A rename goes through the same handler,
            // while Error only flags the path.
            FileSystemEventHandler dirty = (_, _) => { _dirty[path] = 1; DocumentChanged?.Invoke(path); };
            watcher.Changed += dirty; watcher.Created += dirty; watcher.Deleted += dirty;
            watcher.Renamed += (_, e) => dirty(null, e); watcher.Error += (_, _) => _dirty[path] = 1;
            watcher.EnableRaisingEvents = true;
            _watchers[path] = watcher;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { _dirty[path] = 1; }
    }

    /// <summary>
    /// Diagnostic counters for hits from memory or disk, calls into the reader, and full content
    /// hashes; all of them are updated only while _gate is held.
    /// </summary>
    public int DrawingCacheHits { get; private set; }
    public int DrawingReads { get; private set; }
    public int ContentHashReads { get; private set; }

    /// <summary>
    /// A missing file surfaces here as FileNotFoundException, and a file that changes during
    /// hashing surfaces as IOException.
    /// </summary>
    public async Task<string> FingerprintAsync(string path, bool force = false, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try { return await FingerprintCoreAsync(path, force, token); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Resolves the fingerprint, builds a key, then tries memory, disk and finally the reader. I/O,
    /// JSON and unsupported-format errors, including a missing file or one edited while hashing,
    /// come back as a failed snapshot; cancellation still throws.
    /// </summary>
    public async Task<EngineeringDrawingSnapshot> ReadDrawingAsync(EngineeringDrawingReadRequest request, bool rasterOcr = false, bool force = false, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var fingerprint = await FingerprintCoreAsync(request.FilePath, force, token);
            // Keeps only calibrations made for this exact revision and, when pages are requested,
            // for those pages. Stale or unrelated calibrations therefore neither reach the reader
            // nor change the key.
            request = request with { Calibrations = request.Calibrations?.Where(item => item.DocumentFingerprint == fingerprint && (request.Pages is null || request.Pages.Contains(item.Page))).ToArray() };
            // The key hashes everything that shapes the result: the version, the upper-cased full
            // path, the fingerprint, sorted pages and layers, the filtered calibrations, the
            // limits and the OCR flag. Because of the sorting, pages [3,1] and [1,3] share one
            // entry.
            var key = Hash(System.Text.Json.JsonSerializer.Serialize(new { v = DrawingVersion, path = Path.GetFullPath(request.FilePath).ToUpperInvariant(), fingerprint, pages = request.Pages?.Order().ToArray(), layers = request.Layers?.Order(StringComparer.OrdinalIgnoreCase).ToArray(),
                scale = request.Calibrations, request.MaximumBytes, request.MaximumEntities, request.MaximumPages, rasterOcr }));
            if (_memory.TryGetValue(key, out var memory)) { DrawingCacheHits++; return memory; }
            var disk = Path.Combine(_cacheRoot, key + ".drawing.json.gz");
            var cached = await ReadCachedAsync<EngineeringDrawingSnapshot>(disk, token);
            // A disk entry is served only if it was produced from the current fingerprint, and it
            // is then promoted into memory.
            if (cached is not null && cached.ContentFingerprint == fingerprint) { Remember(key, cached); DrawingCacheHits++; return cached; }
            DrawingReads++;
            var snapshot = await _reader.ReadAsync(request, rasterOcr, token);
            // Only successful reads of the same bytes are stored. A fingerprint mismatch means the
            // file changed between hashing and reading; such a snapshot is returned but not
            // cached.
            if (snapshot.Succeeded && snapshot.ContentFingerprint == fingerprint)
            {
                await WriteCachedAsync(disk, snapshot, token);
                await TrimPayloadsAsync(token);
                Remember(key, snapshot);
            }
            return snapshot;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException) { return EngineeringDrawingSnapshot.Failure(request.FilePath, "Engineering evidence cache", ex.Message); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Caches discovery per project roots, system, subsystem, pricing driver and source file for
    /// five minutes unless force is set. The gate is released while discovery runs, so two calls
    /// with the same key may both run it, and the later store wins.
    /// </summary>
    public async Task<EngineeringEvidenceDiscoveryResult> FindRelevantAsync(ProjectState project, BoqItem item, bool force = false, CancellationToken token = default)
    {
        var profile = item.Engineering; var pricing = PricingBasisDetector.Detect(item);
        var key = Hash($"{project.ProjectId}|{project.OriginalProjectRoot}|{project.RootFolder}|{profile?.System ?? item.System}|{profile?.Subsystem}|{pricing.Driver}|{item.SourceFile}");
        await _gate.WaitAsync(token);
        try { if (!force && _discovery.TryGetValue(key, out var cached) && DateTimeOffset.UtcNow - cached.Time < TimeSpan.FromMinutes(5)) return cached.Result; }
        finally { _gate.Release(); }
        var result = await new EngineeringEvidenceDiscovery().FindRelevantAsync(project, item, token);
        await _gate.WaitAsync(token);
        // Once 128 entries exist, the whole map is cleared before storing, rather than one entry
        // being evicted.
        try { if (_discovery.Count >= 128) _discovery.Clear(); _discovery[key] = (DateTimeOffset.UtcNow, result); }
        finally { _gate.Release(); }
        return result;
    }

    /// <summary>
    /// Unlike ReadDrawingAsync, this method lets errors from fingerprinting propagate to the
    /// caller.
    /// </summary>
    public async Task<EngineeringTextSnapshot> ReadTextAsync(string path, bool force = false, CancellationToken token = default)
    {
        var fingerprint = await FingerprintAsync(path, force, token);
        // The text-1 marker keeps these keys apart from drawing keys, so the same version, path
        // and fingerprint always map to one text file.
        var key = Hash($"{DrawingVersion}|text-1|{Path.GetFullPath(path).ToUpperInvariant()}|{fingerprint}");
        var cachePath = Path.Combine(_cacheRoot, key + ".text.json.gz");
        var cached = await ReadCachedAsync<EngineeringTextSnapshot>(cachePath, token);
        if (cached is not null && cached.ContentFingerprint == fingerprint) return cached;
        EngineeringTextSnapshot snapshot;
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // PDF text comes from the drawing reader, using a request that carries only the path
            // and no OCR, so it shares that drawing cache entry.
            var drawing = await ReadDrawingAsync(new(path), false, force, token);
            // Labels are bucketed per page into bands of four Y units, and each band becomes one
            // line read left to right by X. For example, Y=11 and Y=13 give Math.Round(2.75)=3 and
            // Math.Round(3.25)=3, so both join one block titled Y=12.
            var blocks = drawing.Labels.GroupBy(label => (label.Page, Y: Math.Round(label.Position.Y / 4)))
                .Select(group => new EngineeringTextBlock($"Page {group.Key.Page}, line Y={group.Key.Y * 4}", string.Join(" ", group.OrderBy(label => label.Position.X).Select(label => label.Text))))
                .ToArray();
            snapshot = new(path, fingerprint, drawing.Succeeded, drawing.Complete, blocks, drawing.Diagnostics);
        }
        else snapshot = await EngineeringTextReader.ReadAsync(path, fingerprint, token);
        if (snapshot.Succeeded)
        {
            // A text result is reusable only for the exact document bytes it was
            // parsed from. Re-read the fingerprint before publication so an edit
            // during extraction cannot create a permanently mismatched cache entry.
            if (await FingerprintAsync(path, force: true, token) != fingerprint)
                return snapshot with { Succeeded = false, Complete = false, Diagnostics = ["The document changed during text extraction. Retry the saved revision."] };
            await WriteCachedAsync(cachePath, snapshot, token);
            await TrimPayloadsAsync(token);
        }
        return snapshot;
    }

    /// <summary>
    /// Must run with _gate held, because it reads and writes the fingerprint table and the loaded
    /// flag without its own locking.
    /// </summary>
    private async Task<string> FingerprintCoreAsync(string path, bool force, CancellationToken token)
    {
        await LoadAsync(token);
        var info = new FileInfo(Path.GetFullPath(path));
        if (!info.Exists) throw new FileNotFoundException("The linked evidence file is unavailable.", path);
        // The watcher is registered before the dirty flag is checked, so an edit after this point
        // is seen by the next call.
        Watch(info.FullName);
        // A watcher identifies a changed path, and size plus timestamps can prove
        // that a file is unchanged; otherwise every read includes an exact content
        // digest, so fingerprints cannot become a longlived stale cache.
        var dirty = _dirty.TryRemove(info.FullName, out _);
        if (!force && !dirty && _fingerprints.TryGetValue(info.FullName, out var known) &&
            known.Size == info.Length && known.WrittenTicks == info.LastWriteTimeUtc.Ticks && known.CreatedTicks == info.CreationTimeUtc.Ticks)
            return known.Hash;
        // Metadata is captured before hashing and compared after a refresh. Any difference in size
        // or either timestamp means the digest may mix two revisions, so the call fails instead of
        // storing it.
        var size = info.Length; var written = info.LastWriteTimeUtc; var created = info.CreationTimeUtc;
        var hash = await EngineeringDrawingSafety.FingerprintAsync(new(info.FullName), token);
        ContentHashReads++;
        info.Refresh();
        if (info.Length != size || info.LastWriteTimeUtc != written || info.CreationTimeUtc != created)
            throw new IOException("The evidence file changed while hashing. Retry the saved revision.");
        _fingerprints[info.FullName] = new(info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks, hash);
        if (_fingerprints.Count > 1024)
        {
            // Dictionary iteration order is not an LRU policy and could place the
            // newly written record first, so never discard the record just written.
            foreach (var stale in _fingerprints.Keys.Where(key => !StringComparer.OrdinalIgnoreCase.Equals(key, info.FullName)).Take(_fingerprints.Count - 1024).ToArray()) _fingerprints.Remove(stale);
        }
        // The whole table is rewritten on every fresh hash so that a later instance can reuse it
        // through LoadAsync.
        await WriteCachedAsync(Path.Combine(_cacheRoot, "fingerprints.json.gz"), _fingerprints, token);
        return hash;
    }

    /// <summary>
    /// Runs once per instance. A missing or unreadable file still marks the table as loaded,
    /// leaving it empty, and at most 1024 stored entries are taken.
    /// </summary>
    private async Task LoadAsync(CancellationToken token)
    {
        if (_loaded) return;
        var cached = await ReadCachedAsync<Dictionary<string, FingerprintEntry>>(Path.Combine(_cacheRoot, "fingerprints.json.gz"), token);
        if (cached is not null) foreach (var item in cached.Take(1024)) _fingerprints[item.Key] = item.Value;
        _loaded = true;
    }

    /// <summary>
    /// Snapshots with more than 20,000 segments, labels, symbols and dimensions combined stay on
    /// disk only. Otherwise older entries are dropped until fewer than three remain, so memory
    /// never holds more than three.
    /// </summary>
    private void Remember(string key, EngineeringDrawingSnapshot snapshot)
    {
        if (snapshot.Paths.Sum(path => (long)path.Segments.Count) + snapshot.Labels.Count + snapshot.Symbols.Count + snapshot.Dimensions.Count > 20_000) return;
        while (_memory.Count >= 3 && _memoryOrder.TryDequeue(out var oldest)) _memory.Remove(oldest);
        if (!_memory.ContainsKey(key)) _memoryOrder.Enqueue(key);
        _memory[key] = snapshot;
    }

    /// <summary>
    /// Returns default for a missing, oversized, corrupt or unreadable file, so callers treat any
    /// bad cache file as a miss; cancellation still throws.
    /// </summary>
    private static async Task<T?> ReadCachedAsync<T>(string path, CancellationToken token)
    {
        try
        {
            if (!File.Exists(path)) return default;
            // Cache files live under a writable profile and may be replaced by
            // another process. Never allocate from their apparent size: the bounded
            // decompressor below enforces the cache's semantic byte limit.
            if (new FileInfo(path).Length > 64L * 1024 * 1024) return default;
            // Sharing with Delete allows the file to be replaced or trimmed while a reader holds
            // it open.
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024, true);
            await using var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
            await using var bounded = new BoundedEngineeringCacheStream(gzip, 128L * 1024 * 1024);
            return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(bounded, cancellationToken: token);
        }
        catch (Exception ex) when (ex is IOException or System.IO.InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException) { return default; }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target and then moves it over the
    /// target, so the target never holds a half-written stream.
    /// </summary>
    private static async Task WriteCachedAsync<T>(string path, T value, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The streams are closed before the move so that the gzip trailer is flushed and the
            // handle is released.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
            await using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Fastest))
                await System.Text.Json.JsonSerializer.SerializeAsync(gzip, value, cancellationToken: token);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private async Task TrimPayloadsAsync(CancellationToken token)
    {
        // The trim scans the directory and enumerates all cache payloads. Large
        // multithreaded baselines can persist hundreds of entries, so retain one
        // maintenance operation and expose the same measured cancellation to it.
        await _diskTrimGate.WaitAsync(token).ConfigureAwait(false);
        try { await Task.Run(() =>
        {
            var root = new DirectoryInfo(Path.GetFullPath(_cacheRoot));
            // A missing root, or a root that is a reparse point, is left alone.
            if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) return;
            // Only top-level files named with 64 hex characters, matching a SHA-256 key, followed
            // by a drawing or text suffix are candidates. As a result, fingerprints.json.gz and
            // .tmp files are never deleted here.
            var payloads = root.EnumerateFiles("*.json.gz", SearchOption.TopDirectoryOnly)
                .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0 &&
                    file.DirectoryName!.Equals(root.FullName, StringComparison.OrdinalIgnoreCase) &&
                    file.Name.Length > 64 && file.Name[..64].ToCharArray().All(Uri.IsHexDigit) &&
                    file.Name[64..] is ".drawing.json.gz" or ".text.json.gz")
                .OrderBy(file => file.LastWriteTimeUtc)
                .ToArray();
            long remaining = payloads.Sum(file => file.Length);
            int count = payloads.Length;
            foreach (var file in payloads)
            {
                token.ThrowIfCancellationRequested();
                // Stops once both limits hold. For example, 300 files of 2 MiB each under the
                // defaults lose their 44 oldest, leaving 256 files totalling 512 MiB.
                if (count <= Math.Max(1, _maximumDiskEntries) && remaining <= Math.Max(1L, _maximumDiskBytes)) break;
                // A file that cannot be deleted is skipped without adjusting the totals, so the
                // loop moves on to newer files instead.
                try { var length = file.Length; file.Delete(); remaining -= length; count--; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }, token).ConfigureAwait(false); }
        finally { _diskTrimGate.Release(); }
    }

    /// <summary>
    /// Produces the upper-case hex of a SHA-256 over UTF-8, always 64 characters, which is the name
    /// shape the trim filter expects.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// After disposal, WatchCore creates no further watchers, so later fingerprints of unwatched
    /// paths depend on the metadata comparison alone.
    /// </summary>
    public void Dispose()
    {
        // DocumentChanged is an ordinary managed event and therefore retains its
        // subscribers. Owners must unsubscribe before releasing the cache.
        lock (_watchLock)
        {
            _disposed = true;
            foreach (var watcher in _watchers.Values) watcher.Dispose();
            _watchers.Clear();
        }
    }
    /// <summary>
    /// The size and timestamp ticks are UTC values that FingerprintCoreAsync compares against the
    /// live file before reusing Hash.
    /// </summary>
    public sealed record FingerprintEntry(long Size, long WrittenTicks, long CreatedTicks, string Hash);
}
