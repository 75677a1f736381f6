/*
 * Signs a desktop user in by having an external identity provider log them in and verify their
 * email, then exchanging that provider's access token at the gateway for an app session tied to
 * this device, and finally activating the device with a signed proof. Without a customer
 * configuration it runs in sandbox mode; with one it checks a stricter readiness contract and
 * session shape. Profile reads and saves, refresh, logout and device deactivation go to an inner
 * HttpAuthenticationClient. When activation hits the device limit, the session is kept as
 * provisional so StartRecoveryAsync, VerifyRecoveryAsync and ReplaceDeviceAsync, called in that
 * order, can replace a registered device. A sign-in that the gateway answers with profile_required
 * is parked for five minutes for CompleteProfileAsync, and non-empty passwords are rejected
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Implements several client interfaces over one shared set of gateway, provider and device-proof
/// objects, so state set by one interface's calls (parked profile, provisional session, recovery
/// grant) is read by another's.
/// </summary>
public class SandboxAuthenticationClient :
    IHostedProfileCompletionClient, IAuthenticationClient, IHostedIdentityAuthenticationClient,
    IAccountProfileClient, IDeviceAuthorizationClient, ISandboxDeviceRecoveryClient, IDisposable
{
    /// <summary>
    /// Profile reads and saves need no device activation step here and pass straight to the inner
    /// session client.
    /// </summary>
    public Task<AuthenticatedUser> ReadProfileAsync(
        AuthenticationSession session,
        CancellationToken token)
        => _sessionClient.ReadProfileAsync(session, token);

    public Task<AuthenticatedUser> SaveProfileAsync(
        AuthenticationSession session,
        AccountProfileEdit edit,
        CancellationToken token)
        => _sessionClient.SaveProfileAsync(session, edit, token);

    /// <summary>
    /// Set only by SignInAsync when the gateway needs a profile and no matching registration input
    /// is held. It is cleared on expiry, cancel, register, sign-in, logout and dispose, and claimed
    /// with a compare-exchange in CompleteProfileAsync.
    /// </summary>
    private PendingHostedProfile? _pendingProfileCompletion;

    public string? PendingProfileEmail
    {
        get
        {
            // Expiry is checked lazily on read. A null field compares as false, so the getter
            // returns null both when nothing is parked and when the entry has just expired.
            if (_pendingProfileCompletion?.ExpiresAt <= DateTimeOffset.UtcNow)
                CancelProfileCompletion();
            return _pendingProfileCompletion?.Identity.Email;
        }
    }

    /// <summary>
    /// An atomic swap keeps this consistent with the compare-exchange in CompleteProfileAsync when
    /// both run at once.
    /// </summary>
    public void CancelProfileCompletion()
        => Interlocked.Exchange(ref _pendingProfileCompletion, null);

    public async Task<AuthenticationSession> CompleteProfileAsync(RegistrationInput input,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Takes one snapshot so the later compare-exchange can tell whether this exact entry was
        // replaced or cancelled during the awaits below.
        var pending = _pendingProfileCompletion;
        if (pending is null || pending.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            CancelProfileCompletion();
            throw new AuthenticationUiException("profile_completion_expired");
        }
        var expectedEmail = AuthenticationInputValidator.NormalizeEmail(input.Email);
        // The typed email, once normalized, must equal the email the provider verified when the
        // entry was parked; otherwise the profile could be attached to a different identity.
        if (!pending.Identity.EmailVerified || expectedEmail != pending.Identity.Email)
            throw new AuthenticationUiException("identity_not_verified");
        var fullName = AuthenticationInputValidator.RequiredName(
            input.FullName, "full_name_required", 120);
        var company = AuthenticationInputValidator.RequiredName(
            input.CompanyName, "company_name_required", 160);
        var country = AuthenticationInputValidator.Country(input.Country);
        if (input.Password.Length != 0 || input.ConfirmPassword.Length != 0)
            throw new AuthenticationUiException("provider_password_required");
        // The "!= true" test also fails on a null LegalMaterial, which is what makes the later
        // reads of TermsVersion and PrivacyVersion non-null.
        if (LegalMaterial?.IsApprovedConfiguration != true ||
            !input.TermsAccepted || !input.PrivacyAccepted)
            throw new AuthenticationUiException("legal_required");
        // The readiness call is awaited and can take time, so expiry and ownership are checked
        // again afterwards.
        await RequireCustomerReadinessAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The compare-exchange claims the entry once. For example, if two completions race, the
        // first swaps it to null and the second gets null back, which differs from its snapshot,
        // so it reports profile_completion_expired.
        if (pending.ExpiresAt <= DateTimeOffset.UtcNow ||
            Interlocked.CompareExchange(ref _pendingProfileCompletion, null, pending) != pending)
        {
            CancelProfileCompletion();
            throw new AuthenticationUiException("profile_completion_expired");
        }
        // The acceptance flags are sent as literal true because both were required above, and the
        // legal versions sent are the approved configuration's.
        var session = await ExchangeAsync(pending.Identity, pending.AppVersion, pending.KeepSignedIn,
            new
            {
                fullName,
                companyName = company,
                country,
                termsAccepted = true,
                privacyAccepted = true,
                termsVersion = LegalMaterial.TermsVersion,
                privacyVersion = LegalMaterial.PrivacyVersion
            }, token)
            .ConfigureAwait(false);
        return await ActivateVerifiedSessionAsync(session, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Owns its handler and carries every gateway call made directly by this class, including
    /// device activation and recovery.
    /// </summary>
    private readonly HttpClient _http;
    private readonly HttpAuthenticationClient _sessionClient;
    private readonly DeviceProofProtocol _proof;
    private readonly ISandboxIdentityProvider _identity;
    private readonly IHumanVerificationProvider _human;
    private readonly CustomerProductionConfigurationCandidate? _customer;
    private readonly bool _internalAcceptanceOnly;
    /// <summary>
    /// Registration input stored by RegisterAsync with a normalized email and used once by
    /// SignInAsync when the gateway asks for a profile.
    /// </summary>
    private RegistrationInput? _profile;
    /// <summary>
    /// Session whose device activation failed with device_limit_reached. It stays live only for the
    /// recovery calls and is logged out by ClearProvisionalAsync.
    /// </summary>
    private AuthenticationSession? _provisional;
    private SandboxRecoveryChallenge? _recovery;
    private string? _grant;
    /// <summary>
    /// Replacement key and target stay fixed across retries of ReplaceDeviceAsync and are reset
    /// only on success or when provisional state is cleared.
    /// </summary>
    private string? _replacementKey;
    private string? _replacementTarget;
    private DateTimeOffset _grantExpiry;
    private bool _disposed;

    /// <summary>
    /// Public entry point, always in sandbox mode because no customer configuration is passed.
    /// </summary>
    public SandboxAuthenticationClient(ISandboxIdentityProvider? identity = null,
        IHumanVerificationProvider? human = null, SandboxLegalMaterial? legalMaterial = null,
        HttpMessageHandler? handler = null, IDeviceIdentity? deviceIdentity = null)
        : this(null, identity, human, legalMaterial, handler, deviceIdentity)
    {
    }

    internal SandboxAuthenticationClient(CustomerProductionConfigurationCandidate? customer,
        ISandboxIdentityProvider? identity, IHumanVerificationProvider? human,
        SandboxLegalMaterial? legalMaterial, HttpMessageHandler? handler,
        IDeviceIdentity? deviceIdentity, bool internalAcceptanceOnly = false)
    {
        // A supplied customer configuration must pass RequireValid. Its presence is what switches
        // readiness checks, session validation, diagnostics and runtime paths to production
        // behaviour.
        _customer = customer is null ? null : CustomerProductionDesktopConfiguration.RequireValid(customer);
        _internalAcceptanceOnly = internalAcceptanceOnly;
        var gatewayOrigin = customer is null
            ? SandboxDesktopConfiguration.GatewayOrigin
            : new Uri(customer.ApiOrigin);
        _identity = identity ?? (customer is null
            ? new SandboxIdentityProvider()
            : new SandboxIdentityProvider(new NativeOidcConfiguration(
                customer.Issuer, customer.ClientId, customer.CallbackUrl, customer.LogoutUrl,
                gatewayOrigin)));
        _human = human ?? (customer is null
            ? new SandboxTurnstileProvider()
            : new SandboxTurnstileProvider(gatewayOrigin,
                CustomerProductionDesktopConfiguration.RuntimeRoot, "MEP RalviNo — Verification"));
        LegalMaterial = legalMaterial;
        // The second argument is true only when the device identity was created here rather than
        // supplied by the caller.
        _proof = new DeviceProofProtocol(deviceIdentity ??
            (customer is null ? SandboxDesktopConfiguration.CreateDeviceIdentity() :
                CustomerProductionDesktopConfiguration.CreateDeviceIdentity()),
            deviceIdentity is null);
        // When no device identity is supplied, CreateDeviceIdentity is called again here, so the
        // inner client gets a separate instance from the one held by _proof.
        _sessionClient = new HttpAuthenticationClient(
            gatewayOrigin,
            new UnavailableHumanVerificationProvider(),
            handler is null ? null : new NonOwningHandler(handler),
            deviceIdentity ?? (customer is null ? SandboxDesktopConfiguration.CreateDeviceIdentity() :
                CustomerProductionDesktopConfiguration.CreateDeviceIdentity()));
        // Redirects and cookies are turned off and requests time out after 20 seconds. Relative
        // paths such as "readiness" resolve against the gateway origin.
        var ownedHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        _http = new HttpClient(ownedHandler, disposeHandler: true)
        {
            BaseAddress = gatewayOrigin,
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Startup diagnostics are written only in sandbox mode; in customer mode every call to this
    /// method does nothing.
    /// </summary>
    private void Record(string stage, int? status = null)
    {
        if (_customer is null)
            SandboxStartupDiagnostics.Record(stage, status, null);
    }
    public bool IsConfigured => !_disposed;
    public SandboxLegalMaterial? LegalMaterial { get; }
    /// <summary>
    /// True only while a provisional session exists and its access token has not expired.
    /// Provisional relies on this check before any recovery call.
    /// </summary>
    public bool CanRecoverDevice => _provisional is not null && _provisional.AccessExpiresAt > DateTimeOffset.UtcNow;

    /// <summary>
    /// Validates the full registration input and runs provider login for the normalized email, but
    /// creates no gateway session. It only stores the input for the next SignInAsync for that
    /// email.
    /// </summary>
    public async Task<PendingEmailVerification> RegisterAsync(RegistrationInput input, CancellationToken token)
    {
        CancelProfileCompletion();
        AuthenticationInputValidator.RequiredName(input.FullName, "full_name_required", 120);
        AuthenticationInputValidator.RequiredName(input.CompanyName, "company_name_required", 160);
        AuthenticationInputValidator.Country(input.Country);
        var email = AuthenticationInputValidator.NormalizeEmail(input.Email);
        if (LegalMaterial?.IsApprovedConfiguration != true || !input.TermsAccepted || !input.PrivacyAccepted)
            throw new AuthenticationUiException("legal_configuration_unavailable");
        if (input.Password.Length != 0 || input.ConfirmPassword.Length != 0)
            throw new AuthenticationUiException("provider_password_required");
        await RequireCustomerReadinessAsync(token).ConfigureAwait(false);
        var identity = await _identity.LoginAsync(email, true, token).ConfigureAwait(false);
        if (identity.Email != email)
            throw new AuthenticationUiException("identity_not_verified");
        // The copy keeps the normalized email, so the later check against identity.Email in
        // SignInAsync compares like with like.
        _profile = input with { Email = email };
        return new(email, string.Empty);
    }

    /// <summary>
    /// Success depends only on a fresh provider login reporting a verified email that matches the
    /// pending address.
    /// </summary>
    public async Task VerifyEmailAsync(PendingEmailVerification pending, string code,
        CancellationToken token)
    {
        await RequireCustomerReadinessAsync(token).ConfigureAwait(false);
        var identity = await _identity.LoginAsync(pending.Email, false, token).ConfigureAwait(false);
        if (!identity.EmailVerified || identity.Email != pending.Email)
            throw new AuthenticationUiException("email_not_verified");
    }

    /// <summary>
    /// Resending repeats the provider login check through VerifyEmailAsync.
    /// </summary>
    public Task ResendVerificationAsync(PendingEmailVerification pending, CancellationToken token)
        => VerifyEmailAsync(pending, string.Empty, token);

    public Task<AuthenticationSession> SignInAsync(string email, string password,
        string appVersion, CancellationToken token)
        => SignInAsync(email, password, appVersion, false, token);

    public async Task<AuthenticationSession> SignInAsync(string email, string password,
        string appVersion, bool keepSignedIn, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!string.IsNullOrEmpty(password))
            throw new AuthenticationUiException("provider_password_required");
        // Any parked profile is dropped, and any earlier provisional session is logged out, before
        // a new attempt starts, so recovery state never carries over between sign-ins.
        CancelProfileCompletion();
        await ClearProvisionalAsync().ConfigureAwait(false);
        // Readiness and the local device identity are checked before the provider login opens, so
        // those failures appear without user interaction.
        await VerifyLocalSignInPrerequisitesAsync(token).ConfigureAwait(false);
        Record("auth0_begin");
        var identity = await _identity.LoginAsync(email, false, token).ConfigureAwait(false);
        Record("auth0_returned");
        if (identity.Email != AuthenticationInputValidator.NormalizeEmail(email))
            throw new AuthenticationUiException("identity_not_verified");
        if (!identity.EmailVerified)
            throw new AuthenticationUiException("email_not_verified");
        AuthenticationSession session;
        try
        {
            // The first exchange carries no profile. The gateway answers profile_required when the
            // account has none yet.
            session = await ExchangeAsync(identity, appVersion, keepSignedIn, null, token).ConfigureAwait(false);
        }
        catch (AuthenticationUiException error) when (error.PublicCode == "profile_required")
        {
            // A stored registration profile is used only when its email matches the verified
            // identity and the legal configuration is approved; otherwise the identity is parked
            // for hosted completion.
            if (_profile is null || _profile.Email != identity.Email || LegalMaterial?.IsApprovedConfiguration != true)
            {
                // Checking cancellation first means a cancelled attempt does not leave a parked
                // profile behind.
                token.ThrowIfCancellationRequested();
                _pendingProfileCompletion = new PendingHostedProfile(identity, appVersion,
                    keepSignedIn, DateTimeOffset.UtcNow.AddMinutes(5));
                throw new AuthenticationUiException("profile_required");
            }
            session = await ExchangeAsync(identity, appVersion, keepSignedIn, new
                {
                    fullName = _profile.FullName,
                    companyName = _profile.CompanyName,
                    country = _profile.Country,
                    termsAccepted = true,
                    privacyAccepted = true,
                    termsVersion = LegalMaterial.TermsVersion,
                    privacyVersion = LegalMaterial.PrivacyVersion
                }, token)
                .ConfigureAwait(false);
            // The registration input is consumed once the profile-bearing exchange succeeds, so it
            // is not sent again.
            _profile = null;
        }
        return await ActivateVerifiedSessionAsync(session, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns an exchanged session into an activated one. On device_limit_reached the session is
    /// kept as provisional for recovery, and on every other failure it is logged out through
    /// ClearProvisionalAsync.
    /// </summary>
    private async Task<AuthenticationSession> ActivateVerifiedSessionAsync(
        AuthenticationSession session, CancellationToken token)
    {
        try
        {
            await _proof.ActivateAsync(_http, session.AccessToken, token).ConfigureAwait(false);
        }
        catch (DeviceProofException error) when (error.PublicCode == "device_limit_reached")
        {
            _provisional = session;
            throw new AuthenticationUiException("device_limit_reached");
        }
        catch (DeviceProofException error)
        {
            _provisional = session;
            // Storing the session and then clearing it routes the logout through
            // ClearProvisionalAsync, which also wipes any recovery state.
            await ClearProvisionalAsync().ConfigureAwait(false);
            throw new AuthenticationUiException(error.PublicCode, error.ServerStateChanged);
        }
        catch (OperationCanceledException)
        {
            _provisional = session;
            await ClearProvisionalAsync().ConfigureAwait(false);
            // Cancellation is rethrown unchanged rather than mapped to a UI code, after the
            // session has been logged out.
            throw;
        }
        catch
        {
            // Any other exception is reported as device_not_authorized after logout.
            _provisional = session;
            await ClearProvisionalAsync().ConfigureAwait(false);
            throw new AuthenticationUiException("device_not_authorized");
        }
        Record("device_activation_verified");
        return session;
    }


    /// <summary>
    /// The stage value labels the failure record written when the device identity cannot be opened.
    /// </summary>
    internal async Task VerifyLocalSignInPrerequisitesAsync(CancellationToken token,
        string stage = "signin")
    {
        Record("readiness_begin");
        await RequireCustomerReadinessAsync(token).ConfigureAwait(false);
        Record("device_open_begin");
        try
        {
            // Reading PublicIdentity forces the device identity to open now, so that failure
            // surfaces before the provider login.
            _ = _proof.PublicIdentity;
        }
        catch (DeviceIdentityException error)
        {
            RecordDeviceOpenFailure(error, stage);
            throw new AuthenticationUiException("device_identity_unavailable");
        }
        Record("device_open_verified");
    }

    /// <summary>
    /// Writes the failure as JSON under the runtime root's Logs folder, replacing any earlier file
    /// of the same name. Only I/O and access errors while writing are swallowed.
    /// </summary>
    private void RecordDeviceOpenFailure(DeviceIdentityException error, string stage = "signin")
    {
        try
        {
            var chain = new List<object>();
            // Walks at most six exceptions down the InnerException chain. For example, an error
            // with two nested inner exceptions yields three entries.
            for (Exception? current = error; current != null && chain.Count < 6; current = current.InnerException)
            {
                chain.Add(new
                {
                    type = current.GetType().FullName,
                    hresult = $"0x{current.HResult:X8}",
                    site = current.TargetSite?.DeclaringType?.FullName + "." + current.TargetSite?.Name
                });
            }
            var runtimeRoot = _customer is null
                ? SandboxDesktopConfiguration.RuntimeRoot
                : CustomerProductionDesktopConfiguration.RuntimeRoot;
            var logs = Path.Combine(runtimeRoot, "Logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "device-open-failure.v1.json"),
                JsonSerializer.Serialize(new
                {
                    generatedAt = DateTimeOffset.UtcNow,
                    stage,
                    error.PublicCode,
                    chain,
                    context = error.Data["SandboxDeviceOpenContext"]
                }));
        }
        catch (Exception sink) when (sink is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Posts the device id, app version and keep-signed-in flag, plus a profile only when one is
    /// given, using the provider access token as the bearer.
    /// </summary>
    private async Task<AuthenticationSession> ExchangeAsync(SandboxProviderIdentity identity,
        string appVersion, bool keepSignedIn, object? profile, CancellationToken token)
    {
        object body = profile is null
            ? new { deviceId = _proof.PublicIdentity.DeviceId, appVersion, keepSignedIn }
            : new { deviceId = _proof.PublicIdentity.DeviceId, appVersion, keepSignedIn, profile };
        using var request = DeviceProofProtocol.CreateJsonRequest(HttpMethod.Post,
            "api/auth/provider/session", body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", identity.AccessToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        Record("provider_session_response", (int)response.StatusCode);
        using var document = await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false);
        // Only 201 Created is accepted; every other status is reported as service_unavailable.
        if (response.StatusCode != System.Net.HttpStatusCode.Created)
            throw new AuthenticationUiException("service_unavailable");
        var session = HttpAuthenticationClient.ParseSession(document.RootElement,
            _proof.PublicIdentity.DeviceId, keepSignedIn);
        // The returned session must be for a plain user with the same email as the provider
        // identity, and both tokens must be digest-shaped.
        if (session.User.Role != "user" || session.User.Email != identity.Email ||
            !Base64Url.IsDigest(session.AccessToken) ||
            !Base64Url.IsDigest(session.RefreshToken))
            throw new AuthenticationUiException("identity_not_verified");
        ValidateCustomerSession(session);
        return session;
    }

    /// <summary>
    /// Fetches the gateway readiness document. Customer mode compares exact JSON strings and
    /// booleans against its configuration, while sandbox mode checks service, environment and the
    /// two ready flags.
    /// </summary>
    private async Task RequireCustomerReadinessAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("readiness", HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        Record("readiness_response", (int)response.StatusCode);
        if (!response.IsSuccessStatusCode)
            throw new AuthenticationUiException("customer_services_closed");
        using var document = await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false);
        var root = document.RootElement;
        if (_customer is not null)
        {
            if (!Contract(root, "service", "mep-ralvino-customer-production") ||
                !Contract(root, "environment", "production") ||
                !Boolean(root, "ready") ||
                !Boolean(root, "customerCapabilitiesEnabled") ||
                !Contract(root, "identityProvider", "auth0") ||
                !Contract(root, "issuer", _customer.Issuer) ||
                !Contract(root, "clientId", _customer.ClientId) ||
                !Contract(root, "audience", _customer.Audience))
                throw new AuthenticationUiException("customer_services_closed");
            // Private acceptance additionally requires public and payment capabilities to be
            // present and explicitly false; a missing property fails.
            if (_internalAcceptanceOnly)
            {
                if (!Contract(root, "activationMode", "private-acceptance") ||
                    !Contract(root, "contract", "mepx-customer-production-v1") ||
                    !root.TryGetProperty("publicCustomerCapabilitiesEnabled", out var publicEnabled) ||
                    publicEnabled.ValueKind != JsonValueKind.False ||
                    !root.TryGetProperty("paymentCapabilitiesEnabled", out var paymentEnabled) ||
                    paymentEnabled.ValueKind != JsonValueKind.False)
                    throw new AuthenticationUiException("customer_services_closed");
                return;
            }
            // Public activation needs the public activation mode, the expected contract and public
            // customer capabilities turned on.
            if (!Contract(root, "activationMode", "public") ||
                !Contract(root, "contract", "mepx-customer-production-v1") ||
                !Boolean(root, "publicCustomerCapabilitiesEnabled"))
                throw new AuthenticationUiException("customer_services_closed");
            return;
        }
        if (root.GetProperty("service").GetString() != "mep-ralvino-billing-sandbox" ||
            root.GetProperty("environment").GetString() != "sandbox" ||
            !root.GetProperty("ready").GetBoolean() ||
            !root.GetProperty("customerCapabilitiesEnabled").GetBoolean())
            throw new AuthenticationUiException("customer_services_closed");
    }

    /// <summary>
    /// Matches only a JSON string equal to the expected value, so numbers, null or a missing
    /// property all fail.
    /// </summary>
    private static bool Contract(JsonElement root, string name, string expected)
        => root.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String &&
           value.GetString() == expected;

    /// <summary>
    /// Accepts only the JSON literal true; the string "true" fails.
    /// </summary>
    private static bool Boolean(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    public async Task<AuthenticationSession> RefreshAsync(string refreshToken, string deviceId,
        string appVersion, CancellationToken token)
    {
        // Readiness is checked before refresh only in customer mode.
        if (_customer is not null)
            await RequireCustomerReadinessAsync(token).ConfigureAwait(false);
        var session = await _sessionClient.RefreshAsync(refreshToken, deviceId, appVersion, token).ConfigureAwait(false);
        ValidateCustomerSession(session);
        return session;
    }

    /// <summary>
    /// Customer mode only. Role must be "user", the session id a hyphenated GUID, the tokens
    /// digest-shaped and different from each other. Example: at 12:00 an access expiry of 12:10
    /// passes, while 12:20 or 11:59 fails; refresh expiry may be at most 30 days ahead.
    /// </summary>
    private void ValidateCustomerSession(AuthenticationSession session)
    {
        if (_customer is null)
            return;
        var now = DateTimeOffset.UtcNow;
        if (session.User.Role != "user" ||
            !Guid.TryParseExact(session.SessionId, "D", out _) ||
            !Base64Url.IsDigest(session.AccessToken) ||
            !Base64Url.IsDigest(session.RefreshToken) ||
            session.AccessToken == session.RefreshToken ||
            session.AccessExpiresAt <= now ||
            session.AccessExpiresAt > now.AddMinutes(15) ||
            session.RefreshExpiresAt > now.AddDays(30))
            throw new AuthenticationUiException("session_invalid");
    }

    public Task LogoutAsync(string accessToken, string refreshToken, string deviceId, CancellationToken token)
    {
        // Dropping the parked profile means a later CompleteProfileAsync after logout reports
        // profile_completion_expired.
        CancelProfileCompletion();
        return _sessionClient.LogoutAsync(accessToken, refreshToken, deviceId, token);
    }

    public Task DeactivateCurrentDeviceAsync(string accessToken, string deviceId, CancellationToken token)
        => _sessionClient.DeactivateCurrentDeviceAsync(accessToken, deviceId, token);

    /// <summary>
    /// The gateway takes no reset request here; the method checks readiness and opens the provider
    /// login for the address.
    /// </summary>
    public async Task ForgotPasswordAsync(string email, string appVersion, CancellationToken token)
    {
        await RequireCustomerReadinessAsync(token).ConfigureAwait(false);
        await _identity.LoginAsync(email, false, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Always returns a faulted task with provider_password_required, without any network call.
    /// </summary>
    public Task ResetPasswordAsync(string resetToken, string password, string confirmPassword,
        CancellationToken token)
        => Task.FromException(new AuthenticationUiException("provider_password_required"));

    /// <summary>
    /// Needs a live provisional session and a human-verification token, then stores the returned
    /// recovery id with its expiry, given in Unix milliseconds.
    /// </summary>
    public async Task<SandboxRecoveryChallenge> StartRecoveryAsync(CancellationToken token)
    {
        var session = Provisional();
        var proof = await _human.AcquireTokenAsync(HumanVerificationAction.DeviceRecoveryStart, token).ConfigureAwait(false);
        using var response = await RecoveryPostAsync("api/devices/recovery/start", new { proof }, session, token).ConfigureAwait(false);
        _recovery = new SandboxRecoveryChallenge(SandboxResponse.Opaque(response.RootElement, "recoveryId"),
            DateTimeOffset.FromUnixTimeMilliseconds(response.RootElement.GetProperty("expiresAt").GetInt64()));
        return _recovery;
    }

    public async Task<IReadOnlyList<SandboxRecoveryDevice>> VerifyRecoveryAsync(string code,
        CancellationToken token)
    {
        var session = Provisional();
        // The code must be exactly six ASCII digits. "12345a" fails, and so do digits from other
        // scripts, because each character is compared against '0' to '9'.
        if (_recovery is null || _recovery.ExpiresAt <= DateTimeOffset.UtcNow || code.Length != 6 || code.Any(c => c is < '0' or > '9'))
            throw new AuthenticationUiException("recovery_code_invalid");
        var proof = await _human.AcquireTokenAsync(HumanVerificationAction.DeviceRecoveryVerify, token).ConfigureAwait(false);
        using var response = await RecoveryPostAsync("api/devices/recovery/verify", new
        { proof, recoveryId = _recovery.RecoveryId, code }, session, token).ConfigureAwait(false);
        // The grant and its expiry, in Unix milliseconds, gate ReplaceDeviceAsync.
        _grant = SandboxResponse.Opaque(response.RootElement, "recoveryGrant");
        _grantExpiry = DateTimeOffset.FromUnixTimeMilliseconds(response.RootElement.GetProperty("expiresAt").GetInt64());
        var devices = response.RootElement.GetProperty("devices").EnumerateArray()
            .Select(d => new SandboxRecoveryDevice(SandboxResponse.Opaque(d, "deviceId"),
                DateTimeOffset.FromUnixTimeMilliseconds(d.GetProperty("activatedAt").GetInt64()))).ToArray();
        // The list must hold one or two devices with distinct ids; any other count or a duplicate
        // id is reported as recovery_unavailable.
        if (devices.Length is < 1 or > 2 || devices.Select(d => d.DeviceId).Distinct().Count() != devices.Length)
            throw new AuthenticationUiException("recovery_unavailable");
        return devices;
    }

    public async Task<AuthenticationSession> ReplaceDeviceAsync(string replacedDeviceId, CancellationToken token)
    {
        var session = Provisional();
        if (_grant is null || _grantExpiry <= DateTimeOffset.UtcNow || !Base64Url.IsDigest(replacedDeviceId))
            throw new AuthenticationUiException("recovery_code_invalid");
        // Once a target is chosen, a retry naming another device is refused, so the stored
        // replacement key always goes with one target.
        if (_replacementTarget is not null && _replacementTarget != replacedDeviceId)
            throw new AuthenticationUiException("operation_closed");
        _replacementTarget = replacedDeviceId;
        // Created only on the first attempt, so retries after a failure send the same key.
        _replacementKey ??= "desktop-recovery-" + Guid.NewGuid().ToString("N");
        var identity = _proof.PublicIdentity;
        using var request = DeviceProofProtocol.CreateJsonRequest(HttpMethod.Post, "api/devices/activate",
            new
            {
                deviceId = identity.DeviceId,
                deviceKeyAlgorithm = identity.Algorithm,
                devicePublicKeySpki = identity.PublicKeySpki,
                recoveryGrant = _grant,
                replacedDeviceId,
                replacementKey = _replacementKey
            });
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        // Adds the device proof for an activation bound to the provisional access token.
        await _proof.AttachAsync(_http, request, DeviceProofKind.Activate, session.AccessToken,
            null, token).ConfigureAwait(false);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        using var document = await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false);
        // Success requires status "active" and the returned device id to equal this device's id.
        if (document.RootElement.GetProperty("status").GetString() != "active" ||
            SandboxResponse.Opaque(document.RootElement, "deviceId") != identity.DeviceId)
            throw new AuthenticationUiException("device_not_authorized");
        // The provisional session becomes the activated session returned, and all recovery state
        // is reset. On failure the grant, key and target are kept for a retry.
        _provisional = null;
        _grant = null;
        _recovery = null;
        _replacementKey = null;
        _replacementTarget = null;
        return session;
    }

    private AuthenticationSession Provisional()
    {
        // Reports recent_password_required both when no provisional session exists and when its
        // access token has expired.
        if (!CanRecoverDevice)
            throw new AuthenticationUiException("recent_password_required");
        return _provisional!;
    }

    /// <summary>
    /// The response is disposed here once its body is read; the returned document belongs to the
    /// caller, who disposes it.
    /// </summary>
    private async Task<JsonDocument> RecoveryPostAsync(string path, object body,
        AuthenticationSession session, CancellationToken token)
    {
        using var request = DeviceProofProtocol.CreateJsonRequest(HttpMethod.Post, path, body);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        return await SandboxResponse.ReadAsync(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// State is cleared before the awaited logout, so recovery calls made meanwhile already fail.
    /// Logout uses its own five-second deadline instead of the caller's token, and any failure is
    /// ignored.
    /// </summary>
    private async Task ClearProvisionalAsync()
    {
        var provisional = _provisional;
        _provisional = null;
        _recovery = null;
        _grant = null;
        _replacementKey = null;
        _replacementTarget = null;
        if (provisional is null)
            return;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            await LogoutAsync(provisional.AccessToken, provisional.RefreshToken,
                provisional.DeviceId, deadline.Token).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A second call returns at once. Disposing _http also disposes its handler, including one
    /// supplied by the caller.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _profile = null;
        _provisional = null;
        _grant = null;
        _recovery = null;
        CancelProfileCompletion();
        _sessionClient.Dispose();
        _proof.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// Provider identity and sign-in options kept for CompleteProfileAsync, with an absolute UTC
    /// expiry.
    /// </summary>
    private sealed record PendingHostedProfile(SandboxProviderIdentity Identity, string AppVersion,
        bool KeepSignedIn, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Forwards requests to a handler it does not own; disposing it disposes only its own invoker.
    /// </summary>
    private sealed class NonOwningHandler : HttpMessageHandler
    {
        private readonly HttpMessageInvoker _invoker;

        public NonOwningHandler(HttpMessageHandler handler)
        {
            _invoker = new HttpMessageInvoker(handler, disposeHandler: false);
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => _invoker.SendAsync(request, token);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _invoker.Dispose();
            base.Dispose(disposing);
        }
    }
}
