/*
 * Turns each commercial call (catalogue, state, hosted orders, subscription cancel and metered
 * usage) into a gateway request through SendAsync. SendAsync fetches a bearer token from the
 * session source and attaches a device proof when an identity was supplied. It also maps
 * authentication, device and transport failures to CommercialAccessException codes. Read
 * deserializes each successful JSON body and reports any shape mismatch as service_unavailable,
 * while state and hosted orders get extra checks before they are returned. Once Dispose has run,
 * every later call throws ObjectDisposedException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriRio.Wpf.Authentication;

namespace RenriRio.Wpf.CommercialAccess;

/// <summary>
/// Commercial access over the gateway. Every call carries the session's access token and a device
/// proof; the server is the only authority for access, catalogue, orders and metered usage, and a
/// state the snapshot rules do not accept is refused rather than trusted.
/// </summary>
public sealed class HttpCommercialAccessApiClient : ICommercialAccessApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; enums travel as camelCase
    /// strings, and an integer enum value fails deserialization, which Read reports as
    /// service_unavailable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) }
    };
    private readonly HttpClient _http;
    /// <summary>
    /// When null, IsConfigured is false and every call fails with session_invalid before any
    /// network traffic.
    /// </summary>
    private readonly ICommercialSessionSource? _sessions;
    private readonly DeviceProofProtocol? _proof;
    /// <summary>
    /// When set, CreateHostedOrderAsync refuses before sending anything.
    /// </summary>
    private readonly bool _internalAcceptanceOnly;
    /// <summary>
    /// Written over the ValidatedProductionOwner flag of every state snapshot, so the value the
    /// server sends for it is never kept.
    /// </summary>
    private readonly bool _productionOwner;
    /// <summary>
    /// Compared by scheme, host and port only, through GetLeftPart(UriPartial.Authority).
    /// </summary>
    private readonly Uri? _checkoutOrigin;
    private bool _disposed;

    public HttpCommercialAccessApiClient(
        Uri baseAddress,
        ICommercialSessionSource? sessions,
        HttpMessageHandler? handler = null,
        IDeviceIdentity? deviceIdentity = null,
        bool internalAcceptanceOnly = false,
        bool productionOwner = false,
        CustomerProductionConfigurationCandidate? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(baseAddress);
        _sessions = sessions;
        // Without a device identity no proof is attached; the protocol created here is disposed in
        // Dispose.
        _proof = deviceIdentity is null ? null : new DeviceProofProtocol(deviceIdentity, ownsIdentity: true);
        _internalAcceptanceOnly = internalAcceptanceOnly;
        _productionOwner = productionOwner;
        // A relative or malformed checkout origin makes the Uri constructor throw, so a bad
        // configuration fails at construction rather than at checkout.
        _checkoutOrigin = configuration is null ? null : new Uri(configuration.CheckoutOrigin);
        // The default handler neither follows redirects nor keeps cookies, so a 3xx answer reaches
        // SendAsync as a non-success status and becomes an error code; a supplied handler is left
        // undisposed by the client.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
            disposeHandler: handler is null)
        {
            // The request paths have no leading slash, so they resolve under the base path, which
            // should therefore end in a slash, or its last segment is replaced.
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// False after Dispose or when no session source was given.
    /// </summary>
    public bool IsConfigured => !_disposed && _sessions is not null;

    public async Task<CommercialCatalog> GetCatalogAsync(CancellationToken cancellationToken)
        => Read<CommercialCatalog>(await SendAsync(HttpMethod.Get, "api/commercial/catalog", null, cancellationToken).ConfigureAwait(false));

    public async Task<CommercialAccessSnapshot> GetStateAsync(CancellationToken cancellationToken)
    {
        var snapshot = Read<CommercialAccessSnapshot>(
            await SendAsync(HttpMethod.Get, "api/commercial/state", null, cancellationToken).ConfigureAwait(false));
        // Only the production owner gateway can vouch for internal owner access.
        if (snapshot.Authority is { } authority)
            snapshot = snapshot with { Authority = authority with { ValidatedProductionOwner = _productionOwner } };
        // Runs after the owner flag is replaced, so the verdict reflects this client's own
        // production-owner setting.
        if (!CommercialAccessSnapshotSemantics.IsAuthoritative(snapshot))
            throw new CommercialAccessException("service_unavailable");
        // The observation time is the local UTC clock at receipt, replacing whatever the body
        // carried.
        return snapshot with { ServerObservedAt = DateTimeOffset.UtcNow };
    }

    /// <summary>
    /// This overload always sends autoRenew as false.
    /// </summary>
    public Task<CommercialHostedOrder> CreateHostedOrderAsync(CommercialOrderKind kind, string locale,
        string idempotencyKey, CancellationToken cancellationToken)
        => CreateHostedOrderAsync(kind, locale, idempotencyKey, false, cancellationToken);

    public async Task<CommercialHostedOrder> CreateHostedOrderAsync(CommercialOrderKind kind, string locale,
        string idempotencyKey, bool autoRenew, CancellationToken cancellationToken)
    {
        // Internal acceptance builds never create payments.
        if (_internalAcceptanceOnly)
            throw new CommercialAccessException("payment_unavailable");
        // The kind goes through the same camelCase enum converter the response uses, so the echoed
        // kind compared below matches on the same spelling.
        var order = Read<CommercialHostedOrder>(await SendAsync(HttpMethod.Post, "api/commercial/orders",
            new { kind = JsonSerializer.SerializeToElement(kind, Json), locale, idempotencyKey, autoRenew }, cancellationToken).ConfigureAwait(false));
        // The hosted page must be https and, for a customer binding, on the approved checkout origin.
        if (order.Kind != kind || order.HostedUri is not { IsAbsoluteUri: true } hosted ||
            hosted.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(hosted.UserInfo) ||
            (_checkoutOrigin is not null && !string.Equals(hosted.GetLeftPart(UriPartial.Authority),
                _checkoutOrigin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)))
            throw new CommercialAccessException("payment_unavailable");
        // Reached only when the echoed kind matches, the URI is absolute https without user info,
        // and the authority matches when an origin is configured; every failure shares
        // payment_unavailable.
        return order;
    }

    /// <summary>
    /// The id is escaped as one segment, so a slash or question mark inside it stays part of the id
    /// instead of changing the path.
    /// </summary>
    public async Task<CommercialOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken cancellationToken)
        => Read<CommercialOrderStatus>(await SendAsync(HttpMethod.Get,
            "api/commercial/orders/" + Uri.EscapeDataString(orderId), null, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The parsed body is disposed unread; success or the thrown error code is the whole result.
    /// </summary>
    public async Task CancelSubscriptionAsync(string idempotencyKey, CancellationToken cancellationToken)
        => (await SendAsync(HttpMethod.Post, "api/commercial/subscription/cancel", new { idempotencyKey },
            cancellationToken).ConfigureAwait(false)).Dispose();

    /// <summary>
    /// The begin calls share one endpoint; the overloads below fix the meter name and add project
    /// fields.
    /// </summary>
    public async Task<CommercialUsageAuthorization> BeginUsageAsync(string meter, string sourceRevision,
        string idempotencyKey, CancellationToken cancellationToken)
        => Read<CommercialUsageAuthorization>(await SendAsync(HttpMethod.Post, "api/commercial/usage/begin",
            new { meter, sourceRevision, idempotencyKey }, cancellationToken).ConfigureAwait(false));

    public async Task<CommercialUsageAuthorization> BeginQuickDropUsageAsync(string sourceRevision, string idempotencyKey,
        CancellationToken cancellationToken)
        => Read<CommercialUsageAuthorization>(await SendAsync(HttpMethod.Post, "api/commercial/usage/begin",
            new { meter = "quick_drop", sourceRevision, idempotencyKey }, cancellationToken).ConfigureAwait(false));

    public async Task<CommercialUsageAuthorization> BeginProjectUsageAsync(string sourceRevision, Guid projectId,
        bool quickDrop, string idempotencyKey, CancellationToken cancellationToken)
        => Read<CommercialUsageAuthorization>(await SendAsync(HttpMethod.Post, "api/commercial/usage/begin",
            new { meter = "processing", sourceRevision, projectId, quickDrop, idempotencyKey }, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Uses its own endpoint and carries the processing token alongside the project and revision.
    /// </summary>
    public async Task<CommercialUsageAuthorization> BeginEarnedOutputAsync(string sourceRevision, Guid projectId,
        string processingToken, string idempotencyKey, CancellationToken cancellationToken)
        => Read<CommercialUsageAuthorization>(await SendAsync(HttpMethod.Post, "api/commercial/usage/earned-output",
            new { sourceRevision, projectId, processingToken, idempotencyKey }, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Like cancel, only success or failure matters here.
    /// </summary>
    public async Task ArmUsageAsync(string operationToken, CancellationToken cancellationToken)
        => (await SendAsync(HttpMethod.Post, "api/commercial/usage/arm", new { operationToken },
            cancellationToken).ConfigureAwait(false)).Dispose();

    public async Task<CommercialUsageCompletion> CompleteUsageAsync(string operationToken, string outcome,
        CancellationToken cancellationToken)
        => Read<CommercialUsageCompletion>(await SendAsync(HttpMethod.Post, "api/commercial/usage/complete",
            new { operationToken, outcome }, cancellationToken).ConfigureAwait(false));

    private static T Read<T>(JsonDocument document)
    {
        // Read owns the document and disposes it on every path; a JSON null root deserializes to
        // null and is turned into JsonException, so it also becomes service_unavailable.
        using (document)
        {
            try { return document.RootElement.Deserialize<T>(Json) ?? throw new JsonException(); }
            catch (Exception error) when (error is JsonException or NotSupportedException or ArgumentException)
            {
                throw new CommercialAccessException("service_unavailable");
            }
        }
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A missing session source fails before any token is requested.
        var sessions = _sessions ?? throw new CommercialAccessException("session_invalid");
        // Authentication and device failures keep their public code; HttpRequestException and a
        // TaskCanceledException not caused by the caller's token, such as the 30-second timeout,
        // become network_error, while the caller's own cancellation propagates unchanged.
        try
        {
            // A token is requested for every call, tagged with the current app version.
            var accessToken = await sessions.GetAccessTokenAsync(HttpAuthenticationClient.CurrentAppVersion, token)
                .ConfigureAwait(false);
            // The bodyless GET calls carry no content; the others get a JSON body from
            // CreateJsonRequest.
            using var request = body is null
                ? new HttpRequestMessage(method, path)
                : DeviceProofProtocol.CreateJsonRequest(method, path, body);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // The proof is attached after the Authorization header is set and receives the same
            // access token.
            if (_proof is not null)
                await _proof.AttachAsync(_http, request, DeviceProofKind.Proof, accessToken, null, token).ConfigureAwait(false);
            // Headers arrive first; the body is read below inside this using scope, so the
            // response is disposed only after reading.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new CommercialAccessException(await ErrorCodeAsync(response, token).ConfigureAwait(false), response.StatusCode);
            // The caller owns the returned document: Read disposes it, and the void calls dispose
            // it directly.
            return await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false);
        }
        catch (AuthenticationUiException error) { throw new CommercialAccessException(error.PublicCode); }
        catch (DeviceIdentityException error) { throw new CommercialAccessException(error.PublicCode); }
        catch (HttpRequestException) { throw new CommercialAccessException("network_error"); }
        catch (TaskCanceledException) when (!token.IsCancellationRequested) { throw new CommercialAccessException("network_error"); }
    }

    /// <summary>Only a short lower-case code from the error body is passed on; anything else is a generic outage.</summary>
    private static async Task<string> ErrorCodeAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            // Bodies over 4096 characters are not parsed at all.
            if (text.Length > 4096) return "service_unavailable";
            using var document = JsonDocument.Parse(text);
            // For example {"error":"quota_exceeded"} passes, while "Quota", "quota-1" or a
            // 65-character code fall back.
            if (document.RootElement is { ValueKind: JsonValueKind.Object } root &&
                root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String &&
                error.GetString() is { Length: > 0 and <= 64 } code && code.All(c => c is >= 'a' and <= 'z' or '_'))
                return code;
        }
        catch (JsonException) { }
        // Also the result for non-object roots and a missing or non-string error property.
        return "service_unavailable";
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _proof?.Dispose();
        _http.Dispose();
    }
}
