/*
 * Saves snapshots to disk, encrypted, and reads them back. Each snapshot is written to its own
 * file beside the journal path, named from a fresh Guid. SaveAsync serializes it to JSON, gzips
 * that and encrypts it with a new AES key and IV, then returns a reference holding the key, IV,
 * byte length and SHA-256 digest. OpenAsync needs that reference to verify and decrypt the file.
 * Retire deletes one snapshot, and RetireAbandoned sweeps old leftovers.
 */
#nullable enable
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenriRio.Wpf.CommercialAccess;

internal sealed class CommercialOutputSnapshotStore
{
    private readonly string root;

    public CommercialOutputSnapshotStore(string journalPath)
    {
        this.root = journalPath;
    }

    /// <summary>
    /// For a journal at "a/j.json" this yields "a/j.json.&lt;32 hex digits&gt;.snapshot", which is
    /// the shape RetireAbandoned parses.
    /// </summary>
    private string Location(Guid id)
    {
        return this.root + "." + id.ToString("N") + ".snapshot";
    }

    internal async Task<CommercialSnapshotReference> SaveAsync(
        CommercialOutputSnapshot snapshot, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.root)!);
        var id = Guid.NewGuid();
        var destination = this.Location(id);
        var pending = destination + ".tmp";
        // The key and IV exist only in the returned reference, so the caller must keep them or the
        // file can never be decrypted.
        using var cipher = Aes.Create();
        cipher.GenerateKey();
        cipher.GenerateIV();
        try
        {
            await using (var file = new FileStream(
                pending, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                using (var encryptor = cipher.CreateEncryptor())
                await using (var encrypted = new CryptoStream(file, encryptor, CryptoStreamMode.Write, true))
                {
                    // The gzip stream is disposed before the final block is flushed, so its
                    // trailer is encrypted inside the padded ciphertext.
                    await using (var zip = new GZipStream(encrypted, CompressionLevel.Fastest, true))
                        await JsonSerializer.SerializeAsync(zip, snapshot, cancellationToken: token).ConfigureAwait(false);
                    await encrypted.FlushFinalBlockAsync(token).ConfigureAwait(false);
                }
                // The ciphertext is forced to disk and the stream is rewound so the digest covers
                // exactly the bytes that were written.
                file.Flush(true);
                file.Position = 0;
                var digest = await SHA256.HashDataAsync(file, token).ConfigureAwait(false);
                var reference = new CommercialSnapshotReference(id, cipher.Key, cipher.IV, file.Length, digest);
                // The stream was opened with FileShare.None, so it is closed before the rename.
                // Cancellation is checked one last time before the file becomes visible.
                await file.DisposeAsync().ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                File.Move(pending, destination);
                return reference;
            }
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only removes partial
            // output left by a failure or cancellation.
            DeleteIfPresent(pending);
        }
    }

    internal async Task<CommercialOutputSnapshot> OpenAsync(
        CommercialSnapshotReference reference, CancellationToken token)
    {
        var path = this.Location(reference.Id);
        // The length checks match an AES-256 key, a 16-byte AES IV and a SHA-256 digest. A reparse
        // point at the path is rejected.
        if (reference.Id == Guid.Empty ||
            reference.Key is null || reference.Key.Length != 32 ||
            reference.IV is null || reference.IV.Length != 16 ||
            reference.Sha256 is null || reference.Sha256.Length != 32 ||
            reference.Bytes <= 0 ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Invalid protected output snapshot reference.");
        await using var file = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Length and digest are verified in fixed time before any decryption, and the stream is
        // then rewound to read from the start.
        if (file.Length != reference.Bytes ||
            !CryptographicOperations.FixedTimeEquals(
                await SHA256.HashDataAsync(file, token).ConfigureAwait(false), reference.Sha256))
            throw new InvalidDataException(
                "The protected output snapshot failed integrity verification.");
        file.Position = 0;
        using var cipher = Aes.Create();
        using var decryptor = cipher.CreateDecryptor(reference.Key, reference.IV);
        await using var decrypted = new CryptoStream(file, decryptor, CryptoStreamMode.Read, true);
        await using var zip = new GZipStream(decrypted, CompressionMode.Decompress);
        // A JSON literal null deserializes to null and is turned into an error here.
        return await JsonSerializer.DeserializeAsync<CommercialOutputSnapshot>(zip, cancellationToken: token).ConfigureAwait(false)
            ?? throw new InvalidDataException(
                "The protected output snapshot is empty.");
    }

    internal void RetireAbandoned(Guid? current, Guid? prepared)
    {
        var directory = Path.GetDirectoryName(this.root)!;
        var prefix = Path.GetFileName(this.root) + ".";
        // Only files last written more than a day ago are touched, and snapshots of the current or
        // prepared id are kept.
        var stale = DateTime.UtcNow.AddDays(-1);
        try
        {
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles(prefix + "*.snapshot*"))
            {
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    file.LastWriteTimeUtc >= stale) continue;
                var remainder = file.Name.AsSpan(prefix.Length);
                if (remainder.Length < 32 ||
                    !Guid.TryParseExact(remainder[..32], "N", out var id) ||
                    id == current || id == prepared)
                    continue;
                // Only exact ".snapshot" or ".snapshot.tmp" suffixes after the 32-digit Guid
                // qualify, so other files sharing the prefix survive.
                if (remainder[32..].SequenceEqual(".snapshot".AsSpan()) ||
                    remainder[32..].SequenceEqual(".snapshot.tmp".AsSpan()))
                    DeleteIfPresent(file.FullName);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    internal void Retire(CommercialSnapshotReference? reference)
    {
        if (reference is not null)
            DeleteIfPresent(this.Location(reference.Id));
    }

    private static void DeleteIfPresent(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
