using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.CommercialAccess;
using Xunit;

namespace RenriRio.Tests;

public sealed class AuthenticationTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renririo-auth-" + Guid.NewGuid().ToString("N"));

    private AuthenticationSessionCoordinator StartupCoordinator() => new(
        CustomerProductionComposition.Current.CreateAuthenticationClient(),
        new DpapiRefreshCredentialStore(Path.Combine(_root, "refresh-session.v1.bin"),
            CustomerProductionDesktopConfiguration.EnvironmentId));

    [Fact]
    public async Task Placeholder_customer_configuration_keeps_sign_in_unavailable_and_stores_nothing()
    {
        Assert.Contains("customer_api_origin_invalid",
            CustomerProductionDesktopConfiguration.ValidateCandidate(CustomerProductionDesktopConfiguration.PublicBeta));
        Assert.False(CustomerProductionComposition.Current.IsConfigured);
        using var sessions = StartupCoordinator();

        var error = await Assert.ThrowsAsync<AuthenticationUiException>(() => sessions.SignInAsync(
            "estimator@contoso.com", "a long enough password", true, HttpAuthenticationClient.CurrentAppVersion,
            CancellationToken.None));

        Assert.Equal("service_not_configured", error.PublicCode);
        Assert.Null(sessions.CurrentSession);
        Assert.False(File.Exists(Path.Combine(_root, "refresh-session.v1.bin")));
        Assert.Throws<AuthenticationUiException>(() => CustomerProductionComposition.Current.RequireApprovedGatewayOrigin());
        // A blank e-mail address is refused before anything else is tried.
        Assert.Equal("invalid_email", (await Assert.ThrowsAsync<AuthenticationUiException>(() => sessions.SignInAsync(
            "   ", "a long enough password", true, HttpAuthenticationClient.CurrentAppVersion, CancellationToken.None))).PublicCode);
    }

    [Fact]
    public async Task Unavailable_commercial_service_leaves_review_only_access()
    {
        using var access = new CommercialAccessRuntime(
            CustomerProductionComposition.Current.CreateCommercialAccessClient(null),
            usageCompletionsPath: Path.Combine(_root, "usage-completions.v1.bin"),
            dataRootPath: _root,
            ownerUserId: "user-1",
            hasActiveCalculationOperation: () => true,
            serverAccessExpiresAt: () => DateTimeOffset.UtcNow.AddMinutes(10));

        await access.InitializeForStartupAsync();

        Assert.False(access.CurrentSnapshot.Allows(CommercialFeature.NewProcessing));
        Assert.True(access.Allows(CommercialFeature.ReviewExistingProjects));
        Assert.Equal(CommercialAccessKind.Unavailable, access.CurrentSnapshot.Access);
        Assert.False(access.JustVerifiedForStartup);
        var refused = await Assert.ThrowsAsync<CommercialAccessException>(
            () => access.BeginProcessingAsync("revision-1", CancellationToken.None));
        Assert.Equal("pro_required", refused.PublicCode);
    }

    [Fact]
    public async Task Server_snapshots_outside_the_access_rules_or_past_their_lease_grant_nothing()
    {
        var all = new CommercialCapabilities(true, true, true, true, true, true, true, true);
        var now = DateTimeOffset.UtcNow;
        var inflatedPreview = new CommercialAccessSnapshot(CommercialAccessKind.FreePreview, "active", all, 2, 2);
        var lapsedPro = new CommercialAccessSnapshot(CommercialAccessKind.Pro, "active", all,
            ProcessingRemainingPercent: 50, CurrentPeriodEnd: now.AddDays(20),
            Authority: new CommercialAuthority(now, now.AddSeconds(-1), now.AddHours(1), now.AddDays(20), null));
        foreach (var snapshot in new[] { inflatedPreview, lapsedPro })
        {
            using var access = new CommercialAccessRuntime(new FixedStateClient(snapshot));

            await access.InitializeForStartupAsync();

            Assert.False(access.Allows(CommercialFeature.NewProcessing));
            Assert.False(access.Allows(CommercialFeature.FullPackageExport));
        }
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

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
}
