/*
 * Declares the contracts that the account and session code of the WPF app is written against. The
 * authentication client covers registration, email verification, sign-in, token refresh, logout
 * and password reset. Further interfaces expose the current session and access token, device
 * deactivation and sandbox device recovery, profile reading and saving, hosted profile completion,
 * session preparation, human-verification tokens, refresh-credential storage and a sandbox
 * identity login. Every member is an abstract signature, so call order, retries and error handling
 * are set by the implementers.
 */
namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Names the operation a human-verification token is requested for through
/// IHumanVerificationProvider.AcquireTokenAsync. There is one value for each of six
/// IAuthenticationClient operations, plus the start and verify steps of device recovery; refresh
/// and logout have no value.
/// </summary>
public enum HumanVerificationAction
{
    Register,
    VerifyEmail,
    Resend,
    SignIn,
    ForgotPassword,
    ResetPassword,
    DeviceRecoveryStart,
    DeviceRecoveryVerify
}

public interface IAuthenticationClient
{
    bool IsConfigured { get; }

    /// <summary>
    /// The returned PendingEmailVerification is the handle that VerifyEmailAsync and
    /// ResendVerificationAsync both take, so callers must keep it from registration until the code
    /// is confirmed.
    /// </summary>
    Task<PendingEmailVerification> RegisterAsync(
        RegistrationInput input,
        CancellationToken cancellationToken);

    Task VerifyEmailAsync(
        PendingEmailVerification pending,
        string code,
        CancellationToken cancellationToken);

    Task ResendVerificationAsync(
        PendingEmailVerification pending,
        CancellationToken cancellationToken);

    /// <summary>
    /// The overload below adds keepSignedIn; this shorter form leaves that choice to the
    /// implementer.
    /// </summary>
    Task<AuthenticationSession> SignInAsync(
        string email,
        string password,
        string appVersion,
        CancellationToken cancellationToken);

    Task<AuthenticationSession> SignInAsync(
        string email,
        string password,
        string appVersion,
        bool keepSignedIn,
        CancellationToken cancellationToken);

    /// <summary>
    /// Needs the refresh token together with the device id; LogoutAsync takes the same pair plus
    /// the access token.
    /// </summary>
    Task<AuthenticationSession> RefreshAsync(
        string refreshToken,
        string deviceId,
        string appVersion,
        CancellationToken cancellationToken);

    Task LogoutAsync(
        string accessToken,
        string refreshToken,
        string deviceId,
        CancellationToken cancellationToken);

    Task ForgotPasswordAsync(
        string email,
        string appVersion,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the password and its confirmation separately; any check that they match belongs to the
    /// implementer.
    /// </summary>
    Task ResetPasswordAsync(
        string resetToken,
        string password,
        string confirmPassword,
        CancellationToken cancellationToken);
}

/// <summary>
/// CurrentSession may be null, while GetAccessTokenAsync is asynchronous and takes the app version,
/// as sign-in and refresh do.
/// </summary>
public interface ICommercialSessionSource
{
    AuthenticationSession? CurrentSession { get; }

    Task<string> GetAccessTokenAsync(string appVersion, CancellationToken cancellationToken);
}

public interface IDeviceAuthorizationClient
{
    Task DeactivateCurrentDeviceAsync(
        string accessToken,
        string deviceId,
        CancellationToken cancellationToken);
}

/// <summary>
/// StartRecoveryAsync returns a challenge, VerifyRecoveryAsync takes a code and returns a device
/// list, and ReplaceDeviceAsync takes the id of the device being replaced and returns a new
/// session. None of these methods takes another's result as a parameter, so any state linking the
/// steps lives in the implementation.
/// </summary>
public interface ISandboxDeviceRecoveryClient
{
    bool CanRecoverDevice { get; }

    Task<SandboxRecoveryChallenge> StartRecoveryAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<SandboxRecoveryDevice>> VerifyRecoveryAsync(
        string code,
        CancellationToken cancellationToken);

    Task<AuthenticationSession> ReplaceDeviceAsync(
        string replacedDeviceId,
        CancellationToken cancellationToken);
}

public interface IAccountProfileClient
{
    Task<AuthenticatedUser> ReadProfileAsync(
        AuthenticationSession session,
        CancellationToken token);

    Task<AuthenticatedUser> SaveProfileAsync(
        AuthenticationSession session,
        AccountProfileEdit edit,
        CancellationToken token);
}

/// <summary>
/// Unlike IAccountProfileClient, no session is passed in: the service exposes a nullable
/// CurrentUser and raises ProfileChanged, and its refresh and save return no user.
/// </summary>
public interface IAccountProfileService
{
    AuthenticatedUser? CurrentUser { get; }

    event EventHandler? ProfileChanged;

    Task RefreshProfileAsync(CancellationToken token);

    Task SaveProfileAsync(
        AccountProfileEdit edit,
        CancellationToken token);
}

/// <summary>
/// Takes the same RegistrationInput as RegisterAsync but returns a session directly rather than a
/// pending verification; PendingProfileEmail is null when no completion is pending.
/// </summary>
public interface IHostedProfileCompletionClient
{
    string? PendingProfileEmail { get; }

    void CancelProfileCompletion();

    Task<AuthenticationSession> CompleteProfileAsync(
        RegistrationInput input,
        CancellationToken cancellationToken);
}

public interface IHostedIdentityAuthenticationClient
{
    SandboxLegalMaterial LegalMaterial { get; }
}

/// <summary>
/// Receives a session that already exists and returns no value, so it readies that session rather
/// than producing one.
/// </summary>
public interface IAuthenticatedSessionReadiness
{
    Task PrepareSessionAsync(
        AuthenticationSession session,
        CancellationToken cancellationToken);
}

public interface IHumanVerificationProvider
{
    Task<string> AcquireTokenAsync(
        HumanVerificationAction action,
        CancellationToken cancellationToken);
}

public interface IRefreshCredentialStore
{
    /// <summary>
    /// A null result means no credential is stored.
    /// </summary>
    Task<StoredRefreshCredential?> ReadAsync(CancellationToken cancellationToken);

    Task WriteAsync(
        StoredRefreshCredential credential,
        CancellationToken cancellationToken);

    Task DeleteAsync(CancellationToken cancellationToken);
}

public interface ISandboxIdentityProvider
{
    Task<SandboxProviderIdentity> LoginAsync(
        string email,
        bool signup,
        CancellationToken cancellationToken);
}
