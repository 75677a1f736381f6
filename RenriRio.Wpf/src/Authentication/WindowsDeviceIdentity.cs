/*
 * Keeps one ECDSA P-256 signing key per installation in Windows CNG, plus a small metadata file
 * that records which key to open and what its public identity must be. OpenOrCreate runs under a
 * process-wide lock. When no metadata file exists it creates a key, trying the platform crypto
 * provider before the software provider, and writes the metadata. Otherwise it reads the metadata,
 * opens the named key and checks that the key still yields the recorded device id, public key and
 * provider. The metadata is a length-prefixed binary record wrapped twice by DPAPI, per-user
 * inside per-machine, and an optional environment binding is hashed into both entropies. Sign
 * returns 64-byte signatures, DestroyAfterServerRevocation deletes the key and the file, and
 * Base64Url supplies the unpadded text form used for ids.
 */
using System.IO;
using System.Buffers.Binary;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace RenriRio.Wpf.Authentication;

public sealed class WindowsDeviceIdentity : IDeviceIdentity, IDisposable
{
    /// <summary>
    /// Written right after the marker; Deserialize rejects any other value, so changing this makes
    /// every existing file unreadable.
    /// </summary>
    private const int FormatVersion = 1;
    /// <summary>
    /// Bounds the DPAPI-wrapped file. ReadMetadata checks it before unprotecting and WriteMetadata
    /// after protecting, so anything written can be read back.
    /// </summary>
    private const int MaximumMetadataBytes = 16 * 1024;
    /// <summary>
    /// Largest payload Sign accepts; empty payloads are rejected as well.
    /// </summary>
    private const int MaximumPayloadBytes = 65536;
    /// <summary>
    /// Every serialized record must start with these 8 bytes, or Deserialize rejects it.
    /// </summary>
    private static readonly byte[] Magic = "MEPXDEV1"u8.ToArray();
    /// <summary>
    /// Entropy for the inner current-user DPAPI layer. Changing these bytes makes existing metadata
    /// fail to unprotect.
    /// </summary>
    private static readonly byte[] UserEntropy = Encoding.UTF8.GetBytes("MEP RalviNo device identity user binding v1");
    /// <summary>
    /// Entropy for the outer local-machine DPAPI layer, which wraps the user-layer output.
    /// </summary>
    private static readonly byte[] MachineEntropy = Encoding.UTF8.GetBytes("MEP RalviNo device identity machine binding v1");
    /// <summary>
    /// Static and shared by every instance, so within one process opening, creating, migrating and
    /// destroying never interleave on the metadata file.
    /// </summary>
    private static readonly object ProcessGate = new();
    private readonly CngKey _key;
    private readonly ECDsaCng _signer;
    private bool _disposed;

    /// <summary>
    /// Only ValidateKey calls this, and only after the key has passed its checks. The instance owns
    /// the key from then on and releases it in Dispose.
    /// </summary>
    private WindowsDeviceIdentity(CngKey key, string metadataPath, DevicePublicIdentity publicIdentity)
    {
        _key = key;
        _signer = new ECDsaCng(key);
        MetadataPath = metadataPath;
        PublicIdentity = publicIdentity;
    }

    public DevicePublicIdentity PublicIdentity { get; }
    public string MetadataPath { get; }

    public byte[] Sign(ReadOnlySpan<byte> payload)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Accepts 1 to 65536 bytes; both 0 and 65537 throw.
        if (payload.Length is <= 0 or > MaximumPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(payload));
        try
        {
            // The fixed-field format concatenates r and s, 32 bytes each for P-256, so any result
            // other than 64 bytes is zeroed and refused.
            var signature = _signer.SignData(payload, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (signature.Length != 64)
            {
                CryptographicOperations.ZeroMemory(signature);
                throw new DeviceIdentityException("device_identity_unavailable");
            }
            return signature;
        }
        catch (CryptographicException ex) when (ex is not DeviceIdentityException)
        {
            // Callers see cryptographic failures only as this single public code, with the cause
            // kept as the inner exception.
            throw new DeviceIdentityException("device_identity_unavailable", ex);
        }
    }

    /// <summary>Deletes this installation's key only after the authenticated server confirms revocation.</summary>
    public void DestroyAfterServerRevocation()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (ProcessGate)
        {
            // Each deletion step runs even if the other fails, so a key deletion error does not
            // leave the metadata file behind.
            Exception? failure = null;
            try { _key.Delete(); }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                failure = ex;
            }

            try { DeleteMetadata(MetadataPath); }
            catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
            {
                // Keeps the key deletion error when both steps fail, so the first failure is the
                // one reported.
                failure ??= ex;
            }
            // Runs before any throw, so the instance is unusable afterwards even when deletion
            // failed.
            Dispose();
            if (failure is not null)
                throw new DeviceIdentityException("secure_storage_unavailable", failure);
        }
    }

    /// <summary>
    /// Opens the key named by the metadata, or creates one when no metadata exists and creation is
    /// allowed. Metadata written under the unbound legacy entropy is rewritten under the
    /// environment binding.
    /// </summary>
    internal static WindowsDeviceIdentity OpenOrCreate(string metadataPath, string? environmentBinding, bool allowLegacyMigration, bool create)
    {
        // A missing file is checked inside the lock, so two threads in this process cannot both
        // create a key.
        lock (ProcessGate)
        {
            // An existing key without a metadata file is never searched for; the code either
            // creates a fresh key or fails with device_identity_unavailable.
            if (!File.Exists(metadataPath))
                return create
                    ? Create(metadataPath, preferHardware: true, allowSoftwareFallback: true, environmentBinding)
                    : throw new DeviceIdentityException("device_identity_unavailable");
            // Tries the environment-bound entropy first. A mismatched binding makes DPAPI fail,
            // which OpenExisting reports as device_identity_metadata_invalid and which can start
            // the migration below.
            try { return OpenExisting(metadataPath, environmentBinding); }
            catch (DeviceIdentityException error) when (allowLegacyMigration && environmentBinding is not null && error.PublicCode == "device_identity_metadata_invalid")
            {
                // Retries with the unbound entropy. If that also fails, its exception propagates
                // unchanged.
                var identity = OpenExisting(metadataPath, null);
                try
                {
                    var metadata = ReadMetadata(metadataPath, null);
                    // Deletes before writing because WriteMetadata moves with overwrite disabled
                    // and would throw while the old file exists.
                    DeleteMetadata(metadataPath);
                    // The folder already holds the file, so its access rules are not reset.
                    WriteMetadata(metadataPath, metadata, environmentBinding, directoryAlreadyPrivate: true);
                    return identity;
                }
                catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException or UnauthorizedAccessException)
                {
                    // Releases the opened key handle so a failed rewrite does not leak it.
                    identity.Dispose();
                    throw new DeviceIdentityException("device_identity_metadata_invalid", ex);
                }
            }
        }
    }

    /// <summary>
    /// Failures while reading the metadata become device_identity_metadata_invalid; failures while
    /// opening or checking the key become device_private_key_unavailable.
    /// </summary>
    private static WindowsDeviceIdentity OpenExisting(string metadataPath, string? environmentBinding)
    {
        DeviceIdentityMetadata metadata;
        try { metadata = ReadMetadata(metadataPath, environmentBinding); }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            throw new DeviceIdentityException("device_identity_metadata_invalid", ex);
        }
        CngKey? key = null;
        try
        {
            var provider = new CngProvider(metadata.Provider);
            key = CngKey.Open(metadata.KeyName, provider, CngKeyOpenOptions.None);
            // ValidateKey derives the device id, public key and provider again from the opened
            // key, so the stored values are checked rather than trusted.
            var identity = ValidateKey(key, metadataPath, metadata.CreatedAt);
            // FixedTimeEquals returns false when the lengths differ. Any mismatch means the file
            // names a key that is not the recorded one.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(identity.PublicIdentity.DeviceId), Encoding.ASCII.GetBytes(metadata.DeviceId))
                || !string.Equals(identity.PublicIdentity.PublicKeySpki, metadata.PublicKeySpki, StringComparison.Ordinal)
                || !string.Equals(identity.PublicIdentity.KeyProvider, metadata.Provider, StringComparison.Ordinal))
                throw new DeviceIdentityException("device_identity_metadata_invalid");
            // Hands ownership to the returned identity so the catch block cannot dispose the key
            // it now uses.
            key = null;
            return identity;
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
        {
            // Only the handle is released here; the persisted key is left in place.
            key?.Dispose();
            // A DeviceIdentityException already carrying a code is rethrown as it is.
            throw ex as DeviceIdentityException ?? new DeviceIdentityException("device_private_key_unavailable", ex);
        }
    }

    private static WindowsDeviceIdentity Create(string metadataPath, bool preferHardware, bool allowSoftwareFallback, string? environmentBinding)
    {
        // The order sets preference: the platform crypto provider first, then the software key
        // storage provider. OpenOrCreate enables both.
        var providers = new List<CngProvider>(2);
        if (preferHardware) providers.Add(CngProvider.MicrosoftPlatformCryptoProvider);
        if (allowSoftwareFallback) providers.Add(CngProvider.MicrosoftSoftwareKeyStorageProvider);
        if (providers.Count == 0) throw new DeviceIdentityException("device_identity_unavailable");

        Exception? lastFailure = null;
        // DistinctBy on the provider name makes sure no provider is tried twice.
        foreach (var candidateProvider in providers.DistinctBy(static value => value.Provider))
        {
            CngKey? candidate = null;
            try
            {
                // Each attempt uses a fresh random name, so creation never touches an existing
                // key.
                var keyName = $"MEPX-Device-{Guid.NewGuid():N}";
                // The key is not exportable, is for signing only and shows no UI. ValidateKey
                // requires the first two.
                candidate = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, new CngKeyCreationParameters
                {
                    Provider = candidateProvider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyCreationOptions = CngKeyCreationOptions.None,
                    KeyUsage = CngKeyUsages.Signing,
                    UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None)
                });
                // Captured once, so the identity and the written metadata carry the same time.
                var createdAt = DateTimeOffset.UtcNow;
                var identity = ValidateKey(candidate, metadataPath, createdAt);
                // Metadata is written only after validation. If the write fails, the catch deletes
                // the key just created so no unrecorded key remains.
                WriteMetadata(metadataPath, new DeviceIdentityMetadata(keyName, candidateProvider.Provider, identity.PublicIdentity.DeviceId, identity.PublicIdentity.PublicKeySpki, createdAt), environmentBinding);
                candidate = null;
                return identity;
            }
            catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or NotSupportedException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                lastFailure = ex;
                if (candidate is not null)
                {
                    try { candidate.Delete(); }
                    catch (Exception deleteFailure) when (deleteFailure is CryptographicException or IOException or UnauthorizedAccessException) { }
                    finally { candidate.Dispose(); }
                }
            }
        }
        // When every provider fails, the last error becomes the inner exception.
        throw new DeviceIdentityException("device_identity_unavailable", lastFailure ?? new CryptographicException());
    }

    private static WindowsDeviceIdentity ValidateKey(CngKey key, string metadataPath, DateTimeOffset createdAt)
    {
        // Rejects ephemeral keys, non-ECDSA keys, keys whose usage is anything other than exactly
        // Signing, and keys allowing any export or archiving.
        if (key.IsEphemeral || key.AlgorithmGroup != CngAlgorithmGroup.ECDsa
            || key.KeyUsage != CngKeyUsages.Signing
            || (key.ExportPolicy & (CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport | CngExportPolicies.AllowArchiving | CngExportPolicies.AllowPlaintextArchiving)) != 0)
            throw new DeviceIdentityException("device_private_key_unavailable");

        byte[]? publicKey;
        // A temporary wrapper, disposed before returning, used only to read the size and export
        // the public key.
        using (var ecdsa = new ECDsaCng(key))
        {
            if (ecdsa.KeySize != 256) throw new DeviceIdentityException("device_private_key_unavailable");
            publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        }
        try
        {
            // The device id is the SHA-256 of the SubjectPublicKeyInfo bytes. Its 32 bytes encode
            // to 43 characters, the exact length Deserialize and IsDigest require.
            var spki = Base64Url.Encode(publicKey);
            var deviceId = Base64Url.Encode(SHA256.HashData(publicKey));
            var provider = key.Provider.Provider;
            // The final flag is true only when the key lives in the platform crypto provider.
            return new(key, metadataPath, new(
                deviceId, "ES256", spki, provider,
                string.Equals(provider, CngProvider.MicrosoftPlatformCryptoProvider.Provider, StringComparison.Ordinal)));
        }
        finally { CryptographicOperations.ZeroMemory(publicKey); }
    }

    /// <summary>
    /// A null binding returns the unbound entropy unchanged. Otherwise the result is the 32-byte
    /// SHA-256 of the entropy followed by "|" and the binding, so each binding gives different
    /// entropy.
    /// </summary>
    private static byte[] ScopedEntropy(byte[] original, string? environmentBinding)
        => environmentBinding is null
            ? original
            : SHA256.HashData(original.Concat(Encoding.UTF8.GetBytes("|" + environmentBinding)).ToArray());

    private static DeviceIdentityMetadata ReadMetadata(string path, string? environmentBinding)
    {
        var protectedMachine = File.ReadAllBytes(path);
        // Rejects empty or oversized files before any DPAPI call.
        if (protectedMachine.Length is <= 0 or > MaximumMetadataBytes) throw new InvalidDataException("Invalid device identity metadata size.");
        byte[]? protectedUser = null;
        byte[]? plaintext = null;
        try
        {
            // Unwraps in the reverse order of WriteMetadata, machine layer first and then user
            // layer. Both must succeed for the same Windows user on the same machine.
            protectedUser = ProtectedData.Unprotect(protectedMachine, ScopedEntropy(MachineEntropy, environmentBinding), DataProtectionScope.LocalMachine);
            plaintext = ProtectedData.Unprotect(protectedUser, ScopedEntropy(UserEntropy, environmentBinding), DataProtectionScope.CurrentUser);
            return Deserialize(plaintext);
        }
        finally
        {
            // All intermediate buffers are cleared whether decoding succeeds or throws.
            CryptographicOperations.ZeroMemory(protectedMachine);
            if (protectedUser is not null) CryptographicOperations.ZeroMemory(protectedUser);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static void WriteMetadata(string path, DeviceIdentityMetadata metadata, string? environmentBinding, bool directoryAlreadyPrivate = false)
    {
        byte[]? plaintext = null;
        byte[]? protectedUser = null;
        byte[]? protectedMachine = null;
        string? temporary = null;
        try
        {
            plaintext = Serialize(metadata);
            // The user-scoped layer is inside the machine-scoped one, which is why ReadMetadata
            // unwraps the machine layer first.
            protectedUser = ProtectedData.Protect(plaintext, ScopedEntropy(UserEntropy, environmentBinding), DataProtectionScope.CurrentUser);
            protectedMachine = ProtectedData.Protect(protectedUser, ScopedEntropy(MachineEntropy, environmentBinding), DataProtectionScope.LocalMachine);
            if (protectedMachine.Length > MaximumMetadataBytes) throw new IOException("Device identity metadata exceeds its bound.");
            var folder = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Device identity metadata has no parent directory.");
            // Replaces the folder's access rules with one full-control rule for the current user
            // before any file is written into it.
            if (!directoryAlreadyPrivate) EnsurePrivateDirectory(folder);
            // The temporary file sits in the same folder, so the later move is a rename within one
            // volume. The random part keeps parallel writes from colliding.
            temporary = Path.Combine(folder, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            // CreateNew fails if the name already exists. WriteThrough and Flush(true) push the
            // bytes to disk before the rename.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedMachine);
                stream.Flush(true);
            }
            // Restricting the file before the move means it never appears at the final path with
            // broader permissions.
            RestrictToCurrentUser(temporary);
            // Overwrite is disabled, so an existing file makes this throw; callers reach here only
            // after finding no file or deleting it.
            File.Move(temporary, path, false);
            // Cleared so the finally block does not delete the file that was just moved.
            temporary = null;
            RestrictToCurrentUser(path);
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        finally
        {
            // Removes a leftover temporary file after a failure, ignoring errors so the original
            // exception is the one that surfaces.
            if (temporary is not null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (protectedUser is not null) CryptographicOperations.ZeroMemory(protectedUser);
            if (protectedMachine is not null) CryptographicOperations.ZeroMemory(protectedMachine);
        }
    }

    private static byte[] Serialize(DeviceIdentityMetadata metadata)
    {
        // Validates first so a record that Deserialize would reject is never written.
        ValidateMetadata(metadata);
        var keyName = Encoding.UTF8.GetBytes(metadata.KeyName);
        var provider = Encoding.UTF8.GetBytes(metadata.Provider);
        var deviceId = Encoding.ASCII.GetBytes(metadata.DeviceId);
        var publicKey = Encoding.ASCII.GetBytes(metadata.PublicKeySpki);
        try
        {
            // Layout: 8-byte marker, int32 version, int64 creation milliseconds, then four fields
            // each as an int32 length and its bytes, all little-endian. The fixed part is 8+4+8+16
            // = 36 bytes.
            var bytes = new byte[Magic.Length + 4 + 8 + 16 + keyName.Length + provider.Length + deviceId.Length + publicKey.Length];
            var offset = 0;
            Magic.CopyTo(bytes, offset); offset += Magic.Length;
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset), FormatVersion); offset += 4;
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(offset), metadata.CreatedAt.ToUnixTimeMilliseconds()); offset += 8;
            WriteBytes(bytes, ref offset, keyName);
            WriteBytes(bytes, ref offset, provider);
            WriteBytes(bytes, ref offset, deviceId);
            WriteBytes(bytes, ref offset, publicKey);
            return bytes;
        }
        finally
        {
            // The encoded field copies are cleared once they have been copied into the result.
            CryptographicOperations.ZeroMemory(keyName);
            CryptographicOperations.ZeroMemory(provider);
            CryptographicOperations.ZeroMemory(deviceId);
            CryptographicOperations.ZeroMemory(publicKey);
        }
    }

    private static DeviceIdentityMetadata Deserialize(byte[] value)
    {
        // Anything shorter than the 36-byte fixed part, or not starting with the marker, is
        // rejected.
        if (value.Length < Magic.Length + 4 + 8 + 16 || !value.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Unsupported device identity metadata.");
        var offset = Magic.Length;
        if (ReadInt32(value, ref offset) != FormatVersion) throw new InvalidDataException("Unsupported device identity metadata version.");
        var created = ReadInt64(value, ref offset);
        DateTimeOffset createdAt;
        // Out-of-range millisecond values are reported as InvalidDataException, as every other
        // format error is.
        try { createdAt = DateTimeOffset.FromUnixTimeMilliseconds(created); }
        catch (ArgumentOutOfRangeException ex) { throw new InvalidDataException("Invalid identity creation time.", ex); }
        // The order and bounds mirror Serialize. Key name and provider take 1 to 200 UTF-8 bytes,
        // the device id exactly 43 ASCII bytes and the public key 80 to 256 ASCII bytes.
        var metadata = new DeviceIdentityMetadata(
            ReadString(value, ref offset, minimum: 1, maximum: 200, encoding: Encoding.UTF8),
            ReadString(value, ref offset, minimum: 1, maximum: 200, encoding: Encoding.UTF8),
            ReadString(value, ref offset, minimum: 43, maximum: 43, encoding: Encoding.ASCII),
            ReadString(value, ref offset, minimum: 80, maximum: 256, encoding: Encoding.ASCII),
            createdAt);
        // Trailing bytes after the fourth field make the record invalid.
        if (offset != value.Length) throw new InvalidDataException("Trailing device identity metadata.");
        ValidateMetadata(metadata);
        return metadata;
    }

    private static void ValidateMetadata(DeviceIdentityMetadata metadata)
    {
        // Also enforces the base64url alphabet for the id and public key and a creation time
        // strictly after the Unix epoch, so a stored 0 is refused.
        if (metadata.KeyName.Length is < 1 or > 200 || metadata.KeyName.Any(char.IsControl)
            || metadata.Provider.Length is < 1 or > 200 || metadata.Provider.Any(char.IsControl)
            || !Base64Url.IsDigest(metadata.DeviceId)
            || metadata.PublicKeySpki.Length is < 80 or > 256
            || !Base64Url.IsValue(metadata.PublicKeySpki)
            || metadata.CreatedAt <= DateTimeOffset.UnixEpoch)
            throw new InvalidDataException("Invalid device identity metadata.");
    }

    private static void WriteBytes(byte[] destination, ref int offset, byte[] value)
    {
        // Writes a 4-byte little-endian length prefix, then the raw bytes.
        BinaryPrimitives.WriteInt32LittleEndian(destination.AsSpan(offset), value.Length); offset += 4;
        value.CopyTo(destination, offset); offset += value.Length;
    }

    private static int ReadInt32(byte[] source, ref int offset)
    {
        // Compares against Length - 4 instead of adding to offset, which avoids overflow. A buffer
        // shorter than 4 bytes also throws.
        if (offset > source.Length - 4) throw new InvalidDataException("Truncated device identity metadata.");
        var value = BinaryPrimitives.ReadInt32LittleEndian(source.AsSpan(offset, 4));
        offset += 4; return value;
    }

    private static long ReadInt64(byte[] source, ref int offset)
    {
        if (offset > source.Length - 8) throw new InvalidDataException("Truncated device identity metadata.");
        var value = BinaryPrimitives.ReadInt64LittleEndian(source.AsSpan(offset, 8));
        offset += 8; return value;
    }

    private static string ReadString(byte[] source, ref int offset, int minimum, int maximum, Encoding encoding)
    {
        var length = ReadInt32(source, ref offset);
        // A negative length fails the minimum check. The bounds test subtracts rather than adds,
        // so a huge length cannot overflow past the buffer.
        if (length < minimum || length > maximum || offset > source.Length - length)
            throw new InvalidDataException("Invalid device identity field.");
        // The offset moves forward only after a successful decode.
        try { var value = encoding.GetString(source, offset, length); offset += length; return value; }
        catch (DecoderFallbackException ex) { throw new InvalidDataException("Invalid device identity text.", ex); }
    }

    private static void EnsurePrivateDirectory(string folder)
    {
        // Creates the folder if needed, then replaces its access rules with a protected rule set.
        // Inherited rules are dropped, and the current user gets full control that passes down to
        // subfolders and files.
        Directory.CreateDirectory(folder);
        var identity = WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException("Current Windows user SID is unavailable.");
        var directoryInfo = new DirectoryInfo(folder);
        var directorySecurity = new DirectorySecurity();
        directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        directorySecurity.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        directoryInfo.SetAccessControl(directorySecurity);
    }

    private static void RestrictToCurrentUser(string path)
    {
        var identity = WindowsIdentity.GetCurrent().User ?? throw new UnauthorizedAccessException("Current Windows user SID is unavailable.");
        var security = new FileSecurity();
        // Makes the current user the owner, removes inherited rules and leaves full control for
        // that user only.
        security.SetOwner(identity);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));
        var info = new FileInfo(path);
        info.SetAccessControl(security);
    }

    private static void DeleteMetadata(string path)
    {
        // A missing file is not an error, which lets destruction and migration call this
        // unconditionally.
        if (!File.Exists(path)) return;
        // Clears Hidden and any read-only flag first, because File.Delete refuses read-only files.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    public void Dispose()
    {
        // A second call does nothing. The signer is released before the key it wraps.
        if (_disposed) return;
        _disposed = true;
        _signer.Dispose();
        _key.Dispose();
    }

    /// <summary>
    /// In-memory form of the metadata record; ValidateMetadata states its limits.
    /// </summary>
    private sealed record DeviceIdentityMetadata(string KeyName, string Provider, string DeviceId, string PublicKeySpki, DateTimeOffset CreatedAt);
}

public static class Base64Url
{
    /// <summary>
    /// Standard base64 with the '=' padding removed, '+' replaced by '-' and '/' replaced by '_'.
    /// For example, 32 bytes give 44 characters, one of them '=', so the result has 43.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> value)
        => Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string value)
    {
        if (!IsValue(value)) throw new FormatException("Invalid base64url value.");
        // Restores the padding from the length: 43 characters gives (4-3)%4 = 1 '=' and 44 gives
        // none.
        var padding = (4 - value.Length % 4) % 4;
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', padding));
    }

    public static bool IsDigest(string? value)
        => value is { Length: 43 } && IsValue(value);

    public static bool IsValue(string? value)
        => !string.IsNullOrEmpty(value)
            && value.All(character => character is >= 'A' and <= 'Z'
                or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
}
