using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

/// <summary>
/// The desktop's view of commercial access. The server snapshot is the only source of rights: an
/// unconfigured or unreachable service leaves the review-only fallback, a snapshot expires with its
/// lease and after system suspend, and every metered operation needs a server authorization that
/// is completed (or abandoned) through a journaled lease.
/// </summary>
public sealed class CommercialAccessRuntime : ICommercialAccessRuntime
{
    private const string ProcessingMeter = "processing";
    private const string FullPackageExportMeter = "full_package_export";
    private readonly object _gate = new();
    private readonly ICommercialAccessApiClient _client;
    private readonly string? _dataRootPath;
    private readonly string? _ownerUserId;
    private readonly Func<bool> _hasActiveCalculationOperation;
    private readonly Func<DateTimeOffset?>? _serverAccessExpiresAt;
    private readonly ICommercialCheckoutLauncher _checkout;
    private readonly UsageCompletionJournal? _completions;
    private readonly SandboxCheckoutJournal? _checkoutJournal;
    private readonly CommercialEarnedOutputJournal? _earnedOutput;
    private readonly Dictionary<string, string> _operationRevisions = new(StringComparer.Ordinal);
    private CommercialAccessSnapshot _snapshot = CommercialAccessSnapshot.UnavailableReviewOnly;
    private CommercialCatalog _catalog = CommercialCatalog.Unavailable;
    private CommercialEarnedOutputReceipt? _earnedReceipt;
    private bool _pendingCheckout;
    private bool _disposed;

    public CommercialAccessRuntime(
        ICommercialAccessApiClient client,
        string? usageCompletionsPath = null,
        string? dataRootPath = null,
        string? ownerUserId = null,
        Func<bool>? hasActiveCalculationOperation = null,
        Func<DateTimeOffset?>? serverAccessExpiresAt = null,
        ICommercialCheckoutLauncher? checkoutLauncher = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _dataRootPath = dataRootPath;
        _ownerUserId = ownerUserId;
        _hasActiveCalculationOperation = hasActiveCalculationOperation ?? (() => ownerUserId is not null);
        _serverAccessExpiresAt = serverAccessExpiresAt;
        _checkout = checkoutLauncher ?? new ShellCommercialCheckoutLauncher();
        // Journals are per account; without an account nothing durable is written.
        if (usageCompletionsPath is not null && ownerUserId is not null)
        {
            var root = Path.GetDirectoryName(Path.GetFullPath(usageCompletionsPath))!;
            _completions = new UsageCompletionJournal(usageCompletionsPath, ownerUserId);
            _checkoutJournal = new SandboxCheckoutJournal(Path.Combine(root, "checkout.v1.bin"), ownerUserId);
            _earnedOutput = new CommercialEarnedOutputJournal(Path.Combine(root, "earned-output.v2.bin"), ownerUserId);
        }
    }

    /// <summary>True when the startup initialization obtained a server snapshot; the shell skips its first refresh then.</summary>
    public bool JustVerifiedForStartup { get; private set; }

    public CommercialCatalog Catalog
    {
        get { lock (_gate) return _catalog; }
    }

    /// <summary>
    /// A snapshot is trusted only while its server lease lasts and the session's access has not
    /// expired; otherwise the review-only fallback applies.
    /// </summary>
    public CommercialAccessSnapshot CurrentSnapshot
    {
        get
        {
            CommercialAccessSnapshot snapshot;
            lock (_gate) snapshot = _snapshot;
            if (snapshot.Access is CommercialAccessKind.Unavailable or CommercialAccessKind.Demo)
                return snapshot;
            if (snapshot.Authority is { } authority && authority.LeaseExpiresAt <= DateTimeOffset.UtcNow)
                return CommercialAccessSnapshot.UnavailableReviewOnly;
            if (_serverAccessExpiresAt is not null &&
                (_serverAccessExpiresAt() is not { } accessExpiresAt || accessExpiresAt <= DateTimeOffset.UtcNow))
                return CommercialAccessSnapshot.UnavailableReviewOnly;
            return snapshot;
        }
    }

    public bool Allows(CommercialFeature feature) => CurrentSnapshot.Allows(feature);

    public CommercialAccessScreen LockedScreenFor(CommercialFeature feature)
    {
        var snapshot = CurrentSnapshot;
        return snapshot.Access switch
        {
            CommercialAccessKind.ChooseAccess => CommercialAccessScreen.ChooseAccess,
            CommercialAccessKind.Demo => CommercialAccessScreen.DemoViewOnly,
            _ when feature == CommercialFeature.MepTools => CommercialAccessScreen.MepToolsLocked,
            CommercialAccessKind.FreePreview when feature == CommercialFeature.FullPackageExport &&
                snapshot.PreviewFullPackageExportsRemaining == 0 => CommercialAccessScreen.FullPackageExportLimitReached,
            CommercialAccessKind.FreePreview when snapshot.PreviewCompleteRunsRemaining == 0 =>
                CommercialAccessScreen.FreePreviewCompleted,
            CommercialAccessKind.Pro => CommercialAccessScreen.ProcessingBalanceUsed,
            CommercialAccessKind.ProInactive when snapshot.Status is "past_due" or "payment_review" =>
                CommercialAccessScreen.PaymentFailed,
            _ => CommercialAccessScreen.FeatureLockedProRequired
        };
    }

    public CommercialAccessContext CreatePresentationContext()
    {
        var snapshot = CurrentSnapshot;
        var catalog = Catalog;
        var defaults = new CommercialAccessContext();
        string Price(long amount, string fallback) => catalog.FormatAmount(amount) is { Length: > 0 } text ? text : fallback;
        bool pending;
        lock (_gate) pending = _pendingCheckout;
        return defaults with
        {
            ReferenceMonthlyPrice = Price(catalog.ProReferenceAmountMinor, defaults.ReferenceMonthlyPrice),
            LaunchMonthlyPrice = Price(catalog.ProLaunchAmountMinor, defaults.LaunchMonthlyPrice),
            TopUpPrice = Price(catalog.TopUpAmountMinor, defaults.TopUpPrice),
            ProcessingRemainingPercent = snapshot.ProcessingRemainingPercent ?? 0,
            TrialRunsRemaining = snapshot.PreviewCompleteRunsRemaining,
            NextBillingDate = snapshot.CurrentPeriodEnd is { } end ? DateOnly.FromDateTime(end.UtcDateTime) : null,
            SubscriptionStatus = snapshot.Status,
            HasPendingCheckout = pending,
            IsSignedIn = _ownerUserId is not null,
            BillingPortalAvailable = _client.SupportsBillingPortal,
            PurchasedExtraRemaining = snapshot.PurchasedExtraRemaining,
            HasEarnedOutput = EarnedReceipt() is not null
        };
    }

    /// <summary>
    /// Startup: loads access and catalogue, then settles completions left by an interrupted run. A
    /// failure leaves the review-only fallback and never stops startup.
    /// </summary>
    public async Task InitializeForStartupAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            JustVerifiedForStartup = _client.IsConfigured;
        }
        catch (Exception error) when (error is CommercialAccessException or HttpRequestException or IOException
            or InvalidDataException or CryptographicException or JsonException or UnauthorizedAccessException)
        {
            lock (_gate) _snapshot = CommercialAccessSnapshot.UnavailableReviewOnly;
        }
    }

    /// <summary>After suspend the cached rights are dropped until the next server refresh.</summary>
    public void InvalidateForSuspend()
    {
        lock (_gate)
        {
            if (_snapshot.Access != CommercialAccessKind.Demo)
                _snapshot = CommercialAccessSnapshot.UnavailableReviewOnly;
        }
        JustVerifiedForStartup = false;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_client.IsConfigured)
        {
            lock (_gate)
            {
                _snapshot = CommercialAccessSnapshot.UnavailableReviewOnly;
                _catalog = CommercialCatalog.Unavailable;
            }
            return;
        }
        var catalog = await _client.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate) _catalog = catalog;
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (_completions is not null)
        {
            foreach (var entry in await _completions.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A crash after arming leaves the outcome to the commit proof: an export counts when
                // its package folder exists, a project save counts once armed.
                var outcome = entry.Stage == CommercialUsageCompletionStage.Ready ? entry.Outcome
                    : entry.Proof == CommercialUsageCommitProofKind.ExportPackage && !Directory.Exists(entry.Destination)
                        ? "failed" : "success";
                // An unreachable service leaves the entry for the next start.
                try { await FinalizeUsageAsync(entry.OperationToken, outcome, cancellationToken).ConfigureAwait(false); }
                catch (CommercialAccessException) { }
            }
        }
        if (_checkoutJournal is not null)
        {
            var pending = await _checkoutJournal.PendingAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate) _pendingCheckout = pending?.OrderId is not null;
        }
        if (_earnedOutput is not null)
        {
            var receipt = await _earnedOutput.ReadAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate) _earnedReceipt = receipt;
        }
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        JustVerifiedForStartup = false;
        if (!_client.IsConfigured)
        {
            lock (_gate)
            {
                if (_snapshot.Access != CommercialAccessKind.Demo)
                    _snapshot = CommercialAccessSnapshot.UnavailableReviewOnly;
            }
            return;
        }
        var snapshot = await _client.GetStateAsync(cancellationToken).ConfigureAwait(false);
        if (!CommercialAccessSnapshotSemantics.IsAuthoritative(snapshot))
            snapshot = CommercialAccessSnapshot.UnavailableReviewOnly;
        lock (_gate)
        {
            // The demo chosen at the access screen stays until real access replaces it.
            if (_snapshot.Access != CommercialAccessKind.Demo || snapshot.Access is not
                (CommercialAccessKind.ChooseAccess or CommercialAccessKind.Unavailable))
                _snapshot = snapshot;
        }
    }

    public Task<CommercialUsageLease> BeginProcessingAsync(string sourceRevision, CancellationToken cancellationToken)
        => BeginAsync(CommercialFeature.NewProcessing, ProcessingMeter, sourceRevision,
            key => _client.BeginUsageAsync(ProcessingMeter, sourceRevision, key, cancellationToken), cancellationToken);

    public Task<CommercialUsageLease> BeginFullPackageExportAsync(string operationRevision, CancellationToken cancellationToken)
        => BeginAsync(CommercialFeature.FullPackageExport, FullPackageExportMeter, operationRevision,
            key => _client.BeginUsageAsync(FullPackageExportMeter, operationRevision, key, cancellationToken), cancellationToken);

    public Task<CommercialUsageLease> BeginQuickDropProcessingAsync(string sourceRevision, CancellationToken cancellationToken)
        => BeginAsync(CommercialFeature.QuickDropBox, "quick_drop", sourceRevision,
            key => _client.BeginQuickDropUsageAsync(sourceRevision, key, cancellationToken), cancellationToken);

    public Task<CommercialUsageLease> BeginProjectProcessingAsync(string sourceRevision, Guid projectId, bool quickDrop,
        CancellationToken cancellationToken)
        => BeginAsync(quickDrop ? CommercialFeature.QuickDropBox : CommercialFeature.NewProcessing,
            ProcessingMeter + ":" + projectId.ToString("N"), sourceRevision,
            key => _client.BeginProjectUsageAsync(sourceRevision, projectId, quickDrop, key, cancellationToken), cancellationToken);

    public bool HasEarnedOutput(ProjectState project)
        => EarnedReceipt() is { } receipt && receipt.ProjectId == project.ProjectId;

    /// <summary>
    /// Re-delivers an output already paid for: the server authorizes the delivery against the
    /// original processing token, and the protected snapshot is handed back with its lease.
    /// </summary>
    public async Task<CommercialEarnedOutput?> BeginEarnedOutputAsync(ProjectState project, CancellationToken cancellationToken)
    {
        if (_earnedOutput is null || EarnedReceipt() is not { } receipt || receipt.ProjectId != project.ProjectId)
            return null;
        var key = receipt.ClaimKey ?? CommercialSourceRevision.NewOperation("earned-output");
        var authorization = await _client.BeginEarnedOutputAsync(receipt.SourceRevision, receipt.ProjectId,
            receipt.ProcessingToken, key, cancellationToken).ConfigureAwait(false);
        if (!authorization.Allowed)
            throw new CommercialAccessException("usage_limit_reached");
        var claimed = await _earnedOutput.WriteAsync(receipt with
        {
            ClaimKey = key,
            ClaimOperationToken = authorization.OperationToken
        }, cancellationToken).ConfigureAwait(false);
        lock (_gate) _earnedReceipt = claimed;
        var snapshot = await _earnedOutput.OpenSnapshotAsync(claimed, cancellationToken).ConfigureAwait(false);
        return new CommercialEarnedOutput(snapshot.Project, new CommercialUsageLease(this,
            authorization.OperationToken, authorization.Metered, authorization.AlreadyRecorded, outputDelivery: true));
    }

    internal string CommitEvidenceRoot =>
        Path.Combine(_dataRootPath ?? Path.GetTempPath(), "CommercialEvidence");

    internal async Task ArmUsageCompletionAsync(string operationToken, CommercialUsageCommitProofKind proof,
        string commitMarker, string destination, CancellationToken cancellationToken)
    {
        await _client.ArmUsageAsync(operationToken, cancellationToken).ConfigureAwait(false);
        if (_completions is not null)
            await _completions.SaveAsync(new UsageCompletionEntry(operationToken, CommercialUsageCompletionStage.Armed,
                proof, commitMarker, destination, string.Empty, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
    }

    internal async Task CaptureEarnedOutputAsync(string operationToken, ProjectState project, string commitMarker,
        CancellationToken cancellationToken)
    {
        if (_earnedOutput is null) return;
        string revision;
        lock (_gate) revision = _operationRevisions.GetValueOrDefault(operationToken, string.Empty);
        await _earnedOutput.CaptureAsync(new CommercialEarnedOutputReceipt(operationToken, revision, project.ProjectId,
            commitMarker, null!, null!), project, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports the outcome; the journal keeps it as Ready until the server has taken it, so an
    /// interrupted report is repeated at the next start.
    /// </summary>
    internal async Task FinalizeUsageAsync(string operationToken, string outcome, CancellationToken cancellationToken)
    {
        if (_completions is not null)
            await _completions.MarkReadyAsync(operationToken, outcome, cancellationToken).ConfigureAwait(false);
        var completion = await _client.CompleteUsageAsync(operationToken, outcome, cancellationToken).ConfigureAwait(false);
        if (_earnedOutput is not null)
        {
            await _earnedOutput.ResolvePreparedAsync(operationToken, outcome == "success" && completion.Consumed,
                cancellationToken).ConfigureAwait(false);
            var receipt = await _earnedOutput.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (completion.OutputDelivery && outcome == "success" && receipt?.ClaimOperationToken == operationToken)
                receipt = await _earnedOutput.WriteAsync(receipt with { Delivered = true }, cancellationToken).ConfigureAwait(false);
            lock (_gate) _earnedReceipt = receipt;
        }
        if (_completions is not null)
            await _completions.RemoveAsync(operationToken, cancellationToken).ConfigureAwait(false);
        lock (_gate) _operationRevisions.Remove(operationToken);
        try { await RefreshAsync(cancellationToken).ConfigureAwait(false); }
        catch (CommercialAccessException) { }
    }

    public async Task<CommercialAccessActionResult> ExecuteAsync(CommercialAccessCommand command, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ObjectDisposedException.ThrowIf(_disposed, this);
        CommercialAccessActionResult Go(CommercialAccessScreen screen) => new(true, screen, Context: CreatePresentationContext());
        try
        {
            switch (command.Action)
            {
                case CommercialAccessActionKind.None:
                case CommercialAccessActionKind.RefreshPaymentStatus:
                    return await CheckPendingOrderAsync(cancellationToken).ConfigureAwait(false);
                case CommercialAccessActionKind.ViewDemo:
                    lock (_gate) _snapshot = CommercialAccessSnapshot.Demo;
                    return new(true, CloseRequested: true, Context: CreatePresentationContext());
                case CommercialAccessActionKind.ViewPreviewDetails:
                case CommercialAccessActionKind.StartTrial:
                    return Go(CommercialAccessScreen.FreePreviewDetails);
                case CommercialAccessActionKind.StartFreePreview:
                    return Go(CommercialAccessScreen.ReviewFreePreview);
                case CommercialAccessActionKind.OpenPreviewPaymentProvider:
                case CommercialAccessActionKind.ConfirmFreePreview:
                    return await StartCheckoutAsync(CommercialOrderKind.Preview, command, cancellationToken).ConfigureAwait(false);
                case CommercialAccessActionKind.StartProPurchase:
                case CommercialAccessActionKind.OpenProConfirmation:
                    return Go(CommercialAccessScreen.ReviewProPayment);
                case CommercialAccessActionKind.OpenProPaymentProvider:
                case CommercialAccessActionKind.ConfirmProPurchase:
                case CommercialAccessActionKind.TryPaymentAgain:
                case CommercialAccessActionKind.UseDifferentPaymentMethod:
                case CommercialAccessActionKind.UpdatePaymentMethod:
                    return await StartCheckoutAsync(CommercialOrderKind.Pro, command, cancellationToken).ConfigureAwait(false);
                case CommercialAccessActionKind.OpenTopUpPurchase:
                    return Go(CommercialAccessScreen.AddTenMoreRuns);
                case CommercialAccessActionKind.ConfirmTopUpPurchase:
                    return await StartCheckoutAsync(CommercialOrderKind.TopUp, command, cancellationToken).ConfigureAwait(false);
                case CommercialAccessActionKind.ManageSubscription:
                case CommercialAccessActionKind.KeepSubscription:
                    return Go(CommercialAccessScreen.ManageSubscription);
                case CommercialAccessActionKind.CancelSubscription:
                    return Go(CommercialAccessScreen.CancelSubscriptionConfirmation);
                case CommercialAccessActionKind.ConfirmCancellation:
                    await _client.CancelSubscriptionAsync(CommercialSourceRevision.NewOperation("cancel-subscription"),
                        cancellationToken).ConfigureAwait(false);
                    await RefreshAsync(cancellationToken).ConfigureAwait(false);
                    return Go(CommercialAccessScreen.SubscriptionCancelled);
                case CommercialAccessActionKind.EnableRenewal:
                    return Go(CommercialAccessScreen.EnableRenewalConfirmation);
                case CommercialAccessActionKind.ConfirmEnableRenewal:
                    await _client.SetRenewalAsync(true, CommercialSourceRevision.NewOperation("enable-renewal"),
                        cancellationToken).ConfigureAwait(false);
                    await RefreshAsync(cancellationToken).ConfigureAwait(false);
                    return Go(CommercialAccessScreen.ManageSubscription);
                case CommercialAccessActionKind.Back:
                    return CurrentSnapshot.Access == CommercialAccessKind.ChooseAccess
                        ? Go(CommercialAccessScreen.ChooseAccess)
                        : new(true, CloseRequested: true);
                case CommercialAccessActionKind.ContinueCurrentAccess:
                case CommercialAccessActionKind.OpenApplication:
                case CommercialAccessActionKind.ViewProjects:
                case CommercialAccessActionKind.OpenHome:
                case CommercialAccessActionKind.DeliverEarnedOutput:
                    return new(true, CloseRequested: true);
                default:
                    return new(false, PublicErrorCode: "invalid_request");
            }
        }
        catch (CommercialAccessException error)
        {
            return new(false, PublicErrorCode: error.PublicCode);
        }
    }

    private async Task<CommercialAccessActionResult> StartCheckoutAsync(CommercialOrderKind kind,
        CommercialAccessCommand command, CancellationToken cancellationToken)
    {
        var locale = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";
        var intent = _checkoutJournal is null
            ? new SandboxCheckoutJournal.Intent(kind, locale, CommercialSourceRevision.NewOperation("checkout"), null)
            : await _checkoutJournal.AcquireAsync(kind, locale, cancellationToken, command.Context.AutoRenewConsent).ConfigureAwait(false);
        var order = await _client.CreateHostedOrderAsync(kind, intent.Locale, intent.Key, intent.AutoRenewConsent,
            cancellationToken).ConfigureAwait(false);
        if (_checkoutJournal is not null)
            await _checkoutJournal.UpdateAsync(kind, order.OrderId, remove: false, cancellationToken).ConfigureAwait(false);
        lock (_gate) _pendingCheckout = true;
        _checkout.Open(order.HostedUri);
        return new(true, CommercialAccessScreen.PaymentProcessing, Context: CreatePresentationContext());
    }

    private async Task<CommercialAccessActionResult> CheckPendingOrderAsync(CancellationToken cancellationToken)
    {
        var intent = _checkoutJournal is null ? null : await _checkoutJournal.PendingAsync(cancellationToken).ConfigureAwait(false);
        if (intent?.OrderId is not { } orderId)
        {
            lock (_gate) _pendingCheckout = false;
            return new(false, PublicErrorCode: "payment_session_invalid", Context: CreatePresentationContext());
        }
        var status = await _client.GetOrderStatusAsync(orderId, cancellationToken).ConfigureAwait(false);
        switch (status.Status)
        {
            case "paid" or "completed":
                await _checkoutJournal!.UpdateAsync(intent.Kind, orderId, remove: true, cancellationToken).ConfigureAwait(false);
                lock (_gate) _pendingCheckout = false;
                await RefreshAsync(cancellationToken).ConfigureAwait(false);
                return new(true, intent.Kind switch
                {
                    CommercialOrderKind.Preview => CommercialAccessScreen.FreePreviewActivated,
                    CommercialOrderKind.Pro => CommercialAccessScreen.ProActivated,
                    _ => CommercialAccessScreen.ProcessingBalance
                }, Context: CreatePresentationContext());
            case "failed" or "cancelled" or "expired":
                await _checkoutJournal!.UpdateAsync(intent.Kind, orderId, remove: true, cancellationToken).ConfigureAwait(false);
                lock (_gate) _pendingCheckout = false;
                return new(false, CommercialAccessScreen.PaymentFailed,
                    PublicErrorCode: status.FailureCode is { Length: > 0 } code ? code : "payment_failed",
                    Context: CreatePresentationContext());
            default:
                return new(false, PublicErrorCode: "payment_pending", Context: CreatePresentationContext());
        }
    }

    private async Task<CommercialUsageLease> BeginAsync(CommercialFeature feature, string meter, string revision,
        Func<string, Task<CommercialUsageAuthorization>> begin, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        if (!_hasActiveCalculationOperation())
            throw new CommercialAccessException("session_invalid");
        if (!Allows(feature))
            throw new CommercialAccessException("pro_required");
        // The key is stable for the same account, meter and revision, so a retried begin is the
        // same operation on the server.
        var key = CommercialSourceRevision.FromStableParts("usage", meter, revision, _ownerUserId ?? string.Empty);
        var authorization = await begin(key).ConfigureAwait(false);
        if (!authorization.Allowed || string.IsNullOrEmpty(authorization.OperationToken))
            throw new CommercialAccessException("usage_limit_reached");
        lock (_gate) _operationRevisions[authorization.OperationToken] = revision;
        return new CommercialUsageLease(this, authorization.OperationToken, authorization.Metered,
            authorization.AlreadyRecorded, authorization.OutputDelivery);
    }

    private CommercialEarnedOutputReceipt? EarnedReceipt()
    {
        lock (_gate)
            return _earnedReceipt is { Completed: true, Delivered: false } receipt ? receipt : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _checkoutJournal?.Dispose();
        _completions?.Dispose();
        _client.Dispose();
    }

    private sealed record UsageCompletionEntry(
        string OperationToken,
        CommercialUsageCompletionStage Stage,
        CommercialUsageCommitProofKind Proof,
        string CommitMarker,
        string Destination,
        string Outcome,
        DateTimeOffset UpdatedAt);

    /// <summary>
    /// Armed and ready completions for one account, DPAPI-protected for the current user and bound
    /// to the account, replaced atomically.
    /// </summary>
    private sealed class UsageCompletionJournal(string path, string accountScope) : IDisposable
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private readonly byte[] _entropy = SHA256.HashData(Encoding.UTF8.GetBytes("MEPX-usage-completions-v1|" + accountScope));

        public async Task<IReadOnlyList<UsageCompletionEntry>> ReadAsync(CancellationToken token)
        {
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try { return await LoadAsync(token).ConfigureAwait(false); }
            finally { _gate.Release(); }
        }

        public Task SaveAsync(UsageCompletionEntry entry, CancellationToken token)
            => ChangeAsync(entries => { entries.RemoveAll(e => e.OperationToken == entry.OperationToken); entries.Add(entry); }, token);

        public Task MarkReadyAsync(string operationToken, string outcome, CancellationToken token)
            => ChangeAsync(entries =>
            {
                var index = entries.FindIndex(e => e.OperationToken == operationToken);
                var entry = index < 0
                    ? new UsageCompletionEntry(operationToken, CommercialUsageCompletionStage.Ready,
                        CommercialUsageCommitProofKind.None, string.Empty, string.Empty, outcome, DateTimeOffset.UtcNow)
                    : entries[index] with { Stage = CommercialUsageCompletionStage.Ready, Outcome = outcome, UpdatedAt = DateTimeOffset.UtcNow };
                if (index < 0) entries.Add(entry); else entries[index] = entry;
            }, token);

        public Task RemoveAsync(string operationToken, CancellationToken token)
            => ChangeAsync(entries => entries.RemoveAll(e => e.OperationToken == operationToken), token);

        private async Task ChangeAsync(Action<List<UsageCompletionEntry>> change, CancellationToken token)
        {
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var entries = (await LoadAsync(token).ConfigureAwait(false)).ToList();
                change(entries);
                var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(entries), _entropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                await File.WriteAllBytesAsync(temporary, cipher, token).ConfigureAwait(false);
                File.Move(temporary, path, overwrite: true);
            }
            finally { _gate.Release(); }
        }

        private async Task<List<UsageCompletionEntry>> LoadAsync(CancellationToken token)
        {
            if (!File.Exists(path)) return [];
            var clear = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false),
                _entropy, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<List<UsageCompletionEntry>>(clear) ?? []; }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }

        public void Dispose() => _gate.Dispose();
    }
}
