/*
 * Implements the commercial access client contract by refusing all work: IsConfigured reports
 * false and each task-returning method hands back an already-faulted task holding a
 * CommercialAccessException with the code "service_not_configured". The failure surfaces when the
 * caller awaits the task, not as a throw from the call itself. Arguments are ignored.
 */
namespace RenriRio.Wpf.CommercialAccess;


/// <summary>
/// Fail-closed boundary for builds that do not have the commercial service
/// configured. Every call is rejected, so no account, entitlement, checkout
/// or hosted-quote state can be fabricated.
/// </summary>
public sealed class UnavailableCommercialAccessApiClient : ICommercialAccessApiClient
{
    /// <summary>
    /// Callers that read this flag can skip calls that would only fault.
    /// </summary>
    public bool IsConfigured => false;

    /// <summary>
    /// Task.FromException builds the faulted task without running any work, so awaiting it rethrows
    /// the exception.
    /// </summary>
    private static Task<T> Unavailable<T>()
    {
        return Task.FromException<T>(
            new CommercialAccessException("service_not_configured"));
    }

    /// <summary>
    /// Non-generic twin for the contract methods that return no result.
    /// </summary>
    private static Task Unavailable()
    {
        return Task.FromException(
            new CommercialAccessException("service_not_configured"));
    }

    public Task<CommercialCatalog> GetCatalogAsync(CancellationToken cancellationToken)
        => Unavailable<CommercialCatalog>();

    public Task<CommercialAccessSnapshot> GetStateAsync(CancellationToken cancellationToken)
        => Unavailable<CommercialAccessSnapshot>();

    public Task<CommercialHostedOrder> CreateHostedOrderAsync(
        CommercialOrderKind kind,
        string locale,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => Unavailable<CommercialHostedOrder>();

    public Task<CommercialOrderStatus> GetOrderStatusAsync(
        string orderId,
        CancellationToken cancellationToken)
        => Unavailable<CommercialOrderStatus>();

    /// <summary>
    /// The token is never read, so even an already-cancelled token yields this fault rather than a
    /// cancelled task.
    /// </summary>
    public Task CancelSubscriptionAsync(string idempotencyKey, CancellationToken cancellationToken)
        => Unavailable();

    public Task<CommercialUsageAuthorization> BeginUsageAsync(
        string meter,
        string sourceRevision,
        string idempotencyKey,
        CancellationToken cancellationToken)
        => Unavailable<CommercialUsageAuthorization>();

    public Task ArmUsageAsync(string operationToken, CancellationToken cancellationToken)
        => Unavailable();

    public Task<CommercialUsageCompletion> CompleteUsageAsync(
        string operationToken,
        string outcome,
        CancellationToken cancellationToken)
        => Unavailable<CommercialUsageCompletion>();

    public void Dispose()
    {
        // No network client, socket or credential material is created here.
    }
}
