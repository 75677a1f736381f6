/*
 * Builds the sandbox authentication client from a customer configuration candidate, deriving its
 * identity provider and legal material from that one candidate. Arguments are evaluated left to
 * right, so an invalid candidate throws service_not_configured in RequireValid before any provider
 * is built.
 */
using System.Net.Http;

namespace RenriRio.Wpf.Authentication;

public sealed class CustomerProductionAuthenticationClient : SandboxAuthenticationClient
{
    /// <summary>
    /// A supplied identity provider bypasses CreateIdentity and with it the database-connection
    /// requirement; the other optional collaborators pass through unchanged and may be null.
    /// </summary>
    public CustomerProductionAuthenticationClient(
        CustomerProductionConfigurationCandidate configuration,
        ISandboxIdentityProvider? identity = null,
        IHumanVerificationProvider? human = null,
        HttpMessageHandler? handler = null,
        IDeviceIdentity? deviceIdentity = null,
        bool internalAcceptanceOnly = false)
        : base(CustomerProductionDesktopConfiguration.RequireValid(configuration),
            identity ?? CreateIdentity(configuration, internalAcceptanceOnly), human, Legal(configuration), handler,
            deviceIdentity, internalAcceptanceOnly)
    { }

    private static ISandboxIdentityProvider CreateIdentity(CustomerProductionConfigurationCandidate candidate, bool internalAcceptanceOnly)
    {
        CustomerProductionDesktopConfiguration.RequireValid(candidate);
        // Outside internal acceptance a database connection is mandatory; the internal-acceptance
        // candidate omits it.
        if (!internalAcceptanceOnly && candidate.DatabaseConnection is null)
        { throw new AuthenticationUiException("service_not_configured"); }
        // The general OIDC factory intentionally remains non-customer. This bridge only binds a
        // candidate that has already passed the customer/client/redirect/audience readback gate.
        return new SandboxIdentityProvider(new NativeOidcConfiguration(
            candidate.Issuer, candidate.ClientId, candidate.CallbackUrl, candidate.LogoutUrl, new Uri(candidate.ApiOrigin)),
            databaseConnection: candidate.DatabaseConnection);
    }

    private static SandboxLegalMaterial Legal(CustomerProductionConfigurationCandidate candidate)
    {
        CustomerProductionDesktopConfiguration.RequireValid(candidate);
        // ApprovedOrigin is the public website origin, the same origin that validation required
        // both legal URIs to share.
        return new SandboxLegalMaterial(candidate.TermsVersion, candidate.PrivacyVersion,
            new Uri(candidate.TermsUri), new Uri(candidate.PrivacyUri)) { ApprovedOrigin = new Uri(candidate.PublicWebsiteOrigin) };
    }
}
