/*
 * Holds the desktop app's single in-memory authentication session and keeps it in step with the
 * remote authentication client and a sealed refresh credential in local storage. Sign-in, startup
 * restore, access-token refresh, profile update, logout, device deactivation or replacement,
 * password reset and profile completion all take one semaphore, so only one of them changes the
 * session at a time. A session returned by the client passes ValidateSession and is then written
 * to the credential store, or the store is emptied when the session is not kept. Only after that
 * does it become CurrentSession; a failed write revokes the new credential remotely and clears
 * local state. Transport failures become AuthenticationUiException codes, and assigning
 * CurrentSession raises ProfileChanged whenever the user record differs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.LocalBridge;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// The same instance serves as the session source for commercial calls and as the profile service,
/// so both views always read the one CurrentSession.
/// </summary>
public sealed class AuthenticationSessionCoordinator : IDisposable,
    ICommercialSessionSource,
    IAccountProfileService
{
    /// <summary>
    /// Access tokens are treated as expiring one minute early: a token valid for 30 more seconds is
    /// refreshed, while one valid for 2 more minutes is reused.
    /// </summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromMinutes(1);
    private readonly IAuthenticationClient _client;
    private readonly IRefreshCredentialStore _credentialStore;
    /// <summary>
    /// One permit, released in each method's finally block. SemaphoreSlim is not reentrant, so a
    /// method already holding the gate must never call another method that waits on it, or it
    /// deadlocks.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;
    /// <summary>
    /// Written only through the CurrentSession setter, so the profile merge and the ProfileChanged
    /// notification are never bypassed.
    /// </summary>
    private AuthenticationSession? _currentSession;
    public AuthenticatedUser? CurrentUser => CurrentSession?.User;
    public event EventHandler? ProfileChanged;
    /// <summary>
    /// A null edit means "read the profile from the server" rather than save.
    /// </summary>
    public Task RefreshProfileAsync(CancellationToken token) => UpdateProfileAsync(edit: null, token);
    /// <summary>
    /// edit.Validate() is evaluated before UpdateProfileAsync starts, and its result is what gets
    /// sent to the server.
    /// </summary>
    public Task SaveProfileAsync(AccountProfileEdit edit, CancellationToken token) =>
        UpdateProfileAsync(edit.Validate(), token);
    /// <summary>
    /// The user id is captured first, and any edit must target that same account. The access token
    /// is then refreshed outside the gate, because GetAccessTokenAsync takes the gate itself. Under
    /// the gate, the session is checked again to be sure it still belongs to that user, since
    /// another call may have replaced it in between.
    /// </summary>
    private async Task UpdateProfileAsync(AccountProfileEdit? edit,
        CancellationToken token)
    {
        ThrowIfDisposed();
        string? expected = CurrentSession?.User.Id;
        if (expected is null) throw new AuthenticationUiException("session_invalid", false);
        if (edit is not null && edit.AccountId != expected)
            throw new AuthenticationUiException("session_invalid", false);
        // The returned token is discarded; the call only ensures the session's access token is
        // fresh (rotated if needed) before the profile request uses the session.
        await GetAccessTokenAsync(typeof(App).Assembly.GetName().Version!.ToString(), token)
            .ConfigureAwait(false);
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            AuthenticationSession session = CurrentSession
                ?? throw new AuthenticationUiException("session_invalid", false);
            // Guards against a logout or sign-in as a different account that completed while this
            // call waited for the gate.
            if (session.User.Id != expected)
                throw new AuthenticationUiException("session_invalid", false);
            // Profile support is optional on the client; without IAccountProfileClient both read
            // and save fail with profile_unavailable.
            IAccountProfileClient profiles = _client as IAccountProfileClient
                ?? throw new AuthenticationUiException("profile_unavailable", false);
            AuthenticatedUser user = edit is null
                ? await profiles.ReadProfileAsync(session, token).ConfigureAwait(false)
                : await profiles.SaveProfileAsync(session, edit, token).ConfigureAwait(false);
            // The server may change profile fields only: a different id, email or role, or a
            // missing ProfileRevision, rejects the response and leaves the session untouched.
            if (user.Id != expected || user.Email != session.User.Email
                || user.Role != session.User.Role || !user.ProfileRevision.HasValue)
                throw new AuthenticationUiException("service_unavailable", false);
            // Runs the returned user through the same edit validation as user input, so a profile
            // the UI could not re-save is rejected before it is committed.
            AccountProfileEdit.From(user).Validate();
            // Only User is replaced; the tokens are kept. Because ProfileRevision is set, the
            // setter's merge is skipped and ProfileChanged fires if the user differs.
            CurrentSession = session with { User = user };
        }
        catch (HttpRequestException)
        {
            // Only HTTP failures inside the gated section are mapped here; failures from the
            // earlier token refresh are already mapped by GetAccessTokenAsync.
            throw new AuthenticationUiException("network_error", false);
        }
        finally { _gate.Release(); }
    }
    public AuthenticationSessionCoordinator(IAuthenticationClient client,
        IRefreshCredentialStore credentialStore)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _credentialStore = credentialStore
            ?? throw new ArgumentNullException(nameof(credentialStore));
    }

    public bool IsConfigured => _client.IsConfigured;
    /// <summary>
    /// When true, SignInAsync sends an empty password instead of validating the one typed in.
    /// </summary>
    public bool UsesHostedIdentity => _client is IHostedIdentityAuthenticationClient;
    public SandboxLegalMaterial? LegalMaterial =>
        (_client as IHostedIdentityAuthenticationClient)?.LegalMaterial;
    public ISandboxDeviceRecoveryClient? DeviceRecovery =>
        _client as ISandboxDeviceRecoveryClient;
    /// <summary>
    /// Every change to the session, including clearing it, goes through this setter.
    /// </summary>
    public AuthenticationSession? CurrentSession
    {
        get => _currentSession;
        private set
        {
            // Refresh/stored sessions never carry these display-only companions.
            AuthenticatedUser? user = value?.User;
            // A user without ProfileRevision keeps the previous user's JobTitle, CompanyPhone,
            // CompanyAddress and ProfileRevision when the Id matches. For example, after a save at
            // revision 3, a refresh returning revision null still shows revision 3 and the saved
            // title. A different Id, or no previous user, takes the value as given.
            if (user is not null && !user.ProfileRevision.HasValue
                && _currentSession?.User is { } previous && user.Id == previous.Id)
                value = value! with
                {
                    User = user with
                    {
                        JobTitle = previous.JobTitle,
                        CompanyPhone = previous.CompanyPhone,
                        CompanyAddress = previous.CompanyAddress,
                        ProfileRevision = previous.ProfileRevision,
                    },
                };
            // Compares after the merge, so a refresh that only rotates tokens raises no event,
            // while sign-out (user to null) does.
            bool changed = !Equals(_currentSession?.User, value?.User);
            _currentSession = value;
            // The event is raised after the field is updated, so handlers see the new session.
            // Because of ConfigureAwait(false), it may run on a thread other than the UI thread.
            if (changed) ProfileChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Set only by RestoreForStartupAsync to the code of a recoverable restore failure, and reset
    /// to null at the start of each such call.
    /// </summary>
    public string? StartupRestoreErrorCode { get; private set; }

    /// <summary>
    /// Registration and email verification pass straight to the client without the gate or error
    /// translation, and do not touch the session.
    /// </summary>
    public Task<PendingEmailVerification> RegisterAsync(RegistrationInput input,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        return _client.RegisterAsync(input, cancellationToken);
    }

    public Task VerifyEmailAsync(PendingEmailVerification pending, string code,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        return _client.VerifyEmailAsync(pending, code, cancellationToken);
    }

    public Task ResendVerificationAsync(PendingEmailVerification pending,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        return _client.ResendVerificationAsync(pending, cancellationToken);
    }

    public async Task<AuthenticationSession> SignInAsync(string email, string password,
        bool keepSignedIn, string appVersion, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Input is normalized and validated before the gate is taken, so bad input never waits for
        // or blocks other session work.
        email = AuthenticationInputValidator.NormalizeEmail(email);
        // With a hosted-identity client the password is replaced by an empty string and not
        // validated; otherwise it must pass the password validator.
        password = UsesHostedIdentity ? string.Empty : AuthenticationInputValidator.Password(password);
        ValidateAppVersion(appVersion);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AuthenticationSession session;
            try
            {
                session = await _client.SignInAsync(
                        email, password, appVersion, keepSignedIn, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            // The caller's choice overrides whatever KeepSignedIn the client returned.
            session = ValidateSession(session) with { KeepSignedIn = keepSignedIn };
            try
            {
                // Not keeping the session deletes any older stored credential, so a previously
                // persisted session cannot be restored at the next start.
                if (keepSignedIn)
                {
                    await _credentialStore.WriteAsync(ToStoredCredential(session), cancellationToken).ConfigureAwait(false);
                }
                else await _credentialStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The new session is revoked before the cancellation is rethrown, so a credential
                // that was never stored is not left valid on the server.
                await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false);
                throw new AuthenticationUiException("secure_storage_unavailable", false);
            }
            // The session is published only after storage succeeded; any earlier failure leaves
            // the previous CurrentSession as it was.
            CurrentSession = session;
            return session;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Recoverable failures become a null result, with their code kept in StartupRestoreErrorCode
    /// and recorded in diagnostics; any other code, or a non-UI exception, propagates to the
    /// caller.
    /// </summary>
    public async Task<AuthenticationSession?> RestoreForStartupAsync(
        string appVersion, CancellationToken cancellationToken = default)
    {
        StartupRestoreErrorCode = null;
        try
        {
            return await RestoreAsync(appVersion, cancellationToken).ConfigureAwait(false);
        }
        catch (AuthenticationUiException exception)
            when (IsRecoverableStartupFailure(exception.PublicCode))
        {
            StartupRestoreErrorCode = exception.PublicCode;
            SandboxStartupDiagnostics.Record(
                "session_restore_blocked",
                reasonCode: exception.PublicCode);
            return null;
        }
    }

    /// <summary>
    /// The session is cleared first, so a restore that fails at any point leaves the app signed
    /// out. A missing credential returns null. An expired one is deleted and returns null.
    /// Otherwise the stored refresh token is exchanged for a new session, which is stored again and
    /// published.
    /// </summary>
    public async Task<AuthenticationSession?> RestoreAsync(string appVersion,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ValidateAppVersion(appVersion);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CurrentSession = null;
            StoredRefreshCredential? saved;
            try { saved = await _credentialStore.ReadAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                CurrentSession = null;
                throw new AuthenticationUiException("secure_storage_unavailable", false);
            }
            if (saved is null) { CurrentSession = null; return null; }
            // The comparison is inclusive: a credential expiring exactly now counts as expired.
            if (saved.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            {
                await DeleteStoredCredentialDuringRestoreAsync().ConfigureAwait(false);
                return null;
            }
            try
            {
                AuthenticationSession session = await _client.RefreshAsync(
                        saved.RefreshToken, saved.DeviceId, appVersion, cancellationToken)
                    .ConfigureAwait(false);
                session = ValidateSession(session) with { KeepSignedIn = true };
                // The refreshed session must keep the stored device id and may not push refresh
                // expiry past the stored value. For example, a stored expiry at T allows a new
                // expiry at T or earlier, but not at T plus one day; failing either check lands in
                // the authoritative-failure catch below.
                if (session.DeviceId != saved.DeviceId || session.RefreshExpiresAt > saved.RefreshExpiresAt)
                    throw new AuthenticationUiException("session_invalid", false);
                try { await _credentialStore.WriteAsync(ToStoredCredential(session), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false); throw; }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                { await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false); throw new AuthenticationUiException("secure_storage_unavailable", false); }
                // Remote readiness must succeed before the session is published; if it throws, the
                // new credential is already stored but CurrentSession stays null.
                if (_client is IAuthenticatedSessionReadiness readiness)
                    await readiness.PrepareSessionAsync(session, cancellationToken).ConfigureAwait(false);
                CurrentSession = session;
                return session;
            }
            catch (AuthenticationUiException exception)
                when (IsAuthoritativeSessionFailure(exception.PublicCode))
            {
                await DeleteStoredCredentialDuringRestoreAsync().ConfigureAwait(false);
                return null;
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the current access token when it is still valid beyond RefreshSkew. Otherwise it
    /// rotates the session with the refresh token, checks that the result is the same session,
    /// persists it when the session is kept, and publishes it. It throws session_invalid when no
    /// usable session remains.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(string appVersion,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ValidateAppVersion(appVersion);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AuthenticationSession current = CurrentSession
                ?? throw new AuthenticationUiException("session_invalid", false);
            if (current.AccessExpiresAt > DateTimeOffset.UtcNow + RefreshSkew)
            {
                if (_client is IAuthenticatedSessionReadiness readiness)
                    await readiness.PrepareSessionAsync(current, cancellationToken).ConfigureAwait(false);
                return current.AccessToken;
            }
            // An expired refresh token ends the session: a kept session also deletes its stored
            // credential, while a session that was never stored is simply cleared.
            if (current.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            {
                if (current.KeepSignedIn) await DeleteStoredCredentialAfterInvalidationAsync().ConfigureAwait(false);
                else CurrentSession = null;
                throw new AuthenticationUiException("session_invalid", false);
            }
            try
            {
                AuthenticationSession refreshed = await _client.RefreshAsync(
                        current.RefreshToken, current.DeviceId, appVersion, cancellationToken)
                    .ConfigureAwait(false);
                refreshed = ValidateSession(refreshed) with { KeepSignedIn = current.KeepSignedIn };
                // The rotated session must have the same user, device and session id, with no
                // later refresh expiry; anything else is handled as an authoritative failure
                // below.
                if (refreshed.User.Id != current.User.Id || refreshed.DeviceId != current.DeviceId
                    || refreshed.SessionId != current.SessionId || refreshed.RefreshExpiresAt > current.RefreshExpiresAt)
                    throw new AuthenticationUiException("session_invalid", false);
                // A session that is not kept was never written to the store, so rotation does not
                // write it either.
                if (refreshed.KeepSignedIn)
                {
                    try { await _credentialStore.WriteAsync(ToStoredCredential(refreshed), cancellationToken).ConfigureAwait(false); }
                    catch (OperationCanceledException) { await RevokeAndClearAfterStorageFailureAsync(refreshed).ConfigureAwait(false); throw; }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                    { await RevokeAndClearAfterStorageFailureAsync(refreshed).ConfigureAwait(false); throw new AuthenticationUiException("secure_storage_unavailable", false); }
                }
                if (_client is IAuthenticatedSessionReadiness readiness)
                {
                    // Publish the rotated session immediately so old in-flight
                    // callers cannot spend the superseded refresh token while this
                    // replacement is proving remote readiness.
                    CurrentSession = refreshed;
                    await readiness.PrepareSessionAsync(refreshed, cancellationToken).ConfigureAwait(false);
                }
                // Publishes the session for clients without readiness support; after a readiness
                // check it assigns the same value again, which raises no second event.
                CurrentSession = refreshed;
                return refreshed.AccessToken;
            }
            catch (AuthenticationUiException exception)
                when (IsAuthoritativeSessionFailure(exception.PublicCode))
            {
                // Rethrows the original exception so callers see the specific code, such as
                // refresh_reused, after local state is cleared.
                if (current.KeepSignedIn) await DeleteStoredCredentialAfterInvalidationAsync().ConfigureAwait(false);
                else CurrentSession = null;
                throw;
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Not gated and does not touch the session; only the email is normalized before the request.
    /// </summary>
    public async Task RequestPasswordResetAsync(string email, string appVersion,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ValidateAppVersion(appVersion);
        try
        {
            await _client.ForgotPasswordAsync(
                    AuthenticationInputValidator.NormalizeEmail(email), appVersion,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new AuthenticationUiException("network_error", false);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AuthenticationUiException("network_error", false);
        }
    }

    public async Task ResetPasswordAsync(string resetToken, string password, string confirmPassword,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Both values pass the password validator before the ordinal comparison, so "Secret1" and
        // "secret1" count as a mismatch.
        password = AuthenticationInputValidator.Password(password);
        confirmPassword = AuthenticationInputValidator.Password(confirmPassword);
        if (!password.Equals(confirmPassword, StringComparison.Ordinal))
            throw new AuthenticationUiException("password_mismatch", false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // A failed server reset throws before the local cleanup below, leaving the current
                // session and stored credential in place.
                await _client.ResetPasswordAsync(resetToken, password, confirmPassword, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            // CancellationToken.None keeps cleanup from being abandoned halfway once the server
            // has accepted the reset. The finally clause clears the session even when the delete
            // fails.
            try { await _credentialStore.DeleteAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { throw new AuthenticationUiException("secure_storage_unavailable", false); }
            finally { CurrentSession = null; }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Requires a current session. Network failures leave both the session and the stored
    /// credential intact, so logout can be retried.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AuthenticationSession current = CurrentSession
                ?? throw new AuthenticationUiException("session_invalid", false);
            try
            {
                // Sends both tokens and the device id, so the server can revoke the refresh
                // credential as well as the access token.
                await _client.LogoutAsync(
                        current.AccessToken, current.RefreshToken, current.DeviceId, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (AuthenticationUiException exception)
                when (IsAuthoritativeSessionFailure(exception.PublicCode))
            {
                // A revoked/reused replacement proves this credential is no longer
                // usable. The caller must still clear the sealed local material.
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            // Local deletion ignores the caller's token once the server step is done, and the
            // session is cleared even if storage fails.
            try { await _credentialStore.DeleteAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { throw new AuthenticationUiException("secure_storage_unavailable", false); }
            finally { CurrentSession = null; }
        }
        finally { _gate.Release(); }
    }

    // Remove this exact active desktop on the server; only then is the sealed
    // refresh credential cleared.
    public async Task DeactivateCurrentDeviceAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AuthenticationSession current = CurrentSession
                ?? throw new AuthenticationUiException("session_invalid", false);
            // A client without device-authorization support fails before any server or local state
            // changes.
            if (_client is not IDeviceAuthorizationClient deviceClient)
                throw new AuthenticationUiException("service_unavailable", false);
            AuthenticationUiException? cleanupWarning = null;
            try
            {
                await deviceClient.DeactivateCurrentDeviceAsync(
                        current.AccessToken, current.DeviceId, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (AuthenticationUiException cleanup) when (cleanup.ServerStateChanged)
            {
                cleanupWarning = cleanup;
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            AuthenticationUiException? storeWarning = null;
            try { await _credentialStore.DeleteAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { storeWarning = new AuthenticationUiException("secure_storage_unavailable", serverStateChanged: true); }
            finally { CurrentSession = null; }
            // Either held-back warning, from the server or from storage, surfaces as one
            // secure_storage_unavailable error with serverStateChanged set, and only after local
            // state is cleared.
            if (cleanupWarning is not null || storeWarning is not null)
                throw new AuthenticationUiException(
                    "secure_storage_unavailable", serverStateChanged: true);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// KeepSignedIn comes from the session the recovery client returns. The bare catch means any
    /// storage failure, including cancellation, revokes the new session and reports
    /// secure_storage_unavailable with serverStateChanged set. Client errors from
    /// ReplaceDeviceAsync are not translated.
    /// </summary>
    public async Task<AuthenticationSession> ReplaceRecoveredDeviceAsync(
        string deviceId, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Checked before the gate, so an unsupported client fails without waiting.
        ISandboxDeviceRecoveryClient recovery = DeviceRecovery
            ?? throw new AuthenticationUiException("recovery_unavailable", false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AuthenticationSession session = ValidateSession(
                await recovery.ReplaceDeviceAsync(deviceId, cancellationToken).ConfigureAwait(false));
            try
            {
                if (session.KeepSignedIn)
                    await _credentialStore.WriteAsync(ToStoredCredential(session), cancellationToken)
                        .ConfigureAwait(false);
                else await _credentialStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false);
                throw new AuthenticationUiException(
                    "secure_storage_unavailable", serverStateChanged: true);
            }
            CurrentSession = session;
            return session;
        }
        finally { _gate.Release(); }
    }

    private async Task RevokeAndClearAfterStorageFailureAsync(AuthenticationSession session)
    {
        // A newly minted durable credential must not outlive a failed local
        // write. Cleanup is bounded and protected independently from request
        // cancellation. Local session state is cleared even if that revocation
        // cannot complete, so tokens are not retained in process memory.
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
        try
        {
            try
            {
                await _client.LogoutAsync(session.AccessToken, session.RefreshToken,
                        session.DeviceId, timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is AuthenticationUiException or HttpRequestException or OperationCanceledException)
            { }
            // The store is emptied as well, so a half-written credential cannot be restored at the
            // next start.
            try { await _credentialStore.DeleteAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { }
            CurrentSession = null;
        }
        finally { timeout.Dispose(); }
    }

    /// <summary>
    /// Deletes with CancellationToken.None and clears the session in finally; a storage failure is
    /// reported as secure_storage_unavailable after the session is already cleared.
    /// </summary>
    private async Task DeleteStoredCredentialDuringRestoreAsync()
    {
        try { await _credentialStore.DeleteAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { throw new AuthenticationUiException("secure_storage_unavailable", false); }
        finally { CurrentSession = null; }
    }

    /// <summary>
    /// Behaves the same as the restore variant; it is used by GetAccessTokenAsync when a kept
    /// session becomes unusable.
    /// </summary>
    private async Task DeleteStoredCredentialAfterInvalidationAsync()
    {
        try { await _credentialStore.DeleteAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { throw new AuthenticationUiException("secure_storage_unavailable", false); }
        finally { CurrentSession = null; }
    }

    /// <summary>
    /// Only the refresh token, its expiry and the device id are persisted; the access token and
    /// user record stay in memory.
    /// </summary>
    private static StoredRefreshCredential ToStoredCredential(AuthenticationSession session) =>
        new(session.RefreshToken, session.RefreshExpiresAt, session.DeviceId);

    /// <summary>
    /// Rejects an invalid device id, access or refresh tokens that are not exactly 43 characters
    /// long, or a refresh expiry not strictly later than the access expiry; each is reported as
    /// service_unavailable.
    /// </summary>
    private static AuthenticationSession ValidateSession(AuthenticationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!AuthenticationDeviceId.IsValid(session.DeviceId)
            || session.AccessToken.Length != 43
            || session.RefreshToken.Length != 43
            || session.RefreshExpiresAt <= session.AccessExpiresAt)
            throw new AuthenticationUiException("service_unavailable", false);
        return session;
    }
    /// <summary>
    /// Codes meaning the credential is permanently unusable; callers delete stored material on
    /// these instead of retrying.
    /// </summary>
    private static bool IsAuthoritativeSessionFailure(string code) => code is
        "session_invalid" or "session_revoked" or "refresh_expired" or "refresh_reused";

    // Only transport, configuration, device or recoverable credential-store
    // states fall through to public entry at startup; anything else fails closed.
    private static bool IsRecoverableStartupFailure(string code) => code is
        "network_error" or "service_not_configured" or "owner_step_up_required"
        or "service_unavailable" or "browser_unavailable" or "customer_services_closed"
        or "secure_storage_unavailable" or "device_private_key_unavailable"
        or "owner_device_approval_required" or "device_identity_metadata_invalid"
        or "device_identity_unavailable" or "device_not_authorized"
        or "owner_recovery_required" or "login_timed_out";

    private static void ValidateAppVersion(string appVersion)
    {
        if (string.IsNullOrWhiteSpace(appVersion) || appVersion.Length > 64
            || appVersion.Any(char.IsControl))
            throw new AuthenticationUiException("service_unavailable", false);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Repeated calls return early. Clearing the session can raise ProfileChanged; the client and
    /// store are disposed only if they implement IDisposable, and the semaphore is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CurrentSession = null;
        if (_client is IDisposable disposableClient) disposableClient.Dispose();
        if (_credentialStore is IDisposable disposableStore) disposableStore.Dispose();
        _gate.Dispose();
    }
    // Pending profile completion is surfaced only when the client implements
    // IHostedProfileCompletionClient.
    public string? PendingProfileEmail =>
        (_client as IHostedProfileCompletionClient)?.PendingProfileEmail;
    /// <summary>
    /// Does nothing when the client does not support profile completion.
    /// </summary>
    public void CancelProfileCompletion() =>
        (_client as IHostedProfileCompletionClient)?.CancelProfileCompletion();
    /// <summary>
    /// A client without profile-completion support reports profile_completion_expired. Otherwise
    /// the server's session, with its own KeepSignedIn, is validated, stored or removed, and
    /// published, with the same revoke-and-clear handling on storage failure as SignInAsync.
    /// </summary>
    public async Task<AuthenticationSession> CompleteProfileAsync(
        RegistrationInput input, CancellationToken token)
    {
        ThrowIfDisposed();
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            IHostedProfileCompletionClient client =
                _client as IHostedProfileCompletionClient
                ?? throw new AuthenticationUiException("profile_completion_expired", false);
            AuthenticationSession session;
            try
            {
                session = await client.CompleteProfileAsync(input, token).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            catch (TaskCanceledException) when (!token.IsCancellationRequested)
            {
                throw new AuthenticationUiException("network_error", false);
            }
            session = ValidateSession(session);
            try
            {
                if (session.KeepSignedIn)
                    await _credentialStore.WriteAsync(ToStoredCredential(session), token)
                        .ConfigureAwait(false);
                else await _credentialStore.DeleteAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException)
            {
                await RevokeAndClearAfterStorageFailureAsync(session).ConfigureAwait(false);
                throw new AuthenticationUiException("secure_storage_unavailable", false);
            }
            CurrentSession = session;
            return session;
        }
        finally { _gate.Release(); }
    }
}
