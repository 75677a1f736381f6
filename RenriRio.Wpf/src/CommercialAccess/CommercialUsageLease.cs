/*
 * Tracks one metered commercial operation from start to end. An arm step registers a per-lease
 * commit marker with the runtime just before the local commit. A finish step then reports success,
 * cancellation or failure to the runtime. All steps serialize on one semaphore and share two
 * flags: armed, which allows one arm per lease and is required for success, and terminal, which
 * makes every later step return without acting. A lease built without an operation token starts
 * terminal and so does nothing.
 */
using System.IO;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

public sealed class CommercialUsageLease
{
    private readonly CommercialAccessRuntime? _runtime;
    private readonly string? _operationToken;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Generated once per lease, so the runtime arm, the project's marker list and the export
    /// snapshot all carry the same value.
    /// </summary>
    private readonly string _commitMarker = CommercialSourceRevision.NewOperation("local-commit");
    private bool _completionArmed;
    private bool _terminal;

    internal CommercialUsageLease(
        CommercialAccessRuntime? runtime,
        string? operationToken,
        bool metered,
        bool alreadyRecorded,
        bool outputDelivery = false)
    {
        _runtime = runtime;
        _operationToken = operationToken;
        Metered = metered;
        AlreadyRecorded = alreadyRecorded;
        OutputDelivery = outputDelivery;
        if (operationToken is null)
        {
            // With no token there is nothing to arm or finalize, and starting terminal makes every
            // later call return at once.
            _terminal = true;
        }
    }

    public bool Metered { get; }
    public bool AlreadyRecorded { get; }
    public bool OutputDelivery { get; }

    /// <summary>
    /// Must be called immediately before the local durable commit. It arms
    /// completion for this operation and records its commit marker on the project.
    /// </summary>
    public async Task ArmProjectCompletionAsync(
        ProjectState project,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_terminal || _completionArmed || _runtime is null || _operationToken is null)
            {
                return;
            }
            // Arming runs before the project is touched. If it throws, the project keeps its
            // markers and the lease stays unarmed, so the arm can be retried.
            await _runtime.ArmUsageCompletionAsync(
                _operationToken,
                CommercialUsageCommitProofKind.ProjectSnapshot,
                _commitMarker,
                string.Empty,
                cancellationToken).ConfigureAwait(false);
            if (!project.CommercialUsageCommitMarkers.Contains(
                    _commitMarker,
                    StringComparer.Ordinal))
            {
                // Keeps the list bounded by dropping the oldest entries from the front. With 256
                // markers, 256 - 256 + 1 = 1 is removed before the add, leaving 256. With 300
                // markers, 45 are removed and the list ends at 256.
                const int maximumMarkers = 256;
                if (project.CommercialUsageCommitMarkers.Count >= maximumMarkers)
                {
                    project.CommercialUsageCommitMarkers.RemoveRange(
                        0,
                        project.CommercialUsageCommitMarkers.Count - maximumMarkers + 1);
                }
                project.CommercialUsageCommitMarkers.Add(_commitMarker);
            }
            // Leases created for output delivery skip capturing earned output here.
            if (!OutputDelivery)
            {
                await _runtime.CaptureEarnedOutputAsync(
                    _operationToken,
                    project,
                    _commitMarker,
                    cancellationToken).ConfigureAwait(false);
            }
            _completionArmed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ArmExportCompletionAsync(
        ProjectState exportSnapshot,
        string destinationRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(exportSnapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_terminal || _completionArmed || _runtime is null || _operationToken is null)
            {
                return;
            }
            // Relative roots are resolved against the current directory, so the runtime receives
            // an absolute path for the export proof.
            var normalizedDestination = Path.GetFullPath(destinationRoot);
            await _runtime.ArmUsageCompletionAsync(
                _operationToken,
                CommercialUsageCommitProofKind.ExportPackage,
                _commitMarker,
                normalizedDestination,
                cancellationToken).ConfigureAwait(false);
            // The marker and evidence root are stored on the snapshot passed in for export, not on
            // a live project.
            exportSnapshot.PendingCommercialExportCommitMarker = _commitMarker;
            exportSnapshot.PendingCommercialEvidenceRoot = _runtime.CommitEvidenceRoot;
            _completionArmed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task CompleteAsync(CancellationToken cancellationToken)
        => FinishAsync("success", throwOnFailure: true, cancellationToken);

    public Task AbortAsync(bool cancelled, CancellationToken cancellationToken = default)
        => FinishAsync(cancelled ? "cancelled" : "failed", throwOnFailure: false, cancellationToken);

    private async Task FinishAsync(string outcome, bool throwOnFailure, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_terminal || _runtime is null || _operationToken is null)
            {
                return;
            }
            // Cancelled and failed outcomes need no arm, but success is refused unless an arm on
            // this lease went through first.
            if (outcome == "success" && !_completionArmed)
            {
                throw new InvalidOperationException(
                    "A proof-bound completion arm must succeed immediately before the durable local commit.");
            }
            try
            {
                await _runtime.FinalizeUsageAsync(_operationToken, outcome, cancellationToken).ConfigureAwait(false);
                // Set only after the runtime accepts the outcome. If CompleteAsync fails, the
                // lease stays open, so a later AbortAsync can still finalize it.
                _terminal = true;
            }
            catch when (!throwOnFailure)
            {
                // AbortAsync swallows finalization errors and closes the lease anyway.
                // Cancellation during the gate wait still throws, because that wait sits outside
                // this try.
                _terminal = true;
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
