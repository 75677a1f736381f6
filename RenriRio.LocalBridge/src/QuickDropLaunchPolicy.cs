/*
 * Checks whether a running main session approves launching the QuickDrop companion. The approval
 * request goes over a pipe whose name comes from the main session's pipe plus a key built from
 * this executable's folder.
 */
namespace RenriRio.LocalBridge;

public static class QuickDropLaunchPolicy
{
    public const string AuthorizationCommand = "authorize-quickdrop-companion";
    public const string AuthorizedDetail = "quickdrop-authorized";
    public const int DirectInvocationDeniedExitCode = 7;

    /// <summary>
    /// The suffix is a key built from this executable's folder, so the pipe name changes with the
    /// folder the executable runs from.
    /// </summary>
    public static string AuthorizationPipe(string mainPipe)
        => mainPipe + ".auth."
           + BridgePaths.CompanionReleaseKey(ReleaseLayout.ApplicationDirectory());

    public static async Task<bool> IsAuthorizedByActiveMainAsync(
        CancellationToken cancellationToken = default)
    {
        var releaseKey = BridgePaths.CompanionReleaseKey(
            ReleaseLayout.ApplicationDirectory());
        // Makes up to 40 attempts with a 50 ms pause after each failed one, so the pauses alone
        // add up to about two seconds. The loop retries only when no session is found or the send
        // throws. Any reply returns at once, even a denial.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            // OperationCanceledException is caught below. This check makes the caller's own
            // cancellation still end the loop on the next attempt.
            cancellationToken.ThrowIfCancellationRequested();
            var session = MainSessionDiscovery.Find();
            if (session is not null)
            {
                try
                {
                    var reply = await LocalPipe.SendAsync(
                        AuthorizationPipe(session.Pipe),
                        new BridgeMessage(
                            AuthorizationCommand,
                            releaseKey,
                            0,
                            0,
                            false,
                            null,
                            null,
                            null,
                            ActivationReason.RestoreFromQuickDrop),
                        250).ConfigureAwait(false);
                    // The session approves only if it replies Ok and the detail matches
                    // AuthorizedDetail exactly, including case.
                    return reply.Ok
                        && string.Equals(
                            reply.Detail,
                            AuthorizedDetail,
                            StringComparison.Ordinal);
                }
                catch (Exception exception)
                    when (exception is IOException
                        or TimeoutException or OperationCanceledException)
                {
                    // The process may have exited between discovery and IPC.
                }
            }
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }
}
