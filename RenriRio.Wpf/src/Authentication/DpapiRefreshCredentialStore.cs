/*
 * Stores a single refresh credential as a file encrypted with Windows DPAPI for the current user,
 * and reads, replaces or deletes it. Each public operation holds one semaphore, so reads, writes
 * and deletes on an instance run one at a time. A write validates the credential, packs it into a
 * little-endian binary layout, encrypts it and moves it into place from a temporary file. A read
 * decrypts, parses and revalidates it, deleting the file when decryption fails or the layout
 * checks reject it. Plaintext and ciphertext buffers are zeroed after use.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Each instance owns its semaphore and must be disposed to release it.
/// </summary>
public sealed class DpapiRefreshCredentialStore : IRefreshCredentialStore, IDisposable
{
    /// <summary>
    /// Every serialized payload starts with these bytes, and Deserialize rejects any decrypted
    /// payload that does not.
    /// </summary>
    private static readonly byte[] Magic = "MEPXAUTH"u8.ToArray();
    /// <summary>
    /// Default DPAPI entropy; Unprotect succeeds only with the entropy that Protect used, so stored
    /// blobs are tied to this value.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MEP RalviNo refresh credential v1");
    private const int FormatVersion = 1;
    /// <summary>
    /// ReadAsync returns null without reading or deleting any file outside 1 to 65,536 bytes.
    /// </summary>
    private const int MaximumProtectedBytes = 64 * 1024;

    /// <summary>
    /// Serializes operations on this instance only; it does not coordinate separate instances or
    /// processes that share the file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly byte[] _entropy;
    private bool _disposed;

    public DpapiRefreshCredentialStore(string? credentialPath = null, string? environmentBinding = null)
    {
        // A binding must be 1 to 128 characters with no control characters; null means no binding,
        // which differs from every accepted binding.
        if (environmentBinding is not null && (environmentBinding.Length is < 1 or > 128 || environmentBinding.Any(char.IsControl)))
        {
            throw new ArgumentException("Invalid credential environment.", nameof(environmentBinding));
        }

        // Appending the binding changes the entropy, so a file written under one binding, or none,
        // fails to decrypt under another, and ReadAsync then deletes it.
        _entropy = environmentBinding is null
            ? Entropy
            : Encoding.UTF8.GetBytes("MEP RalviNo refresh credential v1|" + environmentBinding);

        // A null or blank path falls back to a fixed file under the user's local application data
        // folder; any other path is made absolute.
        CredentialPath = string.IsNullOrWhiteSpace(credentialPath)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Sample Engineering",
                "MEP RalviNo",
                "Authentication",
                "refresh-session.v1.bin")
            : Path.GetFullPath(credentialPath);
    }

    public string CredentialPath { get; }

    public async Task<StoredRefreshCredential?> ReadAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // WaitAsync is outside the try, so the finally releases the gate only after it was
        // acquired; a cancelled wait throws and releases nothing.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        byte[]? clearBytes = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = new FileInfo(CredentialPath);
            // A missing file, a reparse point or a size outside the bounds yields null and leaves
            // the file untouched.
            if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                file.Length is < 1 or > MaximumProtectedBytes)
            {
                return null;
            }

            var protectedBytes = await File.ReadAllBytesAsync(CredentialPath, cancellationToken).ConfigureAwait(false);
            try
            {
                // CurrentUser scope and _entropy must match the values used when writing, or
                // Unprotect throws CryptographicException.
                clearBytes = ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }

            // Layout faults raise InvalidDataException, which the catch below turns into deletion
            // and a null result.
            return Deserialize(clearBytes);
        }
        catch (Exception exception) when (exception is FileNotFoundException or CryptographicException or InvalidDataException)
        {
            // Never distinguish between corrupt, edited, legacy or wrong-user data.
            try { DeleteCore(); } catch (Exception deleteException) when (deleteException is IOException or UnauthorizedAccessException) { }
            return null;
        }
        finally
        {
            // clearBytes stays null when Unprotect throws, so only a buffer that was actually
            // decrypted is zeroed.
            if (clearBytes is not null)
            {
                CryptographicOperations.ZeroMemory(clearBytes);
            }

            _gate.Release();
        }
    }

    public async Task WriteAsync(StoredRefreshCredential credential, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ThrowIfDisposed();
        // Validation runs before the gate, so an invalid credential throws ArgumentException
        // without waiting and without touching the file.
        Validate(credential);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        byte[]? clearBytes = null;
        byte[]? protectedBytes = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            clearBytes = Serialize(credential);
            protectedBytes = ProtectedData.Protect(clearBytes, _entropy, DataProtectionScope.CurrentUser);
            var directory = Path.GetDirectoryName(CredentialPath)
                ?? throw new InvalidOperationException("The secure credential path has no parent directory.");
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target directory, so the move below is a rename on
            // the same volume; the random suffix keeps writers from colliding.
            temporaryPath = Path.Combine(directory, $".{Path.GetFileName(CredentialPath)}.{Guid.NewGuid():N}.tmp");
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, CredentialPath, overwrite: true);
            // Cleared after the move so the finally does not delete what is now the credential
            // file.
            temporaryPath = null;
            File.SetAttributes(CredentialPath, File.GetAttributes(CredentialPath) | FileAttributes.Hidden);
        }
        finally
        {
            // Non-null only when writing or moving failed; the leftover temporary file is removed
            // on a best-effort basis.
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }

            if (clearBytes is not null)
            {
                CryptographicOperations.ZeroMemory(clearBytes);
            }

            if (protectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }

            _gate.Release();
        }
    }

    public async Task DeleteAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            DeleteCore();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void DeleteCore()
    {
        if (!File.Exists(CredentialPath))
        {
            return;
        }

        // Resetting the attributes clears read-only, which would otherwise make File.Delete throw.
        File.SetAttributes(CredentialPath, FileAttributes.Normal);
        File.Delete(CredentialPath);
    }

    private static byte[] Serialize(StoredRefreshCredential credential)
    {
        var refreshTokenBytes = Encoding.UTF8.GetBytes(credential.RefreshToken);
        var deviceIdBytes = Encoding.UTF8.GetBytes(credential.DeviceId);
        try
        {
            // Magic, then int32 version, then int64 expiry in Unix milliseconds, then two UTF-8
            // strings each preceded by an int32 length, all little-endian. With the 43-byte token
            // and device id that Deserialize requires, the total is 8+4+8+4+43+4+43 = 114 bytes.
            var output = new byte[Magic.Length + 4 + 8 + 4 + refreshTokenBytes.Length + 4 + deviceIdBytes.Length];
            var offset = 0;
            Magic.CopyTo(output, offset);
            offset += Magic.Length;
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), FormatVersion);
            offset += 4;
            BinaryPrimitives.WriteInt64LittleEndian(output.AsSpan(offset), credential.RefreshExpiresAt.ToUnixTimeMilliseconds());
            offset += 8;
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), refreshTokenBytes.Length);
            offset += 4;
            refreshTokenBytes.CopyTo(output, offset);
            offset += refreshTokenBytes.Length;
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(offset), deviceIdBytes.Length);
            offset += 4;
            deviceIdBytes.CopyTo(output, offset);
            return output;
        }
        finally
        {
            // The intermediate encodings are zeroed here; zeroing the returned array is left to
            // the caller.
            CryptographicOperations.ZeroMemory(refreshTokenBytes);
            CryptographicOperations.ZeroMemory(deviceIdBytes);
        }
    }

    private static StoredRefreshCredential Deserialize(byte[] payload)
    {
        // The smallest header is magic, version, expiry and two length prefixes, 8+4+8+8 = 28
        // bytes, and it is checked before any field is read.
        if (payload.Length < Magic.Length + 4 + 8 + 8 ||
            !payload.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("Unsupported secure credential payload.");
        }

        var offset = Magic.Length;
        if (ReadInt32(payload, ref offset) != FormatVersion)
        {
            throw new InvalidDataException("Unsupported secure credential version.");
        }

        var expiresAtMilliseconds = ReadInt64(payload, ref offset);
        // Each string must be exactly 43 bytes, so a valid payload ends at offset 114.
        var refreshToken = ReadString(payload, ref offset, 43, 43);
        var deviceId = ReadString(payload, ref offset, 43, 43);
        // Bytes left after the device id are rejected, so the payload must be consumed exactly.
        if (offset != payload.Length || !AuthenticationDeviceId.IsValid(deviceId))
        {
            throw new InvalidDataException("Invalid secure credential payload.");
        }

        DateTimeOffset expiresAt;
        try
        {
            // FromUnixTimeMilliseconds throws for values outside the DateTimeOffset range, and
            // that is mapped to InvalidDataException like the other layout faults.
            expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(expiresAtMilliseconds);
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException("Invalid secure credential expiry.", exception);
        }

        var credential = new StoredRefreshCredential(refreshToken, expiresAt, deviceId);
        // Data read back must pass the same token, device and expiry rules that WriteAsync
        // enforces.
        Validate(credential);
        return credential;
    }

    private static int ReadInt32(byte[] payload, ref int offset)
    {
        // Comparing against Length - 4, rather than adding 4 to offset, means the check cannot
        // overflow.
        if (offset > payload.Length - 4)
        {
            throw new InvalidDataException("Truncated secure credential payload.");
        }

        var value = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(offset, 4));
        offset += 4;
        return value;
    }

    private static long ReadInt64(byte[] payload, ref int offset)
    {
        if (offset > payload.Length - 8)
        {
            throw new InvalidDataException("Truncated secure credential payload.");
        }

        var value = BinaryPrimitives.ReadInt64LittleEndian(payload.AsSpan(offset, 8));
        offset += 8;
        return value;
    }

    private static string ReadString(byte[] payload, ref int offset, int minimumBytes, int maximumBytes)
    {
        var length = ReadInt32(payload, ref offset);
        // Because length is at least minimumBytes it is non-negative, and the bounds check avoids
        // overflow in the same way ReadInt32 does.
        if (length < minimumBytes || length > maximumBytes || offset > payload.Length - length)
        {
            throw new InvalidDataException("Invalid secure credential field length.");
        }

        string value;
        try
        {
            // The strict encoder throws DecoderFallbackException on malformed UTF-8 instead of
            // substituting replacement characters.
            value = new UTF8Encoding(false, true).GetString(payload, offset, length);
        }
        catch (DecoderFallbackException)
        {
            throw;
        }

        offset += length;
        return value;
    }

    private static void Validate(StoredRefreshCredential credential)
    {
        // The token must be exactly 43 characters drawn from ASCII letters, digits, '-' and '_'.
        // The expiry must be after the Unix epoch, so the serialized milliseconds are positive.
        if (credential.RefreshToken is not { Length: 43 } ||
            credential.RefreshToken.Any(static character => char.IsAsciiLetterOrDigit(character) is not true &&
                                                            character is not '-' and not '_') ||
            !AuthenticationDeviceId.IsValid(credential.DeviceId) ||
            credential.RefreshExpiresAt <= DateTimeOffset.UnixEpoch)
        {
            throw new ArgumentException("The refresh credential is invalid.", nameof(credential));
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose()
    {
        // Repeated calls do nothing; after disposal the public methods throw
        // ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _gate.Dispose();
    }
}
