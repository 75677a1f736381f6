/*
 * Defines the data records, exception and client interface for a commercial access service
 * covering orders, renewal, subscription cancellation and metered usage. The interface declares
 * the core calls every client must implement and adds default members that report features as
 * unsupported or fail with a CommercialAccessException carrying a public code, so an
 * implementation overrides only what it supports. CommercialSourceRevision turns ordered string
 * parts into a stable identifier, and the factory validates a fixed HTTPS base address before
 * choosing between HttpCommercialAccessApiClient and UnavailableCommercialAccessApiClient.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.Wpf.Authentication;

namespace RenriRio.Wpf.CommercialAccess
{
    public sealed record CommercialOrderStatus(
        string OrderId,
        CommercialOrderKind Kind,
        string Status,
        string FailureCode);

    /// <summary>
    /// The last three parameters have defaults, so callers that build this record can omit them.
    /// </summary>
    public sealed record CommercialRenewalState(
        bool AutoRenew,
        bool CanEnable,
        bool Pending,
        bool Terminal,
        DateTimeOffset? PaidThrough,
        int? RenewalAmountMinor,
        bool? PendingAutoRenew = null,
        DateTimeOffset? NextBillingAt = null,
        bool CancellationOnly = false);

    public sealed record CommercialUsageAuthorization(
        bool Allowed,
        bool Metered,
        bool AlreadyRecorded,
        string OperationToken,
        DateTimeOffset? ExpiresAt)
    {
        /// <summary>
        /// Being outside the positional list, this property is set with an initializer and is left
        /// out of Deconstruct, but it still takes part in record equality.
        /// </summary>
        public bool OutputDelivery { get; init; }
    }

    public sealed record CommercialUsageCompletion(
        string Status,
        bool Consumed)
    {
        public bool OutputDelivery { get; init; }
    }

    /// <summary>
    /// The public code is also passed as the base message, so Message and PublicCode hold the same
    /// string.
    /// </summary>
    public sealed class CommercialAccessException : Exception
    {
        public CommercialAccessException(string publicCode, HttpStatusCode? statusCode = null)
            : base(publicCode)
        {
            PublicCode = publicCode;
            StatusCode = statusCode;
        }

        public string PublicCode { get; }

        public HttpStatusCode? StatusCode { get; }
    }

    public interface ICommercialAccessApiClient : IDisposable
    {
        bool IsConfigured { get; }

        Task<CommercialCatalog> GetCatalogAsync(CancellationToken cancellationToken);

        Task<CommercialAccessSnapshot> GetStateAsync(CancellationToken cancellationToken);

        Task<CommercialHostedOrder> CreateHostedOrderAsync(CommercialOrderKind kind, string locale, string idempotencyKey, CancellationToken cancellationToken);

        Task<CommercialOrderStatus> GetOrderStatusAsync(string orderId, CancellationToken cancellationToken);

        Task CancelSubscriptionAsync(string idempotencyKey, CancellationToken cancellationToken);

        Task<CommercialUsageAuthorization> BeginUsageAsync(string meter, string sourceRevision, string idempotencyKey, CancellationToken cancellationToken);

        Task ArmUsageAsync(string operationToken, CancellationToken cancellationToken);

        Task<CommercialUsageCompletion> CompleteUsageAsync(string operationToken, string outcome, CancellationToken cancellationToken);

        /// <summary>
        /// Default interface members: an implementation that does not override these reports both
        /// features as unsupported.
        /// </summary>
        public bool SupportsNonRenewingPurchases => false;

        public bool SupportsBillingPortal => false;

        /// <summary>
        /// The failure is returned as a faulted Task rather than thrown, so the exception surfaces
        /// only when the caller awaits the result.
        /// </summary>
        public Task<Uri> CreateBillingPortalAsync(CancellationToken cancellationToken)
        {
            return Task.FromException<Uri>(new CommercialAccessException("payment_portal_unavailable"));
        }

        public Task StartFreeTrialAsync(string locale, string idempotencyKey, CancellationToken cancellationToken)
        {
            return Task.FromException(new CommercialAccessException("preview_unavailable"));
        }

        /// <summary>
        /// For any kind other than Pro, autoRenew is ignored and the call goes to the four-argument
        /// overload; Pro requests fail with renewal_unavailable unless an implementation overrides
        /// this.
        /// </summary>
        public Task<CommercialHostedOrder> CreateHostedOrderAsync(CommercialOrderKind kind, string locale, string idempotencyKey, bool autoRenew, CancellationToken cancellationToken)
        {
            if (kind != CommercialOrderKind.Pro)
            {
                return CreateHostedOrderAsync(kind, locale, idempotencyKey, cancellationToken);
            }

            return Task.FromException<CommercialHostedOrder>(new CommercialAccessException("renewal_unavailable"));
        }

        public Task<CommercialRenewalState> GetRenewalStateAsync(CancellationToken cancellationToken)
        {
            return Task.FromException<CommercialRenewalState>(new CommercialAccessException("renewal_unavailable"));
        }

        public Task SetRenewalAsync(bool enabled, string idempotencyKey, CancellationToken cancellationToken)
        {
            return Task.FromException(new CommercialAccessException("renewal_unavailable"));
        }

        /// <summary>
        /// Quick-drop usage fails with pro_required by default, while the project and earned-output
        /// variants below fail with service_unavailable.
        /// </summary>
        public Task<CommercialUsageAuthorization> BeginQuickDropUsageAsync(string sourceRevision, string idempotencyKey, CancellationToken cancellationToken)
        {
            return Task.FromException<CommercialUsageAuthorization>(new CommercialAccessException("pro_required"));
        }

        public Task<CommercialUsageAuthorization> BeginProjectUsageAsync(string sourceRevision, Guid projectId, bool quickDrop, string idempotencyKey, CancellationToken cancellationToken)
        {
            return Task.FromException<CommercialUsageAuthorization>(new CommercialAccessException("service_unavailable"));
        }

        public Task<CommercialUsageAuthorization> BeginEarnedOutputAsync(string sourceRevision, Guid projectId, string processingToken, string idempotencyKey, CancellationToken cancellationToken)
        {
            return Task.FromException<CommercialUsageAuthorization>(new CommercialAccessException("service_unavailable"));
        }
    }

    public static class CommercialSourceRevision
    {
        public static string FromStableParts(params string[] parts)
        {
            // The cast selects the IEnumerable overload instead of calling this method again.
            return FromStableParts((IEnumerable<string>)parts);
        }

        public static string FromStableParts(IEnumerable<string> parts)
        {
            ArgumentNullException.ThrowIfNull(parts);

            // The result depends on the order of the parts, and a null part hashes the same as an
            // empty string.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var part in parts)
            {
                var bytes = Encoding.UTF8.GetBytes(part ?? string.Empty);
                // Each part is prefixed with its UTF-8 byte length as a four-byte big-endian
                // integer, so part boundaries stay unambiguous: ("ab","c") and ("a","bc") give
                // different hashes.
                hash.AppendData(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)));
                hash.AppendData(bytes);
            }

            // Produces base64url without padding. The 32-byte SHA-256 digest encodes to 44
            // characters ending in one '=', so the result has 43 characters.
            return Convert.ToBase64String(hash.GetHashAndReset())
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        public static string NewOperation(string purpose)
        {
            // A fresh Guid in "N" format (32 hex digits) makes each result unique, while the
            // purpose keeps identifiers for different uses apart.
            return FromStableParts(purpose, Guid.NewGuid().ToString("N"));
        }
    }

    public static class ProductionCommercialAccessFactory
    {
        public static ICommercialAccessApiClient Create(AuthenticationSessionCoordinator sessions)
        {
            ArgumentNullException.ThrowIfNull(sessions);

            // If the address fails to parse, is not HTTPS, or carries a query or fragment, the
            // factory returns a client that reports no service instead of throwing.
            if (!Uri.TryCreate("https://auth.renririo.example/", UriKind.Absolute, out var baseAddress)
                || baseAddress.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(baseAddress.Query)
                || !string.IsNullOrEmpty(baseAddress.Fragment))
            {
                return new UnavailableCommercialAccessApiClient();
            }

            return new HttpCommercialAccessApiClient(
                baseAddress,
                sessions,
                null,
                ProductionDesktopConfiguration.CreateDeviceIdentity(),
                false,
                true,
                null);
        }
    }
}
