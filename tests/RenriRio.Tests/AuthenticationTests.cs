using RenriRio.Wpf.Authentication;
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
    public async Task Startup_restores_no_session_from_an_empty_credential_store()
    {
        using var sessions = StartupCoordinator();

        var session = await sessions.RestoreForStartupAsync(HttpAuthenticationClient.CurrentAppVersion, CancellationToken.None);

        Assert.Null(session);
        Assert.Null(sessions.CurrentSession);
        Assert.Null(sessions.StartupRestoreErrorCode);
    }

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
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData(null)]
    public void Validator_refuses_an_empty_email(string? email)
    {
        var error = Assert.Throws<AuthenticationUiException>(() => AuthenticationInputValidator.NormalizeEmail(email));
        Assert.Equal("invalid_email", error.PublicCode);
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }
}
