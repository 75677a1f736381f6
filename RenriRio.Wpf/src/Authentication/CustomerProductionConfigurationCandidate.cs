namespace RenriRio.Wpf.Authentication;

/// <summary>
/// One proposed customer-production binding. It is only a proposal: ValidateCandidate decides
/// whether any of it may be used, and null legal fields or connection stay blockers there.
/// </summary>
public sealed record CustomerProductionConfigurationCandidate(
    string ApiOrigin,
    string Issuer,
    string ClientId,
    string Audience,
    string CallbackUrl,
    string LogoutUrl,
    string PublicWebsiteOrigin,
    string? TermsVersion,
    string? TermsUri,
    string? PrivacyVersion,
    string? PrivacyUri,
    string CheckoutOrigin,
    string? DatabaseConnection = null);
