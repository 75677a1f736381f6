using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Gateway session client: refresh, logout, device deactivation and the account profile. Every
/// request carries a device proof; redirects and cookies are off on the owned handler.
/// </summary>
public sealed class HttpAuthenticationClient : IAccountProfileClient, IDeviceAuthorizationClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly DeviceProofProtocol _proof;
    private readonly IDeviceIdentity _deviceIdentity;
    private bool _disposed;

    public HttpAuthenticationClient(Uri gatewayOrigin, IHumanVerificationProvider human,
        HttpMessageHandler? handler, IDeviceIdentity deviceIdentity)
    {
        ArgumentNullException.ThrowIfNull(gatewayOrigin);
        ArgumentNullException.ThrowIfNull(human);
        _deviceIdentity = deviceIdentity ?? throw new ArgumentNullException(nameof(deviceIdentity));
        // The proof owns the identity, so Dispose releases the key. The identity is also kept here
        // so deactivation can destroy it.
        _proof = new DeviceProofProtocol(deviceIdentity, ownsIdentity: true);
        // Redirects and cookies are turned off only on the default handler. A supplied handler is
        // used as given and is disposed together with the client.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
            disposeHandler: true)
        {
            // The relative "api/..." paths resolve against this origin, and AttachAsync signs that
            // resolved URI.
            BaseAddress = gatewayOrigin,
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>The version sent with sign-in and refresh: this assembly's version.</summary>
    public static string CurrentAppVersion =>
        typeof(HttpAuthenticationClient).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public async Task<AuthenticationSession> RefreshAsync(string refreshToken, string deviceId,
        string appVersion, CancellationToken token)
    {
        // The device ID is validated before any network call, and this throws if the client is
        // disposed.
        RequireThisDevice(deviceId);
        // Refresh sends an empty access token. No Authorization header is added, and the proof
        // digests an empty string.
        using var document = await SendAsync(HttpMethod.Post, "api/auth/refresh",
            new { refreshToken, deviceId, appVersion }, DeviceProofKind.Refresh, string.Empty, refreshToken, token)
            .ConfigureAwait(false);
        // Always false here. Whether to stay signed in is not decided by refresh.
        return ParseSession(document.RootElement, deviceId, keepSignedIn: false);
    }

    public async Task LogoutAsync(string accessToken, string refreshToken, string deviceId, CancellationToken token)
    {
        RequireThisDevice(deviceId);
        using var _ = await SendAsync(HttpMethod.Post, "api/auth/logout",
            new { refreshToken, deviceId }, DeviceProofKind.Proof, accessToken, refreshToken, token).ConfigureAwait(false);
    }

    /// <summary>
    /// After the server confirms the revocation the local key is destroyed; a local failure then is
    /// reported with ServerStateChanged, since the device is already gone remotely.
    /// </summary>
    public async Task DeactivateCurrentDeviceAsync(string accessToken, string deviceId, CancellationToken token)
    {
        RequireThisDevice(deviceId);
        // Only success matters. The response is disposed at once, and a failed request throws
        // before the key is touched.
        using (await SendAsync(HttpMethod.Post, "api/devices/deactivate", new { deviceId },
                   DeviceProofKind.Proof, accessToken, null, token).ConfigureAwait(false)) { }
        try { _deviceIdentity.DestroyAfterServerRevocation(); }
        catch (DeviceIdentityException) { throw new AuthenticationUiException("secure_storage_unavailable", serverStateChanged: true); }
    }

    public async Task<AuthenticatedUser> ReadProfileAsync(AuthenticationSession session, CancellationToken token)
    {
        using var document = await SendAsync(HttpMethod.Get, "api/account/profile", null,
            DeviceProofKind.Proof, session.AccessToken, null, token).ConfigureAwait(false);
        // A missing "user" property becomes service_unavailable through Shape.
        return Shape(() => ParseUser(document.RootElement.GetProperty("user")));
    }

    public async Task<AuthenticatedUser> SaveProfileAsync(AuthenticationSession session, AccountProfileEdit edit,
        CancellationToken token)
    {
        using var document = await SendAsync(HttpMethod.Put, "api/account/profile", new
        {
            fullName = edit.FullName,
            companyName = edit.CompanyName,
            jobTitle = edit.JobTitle,
            companyPhone = edit.CompanyPhone,
            companyAddress = edit.CompanyAddress,
            revision = edit.Revision
        }, DeviceProofKind.Proof, session.AccessToken, null, token).ConfigureAwait(false);
        return Shape(() => ParseUser(document.RootElement.GetProperty("user")));
    }

    /// <summary>
    /// Reads the gateway session document. Expiries are Unix milliseconds; a missing or mistyped
    /// field is reported as service_unavailable.
    /// </summary>
    public static AuthenticationSession ParseSession(JsonElement root, string deviceId, bool keepSignedIn)
        => Shape(() => new AuthenticationSession(
            root.GetProperty("accessToken").GetString()!,
            DateTimeOffset.FromUnixTimeMilliseconds(root.GetProperty("accessExpiresAt").GetInt64()),
            root.GetProperty("refreshToken").GetString()!,
            DateTimeOffset.FromUnixTimeMilliseconds(root.GetProperty("refreshExpiresAt").GetInt64()),
            deviceId,
            keepSignedIn,
            ParseUser(root.GetProperty("user")))
        {
            // Optional. A missing or non-string sessionId leaves it null instead of failing the
            // parse.
            SessionId = root.TryGetProperty("sessionId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null
        });

    private static AuthenticatedUser ParseUser(JsonElement user)
    {
        // A null value, or a property that is not a string, throws InvalidOperationException,
        // which Shape maps to service_unavailable.
        string Text(string name) => user.GetProperty(name).GetString() ?? throw new InvalidOperationException();
        string Optional(string name) =>
            user.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        return new AuthenticatedUser(Text("id"), Text("fullName"), Text("companyName"), Text("email"),
            Text("country"), Text("role"))
        {
            JobTitle = Optional("jobTitle"),
            CompanyPhone = Optional("companyPhone"),
            CompanyAddress = Optional("companyAddress"),
            ProfileRevision = user.TryGetProperty("profileRevision", out var revision) && revision.ValueKind == JsonValueKind.Number
                ? revision.GetInt64()
                : null
        };
    }

    /// <summary>
    /// Maps only JSON-shape and range failures to service_unavailable. Any other exception passes
    /// through.
    /// </summary>
    private static T Shape<T>(Func<T> read)
    {
        try { return read(); }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException
            or FormatException or ArgumentOutOfRangeException)
        {
            throw new AuthenticationUiException("service_unavailable");
        }
    }

    private void RequireThisDevice(string deviceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Base64Url.IsDigest(deviceId))
            throw new AuthenticationUiException("session_invalid");
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, DeviceProofKind kind,
        string accessToken, string? refreshToken, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var request = body is null ? new HttpRequestMessage(method, path) : DeviceProofProtocol.CreateJsonRequest(method, path, body);
        // An empty token means no Authorization header is sent.
        if (accessToken.Length != 0)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        try
        {
            await _proof.AttachAsync(_http, request, kind, accessToken, refreshToken, token).ConfigureAwait(false);
        }
        catch (DeviceIdentityException error) { throw new AuthenticationUiException(error.PublicCode); }
        // Only the headers are awaited here. SandboxResponse reads the body, and both the request
        // and the response are disposed after it returns.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        return await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing the proof also disposes the device identity, which it owns.
        _proof.Dispose();
        _http.Dispose();
    }
}
