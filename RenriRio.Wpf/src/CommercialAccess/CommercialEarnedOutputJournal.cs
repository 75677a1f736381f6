/*
 * Keeps a per-account, DPAPI-protected receipt of earned commercial output beside a snapshot
 * store, using a two-step commit. CaptureAsync saves a project snapshot and writes a ".prepared"
 * receipt. ResolvePreparedAsync then either promotes that receipt into the main one or discards
 * it, and WriteAsync updates the main receipt under a generation check. Every mutating path first
 * takes an exclusive ".lock" file, so the main and prepared files stay stable while decisions are
 * made. Current receipts carry a header and only a snapshot reference; legacy ones are gzip JSON
 * with the project inlined and are migrated on the next write.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

internal sealed class CommercialEarnedOutputJournal
{
    // V2 stores alias/top-level metadata separately. Legacy V1 receipts embed full project
    // provenance and therefore retain the historical outer bound for compatibility.
    private const int LegacyMaximumBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Current receipts hold only metadata, so both reading and writing reject a header-tagged file
    /// larger than 64 KiB.
    /// </summary>
    private const int MetadataMaximumBytes = 64 * 1024;
    /// <summary>
    /// Eight-byte marker that tells current receipts apart from legacy ones, which start directly
    /// with DPAPI ciphertext.
    /// </summary>
    private static readonly byte[] Header = "MEPXOUT2"u8.ToArray();
    private string _path;
    private readonly CommercialOutputSnapshotStore _snapshots;
    /// <summary>
    /// Hash of the account scope, used as DPAPI entropy, so a receipt protected under one scope
    /// fails to unprotect under another.
    /// </summary>
    private readonly byte[] _entropy;

    public CommercialEarnedOutputJournal(string path, string accountScope)
    {
        _path = path;
        _snapshots = new(_path);
        _entropy = SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("MEPX-earned-output-v1|" + accountScope));
    }

    internal async Task<CommercialEarnedOutputReceipt?> ReadAsync(
        CancellationToken cancellationToken)
    {
        return await ReadFileAsync(_path, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CommercialEarnedOutputReceipt?> ReadFileAsync(
        string file,
        CancellationToken cancellationToken)
    {
        // A missing file means no receipt rather than an error, which lets the prepared file be
        // probed the same way.
        if (!File.Exists(file)) return null;
        await using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        if (stream.Length > LegacyMaximumBytes || stream.Length < Header.Length)
            throw new InvalidDataException("Invalid output journal envelope.");
        var prefix = new byte[Header.Length];
        await stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);
        var current = prefix.AsSpan().SequenceEqual(Header);
        if (!current)
        {
            // Without the header the whole file is legacy ciphertext, so reading restarts at byte
            // 0.
            stream.Position = 0;
        }
        // Example: a 10 MiB file that starts with the header is rejected here, while the same size
        // without the header is read as legacy.
        if (current && stream.Length > MetadataMaximumBytes)
            throw new InvalidDataException("Invalid output journal metadata.");
        var ciphertext = new byte[checked((int)(stream.Length - stream.Position))];
        await stream.ReadExactlyAsync(ciphertext, cancellationToken).ConfigureAwait(false);
        var bytes = ProtectedData.Unprotect(ciphertext, _entropy,
            DataProtectionScope.CurrentUser);
        try
        {
            if (current)
            {
                var receipt = JsonSerializer.Deserialize<CommercialEarnedOutputReceipt>(bytes);
                // A current receipt must reference an external snapshot, carry none of the legacy
                // inline fields, and have a generation of at least 1.
                if (receipt?.Snapshot == null ||
                    receipt.SnapshotJson != null ||
                    receipt.SourceHashes != null ||
                    receipt.Generation <= 0)
                    throw new InvalidDataException("Invalid output snapshot metadata.");
                return receipt;
            }
            // Legacy plaintext is gzip; output is capped at 128 MiB, so a small compressed file
            // cannot expand without bound.
            using var input = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[MetadataMaximumBytes];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                if (output.Length + read > LegacyMaximumBytes)
                    throw new InvalidDataException("Invalid legacy output receipt.");
                output.Write(buffer, 0, read);
            }
            return JsonSerializer.Deserialize<CommercialEarnedOutputReceipt>(
                       output.GetBuffer().AsSpan(0, checked((int)output.Length))) ??
                   throw new InvalidDataException("Output receipt is empty.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal async Task<CommercialOutputSnapshot> OpenSnapshotAsync(
        CommercialEarnedOutputReceipt receipt,
        CancellationToken cancellationToken)
    {
        // Referenced snapshots load from the store; legacy receipts rebuild the snapshot from
        // inlined JSON and hashes, failing if either is missing or the JSON is null.
        var snapshot = receipt.Snapshot is { } external
            ? await _snapshots.OpenAsync(external, cancellationToken).ConfigureAwait(false)
            : new(
                JsonSerializer.Deserialize<ProjectState>(
                    receipt.SnapshotJson ?? throw new InvalidDataException("Missing legacy snapshot.")) ??
                throw new InvalidDataException("Empty legacy snapshot."),
                receipt.SourceHashes ??
                throw new InvalidDataException("Missing legacy source hashes."));
        // The snapshot is accepted only if its project id equals the receipt's and the project
        // lists the receipt's commit marker, compared ordinally.
        if (snapshot.Project?.ProjectId != receipt.ProjectId ||
            snapshot.SourceHashes == null ||
            !snapshot.Project.CommercialUsageCommitMarkers.Contains(receipt.CommitMarker, StringComparer.Ordinal))
            throw new InvalidDataException("Output snapshot does not match its protected project receipt.");
        return snapshot;
    }

    internal async Task<CommercialEarnedOutputReceipt> CaptureAsync(
        CommercialEarnedOutputReceipt next,
        ProjectState project,
        CancellationToken cancellationToken)
    {
        // The lock is released when the stream is disposed at method end, so both files are read
        // and written while it is held.
        await using var lease = await LockAsync(cancellationToken).ConfigureAwait(false);
        var prior = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // A retry of the same processing (token, project, commit marker and source revision)
        // returns the existing receipt instead of capturing again.
        if (SameProcessing(prior, next)) return prior!;
        // A claimed but undelivered main receipt blocks new captures.
        if (prior is { ClaimKey: { } } && !prior.Delivered)
            throw new CommercialAccessException("usage_confirmation_pending");
        var pendingPath = _path + ".prepared";
        var pending = await ReadFileAsync(pendingPath, cancellationToken).ConfigureAwait(false);
        // Passes the snapshot ids still referenced by the main and prepared receipts, before any
        // new snapshot is saved.
        _snapshots.RetireAbandoned(prior?.Snapshot?.Id, pending?.Snapshot?.Id);
        if (SameProcessing(pending, next)) return pending!;
        // A prepared receipt from another processing must be resolved first, so at most one
        // prepared receipt exists.
        if (pending != null)
            throw new CommercialAccessException("usage_confirmation_pending");

        var sources = await HashSourcesAsync(project, cancellationToken).ConfigureAwait(false);
        var snapshot = await _snapshots.SaveAsync(
            new(project, sources), cancellationToken).ConfigureAwait(false);
        // Captured receipts start at generation 1, and promotion raises them to 2.
        next = next with { Snapshot = snapshot, Generation = 1 };
        try
        {
            await SaveMetadataAsync(pendingPath, next, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // If the prepared receipt cannot be written, the just-saved snapshot is unreferenced,
            // so it is retired.
            _snapshots.Retire(snapshot);
            throw;
        }
        return next;

        static bool SameProcessing(
            CommercialEarnedOutputReceipt? receipt,
            CommercialEarnedOutputReceipt next) =>
            receipt?.ProcessingToken == next.ProcessingToken &&
            receipt.ProjectId == next.ProjectId &&
            receipt.CommitMarker == next.CommitMarker &&
            receipt.SourceRevision == next.SourceRevision;
    }

    internal async Task<bool> ResolvePreparedAsync(
        string operation, bool earned, CancellationToken cancellationToken)
    {
        var pendingPath = _path + ".prepared";
        // Checked before locking so callers with nothing prepared skip the lock; the file is
        // re-read once the lock is held.
        if (!File.Exists(pendingPath)) return false;
        await using var gate = await LockAsync(cancellationToken).ConfigureAwait(false);
        var pending = await ReadFileAsync(pendingPath, cancellationToken).ConfigureAwait(false);
        // Only the operation whose token wrote the prepared receipt may resolve it; any other
        // caller gets false.
        if (pending == null || pending.ProcessingToken != operation) return false;
        var prior = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // True when an earlier call already copied the prepared receipt into the main file but did
        // not delete the prepared file, so promotion and retirement are skipped.
        var alreadyPromoted = prior?.Snapshot?.Id == pending.Snapshot?.Id;
        if (earned && !alreadyPromoted)
        {
            if (prior is { ClaimOperationToken: { } } && !prior.Delivered)
                throw new CommercialAccessException("usage_confirmation_pending");
            await SaveMetadataAsync(_path, pending with
            {
                Completed = true,
                Generation = checked(pending.Generation + 1)
            }, cancellationToken).ConfigureAwait(false);
        }
        await TransientFileOperation.RetryAsync(() =>
        {
            File.Delete(pendingPath);
            return Task.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
        // Earned output retires the snapshot of the replaced main receipt; unearned output retires
        // the prepared snapshot and leaves the main receipt unchanged.
        if (!alreadyPromoted)
            _snapshots.Retire(earned ? prior?.Snapshot : pending.Snapshot);
        return true;
    }

    internal async Task<CommercialEarnedOutputReceipt> WriteAsync(
        CommercialEarnedOutputReceipt receipt,
        CancellationToken cancellationToken)
    {
        await using var lease = await LockAsync(cancellationToken).ConfigureAwait(false);
        var prior = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // The caller must hold the current generation: if the file is at 3 and the caller read 2,
        // the write fails and the caller must reload.
        if (prior == null ||
            prior.ProjectId != receipt.ProjectId ||
            prior.ProcessingToken != receipt.ProcessingToken ||
            prior.CommitMarker != receipt.CommitMarker ||
            prior.Generation != receipt.Generation)
            throw new IOException("The output receipt changed in another operation. Reload before retrying.");
        // A first claim key cannot be added while a prepared receipt is unresolved.
        if (receipt.ClaimKey != null && prior.ClaimKey == null &&
            File.Exists(_path + ".prepared"))
            throw new CommercialAccessException("usage_confirmation_pending");
        CommercialSnapshotReference? migrated = null;
        // A receipt without a snapshot reference is legacy, so its inlined project is copied to
        // the store and the rewritten receipt uses the current format.
        if (receipt.Snapshot == null)
        {
            var projectState = await OpenSnapshotAsync(prior, cancellationToken).ConfigureAwait(false);
            migrated = await _snapshots.SaveAsync(
                projectState,
                cancellationToken).ConfigureAwait(false);
        }
        var next = receipt with
        {
            Snapshot = migrated ?? prior.Snapshot,
            SnapshotJson = null,
            SourceHashes = null,
            Generation = checked(receipt.Generation + 1)
        };
        try
        {
            await SaveMetadataAsync(_path, next, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On failure only the snapshot made by this call is retired; the prior reference stays
            // in use.
            _snapshots.Retire(migrated);
            throw;
        }
        return next;
    }

    private async Task SaveMetadataAsync(
        string destination,
        CommercialEarnedOutputReceipt receipt,
        CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(receipt);
        try
        {
            var encrypted = ProtectedData.Protect(bytes, _entropy, DataProtectionScope.CurrentUser);
            // This is the same bound ReadFileAsync applies to header-tagged files, so anything
            // written here can be read back.
            if (Header.Length + encrypted.Length > MetadataMaximumBytes)
                throw new InvalidDataException("Invalid output journal metadata.");
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A unique temporary name keeps concurrent or interrupted writes from colliding;
            // content is flushed to disk before being published to the destination.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var file = new FileStream(
                    temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await file.WriteAsync(Header, cancellationToken).ConfigureAwait(false);
                    await file.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
                    file.Flush(flushToDisk: true);
                }
                await TransientFileOperation.PublishAsync(
                    temporary, destination, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private async Task<FileStream> LockAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        FileStream? lease = null;
        await TransientFileOperation.RetryAsync(() =>
        {
            // FileShare.None makes this an exclusive cross-process lock; the open goes through the
            // retry helper, and the stream is the lease the caller disposes.
            lease = new(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return Task.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
        return lease!;
    }

    internal static async Task<Dictionary<string, string>> HashSourcesAsync(
        ProjectState project,
        CancellationToken cancellationToken)
    {
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each distinct path is hashed once, compared case-insensitively like the dictionary keys;
        // a project with no candidates yields an empty dictionary.
        foreach (var source in project.Candidates.Select(value => value.File.FullPath)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            await TransientFileOperation.RetryAsync(async () =>
            {
                await using var stream = new FileStream(
                    source,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    128 * 1024,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                // Values are uppercase hex SHA-256 digests of the full file content.
                hashes[source] = Convert.ToHexString(
                    await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            }, cancellationToken).ConfigureAwait(false);
        return hashes;
    }
}

public sealed record CommercialEarnedOutput(
    ProjectState Snapshot,
    CommercialUsageLease Lease);
