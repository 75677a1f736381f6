/*
 * Keeps a crash-resumable record of a package export, whose outputs are written into a staging
 * folder, checked, and then published to a final folder. State lives in a JSON checkpoint plus an
 * append-only ".files.jsonl" event log beside it; the constructor repairs a torn last log line,
 * loads the checkpoint, replays the log and saves the merged result. Each output goes through
 * Prepare (marked pending), is written or copied, and then Record stores a receipt with SHA-256
 * hashes of its output and source, which Valid later compares to skip finished work. ValidateFiles
 * and ValidatePublished check every receipt before and after publishing, and Cleanup deletes only
 * staged files whose hashes still match. Side files under ".pricing" and ".boqs" hold saved
 * results addressed by hashed keys.
 */
using System.Text;
using System.IO;
using System.Text.Json;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Export;

internal sealed partial class PackageExportTransaction
{
    /// <summary>
    /// One line of the event log. Kinds "pending", "removed" and "resolved" carry only the relative
    /// path; any other kind that has a Receipt sets that path's receipt on replay.
    /// </summary>
    private sealed record FileEvent(string Kind, string Relative, ExportFileReceipt? Receipt = null);
    private readonly string checkpoint;
    /// <summary>
    /// True when an existing checkpoint had no stored volume capacity; VolumeCapacity then skips
    /// the memory-based reduction for it.
    /// </summary>
    private readonly bool resumedLegacyPlan;
    internal PackageExportJournal Journal { get; }
    internal bool AllowSignatureInvalidation { get; }
    internal PackageExportTransaction(string path, string signature, string staging, string final, bool allowSignatures)
    {
        checkpoint = path; AllowSignatureInvalidation = allowSignatures;
        // Runs before Load so a torn final log line is either completed or cut off before replay
        // reads it.
        RepairInterruptedFileEvent(path);
        var loaded = Load(path);
        resumedLegacyPlan = loaded != null && loaded.StandardVolumeCapacity == 0;
        // A loaded journal keeps its saved staging and final folders; the staging and final
        // arguments only seed a new export.
        Journal = loaded ?? new PackageExportJournal { SourceSignature = signature, StagingFolder = staging, FinalFolder = final };
        // A mismatched signature throws without touching the saved checkpoint or any staged files.
        if (Journal.SourceSignature != signature) throw new IOException("Project or source inventory changed. Start a new export; the earlier partial package is retained.");
        // Staging must carry the ".mepx-staging-" name prefix and share the final folder's parent
        // directory, with the parents compared case-insensitively.
        if (!Path.GetFileName(Journal.StagingFolder).StartsWith(".mepx-staging-", StringComparison.Ordinal)
            || !string.Equals(Path.GetDirectoryName(Journal.StagingFolder), Path.GetDirectoryName(Journal.FinalFolder), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Export staging ownership is invalid.");
        // The dictionaries are rebuilt with case-insensitive comparers, so relative paths that
        // differ only in letter case name the same output; the closing Save persists the merged,
        // replayed state as the new checkpoint.
        Journal.Files = new(Journal.Files, StringComparer.OrdinalIgnoreCase);
        Journal.Boqs = new(Journal.Boqs, StringComparer.OrdinalIgnoreCase);
        Journal.ScopeBreakdowns = new(Journal.ScopeBreakdowns, StringComparer.OrdinalIgnoreCase);
        Save();
    }
    /// <summary>
    /// Searches folders named signature + "-*" under root, newest checkpoint.json first by last
    /// write time, and returns the first whose journal has the same signature and an unfinished
    /// status; null when root is missing or none qualifies.
    /// </summary>
    internal static string? FindIncomplete(string root, string signature) => Directory.Exists(root)
        ? Directory.EnumerateDirectories(root, signature + "-*").Select(folder => Path.Combine(folder, "checkpoint.json")).Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault(path => IsIncomplete(path, signature))
        : null;
    /// <summary>A checkpoint that belongs to this signature and stopped before its export was finished.</summary>
    private static bool IsIncomplete(string checkpoint, string signature)
    {
        // An unreadable, malformed or access-denied checkpoint counts as not resumable instead of
        // failing the whole search.
        try { return BridgePaths.Read<PackageExportJournal>(checkpoint) is { } journal && journal.SourceSignature == signature && IsIncompleteStatus(journal.Status); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// "Cleaned", written by Cleanup, and any other status are treated as finished.
    /// </summary>
    internal static bool IsIncompleteStatus(string value) =>
        value is "Preparing" or "NeedsRepair" or "Cancelled" or "Committing";
    /// <summary>
    /// Removes the listed ProjectState properties from the contract used for fingerprints, so
    /// changes to them leave the export signature unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions SignatureOptions = new()
    {
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { static info =>
            {
                if (info.Type != typeof(Core.Domain.ProjectState)) return;
                // Walks backward so RemoveAt does not shift the indexes still to be visited.
                for (var i = info.Properties.Count - 1; i >= 0; i--)
                {
                    var name = info.Properties[i].Name;
                    if (name is nameof(Core.Domain.ProjectState.DocumentClassifications)
                        or nameof(Core.Domain.ProjectState.LastExportFolder)
                        or nameof(Core.Domain.ProjectState.LastRfqFolder) or nameof(Core.Domain.ProjectState.Logs)
                        or nameof(Core.Domain.ProjectState.MechanicalWorkStageFilter)
                        or nameof(Core.Domain.ProjectState.ElectricalWorkStageFilter)) info.Properties.RemoveAt(i);
                }
            } },
        },
    };
    /// <summary>
    /// Hashes a fixed prefix joined with the manifest id, then a streamed JSON fingerprint of the
    /// state, through a CryptoStream into Stream.Null, so only the SHA-256 digest is kept; the
    /// result is uppercase hex.
    /// </summary>
    internal static string Signature(Core.Domain.ProjectState state, string manifestId, CancellationToken token = default)
    {
        using var hash = System.Security.Cryptography.SHA256.Create();
        using (var signatureStream = new System.Security.Cryptography.CryptoStream(
            Stream.Null, hash, System.Security.Cryptography.CryptoStreamMode.Write))
        {
            signatureStream.Write(Encoding.UTF8.GetBytes("BOQ_EXPORT_20261022|" + manifestId));
            // Disposing the writer flushes its remaining bytes into the hash before
            // FlushFinalBlock completes the digest; reversing the order would leave the tail of
            // the JSON out of the signature.
            using (var writer = new Utf8JsonWriter(signatureStream))
                WriteFingerprint(writer, state, typeof(Core.Domain.ProjectState), token);
            signatureStream.FlushFinalBlock();
            return Convert.ToHexString(hash.Hash!);
        }
    }
    /// <summary>
    /// Walks properties from SignatureOptions for the declared type, so the excluded ProjectState
    /// properties never reach the hash; properties without a getter, or whose ShouldSerialize
    /// declines, are skipped.
    /// </summary>
    private static void WriteFingerprint(Utf8JsonWriter writer, object? container, Type type, CancellationToken token)
    {
        writer.WriteStartObject();
        foreach (var property in SignatureOptions.GetTypeInfo(type).Properties)
        {
            token.ThrowIfCancellationRequested();
            if (property.Get is not { } get) continue;
            var value = get(container);
            if (property.ShouldSerialize is not null && !property.ShouldSerialize(container, value)) continue;
            writer.WritePropertyName(property.Name);
            WriteFingerprintValue(writer, value, property.PropertyType, token);
        }
        writer.WriteEndObject();
    }
    private static void WriteFingerprintValue(Utf8JsonWriter writer, object? value, Type type, CancellationToken token)
    {
        // These types are walked property by property instead of being serialized whole, so
        // cancellation is also checked for each property inside them.
        if (value is Core.Domain.QuantitySurveyWorkspace or Core.UseCases.QuantitySurveyPackage
            or Core.Domain.ImportAuditReport or Core.Domain.BoqCompleteCaptureAudit
            or Core.Domain.ImportContributionCheckpoint)
        { WriteFingerprint(writer, value, type, token); return; }
        // Lists are matched by declared type List<> or IReadOnlyList<> and written item by item
        // with the element type; any other value, including a null list, is serialized in one
        // piece with default JsonSerializer settings.
        if (value is System.Collections.IEnumerable sequence && type.IsGenericType &&
            (type.GetGenericTypeDefinition() == typeof(List<>) ||
             type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>)))
        { var item = type.GetGenericArguments()[0]; writer.WriteStartArray(); foreach (var child in sequence) { token.ThrowIfCancellationRequested(); WriteFingerprintValue(writer, child, item, token); } writer.WriteEndArray(); }
        else { using var document = JsonSerializer.SerializeToDocument(value, type); document.RootElement.WriteTo(writer); }
        // Flushes into the hash stream once 64 KiB is buffered, bounding writer memory for large
        // states.
        if (writer.BytesPending >= 64 * 1024) writer.Flush();
    }
    internal void Save() => BridgePaths.Write(checkpoint, Journal);
    /// <summary>
    /// Ceiling is 800 for template2, otherwise 8000. A stored capacity is reused, clamped to
    /// 1..ceiling, so a resume keeps its first plan. Otherwise the lower of the free GC budget and
    /// the headroom below the high-load threshold picks the divisor: below 768 MiB divides by 4,
    /// below 1536 MiB by 2. Example: 1 GiB free with ceiling 8000 gives 4000, and 600 MiB gives
    /// 2000. The chosen value is saved at once.
    /// </summary>
    internal int VolumeCapacity(bool template2)
    {
        var ceiling = template2 ? 800 : 8000;
        if (Journal.StandardVolumeCapacity > 0) return Math.Clamp(Journal.StandardVolumeCapacity, 1, ceiling);
        var memory = GC.GetGCMemoryInfo();
        var available = Math.Min(memory.TotalAvailableMemoryBytes - GC.GetTotalMemory(false),
            memory.HighMemoryLoadThresholdBytes - memory.MemoryLoadBytes);
        var divisor = resumedLegacyPlan ? 1 : available < 768L << 20 ? 4 : available < 1536L << 20 ? 2 : 1;
        Journal.StandardVolumeCapacity = ceiling / divisor;
        Save();
        return Journal.StandardVolumeCapacity;
    }
    /// <summary>
    /// Refuses paths outside staging and paths without a receipt, and refuses to delete a file
    /// whose hash no longer matches its receipt; a missing file is simply forgotten. The "removed"
    /// event is logged before Save, so replay also drops it.
    /// </summary>
    internal void RemoveStaged(string relative)
    {
        var full = BridgePaths.RequireChild(Journal.StagingFolder, Path.Combine(Journal.StagingFolder, relative));
        if (!Journal.Files.TryGetValue(relative, out var receipt)) throw new IOException("Unowned package file.");
        if (File.Exists(full) && Hash(full) != receipt.OutputHash) throw new IOException("Staged file changed unexpectedly: " + relative);
        if (File.Exists(full)) File.Delete(full);
        Journal.Files.Remove(relative);
        Append(new FileEvent("removed", relative));
        Save();
    }
    /// <summary>
    /// Every complete event ends with a newline. When the last byte is not a newline, the loop
    /// scans back in 4 KiB blocks for the previous newline; offset becomes the start of the final
    /// fragment, or 0 if there is none.
    /// </summary>
    private static void RepairInterruptedFileEvent(string checkpoint)
    {
        var segmentPath = checkpoint + ".files.jsonl";
        if (!File.Exists(segmentPath)) return;
        using var stream = new FileStream(segmentPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        if (stream.Length == 0) return;
        stream.Position = stream.Length - 1;
        if (stream.ReadByte() == '\n') return;
        // The receipt write was interrupted. All earlier lines remain recoverable; discard only the final fragment.
        var offset = stream.Length;
        var tail = new byte[4096];
        while (offset > 0)
        {
            var read = (int)Math.Min(offset, tail.Length);
            offset -= read;
            stream.Position = offset;
            stream.ReadExactly(tail.AsSpan(0, read));
            // Example: for a log ending "A\nB{", the newline is found at index 1 and offset
            // becomes 2.
            var newline = Array.LastIndexOf(tail, (byte)'\n', read - 1, read);
            if (newline >= 0) { offset += newline + 1; break; }
        }
        stream.Position = offset;
        try
        {
            // A fragment that still parses as a complete event only lacked its newline, which is
            // appended; anything unparsable is truncated at offset, so all earlier lines are kept.
            // Flush(true) forces the repair to disk.
            if (JsonSerializer.Deserialize<FileEvent>(stream, BridgePaths.Json) == null) throw new JsonException();
            stream.Position = stream.Length;
            stream.WriteByte((byte)'\n');
        }
        catch (JsonException) { stream.SetLength(offset); }
        stream.Flush(true);
    }
    /// <summary>
    /// Writes one event per line and forces it to disk before returning, so a receipt survives a
    /// crash even when the checkpoint itself is not saved afterward.
    /// </summary>
    private void Append(FileEvent entry)
    {
        using var stream = TransientFileAccess.Open(() => new FileStream(checkpoint + ".files.jsonl", FileMode.Append, FileAccess.Write, FileShare.Read));
        using var writer = new StreamWriter(stream);
        writer.WriteLine(JsonSerializer.Serialize(entry, BridgePaths.Json));
        writer.Flush(); stream.Flush(true);
    }
    /// <summary>
    /// Reads the snapshot and replays every log event in write order, so the last event for a path
    /// decides its state. A parse error is tolerated only on the final line; a corrupt earlier line
    /// throws. Each path is checked against the staging folder before use.
    /// </summary>
    private static PackageExportJournal? Load(string path)
    {
        var journal = BridgePaths.Read<PackageExportJournal>(path); if (journal == null) return null;
        journal.Files = new(journal.Files, StringComparer.OrdinalIgnoreCase);
        var files = path + ".files.jsonl";
        if (File.Exists(files))
        {
            using var reader = new StreamReader(files);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                FileEvent? entry; try { entry = JsonSerializer.Deserialize<FileEvent>(line, BridgePaths.Json); }
                catch (JsonException) when (reader.EndOfStream) { break; }
                // A line holding a JSON null is skipped.
                if (entry == null) continue;
                BridgePaths.RequireChild(journal.StagingFolder, Path.Combine(journal.StagingFolder, entry.Relative));
                if (entry.Kind == "pending") { if (!journal.Pending.Contains(entry.Relative, StringComparer.OrdinalIgnoreCase)) journal.Pending.Add(entry.Relative); }
                else if (entry.Kind == "removed") journal.Files.Remove(entry.Relative);
                else if (entry.Kind == "resolved") journal.Pending.Remove(entry.Relative);
                else if (entry.Receipt != null) { journal.Files[entry.Relative] = entry.Receipt; journal.Pending.Remove(entry.Relative); }
            }
        }
        return journal;
    }
    /// <summary>
    /// Returns false when the output is pending, unrecorded, missing or hashed differently, so the
    /// caller regenerates it. When a source is given, it is compared by path, length, timestamp and
    /// hash, and any difference throws instead of returning false.
    /// </summary>
    internal bool Valid(string path, string? source = null)
    {
        var relative = Path.GetRelativePath(Journal.StagingFolder, path);
        if (Journal.Pending.Contains(relative, StringComparer.OrdinalIgnoreCase) || !Journal.Files.TryGetValue(relative, out var receipt) || !File.Exists(path)) return false;
        if (source != null)
        {
            var info = new FileInfo(source);
            if (!info.Exists || !string.Equals(receipt.Source, source, StringComparison.OrdinalIgnoreCase) || info.Length != receipt.SourceLength || info.LastWriteTimeUtc != receipt.SourceModified || Hash(source) != receipt.SourceHash)
                throw new IOException("Source changed since the saved export checkpoint: " + source);
        }
        return Hash(path) == receipt.OutputHash;
    }
    /// <summary>
    /// An existing file the journal knows (recorded or pending) is moved into "Retained repair
    /// files" beside the checkpoint under a GUID-prefixed name; an unknown file throws and stays in
    /// place. The path is then logged as pending once and its folder is created, with no checkpoint
    /// Save.
    /// </summary>
    internal void Prepare(string path)
    {
        BridgePaths.RequireChild(Journal.StagingFolder, path);
        var relative = Path.GetRelativePath(Journal.StagingFolder, path);
        if (File.Exists(path))
        {
            if (!Journal.Files.ContainsKey(relative) && !Journal.Pending.Contains(relative, StringComparer.OrdinalIgnoreCase)) throw new IOException("Unowned output is retained for review: " + path);
            var retained = Path.Combine(Path.GetDirectoryName(checkpoint)!, "Retained repair files");
            Directory.CreateDirectory(retained);
            var moved = Path.Combine(retained, Guid.NewGuid().ToString("N") + "-" + Path.GetFileName(path));
            TransientFileAccess.Execute(() => File.Move(path, moved));
        }
        if (!Journal.Pending.Contains(relative, StringComparer.OrdinalIgnoreCase)) { Journal.Pending.Add(relative); Append(new FileEvent("pending", relative)); }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }
    /// <summary>
    /// Settles a pending optional Pricing Basis output path. Nothing happens when that path equals
    /// basis or is not pending, and it throws if the path exists or has a receipt. An unrecorded
    /// basis file on disk is adopted only after the breakdown passes Valid and the pair validates;
    /// the pending entry is then resolved in the log and the checkpoint is saved.
    /// </summary>
    internal void RecoverLegacyPricingBasis(string breakdown, string basis)
    {
        var optional = PricingBasisWorkbookIntegrator.OutputPath(breakdown);
        var optionalRelative = Path.GetRelativePath(Journal.StagingFolder, optional);
        if (string.Equals(optional, basis, StringComparison.OrdinalIgnoreCase) || !Journal.Pending.Contains(optionalRelative, StringComparer.OrdinalIgnoreCase)) return;
        if (File.Exists(optional) || Journal.Files.ContainsKey(optionalRelative)) throw new IOException("Unexpected legacy Pricing Basis output retained for review: " + optional);
        if (File.Exists(basis) && !Journal.Files.ContainsKey(Path.GetRelativePath(Journal.StagingFolder, basis)))
        {
            if (!Valid(breakdown)) throw new IOException("Unverified Breakdown companion retained for review: " + basis);
            BreakdownWorkbookArtifacts.Validate(breakdown, basis);
            Record(basis);
        }
        Journal.Pending.Remove(optionalRelative);
        Append(new FileEvent("resolved", optionalRelative));
        Save();
    }
    /// <summary>
    /// Hashes the upper-cased key, so keys that differ only in case share one file, matching the
    /// case-insensitive journal dictionaries.
    /// </summary>
    private string PricingMapPath(string key) => Path.Combine(checkpoint + ".pricing",
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant()))) + ".json");
    /// <summary>
    /// Receipts without a pricing map hash fall back to the inline ScopeBreakdowns entry. Otherwise
    /// the map file is read only if its hash still matches the receipt; a missing or altered map
    /// gives null.
    /// </summary>
    internal BreakdownExportResult? FindScopeBreakdown(string key)
    {
        if (!Journal.Files.TryGetValue(key, out var receipt) || receipt.PricingMapHash == null) return Journal.ScopeBreakdowns.GetValueOrDefault(key);
        var path = PricingMapPath(key);
        return File.Exists(path) && Hash(path) == receipt.PricingMapHash ? BridgePaths.Read<BreakdownExportResult>(path) : null;
    }
    /// <summary>
    /// Returns without saving when there are no inline BOQ results and no receipt carries a BOQ map
    /// from the current generation. Otherwise a new generation GUID makes every earlier BOQ map
    /// receipt fail ReuseBoq's generation check, while the files and receipts stay in place.
    /// </summary>
    internal void InvalidateDependentBoqs()
    {
        if (Journal.Boqs.Count == 0 && !Journal.Files.Values.Any(f => f.BoqMapHash != null && f.BoqGeneration == Journal.BoqGeneration)) return;
        Journal.Boqs.Clear(); Journal.BoqGeneration = Guid.NewGuid(); Save();
    }
    /// <summary>
    /// Writes the map first so its hash can go into the breakdown's receipt. Both receipts are made
    /// durable only through the event log; the removal of the inline entry reaches the checkpoint
    /// at the next Save.
    /// </summary>
    internal void RecordScopeBreakdown(string path, string basisPath, BreakdownExportResult result)
    {
        var relative = Path.GetRelativePath(Journal.StagingFolder, path);
        var map = PricingMapPath(relative); BridgePaths.Write(map, result);
        Record(path, pricingMapHash: Hash(map), saveCheckpoint: false); Record(basisPath, saveCheckpoint: false);
        Journal.ScopeBreakdowns.Remove(relative);
    }
    /// <summary>
    /// With no source, the source fields are empty and zero; otherwise the receipt takes the given
    /// or computed source hash plus the source's current length and timestamp. The output hash
    /// defaults to hashing path. A BOQ map hash stamps the current generation, otherwise
    /// Guid.Empty.
    /// </summary>
    internal void Record(string path, string? source = null, string? sourceHash = null, string? outputHash = null, string? pricingMapHash = null, bool saveCheckpoint = true, string? boqMapHash = null)
    {
        BridgePaths.RequireChild(Journal.StagingFolder, path);
        var relative = Path.GetRelativePath(Journal.StagingFolder, path);
        var info = source == null ? null : new FileInfo(source);
        Journal.Files[relative] = new ExportFileReceipt(
            source ?? "", source is null ? "" : sourceHash ?? Hash(source), info?.Length ?? 0, info?.LastWriteTimeUtc ?? default, outputHash ?? Hash(path)) { PricingMapHash = pricingMapHash, BoqMapHash = boqMapHash, BoqGeneration = boqMapHash == null ? Guid.Empty : Journal.BoqGeneration };
        Journal.Pending.Remove(relative);
        Append(new FileEvent("file", relative, Journal.Files[relative]));
        // Save runs only for records without a source and with saveCheckpoint true; receipts that
        // have a source are persisted through the appended event.
        if (source == null & saveCheckpoint) Save();
    }
    /// <summary>
    /// Throws if there is no receipt (through the dictionary indexer) or if the source path or hash
    /// differs. Re-records the destination with the same source hash and BOQ map hash, which
    /// refreshes the output hash, source timestamp and generation stamp.
    /// </summary>
    internal void RefreshVerifiedBoq(string destination, string source)
    {
        var relative = Path.GetRelativePath(Journal.StagingFolder, destination);
        var receipt = Journal.Files[relative];
        if (!string.Equals(receipt.Source, source, StringComparison.OrdinalIgnoreCase) || Hash(source) != receipt.SourceHash) throw new IOException("Original BOQ changed during link recovery: " + source);
        Record(destination, source, receipt.SourceHash, saveCheckpoint: true, boqMapHash: receipt.BoqMapHash);
    }
    /// <summary>
    /// Receipts with a BOQ map need the current generation, an intact map file, a Valid output and
    /// source, and readable saved totals; receipts without one fall back to the inline Boqs entry.
    /// Valid may throw when the source changed.
    /// </summary>
    internal bool ReuseBoq(string journalKey, string source, string destination, out ExternalBoqExportResult? result)
    {
        result = null;
        var relative = Path.GetRelativePath(Journal.StagingFolder, destination);
        if (!Journal.Files.TryGetValue(relative, out var receipt)) return false;
        string? mapHash = receipt.BoqMapHash;
        if (mapHash != null)
        {
            if (receipt.BoqGeneration != Journal.BoqGeneration) return false;
            var path = BoqMapPath(journalKey);
            if (!File.Exists(path) || Hash(path) != mapHash || !Valid(destination, source)) return false;
            var saved = BridgePaths.Read<ExternalBoqExportResult>(path);
            if (saved == null || !HasCurrentBinaryTotals(source, saved)) return false;
            result = saved; return true;
        }
        if (!Journal.Boqs.TryGetValue(journalKey, out var legacy) || !HasCurrentBinaryTotals(source, legacy) || !Valid(destination, source)) return false;
        result = legacy; return true;
    }
    /// <summary>
    /// For .xls and .xlsb sources, a saved result is reusable only if every managed link has an
    /// Amount; other extensions always pass. Example: an .xlsb result with one link whose Amount is
    /// null is rejected.
    /// </summary>
    private static bool HasCurrentBinaryTotals(string source, ExternalBoqExportResult saved)
    {
        return System.IO.Path.GetExtension(source).ToLowerInvariant() is not (".xls" or ".xlsb")
            || saved.ManagedLinks.All(link => link.Amount is not null);
    }
    /// <summary>
    /// Uses the same hashed file name as PricingMapPath, but under the ".boqs" folder.
    /// </summary>
    private string BoqMapPath(string key) => Path.Combine(checkpoint + ".boqs", Path.GetFileName(PricingMapPath(key)));
    internal void RecordBoq(string journalKey, string source, string destination, ExternalBoqExportResult result, string originalHash)
    {
        // The map is written first so its hash goes into the receipt; because there is a source,
        // Record logs the receipt without saving the checkpoint.
        var map = BoqMapPath(journalKey); BridgePaths.Write(map, result);
        Record(destination, source, originalHash, boqMapHash: Hash(map));
    }
    /// <summary>
    /// Progress is reported as byte deltas. Because reported persists across retries, bytes copied
    /// again after a failure are not counted twice. Example: the first attempt reaches 300 KiB and
    /// fails; the second reports nothing until the input passes 300 KiB.
    /// </summary>
    internal async Task CopyAsync(string source, string destination, IProgress<long>? progress = null, CancellationToken token = default)
    {
        var reported = 0L;
        void ReportProgress(long copied)
        {
            if (copied <= reported) return;
            progress?.Report(copied - reported);
            reported = copied;
        }
        // Up to ten transient failures are retried with TransientFileAccess delays; the eleventh
        // failure, and any non-transient error, propagates.
        var attempt = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // A completed generated file is a checkpoint, never copied again.
                if (Valid(destination, source))
                {
                    ReportProgress(new FileInfo(source).Length);
                    return;
                }
                // Prepare moves any partial output from a failed attempt aside, so CreateNew can
                // succeed.
                Prepare(destination);
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
                using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                var buffer = new byte[128 * 1024];
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                {
                    while (true)
                    {
                        int read = await input.ReadAsync(buffer, token);
                        if (read <= 0) break;
                        // Hashing the bytes as they are written gives one value that serves as
                        // both the source hash and the output hash in the receipt, with no second
                        // read.
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        ReportProgress(input.Position);
                    }
                    await output.FlushAsync(token);
                }
                var outputHash = Convert.ToHexString(hash.GetHashAndReset());
                Record(destination, source, outputHash, outputHash);
                return;
            }
            catch (Exception ex) when (attempt < 10 && TransientFileAccess.IsTransient(ex))
            { await Task.Delay(TransientFileAccess.RetryDelay(attempt), token).ConfigureAwait(false); }
            attempt++;
        }
    }
    /// <summary>
    /// Every receipt is checked, including its source when one is recorded, and a mismatched output
    /// throws here. Progress is reported at most every 200 ms and always for the last file.
    /// </summary>
    internal void ValidateFiles(CancellationToken token, Action<int, int>? progress = null)
    {
        if (Journal.Pending.Count > 0) throw new IOException("Required export outputs are still incomplete: " + string.Join(", ", Journal.Pending));
        var total = Journal.Files.Count;
        var completed = 0;
        var started = Environment.TickCount64;
        foreach (var pair in Journal.Files)
        {
            Core.Diagnostics.OperationExecution.Checkpoint(token);
            var full = BridgePaths.RequireChild(Journal.StagingFolder, Path.Combine(Journal.StagingFolder, pair.Key));
            if (!Valid(full, string.IsNullOrEmpty(pair.Value.Source) ? null : pair.Value.Source)) throw new IOException("Generated output needs repair: " + pair.Key);
            completed++;
            if (progress != null && (completed == total || Environment.TickCount64 - started >= 200))
            {
                progress(completed, total);
                started = Environment.TickCount64;
            }
        }
    }
    // Commit tests the published receipt inventory itself, without returning to the staging tree.
    internal void ValidatePublished(CancellationToken token)
    {
        // An empty inventory also counts as incomplete.
        if (Journal.Files.Count == 0 || Journal.Pending.Count > 0) throw new IOException("Published package has an incomplete receipt inventory; retained for review.");
        foreach (var pair in Journal.Files)
        {
            token.ThrowIfCancellationRequested();
            var full = BridgePaths.RequireChild(Journal.FinalFolder, Path.Combine(Journal.FinalFolder, pair.Key));
            if (!File.Exists(full) || Hash(full) != pair.Value.OutputHash) throw new IOException("Published package was changed or is incomplete; existing files retained. Start a new export: " + pair.Key);
        }
    }
    /// <summary>
    /// Produces the uppercase hex SHA-256 of the whole file, the same form CopyAsync stores, so
    /// receipts can be compared with ordinal equality.
    /// </summary>
    internal static string Hash(string path)
    {
        using var stream = TransientFileAccess.Open(() => File.OpenRead(path));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// Deletes only staged files whose hash matches their receipt; changed ones are kept and
    /// reported. Empty folders are removed deepest-first, since a child path is always longer than
    /// its parent, and staging itself is removed only if empty. The status "Cleaned" is written
    /// even when files are kept.
    /// </summary>
    internal static IReadOnlyList<string> Cleanup(string checkpoint)
    {
        var journal = Load(checkpoint) ?? throw new IOException("Export checkpoint missing.");
        var staging = journal.StagingFolder; BridgePaths.RejectLinks(staging);
        if (!Path.GetFileName(staging).StartsWith(".mepx-staging-", StringComparison.Ordinal)) throw new IOException("Invalid generated staging root.");
        var retained = new List<string>();
        foreach (var pair in journal.Files)
        {
            var full = BridgePaths.RequireChild(staging, Path.Combine(staging, pair.Key));
            if (File.Exists(full))
            {
                if (Hash(full) == pair.Value.OutputHash) File.Delete(full);
                else retained.Add("Modified generated file retained: " + pair.Key);
            }
        }
        // Preserve a changed or never-owned file by retaining its parent directory.
        if (Directory.Exists(staging))
        {
            foreach (var nested in Directory.EnumerateDirectories(staging, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length))
            {
                BridgePaths.RequireChild(staging, nested);
                if (!Directory.EnumerateFileSystemEntries(nested).Any()) Directory.Delete(nested, false);
            }
            if (!Directory.EnumerateFileSystemEntries(staging).Any()) Directory.Delete(staging, false);
            else retained.Add("Incomplete or user-added files retained for review: " + staging);
        }
        // "Cleaned" is not an incomplete status, so FindIncomplete will not offer this checkpoint
        // again.
        journal.Status = "Cleaned"; BridgePaths.Write(checkpoint, journal);
        return retained;
    }
}
