/*
 * Immutable records carry sign-up input, a pending verification, the signed-in user and the
 * session tokens, plus an exception carrying a code and two flags. The stored refresh credential
 * holds the same refresh token, refresh expiry and device id fields as the session.
 */
using System;

namespace RenriRio.Wpf.Authentication;

public sealed record RegistrationInput(
    string FullName,
    string CompanyName,
    string Email,
    string Password,
    string ConfirmPassword,
    string Country,
    bool TermsAccepted,
    bool PrivacyAccepted,
    string AppVersion);

public sealed record PendingEmailVerification(string Email, string VerificationToken);

public sealed record AuthenticatedUser(
    string Id,
    string FullName,
    string CompanyName,
    string Email,
    string Country,
    string Role)
{
    /// <summary>
    /// Optional profile fields default to empty strings, so they are non-null unless an initializer
    /// sets them otherwise.
    /// </summary>
    public string JobTitle { get; init; } = "";
    public string CompanyPhone { get; init; } = "";
    public string CompanyAddress { get; init; } = "";
    public long? ProfileRevision { get; init; }
}

public sealed record AuthenticationSession(
    string AccessToken,
    DateTimeOffset AccessExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt,
    string DeviceId,
    bool KeepSignedIn,
    AuthenticatedUser User)
{
    /// <summary>
    /// Alias for the access-token expiry, not the refresh expiry.
    /// </summary>
    public DateTimeOffset ExpiresAt => AccessExpiresAt;
    public string? SessionId { get; init; }
}

public sealed record StoredRefreshCredential(
    string RefreshToken,
    DateTimeOffset RefreshExpiresAt,
    string DeviceId);

public sealed class AuthenticationUiException : Exception
{
    /// <summary>
    /// The exception message is the public code itself; both flags default to false.
    /// </summary>
    public AuthenticationUiException(string publicCode, bool serverStateChanged = false, bool retryable = false) : base(publicCode)
    {
        PublicCode = publicCode;
        ServerStateChanged = serverStateChanged;
        Retryable = retryable;
    }

    public string PublicCode { get; }
    public bool ServerStateChanged { get; }
    public bool Retryable { get; }
}
