/*
 * Defines the commercial access service the app relies on: the current access snapshot, feature
 * checks and locked screens, and entry points that start metered operations and return a
 * CommercialUsageLease. Several members have default bodies. An implementation that leaves them
 * out refuses quick-drop and project processing and reports no earned output.
 */
using System.Threading.Tasks;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

public interface ICommercialAccessRuntime : ICommercialAccessController, IDisposable
{
    CommercialCatalog Catalog { get; }
    CommercialAccessSnapshot CurrentSnapshot { get; }
    bool Allows(CommercialFeature feature);
    CommercialAccessScreen LockedScreenFor(CommercialFeature feature);
    CommercialAccessContext CreatePresentationContext();
    bool SupportsNonRenewingPurchases => false;
    CommercialAccessScreen AccountScreenFor(CommercialAccessScreen requestedScreen)
    {
        // ManageSubscription is always reachable, and Pro users reach any screen. FreePreview
        // users may also open ProcessingBalance. Every other request goes to the locked screen for
        // new processing, for example a FreePreview user asking for any other screen.
        if (requestedScreen != CommercialAccessScreen.ManageSubscription &&
            CurrentSnapshot.Access != CommercialAccessKind.Pro &&
            (requestedScreen != CommercialAccessScreen.ProcessingBalance ||
                CurrentSnapshot.Access != CommercialAccessKind.FreePreview))
        {
            return LockedScreenFor(CommercialFeature.NewProcessing);
        }
        return requestedScreen;
    }

    Task InitializeAsync(CancellationToken cancellationToken);
    Task RefreshAsync(CancellationToken cancellationToken);
    Task<CommercialUsageLease> BeginProcessingAsync(
        string sourceRevision,
        CancellationToken cancellationToken);
    Task<CommercialUsageLease> BeginFullPackageExportAsync(
        string operationRevision,
        CancellationToken cancellationToken);
    /// <summary>
    /// By default the returned task is already faulted with pro_required, so the error surfaces
    /// when the caller awaits, not at the call.
    /// </summary>
    Task<CommercialUsageLease> BeginQuickDropProcessingAsync(
        string sourceRevision,
        CancellationToken cancellationToken)
        => Task.FromException<CommercialUsageLease>(new CommercialAccessException("pro_required"));
    /// <summary>
    /// The default also returns a faulted task, here with service_unavailable, whatever the
    /// quick-drop flag or project id.
    /// </summary>
    Task<CommercialUsageLease> BeginProjectProcessingAsync(
        string sourceRevision,
        Guid projectId,
        bool quickDrop,
        CancellationToken cancellationToken)
        => Task.FromException<CommercialUsageLease>(new CommercialAccessException("service_unavailable"));
    bool HasEarnedOutput(ProjectState project)
        => false;
    Task<CommercialEarnedOutput?> BeginEarnedOutputAsync(
        ProjectState project,
        CancellationToken cancellationToken)
        => Task.FromResult<CommercialEarnedOutput?>(null);
}
