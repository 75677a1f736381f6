/*
 * Defines where customer-production state lives on disk and validates a configuration candidate.
 * The rules keep the customer gateway, native client, loopback redirects, checkout and legal
 * material apart from the production and sandbox settings. ValidateCandidate collects every
 * failure as a blocker code, and RequireValid turns any blocker into service_not_configured for
 * the client constructors. Each private helper accepts or rejects one URI or string shape, and the
 * three static candidates supply the values that callers pick from.
 */
using System.IO;
using System.Net;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf.Authentication;

public static class CustomerProductionDesktopConfiguration
{
    public const string EnvironmentId = "mepx-auth0-customer-production-v1";
    private const string StateFolder = "MEP RalviNo Customer Production";
    /// <summary>
    /// Every state path hangs off this per-user local application data root, and EnvironmentId is
    /// passed to both the device identity and the credential store.
    /// </summary>
    public static string RuntimeRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Engineering", StateFolder);
    public static string CredentialPath => Path.Combine(RuntimeRoot, "Authentication", "refresh-session.v1.bin");
    public static string DeviceMetadataPath => Path.Combine(RuntimeRoot, "DeviceAuthorization", "device-identity.v1.bin");
    public static string CommercialJournalRoot => Path.Combine(RuntimeRoot, "CommercialAccess");

    // No ordinary build is allowed to contain this value until its live audience, callback, origin,
    // legal, and database-connection readback has been separately approved in writing.
    public static CustomerProductionConfigurationCandidate? Approved => null;
    /// <summary>
    /// Both acceptance flags are constant false, so the composition's Contract never selects
    /// internal acceptance.
    /// </summary>
    public static bool IsDedicatedAcceptanceBuild => false;
    public static bool IsInternalAcceptanceBuild => false;

    /// <summary>
    /// Checks run independently and every blocker is returned, so one bad candidate can yield
    /// several codes, and an empty list means valid. The audience must equal the API origin's
    /// scheme and host with no trailing slash. A null candidate throws ArgumentNullException.
    /// </summary>
    public static IReadOnlyList<string> ValidateCandidate(CustomerProductionConfigurationCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var blockers = new List<string>();
        // The account identifies the person; the origin isolates the contract. Customer and
        // sandbox gateways may both admit the same Auth0 subject without sharing a user.
        var apiOrigin = HttpsOrigin(candidate.ApiOrigin);
        if (apiOrigin is null) { blockers.Add("customer_api_origin_invalid"); }
        else if (SameOrigin(apiOrigin, ProductionDesktopConfiguration.GatewayOrigin) || SameOrigin(apiOrigin, SandboxDesktopConfiguration.GatewayOrigin))
        { blockers.Add("customer_api_origin_not_isolated"); }
        if (HttpsOrigin(candidate.Issuer) is null) { blockers.Add("customer_issuer_invalid"); }
        if (!NativeClientId(candidate.ClientId)) { blockers.Add("customer_native_client_missing_or_invalid"); }
        else if (candidate.ClientId is "SANDBOX_NATIVE_CLIENT_ID" or "PRODUCTION_NATIVE_CLIENT_ID")
        { blockers.Add("customer_native_client_not_isolated"); }
        // Auth0 requires an Access Token audience to match the protected gateway exactly. This
        // deliberately readback-gated check prevents an SPA/test audience from reaching customer use.
        if (apiOrigin is null || candidate.Audience != apiOrigin.GetLeftPart(UriPartial.Authority)) { blockers.Add("customer_audience_mismatch"); }
        // Each redirect must both parse as a loopback redirect and equal a fixed string, so a
        // different port or path fails even when it is otherwise valid.
        var callback = LoopbackRedirect(candidate.CallbackUrl, "/callback/"); var logout = LoopbackRedirect(candidate.LogoutUrl, "/logout/");
        if (callback is null || candidate.CallbackUrl != "http://127.0.0.1:49173/callback/") { blockers.Add("customer_callback_invalid"); }
        if (logout is null || candidate.LogoutUrl != "http://127.0.0.1:49173/logout/") { blockers.Add("customer_logout_invalid"); }
        if (callback is not null && logout is not null && callback.Port != logout.Port) { blockers.Add("customer_redirect_ports_differ"); }
        var website = HttpsOrigin(candidate.PublicWebsiteOrigin);
        // With no valid website, LegalUri also fails, so the terms and privacy blockers are added
        // as well.
        if (website is null) { blockers.Add("customer_public_website_invalid"); }
        // Short-circuiting means new Uri runs only after HttpsOrigin has accepted the value; the
        // checkout must then differ in authority from both known gateways.
        if (HttpsOrigin(candidate.CheckoutOrigin) is null || (SameOrigin(new Uri(candidate.CheckoutOrigin), ProductionDesktopConfiguration.GatewayOrigin) || SameOrigin(new Uri(candidate.CheckoutOrigin), SandboxDesktopConfiguration.GatewayOrigin))) { blockers.Add("customer_checkout_origin_invalid"); }
        if (!Version(candidate.TermsVersion) || !LegalUri(candidate.TermsUri, website)) { blockers.Add("customer_terms_approval_missing_or_invalid"); }
        if (!Version(candidate.PrivacyVersion) || !LegalUri(candidate.PrivacyUri, website)) { blockers.Add("customer_privacy_approval_missing_or_invalid"); }
        // Bind the approval disclosed to users to the connection sent to Auth0. A missing value is
        // valid only when the reviewed native client default is externally confirmed instead.
        if (candidate.DatabaseConnection is { } connection && (connection.Length is < 3 or > 128 || connection == "Username-Password-Authentication" || !connection.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))) { blockers.Add("customer_database_connection_invalid"); }
        return blockers.AsReadOnly();
    }
    /// <summary>
    /// Each call builds a new object over the same metadata path and EnvironmentId.
    /// </summary>
    public static LazyWindowsDeviceIdentity CreateDeviceIdentity() =>
        new(DeviceMetadataPath, required: true, allowLegacyProductionMigration: true, environmentId: EnvironmentId,
            createPlaceholder: false, installProtectedKey: true);
    public static DpapiRefreshCredentialStore CreateCredentialStore() =>
        new(CredentialPath, EnvironmentId);
    /// <summary>
    /// Returns the candidate unchanged so it can be validated inline inside constructor arguments.
    /// </summary>
    internal static CustomerProductionConfigurationCandidate RequireValid(CustomerProductionConfigurationCandidate candidate)
    {
        if (ValidateCandidate(candidate).Count != 0) { throw new AuthenticationUiException("service_not_configured"); }
        return candidate;
    }
    private static bool NativeClientId(string? value) => value is { Length: >= 16 and <= 128 } &&
        value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    /// <summary>
    /// A value such as v2-Draft fails because any casing of draft or pending is rejected, as is
    /// surrounding whitespace.
    /// </summary>
    private static bool Version(string? value) => value is { Length: > 0 and <= 128 } && !string.IsNullOrWhiteSpace(value) && value == value.Trim() && !value.Any(char.IsControl) && !value.Contains("draft", StringComparison.OrdinalIgnoreCase) && !value.Contains("pending", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The legal page must sit on the website's own authority over HTTPS with a path beyond the
    /// root, so the site's home page itself is rejected while a terms path under it passes.
    /// </summary>
    private static bool LegalUri(string? value, Uri? website) => website is not null && Uri.TryCreate(value, UriKind.Absolute, out var legal) && legal.Scheme == Uri.UriSchemeHttps && SameOrigin(legal, website) && string.IsNullOrEmpty(legal.UserInfo) && string.IsNullOrEmpty(legal.Fragment) && string.IsNullOrEmpty(legal.Query) && legal.AbsolutePath != "/";
    private static Uri? HttpsOrigin(string? value)
    {
        // A trailing slash is optional because Uri reports an AbsolutePath of / for a bare host.
        // Explicit non-443 ports, IP hosts, single-label hosts, localhost, the reserved suffixes
        // and surrounding whitespace all return null.
        if (value is null || value != value.Trim() || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || Uri.CheckHostName(uri.Host) != UriHostNameType.Dns || !uri.Host.Contains('.') || IPAddress.TryParse(uri.Host, out _) || uri.Host == "localhost" || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) || new[] { ".test", ".example", ".invalid", ".local" }.Any(suffix => uri.Host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))) { return null; }
        return uri;
    }
    private static Uri? LoopbackRedirect(string? value, string path) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" && uri.Port is >= 49152 and <= 65535 && uri.AbsolutePath == path && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) ? uri : null;
    /// <summary>
    /// GetLeftPart(Authority) omits a default port, so an explicit :443 and no port compare equal,
    /// and case is ignored.
    /// </summary>
    private static bool SameOrigin(Uri first, Uri second) => string.Equals(first.GetLeftPart(UriPartial.Authority), second.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
    // Locally proposed candidate, not approval to invoke a live identity or protected business
    // operation. It omits the legal material and the Auth0 database connection.
    public static CustomerProductionConfigurationCandidate Proposed { get; } = new(
        "https://customer-api.estimating.example/", "https://identity-tenant.example/",
        "YOUR_NATIVE_CLIENT_ID", "https://customer-api.estimating.example",
        "http://127.0.0.1:49173/callback/", "http://127.0.0.1:49173/logout/", "https://estimating.example/",
        null, null, null, null, "https://estimating.example/");
    // Public-beta configuration, including the legal material and the reviewed Auth0 database connection.
    public static CustomerProductionConfigurationCandidate PublicBeta { get; } = new(
        "https://customer-api.estimating.example/", "https://identity-tenant.example/",
        "YOUR_NATIVE_CLIENT_ID", "https://customer-api.estimating.example",
        "http://127.0.0.1:49173/callback/", "http://127.0.0.1:49173/logout/", "https://estimating.example/",
        "2026-10-25", "https://estimating.example/terms/", "2026-10-25", "https://estimating.example/privacy/",
        "https://estimating.example/", "MEP-RalviNo-Customer");
    // Internal-acceptance configuration; it omits the Auth0 database connection, which only an
    // internal-acceptance client accepts.
    public static CustomerProductionConfigurationCandidate InternalAcceptance { get; } = new(
        "https://customer-api.estimating.example/", "https://identity-tenant.example/",
        "YOUR_NATIVE_CLIENT_ID", "https://customer-api.estimating.example",
        "http://127.0.0.1:49173/callback/", "http://127.0.0.1:49173/logout/", "https://estimating.example/",
        "2026-10-25", "https://estimating.example/terms/", "2026-10-25", "https://estimating.example/privacy/",
        "https://estimating.example/");
}
