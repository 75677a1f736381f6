
/*
 * Holds one immutable sign-in result from the provider: the access token, subject, email and
 * email-verified flag.
 */
namespace RenriRio.Wpf.Authentication;

public sealed class SandboxProviderIdentity
{
    public SandboxProviderIdentity(string accessToken, string subject, string email, bool emailVerified)
    {
        AccessToken = accessToken;
        Subject = subject;
        Email = email;
        EmailVerified = emailVerified;
    }

    public string AccessToken { get; }
    public string Subject { get; }
    public string Email { get; }
    public bool EmailVerified { get; }
    /// <summary>
    /// Returns a fixed label, so formatting or logging this object does not print the token or
    /// email.
    /// </summary>
    public override string ToString() => "Sandbox provider identity";
}
