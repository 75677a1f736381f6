using System.Net.Http;
using System.ComponentModel;
using System.Net;
using System.Security.Claims;
using System.Text;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Hosted sign-in through the system browser: authorization code with PKCE, answered on the
/// pinned loopback callback. The access token is requested for the gateway audience and is
/// returned only with the verified email the provider reports.
/// </summary>
public sealed class SandboxIdentityProvider : ISandboxIdentityProvider
{
    /// <summary>
    /// LoopbackBrowser stops listening once this timeout passes, and LoginAsync reports that as
    /// login_timed_out.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(5);
    private readonly NativeOidcConfiguration _configuration;
    private readonly string? _databaseConnection;

    public SandboxIdentityProvider()
        : this(NativeOidcConfiguration.Sandbox)
    {
    }

    /// <summary>
    /// With no connection name, the connection parameter is left out of the authorize request.
    /// </summary>
    internal SandboxIdentityProvider(NativeOidcConfiguration configuration, string? databaseConnection = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _databaseConnection = databaseConnection;
    }

    public async Task<SandboxProviderIdentity> LoginAsync(string email, bool signup, CancellationToken cancellationToken)
    {
        // The login hint carries the normalized form of the typed email. The typed address is
        // never returned.
        var normalized = AuthenticationInputValidator.NormalizeEmail(email);
        var client = new OidcClient(new OidcClientOptions
        {
            Authority = _configuration.Issuer,
            ClientId = _configuration.ClientId,
            RedirectUri = _configuration.CallbackUrl,
            PostLogoutRedirectUri = _configuration.LogoutUrl,
            Scope = "openid profile email",
            Browser = new LoopbackBrowser(_configuration.CallbackUrl),
            BrowserTimeout = LoginTimeout,
            LoadProfile = true
        });
        // GetLeftPart(Authority) keeps only scheme, host and port, so any path on the gateway
        // origin never reaches the audience value.
        var front = new Parameters
        {
            { "audience", _configuration.GatewayOrigin.GetLeftPart(UriPartial.Authority) },
            { "login_hint", normalized },
            { "prompt", "login" }
        };
        // The prompt parameter asks the provider for a fresh sign-in even when its session is
        // still live. A signup adds only a screen hint.
        if (signup) front.Add("screen_hint", "signup");
        if (_databaseConnection is not null) front.Add("connection", _databaseConnection);
        LoginResult result;
        try
        {
            // Only HttpRequestException is mapped here. Cancellation by the caller propagates as
            // OperationCanceledException.
            result = await client.LoginAsync(new LoginRequest { FrontChannelExtraParameters = front }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new AuthenticationUiException("network_error"); }
        // Any error other than a browser timeout or a missing browser, including a refusal by the
        // provider, is reported as identity_not_verified.
        if (result.IsError)
            throw new AuthenticationUiException(
                result.Error == nameof(BrowserResultType.Timeout) ? "login_timed_out"
                : result.ErrorDescription == "browser_unavailable" ? "browser_unavailable"
                : "identity_not_verified");
        // A missing user becomes an empty principal, so the claim checks below fail with
        // identity_not_verified instead of a null dereference.
        var user = result.User ?? new ClaimsPrincipal();
        var subject = user.FindFirst("sub")?.Value;
        var providerEmail = user.FindFirst("email")?.Value;
        if (string.IsNullOrEmpty(result.AccessToken) || string.IsNullOrEmpty(subject) || providerEmail is null)
            throw new AuthenticationUiException("identity_not_verified");
        // An absent claim or any value other than "true" in any case gives false. The identity is
        // still returned, and the flag is left to the caller.
        var verified = string.Equals(user.FindFirst("email_verified")?.Value, "true", StringComparison.OrdinalIgnoreCase);
        return new SandboxProviderIdentity(result.AccessToken, subject,
            AuthenticationInputValidator.NormalizeEmail(providerEmail), verified);
    }

    /// <summary>
    /// Opens the authorize URL in the default browser and waits for the single redirect to the
    /// loopback callback prefix.
    /// </summary>
    private sealed class LoopbackBrowser(string callbackUrl) : IBrowser
    {
        /// <summary>
        /// Only the first request to the callback prefix is answered. Any later redirect finds the
        /// listener disposed.
        /// </summary>
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            using var listener = new HttpListener();
            listener.Prefixes.Add(callbackUrl);
            try
            {
                // The listener starts before the browser opens, so the redirect cannot arrive
                // before anything is listening.
                listener.Start();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(options.StartUrl) { UseShellExecute = true });
            }
            catch (Exception error) when (error is HttpListenerException or Win32Exception or InvalidOperationException)
            {
                // LoginAsync maps this Error value to browser_unavailable.
                return new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = "browser_unavailable" };
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(options.Timeout);
            // Stopping the listener on the deadline or on caller cancellation makes
            // GetContextAsync throw, which ends the wait.
            await using var stop = deadline.Token.Register(listener.Stop);
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException)
            {
                // Caller cancellation is rethrown as such. Only the expired deadline is reported
                // as a timeout.
                cancellationToken.ThrowIfCancellationRequested();
                return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = "Timeout" };
            }
            var page = Encoding.UTF8.GetBytes(
                "<!doctype html><meta charset=\"utf-8\"><title>MEP RalviNo</title><p>You can close this tab and return to MEP RalviNo.</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, cancellationToken).ConfigureAwait(false);
            context.Response.Close();
            return new BrowserResult
            {
                ResultType = BrowserResultType.Success,
                Response = context.Request.Url?.AbsoluteUri ?? string.Empty
            };
        }
    }
}
