/*
 * Defines immutable records for commercial-access screens: a context holding display prices,
 * remaining quota and billing flags; a command that pairs a screen and action with that context; a
 * result reporting success, next screen, close request, error code and an optional context; and a
 * button that pairs a label with an action.
 */
namespace RenriRio.Wpf.CommercialAccess;

/// <summary>
/// Properties are init-only, so a changed context is built with a with expression, which copies
/// every other property.
/// </summary>
public sealed record CommercialAccessContext
{
    /// <summary>
    /// Prices are preformatted display strings that include the currency sign, so nothing here
    /// parses or computes with them.
    /// </summary>
    public string ReferenceMonthlyPrice { get; init; } = "$12.99";

    public string LaunchMonthlyPrice { get; init; } = "$4.99";

    public string TopUpPrice { get; init; } = "$1.99";

    public int ProcessingRemainingPercent { get; init; } = 70;

    public int? TrialRunsRemaining { get; init; }

    public string MaskedPaymentMethod { get; init; } = string.Empty;

    public DateOnly? NextBillingDate { get; init; }

    public CommercialPurchaseKind PendingPurchase { get; init; } = CommercialPurchaseKind.ProSubscription;

    public string? SubscriptionStatus { get; init; }

    public bool HasPendingCheckout { get; init; }

    public bool IsSignedIn { get; init; }

    public bool BillingPortalAvailable { get; init; }

    public bool HasEarnedOutput { get; init; }

    public long? PurchasedExtraRemaining { get; init; }

    public bool AutoRenewConsent { get; init; }

    public bool? AutoRenewEnabled { get; init; }

    public bool CanEnableRenewal { get; init; }

    public bool CancellationOnly { get; init; }

    public bool RenewalPending { get; init; }

    public bool? PendingRenewalChoice { get; init; }

    public int? RenewalAmountMinor { get; init; }

    public DateOnly? RenewalBillingDate { get; init; }
}

public sealed record CommercialAccessCommand(
    CommercialAccessScreen Screen,
    CommercialAccessActionKind Action,
    CommercialAccessContext Context);

/// <summary>
/// Optional parameters let a bare success be written as new CommercialAccessActionResult(true).
/// </summary>
public sealed record CommercialAccessActionResult(
    bool Succeeded,
    CommercialAccessScreen? NextScreen = null,
    bool CloseRequested = false,
    string? PublicErrorCode = null,
    CommercialAccessContext? Context = null);

public sealed record CommercialAccessButton(
    string Label,
    CommercialAccessActionKind Action,
    CommercialButtonTone Tone = CommercialButtonTone.Primary);
