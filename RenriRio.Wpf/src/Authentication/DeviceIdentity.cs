using System.IO;
using System.Security.Cryptography;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Public half of a device key: the id is the base64url SHA-256 of the SPKI.
/// </summary>
public sealed record DevicePublicIdentity(
    string DeviceId,
    string Algorithm,
    string PublicKeySpki,
    string KeyProvider,
    bool HardwareBacked);

/// <summary>
/// A signing key bound to this installation. Sign uses ES256 in IEEE P1363 form.
/// </summary>
public interface IDeviceIdentity
{
    DevicePublicIdentity PublicIdentity { get; }
    byte[] Sign(ReadOnlySpan<byte> payload);
    void DestroyAfterServerRevocation();
}

/// <summary>
/// A device key failure carrying only a public code; the message is the code itself.
/// </summary>
public sealed class DeviceIdentityException : CryptographicException
{
    public DeviceIdentityException(string publicCode, Exception? innerException = null)
        : base(publicCode, innerException)
    {
        PublicCode = publicCode;
    }

    public string PublicCode { get; }
}

/// <summary>
/// Opens (or, when allowed, creates) the Windows device key on first use, so constructing it never
/// touches the key store. Failures carry a short open context for the device-open diagnostics.
/// </summary>
public sealed class LazyWindowsDeviceIdentity : IDeviceIdentity, IDisposable
{
    private readonly object _gate = new();
    private readonly string _metadataPath;
    private readonly bool _required;
    private readonly bool _allowLegacyProductionMigration;
    private readonly string _environmentId;
    private readonly bool _installProtectedKey;
    private WindowsDeviceIdentity? _identity;
    private bool _disposed;

    public LazyWindowsDeviceIdentity(string metadataPath, bool required, bool allowLegacyProductionMigration,
        string environmentId, bool createPlaceholder, bool installProtectedKey)
    {
        _metadataPath = metadataPath;
        _required = required;
        _allowLegacyProductionMigration = allowLegacyProductionMigration;
        _environmentId = environmentId;
        _installProtectedKey = installProtectedKey && !createPlaceholder;
    }

    public DevicePublicIdentity PublicIdentity => Open().PublicIdentity;

    public byte[] Sign(ReadOnlySpan<byte> payload) => Open().Sign(payload);

    public void DestroyAfterServerRevocation()
    {
        lock (_gate)
        {
            var identity = Open();
            _identity = null;
            identity.DestroyAfterServerRevocation();
        }
    }

    private WindowsDeviceIdentity Open()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_identity is not null) return _identity;
            try
            {
                _identity = WindowsDeviceIdentity.OpenOrCreate(_metadataPath, _environmentId,
                    _allowLegacyProductionMigration, _installProtectedKey);
                return _identity;
            }
            catch (Exception error) when (error is DeviceIdentityException or PlatformNotSupportedException
                or CryptographicException or IOException or UnauthorizedAccessException)
            {
                var failure = error as DeviceIdentityException
                    ?? new DeviceIdentityException("device_identity_unavailable", error);
                failure.Data["SandboxDeviceOpenContext"] =
                    $"metadataPresent={File.Exists(_metadataPath)};required={_required};create={_installProtectedKey};environment={_environmentId}";
                throw failure;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _identity?.Dispose();
            _identity = null;
        }
    }
}
