/*
 * Picks the authentication client used at startup. A fixed gateway base address must parse as an
 * absolute HTTPS origin with a root path and no query, fragment or user info. If it passes, the
 * production client is returned. If not, a client is returned whose calls all fail with
 * service_not_configured, and whose IsConfigured reports false to the session coordinator. A
 * human-verification provider that always fails is defined alongside it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.LocalBridge;

namespace RenriRio.Wpf.Authentication;

public static class ProductionAuthenticationFactory
{
    internal const string ApprovedBaseUrl = "https://auth.vendor.example/";

    /// <summary>
    /// Throws service_not_configured when any check fails, and otherwise returns just scheme, host
    /// and port with one trailing slash.
    /// </summary>
    internal static Uri RequireApprovedGatewayOrigin()
    {
        if (!Uri.TryCreate(ApprovedBaseUrl, UriKind.Absolute, out Uri? approved)
            || approved.Scheme != Uri.UriSchemeHttps
            || approved.AbsolutePath != "/"
            || !string.IsNullOrEmpty(approved.Query)
            || !string.IsNullOrEmpty(approved.Fragment)
            || !string.IsNullOrEmpty(approved.UserInfo))
            throw new AuthenticationUiException("service_not_configured", false);
        return new Uri(approved.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/",
            UriKind.Absolute);
    }

    /// <summary>
    /// The returned origin is discarded; the call serves only as a configuration check.
    /// </summary>
    public static IAuthenticationClient Create()
    {
        try { RequireApprovedGatewayOrigin(); }
        catch (AuthenticationUiException)
        { return new UnavailableAuthenticationClient(); }
        return new ProductionAuthenticationClient();
    }
}

public sealed class UnavailableAuthenticationClient : IAuthenticationClient
{
    public bool IsConfigured => false;
    /// <summary>
    /// Failures are returned as faulted tasks rather than thrown directly, so they surface where
    /// the caller awaits.
    /// </summary>
    private static Task<T> Unavailable<T>() =>
        Task.FromException<T>(new AuthenticationUiException("service_not_configured", false));
    private static Task Unavailable() =>
        Task.FromException(new AuthenticationUiException("service_not_configured", false));
    public Task<PendingEmailVerification> RegisterAsync(RegistrationInput input,
        CancellationToken cancellationToken) => Unavailable<PendingEmailVerification>();
    public Task VerifyEmailAsync(PendingEmailVerification pending, string code,
        CancellationToken cancellationToken) => Unavailable();
    public Task ResendVerificationAsync(PendingEmailVerification pending,
        CancellationToken cancellationToken) => Unavailable();
    public Task<AuthenticationSession> SignInAsync(string email, string password,
        string appVersion, CancellationToken cancellationToken) =>
        Unavailable<AuthenticationSession>();
    public Task<AuthenticationSession> SignInAsync(
        string email, string password, string appVersion, bool keepSignedIn,
        CancellationToken cancellationToken) => Unavailable<AuthenticationSession>();
    public Task<AuthenticationSession> RefreshAsync(string refreshToken, string deviceId,
        string appVersion, CancellationToken cancellationToken) =>
        Unavailable<AuthenticationSession>();
    public Task LogoutAsync(string accessToken, string refreshToken, string deviceId,
        CancellationToken cancellationToken) => Unavailable();
    public Task ForgotPasswordAsync(string email, string appVersion, CancellationToken cancellationToken) => Unavailable();
    public Task ResetPasswordAsync(string resetToken, string password,
        string confirmPassword, CancellationToken cancellationToken) => Unavailable();
}

public sealed class UnavailableHumanVerificationProvider : IHumanVerificationProvider
{
    /// <summary>
    /// Every request fails with challenge_not_configured, as a faulted task.
    /// </summary>
    public Task<string> AcquireTokenAsync(HumanVerificationAction action,
        CancellationToken cancellationToken) =>
        Task.FromException<string>(new AuthenticationUiException("challenge_not_configured", false));
}
