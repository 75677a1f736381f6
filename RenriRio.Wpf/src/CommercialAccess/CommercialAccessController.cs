/*
 * Defines the vocabulary of the commercial access flow: button and highlight tones, access kinds,
 * gated features, purchase and order kinds, the actions a user can request and the screens the
 * flow can show. ICommercialAccessController.ExecuteAsync turns a CommercialAccessCommand into a
 * CommercialAccessActionResult, and ICommercialCheckoutLauncher opens a hosted URI.
 */
using System.Net.Mail;
using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.CommercialAccess;

public enum CommercialButtonTone
{
    Primary,
    Secondary,
    Destructive,
    Link
}

public enum CommercialHighlightTone
{
    Standard,
    Success,
    Warning,
    Locked
}

/// <summary>
/// Unavailable is zero, so an uninitialized field of this type reads as Unavailable.
/// </summary>
public enum CommercialAccessKind
{
    Unavailable,
    ChooseAccess,
    Demo,
    FreePreview,
    Pro,
    InternalFullAccess,
    ProInactive
}

public enum CommercialFeature
{
    ReviewExistingProjects,
    NewProcessing,
    BasicExport,
    FullPackageExport,
    QuickDropBox,
    RfqMailCenter,
    CompanyTemplate,
    MepTools,
    /// <summary>History views the shell names when access is locked; no grant covers them, so Allows refuses both.</summary>
    HistoricalSidecar,
    RichHistoricalPortrait
}

/// <summary>
/// The three members line up by position with those of CommercialOrderKind, both numbered 0 to 2,
/// so any numeric conversion between the two enums depends on keeping that order.
/// </summary>
public enum CommercialPurchaseKind
{
    FreePreview,
    ProSubscription,
    TopUp
}

public enum CommercialOrderKind
{
    Preview,
    Pro,
    TopUp
}

/// <summary>
/// None is zero, so an unset action reads as no action.
/// </summary>
public enum CommercialAccessActionKind
{
    None,
    ViewDemo,
    SignIn,
    StartFreePreview,
    OpenPreviewPaymentProvider,
    ConfirmFreePreview,
    OpenHome,
    ViewPreviewDetails,
    StartProPurchase,
    OpenProPaymentProvider,
    ConfirmProPurchase,
    ContinueCurrentAccess,
    OpenApplication,
    ViewProjects,
    OpenTopUpPurchase,
    ConfirmTopUpPurchase,
    ManageSubscription,
    UpdatePaymentMethod,
    CancelSubscription,
    KeepSubscription,
    ConfirmCancellation,
    TryPaymentAgain,
    UseDifferentPaymentMethod,
    Back,
    RefreshPaymentStatus,
    DeliverEarnedOutput,
    EnableRenewal,
    ConfirmEnableRenewal,
    StartTrial,
    OpenProConfirmation,
    CreateAccount
}

/// <summary>
/// DemoViewOnly is zero, so an unset screen value reads as the demo view.
/// </summary>
public enum CommercialAccessScreen
{
    DemoViewOnly,
    ChooseAccess,
    FreePreviewDetails,
    PreviewProviderHandoff,
    ReviewFreePreview,
    FreePreviewActivated,
    ProProviderHandoff,
    ReviewProPayment,
    PaymentProcessing,
    ProActivated,
    FeatureLockedProRequired,
    MepToolsLocked,
    FreePreviewCompleted,
    FullPackageExportLimitReached,
    ProcessingBalance,
    AddTenMoreRuns,
    ManageSubscription,
    PaymentFailed,
    CancelSubscriptionConfirmation,
    SubscriptionCancelled,
    ProcessingBalanceUsed,
    PendingVerification,
    EnableRenewalConfirmation
}

public interface ICommercialCheckoutLauncher
{
    /// <summary>
    /// Returns nothing and is synchronous, so the caller gets no signal of how the checkout ends.
    /// </summary>
    void Open(Uri hostedUri);
}

public interface ICommercialAccessController
{
    Task<CommercialAccessActionResult> ExecuteAsync(
        CommercialAccessCommand command,
        CancellationToken cancellationToken);
}
