using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// A device activation or proof failure; ServerStateChanged tells that the server already acted.
/// </summary>
public sealed class DeviceProofException : Exception
{
    public DeviceProofException(string publicCode, bool serverStateChanged = false, Exception? innerException = null)
        : base(publicCode, innerException)
    {
        PublicCode = publicCode;
        ServerStateChanged = serverStateChanged;
    }

    public string PublicCode { get; }
    public bool ServerStateChanged { get; }
}

/// <summary>
/// Binds gateway requests to the device key: each proof signs the kind, method, absolute target,
/// body digest, token digests, time and a fresh nonce, so a captured bearer token is useless
/// without the non-exportable key.
/// </summary>
public sealed class DeviceProofProtocol : IDisposable
{
    private readonly IDeviceIdentity _identity;
    private readonly bool _ownsIdentity;
    private bool _disposed;

    public DeviceProofProtocol(IDeviceIdentity identity, bool ownsIdentity)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _ownsIdentity = ownsIdentity;
    }

    public DevicePublicIdentity PublicIdentity
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _identity.PublicIdentity;
        }
    }

    public static HttpRequestMessage CreateJsonRequest(HttpMethod method, string path, object body)
        => new(method, path)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body))
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } }
            }
        };

    /// <summary>Signs a throw-away payload so an unusable private key fails before any network call.</summary>
    public void VerifyLocalPrivateKeyPreflight()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var signature = _identity.Sign(RandomNumberGenerator.GetBytes(32));
        if (signature.Length != 64)
            throw new DeviceIdentityException("device_private_key_unavailable");
        CryptographicOperations.ZeroMemory(signature);
    }

    /// <summary>
    /// Registers this device's public key for the session's account. The server must answer with
    /// this device id as active.
    /// </summary>
    public async Task ActivateAsync(HttpClient http, string accessToken, CancellationToken token)
    {
        var identity = PublicIdentity;
        using var request = CreateJsonRequest(HttpMethod.Post, "api/devices/activate", new
        {
            deviceId = identity.DeviceId,
            deviceKeyAlgorithm = identity.Algorithm,
            devicePublicKeySpki = identity.PublicKeySpki
        });
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        await AttachAsync(http, request, DeviceProofKind.Activate, accessToken, null, token).ConfigureAwait(false);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        JsonDocument document;
        try { document = await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false); }
        catch (AuthenticationUiException error) { throw new DeviceProofException(error.PublicCode, error.ServerStateChanged); }
        using (document)
        {
            var root = document.RootElement;
            if (!root.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String ||
                status.GetString() != "active" ||
                !root.TryGetProperty("deviceId", out var deviceId) || deviceId.ValueKind != JsonValueKind.String ||
                deviceId.GetString() != identity.DeviceId)
                throw new DeviceProofException("device_not_authorized");
        }
    }

    /// <summary>
    /// Adds the device id and a signature over the finished request. Call after the body and the
    /// Authorization header are set; the request target is resolved against the client's base
    /// address, so a relative path signs the same absolute URI the server receives.
    /// </summary>
    public async Task AttachAsync(HttpClient http, HttpRequestMessage request, DeviceProofKind kind,
        string accessToken, string? refreshToken, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var target = request.RequestUri is { IsAbsoluteUri: true } absolute
            ? absolute
            : new Uri(http.BaseAddress ?? throw new DeviceProofException("device_not_authorized"),
                request.RequestUri?.OriginalString ?? string.Empty);
        var body = request.Content is null
            ? []
            : await request.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        var identity = PublicIdentity;
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var canonical = string.Join('\n',
            "mepx-device-proof-v1",
            kind.ToString().ToLowerInvariant(),
            request.Method.Method,
            target.GetLeftPart(UriPartial.Query),
            Digest(body),
            Digest(Encoding.UTF8.GetBytes(accessToken ?? string.Empty)),
            refreshToken is null ? string.Empty : Digest(Encoding.UTF8.GetBytes(refreshToken)),
            identity.DeviceId,
            timestamp,
            nonce);
        var payload = Encoding.UTF8.GetBytes(canonical);
        byte[] signature;
        try { signature = _identity.Sign(payload); }
        finally { CryptographicOperations.ZeroMemory(payload); }
        request.Headers.Remove("X-Device-Id");
        request.Headers.Remove("X-Device-Proof");
        request.Headers.Remove("X-Device-Proof-Timestamp");
        request.Headers.Remove("X-Device-Proof-Nonce");
        request.Headers.TryAddWithoutValidation("X-Device-Id", identity.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Device-Proof-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-Device-Proof-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-Device-Proof", Base64Url.Encode(signature));
        CryptographicOperations.ZeroMemory(signature);
    }

    private static string Digest(byte[] value) => Base64Url.Encode(SHA256.HashData(value));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ownsIdentity && _identity is IDisposable disposable) disposable.Dispose();
    }
}
