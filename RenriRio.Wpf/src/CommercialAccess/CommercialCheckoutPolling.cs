/*
 * Polls the access controller after checkout until it returns a next screen, a close request or a
 * non-retryable failure, all within a two-minute budget. The caller's token is linked to a budget
 * source, each attempt waits two seconds, and each request gets its own 30-second limit. Any
 * updated context is carried forward. When the budget or attempts run out, a successful
 * PendingVerification result is returned, but caller cancellation still throws.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenriRio.Wpf.CommercialAccess;

/// <summary>
/// Checkout polling bounded by a fixed operation budget.
/// </summary>
public sealed class CommercialCheckoutPolling
{
    /// <summary>
    /// Used both for the cancellation timer and for the elapsed-time check on the clock.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMinutes(2);
    private readonly TimeProvider _clock;
    /// <summary>
    /// The clock and the delay can be replaced; the defaults are the system clock and Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public CommercialCheckoutPolling(
        TimeProvider? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null
    )
    {
        _clock = clock ?? TimeProvider.System;
        _delay = delay ?? Task.Delay;
    }

    public async Task<CommercialAccessActionResult> RunAsync(
        ICommercialAccessController controller,
        CommercialAccessContext context,
        CancellationToken token
    )
    {
        long start = _clock.GetTimestamp();
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        budget.CancelAfter(Budget);
        try
        {
            // 60 attempts with 2-second waits add up to 120 seconds, the same as the budget, so
            // the budget usually ends polling first.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                await _delay(TimeSpan.FromSeconds(2), budget.Token);
                if (_clock.GetElapsedTime(start) >= Budget)
                {
                    break;
                }

                // A request timeout cancels only this attempt, not the overall budget.
                using var request = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
                request.CancelAfter(TimeSpan.FromSeconds(30));
                CommercialAccessActionResult result;
                try
                {
                    result = await controller
                        .ExecuteAsync(
                            new CommercialAccessCommand(
                                CommercialAccessScreen.PaymentProcessing,
                                CommercialAccessActionKind.None,
                                context
                            ),
                            request.Token
                        );
                }
                catch (OperationCanceledException) when (!budget.IsCancellationRequested)
                {
                    // Only a per-request timeout retries here; budget expiry or caller
                    // cancellation falls through to the outer handlers.
                    continue;
                }
                catch (HttpRequestException)
                {
                    // HTTP failures are retried on the next attempt.
                    continue;
                }

                if (result.Context is not null)
                {
                    // The latest context is kept for later attempts and for the fallback result.
                    context = result.Context;
                }

                if (result.NextScreen is not null || result.CloseRequested)
                {
                    return result;
                }

                if (
                    !result.Succeeded
                    && result.PublicErrorCode
                        is not "network_error"
                            and not "payment_pending"
                            and not "payment_confirmation_pending"
                )
                {
                    // Network and pending-payment codes keep polling; any other failure stops and
                    // routes to PendingVerification with its details kept.
                    return result with { NextScreen = CommercialAccessScreen.PendingVerification };
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
        }

        // The outer catch swallows only budget expiry; cancellation by the caller is rethrown
        // here.
        token.ThrowIfCancellationRequested();
        // The arguments are success, PendingVerification, no close, no error code, and the latest
        // context.
        return new CommercialAccessActionResult(
            true,
            CommercialAccessScreen.PendingVerification,
            false,
            null,
            context
        );
    }
}
