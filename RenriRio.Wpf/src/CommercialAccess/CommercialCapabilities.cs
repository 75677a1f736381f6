/*
 * Immutable bundle of eight feature flags describing what a commercial access level permits, with
 * a review-only preset.
 */
namespace RenriRio.Wpf.CommercialAccess;

public sealed record CommercialCapabilities(
    bool CanReviewExistingProjects,
    bool CanProcess,
    bool CanBasicExport,
    bool CanFullPackageExport,
    bool QuickDropBox,
    bool RfqMailCenter,
    bool CompanyTemplate,
    bool MepTools)
{
    /// <summary>
    /// Shared preset with every flag false except reviewing existing projects.
    /// </summary>
    public static CommercialCapabilities ReviewOnly { get; } = new(
        CanReviewExistingProjects: true,
        CanProcess: false,
        CanBasicExport: false,
        CanFullPackageExport: false,
        QuickDropBox: false,
        RfqMailCenter: false,
        CompanyTemplate: false,
        MepTools: false);
}
