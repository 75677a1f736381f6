/*
 * Checks that sign-in and commercial access grant nothing when their services are unconfigured,
 * unavailable, or answer with states the runtime must reject. Each test builds an
 * AuthenticationSessionCoordinator or a CommercialAccessRuntime over a fake client or an
 * HttpMessageHandler stub. It drives that object through its public calls, then checks both the
 * result and the side effects: stored refresh files, recorded request bodies and opened checkout
 * pages. Files go under a per-instance temporary folder that Dispose deletes. xUnit builds a fresh
 * instance for each test and disposes it afterwards, so no two tests share stored credentials.
 */
using RenriRio.Core.Domain;
using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.CommercialAccess;
using Xunit;

namespace RenriRio.Tests;

public sealed class AuthenticationTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every test instance gets its own
    /// folder. The folder is not created here, which is why Dispose checks that it exists before
    /// deleting it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renririo-auth-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Uses the customer composition's real authentication client, but puts the refresh-credential
    /// file under _root so the first test can check that nothing was written there.
    /// </summary>
    private AuthenticationSessionCoordinator StartupCoordinator() => new(
        CustomerProductionComposition.Current.CreateAuthenticationClient(),
        new DpapiRefreshCredentialStore(Path.Combine(_root, "refresh-session.v1.bin"),
            CustomerProductionDesktopConfiguration.EnvironmentId));

    [Fact]
    public async Task Placeholder_customer_configuration_keeps_sign_in_unavailable_and_stores_nothing()
    {
        using var sessions = StartupCoordinator();

        // A well-formed address and a long password still fail, with the public code
        // service_not_configured, because the composition has no service to sign in against.
        var error = await Assert.ThrowsAsync<AuthenticationUiException>(() => sessions.SignInAsync(
            "estimator@contoso.com", "a long enough password", true, HttpAuthenticationClient.CurrentAppVersion,
            CancellationToken.None));

        Assert.Equal("service_not_configured", error.PublicCode);
        // A refused sign-in must leave no current session and no refresh file, so the next start
        // finds nothing to restore.
        Assert.Null(sessions.CurrentSession);
        Assert.False(File.Exists(Path.Combine(_root, "refresh-session.v1.bin")));
        // The composition also refuses to name an approved gateway origin.
        Assert.Throws<AuthenticationUiException>(() => CustomerProductionComposition.Current.RequireApprovedGatewayOrigin());
        // A blank e-mail address is refused before anything else is tried.
        Assert.Equal("invalid_email", (await Assert.ThrowsAsync<AuthenticationUiException>(() => sessions.SignInAsync(
            "   ", "a long enough password", true, HttpAuthenticationClient.CurrentAppVersion, CancellationToken.None))).PublicCode);
    }

    [Fact]
    public async Task Unavailable_commercial_service_leaves_review_only_access()
    {
        // The delegates claim that a calculation is running and that server access lasts ten more
        // minutes. Neither an idle state nor an expired session can therefore explain the refusals
        // below; only the unavailable service does.
        using var access = new CommercialAccessRuntime(
            CustomerProductionComposition.Current.CreateCommercialAccessClient(null),
            usageCompletionsPath: Path.Combine(_root, "usage-completions.v1.bin"),
            dataRootPath: _root,
            ownerUserId: "user-1",
            hasActiveCalculationOperation: () => true,
            serverAccessExpiresAt: () => DateTimeOffset.UtcNow.AddMinutes(10));

        await access.InitializeForStartupAsync();

        // Both the snapshot and the runtime's own Allows are checked. Reviewing existing projects
        // stays allowed while new processing is denied.
        Assert.False(access.CurrentSnapshot.Allows(CommercialFeature.NewProcessing));
        Assert.True(access.Allows(CommercialFeature.ReviewExistingProjects));
        Assert.Equal(CommercialAccessKind.Unavailable, access.CurrentSnapshot.Access);
        // Nothing was verified at startup, so the flag stays false.
        Assert.False(access.JustVerifiedForStartup);
        // Starting processing on a revision is refused with the public code pro_required, not
        // merely left disabled.
        var refused = await Assert.ThrowsAsync<CommercialAccessException>(
            () => access.BeginProcessingAsync("revision-1", CancellationToken.None));
        Assert.Equal("pro_required", refused.PublicCode);
    }

    [Fact]
    public async Task Server_snapshots_outside_the_access_rules_or_past_their_lease_grant_nothing()
    {
        // Every capability flag is set, so any denial below comes from the runtime's own rules and
        // not from the server's flags.
        var all = new CommercialCapabilities(true, true, true, true, true, true, true, true);
        var now = DateTimeOffset.UtcNow;
        var inflatedPreview = new CommercialAccessSnapshot(CommercialAccessKind.FreePreview, "active", all, 2, 2);
        // This Pro snapshot has 50 percent processing left and a period ending in 20 days, but one
        // of its authority timestamps lies a second before now. The test name calls that a lease
        // already past.
        var lapsedPro = new CommercialAccessSnapshot(CommercialAccessKind.Pro, "active", all,
            ProcessingRemainingPercent: 50, CurrentPeriodEnd: now.AddDays(20),
            Authority: new CommercialAuthority(now, now.AddSeconds(-1), now.AddHours(1), now.AddDays(20), null));
        foreach (var snapshot in new[] { inflatedPreview, lapsedPro })
        {
            // Each snapshot gets its own client and runtime, so a grant from one cannot carry over
            // to the next.
            using var access = new CommercialAccessRuntime(new FixedStateClient(snapshot));

            await access.InitializeForStartupAsync();

            Assert.False(access.Allows(CommercialFeature.NewProcessing));
            Assert.False(access.Allows(CommercialFeature.FullPackageExport));
        }
    }

    /// <summary>App: the runtime reads the gateway client and the session's access expiry.</summary>
    [Fact]
    public async Task Gateway_access_ends_with_the_session_and_orders_name_their_kind_as_replies_do()
    {
        var now = DateTimeOffset.UtcNow;
        // The session's access token expired 30 minutes before the test starts.
        var sessions = new SessionSource(now.AddMinutes(-30));
        // The $$$ raw string keeps single braces literal and interpolates inside triple braces; :O
        // writes round-trip ISO 8601 times. The reply is a full Pro state whose lease runs an hour
        // ahead and whose authority runs a day ahead. The server alone would therefore grant
        // access, leaving the session expiry as the only reason to deny it.
        using var server = new CommerceServer($$$"""{"access":"pro","status":"active","capabilities":{"canReviewExistingProjects":true,"canProcess":true,"canBasicExport":true,"canFullPackageExport":true,"quickDropBox":true,"rfqMailCenter":true,"companyTemplate":true,"mepTools":true},"processingRemainingPercent":50,"currentPeriodEnd":"{{{now.AddDays(20):O}}}","authority":{"serverTime":"{{{now:O}}}","leaseExpiresAt":"{{{now.AddHours(1):O}}}","authorityExpiresAt":"{{{now.AddDays(1):O}}}"}}""");
        var checkout = new RecordingCheckout();
        // The .invalid host is a reserved name that never resolves, and every request goes to the
        // stub handler anyway. serverAccessExpiresAt reads the session's AccessExpiresAt, which is
        // how the half-hour-old expiry reaches the runtime.
        using var access = new CommercialAccessRuntime(new HttpCommercialAccessApiClient(new Uri("https://commerce.invalid/"), sessions, server),
            ownerUserId: "user-1", serverAccessExpiresAt: () => sessions.CurrentSession?.AccessExpiresAt, checkoutLauncher: checkout);

        await access.InitializeForStartupAsync();

        // The access token expired half an hour ago, so the server's Pro state grants nothing.
        Assert.Equal(CommercialAccessKind.Unavailable, access.CurrentSnapshot.Access);
        Assert.False(access.Allows(CommercialFeature.NewProcessing));
        // Purchasing stays possible while access is Unavailable. Confirming either purchase moves
        // to PaymentProcessing, and each action is paired with the kind string its order request
        // must carry.
        foreach (var (action, kind) in new[] { (CommercialAccessActionKind.ConfirmProPurchase, "pro"), (CommercialAccessActionKind.ConfirmTopUpPurchase, "topUp") })
        {
            var result = await access.ExecuteAsync(new(CommercialAccessScreen.ReviewProPayment, action, access.CreatePresentationContext()), CancellationToken.None);
            Assert.Equal(CommercialAccessScreen.PaymentProcessing, result.NextScreen);
            // Bodies[^1] is the latest recorded request body, the one sent for the order just
            // confirmed.
            Assert.Contains($"\"kind\":\"{kind}\"", server.Bodies[^1]);
        }
        // Two confirmed purchases open two hosted checkout pages.
        Assert.Equal(2, checkout.Opened.Count);
    }

    [Fact]
    public async Task Registration_typed_in_capitals_is_sent_with_the_first_sign_in()
    {
        using var server = new SignUpServer();
        var legal = new SandboxLegalMaterial("2026-01", "2026-01", new Uri(SandboxDesktopConfiguration.ApiOrigin + "terms"), new Uri(SandboxDesktopConfiguration.ApiOrigin + "privacy"));
        // The identity provider verifies every address, human verification is unavailable, and all
        // HTTP traffic goes to the stub. The refresh file is kept under _root.
        using var sessions = new AuthenticationSessionCoordinator(
            new SandboxAuthenticationClient(new VerifiedProvider(), new UnavailableHumanVerificationProvider(), legal, server, new TestDevice()),
            new DpapiRefreshCredentialStore(Path.Combine(_root, "refresh-session.v1.bin"), SandboxDesktopConfiguration.EnvironmentId));
        var version = HttpAuthenticationClient.CurrentAppVersion;

        // The address is registered with capitals and comes back lowercase in the pending
        // registration.
        var pending = await sessions.RegisterAsync(new RegistrationInput("Amina Rahman", "Gulf MEP", "Amina@GulfMEP.ae", "", "", "AE", true, true, version), CancellationToken.None);
        // An empty password gets through because VerifiedProvider's login takes no password at
        // all.
        var session = await sessions.SignInAsync("amina@gulfmep.ae", "", false, version, CancellationToken.None);

        Assert.Equal("amina@gulfmep.ae", pending.Email);
        Assert.Equal("amina@gulfmep.ae", session.User.Email);
        // The stub refuses every session exchange without a "profile" key (409 profile_required).
        // Exactly one exchange carried a profile, and it held the company name typed at
        // registration.
        Assert.Contains("\"companyName\":\"Gulf MEP\"", Assert.Single(server.Exchanges, body => body.Contains("profile")));
        // The registration form's country list names every country in the form's language.
        Assert.Equal("فرنسا", Assert.Single(AuthenticationInputValidator.Countries(AppLanguage.Arabic), country => country.Code == "FR").DisplayName);
        // Each Arabic display name must contain at least one Arabic-script character.
        Assert.All(AuthenticationInputValidator.Countries(AppLanguage.Arabic), country => Assert.Matches(@"\p{IsArabic}", country.DisplayName));
    }

    public void Dispose()
    {
        // Recursive delete removes whatever files the stores wrote. The Exists check covers tests
        // that never created the folder.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Reports itself configured and returns the given snapshot for every state request; the
    /// catalog is Unavailable. Order, usage and cancellation calls throw NotSupportedException, so
    /// a test fails if the runtime attempts one.
    /// </summary>
    private sealed class FixedStateClient(CommercialAccessSnapshot snapshot) : ICommercialAccessApiClient
    {
        public bool IsConfigured => true;
        public Task<CommercialCatalog> GetCatalogAsync(CancellationToken cancellationToken) => Task.FromResult(CommercialCatalog.Unavailable);
        public Task<CommercialAccessSnapshot> GetStateAsync(CancellationToken cancellationToken) => Task.FromResult(snapshot);
        public Task<CommercialHostedOrder> CreateHostedOrderAsync(CommercialOrderKind kind, string locale, string idempotencyKey, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CommercialOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task CancelSubscriptionAsync(string idempotencyKey, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CommercialUsageAuthorization> BeginUsageAsync(string meter, string sourceRevision, string idempotencyKey, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task ArmUsageAsync(string operationToken, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<CommercialUsageCompletion> CompleteUsageAsync(string operationToken, string outcome, CancellationToken cancellationToken) => throw new NotSupportedException();
        public void Dispose() { }
    }

    private sealed class SessionSource(DateTimeOffset accessExpiresAt) : ICommercialSessionSource
    {
        /// <summary>
        /// One fixed session: access expires at the constructor argument and refresh expires a day
        /// later. GetAccessTokenAsync hands out the token without checking expiry, so only the
        /// runtime's serverAccessExpiresAt can end access.
        /// </summary>
        public AuthenticationSession? CurrentSession { get; } = new("access", accessExpiresAt, "refresh", accessExpiresAt.AddDays(1), "device", false,
            new AuthenticatedUser("user-1", "Amina Rahman", "Gulf MEP", "amina@gulfmep.ae", "AE", "user"));
        public Task<string> GetAccessTokenAsync(string appVersion, CancellationToken cancellationToken) => Task.FromResult("access");
    }

    private sealed class RecordingCheckout : ICommercialCheckoutLauncher
    {
        public List<Uri> Opened { get; } = [];
        /// <summary>
        /// Records the hosted URI instead of opening anything.
        /// </summary>
        public void Open(Uri hostedUri) => Opened.Add(hostedUri);
    }

    /// <summary>Answers the commercial gateway; an order is echoed back with the kind it was sent and stays unpaid.</summary>
    private sealed class CommerceServer(string state) : HttpMessageHandler
    {
        /// <summary>
        /// Holds one entry per request in arrival order, with an empty string for requests without
        /// content.
        /// </summary>
        public List<string> Bodies { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            Bodies.Add(body);
            // Any path other than catalog or state is treated as order creation. The body must be
            // JSON with a kind property, or Parse or GetProperty throws. GetRawText copies the
            // kind with its quotes, and Bodies.Count numbers the order and hosted URI, so the
            // first order after two earlier requests is order-3.
            var reply = request.RequestUri!.AbsolutePath switch
            {
                "/api/commercial/catalog" => """{"currency":"AED","proBillingInterval":"month"}""",
                "/api/commercial/state" => state,
                _ => $$"""{"orderId":"order-{{Bodies.Count}}","hostedUri":"https://pay.invalid/{{Bodies.Count}}","status":"pending","kind":{{System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("kind").GetRawText()}}}"""
            };
            return new(System.Net.HttpStatusCode.OK) { Content = new StringContent(reply) };
        }
    }

    /// <summary>Answers sign-up: a new account's first session exchange asks for its profile.</summary>
    private sealed class SignUpServer : HttpMessageHandler
    {
        /// <summary>
        /// Only bodies sent to the provider session exchange are kept.
        /// </summary>
        public List<string> Exchanges { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            // Unix milliseconds: the issued access token expires 600,000 ms (10 minutes) ahead and
            // the refresh token 86,400,000 ms (one day) ahead.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (request.RequestUri!.AbsolutePath == "/api/auth/provider/session") Exchanges.Add(body);
            // Readiness and device activation always succeed. Every other request without a
            // "profile" key gets 409 profile_required, and one with a profile gets 201 with a
            // session for the registered user.
            var (status, reply) = request.RequestUri.AbsolutePath switch
            {
                "/readiness" => (200, """{"service":"mep-ralvino-billing-sandbox","environment":"sandbox","ready":true,"customerCapabilitiesEnabled":true}"""),
                "/api/devices/activate" => (200, $$"""{"status":"active","deviceId":"{{TestDevice.Id}}"}"""),
                _ when !body.Contains("\"profile\"") => (409, """{"error":"profile_required"}"""),
                _ => (201, $$$"""{"accessToken":"{{{new string('a', 43)}}}","accessExpiresAt":{{{now + 600_000}}},"refreshToken":"{{{new string('r', 43)}}}","refreshExpiresAt":{{{now + 86_400_000}}},"user":{"id":"user-1","fullName":"Amina Rahman","companyName":"Gulf MEP","email":"amina@gulfmep.ae","country":"AE","role":"user"}}""")
            };
            return new((System.Net.HttpStatusCode)status) { Content = new StringContent(reply) };
        }
    }

    private sealed class VerifiedProvider : ISandboxIdentityProvider
    {
        /// <summary>
        /// Lowercases the address it is given and always reports it verified, whether or not signup
        /// is set.
        /// </summary>
        public Task<SandboxProviderIdentity> LoginAsync(string email, bool signup, CancellationToken cancellationToken) =>
            Task.FromResult(new SandboxProviderIdentity("provider-token", "auth0|amina", email.ToLowerInvariant(), true));
    }

    private sealed class TestDevice : IDeviceIdentity
    {
        public const string Id = "dddddddddddddddddddddddddddddddddddddddddd0";
        public DevicePublicIdentity PublicIdentity { get; } = new(Id, "ES256", "spki", "test", false);
        /// <summary>
        /// Returns a 64-byte buffer without reading the payload; the stub server never inspects it.
        /// </summary>
        public byte[] Sign(ReadOnlySpan<byte> payload) => new byte[64];
        public void DestroyAfterServerRevocation() { }
    }
}
