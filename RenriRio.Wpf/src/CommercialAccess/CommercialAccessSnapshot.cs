/*
 * Immutable records describe commercial access. A snapshot pairs an access kind and status text
 * with a capability set, optional remaining counts and an optional authority block of
 * server-issued times, and answers feature checks from those capabilities. A separate record
 * carries a hosted order's id, address, status and kind.
 */
namespace RenriRio.Wpf.CommercialAccess;

public sealed record CommercialAccessSnapshot(
    CommercialAccessKind Access,
    string Status,
    CommercialCapabilities Capabilities,
    int? PreviewCompleteRunsRemaining = null,
    int? PreviewFullPackageExportsRemaining = null,
    int? ProcessingRemainingPercent = null,
    DateTimeOffset? CurrentPeriodEnd = null,
    bool CancelAtPeriodEnd = false,
    DateTimeOffset? ServerObservedAt = null,
    CommercialAuthority? Authority = null)
{
    /// <summary>
    /// Each preset is built once and the same instance is shared by every caller; all its optional
    /// counts and its authority stay null.
    /// </summary>
    public static CommercialAccessSnapshot UnavailableReviewOnly { get; } = new(
        CommercialAccessKind.Unavailable,
        "service_unavailable",
        CommercialCapabilities.ReviewOnly);

    public static CommercialAccessSnapshot Demo { get; } = new(
        CommercialAccessKind.Demo,
        "view_only",
        CommercialCapabilities.ReviewOnly);

    /// <summary>
    /// This and the next count are init-only and outside the constructor, so they are set with an
    /// object initializer, and a with-expression copies them.
    /// </summary>
    public int? MonthlyRemaining { get; init; }

    public long? PurchasedExtraRemaining { get; init; }

    /// <summary>
    /// Each feature reads exactly one capability flag; any value not listed, such as an undefined
    /// enum cast, yields false instead of throwing.
    /// </summary>
    public bool Allows(CommercialFeature feature) => feature switch
    {
        CommercialFeature.ReviewExistingProjects => Capabilities.CanReviewExistingProjects,
        CommercialFeature.NewProcessing => Capabilities.CanProcess,
        CommercialFeature.BasicExport => Capabilities.CanBasicExport,
        CommercialFeature.FullPackageExport => Capabilities.CanFullPackageExport,
        CommercialFeature.QuickDropBox => Capabilities.QuickDropBox,
        CommercialFeature.RfqMailCenter => Capabilities.RfqMailCenter,
        CommercialFeature.CompanyTemplate => Capabilities.CompanyTemplate,
        CommercialFeature.MepTools => Capabilities.MepTools,
        _ => false,
    };
}

public sealed record CommercialHostedOrder(
    string OrderId,
    Uri HostedUri,
    string Status,
    CommercialOrderKind Kind);

public sealed record CommercialAuthority(
    DateTimeOffset ServerTime,
    DateTimeOffset LeaseExpiresAt,
    DateTimeOffset AuthorityExpiresAt,
    DateTimeOffset? PaidThrough,
    DateTimeOffset? DeviceExpiresAt)
{
    /// <summary>
    /// Being internal, only this assembly can set or read it, yet it still counts in record
    /// equality like the other properties.
    /// </summary>
    internal bool ValidatedProductionOwner { get; init; }
    public DateTimeOffset? AssuranceExpiresAt { get; init; }
    public string? OwnerGrantId { get; init; }
    public long? SecurityEpoch { get; init; }
}
