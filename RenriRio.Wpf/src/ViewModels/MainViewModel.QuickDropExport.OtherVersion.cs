using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

// Another version's Quick Drop export run (QuickDropExportPackage manifests, ArtifactService records,
// CurrentBridgeProtocol stages, RunSerializedWorkbookWriteAsync and JobRecord.Files/Current, none of which
// exist in this program). Kept out of the build; MainViewModel.QuickDropExport.cs runs the job through the program's
// import and export paths.
public sealed partial class MainViewModel
{
    internal async Task RunQuickDropExportAsync(RenriRio.LocalBridge.QuickDropRequest request, RenriRio.LocalBridge.JobRecord job, Stopwatch clock)
    {
        await RunBusyAsync("Processing BOQs", async ct =>
        {
            // Characters other than letters, digits, dot, underscore, space and hyphen become
            // underscores, so "A/B:1" becomes "A_B_1" and the output name is a safe file name.
            var safeName = System.Text.RegularExpressions.Regex.Replace(request.Output, @"[^A-Za-z0-9._ -]", "_");
            var packageRoot = QuickDropExportPackage.Destination(request.Destination, safeName);
            for (int i = 0; i < request.Sources.Count; i++)
            {
                var source = request.Sources[i];
                // The log count is taken before each source so the write step can drop log lines
                // left by a previous attempt on the same source.
                var logCount = State.Logs.Count;
                job.Current = i + 1;
                job.Stage = request.QuantitySurvey ? RenriRio.LocalBridge.CurrentBridgeProtocol.QuantitySurveyStage(i + 1, request.Sources.Count) : RenriRio.LocalBridge.CurrentBridgeProtocol.BreakdownStage(i + 1, request.Sources.Count);
                job.Detail = source;
                var sourceName = System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(source), @"[^A-Za-z0-9._ -]", "_");
                // The first source is the base and every later one is an add-on; this role is
                // recorded on each artifact and drives manifest ordering.
                var role = i == 0 ? "base" : "add-on";
                // A single source writes straight into the package root; a batch gives each source
                // its own payload folder by index and name.
                var payload = request.Sources.Count == 1 ? packageRoot : QuickDropExportPackage.BatchItemPayloadPath(packageRoot, i, sourceName);
                await RunSerializedWorkbookWriteAsync(LiveWorkbookTargetPaths.ForEditableExport(payload), async operationToken =>
                {
                    ct.ThrowIfCancellationRequested(); State.Logs.RemoveRange(logCount, State.Logs.Count - logCount);
                    if (request.QuantitySurvey) await ImportQsAsync(source, operationToken); else await ImportAsync(source, operationToken);
                    ct.ThrowIfCancellationRequested();
                    var report = State.LastImportReport ?? throw new InvalidOperationException("Missing import report");
                    var basePath = job.OutputAware(System.IO.Path.Combine(payload, $"{safeName}.xlsx"));
                    if (request.ServicesMode == "separate") basePath = QuickDropExportPackage.FirstUniqueExportPath([basePath]);
                    string? addOnPath = null;
                    // In sheet mode an add-on workbook is written only when the import found
                    // add-on items; separate mode always gets a unique add-on path that clashes
                    // with neither the base nor the user destination.
                    if (request.ServicesMode == "sheet" && report.AddOnItems > 0) addOnPath = System.IO.Path.Combine(payload, $"{safeName}-Add-Ons.xlsx");
                    else if (request.ServicesMode == "separate") addOnPath = QuickDropExportPackage.FirstUniqueExportPath([basePath, QuickDropExportPackage.UserDestination(request.Destination, $"{safeName}-Add On.xlsx")]);
                    await ExportWorkbookAsync(basePath, ct: operationToken); await ExportMappingAsync(basePath + ".mapping.json", ct: operationToken);
                    if (addOnPath != null) { await ExportWorkbookAsync(addOnPath, addOnsOnly:true, ct:operationToken); await ExportMappingAsync(addOnPath + ".mapping.json", true, ct:operationToken); }
                    ct.ThrowIfCancellationRequested();
                    await QuickDropExportPackage.WriteManifestAsync(payload, request.Output, request.ServicesMode, [], operationToken);
                    var service = new RenriRio.LocalBridge.ArtifactService();
                    job.Files.Add(await service.RecordAsync(payload, status: QuickDropExportPackage.ExportPackageStatus, kind: QuickDropExportPackage.ExportPackageRole, role: "export-package", cancellationToken: operationToken));
                    foreach (var file in Directory.GetFiles(payload))
                    {
                        var name = Path.GetFileName(file); var exportRole = name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ? "export-manifest"
                            : name.EndsWith(RenriRio.LocalBridge.MepxBoqArtifact.FileSuffix, StringComparison.OrdinalIgnoreCase) ? RenriRio.LocalBridge.MepxBoqArtifact.FileKind : QuickDropExportPackage.ExportPackageRole;
                        job.Files.Add(await service.RecordAsync(file, status: QuickDropExportPackage.ExportPackageStatus, kind: exportRole, source: source, role: role, cancellationToken: operationToken));
                    }
                });
            }
            if (request.Sources.Count == 1) await QuickDropExportPackage.WriteManifestAsync(packageRoot, request.Output, request.ServicesMode, job.Files, ct);
            else
            {
                var batchDirectory = System.IO.Path.Combine(packageRoot, QuickDropExportPackage.BatchItemsDirectoryName);
                // The batch manifest lists deliverables base before add-on, then sidecars in the
                // same order, then QS files, then progress-of-works packages.
                await QuickDropExportPackage.WriteManifestAsync(batchDirectory, request.Output, request.ServicesMode, [
                    .. job.Files.Where(f => f.Kind == "deliverable" && f.Role.StartsWith("base", StringComparison.Ordinal)), .. job.Files.Where(f => f.Kind == "deliverable" && f.Role.StartsWith("add-on", StringComparison.Ordinal)),
                    .. job.Files.Where(f => f.Kind == "deliverable-sidecar" && f.Role.StartsWith("base", StringComparison.Ordinal)), .. job.Files.Where(f => f.Kind == "deliverable-sidecar" && f.Role.StartsWith("add-on", StringComparison.Ordinal)),
                    .. job.Files.Where(f => f.Kind is "qs-deliverable" or "qs-sidecar"), .. job.Files.Where(f => f.Kind == "progress-of-works-package")
                ], ct);
                var service = new RenriRio.LocalBridge.ArtifactService();
                job.Files.Add(await service.RecordAsync(batchDirectory, status: QuickDropExportPackage.ExportPackageStatus, kind: QuickDropExportPackage.BatchItemsDirectoryName, role: "export-package", cancellationToken: ct));
                job.Files.Add(await service.RecordAsync(System.IO.Path.Combine(batchDirectory, QuickDropExportPackage.ManifestFileName), role: "export-manifest", cancellationToken: ct));
                // For a batch, a root manifest is written one folder above the package root.
                string root = System.IO.Path.GetDirectoryName(packageRoot)!;
                await QuickDropExportPackage.WriteRootManifestAsync(root, safeName, request.Sources.Count, ct);
                job.Files.Add(await service.RecordAsync(root, status: QuickDropExportPackage.ExportPackageStatus, kind: QuickDropExportPackage.ExportPackageRole, role: "export-package", cancellationToken: ct));
                job.Files.Add(await service.RecordAsync(System.IO.Path.Combine(root, QuickDropExportPackage.ManifestFileName), role: "export-manifest", cancellationToken: ct));
            }
            ct.ThrowIfCancellationRequested();
            // Completion is set only after every source and manifest succeeded; any failure leaves
            // the status Processing.
            job.Current = request.Sources.Count; job.Percent = 100; job.Status = "Completed"; job.Stage = RenriRio.LocalBridge.CurrentBridgeProtocol.Completed; job.Detail = request.Destination;
            job.ElapsedMilliseconds = clock.ElapsedMilliseconds;
            RenriRio.LocalBridge.AppRuntimeActivity.RecordCompletedOnce(job);
        }, true);
        // A job still Processing after the busy run ended was cancelled or failed; the status text
        // tells which, and the result is persisted off the UI thread.
        if (job.Status == "Processing") { job.Status = Status == "Cancelled safely" ? "Cancelled" : "Failed"; job.Detail = ProgressDetail; await Task.Run(() => PersistStatus(job)); }
    }
    }

    // Scope decisions of the same version (ScopeAddOnService.ApplyEngineerDecision(s), BoqItem.ScopeFingerprint and
    // RunExclusiveWriteAsync exist nowhere); .QuickDropExport sends them through ApplyScopeDecisionsAsync (.ScopeDecisions).
    public Task ConfirmScopeDecisionsAsync(BoqItem item, IReadOnlyDictionary<string, ScopeEngineerDecision> decisions) =>
        RunExclusiveWriteAsync(async () =>
        {
            if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item))
                throw new InvalidOperationException("The selected project item changed.");
            await AssertSelectionSourcesAreCurrentAsync(item, String.Empty);
            ScopeAddOnService.ApplyEngineerDecisions(item, decisions);
            // The scope fingerprint is recomputed after decisions are applied, so it reflects the
            // confirmed state.
            item.ScopeFingerprint = Core.UseCases.ScopeFingerprint.Calculate(item);
            _engineeringDependencies.Register(item);
            await SaveStateAsync();
        });

    public Task ConfirmScopeDecisionAsync(BoqItem item, string id, ScopeEngineerDecision decision) =>
        RunExclusiveWriteAsync(async () =>
        {
            if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item))
                throw new InvalidOperationException("The selected project item changed.");
            await AssertSelectionSourcesAreCurrentAsync(item, id);
            ScopeAddOnService.ApplyEngineerDecision(item, id, decision);
            item.ScopeFingerprint = Core.UseCases.ScopeFingerprint.Calculate(item);
            _engineeringDependencies.Register(item);
            await SaveStateAsync();
        });

    // From MainViewModel.QuickDropExport.cs: that version's QS analysis workbook export (a priced-baseline match index, preflight
    // save snapshots and balance texts; _pricedBaselineGate, BaselineMatchIndex, QuantitySurveyPricingPartition and the
    // preflight exist nowhere). .QuickDropExport exports the priced breakdown through _reports.ExportBreakdown.
    internal async Task ExportQsWorkbookAsync(string path, MepDiscipline? discipline = null, WorkStage? stage = null)
    {
        if (!RequestCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.BasicExport)) return;
        await RunExportAsync("Preparing Excel export", async ct =>
        {
            // At most two passes: if inputs change while the workbook is built, the first pass is
            // discarded and retried once, and a second change aborts the export.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var revision = qsEditRevision;
                Task<byte[]?> pricedVersion;
                Task<string?> progressPricedVersion;
                // The gate keeps the baseline cache fields consistent with the pending baseline
                // load, which is cancelled and cleared before this export takes over.
                lock (_pricedBaselineGate)
                {
                    _pricedBaselineCts?.Cancel();
                    LinkedPricedBaseline = null;
                    _pricedBaselinePath = null;
                    // Each export starts without a cached copy, since the target may differ or
                    // have been overwritten since; the retry pass reuses the first pass's copy
                    // while its file still exists. Otherwise the target workbook is copied into
                    // the bridge folder under a fresh name and read from that copy, so the
                    // original file is not held open.
                    if (attempt == 0) _pricedBaselineCacheBytes = null;
                    pricedVersion = _pricedBaselineCacheBytes is not null
                        && _pricedBaselineCachePath is not null
                        && System.IO.File.Exists(_pricedBaselineCachePath)
                        ? Task.FromResult<byte[]?>(_pricedBaselineCacheBytes)
                        : Task.Run<byte[]?>(() =>
                        {
                            // A missing target means there is no priced baseline yet, and the
                            // match index is then built from an empty byte array.
                            if (!System.IO.File.Exists(path)) return null;
                            var directory = System.IO.Path.Combine(RenriRio.LocalBridge.BridgePaths.Root, "PricedBaselines");
                            System.IO.Directory.CreateDirectory(directory);
                            var file = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N") + ".xlsx");
                            System.IO.File.Copy(path, file, true);
                            _pricedBaselineCachePath = file;
                            _pricedBaselineCacheBytes = AtomicFileReplacer.ReadAllBytesWithShareRead(file);
                            return _pricedBaselineCacheBytes;
                        }, ct);
                    // A progress-of-works baseline prefers the temporary baseline file when it
                    // still exists and falls back to the target path; any other link kind yields
                    // null.
                    progressPricedVersion = Task.Run<string?>(() =>
                        _temporaryBaseline?.LinkKind == Core.WorkbookBaseline.WorkbookLinkKind.ProgressOfWorks
                            ? _temporaryBaselinePath is not null && System.IO.File.Exists(_temporaryBaselinePath)
                                ? _temporaryBaselinePath
                                : path
                            : null, ct);
                }

                SyncState(export: true);
                var document = BuildQsAnalysisWorkbook();
                var preview = EstimationRefreshPreview.Build(document.Bytes, Core.Excel.ExcelEstimationService.ExportPricedQs(State));
                var relevant = MechanicalItems.Concat(ElectricalItems)
                    .Where(i => discipline is not { } d || i.Discipline == d)
                    .Where(i => stage is not { } s || i.WorkStage == s).ToList();
                // The priced baseline is awaited only here, so its copy runs in parallel with the
                // state sync and the workbook build above.
                var baselineIndex = BaselineMatchIndex.Build(await pricedVersion ?? [], WorkbookBaselineResolver.ResolveWpsKind(path), ct);
                var fingerprints = relevant.Select(i => Core.Analysis.AnalysisItemEdit.Fingerprint(i)).ToList();
                var draftsByItem = State.QsAnalysisDrafts.Where(d => State.QsAnalysisMatches.Any(m =>
                        m.AnalysisId == d.AnalysisId && m.State == Core.Analysis.AnalysisMatchState.Matched))
                    .GroupBy(d => d.ItemId)
                    .ToDictionary(g => g.Key, g => g.First(), EqualityComparer<Guid>.Default);
                // Each decision is resolved with the item's own fingerprint and at most one draft,
                // taken from drafts whose analysis has a Matched match; the first draft per item
                // wins.
                var decisions = relevant.Select(item => baselineIndex.Resolve(item,
                    fingerprints[ReferenceIndex(relevant, item.Id)], draftsByItem.GetValueOrDefault(item.Id),
                    State.QsProfile.HeadOfficePercent, State.QsProfile.ContractorProfitPercent)).ToList();
                var survey = relevant.Select(i => FindSurveyRow(document.Survey, i.Id)).ToList();
                // Priced survey rows are chosen from per-item actions, the baseline identities
                // that resolved to a baseline row, and the survey rows; a row with work done this
                // period counts as a master progress measurement.
                var pricedRows = QuantitySurveyPricingPartition.GetPricedIndices(actions: relevant.Select(i =>
                        new BaselineDecisionPricingAction(baselineIndex.Resolve(i)!.TimelessIdentity,
                            i.Quantity, i.Rate, baselineIndex.Resolve(i)?.Action ?? new WorkbookUpdateAction())),
                    baseline: decisions.Where(d => d.Action is { Baseline: { } })
                        .Select(d => d.Action!.Baseline!.TimelessIdentity),
                    surveyRowCount: survey.Count,
                    surveyRowIdentity: index => SurveyRowIdentity.FromCells(survey[index])!,
                    isMasterProgressMeasurement: index => survey[index]!.WorkDoneThisPeriod > 0);
                // Only priced rows whose decision points at a baseline row are reported, as sorted
                // workbook row numbers.
                var matchedBaselineRows = pricedRows.Where(index => decisions[index].Action is { Baseline: { } })
                    .Select(index => survey[index]!.RowNumber).OrderBy(row => row).ToArray();
                // Before the output file replaces the target, the revision, log count, state hash
                // and save flags must all still match the preflight; on a mismatch the first pass
                // retries and the second deletes the temporary file and throws.
                var saveFlags = preflight.RequiresIrreversibleUpgrade(); if (revision != qsEditRevision || State.Logs.Count != preflightCount || StateHash(State) != preflight.StateHash || saveFlags != irreversibleWorkbookSaved) { if (attempt == 1) { File.Delete(preflight.Path); throw new InvalidOperationException("Workbook inputs changed while generating analysis."); } continue; }
                preflight.MoveToFinalIfCurrent(new WorkbookSaveSnapshot(revision, State.Logs.Count, StateHash));
                // The finished file is moved over the target only after the checks pass, so a
                // stale build never reaches the user's path.
                File.Move(preflight.Path, path, overwrite: true);
                irreversibleWorkbookSaved = saveFlags;
                await SaveStateAsync();
                // A second save clears the dirty flag once the export reflects a pricing impact,
                // an import report or matched baseline rows.
                if (State.LastPricingImpact is not null || State.LastImportReport is not null || matchedBaselineRows.Length > 0) { State.IsDirty = false; await SaveStateAsync(); }
                var matchedHeaders = matchedBaselineRows.Length == 0 ? ""
                    : (_ui.Language == AppLanguage.Arabic
                        ? $" السطور المطابقة من خط الأساس: {string.Join("، ", matchedBaselineRows)}.\n"
                        : $" Matched baseline rows: {string.Join(", ", matchedBaselineRows)}.\n");
                _ui.ShowInformation(_ui.Language == AppLanguage.Arabic
                    ? $"تم إنشاء ملف التحليل والتسليمات الرسمية.\nالمسودة المستخدمة: {document.ChosenDraftId}\nالسطور المستخرجة من الأساس المسعّر: {baselineIndex.MatchesByAction.GetValueOrDefault(WorkbookUpdateAction.Extract)}\nالسطور المطابقة من خط الأساس: {matchedBaselineRows.Length}\nالسطور الجديدة التي تحتاج تسعيراً: {baselineIndex.MatchesByAction.GetValueOrDefault(WorkbookUpdateAction.AddNet)}\nالسطور غير المطابقة أو المتغيرة: {baselineIndex.MatchesByAction.GetValueOrDefault(WorkbookUpdateAction.AddBrought)}\nالسطور المسعّرة الموجودة فقط في خط الأساس: {document.Balance.UnpricedBaselineCount}\nالإنشاء {babUnits(document.Balance.CreationQuantityUnits)} div 0.20 = {bab(document.Balance.BalanceResult)}\nالاستخراج {babUnits(document.Balance.ExtractQuantityUnits)} div 0.20 = {bab(document.Balance.ExtractBalanceResult)}\nالصرف الصافي {babUnits(document.Balance.NetPayableQuantityUnits)} div 0.20 = {bab(document.Balance.NetPayableBalanceResult)}\nالصرف المرتبط بالمنشأة الخارجية {babUnits(document.Balance.LinkedNetPayableQuantityUnits)} div 0.20 = {bab(document.Balance.LinkedNetPayableBalanceResult)}\nالصرف بالحبر {babUnits(document.Balance.ToBePaidQuantityUnits)} div 0.20 = {bab(document.Balance.ToBePaidBalanceResult)}\nالصرف المؤجل بسبب الفروقات {babUnits(document.Balance.DeferredQuantityUnits)} div 0.20 = {bab(document.Balance.DeferredBalanceResult)}\nالمبلغ المستحق {babUnits(document.Balance.BalanceDueQuantityUnits)} div 0.20 = {bab(document.Balance.BalanceDueResult)}\nالمعاينة: {Math.Min(preview.Rows.Count, 8)} صفوف من {preview.Rows.Count}، {preview.RepricedCount} مسعرة، {preview.ReviewCount} للمراجعة.\nروابط الملف المصدر مقطوعة في ملف المقايسة.\n{WpsRefreshInstructions}"
                    : $"Analysis workbook and official deliverables generated.\nChosen draft: {document.ChosenDraftId}\nExtracts Quantity Survey from priced baseline: {baselineIndex.MatchesByAction.GetValueOrDefault(WorkbookUpdateAction.Extract)}\nMatched baseline rows: {matchedBaselineRows.Length}\nNew rows needing pricing: {baselineIndex.MatchesByAction.GetValueOrDefault(WorkbookUpdateAction.AddNet)}\nReview-only rows: {baselineIndex.MatchesByAction.GetValueOrDefault(WorkbookUpdateAction.AddBrought)}\nPriced rows in baseline but not reconciled: {document.Balance.UnpricedBaselineCount}\nCreation {bab(document.Balance.BalancePer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.BalanceResult)}\nExtract {bab(document.Balance.ExtractBalancePer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.ExtractBalanceResult)}\nNet payable {bab(document.Balance.NetPayablePer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.NetPayableBalanceResult)}\nLinked-network net payable {bab(document.Balance.LinkedNetPayablePer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.LinkedNetPayableBalanceResult)}\nTo be paid {bab(document.Balance.ToBePaidPer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.ToBePaidBalanceResult)}\nDeferred differences {bab(document.Balance.DeferredPer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.DeferredBalanceResult)}\nBalance due {bab(document.Balance.BalanceDuePer20Units)} div {Core.Excel.BasicQuantitySurveyBalanceFormula.BalancePer20Divisor} = {bab(document.Balance.BalanceDueResult)}\nPreview: {Math.Min(preview.Rows.Count, 8)} of {preview.Rows.Count} rows, {preview.RepricedCount} rate controls updated, {preview.ReviewCount} requiring review.\nSource links severed in priced BOQ.\n{WpsRefreshInstructions}");
                return;
            }
        });
        static string babUnits(long units) => Core.Excel.BasicQuantitySurveyBalanceFormula.BalanceAmountText(units, "0.00");
        // Balance texts are parsed with the invariant culture and redisplayed with the user's
        // culture; null or unparsable text shows as a dash. For example "1234.5" becomes
        // "1,234.50" under an English culture.
        static string bab(string? value) => value is null || !decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? "—" : parsed.ToString("N2");
        // The state hash is a SHA-256 of the indented JSON of the whole project, so any serialized
        // field change counts as changed input.
        static string StateHash(Core.Domain.ProjectState project) => Core.Analysis.AnalysisApproval.CanonicalSha256.Compute(Core.Analysis.AnalysisApproval.CanonicalSha256.Text(System.Text.Json.JsonSerializer.Serialize(project, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })));
    }
}
