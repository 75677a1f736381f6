/*
 * Holds one shared instance that chooses between real customer clients and unavailable ones,
 * depending on whether the public-beta candidate passes validation. Nothing is cached: each member
 * re-reads the candidate and re-runs ValidateCandidate. Contract, both client factories and
 * RequireApprovedGatewayOrigin all branch on IsConfigured.
 */
namespace RenriRio.Wpf.Authentication;

// Explicit customer-side selection. Unset approval inputs keep the client unavailable, even in a
// public-beta build; this composition never falls back to the Auth0 sandbox or third gateway binding.
public sealed class CustomerProductionComposition
{
    private CustomerProductionComposition() { }
    public static CustomerProductionComposition Current { get; } = new();
    /// <summary>
    /// A fixed list of eight requirement codes; no shown member removes entries or ties them to
    /// IsConfigured.
    /// </summary>
    public IReadOnlyList<string> MissingIntegrationRequirements { get; } =
    [
        "approved_customer_origin_audience_and_native_client_readback",
        "approved_customer_pkce_callback_logout_and_legal_material",
        "deployed_customer_readiness_and_registration_contract_readback",
        "deployed_customer_session_rotation_reuse_and_device_revocation_evidence",
        "customer_auth0_invalidation_channel_and_fail_closed_admission_evidence",
        "deployed_customer_entitlement_authority_catalog_and_usage_evidence",
        "deployed_customer_earned_output_and_live_checkout_origin_evidence",
        "ordinary_customer_install_and_representative_journey_evidence"
    ];
    private CustomerProductionConfigurationCandidate? Configuration => CustomerProductionDesktopConfiguration.PublicBeta;
    /// <summary>
    /// An invalid configuration is checked first and always gives UnconfiguredCustomerProduction;
    /// only a valid one is split by build kind into internal acceptance or production.
    /// </summary>
    public CustomerProductionContractSelection Contract => !IsConfigured ? CustomerProductionContractSelection.UnconfiguredCustomerProduction
        : CustomerProductionDesktopConfiguration.IsInternalAcceptanceBuild
            ? CustomerProductionContractSelection.CustomerInternalAcceptanceV1 : CustomerProductionContractSelection.CustomerProductionV1;
    public bool IsConfigured => Configuration is { } candidate && CustomerProductionDesktopConfiguration.ValidateCandidate(candidate).Count == 0;
    /// <summary>
    /// These three flags are constant false whatever the configuration.
    /// </summary>
    public bool CustomerRouteCompositionProven => false;
    public bool Auth0InvalidationChannelProven => false;
    public bool BackendSessionAndEntitlementContractProven => false;
    public IAuthenticationClient CreateAuthenticationClient() => IsConfigured
        ? new CustomerProductionAuthenticationClient(Configuration!) : new UnavailableAuthenticationClient();
    /// <summary>
    /// Validation runs once for this branch and again inside RequireApprovedGatewayOrigin, and each
    /// call creates a fresh device identity; sessions may be null.
    /// </summary>
    public RenriRio.Wpf.CommercialAccess.ICommercialAccessApiClient CreateCommercialAccessClient(AuthenticationSessionCoordinator? sessions) =>
        IsConfigured ? new RenriRio.Wpf.CommercialAccess.HttpCommercialAccessApiClient(
            RequireApprovedGatewayOrigin(), sessions, deviceIdentity: CustomerProductionDesktopConfiguration.CreateDeviceIdentity(), configuration: Configuration!)
        : new RenriRio.Wpf.CommercialAccess.UnavailableCommercialAccessApiClient();
    public Uri RequireApprovedGatewayOrigin()
    {
        if (!IsConfigured) { throw new AuthenticationUiException("service_not_configured"); }
        return new(Configuration!.ApiOrigin);
    }
}
