/*
 * Imports a scanned tender package into a project: candidate workbooks are chosen, read and split
 * into BOQ rows, optionally enriched by semantic review, and routed by discipline. The rows are
 * checked against several accounting rules and only then written into the project's item
 * collections, candidates, batches and audits. ExtractAsync picks the workflow mode and calls
 * ExtractCoreAsync on either the live project or a detached quantity-survey copy; in a complete
 * workflow a callback hands the validated rows back, so the quantity-survey copy is reconciled
 * from the same extraction. When a check fails, ExtractCoreAsync throws InvalidDataException to
 * abandon the import, and the item collections are replaced only near its end, after the last
 * check. When nothing needs extracting, CommitCatalogOnly records just the changed catalogue
 * entries.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Intelligence;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.Classification;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Organization;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Core.UseCases;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Packaging;

public sealed class PackageImportService {
    /// <summary>
    /// Stamped into every ImportBatch, audit report and MEP_ENGINE log written here; currentSources
    /// compares a file's latest batch against it, and UnchangedEmptyQuantityReview compares the
    /// saved workspace's last batch against it, so changing the value makes both treat earlier
    /// imports as out of date.
    /// </summary>
    private const string ClassifierVersion = "5.2.13-confirmed-trade-pricing";

    private readonly IWorkbookDataService workbooks;
    private readonly IReadOnlyList<TaxonomyRule> taxonomy;
    private readonly ILocalDocumentContentReader? contextReader;
    private readonly IMepStagedMepProcessor? mepProcessor;
    /// <summary>
    /// Not readonly because ExtractCoreAsync creates it on first use when the constructor received
    /// none, and later calls on the same instance reuse that enricher.
    /// </summary>
    private BoqImportContextEnricher? semanticContext;

    /// <summary>
    /// Only stores the dependencies. A null contextReader is replaced per call by a
    /// LocalDocumentContentReader under BridgePaths.DataRoot, and mepProcessor is passed as given,
    /// null included, to MepProductionImportBridge.
    /// </summary>
    public PackageImportService(IWorkbookDataService workbooks, IReadOnlyList<TaxonomyRule> taxonomy, ILocalDocumentContentReader? contextReader = null, IMepStagedMepProcessor? mepProcessor = null, BoqImportContextEnricher? semanticContext = null) { this.workbooks = workbooks; this.taxonomy = taxonomy; this.contextReader = contextReader; this.mepProcessor = mepProcessor; this.semanticContext = semanticContext; }

    /// <summary>
    /// BreakdownOnly sets only the pricing flag and QuantitySurveyOnly only the quantity flag; any
    /// other defined mode, such as Complete, sets both. The returned result is the core import's
    /// counts, with Partial set when discovery produced warnings.
    /// </summary>
    public async Task<PackageImportResult> ExtractAsync(ProjectState state, PackageScanResult result, string root, PackageMode packageMode, TenderMode tenderMode, MepDiscipline? discipline, bool replaceAll,
        CancellationToken token, IReadOnlySet<WorkStage>? allowedWorkStages = null, IProgress<ScanProgress>? progress = null, Action<Guid>? beginSession = null, Func<Guid, bool>? isCurrentSession = null,
        ImportWorkflowMode workflowMode = ImportWorkflowMode.BreakdownOnly) {
        // Enum.IsDefined rejects integer values cast to the enum, which the pricing and quantity
        // flag tests below would otherwise treat as a mode that runs both sides.
        if (!Enum.IsDefined(workflowMode)) throw new ArgumentOutOfRangeException(nameof(workflowMode));
        // An import limited to one discipline leaves the other discipline's workbooks unread and
        // unrecorded, so a later import still takes their changes.
        if (discipline.HasValue) result = result with { Candidates = [.. result.Candidates.Where(c => c.Classification.Discipline != (discipline == MepDiscipline.Mechanical ? MepDiscipline.Electrical : MepDiscipline.Mechanical))] };
        // Run before any collection of state is read here; ExtractCoreAsync runs it again because
        // it may be working on qsState instead.
        SqliteProjectRepository.NormalizeLegacyState(state);
        state.ImportWorkflowVersion = 1;
        // jobId only links the STARTED and COMPLETED workflow logs, the QS_GENERATION log and the
        // captured quantity-survey workspace; the import batch gets its own id inside
        // ExtractCoreAsync.
        var jobId = Guid.NewGuid();
        bool pricing = workflowMode != ImportWorkflowMode.QuantitySurveyOnly;
        bool quantity = workflowMode != ImportWorkflowMode.BreakdownOnly;
        state.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "IMPORT_WORKFLOW", "STARTED", $"JOB={jobId:D}; MODE={workflowMode}"));
        using var workflowTiming = PipelineTiming.Measure("Workflow " + workflowMode);
        // A JSON round-trip copy of the saved quantity-survey source state, or a new state
        // carrying the project's id, name, folders and pricing currency. Working on a copy leaves
        // state.QuantitySurvey as it was until Capture replaces it at the end; the copy is null
        // when the mode has no quantity side.
        ProjectState? qsState = quantity ? Detach(state.QuantitySurvey?.SourceState(state) ?? new() { ProjectId = state.ProjectId, ProjectName = result.ProjectName,
            RootFolder = result.RootFolder, OriginalProjectRoot = result.RootFolder, PricingCurrency = state.PricingCurrency }) : null;
        // All three are filled only by the callback passed to ExtractCoreAsync in Complete mode;
        // qsReplaceAll starts as replaceAll and takes the core's effective value, which is false
        // after any file read failure.
        List<BoqItem>? shared = null; HashSet<string>? replaced = null; bool qsReplaceAll = replaceAll;
        HashSet<string>? reviewSubset = null;
        // Files the quantity-survey copy has not yet seen in their present size and timestamp must
        // be read even when the breakdown side already holds them as current.
        if (workflowMode == ImportWorkflowMode.Complete && !replaceAll) {
            var qsKeys = qsState!.Candidates.Select(candidate => $"{candidate.File.FullPath}|{candidate.File.Length}|{candidate.File.LastWriteTimeUtc:O}").ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: file A has the same path|length|timestamp key in qsState and in the scan,
            // so it is not forced; file B is new or changed for the quantity-survey side, so its
            // path goes into reviewSubset and ExtractCoreAsync reads it through forceRead.
            reviewSubset = result.Candidates.Where(candidate => !qsKeys.Contains($"{candidate.File.FullPath}|{candidate.File.Length}|{candidate.File.LastWriteTimeUtc:O}")).Select(candidate => candidate.File.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // With pricing on, the core works on the live project; in QuantitySurveyOnly mode it works
        // on qsState, so the live breakdown items are never touched.
        var qsPackage = await ExtractCoreAsync(pricing ? state : qsState!, result, root, packageMode, tenderMode, discipline, replaceAll,
            token, allowedWorkStages, progress, beginSession, isCurrentSession, pricing,
            workflowMode != ImportWorkflowMode.Complete ? null : (items, files, replace) => {
                // Receives a detached copy of the validated rows, the set of files that were read
                // successfully and the effective replace-all flag; the core calls it only after
                // every accounting check has passed.
                shared = Detach(items); replaced = new(files, StringComparer.OrdinalIgnoreCase); qsReplaceAll = replace; }, reviewSubset);
        token.ThrowIfCancellationRequested();
        // shared stays null when the core returned early through a catalogue-only commit, so the
        // quantity-survey copy is then left as detached.
        if (workflowMode == ImportWorkflowMode.Complete && shared is not null) {
            // Complete mode implies pricing, so the core ran on state and the last batch there is
            // the one it has just added.
            var batch = state.ImportBatches.Last();
            // Taken before the quantity-survey collections below change, with the core's batch id,
            // the replaced files and every scanned path.
            qsState!.ImportContributionCheckpoints.Add(ProjectEligibilityReevaluation.Checkpoint(qsState, batch.Id, replaced!,
                result.Candidates.Select(candidate => candidate.File.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase)));
            // Each discipline is reconciled from its own share of the shared rows, so replaced
            // files lose their old quantity-survey items and unread files keep theirs.
            qsState.MechanicalItems = CanonicalItemConsolidator.ReconcileSourceRows(MepDiscipline.Mechanical, qsState.MechanicalItems, shared.Where(i => i.Discipline == MepDiscipline.Mechanical).ToList(), replaced, qsReplaceAll);
            qsState.ElectricalItems = CanonicalItemConsolidator.ReconcileSourceRows(MepDiscipline.Electrical, qsState.ElectricalItems, shared.Where(i => i.Discipline == MepDiscipline.Electrical).ToList(), replaced, qsReplaceAll);
            // Repeats on the quantity-survey copy the copy suppression and partition
            // reconciliation that the core applies to its own staged items.
            ExactDocumentCopyReconciler.Apply(qsState.MechanicalItems.Concat(qsState.ElectricalItems));
            SourcePartitionRegistry.Reconcile(qsState);
            // The scan's entries are concatenated last, so for a path that is present in both
            // lists the scanned entry wins.
            qsState.Candidates = qsState.Candidates.Concat(result.Candidates).GroupBy(c => c.File.FullPath, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();
            // Review rows of replaced files are swapped for detached copies of the ones the core
            // has just stored in the live project.
            qsState.UnclassifiedItems.RemoveAll(i => replaced!.Contains(i.SourceFile));
            qsState.UnclassifiedItems.AddRange(Detach(state.UnclassifiedItems.Where(i => replaced!.Contains(i.SourceFile)).ToList()));
            // Semantic evidence of replaced files is swapped the same way, taking the live
            // project's entries for those files.
            qsState.ImportContextEvidence.RemoveAll(i => replaced!.Contains(i.SourceFile));
            qsState.ImportContextEvidence.AddRange(state.ImportContextEvidence.Where(i => replaced!.Contains(i.SourceFile)));
            // TakeLast(1) takes the audit and the batch that the core has just appended to the
            // live project.
            qsState.ImportAudits.AddRange(state.ImportAudits.TakeLast(1));
            qsState.ImportBatches.AddRange(state.ImportBatches.TakeLast(1));
        }
        if (quantity) {
            // Example: the core read no workbook and qsState still has as many batches as the
            // saved workspace, so nothing was added and the saved workspace is kept; a
            // catalogue-only commit on qsState adds a batch, which makes the counts differ.
            var preserved = qsPackage.Workbooks == 0 && state.QuantitySurvey is not null && qsState!.ImportBatches.Count == state.QuantitySurvey.ImportBatches.Count
                ? state.QuantitySurvey : null;
            // The workspace is recaptured unless it is kept above or UnchangedEmptyQuantityReview
            // finds an identical empty review; both cases leave the workspace's job id and
            // contents as they were.
            if (preserved is null && !UnchangedEmptyQuantityReview(state.QuantitySurvey, qsState!, result, workflowMode)) {
                qsState!.ProjectName = result.ProjectName; qsState.RootFolder = result.RootFolder;
                state.QuantitySurvey = QuantitySurveyWorkspace.Capture(qsState, workflowMode, jobId);
                state.Logs.Add(new(DateTimeOffset.UtcNow, "QS_GENERATION", "COMPLETED", $"JOB={jobId:D}; MODE={workflowMode}; PACKAGES={state.QuantitySurvey.Packages.Count}; ROWS={state.QuantitySurvey.Packages.Sum(p => p.Rows.Count)}"));
            }
        }
        // Without pricing, the core wrote its logs into qsState, so they are copied into the live
        // project's log here.
        if (!pricing) state.Logs.AddRange(qsState!.Logs);
        state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT_WORKFLOW", "COMPLETED", $"JOB={jobId:D}; MODE={workflowMode}; WORKBOOKS={qsPackage.Workbooks}"));
        return qsPackage with { Partial = result.DiscoveryWarnings.Count > 0 };
    }

    /// <summary>
    /// Returns the counts of files read, mapped rows, canonical items, consolidated occurrences and
    /// review rows, plus any discipline inferred. validatedSources, when given, receives the
    /// validated rows before they are committed, and forceRead names paths that must be extracted
    /// even when they look current.
    /// </summary>
    private async Task<PackageImportResult> ExtractCoreAsync(ProjectState state, PackageScanResult result, string root, PackageMode packageMode, TenderMode tenderMode, MepDiscipline? discipline, bool replaceAll,
        CancellationToken token, IReadOnlySet<WorkStage>? allowedWorkStages, IProgress<ScanProgress>? progress, Action<Guid>? beginSession, Func<Guid, bool>? isCurrentSession, bool pricing,
        Action<List<BoqItem>, HashSet<string>, bool>? validatedSources = null, IReadOnlySet<string>? forceRead = null) {
        // Covers the whole core run and is reported as the import's total time in
        // LastImportUnderstanding.
        var importTimer = Stopwatch.StartNew();
        // The enricher is created here when none was supplied and stays in the field for every
        // later call.
        semanticContext ??= new BoqImportContextEnricher(ProductionSemanticAccess.Create());
        using var importTiming = PipelineTiming.Measure("Import total");
        // The firewall evaluation scope lasts until the method returns or throws.
        using var firewall = ItemDisciplineFirewall.BeginImportEvaluation();
        int requests = 0, sent = 0; double requestMilliseconds = 0; int validatedResponses = 0, workbookRows = 0, contextualRows = 0;
        token.ThrowIfCancellationRequested();
        // The warnings are logged before WasCancelled is checked, so they stay in the project's
        // log even when the scan was cancelled.
        foreach (var warning in result.DiscoveryWarnings) state.Logs.Add(new(DateTimeOffset.UtcNow, "ARCHIVE_DISCOVERY", "PARTIAL", warning));
        if (result.WasCancelled) throw new OperationCanceledException(token);
        SqliteProjectRepository.NormalizeLegacyState(state);
        // Both defaults must exist because the pricing steps further down call ApplyTo on them.
        state.MechanicalPricingDefaults ??= new DisciplinePricingDefaults();
        state.ElectricalPricingDefaults ??= new DisciplinePricingDefaults();
        // A file's key changes whenever its size or its last write time, in round-trip "O" form,
        // changes, so an edited file no longer matches.
        var existingKeys = state.Candidates.Select(candidate => $"{candidate.File.FullPath}|{candidate.File.Length}|{candidate.File.LastWriteTimeUtc:O}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Files that fed a packaged item with a single source occurrence, or a unique package
        // pricing item, count as already imported.
        var importedSources = state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(item => !string.IsNullOrWhiteSpace(item.LogicalPackageId) && (item.SourceOccurrences.Count == 1 || item.IsUniquePackagePricingItem))
            .SelectMany(item => item.SourceOccurrences.Select(source => source.SourceFile)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var reviewSources = state.UnclassifiedItems.Select(i => i.SourceFile).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Files whose latest capture audit has candidates, none of which reached a BOQ item or had
        // a description column, are also treated as imported, provided they still have review
        // rows; files that yielded only review rows are therefore not read again.
        importedSources.UnionWith(state.ImportAudits.OrderBy(a => a.CompletedAtUtc).SelectMany(a => a.CompleteCapture ?? Array.Empty<BoqCompleteCaptureAudit>())
            .GroupBy(a => a.SourceFile, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
            .Where(a => reviewSources.Contains(a.SourceFile) && a.Candidates.Count > 0 && a.Candidates.All(c => !c.BoqItemId.HasValue && c.SourceDescriptionColumn == 0))
            .Select(a => a.SourceFile));
        // A file counts as current only when its latest live batch used this classifier version and
        // read every discipline (a one-discipline batch leaves the other discipline's rows of the file
        // for a later run). Raising ClassifierVersion therefore forces every file through extraction again.
        var currentSources = state.ImportBatches.Where(batch => !batch.Undone).OrderBy(batch => batch.CompletedAtUtc)
            .SelectMany(batch => batch.ImportedFiles.Select(path => (Path: path, Version: batch.ClassifierVersion, batch.RequestedDiscipline)))
            .GroupBy(source => source.Path, StringComparer.OrdinalIgnoreCase).Where(group => group.Last().Version == ClassifierVersion && group.Last().RequestedDiscipline == MepDiscipline.Unknown)
            .Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Because && binds tighter than ||, the spreadsheet extension test applies only to
        // NeedsReview candidates; accepted candidates pass whatever their extension.
        var accepted = result.Candidates.Where(candidate => candidate.Classification.IsAccepted || candidate.Classification.Decision == CandidateDecision.NeedsReview
                && (candidate.File.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || candidate.File.Extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase)
                    || candidate.File.Extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) || candidate.File.Extension.Equals(".xlsb", StringComparison.OrdinalIgnoreCase)))
            .Where(candidate => replaceAll || forceRead?.Contains(candidate.File.FullPath) == true
                || !existingKeys.Contains($"{candidate.File.FullPath}|{candidate.File.Length}|{candidate.File.LastWriteTimeUtc:O}")
                || !importedSources.Contains(candidate.File.FullPath) || !currentSources.Contains(candidate.File.FullPath)).ToArray();
        // With nothing to read and no context documents, only changed catalogue entries are
        // recorded and a zero result is returned.
        if (!replaceAll && accepted.Length == 0 && result.ContextFiles.Count == 0 && result.ContextFilesOmitted == 0) {
            CommitCatalogOnly(state, result, root, packageMode, tenderMode);
            return new PackageImportResult(0, 0, 0, 0, 0, null);
        }
        var batchId = Guid.NewGuid();
        // Maps each source path to its logical location. When no segment of the relative path has
        // an extension in ProjectArchiveSource.SupportedExtensions, the full path is kept;
        // otherwise RootFolder is combined with the relative path. The first entry per path wins,
        // and scanned candidates come before existing items.
        var logicalSources = result.Candidates.Where(c => c.Classification.IsAccepted || c.Classification.Decision == CandidateDecision.NeedsReview)
            .Select(c => (Path: c.File.FullPath, Relative: c.File.RelativePath))
            .Concat(state.MechanicalItems.Concat(state.ElectricalItems).Select(i => (Path: i.SourceFile, Relative: i.SourceRelativePath)))
            .Where(p => !string.IsNullOrWhiteSpace(p.Path)).GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => !g.First().Relative.Replace('\\', '/').Split('/').Any(p => ProjectArchiveSource.SupportedExtensions.Contains(Path.GetExtension(p)))
                ? g.Key : Path.Combine(result.RootFolder, g.First().Relative), StringComparer.OrdinalIgnoreCase);
        // Every accepted file is then given the package that Detect assigned to its logical
        // location; its Key and Title are stamped onto each extracted row.
        var sourcePackages = BreakdownPackagePresentation.Detect(logicalSources.Values);
        var packages = accepted.Select(c => c.File.FullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(path => path, path => sourcePackages[logicalSources[path]], StringComparer.OrdinalIgnoreCase);
        // Tells the caller the new batch id; the isCurrentSession checks after each await throw
        // InvalidDataException once a newer import has begun.
        beginSession?.Invoke(batchId);
        var semanticWorkbooks = new List<WorkbookData>();
        var reviewItems = new List<UnclassifiedSourceItem>();
        var captures = new List<BoqCompleteCaptureAudit>();
        using var pendingHistory = new TemporaryRowStore.PendingHistory();
        TemporaryRowStore? historyStore = null;
        using var rowStore = new TemporaryRowStore(false);
        // Row count used as the threshold for paging multi-sheet workbooks and for starting the
        // history store for captures.
        var pageRows = TemporaryRowStore.PageCapacity() * 16;
        using var staging = new ImportRowStaging(result.RootFolder, pageRows);
        // Moves a capture's rows and candidates into the temporary row store, so the list holds
        // frozen data instead of the extracted arrays.
        BoqCompleteCaptureAudit FreezeCapture(BoqCompleteCaptureAudit audit) =>
            audit with { Rows = rowStore.Freeze(audit.Rows, token), Candidates = rowStore.Freeze(audit.Candidates, token) };

        // These helpers are built from the items and evidence present before this import, so they
        // see no row that this import adds.
        var reuseEngineeringText = semanticContext == null ? null : ImportSemanticEvidence.CreateEngineeringTextReuse(state.MechanicalItems.Concat(state.ElectricalItems));
        var restoreSources = ImportSemanticEvidence.CreateSourceRestore(state.MechanicalItems.Concat(state.ElectricalItems));
        var restoreReview = ImportSemanticEvidence.CreateReviewRestore(state.ImportContextEvidence);
        var corrections = state.DisciplineCorrections.ToArray();
        var overrideSources = state.MechanicalItems.Concat(state.ElectricalItems).Where(item => item.EngineeringOverrides.Count > 0).ToArray();
        int candidateRows = 0, mapped = 0, rejected = 0, headers = 0;
        var successfulSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int failed = 0;
        var extractor = new BoqItemExtractor(taxonomy, null);
        // The profile is only staged here; it is written back to the project either at the
        // context-only commit or after the final checks.
        var stagedProfile = state.QsProfile;
        // Context documents are indexed only on the pricing side; a quantity-survey-only run keeps
        // its existing profile.
        if (pricing && (result.ContextFiles.Count > 0 || result.ContextFilesOmitted > 0)) {
            var reader = contextReader ?? new LocalDocumentContentReader(Path.Combine(BridgePaths.DataRoot, "Cache", "DocumentUnderstanding"), null, false, true);
            progress?.Report(new ScanProgress("Project context", root, 0, accepted.Length, 0, 0, 0, "Reading bounded specification / contract evidence", default, null, null));
            stagedProfile = await Task.Run(() => new ProjectPricingDocumentIndexer(reader).IndexPackageAsync(stagedProfile, result.ContextFiles, result.ContextFilesOmitted, token), token);
            // A newer import that started during indexing makes this one throw before it changes
            // anything else.
            if (isCurrentSession != null && !isCurrentSession(batchId)) throw new InvalidDataException("Stale document context import session.");
        }
        // Reached only when the scan has context documents but no workbook to read, so the
        // refreshed profile is stored with the catalogue changes.
        if (!replaceAll && accepted.Length == 0) {
            token.ThrowIfCancellationRequested();
            if (isCurrentSession != null && !isCurrentSession(batchId)) throw new InvalidDataException("Stale context-only import session.");
            state.QsProfile = stagedProfile;
            CommitCatalogOnly(state, result, root, packageMode, tenderMode);
            return new PackageImportResult(0, 0, state.MechanicalItems.Count + state.ElectricalItems.Count, 0, 0, null);
        }

        for (int index = 0; index < accepted.Length; index++) {
            token.ThrowIfCancellationRequested();
            OperationExecution.Checkpoint(token);
            var candidate = accepted[index];
            // File progress fills the 20–78 range. Example: the sixth of ten files reports 20 + 58
            // × 5 / 10 = 49; Math.Max keeps the divisor at 1 or more.
            OperationExecution.Report("Extracting BOQ items", candidate.File.FileName, 20d + 58d * index / Math.Max(1, accepted.Length), index, accepted.Length, "files");
            progress?.Report(new ScanProgress("Item extraction", candidate.File.FullPath, 0, accepted.Length, index + 1, 0, 0,
                $"{index + 1:N0}/{accepted.Length:N0} · {candidate.File.FileName}", default, null, null));
            WorkbookData workbook;
            try {
                // Only I/O and access errors are turned into a failed WorkbookData; every other
                // exception ends the import.
                using (PipelineTiming.Measure("Workbook loading"))
                    workbook = await workbooks.ReadAsync(candidate.File.FullPath, null, 1048576, 16384, token);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                workbook = new WorkbookData(candidate.File.FullPath, Array.Empty<WorkbookSheetData>(), ex.Message, null);
            }
            if (isCurrentSession != null && !isCurrentSession(batchId)) throw new InvalidDataException("A stale import session attempted to write after a newer import started.");
            // A failed file is left out of successfulSources, so its earlier items and review rows
            // are not replaced later in the commit.
            if (!workbook.Succeeded) {
                failed++;
                state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT", "FILE_READ_ERROR", $"{candidate.File.FullPath}: {workbook.FailureReason}. Previous contributions retained; other files continue."));
                continue;
            }
            successfulSources.Add(candidate.File.FullPath);
            workbookRows += workbook.Sheets.Sum(sheet => sheet.Rows.Count);
            if (pricing) {
                // Only the first 100 rows of each sheet feed the SHA-256 hash and the document
                // intelligence index.
                var text = string.Join("\n", workbook.Sheets.SelectMany(s => s.Rows.Take(100)).SelectMany(r => r.Cells.Values).Select(c => c.Value));
                var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
                var document = ProjectDocumentIntelligenceIndex.Shared.Index(candidate.File.FullPath, hash, text, ProjectDocumentKind.Boq, null, token);
                stagedProfile = ProjectDocumentIntelligenceIndex.Attach(stagedProfile, document);
            }
            // Maps each sheet name to its position in the workbook; the position becomes
            // SourceSheetOrder on every item and every source occurrence.
            var sheetOrder = workbook.Sheets.Select((sheet, order) => (sheet.Name, Order: order)).ToDictionary(p => p.Name, p => p.Order, StringComparer.Ordinal);
            // Example: a workbook with several sheets whose total rows reach pageRows is extracted
            // one sheet at a time; a single-sheet workbook is always extracted whole.
            var paged = workbook.Sheets.Count > 1 && workbook.Sheets.Sum(sheet => (long)sheet.Rows.Count) >= pageRows;
            IEnumerable<WorkbookData> parts = paged ? workbook.Sheets.Select(sheet => workbook with { Sheets = [sheet] }) : [workbook];
            var neighborSheets = new List<WorkbookSheetData>();
            // Marks the first capture of this file, so the captures of a paged workbook can be
            // merged afterwards.
            var captureStart = captures.Count;
            foreach (var part in parts) {
                var extraction = await Task.Run(() => {
                    using (PipelineTiming.Measure("Structural extraction"))
                        return extractor.Extract(part, candidate, batchId, token, discipline.GetValueOrDefault(), corrections, null, overrideSources, true);
                }, token);
                restoreSources(extraction.Items);
                foreach (var sourceItem in extraction.Items) {
                    // packages holds every accepted path, so the lookup here finds each
                    // candidate's package.
                    sourceItem.LogicalPackageId = packages[candidate.File.FullPath].Key;
                    sourceItem.LogicalPackageName = packages[candidate.File.FullPath].Title;
                    sourceItem.SourceSheetOrder = sheetOrder[sourceItem.SourceSheet];
                    sourceItem.SourceOccurrences = sourceItem.SourceOccurrences.Select(s => s with { SourceSheetOrder = sourceItem.SourceSheetOrder }).ToList();
                }
                restoreReview(extraction.Items);
                if (semanticContext != null) {
                    DescribeStagedEngineeringItems(extraction.Items);
                    reuseEngineeringText!(extraction.Items);
                    var addresses = extraction.Items
                        .Where(x => workbook.Sheets.Count > 1 || !ItemDisciplineFirewall.Resolve(x).IsResolved || x.RequiresExceptionalRowReview)
                        .SelectMany(x => x.SourceOccurrences).GroupBy(x => x.SourceSheet)
                        .ToDictionary(group => group.Key, group => (
                            Rows: group.SelectMany(s => new[] { s.SourceRow - 1, s.SourceRow, s.SourceRow + 1 }).ToHashSet(),
                            Columns: group.Select(s => s.SourceDescriptionColumn).Where(c => c > 0).ToHashSet()));
                    foreach (var sheet in part.Sheets) {
                        // Sheets with no gathered address contribute an empty row list, and the
                        // kept cells are filtered to the gathered columns.
                        IEnumerable<WorkbookRow> rows = addresses.TryGetValue(sheet.Name, out var address)
                            ? sheet.Rows.Where(row => address.Rows.Contains(row.RowIndex))
                                .Select(row => row with { Cells = row.Cells.Where(c => address.Columns.Contains(c.Key)).ToDictionary(c => c.Key, c => c.Value) })
                            : Array.Empty<WorkbookRow>();
                        // Paged workbooks move the trimmed rows into the row store; other
                        // workbooks keep them as an array.
                        neighborSheets.Add(sheet with { Rows = paged ? rowStore.Freeze(rows, token) : rows.ToArray() });
                    }
                }
                // Counts items whose general description adds text beyond the row's own
                // description.
                contextualRows += extraction.Items.Count(x => x.GeneralDescription.Length > 0 && x.GeneralDescription != x.Description);
                staging.Add(extraction.Items, token);
                reviewItems.AddRange(extraction.NeedsReviewItems ?? Array.Empty<UnclassifiedSourceItem>());
                if (extraction.CompleteCapture is { } capture) {
                    // Once the rows read so far reach pageRows, the history store begins and every
                    // earlier capture is frozen as well, so all captures from then on are held in
                    // the row store.
                    if (historyStore == null && workbookRows >= pageRows) {
                        historyStore = pendingHistory.Begin();
                        for (int i = 0; i < captures.Count; i++) captures[i] = FreezeCapture(captures[i]);
                    }
                    captures.Add(historyStore == null ? capture : FreezeCapture(capture));
                }
                candidateRows += extraction.ProcessedCandidateRows;
                mapped += extraction.SourceItemsDetected;
                rejected += extraction.RejectedNonItems;
                headers += extraction.HeadersDetected;
                foreach (var warning in extraction.Warnings) state.Logs.Add(new(DateTimeOffset.UtcNow, "EXTRACT", "REVIEW", warning));
            }
            if (semanticContext != null) {
                semanticWorkbooks.Add(workbook with { Sheets = neighborSheets });
                staging.PageNeighborRows(semanticWorkbooks, token);
            }
            // A paged workbook yields one capture per sheet. They are merged into a single capture
            // that keeps the first capture's other fields, concatenates rows, candidates and
            // sections, and sums the recovered and unexplained counts, so there is one capture per
            // file.
            if (captures.Count > captureStart + 1) {
                var fileCaptures = captures.GetRange(captureStart, captures.Count - captureStart);
                var merged = fileCaptures[0] with {
                    Rows = rowStore.Freeze(fileCaptures.SelectMany(a => a.Rows), token),
                    Candidates = rowStore.Freeze(fileCaptures.SelectMany(a => a.Candidates), token),
                    Sections = fileCaptures.SelectMany(a => a.Sections).ToArray(),
                    RecoveredForReview = fileCaptures.Sum(a => a.RecoveredForReview),
                    UnexplainedBlocks = fileCaptures.Sum(a => a.UnexplainedBlocks) };
                captures.RemoveRange(captureStart, fileCaptures.Count);
                captures.Add(merged);
            }
        }
        // The import fails only when every file failed to read; a partial failure continues with
        // the files that were read.
        if (failed > 0 && successfulSources.Count == 0)
            throw new InvalidDataException("No workbook could be read. Existing project contributions were preserved; see FILE_READ_ERROR logs.");

        if (semanticContext != null) {
            progress?.Report(new ScanProgress("Import validation", "", 0, accepted.Length, accepted.Length, 0, 0, "Validating the batched ambiguous items; extraction is complete", default, null, null));
            using (PipelineTiming.Measure("Import semantic processing")) {
                IReadOnlyList<BoqItem> captureReview;
                using (PipelineTiming.Measure("Import review projection"))
                    captureReview = CompleteCaptureReview.Create(captures);
                using (PipelineTiming.Measure("Import context queue"))
                    await semanticContext.EnrichRowsAsync(staging.ReadAll().Concat(captureReview), checked(staging.Count + captureReview.Count), semanticWorkbooks, token,
                        state.MechanicalItems.Concat(state.ElectricalItems),
                        update => progress?.Report(new ScanProgress("Import validation", "", 0, accepted.Length, accepted.Length, 0, 0,
                            $"{update.State} · {update.Completed:N0}/{update.Total:N0} items · request {update.Requests:N0} · {update.ElapsedSeconds:N0}s", default, update.Completed, update.Total)),
                        staging.SaveSemanticChange);
                // The capture review projection annotates the review rows collected during
                // extraction; the count is logged.
                var annotated = CompleteCaptureReview.Apply(captureReview, reviewItems);
                state.Logs.Add(new(DateTimeOffset.UtcNow, "CAPTURE_REVIEW", "RETAINED", $"Source-backed review blocks annotated={annotated}; all unresolved source blocks remain retained."));
                requests += semanticContext.LastRun.Requests;
                sent += semanticContext.LastRun.Sent;
                validatedResponses += semanticContext.LastRun.ValidatedResponses;
                requestMilliseconds += semanticContext.LastRun.RequestMilliseconds;
                foreach (var review in semanticContext.LastWorksheetReview)
                    state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT_SHEET_REVIEW", review.Status, JsonSerializer.Serialize(review)));
                foreach (var review in semanticContext.LastSourceReview)
                    state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT_SEMANTIC_SOURCE", review.Status, JsonSerializer.Serialize(review)));
            }
        }
        // The neighbour rows are used only by the enrichment above, so the list is emptied before
        // routing.
        semanticWorkbooks.Clear();
        var sourceEvidence = new List<SourceImportSemanticEvidence>();
        var exceptionalLogs = new List<OperationLog>();
        // A fresh projection is used only for a large import, once the history store has begun,
        // with no callback, an empty discovery ledger and no existing items, which makes it a
        // project's first import. Its rows then go into the projection instead of the validated
        // list.
        var fresh = historyStore != null && validatedSources == null && state.DiscoveryLedger.Count == 0 && state.MechanicalItems.Count == 0 && state.ElectricalItems.Count == 0
            ? new FreshImportProjection(batchId, pricing) : null;
        OperationExecution.Report("Consolidating", "Validating commercial identities and source quantities", 86d, 4, 6, "steps");
        progress?.Report(new ScanProgress("Consolidating", "", 0, accepted.Length, accepted.Length, 0, 0, "Validating commercial identities and source quantities", default, null, null));
        var routed = await Task.Run(() => {
            using (PipelineTiming.Measure("Final discipline routing")) {
                var bridge = new MepProductionImportBridge(mepProcessor);
                var validated = new List<BoqItem>();
                var review = new List<UnclassifiedSourceItem>();
                int mechanicalRows = 0, electricalRows = 0, rejectedRows = 0, sourceRows = 0, duplicates = 0, canonical = 0, aggregations = 0, rfqBlocked = 0;
                foreach (var group in staging.TakeRoutingGroups(token)) {
                    foreach (var item in group) {
                        if (item.ImportSemantics is { } semantics)
                            sourceEvidence.Add(new SourceImportSemanticEvidence(item.SourceFile, item.SourceSheet, item.SourceRow, semantics));
                        if (item.RequiresExceptionalRowReview) {
                            var evidence = item.ImportSemantics;
                            // A row counts as reviewed only when its semantic evidence matches the
                            // row's text and source and has a confidence of at least 0.9; at 0.89
                            // it stays PENDING.
                            bool reviewed = evidence is not null && evidence.Matches(item.Description, item.Unit, item.GeneralDescription, item.Section)
                                && evidence.MatchesExceptionalSource(item) && evidence.Result.Confidence >= 0.9;
                            var reason = reviewed ? "Exceptional row reviewed: " + item.ImportSemantics!.Result.RowKind : "Exceptional row unresolved; semantic review unavailable or uncertain.";
                            // Either way the reason says that the missing unit or quantity is left
                            // unfilled; nothing here fills it.
                            item.UnderstandingReviewReason = reason + " Missing unit/quantity remains unfilled.";
                            exceptionalLogs.Add(new OperationLog(DateTimeOffset.UtcNow, "EXCEPTIONAL_ROW_REVIEW", reviewed ? "REVIEWED" : "PENDING",
                                $"{item.SourceRelativePath} / {item.SourceSheet} / {item.SourceRow}: {item.UnderstandingReviewReason}"));
                        }
                    }
                    // Each routing group is integrated as a unit, and its counts are added to the
                    // totals the bridge reports.
                    var rows = bridge.IntegrateOwnedSourceRows(group, result.RootFolder, batchId, token);
                    if (fresh is null) validated.AddRange(rows.ValidatedItems); else fresh.Add(rows.ValidatedItems);
                    review.AddRange(rows.ReviewItems);
                    mechanicalRows += rows.MechanicalSourceRows;
                    electricalRows += rows.ElectricalSourceRows;
                    rejectedRows += rows.RejectedSourceRows;
                    sourceRows += rows.SourceRows;
                    duplicates += rows.DuplicatesPrevented;
                    canonical += rows.CanonicalItems;
                    aggregations += rows.Aggregations;
                    rfqBlocked += rows.RfqBlockedItems;
                    // Routing progress fills the 86–89 range in proportion to staged rows
                    // processed.
                    OperationExecution.Report("Consolidating", "Validating commercial identities and source quantities", 86d + 3d * sourceRows / Math.Max(1, staging.Count), sourceRows, staging.Count, "rows");
                }
                return new ImportedMepRows(validated, review, mechanicalRows, electricalRows, rejectedRows, sourceRows, duplicates, canonical, aggregations, rfqBlocked);
            }
        }, token);
        staging.Dispose();
        state.Logs.AddRange(exceptionalLogs);
        reviewItems.AddRange(routed.ReviewItems);
        // Rows rejected by the MEP bridge move out of the mapped count; a negative result means
        // the bridge rejected more rows than extraction mapped, and the import is abandoned.
        mapped -= routed.RejectedSourceRows;
        if (mapped < 0) throw new InvalidDataException("Import rolled back because MEP engine rejected more rows than structural extraction accepted.");
        // The cast holds because ValidatedItems is the validated list built in the routing task
        // above.
        var validatedItems = (List<BoqItem>)routed.ValidatedItems;
        var equivalenceTimer = Stopwatch.StartNew();
        if (semanticContext?.Equivalence == null) new BoqEquivalenceResolver(null);
        var reuse = new GenericReuseReport(0, 0, fresh?.ValidatedCount ?? validatedItems.Count, 0);
        if (semanticContext != null) {
            requests += semanticContext.Equivalence.Requests;
            sent += semanticContext.Equivalence.Sent;
            validatedResponses += semanticContext.Equivalence.ValidatedResponses;
            requestMilliseconds += equivalenceTimer.Elapsed.TotalMilliseconds;
        }
        state.Logs.Add(new(DateTimeOffset.UtcNow, "MEP_ENGINE", "VALIDATED",
            $"VERSION={ClassifierVersion}; SOURCES={routed.SourceRows}; MECHANICAL={routed.MechanicalSourceRows}; ELECTRICAL={routed.ElectricalSourceRows}; DUPLICATES_PREVENTED={routed.DuplicatesPrevented}; CANONICAL={routed.CanonicalItems}; AGGREGATIONS={routed.Aggregations}; RFQ_BLOCKED={routed.RfqBlockedItems}"));
        state.AutomationConfiguration ??= TenderAutomationConfiguration.CreateDefault();
        if (pricing) {
            // With a fresh projection, the detection comes from the pricing accumulator that
            // routing fed; otherwise the detector reads every validated item.
            var detection = fresh?.Pricing.Result() ?? new TenderPricingMethodDetector().Detect(validatedItems);
            // The import records the detection but neither makes nor clears an override: a method the
            // engineer chose in the setup stays marked whatever is detected, and a never-confirmed default
            // can still adopt the detection.
            var chosen = state.AutomationConfiguration.PricingMethodUserOverride;
            state.AutomationConfiguration.ApplyPricingDetection(detection.Method, detection.Confidence, detection.Evidence);
            state.AutomationConfiguration.PricingMethodUserOverride = chosen;
        }
        var tenderContext = state.ConfirmedTenderContext;
        // The fingerprint falls back to the previous context's fingerprint, then to an empty
        // string.
        var fingerprint = result.TenderSummary?.Fingerprint ?? tenderContext?.SourceFingerprint ?? "";
        // A new context is created when none exists, when the fingerprint differs, or when the
        // stored context no longer matches the automation configuration.
        if (tenderContext is null || tenderContext.SourceFingerprint != fingerprint || !tenderContext.Matches(state.AutomationConfiguration))
            tenderContext = ConfirmedTenderContext.Create(fingerprint, state.AutomationConfiguration);
        IReadOnlyList<BoqItem>? ledger = null;
        if (fresh is null) {
            // The ledger is captured from the existing project and the new rows; replace-all is
            // passed only when no file failed to read.
            var captured = ProjectEligibilityReevaluation.Capture(state, validatedItems, successfulSources, replaceAll && failed == 0);
            // An import limited to one discipline keeps the other discipline's part of the ledger as it was,
            // as it keeps that discipline's items, so undo restores the project exactly.
            if (discipline.HasValue) captured = [.. captured.Where(item => item.Discipline == discipline), .. state.DiscoveryLedger.Where(item => item.Discipline != discipline)];
            // Large imports keep the ledger in the history store.
            ledger = historyStore != null ? historyStore.Freeze(captured, token) : captured;
        }
        var reviewStart = reviewItems.Count;
        BreakdownScopeClassifier.Assign(validatedItems, true);
        // Example: 100 candidate rows must equal mapped + rejected + review, such as 78 + 15 + 7.
        // The rows rejected by the bridge were taken out of mapped and the bridge's review rows
        // were added to reviewItems, so a row counts once.
        if (mapped + rejected + reviewItems.Count != candidateRows)
            throw new InvalidDataException($"Import validation failed and was rolled back: {candidateRows:N0} candidate rows, but {mapped:N0} mapped + {rejected:N0} rejected + {reviewItems.Count:N0} review rows were accounted for.");
        var mechanical = validatedItems.Where(item => item.Discipline == MepDiscipline.Mechanical).ToList();
        var electrical = validatedItems.Where(item => item.Discipline == MepDiscipline.Electrical).ToList();
        // The last session check before anything is written into the project's item collections.
        if (isCurrentSession != null && !isCurrentSession(batchId)) throw new InvalidDataException("Import session validation failed before transactional commit.");
        // A fresh projection supplies its own audit; otherwise the cross-discipline audit runs
        // over both discipline lists and the review rows.
        var audit = fresh?.Complete(reviewItems.Count) ?? CrossDisciplineAudit.Run(mechanical, electrical, reviewItems, batchId);
        if (audit.UnsafeCommits != 0)
            throw new InvalidDataException($"Import rolled back: cross-discipline audit detected {audit.UnsafeCommits:N0} unsafe commit(s).");
        // Every mapped and review row must appear in the audit's accounted items, or the import is
        // abandoned.
        if (audit.AccountedItems != mapped + reviewItems.Count)
            throw new InvalidDataException($"Import rolled back: staged item accounting mismatch ({audit.AccountedItems:N0} vs {mapped + reviewItems.Count:N0}).");
        // After any read failure, the run no longer replaces everything, so the files that failed
        // keep their previous contributions.
        if (failed > 0) replaceAll = false;
        // The callback sees the validated rows only after every check above has passed.
        validatedSources?.Invoke(validatedItems, successfulSources, replaceAll);
        // Pricing defaults go onto the new rows here, or onto the staged items after
        // reconciliation when a fresh projection is used.
        if (pricing && fresh is null) {
            foreach (var item in mechanical) state.MechanicalPricingDefaults.ApplyTo(item);
            foreach (var item in electrical) state.ElectricalPricingDefaults.ApplyTo(item);
        }
        var replacedSources = successfulSources;
        // With replace-all, the replaced and scanned sets also include every path already in the
        // catalogue.
        var checkpoint = ProjectEligibilityReevaluation.Checkpoint(state, batchId,
            replaceAll ? replacedSources.Concat(state.Candidates.Select(c => c.File.FullPath)).ToHashSet(StringComparer.OrdinalIgnoreCase) : replacedSources,
            result.Candidates.Select(c => c.File.FullPath).Concat(replaceAll ? state.Candidates.Select(c => c.File.FullPath) : Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // The items as they were before reconciliation, passed to both reconcile calls.
        var existing = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // An import limited to one discipline passes no rows, no replaced sources and no replace-all
        // for the other discipline, so that discipline's items stay unchanged.
        var stagedMechanical = fresh?.Mechanical ?? CanonicalItemConsolidator.ReconcileSourceRows(MepDiscipline.Mechanical, state.MechanicalItems, discipline == MepDiscipline.Electrical ? [] : mechanical,
            discipline == MepDiscipline.Electrical ? null : replacedSources, replaceAll && discipline != MepDiscipline.Electrical, batchId, existing);
        var stagedElectrical = fresh?.Electrical ?? CanonicalItemConsolidator.ReconcileSourceRows(MepDiscipline.Electrical, state.ElectricalItems, discipline == MepDiscipline.Mechanical ? [] : electrical,
            discipline == MepDiscipline.Mechanical ? null : replacedSources, replaceAll && discipline != MepDiscipline.Mechanical, batchId, existing);
        if (fresh is not null) {
            // A fresh import's ledger is simply its staged items frozen into the history store.
            ledger = historyStore!.Freeze(stagedMechanical.Concat(stagedElectrical), token);
            if (pricing) {
                foreach (var item in stagedMechanical) state.MechanicalPricingDefaults.ApplyTo(item);
                foreach (var item in stagedElectrical) state.ElectricalPricingDefaults.ApplyTo(item);
            }
        }
        // Copies of the same document have their repeated quantities suppressed, and their
        // provenance is kept; the counts are logged.
        var copies = ExactDocumentCopyReconciler.Apply(stagedMechanical.Concat(stagedElectrical));
        state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT", "EXACT_DOCUMENT_COPIES",
            $"DUPLICATE_DOCUMENTS={copies.DuplicateDocuments}; SUPPRESSED_QUANTITY_OCCURRENCES={copies.SuppressedOccurrences}; all source provenance retained"));
        DisciplineIntegrityGuard.ValidateCollection(stagedMechanical, MepDiscipline.Mechanical, null);
        DisciplineIntegrityGuard.ValidateCollection(stagedElectrical, MepDiscipline.Electrical, null);
        // Each item is listed once under each distinct source file of its occurrences, so an item
        // built from two files appears under both.
        var itemsBySource = stagedMechanical.Concat(stagedElectrical).Concat(discipline == MepDiscipline.Mechanical ? electrical : discipline == MepDiscipline.Electrical ? mechanical : [])
            .SelectMany(item => item.SourceOccurrences.Select(s => s.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Select(file => (File: file, Item: item)))
            .ToLookup(pair => pair.File, pair => pair.Item, StringComparer.OrdinalIgnoreCase);
        var reviewBySource = reviewItems.ToLookup(row => row.SourceFile, StringComparer.OrdinalIgnoreCase);
        // Each capture is re-linked to the final items and review rows of its own source, so the
        // audit shows where every captured row ended up; a row a one-discipline run left for the other
        // discipline is linked to the item that discipline's run takes (itemsBySource above).
        for (int i = 0; i < captures.Count; i++) {
            token.ThrowIfCancellationRequested();
            // With a history store, the re-linked rows and candidates are frozen into it.
            var routedCapture = captures[i].ReconcileRouting(itemsBySource[captures[i].SourceFile], reviewBySource[captures[i].SourceFile],
                historyStore != null ? rows => historyStore!.Freeze(rows, token) : null);
            captures[i] = historyStore != null ? routedCapture with { Candidates = historyStore.Freeze(routedCapture.Candidates, token) } : routedCapture;
        }
        rowStore.Dispose();
        // Without an enricher hierarchy, a planner with no dependencies is used.
        var hierarchy = semanticContext?.Hierarchy ?? new BreakdownHierarchyPlanner(null);
        var stage = pricing ? "Organizing Breakdown" : "Organizing Quantity Survey";
        OperationExecution.Report(stage, "Validating source organization", 92d, 5, 6, "steps");
        progress?.Report(new ScanProgress(stage, "", 0, accepted.Length, accepted.Length, 0, 0, "Validating source organization", default, null, null));
        // A scratch project holding the staged items, a copy of the partitions and the new tender
        // context, so partitions and the breakdown tree are prepared without touching the live
        // project.
        var stagedOrganization = new ProjectState { MechanicalItems = stagedMechanical, ElectricalItems = stagedElectrical,
            SourcePartitions = state.SourcePartitions.ToList(), ConfirmedTenderContext = tenderContext };
        SourcePartitionRegistry.Reconcile(stagedOrganization);
        if (semanticContext != null) {
            using (PipelineTiming.Measure("Source partition semantics"))
                await semanticContext.SourcePartitions.EnrichAsync(stagedOrganization, token);
        }
        // Example: a fresh pricing import of 10,000 rows, none with a hierarchy or engineering
        // override, skips planning here and leaves it to the pricing projection; below 8,192 rows,
        // planning runs now.
        var deferHierarchy = pricing && fresh is not null && fresh.ValidatedCount >= 8192
            && stagedMechanical.Concat(stagedElectrical).All(i => i.BreakdownHierarchy is null && !i.HasEngineeringOverrides);
        if (deferHierarchy) {
            var identities = new HashSet<Guid>(fresh!.ValidatedCount);
            foreach (var item in stagedMechanical.Concat(stagedElectrical)) {
                token.ThrowIfCancellationRequested();
                // Deferred planning still requires every item to have a non-empty id that no other
                // item shares.
                if (item.Id == Guid.Empty || !identities.Add(item.Id))
                    throw new InvalidDataException("Missing or duplicate pricing item identity before hierarchy planning.");
            }
        } else if (pricing) {
            // Hierarchy planning runs only on the pricing side; a quantity-survey-only import
            // keeps the scratch project's tree as reconciled.
            await Task.Run(async () => {
                using (PipelineTiming.Measure("Hierarchy planning")) {
                    await hierarchy.PrepareAsync(stagedMechanical.Concat(stagedElectrical).ToArray(), token);
                    CanonicalBreakdownOrganization.Prepare(stagedOrganization, token, null);
                }
            }, token);
        }
        token.ThrowIfCancellationRequested();
        // From here on the staged results are written into the live project; no step below throws
        // a validation error.
        state.QsProfile = stagedProfile;
        if (pricing)
            state.Logs.Add(new(DateTimeOffset.UtcNow, "BREAKDOWN_HIERARCHY", deferHierarchy ? "DEFERRED_TO_PRICING" : "PLANNED",
                deferHierarchy ? $"{fresh!.ValidatedCount} validated source rows; generate hierarchy on the pricing projection." : JsonSerializer.Serialize(hierarchy.LastRun)));
        state.MechanicalItems = stagedMechanical;
        state.ElectricalItems = stagedElectrical;
        state.SourcePartitions = stagedOrganization.SourcePartitions;
        state.BreakdownTree = stagedOrganization.BreakdownTree;
        OperationExecution.Report("Finalizing", "Saving validated items and hierarchy", 97d, 5, 6, "steps");
        progress?.Report(new ScanProgress("Finalizing", "", 0, accepted.Length, accepted.Length, 0, 0, "Committing validated items and hierarchy", default, null, null));
        state.DiscoveryLedger = ledger;
        // The pending history store becomes part of the project once the ledger that refers to it
        // is set.
        pendingHistory.TransferToProject();
        state.ConfirmedTenderContext = tenderContext;
        // Semantic evidence of every file read in this run is replaced by this run's evidence.
        state.ImportContextEvidence.RemoveAll(x => successfulSources.Contains(x.SourceFile));
        state.ImportContextEvidence.AddRange(sourceEvidence);
        state.ImportContributionCheckpoints.Add(checkpoint);
        // Replace-all clears these lists; otherwise only the entries of files read in this run are
        // removed before this run's rows are added.
        if (replaceAll) state.EligibilityReviewItems.Clear();
        else state.EligibilityReviewItems.RemoveAll(item => replacedSources.Contains(item.SourceFile));
        state.EligibilityReviewItems.AddRange(reviewItems.Skip(reviewStart));
        if (replaceAll) state.UnclassifiedItems.Clear();
        else state.UnclassifiedItems.RemoveAll(item => replacedSources.Contains(item.SourceFile));
        state.UnclassifiedItems.AddRange(reviewItems);
        // Without replace-all, the candidate catalogue is merged, and the scanned entry wins for
        // each path.
        state.Candidates = replaceAll ? result.Candidates.ToList()
            : state.Candidates.Concat(result.Candidates).GroupBy(item => item.File.FullPath, StringComparer.OrdinalIgnoreCase).Select(group => group.Last()).ToList();
        // A name the user set is kept; otherwise the package's name is taken.
        if (!state.ProjectNameIsUserDefined) state.ProjectName = result.ProjectName;
        state.RootFolder = result.RootFolder;
        state.OriginalProjectRoot = result.RootFolder;
        state.PackageMode = packageMode;
        state.TenderMode = tenderMode;
        // GetValueOrDefault stores the enum's default when no discipline was requested;
        // currentSources treats only a batch whose value is MepDiscipline.Unknown as having read
        // every discipline.
        state.ImportBatches.Add(new ImportBatch(batchId, result.StartedAtUtc, DateTimeOffset.UtcNow, root, packageMode, tenderMode, successfulSources.ToArray(), false,
            discipline.GetValueOrDefault(), ClassifierVersion, allowedWorkStages?.OrderBy(value => value).ToArray()));
        // Each item counts its MEP provenance entries when it has any, otherwise its source
        // occurrences.
        var sourceOccurrences = state.MechanicalItems.Concat(state.ElectricalItems).Sum(item => item.MepProvenance.Count > 0 ? item.MepProvenance.Count : item.SourceOccurrences.Count);
        var canonicalItems = state.MechanicalItems.Count + state.ElectricalItems.Count;
        // Example: 120 occurrences across 100 items give 20 consolidated occurrences; the result
        // never drops below 0.
        var consolidated = Math.Max(0, sourceOccurrences - canonicalItems);
        // File errors decide the status first; review rows mark it only when every file was read.
        var report = new ImportAuditReport(batchId, DateTimeOffset.UtcNow, accepted.Length, headers, candidateRows, mapped, sourceOccurrences, canonicalItems, consolidated, rejected,
            reviewItems.Count, failed, failed > 0 ? "COMPLETED_WITH_FILE_ERRORS" : reviewItems.Count == 0 ? "COMPLETED" : "COMPLETED_WITH_REVIEW",
            audit.MechanicalCandidates, audit.ElectricalCandidates, audit.DetectedConflicts, audit.AutoCorrected, audit.UnsafeCommits, ClassifierVersion, captures);
        state.ImportAudits.Add(report);
        // Rows left after rejection, candidateRows − rejected, are reported as the understood
        // rows.
        state.LastImportUnderstanding = new ImportUnderstandingMetrics(workbookRows, rejected, candidateRows - rejected, reuse.ExactReused, reuse.NewUnique, contextualRows,
            reviewItems.Count, sent, requests, requestMilliseconds, importTimer.Elapsed.TotalMilliseconds, validatedResponses);
        state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT_UNDERSTANDING", "MEASURED", JsonSerializer.Serialize(state.LastImportUnderstanding)));
        state.Logs.Add(new(DateTimeOffset.UtcNow, "IMPORT_AUDIT", report.Status,
            $"SESSION={batchId:D}; CLASSIFIER={ClassifierVersion}; FILES={report.FilesScanned}; SHEETS={report.SheetsScanned}; VALID_SOURCE={report.ValidSourceItems}; MECHANICAL={audit.MechanicalCandidates}; ELECTRICAL={audit.ElectricalCandidates}; MAPPED_SOURCE={report.MappedSourceItems}; CANONICAL={report.CanonicalItems}; CONSOLIDATED={report.DuplicateOccurrencesConsolidated}; REJECTED={report.RejectedNonItems}; REVIEW={report.NeedsReview}; CONFLICTS={audit.DetectedConflicts}; UNSAFE_COMMITS={audit.UnsafeCommits}; FAILED={failed}"));
        // A requested discipline is returned as is; otherwise one is inferred only when the audit
        // found candidates of just one discipline, and null is returned when it found both or
        // neither.
        MepDiscipline? detected = discipline;
        if (detected is null && audit.MechanicalCandidates > 0 && audit.ElectricalCandidates == 0) detected = MepDiscipline.Mechanical;
        else if (detected is null && audit.ElectricalCandidates > 0 && audit.MechanicalCandidates == 0) detected = MepDiscipline.Electrical;
        return new PackageImportResult(successfulSources.Count, mapped, canonicalItems, consolidated, reviewItems.Count, detected);
    }

    /// <summary>
    /// Its value equality makes it the cache key; the hierarchy is held as a JSON string because
    /// arrays would compare by reference.
    /// </summary>
    private sealed record DescriptionContext(
        MepDiscipline Discipline, WorkStage Stage, string Description, string Unit,
        string General, string Section, string Specification, string Material,
        string Size, string Rating, string System, string Hierarchy);

    /// <summary>
    /// Rows with equal context share one description. Example: 500 rows with the same text, unit,
    /// section, attributes and source hierarchy call Describe once and all receive the same
    /// EngineeringItemIdentity.
    /// </summary>
    private static void DescribeStagedEngineeringItems(IReadOnlyList<BoqItem> items) {
        // Fixture-scale mechanical packages contain thousands, not millions,
        // of rows that share a small number of section/material/service
        // contexts. Engineering identity is contextual; project identity and
        // quantity provenance remain row-level and untouched.
        var cache = new Dictionary<DescriptionContext, EngineeringItemIdentity>();
        foreach (BoqItem item in items) {
            var context = new DescriptionContext(item.Discipline, item.WorkStage, item.Description, item.Unit,
                item.GeneralDescription, item.Section, item.Specification, item.Material, item.SizeOrCapacity,
                item.PressureOrRating, item.System, JsonSerializer.Serialize(item.SourceOccurrences.SelectMany(s =>
                    s.OriginalHierarchy ?? Array.Empty<string>())));
            if (!cache.TryGetValue(context, out var description)) {
                description = EngineeringItemUnderstanding.Describe(item);
                cache.Add(context, description);
            }
            item.EngineeringUnderstanding = description;
        }
    }

    // Small deterministic copy used only while preparing a complete-tender
    // projection. It keeps the existing state untouched until the whole package
    // has been parsed, classified and accounted for.
    private static T Detach<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// Returns true only when the saved workspace has the same mode, no sources and some review
    /// rows, the new copy has no items, and the project name, root and classifier version match.
    /// Candidates, evidence and review rows must also serialize identically, so a rerun that
    /// changes nothing keeps the saved workspace.
    /// </summary>
    private static bool UnchangedEmptyQuantityReview(QuantitySurveyWorkspace? previous, ProjectState next, PackageScanResult scan, ImportWorkflowMode mode) {
        // Each run gives review rows new batch and session ids, so they are blanked before the
        // rows are compared.
        static UnclassifiedSourceItem Stable(UnclassifiedSourceItem item) => item with { ImportBatchId = Guid.Empty, ImportSessionId = Guid.Empty };
        if (previous is null || previous.Mode != mode || previous.MechanicalSources.Count + previous.ElectricalSources.Count != 0
            || next.MechanicalItems.Count + next.ElectricalItems.Count != 0 || previous.ReviewItems.Count == 0
            || previous.ProjectName != scan.ProjectName || previous.RootFolder != scan.RootFolder
            || previous.ImportBatches.LastOrDefault()?.ClassifierVersion != ClassifierVersion) return false;
        return JsonSerializer.Serialize(previous.Candidates) == JsonSerializer.Serialize(next.Candidates)
            && JsonSerializer.Serialize(previous.SemanticEvidence) == JsonSerializer.Serialize(next.ImportContextEvidence)
            && JsonSerializer.Serialize(previous.ReviewItems.Select(Stable)) == JsonSerializer.Serialize(next.UnclassifiedItems.Select(Stable));
    }

    /// <summary>
    /// A path counts as changed when it is new, or when its size, last write time or classification
    /// decision differs from the stored entry.
    /// </summary>
    private static void CommitCatalogOnly(ProjectState state, PackageScanResult scan, string root, PackageMode mode, TenderMode tender) {
        // A package may contain only quantity-survey drawings (BIM/RFI,
        // structural, architectural or civil). Preserve a completely unchanged
        // manifest as a completed no-op, but record any new/revised observed
        // file so discipline filters and QS review continue to see the project
        // catalogue without forcing a fictitious MEP takeoff.
        var old = state.Candidates.ToDictionary(candidate => candidate.File.FullPath, StringComparer.OrdinalIgnoreCase);
        var observed = scan.Candidates.Where(candidate => !old.TryGetValue(candidate.File.FullPath, out var previous)
            || previous.File.Length != candidate.File.Length || previous.File.LastWriteTimeUtc != candidate.File.LastWriteTimeUtc
            || previous.Classification.Decision != candidate.Classification.Decision).ToArray();
        // An unchanged catalogue records no checkpoint and no batch.
        if (observed.Length == 0) return;
        var paths = observed.Select(c => c.File.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var batch = Guid.NewGuid();
        // The checkpoint keeps the previous tender context, the import metrics and the old entries
        // of the changed paths; new paths have no old entry to keep.
        state.ImportContributionCheckpoints.Add(new() { BatchId = batch, PreviousTenderContext = state.ConfirmedTenderContext, PreviousUnderstanding = state.LastImportUnderstanding, CatalogPaths = [.. paths],
            Candidates = old.Values.Where(c => paths.Contains(c.File.FullPath)).ToList() });
        foreach (var candidate in observed) old[candidate.File.FullPath] = candidate;
        state.Candidates = old.Values.ToList();
        // The batch lists no imported files, so it adds no path to currentSources in later runs.
        state.ImportBatches.Add(new ImportBatch(batch, scan.StartedAtUtc, DateTimeOffset.UtcNow, root, mode, tender, Array.Empty<string>(), false, default, "", null));
    }
}
