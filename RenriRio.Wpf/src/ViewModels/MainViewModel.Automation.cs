/*
 * Runs the workspace's automation flows: accepting the automation setup, scanning and importing
 * BOQ workbooks, hunting supply rates, exporting breakdowns and RFQs, and handing selected items
 * to the Quotation Center. An import scans the chosen root and extracts into a staged
 * ProjectState. It commits that state durably, then makes it the live State and settles the
 * processing lease by completing or aborting it. After a successful import, the
 * knowledge-enrichment pass runs over the imported items. That pass is serialized by
 * _knowledgeGate and stops as soon as the import generation or State changes, so an older pass
 * never writes into a newer import.
 */
using System.Diagnostics;
using System.IO;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Organization;
using RenriRio.Infrastructure.Packaging;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Links each item to a knowledge entry, one at a time, under _knowledgeGate, then saves the
    /// project once at the end. If anything throws, items still marked Linking go back to
    /// NotChecked and a RETRY log row is added, so the items can be linked again later.
    /// </summary>
    private async Task EnrichKnowledgeInBackgroundAsync(IReadOnlyList<BoqItem> items)
    {
        // The state and generation captured here identify the import this pass belongs to; if
        // either differs later, the pass stops without changing items or saving.
        ProjectState enrichmentState = State;
        long generation = _importGeneration;
        // Only one enrichment pass runs at a time; the gate is released in finally even when the
        // pass returns early or fails.
        await _knowledgeGate.WaitAsync();
        try
        {
            foreach (BoqItem item in items)
            {
                // Checked before every item, so a replacement of State or a new import stops the
                // pass at the next item rather than at the end.
                if (generation != _importGeneration || !ReferenceEquals(enrichmentState, State)) return;
                // A later import may replace a row with a new item for the same id.
                // Skip it so this older enrichment pass does not touch the newer item.
                if (!_breakdownItemIndex.TryGetValue(item.Id, out BoqItem? current) ||
                    !ReferenceEquals(item, current)) continue;
                // Linking marks the item as in progress; the catch block uses this marker to find
                // items that were started but not finished.
                item.KnowledgeStatus = KnowledgeLinkStatus.Linking;
                await EnrichKnowledgeItemAsync(item, CancellationToken.None);
                // Yields between items so other queued work on the caller's context can run during
                // a long pass.
                await Task.Yield();
            }
            // Rechecked after the loop so a pass that was superseded during its last item does not
            // save the old state over the new one.
            if (generation != _importGeneration || !ReferenceEquals(enrichmentState, State)) return;
            await _store.SaveAsync(enrichmentState);
            OnPropertyChanged(nameof(KnowledgeReadyCount));
            OnPropertyChanged(nameof(KnowledgeReviewCount));
            Status = "Knowledge links updated";
            ProgressDetail = $"Knowledge Engine V2 linked {items.Count:N0} item(s) in the background; low-confidence families are marked for review.";
        }
        catch (Exception source)
        {
            // Only items caught mid-link are reset; items already given a final status keep it.
            foreach (BoqItem item in items.Where(item => item.KnowledgeStatus == KnowledgeLinkStatus.Linking))
                item.KnowledgeStatus = KnowledgeLinkStatus.NotChecked;
            // Preserve the original failure message in the audit row.
            State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "KNOWLEDGE_ENRICHMENT", "RETRY", source.Message));
        }
        finally
        {
            _knowledgeGate.Release();
        }
    }

    /// <summary>
    /// Matches one item against the knowledge base and writes the outcome to the item and to the
    /// repository. Does nothing when either the matcher or the repository is missing.
    /// </summary>
    private async Task EnrichKnowledgeItemAsync(BoqItem item, CancellationToken token)
    {
        if (_knowledgeMatcher is null || _knowledgeRepository is null) return;
        ProjectState project = State;
        // The overrides are copied to an array before matching starts, so the background match
        // works on a fixed set of corrections.
        KnowledgeMatchOverride[] corrections = project.KnowledgeMatchOverrides.ToArray();
        // Matching runs on the thread pool; the token only cancels it before it starts.
        KnowledgeMatchResult result = await Task.Run(() => _knowledgeMatcher.Match(item, corrections), token);
        // If State was replaced while matching, the result belongs to an older project and is
        // dropped unsaved.
        if (!ReferenceEquals(project, State)) return;
        // Example: a result with no Item gives NoMatch whatever its confidence; Ambiguous gives
        // NeedsReview; Suggested, DeterministicAutoLinked or ManualSelected give Linked; any other
        // confidence falls back to NoMatch.
        KnowledgeLinkStatus status = result.Item is null ? KnowledgeLinkStatus.NoMatch :
            result.Confidence == KnowledgeMatchConfidence.Ambiguous ? KnowledgeLinkStatus.NeedsReview :
            result.Confidence is KnowledgeMatchConfidence.Suggested or KnowledgeMatchConfidence.DeterministicAutoLinked
                or KnowledgeMatchConfidence.ManualSelected ? KnowledgeLinkStatus.Linked :
            KnowledgeLinkStatus.NoMatch;
        // With no matched item the id is stored as an empty string, not null.
        item.KnowledgeItemId = result.Item?.Id ?? string.Empty;
        item.KnowledgeScore = result.Score; item.KnowledgeConfidence = result.Confidence;
        item.KnowledgeStatus = status; item.KnowledgeReason = result.Reason;
        // Attribute names are keyed case-insensitively, so two attributes whose names differ only
        // by case make ToDictionary throw; in the background pass that lands in its catch block.
        item.KnowledgeAttributes = (result.ExtractedAttributes ?? Array.Empty<KnowledgeAttribute>())
            .ToDictionary(value => value.Name, value => value.Value, StringComparer.OrdinalIgnoreCase);
        item.KnowledgeUpdatedAtUtc = DateTimeOffset.UtcNow;
        // Raised after all knowledge fields are set, so listeners read a consistent item.
        item.NotifyEngineeringChanged();
        // The persisted link repeats exactly the values just written to the item, including the
        // same timestamp.
        await _knowledgeRepository.UpsertLinkAsync(new RenriRio.Core.Domain.KnowledgeLink(project.ProjectId, item.Id,
            item.KnowledgeItemId, item.KnowledgeScore, item.KnowledgeConfidence, item.KnowledgeStatus,
            item.KnowledgeReason, result.ExtractedAttributes ?? Array.Empty<KnowledgeAttribute>(), item.KnowledgeUpdatedAtUtc.Value), token);
    }

    /// <summary>
    /// Only raises NavigationRequested with a null target and true; nothing happens if no handler
    /// is attached.
    /// </summary>
    private async Task StartFullAutomationAsync()
        => NavigationRequested?.Invoke(this,
            new NavigationRequestedEventArgs(null, true));

    private Task EditAutomationSetupAsync() => ConfigureAutomationAsync();
    /// <summary>
    /// Opens the automation setup and returns true only when the user accepts a configuration that
    /// is valid after Normalize. Cancelling or an invalid result returns false and leaves the
    /// project settings as they were.
    /// </summary>
    private async Task<bool> ConfigureAutomationAsync(TenderSourceSummary? sourceSummary = null, CancellationToken token = default)
    {
        // Ensures a configuration exists and is normalized before it is used to prepare the
        // dialog.
        State.AutomationConfiguration ??= TenderAutomationConfiguration.CreateDefault();
        State.AutomationConfiguration.Normalize();
        PricingMethodDetectionResult detection = new TenderPricingMethodDetector()
            .Detect(MechanicalItems.Concat(ElectricalItems));
        // The first flag is true when there are candidates or any mechanical, electrical or
        // unclassified item. The uncertain figure adds the detector's uncertain items to
        // ReviewCount, e.g. 4 review rows and 3 uncertain items show 7.
        AutomationReviewSnapshot snapshot = new(Candidates.Count > 0 || MechanicalItems.Count + ElectricalItems.Count + State.UnclassifiedItems.Count > 0,
            MechanicalCount, ElectricalCount, ReviewCount, detection.LumpSumItems,
            ReviewCount + detection.UncertainItems, ImportCoverageSummary);
        // Prepare the setup before opening it; nothing is committed to the
        // project unless the setup is accepted.
        TenderAutomationConfiguration prepared = await _tenderPreparation.PrepareAsync(
            sourceSummary, State.AutomationConfiguration, State.ConfirmedTenderContext, token);
        // A null result means the dialog was dismissed.
        TenderAutomationConfiguration? result = _ui.ConfigureAutomation(prepared, snapshot);
        if (result is null) return false;
        result.Normalize();
        if (!result.IsValid) return false;

        // The automation choices are workspace-level commitments. Persist their
        // legacy mappings immediately too.
        SyncState(true, true);
        // Eligibility is re-evaluated against the new setup before the collections are reloaded,
        // so the reloaded lists reflect it.
        ProjectEligibilityReevaluation.Apply(State, result);
        // The fingerprint comes from the new source summary, then from the previously confirmed
        // context, and is empty only when neither exists.
        State.ConfirmedTenderContext = ConfirmedTenderContext.Create(sourceSummary?.Fingerprint ?? State.ConfirmedTenderContext?.SourceFingerprint ?? "", result);
        ReloadCollections();
        State.PackageMode = result.ProjectScope;
        State.TenderMode = result.UserPricingMethod;
        State.ImportWorkStageScope = LegacyScope(result.SelectedWorkStages);
        // Keeps the field in step with State so later imports read the same scope.
        _importWorkStageScope = State.ImportWorkStageScope;
        await SaveStateAsync();
        Status = "Automation setup ready";
        ProgressDetail = "Pricing, project scope, work stages and included systems are saved to the active project.";
        RefreshAutomationPresentation();
        return true;
    }

    // Package and discipline choices are now part of the validated setup above.
    private async Task ExecuteConfiguredImportAsync()
    {
        // Runs one full-tender scan with explicit limits and passes it to ScanAndExtractAsync as
        // preparedScan, so the folder is not scanned twice.
        if (!RequestCommercialFeature(CommercialFeature.NewProcessing)) return;
        string? root = _ui.SelectFolder("Select the project root folder", State.RootFolder);
        if (root is null) return;
        await RunBusyAsync("Full MEP automation", async token =>
        {
            ScanPackageUseCase scan = new(_files, _workbooks,
                new NonCommittingScanRepository(), new BoqClassificationEngine(), new ProjectNameDetector());
            PackageScanResult scanned = await Task.Run(() => scan.ExecuteAsync(new PackageScanRequest(root, PackageMode.FullTender,
                new PackageScanOptions(20000, 50000, 262144000L, 250, 128, 60000)), null, token), token);
            // A cancelled scan ends the run before anything is extracted or committed.
            if (scanned.WasCancelled) return;
            // Extraction uses the pricing method from the saved setup; detection below runs only
            // on the items this import produced.
            await ScanAndExtractAsync(root, PackageMode.FullTender, State.AutomationConfiguration.UserPricingMethod, null, false, token, preparedScan: scanned);
            TenderAutomationConfiguration configuration = State.AutomationConfiguration;
            PricingMethodDetectionResult detected = new TenderPricingMethodDetector()
                .Detect(State.MechanicalItems.Concat(State.ElectricalItems));
            // Detection replaces the pricing method only if the user has not overridden it and the
            // detector found LumpSum or Mixed. For example, Mixed with no override sets the
            // configuration, its detection record and State.TenderMode to Mixed.
            if (!configuration.PricingMethodUserOverride &&
                detected.Method is TenderMode.LumpSum or TenderMode.Mixed)
            {
                configuration.UserPricingMethod = detected.Method;
                configuration.ApplyPricingDetection(detected.Method, detected.Confidence, detected.Evidence);
                State.TenderMode = detected.Method;
            }
            // Only a lump sum (detected or chosen in the setup) needs the additional review build.
            if (State.TenderMode == TenderMode.LumpSum)
                await BuildLumpSumReviewAsync(root, token);
        }, false, null, true);
    }

    /// <summary>
    /// Imports a single discipline from a folder the user picks, scanning inside
    /// ScanAndExtractAsync rather than beforehand.
    /// </summary>
    private async Task ImportDisciplineAsync(MepDiscipline discipline)
    {
        if (!RequestCommercialFeature(CommercialFeature.NewProcessing)) return;
        string? root = _ui.SelectFolder($"Select {discipline} BOQ root folder", State.RootFolder);
        if (root is null) return;
        await RunBusyAsync($"{discipline} BOQ import", token =>
            ScanAndExtractAsync(root, PackageMode.FullTender, State.AutomationConfiguration.UserPricingMethod, discipline, false, token), false, null, true);
    }

    /// <summary>
    /// Scans, extracts into a staged ProjectState, commits it durably, and only then makes it the
    /// live State. The processing lease is completed when the import qualifies and aborted
    /// otherwise, including on failure or cancellation before the commit counts as durable.
    /// </summary>
    private async Task ScanAndExtractAsync(
        string root,
        PackageMode packageMode,
        TenderMode tenderMode,
        MepDiscipline? discipline,
        bool replaceAll,
        CancellationToken token,
        IReadOnlySet<WorkStage>? allowedWorkStages = null,
        PackageScanResult? preparedScan = null)
    {
        // Determine the workbook set before touching State, but publish the replacement
        // only after every imported item/identity in the complete run is ready. This
        // prevents rows from appending onto a partially replaced package.
        using BufferedScanProgress progress = CreateScanProgress(token);
        // The scan uses a non-committing repository, so scanning alone writes nothing to the
        // project store.
        ScanPackageUseCase scan = new ScanPackageUseCase(
            _files, _workbooks, new NonCommittingScanRepository(),
            new BoqClassificationEngine(), new ProjectNameDetector());
        // Reuse a scan already prepared by the caller; otherwise scan here.
        PackageScanResult result = preparedScan ?? await Task.Run(() => scan.ExecuteAsync(new PackageScanRequest(root, packageMode), null, token), token);
        (bool usageStarted, var lease) = await TryBeginProcessingAsync(result, token);
        // Without a started usage lease nothing is staged or changed.
        if (!usageStarted) return;
        // Set after the commit succeeds; the catch blocks use it so a lease is not aborted once a
        // qualifying import has been durably committed.
        bool durableSuccess = false;
        try
        {
        // SyncState runs before the capture, so the staged state is taken from the state as it
        // stands after this sync.
        SyncState(true, false);
        ProjectState owner = State;
        // staged receives all extraction changes; owner remains State until the assignment below.
        ProjectState staged = ExportWorkspaceInventory.Capture(owner, true);
        // Without a selected discipline (full package), every imported system
        // is admitted on its own evidence.
        if (!discipline.HasValue)
            staged.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "TENDER_PREPARATION", "AUTO_SCOPE_DISCOVERY", "No pre-import scope/work-stage/system gate; source scope is discovered per imported item."));
        PackageImportService importService = new(_workbooks, _taxonomy, semanticContext: _semanticContext);
        // Extraction runs on the thread pool and reports through progress, writing into staged
        // rather than into State.
        PackageImportResult imported = await Task.Run(() => importService.ExtractAsync(staged, result, root, packageMode, tenderMode, discipline, replaceAll, token, allowedWorkStages, progress), token);
        PreparedImportedCollections prepared = await PrepareImportedCollectionsAsync(staged, token);
        // Progress reporting is stopped before the commit so no late progress update follows it.
        progress.Dispose();
        // Example: 3 workbooks yielding 0 source items is not qualifying; the commit then gets a
        // null lease and the lease is aborted below.
        bool qualifyingSuccess = imported.Workbooks > 0 && imported.SourceItems > 0;
        await CommitImportAsync(owner, staged, prepared, qualifyingSuccess ? lease : null, token);
        durableSuccess = qualifyingSuccess;
        // Publish the new data set only after the durable commit.
        State = staged;
        // Published only after State points at the committed staged state.
        PublishBreakdownCollections();
        if (durableSuccess)
        {
            if (lease is not null) await lease.CompleteAsync(CancellationToken.None);
        }
        else if (lease is not null) await lease.AbortAsync(false, CancellationToken.None);
        StartImportPresentationSession(false);
        // Zero new workbooks ends the run here with a report, and no enrichment is queued.
        if (imported.Workbooks == 0)
        {
            // An incremental refresh of an already-imported project can
            // legitimately find no new workbook; report it instead of failing.
            ReportOperationProgress("No new BOQs to import",
                "Every accepted workbook in this folder is already linked to extracted breakdown items.",
                percent: 100, force: true);
            return;
        }
        // Enrichment covers every mechanical and electrical item of the new State, not only this
        // run's new rows.
        QueueKnowledgeEnrichment(State.MechanicalItems.Concat(State.ElectricalItems));
        ReportOperationProgress(imported.Partial ? "Partial import — unread sources are listed in the import log" : imported.Workbooks == 0 ? "No new BOQs to import" : "Automation complete", $"Imported {imported.Workbooks:N0} workbooks · {imported.SourceItems:N0} source items → {imported.CanonicalItems:N0} unique Breakdown items · {imported.Consolidated:N0} linked duplicate occurrences.", percent: 100, force: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation aborts the lease with true and other failures with false; both rethrow
            // so RunBusyAsync sees the outcome.
            if (!durableSuccess && lease is not null) await lease.AbortAsync(true, CancellationToken.None);
            throw;
        }
        catch
        {
            if (!durableSuccess && lease is not null) await lease.AbortAsync(false, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Re-imports one discipline from the stored root folder and package mode without asking for a
    /// folder.
    /// </summary>
    private async Task ReExtractAsync(MepDiscipline discipline)
    {
        if (!RequestCommercialFeature(CommercialFeature.NewProcessing)) return;
        await RunBusyAsync($"Bring {discipline} items", async token =>
        {
            await ScanAndExtractAsync(State.RootFolder, State.PackageMode,
                State.AutomationConfiguration.UserPricingMethod, discipline, false, token);
        }, false, null, true);
    }

    /// <summary>
    /// Applies the discipline's price references to that discipline's State items on the thread
    /// pool, then reloads the views and saves so the applied count shown matches the stored
    /// project.
    /// </summary>
    private async Task HuntRatesAsync(MepDiscipline discipline)
        => await RunBusyAsync($"Supply Rate Hunt — {discipline}", async _ =>
        {
            List<BoqItem> items = discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems;
            IReadOnlyList<PriceReference> references = discipline == MepDiscipline.Mechanical ? _mechanicalPrices : _electricalPrices;
            int matched = await Task.Run(() => new SupplyRateMatcher(references).Apply(items, false, State.QsProfile));
            ReloadCollections();
            await SaveStateAsync();
            Status = "Supply Rate Hunt complete";
            ProgressDetail = $"Applied {matched:N0} auditable price references; existing user-entered rates were preserved.";
        }, false, null, false);

    /// <summary>
    /// Exports the custom breakdown only when pricing is template-authoritative and company
    /// templates are allowed; in every other case the QS workbook is exported.
    /// </summary>
    private async Task ExportBreakdownAsync()
    {
        if (!RequestCommercialFeature(CommercialFeature.BasicExport)) return;
        string? destination = ChooseBreakdownDestination();
        if (destination is null) return;
        // A breakdown priced on a company template (the choice the export dock and the template
        // library record) uses the custom export where company templates are allowed; otherwise
        // the QS workbook is exported.
        if (BreakdownAuthority == BreakdownPricingAuthority.TemplateAuthoritativePricing && AllowsCommercialFeature(CommercialFeature.CompanyTemplate))
            await ExportCustomBreakdownAsync(destination);
        else
            await ExportQsWorkbookAsync(destination, null, null);
    }

    private async Task ExportFullTenderPackageAsync()
    {
        if (!RequestCommercialFeature(CommercialFeature.FullPackageExport)) return;
        string? destination = ChooseExportDestination("Choose destination for Full MEP Tender Package");
        if (destination is null) return;
        await ExportFullTenderPackageToAsync(destination);
    }

    /// <summary>
    /// Rechecks the feature because this internal entry point can be called without going through
    /// ExportFullTenderPackageAsync.
    /// </summary>
    internal async Task ExportFullTenderPackageToAsync(string destination)
    {
        if (!RequestCommercialFeature(CommercialFeature.FullPackageExport)) return;
        await RunExportAsync("Exporting Full MEP Package", token => AllFullTenderPackageAsync(destination, token));
    }

    /// <summary>
    /// Sends the discipline's chosen items to the Quotation Center. Tracked selection ids win; if
    /// none are tracked, rows flagged SelectedForRfq are used.
    /// </summary>
    private async Task SendToQuotationCenterAsync(MepDiscipline discipline)
    {
        if (!RequestCommercialFeature(CommercialFeature.RfqMailCenter)) return;
        SyncState(true, true);
        HashSet<Guid> selected = discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        List<BoqItem> source = discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems;
        Guid[] ids = selected.Count > 0 ? selected.ToArray() : source.Where(item => item.SelectedForRfq).Select(item => item.Id).ToArray();
        if (ids.Length == 0)
        {
            _ui.Info(L("Select one or more Breakdown items first.", "حدد بندًا أو أكثر من تحليل الأسعار أولًا."), "MEP RalviNo");
            return;
        }
        QuotationCenterHandoffResult result = new QuotationCenterHandoffService().Transfer(State, discipline, ids);
        // Stops if any id was rejected or the resolved count differs from the distinct ids, e.g. 5
        // ids with one repeat give 4 distinct, so exactly 4 must resolve. The state is still saved
        // so the audit entries are kept.
        if (result.RejectedCount > 0 || result.ResolvedCanonicalCount != ids.Distinct().Count())
        {
            await SaveStateAsync();
            _ui.Info(L($"Quotation Center handoff stopped: {result.ResolvedCanonicalCount:N0} of {result.CheckedCount:N0} canonical items resolved. Review the project audit.",
                $"تم إيقاف النقل إلى مركز عروض الأسعار: تم حل {result.ResolvedCanonicalCount:N0} من {result.CheckedCount:N0} بند canonical. راجع سجل المشروع."), "MEP RalviNo");
            return;
        }
        // Items are added to the RFQ workspace only after a complete handoff.
        RfqWorkspaceContext.Add(State, ids);
        OnPropertyChanged(nameof(ActiveRfqSelection));
        State.Procurement.DisciplineFilter = discipline;
        await SaveStateAsync();
        Status = $"{result.TransferredCount:N0} {discipline} canonical item(s) sent to Quotation Center";
        QuotationCenterRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mirrors the selection rule of SendToQuotationCenterAsync, but reads the displayed
    /// collections and returns false while busy.
    /// </summary>
    private bool CanSendToQuotationCenter(MepDiscipline discipline)
    {
        if (IsBusy) return false;
        HashSet<Guid> selected = discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        var items = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        return selected.Count > 0 || items.Any(item => item.SelectedForRfq);
    }

    /// <summary>
    /// Builds an RFQ from the rows flagged for RFQ. It either saves it with its validation issues
    /// or writes it to a workbook the user chooses.
    /// </summary>
    private async Task ExportRfqAsync(MepDiscipline discipline)
    {
        if (!RequestCommercialFeature(CommercialFeature.RfqMailCenter)) return;
        var visible = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        // Checked on the displayed rows before SyncState; the scope below is read from State after
        // the sync.
        if (visible.Count(item => item.SelectedForRfq) == 0)
        {
            _ui.Info(L("Select item rows in the RFQ column first.", "اختر البنود أولًا من عمود RFQ."), "MEP RalviNo");
            return;
        }
        SyncState(true, true);
        List<BoqItem> source = discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems;
        // The RFQ scope is the system of the first flagged item; a blank system falls back to the
        // discipline name.
        string scope = source.First(item => item.SelectedForRfq).System;
        if (string.IsNullOrWhiteSpace(scope)) scope = discipline.ToString();
        WorkStage? stage = discipline == MepDiscipline.Mechanical ? MechanicalWorkStageFilter : ElectricalWorkStageFilter;
        // The due date is ten days after today's local date.
        RfqRecord request = new RfqScopeBuilder().Build(State, discipline, scope, ProjectCurrency,
            new DateTimeOffset(DateTime.Today.AddDays(10)), workStage: stage);
        RenriRio.Core.UseCases.SourcePartitionRegistry.EnsureRfqExportEligible(State, request);
        IReadOnlyList<string> issues = RfqScopeBuilder.Validate(request);
        // A request with issues is still added to the project and saved, and the user is told it
        // was kept as a draft.
        if (issues.Count > 0)
        {
            State.Rfqs.Add(request);
            await SaveStateAsync();
            _ui.Info(L("RFQ " + request.Reference + " was saved as Draft. Open Quotation Center and resolve:\n\n" + string.Join("\n", issues),
                "تم حفظ طلب السعر " + request.Reference + " كمسودة. افتح مركز عروض الأسعار لمعالجة الملاحظات:\n\n" + string.Join("\n", issues)), "MEP RalviNo");
            return;
        }
        // Uses the last RFQ folder only if it still exists, otherwise the last export folder.
        string? directory = Directory.Exists(State.LastRfqFolder) ? State.LastRfqFolder : State.LastExportFolder;
        string? path = _ui.SaveXlsx(L($"Export {discipline} RFQ", $"تصدير طلب أسعار {discipline}"),
            $"{SafeName(request.Reference)}-R{request.Revision:00}.xlsx", directory);
        if (path is null) return;
        await RunBusyAsync($"Generating {discipline} RFQ", async token =>
        {
            // The workbook is written through the program's RFQ export; the request is kept with the project.
            await GenerateRfqAsync(request, path);
            // The request is recorded only after the workbook has been generated.
            State.Rfqs.Add(request);
            await SaveStateAsync();
            Status = $"{discipline} RFQ ready · {request.Reference}";
            ProgressDetail = path;
            // Opening the file runs in the background and any error is swallowed, so a failure to
            // open it does not affect the finished export.
            _ = Task.Run(() =>
            {
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch { }
            });
        }, false, null, false);
    }
}
