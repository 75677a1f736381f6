/*
 * Decides whether a commercial access snapshot is consistent enough to act on. IsAuthoritative
 * first rejects contradictions shared by every kind: missing capabilities, counters that are not
 * both present or both absent, and out-of-range counters. It then switches on the access kind and
 * applies that kind's rules for status strings, capability sets and optional payload fields. The
 * preview and Pro helpers tie every capability except review to one derived flag, so the flags
 * must all agree. Unknown kinds are rejected.
 */
using System;

namespace RenriRio.Wpf.CommercialAccess;

/// <summary>
/// Exact authenticated trial and Pro semantics. Review-only and internal
/// access must carry no trial or Pro usage metadata.
/// </summary>
internal static class CommercialAccessSnapshotSemantics
{
    /// <summary>
    /// Upper bound for both preview counters, so each must fall in 0..4.
    /// </summary>
    private const int MaximumPreviewUnits = 4;

    public static bool IsAuthoritative(CommercialAccessSnapshot? snapshot)
    {
        // A null snapshot gives null capabilities, so the first test rejects it before any other
        // member is read through snapshot!.
        CommercialCapabilities? capabilities = snapshot?.Capabilities;
        // Example: ChooseAccess with monthly 0 and purchased extra 5 passes this gate, while
        // monthly 3 fails because only Pro may carry a positive monthly count. Internal full
        // access must carry no counters at all.
        if (
            capabilities is null
            || snapshot!.MonthlyRemaining.HasValue != snapshot.PurchasedExtraRemaining.HasValue
            || snapshot.MonthlyRemaining is < 0 or > 40
            || snapshot.PurchasedExtraRemaining is < 0
                or > 9007199254740991L
            || (snapshot.Access != CommercialAccessKind.Pro && snapshot.MonthlyRemaining > 0)
            || (
                snapshot.Access == CommercialAccessKind.InternalFullAccess
                && snapshot.MonthlyRemaining.HasValue
            )
        )
        {
            return false;
        }

        switch (snapshot.Access)
        {
            case CommercialAccessKind.ChooseAccess:
                // Choose-access must be inactive or preview_ineligible, exactly review-only, and
                // free of preview and Pro fields.
                return snapshot.Status is "inactive" or "preview_ineligible"
                    && IsReviewOnly(capabilities)
                    && HasNoOptionalPayload(snapshot);
            case CommercialAccessKind.FreePreview:
                return IsValidPreview(snapshot, capabilities);
            case CommercialAccessKind.Pro:
                return IsValidPro(snapshot, capabilities);
            case CommercialAccessKind.InternalFullAccess:
                // Internal access needs an active status and a validated-owner authority with an
                // expiry, a grant id and a positive epoch. It also needs every capability set and
                // no optional payload.
                return snapshot.Status == "active"
                    && snapshot.Authority is { ValidatedProductionOwner: true } authority
                    && authority.AssuranceExpiresAt.HasValue
                    && authority.OwnerGrantId is not null
                    && authority.SecurityEpoch is > 0
                    && HasAllCapabilities(capabilities)
                    && HasNoOptionalPayload(snapshot);
            case CommercialAccessKind.ProInactive:
                // Any of the seven listed statuses is accepted, but only with review-only
                // capabilities and no payload.
                return snapshot.Status is "past_due" or "inactive" or "cancelled" or "expired" or "paused" or "payment_review" or "trialing_unsupported"
                    && IsReviewOnly(capabilities)
                    && HasNoOptionalPayload(snapshot);
            default:
                // Enum values not handled above are treated as not authoritative.
                return false;
        }
    }

    private static bool IsValidPreview(
        CommercialAccessSnapshot snapshot,
        CommercialCapabilities capabilities
    ) =>
        snapshot is
        {
            // Both preview counters must be equal, and the status must be active exactly when runs
            // remain. So "active" with 0 runs fails, as does "completed" with 2. Subscription
            // fields must be absent.
            Status: "active" or "completed",
            PreviewCompleteRunsRemaining: >= 0 and <= MaximumPreviewUnits,
            PreviewFullPackageExportsRemaining: >= 0 and <= MaximumPreviewUnits,
            ProcessingRemainingPercent: null,
            CurrentPeriodEnd: null,
            CancelAtPeriodEnd: false,
        }
        && snapshot.PreviewCompleteRunsRemaining == snapshot.PreviewFullPackageExportsRemaining
        && (snapshot.Status == "active") == (snapshot.PreviewCompleteRunsRemaining > 0)
        && capabilities is
        {
            // Review is always allowed and the drop box never is. Every other capability equals
            // whether the status is active, so a completed preview is review-only.
            CanReviewExistingProjects: true,
            CanBasicExport: var basicExport,
            CanFullPackageExport: var fullExport,
            CanProcess: var process,
            QuickDropBox: false,
            RfqMailCenter: var rfq,
            CompanyTemplate: var companyTemplates,
            MepTools: var mepTools,
        }
        && basicExport == snapshot.Status is "active"
        && fullExport == basicExport
        && process == basicExport
        && rfq == basicExport
        && companyTemplates == basicExport
        && mepTools == basicExport;

    private static bool IsValidPro(
        CommercialAccessSnapshot snapshot,
        CommercialCapabilities capabilities
    ) =>
        snapshot is
        {
            // CancelAtPeriodEnd must be true exactly when the status is cancelling. With a monthly
            // counter, the percent must equal the truncated integer value monthly * 100 / 40. For
            // example, 13 gives 32 and 40 gives 100.
            Status: "active" or "cancelling",
            PreviewCompleteRunsRemaining: null,
            PreviewFullPackageExportsRemaining: null,
            ProcessingRemainingPercent: >= 0 and <= 100,
            CurrentPeriodEnd: { } periodEnd,
            CancelAtPeriodEnd: var cancelAtPeriodEnd,
        }
        && periodEnd > DateTimeOffset.UnixEpoch
        && cancelAtPeriodEnd == snapshot.Status is "cancelling"
        && (
            snapshot.MonthlyRemaining is not { } monthly
            || snapshot.ProcessingRemainingPercent
                == monthly * 100 / 40
        )
        && capabilities is
        {
            // All non-review capabilities must equal one export flag. With counters, the flag is
            // true if either counter is positive: monthly 0 with extra 3 gives true. Without
            // counters, it is true when the percent is above zero.
            CanReviewExistingProjects: true,
            CanBasicExport: var export,
            CanFullPackageExport: var fullExport,
            CanProcess: var process,
            QuickDropBox: var dropBox,
            RfqMailCenter: var mail,
            CompanyTemplate: var templates,
            MepTools: var tools,
        }
        && export == (snapshot.MonthlyRemaining is { } remaining
            ? remaining > 0 || snapshot.PurchasedExtraRemaining > 0
            : snapshot.ProcessingRemainingPercent > 0)
        && fullExport == export
        && dropBox == export
        && mail == export
        && templates == export
        && tools == export
        && process == export;

    private static bool IsReviewOnly(CommercialCapabilities capabilities) =>
        capabilities == CommercialCapabilities.ReviewOnly;

    private static bool HasAllCapabilities(CommercialCapabilities capabilities) =>
        capabilities == new CommercialCapabilities(true, true, true, true, true, true, true, true);

    /// <summary>
    /// Only preview and subscription fields are checked here; the monthly and extra counters are
    /// handled by the shared gate in IsAuthoritative.
    /// </summary>
    private static bool HasNoOptionalPayload(CommercialAccessSnapshot snapshot) =>
        snapshot
        is
        {
            PreviewCompleteRunsRemaining: null,
            PreviewFullPackageExportsRemaining: null,
            ProcessingRemainingPercent: null,
            CurrentPeriodEnd: null,
            CancelAtPeriodEnd: false,
        };
}
