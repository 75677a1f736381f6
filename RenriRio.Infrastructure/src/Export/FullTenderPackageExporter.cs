/*
 * Exports a project as a staged, checkpointed tender package and publishes it by moving one
 * staging folder into its final place. Both public entry points run one core routine. It validates
 * the project, takes a pricing snapshot and fingerprints the inputs into a signature that selects
 * or creates a journaled PackageExportTransaction. It then copies original BOQs, writes one or
 * several Price Breakdown workbooks, creates priced BOQ copies linked to their rates, collects
 * supporting documents by category, exports quantity surveys, validates everything and renames
 * staging to final. The journal status (Committing, Committed, Cancelled, NeedsRepair) lets a
 * rerun against the same checkpoint detect a finished move or return the stored result.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Packaging;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.LocalBridge;

namespace RenriRio.Infrastructure.Export;

/// <summary>Builds the industrial transmittal with explicitly separated MEP package folders.</summary>
public sealed class FullTenderPackageExporter(
    WorkbookReportExporter reports,
    QuotationTemplateExporter quotationTemplates,
    OpenXmlWorkbookProbeService workbookReader,
    CustomBreakdownTemplateService? customTemplates = null)
{
    /// <summary>
    /// Breakdown writer for the standard (non-template) path, used by both the single-workbook and
    /// the multi-scope branches.
    /// </summary>
    private readonly WorkbookReportExporter _reports = reports;
    /// <summary>
    /// Also passed to the document resolver and to a lazily built template analyzer, so one probe
    /// service reads every workbook in the export.
    /// </summary>
    private readonly OpenXmlWorkbookProbeService _workbookReader = workbookReader;
    /// <summary>
    /// Not readonly: when a template-authoritative export runs and no service was injected, the
    /// core routine creates one on first use and keeps it for later calls.
    /// </summary>
    private CustomBreakdownTemplateService? _customTemplates = customTemplates;
    /// <summary>
    /// Runs the whole pipeline with prepared set to false, so the snapshot capture, scope
    /// filtering, unique pricing and partition eligibility steps all run inside this call.
    /// </summary>
    public Task<FullTenderPackageResult> ExportAsync(
        ProjectState state,
        string destinationRoot,
        IProgress<TenderPackageProgress>? progress = null,
        CancellationToken cancellationToken = default,
        PackageExportContext? context = null)
        => ExportWithRecoveryAsync(state, destinationRoot, progress, cancellationToken, context, false);
    /// <summary>
    /// The prepared flag is true unless the snapshot's project selects template-authoritative
    /// pricing. For example, a company-template project with that authority is exported with
    /// prepared = false and gets the same preparation steps as ExportAsync. No context is passed,
    /// so the source manifest is captured from the source root.
    /// </summary>
    public Task<FullTenderPackageResult> ExportPreparedAsync(PreparedTenderPackageSnapshot snapshot, string destinationRoot, IProgress<TenderPackageProgress> progress, CancellationToken cancellationToken)
        => ExportWithRecoveryAsync(snapshot.Project, destinationRoot, progress, cancellationToken, null, snapshot.Project.CustomBreakdownTemplate?.Authority != BreakdownPricingAuthority.TemplateAuthoritativePricing);

    /// <summary>
    /// Awaits the core export and returns its result unchanged; both public entry points reach the
    /// pipeline only through here.
    /// </summary>
    private async Task<FullTenderPackageResult> ExportWithRecoveryAsync(
        ProjectState preparedState, string destination, IProgress<TenderPackageProgress>? progress, CancellationToken token,
        PackageExportContext? context, bool prepared)
    {
        return await ExportCoreAsync(preparedState, destination, progress, token, context, prepared).ConfigureAwait(false);
    }
    /// <summary>
    /// The local variable state is replaced several times by snapshots. Mutations below therefore
    /// land on copies, while linkState keeps the caller's object for link registration and the
    /// commercial commit marker.
    /// </summary>
    private async Task<FullTenderPackageResult> ExportCoreAsync(
        ProjectState state, string destinationRoot, IProgress<TenderPackageProgress>? progress, CancellationToken cancellationToken,
        PackageExportContext? context, bool prepared)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The evaluation scope is held by a using declaration, so it stays open until the method
        // returns, covering the post-commit registrations as well.
        using var evaluation = ItemDisciplineFirewall.BeginImportEvaluation();
        // Boq/Price Lists/Suppliers Quotations are filled later by the source copy and normalized supporting-document steps.
            Report(progress, 0, "Validating export sources",
                "Checking source availability, project identity and destination");
        // Validate the saved/current project and its original sources before shadow copy/restore work.
        PackageExportPreflight.Validate(state, destinationRoot, cancellationToken);
        // Captured before state is reassigned. Every later reference to the caller's own project
        // (registration, commit marker) goes through this variable.
        var linkState = state;
        // Measures the whole export, including the early return for an already committed
        // checkpoint.
        using var exportTiming = PipelineTiming.Measure("Export total");
        // Checks the breakdown tree against mechanical and electrical items together while the
        // tree still exists; the snapshot's tree is cleared further down.
        if (state.BreakdownTree is { } tree) CanonicalBreakdownOrganization.Validate(tree, [.. state.MechanicalItems, .. state.ElectricalItems]);
        // The same project-state validation runs for prepared and normal exports.
        Report(progress, 1, "Validating item ownership", "Checking Mechanical / Electrical separation and source identities");
        using (PipelineTiming.Measure("Project ownership validation"))
            DisciplineIntegrityGuard.ValidateProjectState(state, cancellationToken);
        Report(progress, 1, "Capturing export items", "Separating working pricing items from the saved project");
        // The list of source BOQ workbooks is read from the state as passed in, before any
        // snapshot replaces it, and is reused for copying, linking, signature checks and
        // validation.
        var sourceBoqs = ExportSourceInventory.Paths(state);
        // Only a normal export attempts the package-pricing shadow capture. A prepared export
        // skips it, so shadow is always null there.
        var shadow = prepared ? null : ProjectSaveSnapshot.TryCapturePackagePricing(state, true, true, false, cancellationToken);
        // Three outcomes: a captured shadow is used as is, a prepared export gets the
        // ForPreparedExport snapshot, and a normal export whose shadow capture returned null falls
        // back to a full Capture.
        state = shadow ?? (prepared ? ProjectSaveSnapshot.ForPreparedExport(state) : ProjectSaveSnapshot.Capture(state, true, false, cancellationToken));
        // A prepared snapshot is used as supplied. Only a normal run filters items and applies
        // partition eligibility here.
        if (!prepared)
        {
        Report(progress, 1, "Preparing pricing groups", "Resolving package ownership and source quantities");
        // Filtering and unique pricing run only when the shadow capture returned null; a shadow
        // snapshot goes straight to eligibility.
        if (shadow is null)
        {
        // Items left out of the scope package are removed from the snapshot lists, never from the
        // caller's project.
        state.MechanicalItems = state.MechanicalItems.Where(item => item.ScopePackageIncludedInExport).ToList();
        state.ElectricalItems = state.ElectricalItems.Where(item => item.ScopePackageIncludedInExport).ToList();
        UniquePackagePricing.ApplyToExportSnapshot(state);
        }
        // Runs for both the shadow snapshot and the fallback capture, whenever the export is not
        // prepared.
        SourcePartitionRegistry.ApplyExportEligibility(state);
        }

        // The tree was validated above; from here the snapshot carries no breakdown tree.
        state.BreakdownTree = null;
        // The destination must already exist; the package folder and the staging folder are
        // created inside it.
        if (!Directory.Exists(destinationRoot))
            throw new DirectoryNotFoundException(destinationRoot);

        // Takes the first existing folder among the stored original root, the root folder and the
        // root of the last batch that was not undone. If none exists, the stored value is kept
        // unchanged.
        state.OriginalProjectRoot = FirstExistingDirectory(
            state.OriginalProjectRoot,
            state.RootFolder,
            state.ImportBatches.LastOrDefault(batch => !batch.Undone)?.RootFolder)
            ?? state.OriginalProjectRoot;
        // A null classification list becomes empty, so later steps do not have to handle null.
        state.DocumentClassifications ??= [];
        // Empty when neither root exists. The manifest capture below is then skipped, and a
        // warning about the unavailable root is added near the end.
        var sourceRoot = FirstExistingDirectory(state.OriginalProjectRoot, state.RootFolder) ?? string.Empty;
        var projectName = SafeProjectName(state.ProjectName);
        // A manifest from the context wins. Otherwise one is captured from the source root only
        // when the context carries no SourceManifests and the root exists. Example: a
        // synchronization context with SourceManifests but no Manifest gives null here, and only
        // the retained manifests are verified.
        var manifest = context?.Manifest ?? (context?.SourceManifests is null && Directory.Exists(sourceRoot)
            ? PackageManifest.Capture(sourceRoot, cancellationToken)
            : null);
        // Confirms the sources still match the manifest before they are fingerprinted; the same
        // check runs again just before commit.
        manifest?.VerifyUnchanged(cancellationToken);
        if (context?.SourceManifests is { } retainedManifests)
            foreach (var retained in retainedManifests) retained.VerifyUnchanged(cancellationToken);
        Report(progress, 2, "Preparing export checkpoint", "Fingerprinting project inputs and source files");
        // The signature mixes the project state, the manifest id (or the source root path), layout
        // version tags and the destination. The destination is made absolute, stripped of a
        // trailing separator and uppercased, so "d:\out\" and "D:\Out" give the same key, while
        // another folder gives a different checkpoint.
        var signature = PackageExportTransaction.Signature(state, (manifest?.Id ?? sourceRoot) + "|six-folder-v4|family-archive-v1|" + Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant(), cancellationToken);
        var checkpointRoot = Path.Combine(BridgePaths.Root, "Exports");
        // The checkpoint path comes from the context, or from an incomplete checkpoint with this
        // signature, or from a new folder named signature-guid. A fresh run therefore never shares
        // a folder with an unrelated export.
        var checkpoint = context?.CheckpointPath ?? PackageExportTransaction.FindIncomplete(checkpointRoot, signature) ?? Path.Combine(checkpointRoot, $"{signature}-{Guid.NewGuid():N}", "checkpoint.json");
        Directory.CreateDirectory(Path.GetDirectoryName(checkpoint)!);
        // The lock file is opened with FileShare.None and held until the method returns, so a
        // second export on the same checkpoint fails to open it while this one runs.
        using var transactionLock = new FileStream(checkpoint + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The final folder name gets " – MEP Full Package" and a numeric suffix if it is taken.
        // The paths used below are read back from the journal rather than from these arguments.
        var transaction = new PackageExportTransaction(checkpoint, signature,
            Path.Combine(destinationRoot, $".mepx-staging-{Guid.NewGuid():N}"),
            UniqueDirectory(destinationRoot, SafeProjectName(context?.ParentProjectName ?? state.ProjectName) + " – MEP Full Package"), context?.AllowSignatureInvalidation == true);
        var stagingFolder = transaction.Journal.StagingFolder;
        var finalFolder = transaction.Journal.FinalFolder;
        // The journal's final folder must sit directly in the requested destination. Resuming a
        // checkpoint into a different folder throws instead of publishing elsewhere.
        if (!string.Equals(Path.GetFullPath(destinationRoot), Path.GetDirectoryName(finalFolder), StringComparison.OrdinalIgnoreCase)) throw new IOException("Resume destination differs from saved export topology.");
        // This covers a stop after the staging folder was moved but before Committed was saved:
        // staging is gone and the final folder exists, so the published files are validated and
        // the status is completed.
        if (transaction.Journal.Status == "Committing" && !Directory.Exists(stagingFolder) && Directory.Exists(finalFolder))
        {
            transaction.ValidatePublished(cancellationToken);
            transaction.Journal.Status = "Committed"; transaction.Journal.Failure = ""; transaction.Save();
        }
        // A committed checkpoint with a stored result is returned without rebuilding anything,
        // after its published files are validated again.
        if (transaction.Journal.Status == "Committed" && transaction.Journal.Result is { } completed)
        {
            transaction.ValidatePublished(cancellationToken);
            // Registration is retried only for a non-synchronization run that has output sources
            // and no existing linked-export entry for this exact final folder.
            if (context?.IsSynchronization != true && completed.OutputSources.Count > 0
                && !LinkedExportStore.CreateDefault().List(linkState.ProjectId).Any(p => p.Destination.Equals(finalFolder, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    LinkedExportEngine.CreateDefault().Register(linkState, finalFolder, "FullPackage", completed.OutputSources, "", cancellationToken,
                        cells: completed.OutputCells);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // A registration failure does not undo the committed package; the stored
                    // result is returned as a copy with one more warning.
                    completed = completed with { Warnings = [.. completed.Warnings,
                        "Linked export registration requires retry: " + ex.Message] };
                }
            }
            return completed;
        }
        // Warnings gathered through the whole run; duplicates are removed when the result is
        // built.
        var warnings = new List<string>();
        // Only the Unknown outcome adds a warning; no identity is derived from names or paths
        // here.
        if (ProjectExportIdentity.Check(state) == ProjectIdentityAgreement.Unknown)
            warnings.Add("Legacy QS source project identity is unavailable. Review its source associations; no identity was inferred from names or paths.");
        var engine = new GlobalMepPricingContextEngine(state.QsProfile, state.PricingCurrency,
            projectId: state.ProjectId);
        // The inclusion filter is applied again because prepared and shadow snapshots skipped the
        // filtering step above.
        var reviewItems = state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(item => item.ScopePackageIncludedInExport).ToArray();
        using (var pricingReviewTiming = PipelineTiming.Measure("Export engineering review"))
        for (var index = 0; index < reviewItems.Length; index++)
        {
            var item = reviewItems[index];
            // Progress is reported every 128 items: at index 0, 128, 256 and so on.
            if (index % 128 == 0) Report(progress, 2, "Reviewing pricing evidence", $"{index:N0} / {reviewItems.Length:N0} items");
            // Each item's pricing context may carry testing and reference assessments. Their
            // review messages become warnings tagged with the file, sheet, row and item number.
            var pricingContext = engine.Resolve(item, cancellationToken);
            var testing = pricingContext.TestingAssessment;
            if (testing is not null)
                warnings.AddRange(testing.Review.Select(message =>
                    $"T&C review · {item.SourceFile} · {item.SourceSheet}!{item.SourceRow} · {item.ItemNumber}: {message}"));
            var reference = pricingContext.ReferenceAssessment;
            if (reference is not null)
                warnings.AddRange(reference.Review.Select(message =>
                    $"Reference review · {item.SourceFile} · {item.SourceSheet}!{item.SourceRow} · {item.ItemNumber}: {message}"));
        }
        // Any failure inside this block is written to the journal and rethrown as
        // PackageExportIncompleteException carrying the checkpoint path.
        try
        {
            Report(progress, 2, "Preparing Breakdown", "Validating project state, source identities and export transaction");
                // Build at a guaranteed non-existing temp path, then move atomically when the package is ready.
                // Direct workbook writes ensure the Breakdown worksheet contains live, formatted formulas.
                Directory.CreateDirectory(stagingFolder);
                // Builds the fixed folder tree inside staging; ValidateStructure later requires
                // exactly this layout.
                var folders = CreateStructure(stagingFolder);
                cancellationToken.ThrowIfCancellationRequested();

                // Maps each source BOQ to its package-relative path. The priced copies and the
                // mirror check reuse these paths, so each original and its priced twin share one
                // relative path.
                var sourceRelativePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Shared by the source BOQs and the evidence workbooks copied later, so no two
                // originals can land on the same relative path.
                var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // One candidate per full path, compared case-insensitively; the first one in each
                // group wins.
                var sourceCandidates = state.Candidates
                    .GroupBy(c => c.File.FullPath, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                foreach (var source in sourceBoqs)
                {
                    // A source with no candidate has an empty stored relative path; the resolver
                    // then has only the source path and the root to work from.
                    var sourceRelative = sourceCandidates.GetValueOrDefault(source)?.File.RelativePath ?? string.Empty;
                    var relative = SourcePreservingBoqLinker.ResolveBoqRelativePath(source, sourceRelative, sourceRoot, preserveContainers: true);
                    // Two sources that normalize to one relative path stop the export instead of
                    // one overwriting the other.
                    if (!usedPaths.Add(relative))
                        throw new InvalidDataException("Source BOQ paths collide after normalization: " + relative + ". Originals retained; review source identities.");
                    sourceRelativePaths.Add(source, relative);
                    // SafeDestination keeps the path inside the Original BOQs folder, and the
                    // transaction copy records a receipt for the file.
                    await transaction.CopyAsync(source, SafeDestination(folders.Boq, relative), token: cancellationToken);
                }
                // With no selection, a default instance is used; its authority decides whether the
                // company template path runs.
                var customSelection = state.CustomBreakdownTemplate ?? new CustomBreakdownTemplateSelection();
                var useCustom = customSelection.Authority == BreakdownPricingAuthority.TemplateAuthoritativePricing;
                CustomBreakdownTemplateDefinition? customTemplate = null;
                if (useCustom)
                {
                    // The template-authoritative path cannot run without a template id.
                    var templateId = customSelection.TemplateId
                        ?? throw new InvalidOperationException("Select a company template before exporting.");
                    // Created on first use when no service was injected, and kept in the field for
                    // later exports.
                    _customTemplates ??= new(BridgePaths.DataRoot, new CustomBreakdownTemplateAnalyzer(_workbookReader));
                    customTemplate = await _customTemplates.ResolveAsync(templateId, cancellationToken);
                }
                Report(progress, 10, "Preparing Breakdown", useCustom ? "Adapting current project items into the company pricing template" : "Writing the current Mechanical and Electrical Final Unit Rates");
                // Only ".xlsm" or ".xltm" templates yield a macro-enabled ".xlsm" Breakdown. Any
                // other format, or no template at all (the null-conditional gives null), yields
                // ".xlsx".
                var breakdownExtension = customTemplate?.Mapping.WorkbookFormat.ToLowerInvariant() is ".xlsm" or ".xltm" ? ".xlsm" : ".xlsx";
                var breakdownFileName = projectName + " - MEP Price Breakdown" + breakdownExtension;
                var breakdownPath = Path.Combine(folders.PriceBreakdown, breakdownFileName);
                // Groups can be empty, which selects the single-workbook path unless the item
                // count forces volumes.
                IReadOnlyList<ExportBreakdownGroup> scopeGroups = ExportBreakdownGroupPlanner.Plan(state);
                // Splitting is considered only without a company template, when mechanical plus
                // electrical items exceed the transaction's volume capacity for the selected
                // template. Example: 3,000 + 2,500 items against a capacity of 5,000 gives true.
                var needsSeparateBreakdownVolumes = !useCustom
                    && state.MechanicalItems.Count + state.ElectricalItems.Count
                        > transaction.VolumeCapacity(Template2WorkbookExporter.Selected(state));
                // If a split is needed but planning produced no groups, one COMBINED group is made
                // over every non-hidden partition, so the volume splitting in
                // PrepareMultiScopeAsync still has a scope to work on.
                if (needsSeparateBreakdownVolumes && scopeGroups.Count == 0)
                    scopeGroups = [new("COMBINED", "Price Breakdown", state.SourcePartitions.Where(p => !p.IsHidden).Select(p => p.Id).ToArray())];
                // Multi-scope output is used when volumes are needed, when there is more than one
                // group, or when any group is a PACKAGE- group. A single non-package group without
                // a split stays on the one-workbook path.
                bool conflictProneSourceGroups = needsSeparateBreakdownVolumes
                    || scopeGroups.Count > 1
                    || scopeGroups.Any(g => g.Id.StartsWith("PACKAGE-", StringComparison.Ordinal));
                // Multi-scope generation reports inside the 10–22 percent range. On the single
                // path the list stays empty and is not indexed.
                var scopeOutputs = conflictProneSourceGroups
                    ? await OperationExecution.InRangeAsync(10, 22, () => PrepareMultiScopeAsync(
                        state, scopeGroups, folders.PriceBreakdown, projectName, breakdownExtension, sourceBoqs,
                        useCustom, customSelection, transaction, warnings, cancellationToken))
                    : [];
                // In multi-scope mode the first scope's workbook stands in as the Breakdown path
                // used for linking and integrity checks.
                if (conflictProneSourceGroups) breakdownPath = scopeOutputs[0].Path;
                var pricingBasisPath = BreakdownWorkbookArtifacts.PricingBasisPath(state, breakdownPath);
                // Legacy pricing-basis recovery runs here only for the single workbook;
                // multi-scope does it per scope.
                if (!conflictProneSourceGroups) transaction.RecoverLegacyPricingBasis(breakdownPath, pricingBasisPath);
                // On a resumed single export, the Breakdown result recorded in the journal is
                // reused. It is null on a fresh run.
                var breakdown = conflictProneSourceGroups ? scopeOutputs[0].Breakdown : transaction.Journal.Breakdown;
                // A recorded Breakdown whose basis workbook fails validation gets its basis
                // rebuilt from the existing Breakdown without rewriting the Breakdown.
                if (!conflictProneSourceGroups && breakdown is not null)
                    RepairPricingBasis(transaction, state, breakdownPath, pricingBasisPath, cancellationToken);
                // The Breakdown is rebuilt when none is recorded, when its artifact version is not
                // 5, or when either workbook fails the transaction's file validation.
                if (!conflictProneSourceGroups && (breakdown is null || breakdown.ArtifactVersion != 5
                    || !transaction.Valid(breakdownPath) || !transaction.Valid(pricingBasisPath)))
                using (OperationExecution.Range(10, 22))
                using (var renderTiming = PipelineTiming.Measure("Breakdown rendering"))
                {
                    // Both paths are prepared and the dependent BOQs invalidated before writing.
                    // Priced BOQ copies link to this workbook's cells, so receipts made against an
                    // older Breakdown cannot be reused.
                    transaction.Prepare(breakdownPath);
                    transaction.Prepare(pricingBasisPath);
                    transaction.InvalidateDependentBoqs();
                    // Company template path: the template service writes the workbook, and the BOQ
                    // tabs are appended to it.
                    if (useCustom)
                    {
                        var custom = await _customTemplates!.ExportAsync(customSelection.TemplateId!.Value,
                            state, breakdownPath, cancellationToken);
                    // Only the embedder's summary is kept, as a warning.
                    var boqEmbedding = CompanyBoqTabEmbedder.Append(breakdownPath, state, sourceBoqs, custom.RateTargets, cancellationToken);
                    warnings.Add(boqEmbedding.Summary);
                        var targets = custom.RateTargets.ToDictionary(pair => pair.Key, pair =>
                        {
                            // The row number is taken from the cell reference by dropping the
                            // leading column letters. Example: "F123" gives "123", parsed with the
                            // invariant culture to 123.
                            var ids = new string(pair.Value.CellReference.SkipWhile(char.IsLetter).ToArray());
                            return new BreakdownRateTarget(pair.Value.SheetName, int.Parse(ids, CultureInfo.InvariantCulture), pair.Value.CellReference, pair.Value.Discipline, pair.Value.CachedRate);
                        });
                    // A template result has no generated pricing and no extra file lists; it is
                    // marked as version 5 so a resumed run will accept it.
                    breakdown = new BreakdownExportResult(breakdownPath, string.Empty, 0, [], [], targets)
                    { PricingBasisWorkbook = pricingBasisPath, ArtifactVersion = 5 };
                    warnings.AddRange(custom.Warnings);
                }
                else breakdown = await Task.Run(() => _reports.ExportBreakdown(state, breakdownPath, token: cancellationToken), cancellationToken);
                // Checks the Breakdown and its pricing-basis workbook as a pair before they are
                // recorded.
                BreakdownWorkbookArtifacts.Validate(breakdownPath, pricingBasisPath);
                // Storing the result and both receipts lets a later retry skip rendering when the
                // files still validate.
                transaction.Journal.Breakdown = breakdown;
                transaction.Record(breakdownPath);
                transaction.Record(pricingBasisPath);
                }
                // Pricing generated by the standard Breakdown is applied to the items of a fresh
                // snapshot. The priced BOQ copies and later validation then work from the values
                // the workbook produced.
                if (!conflictProneSourceGroups && breakdown.GeneratedPricing.Count > 0)
                {
                    state = ProjectSaveSnapshot.Capture(state, true, true);
                    foreach (var item in state.MechanicalItems.Concat(state.ElectricalItems))
                        if (breakdown.GeneratedPricing.TryGetValue(item.Id, out var pricing))
                            pricing.Apply(item);
                }

                // Signed source workbooks are detected before any priced copy is written. Without
                // explicit permission on the transaction, the export stops with a review
                // exception.
                var signedSources = PackageWorkbookIntegrity.SignedSources(sourceBoqs);
                if (signedSources.Length > 0 && !transaction.AllowSignatureInvalidation)
                    throw new SignedWorkbookReviewException(
                        "Digitally signed source workbook(s): " + string.Join(", ", signedSources.Select(Path.GetFileName)) +
                        ". Updating copied rate formulas can invalidate signatures. Explicit review is required before export.");
                // With permission, the originals stay untouched and a warning asks for the changed
                // copies to be re-signed.
                if (signedSources.Length > 0)
                    warnings.Add("Signed sources were kept unchanged. Generated copies contain changed rate cells; verify/re-sign their workbook signatures before external issue.");

                Report(progress, 22, "Copying BOQs",
                    $"Copying {sourceBoqs.Length:N0} original workbook(s) with their source hierarchy");
                ExternalBoqExportResult boqResult;
                // BOQ linking reports inside the 22–39 percent range.
                using (OperationExecution.Range(22, 39))
                {
                // In multi-scope mode each source occurrence must map to exactly one scope
                // workbook. The same item, file, sheet and row appearing in two scopes throws,
                // because one cell cannot link to two Breakdowns.
                boqResult = conflictProneSourceGroups
                    ? await Task.Run(() =>
                    {
                        var destinations = new Dictionary<(Guid ItemId, string Source, string Sheet, int Row), OccurrenceRateTarget>();
                        foreach (var scope in scopeOutputs)
                            foreach (var cell in scope.Cells.Where(c => c.SourcePath.Length > 0))
                            {
                                // The key uses the absolute path and the sheet name in uppercase,
                                // so "c:\a\boq.xlsx" sheet "Bill" and "C:\A\BOQ.xlsx" sheet "BILL"
                                // count as one occurrence; the resolver builds its lookup key the
                                // same way.
                                var key = (cell.ItemId, Path.GetFullPath(cell.SourcePath).ToUpperInvariant(), cell.SourceSheet.ToUpperInvariant(), cell.SourceRow);
                                if (!destinations.TryAdd(key, new(scope.Path, scope.Breakdown.RateTargets[cell.ItemId])))
                                    throw new InvalidDataException($"Conflicting pricing scopes for {cell.SourcePath} · {cell.SourceSheet}!{cell.SourceRow}.");
                            }
                        // The first scope's Breakdown path and its targets are passed as defaults.
                        // The resolver returns the scope-specific target for each occurrence, or
                        // the default value when the occurrence is not in the map.
                        return SourcePreservingBoqLinker.ExportExternalLinkedCopies(state, sourceBoqs, folders.PricedBoq,
                            sourceRoot, breakdownPath, breakdown.RateTargets, cancellationToken, transaction,
                            resolveTarget: (item, source) => destinations.GetValueOrDefault((item.Id, Path.GetFullPath(source.SourceFile).ToUpperInvariant(), source.SourceSheet.ToUpperInvariant(), source.SourceRow)),
                            sourceRelativePaths: sourceRelativePaths);
                    }, cancellationToken)
                    : await Task.Run(() => SourcePreservingBoqLinker.ExportExternalLinkedCopies(
                        state, sourceBoqs, folders.PricedBoq, sourceRoot, breakdownPath, breakdown.RateTargets, cancellationToken, transaction, sourceRelativePaths: sourceRelativePaths), cancellationToken);
                }
                // A committed receipt is capable of answering without trusting this run's in-memory
                // graph. Verify its original/priced pair explicitly before resuming later stages.
                foreach (var pair in sourceRelativePaths)
                {
                    // Each original BOQ receipt must still verify against its source path, and a
                    // priced copy must exist at the same relative path under Priced BOQs;
                    // otherwise the export fails before documents are collected.
                    var source = SafeDestination(folders.Boq, pair.Value);
                    var priced = SafeDestination(folders.PricedBoq, pair.Value);
                    if (!transaction.Valid(source, pair.Key) || !File.Exists(priced))
                        throw new IOException("Original/priced BOQ mirror failed verification: " + pair.Value);
                }
                // Validation rows whose status does not mention "linked" become warnings, one per
                // distinct message.
                warnings.AddRange(boqResult.Validation.Where(row => !row.LinkStatus.Contains("linked", StringComparison.OrdinalIgnoreCase))
                    .Select(row => $"{row.SourceFile} · {row.SourceSheet}!{row.SourceRow}: {row.Notes}").Distinct());
                Report(progress, 39, "Scanning MEP documents", "Resolving original documents from stored provenance, source paths and targeted content analysis");
                var documentResolver = new ProjectDocumentResolver(_workbookReader);
                // A document resolution already stored in the journal is reused first, then one
                // from the context; only otherwise are the documents scanned. Saving it right away
                // lets a retry skip the scan.
                var resolution = transaction.Journal.Resolution ?? context?.Resolution ?? await documentResolver.ResolveAsync(state, sourceBoqs, cancellationToken, manifest);
                transaction.Journal.Resolution = resolution;
                transaction.Save();

                // Counts newly copied supporting documents. Each category reports from its own
                // start percentage and then moves within a 5 percent share.
                var copiedDocuments = 0;
                copiedDocuments += await CopyCategoryAsync(resolution.Documents, ExportDocumentCategory.Drawing, folders.Drawings, sourceRoot, progress, 50, "Collecting Drawings", cancellationToken, transaction);
                copiedDocuments += await CopyCategoryAsync(resolution.Documents, ExportDocumentCategory.Specification, folders.Specifications, sourceRoot, progress, 58, "Collecting Specifications", cancellationToken, transaction);
                copiedDocuments += await CopyCategoryAsync(resolution.Documents, ExportDocumentCategory.Vendor, folders.Vendors, sourceRoot, progress, 66, "Collecting Vendor documents", cancellationToken, transaction);
                copiedDocuments += await CopyCategoryAsync(resolution.Documents, ExportDocumentCategory.Rfq, folders.Rfq, sourceRoot, progress, 72, "Collecting RFQs", cancellationToken, transaction);
                // Archived RFQ files go into the same RFQ folder after the resolved RFQ documents,
                // and their count is added.
                copiedDocuments += await RfqPackageExporter.CopyArchivedAsync(state, folders.Rfq, warnings, cancellationToken, transaction);
                copiedDocuments += await CopyCategoryAsync(resolution.Documents, ExportDocumentCategory.PriceList, folders.PriceLists, sourceRoot, progress, 79, "Collecting Price Lists", cancellationToken, transaction);
                copiedDocuments += await CopyCategoryAsync(resolution.Documents, ExportDocumentCategory.Quotation, folders.Quotations, sourceRoot, progress, 85, "Collecting Quotations", cancellationToken, transaction);

                // Two blocks for explicit links can contain the same original workbook. Copy each
                // unique evidence file once; row/sheet details remain in the pricing link inventory.
                var represented = transaction.Journal.Files.Values.Select(receipt => receipt.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Workbooks imported by active batches that also have candidates are kept as
                // evidence. Any of them not already copied for another reason goes into Original
                // BOQs without price links.
                var explicitSources = state.ImportBatches.Where(batch => !batch.Undone)
                    .SelectMany(batch => batch.ImportedFiles)
                    .Where(sourceCandidates.ContainsKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var evidenceCount = 0;
                foreach (var source in explicitSources.Where(source => !represented.Contains(source)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The candidate lookup cannot miss here, because explicitSources was filtered
                    // on the same dictionary's keys.
                    var relative = SourcePreservingBoqLinker.ResolveBoqRelativePath(source, sourceCandidates[source].File.RelativePath, sourceRoot, preserveContainers: true);
                    // The same path set as the source BOQs, so an evidence workbook never
                    // overwrites an original.
                    if (!usedPaths.Add(relative)) throw new InvalidDataException("Conflicting original workbook paths: " + relative);
                    await transaction.CopyAsync(source, SafeDestination(folders.Boq, relative), token: cancellationToken);
                    evidenceCount++;
                }
                if (evidenceCount > 0)
                    warnings.Add($"{evidenceCount} source workbook(s) retained in Original BOQs for review without applying price links.");

                // Quantity surveys are exported only from a workspace with at least one package,
                // in Arabic when the profile language is "ar"; otherwise a warning explains that
                // folder 05 stays empty.
                if (state.QuantitySurvey is { Packages.Count: > 0 } qsWorkspace)
                {
                    Report(progress, 88, "Exporting Quantity Surveys", "Using the independent QS workspace and its selected, edited packages");
                    QuantitySurveyExportService.ExportTracked(state, qsWorkspace.Packages, folders.QuantitySurveys, state.QsProfile.Language == "ar", cancellationToken, transaction);
                    if (qsWorkspace.LegacySharedSnapshot)
                        warnings.Add("Quantity Surveys: preserved legacy QS workspace exported for review; it was not regenerated or treated as current engineering approval.");
                }
                else warnings.Add("Quantity Surveys: no selected independent QS packages were available. Folder 05 contains no invented survey; open QS to generate or select the required packages.");

                // If source BOQs existed but no rate cell was linked, a warning is added.
                if (sourceBoqs.Length > 0 && boqResult.LinkedRows == 0)
                    warnings.Add("No BOQ Rate cell was patched because no deterministic source Rate column and same-discipline Breakdown mapping were both available.");
                // The warning is added only when a source root existed to scan and nothing was
                // resolved from it.
                if (resolution.Documents.Count == 0 && Directory.Exists(sourceRoot))
                    warnings.Add("No supporting MEP document reached the conservative inclusion threshold; no file was guessed or fabricated.");
                if (string.IsNullOrWhiteSpace(sourceRoot))
                    warnings.Add("The original project root is unavailable. Only explicitly linked source documents could be collected.");

                // Final checks run before anything is published; any failure leaves the staging
                // folder unpublished and goes through the catch below.
                Report(progress, 92, "Validating package", "Checking formula targets, workbook preservation, source hashes, folder structure and document provenance");
                // The staging root must hold exactly the package folders and no loose files.
                ValidateStructure(stagingFolder);
                // Each scope workbook is checked against the sheets its own items require, and
                // then paired with its basis workbook.
                if (conflictProneSourceGroups)
                    foreach (var scope in scopeOutputs)
                    {
                        ValidateBreakdown(scope.Path, scope.RequiredSheets, useCustom);
                        BreakdownWorkbookArtifacts.Validate(scope.Path, scope.BasisPath);
                    }
                else
                {
                    ValidateBreakdown(breakdownPath, RequiredBreakdownSheets(state), useCustom);
                    BreakdownWorkbookArtifacts.Validate(breakdownPath, pricingBasisPath);
                }
                // Package-wide workbook integrity may add warnings to the list.
                PackageWorkbookIntegrity.Validate(boqResult, breakdownPath, stagingFolder, state, warnings);
                using (PipelineTiming.Measure("Final file verification"))
                {
                // With customized package entries, receipts are verified before staging
                // customizations are applied; the second verification below then covers the
                // changed files.
                if (state.ExportPackage.Entries.Any(entry => entry.Customized))
                {
                    transaction.ValidateFiles(cancellationToken);
                    await PackageStagingService.ApplyAsync(state, transaction, cancellationToken);
                }
                // Reports 92–97 percent with integer arithmetic. Example: 50 of 100 files gives 92
                // + 250 / 100 = 94. Math.Max keeps an empty file list from dividing by zero.
                transaction.ValidateFiles(cancellationToken, (done, total) =>
                    Report(progress, 92 + 5 * done / Math.Max(1, total), "Validating package",
                        $"{done:N0} of {total:N0} output files verified"));
                }
                // Sources are checked against their manifests again just before commit, so a
                // source edited during the export fails the run instead of being published.
                manifest?.VerifyUnchanged(cancellationToken);
                if (context?.SourceManifests is { } completedManifests)
                    foreach (var completedManifest in completedManifests) completedManifest.VerifyUnchanged(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Commercial commit evidence is written into staging first, so it moves with the
                // package.
                if (!string.IsNullOrWhiteSpace(linkState.PendingCommercialExportCommitMarker))
                    ExportCommitEvidence.Prepare(linkState.PendingCommercialEvidenceRoot, linkState.PendingCommercialExportCommitMarker!, stagingFolder, finalFolder);
                Report(progress, 98, "Finishing export", "Committing the validated staging package atomically");
                // Cell maps are keyed by paths relative to staging, which stay valid after staging
                // is renamed to the final folder.
                var outputCells = new Dictionary<string, List<LinkedExportCell>>(StringComparer.OrdinalIgnoreCase);
                if (conflictProneSourceGroups) foreach (var scope in scopeOutputs)
                    outputCells[Path.GetRelativePath(stagingFolder, scope.Path)] = scope.Cells;
                else outputCells[Path.GetRelativePath(stagingFolder, breakdownPath)] = LinkedExportMapping.Breakdown(state, breakdown.RateTargets);
                // Priced BOQ links are grouped per copied workbook. The row is taken from the
                // digits of the cell reference: "G45" gives 45.
                foreach (var group in boqResult.ManagedLinks.GroupBy(link => Path.GetRelativePath(stagingFolder, link.CopyPath), StringComparer.OrdinalIgnoreCase))
                    outputCells[group.Key] = group.Select(link => new LinkedExportCell(link.ItemId, link.SourcePath,
                        link.SourceSheet, int.Parse(new string(link.SourceCell.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture),
                        link.SourceSheet, link.SourceCell, link.Discipline)).ToList();
                // Breakdown paths point into the final folder, where the files will exist once the
                // move below has succeeded.
                var breakdownFiles = conflictProneSourceGroups
                    ? scopeOutputs.Select(scope => Path.Combine(finalFolder, "02 - Price Breakdown", scope.FolderName, Path.GetFileName(scope.Path))).ToArray()
                    : [Path.Combine(finalFolder, "02 - Price Breakdown", breakdownFileName)];
                // The file count adds the BOQ output files to the copied documents; warnings are
                // deduplicated.
                var result = new FullTenderPackageResult(finalFolder, breakdownFiles[0],
                    string.Empty,
                    boqResult.Files.Count + copiedDocuments,
                    boqResult.LinkedRows,
                    [.. warnings.Distinct()])
                    { BreakdownWorkbooks = breakdownFiles, OutputSources = transaction.Journal.Files.ToDictionary(p => p.Key, p => p.Value.Source, StringComparer.OrdinalIgnoreCase), OutputCells = outputCells,
                        ValidationContext = ExportValidationContext.Create(transaction.Journal.JobId, state, signature, sourceBoqs, boqResult.Validation, [.. warnings.Distinct()]) };
                // Result and Committing status are saved before the move, so a stop right after
                // the move is completed by the check near the top.
                transaction.Journal.Result = result;
                transaction.Journal.Status = "Committing";
                transaction.Save();
                using (PipelineTiming.Measure("Atomic publication"))
                    await TransientFileAccess.ExecuteAsync(() => Directory.Move(stagingFolder, finalFolder), cancellationToken);
                // From here the package is published, so later failures become warnings instead of
                // exceptions.
                var postCommitWarnings = new List<string>();
                // A failing progress subscriber must not fail an export that is already published;
                // its exception becomes a warning.
                void ReportCommittedProgress(int percent, string stage, string detail)
                {
                    try
                    {
                        OperationExecution.ReportCommitted(stage, detail, percent);
                        progress?.Report(new TenderPackageProgress(percent, stage, detail));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
                    {
                        postCommitWarnings.Add("Completion progress notification could not be delivered: " + ex.Message);
                    }
                }
                ReportCommittedProgress(99, "Registering package", "Saving verified links for future synchronization");
                // The user job now exists. Mark it committed before linked registration/pruning,
                // so cleanup cannot be interpreted as an aborted preparation attempt.
                transaction.Journal.Status = "Committed";
                // The failure text from an earlier attempt is cleared once the package is
                // committed.
                transaction.Journal.Failure = "";
                // If this save fails, the checkpoint on disk still reads Committing; a rerun on it
                // finds no staging folder and an existing final folder and completes the commit.
                try
                {
                    transaction.Save();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    postCommitWarnings.Add("Export checkpoint finalization is pending: " + ex.Message);
                }
                try
                {
                    // Synchronization runs skip RFQ archive registration; other runs register the
                    // job, final folder and first Breakdown workbook.
                    if (context?.IsSynchronization != true)
                        ProjectRfqArchive.CreateDefault().RegisterCompletedPackage(state.ProjectId,
                            transaction.Journal.JobId, finalFolder, result.BreakdownWorkbook);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    postCommitWarnings.Add("RFQ automatic package synchronization registration pending: " + ex.Message);
                }
                // A Linked Export Package is separate from the immediately returned output result.
                // If this optional registration fails, the committed project package remains usable,
                // while an explicit watcher/manual synchronization can retry registration without
                // pretending that the project file is invalid.
                try
                {
                    // Linked registration uses the caller's project (linkState), not the snapshot,
                    // and is skipped during synchronization.
                    if (context?.IsSynchronization != true)
                        LinkedExportEngine.CreateDefault().Register(linkState, finalFolder, "FullPackage",
                            result.OutputSources, cells: result.OutputCells);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    postCommitWarnings.Add("Linked export registration requires retry: " + ex.Message);
                }
                // Report completion only after every post-commit evidence registration has been folded into
                // the job. Otherwise subscribers can observe “committed” while the archive evidence is still
                // being written or has not yet received its warning.
                ReportCommittedProgress(100, "Package completed",
                    postCommitWarnings.Count == 0
                        ? "Full MEP Package validated and committed successfully"
                        : "Package saved. Review the reported registration details.");
                // Post-commit warnings are appended to a copy of the result and saved to the
                // journal on a best-effort basis; the result is returned even if that save fails.
                if (postCommitWarnings.Count > 0)
                {
                    result = result with { Warnings = [.. result.Warnings, .. postCommitWarnings] };
                    transaction.Journal.Result = result;
                    try { transaction.Save(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
                }
                return result;
        }
        catch (Exception ex)
        {
            // A Committing status is left in place, so a run that failed after the move can still
            // be completed by the check near the top. Otherwise the status becomes Cancelled or
            // NeedsRepair.
            if (transaction.Journal.Status != "Committing")
                transaction.Journal.Status = ex is OperationCanceledException ? "Cancelled" : "NeedsRepair";
            transaction.Journal.Failure = ex.Message;
            transaction.Save();
            // The message tells the user whether receipts from this attempt remain for a retry.
            var retained = transaction.Journal.Files.Count;
            var partial = retained > 0
                ? $"{retained} file receipt(s) retained; retry will verify them before reuse."
                : "No completed file receipts are available; retry will regenerate the outputs.";
            throw new PackageExportIncompleteException((ex is OperationCanceledException ? "Export cancelled safely. " : "Export failed. ") + partial + " Retry in this destination or choose another folder. " + ex.Message, checkpoint, ex);
        }
    }

    /// <summary>
    /// Absolute paths of the package folders; Quotations holds the "Suppliers Quotations" path.
    /// </summary>
    private sealed record PackageFolders(string Boq, string PriceBreakdown, string Drawings, string Specifications, string Vendors, string Rfq, string PriceLists, string Quotations, string PricedBoq, string QuantitySurveys);

    /// <summary>
    /// Creates six top-level folders, with Drawings and Specs under folder 03 and four vendor
    /// subfolders under folder 04. ValidateStructure later checks the same layout against
    /// ExportPackageLayout.
    /// </summary>
    private static PackageFolders CreateStructure(string root)
    {
        var boq = Directory.CreateDirectory(Path.Combine(root, "01 - Original BOQs")).FullName;
        var breakdown = Directory.CreateDirectory(Path.Combine(root, "02 - Price Breakdown")).FullName;
        var specsRoot = Directory.CreateDirectory(Path.Combine(root, "03 - Drawings & Specs")).FullName;
        var drawings = Directory.CreateDirectory(Path.Combine(specsRoot, "Drawings")).FullName;
        var specifications = Directory.CreateDirectory(Path.Combine(specsRoot, "Specs")).FullName;
        var quotationsRoot = Directory.CreateDirectory(Path.Combine(root, "04 - Vendors & Quotations")).FullName;
        var vendors = Directory.CreateDirectory(Path.Combine(quotationsRoot, "Recommended Vendors")).FullName;
        var rfq = Directory.CreateDirectory(Path.Combine(quotationsRoot, "RFQ")).FullName;
        var quantitySurveys = Directory.CreateDirectory(Path.Combine(root, "05 - Quantity Surveys")).FullName;
        var pricedBoq = Directory.CreateDirectory(Path.Combine(root, "06 - Priced BOQs")).FullName;
        var priceLists = Directory.CreateDirectory(Path.Combine(quotationsRoot, "Price Lists")).FullName;
        var suppliers = Directory.CreateDirectory(Path.Combine(quotationsRoot, "Suppliers Quotations")).FullName;
        // Arguments are positional: priceLists goes to PriceLists and the suppliers folder to
        // Quotations, matching the record's parameter order.
        return new PackageFolders(boq, breakdown, drawings, specifications, vendors,
            rfq, priceLists, suppliers, pricedBoq, quantitySurveys);
    }

    /// <summary>
    /// Copies the resolved documents of one category and returns how many distinct sources were
    /// processed. Progress stays within percent to percent + 5, and the journal is saved once at
    /// the end.
    /// </summary>
    private static async Task<int> CopyCategoryAsync(
        IReadOnlyList<ResolvedProjectDocument> documents,
        ExportDocumentCategory category,
        string destinationRoot,
        string sourceRoot,
        IProgress<TenderPackageProgress>? progress,
        int percent,
        string stage,
        CancellationToken cancellationToken,
        PackageExportTransaction transaction)
    {
        using var timing = PipelineTiming.Measure("File copying");
        var selected = documents.Where(document => document.Category == category).ToArray();
        Report(progress, percent, stage, selected.Length == 0 ? "No deterministic source document was associated" : $"Copying {selected.Length:N0} original source document(s)");
        var bytes = 0L;
        var total = selected.Sum(d => new FileInfo(d.SourcePath).Length);
        var lastProgress = 0L;
        var copied = 0;
        // Skips a document whose full source path was already handled in this call; skipped
        // entries are not counted.
        var copiedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Distinct project documents can collapse onto one folder. Resolve collisions against
        // already-written destinations and their recorded provenance, not only the selected set;
        // otherwise a later source can silently overwrite an earlier supporting document.
        var recordedSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Maps each source path that already has a receipt to its staging-relative destination,
        // keeping the first receipt found per source.
        foreach (var receipt in transaction.Journal.Files)
            if (receipt.Value.Source.Length > 0) recordedSources.TryAdd(receipt.Value.Source, receipt.Key);
        foreach (var document in selected)
        {
            // File-count progress: the third of 4 files in a category starting at 58 reports 58 +
            // 5 * 2 / 4 = 60.5.
            OperationExecution.Report(stage, Path.GetFileName(document.SourcePath), percent + 5d * copied / Math.Max(1, selected.Length), copied, selected.Length, "files");
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.GetFullPath(document.SourcePath);
            if (!copiedSources.Add(source)) continue;
            if (!File.Exists(source)) throw new FileNotFoundException("Restore the selected supporting document and retry the export.", source);
            // The destination keeps the document's meaningful folders, confined to the category
            // folder by SafeDestination.
            var relative = NormalizeSupportingRelative(document.RelativePath, source, category);
            var destination = SafeDestination(destinationRoot, relative);
            // A source copied earlier, on a retry or in another category, reuses its recorded
            // destination. A destination already listed as pending keeps its path. Anything else
            // goes through ResolveCollision, so a different file never overwrites an existing one.
            if (recordedSources.TryGetValue(source, out var completedRelative))
                destination = BridgePaths.RequireChild(transaction.Journal.StagingFolder, Path.Combine(transaction.Journal.StagingFolder, completedRelative));
            else if (!transaction.Journal.Pending.Contains(Path.GetRelativePath(transaction.Journal.StagingFolder, destination), StringComparer.OrdinalIgnoreCase))
                destination = ResolveCollision(destination, source);
            // Byte progress is throttled to one report per 120 ms. Example: 30 MB of 60 MB gives
            // percent + (int)(0.5 * 5) = percent + 2.
            await transaction.CopyAsync(source, destination, new ByteProgress(n =>
            {
                bytes += n;
                if (Environment.TickCount64 - lastProgress > 120)
                {
                    lastProgress = Environment.TickCount64;
                    // Keep each category inside its declared 5% analysis/work share.
                    Report(progress, percent + (int)(Math.Min(1.0, (double)bytes / Math.Max(1L, total)) * 5d),
                        stage, $"{bytes / 1048576d:N1} / {total / 1048576d:N1} MB");
                }
            }), cancellationToken);
            copied++;
        }
        // One journal save per category records every receipt created above.
        transaction.Save();
        return copied;
    }

    // Preserve intended, meaningful original structure; drop only a generic category container
    // already represented by the package category. Every segment is later confined to the root.
    private static string NormalizeSupportingRelative(string storedRelative, string source, ExportDocumentCategory category)
    {
        // Uses the stored relative path unless it is blank or rooted, in which case only the file
        // name is used. Example for a drawing: "Drawings/Level 1/A.pdf" becomes "Level 1\A.pdf";
        // "." and ".." segments are dropped.
        var parts = (string.IsNullOrWhiteSpace(storedRelative) || Path.IsPathRooted(storedRelative) ? Path.GetFileName(source) : storedRelative)
            .Replace('/', Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part is not "." and not "..").ToList();
        // If every segment was removed, the file name alone is used.
        if (parts.Count == 0) parts.Add(Path.GetFileName(source));
        // The first segment is dropped only if it names the category itself and more segments
        // follow.
        if (parts.Count > 1 && IsCategoryContainer(parts[0], category)) parts.RemoveAt(0);
        // The last segment is always the source's real file name; a stored path ending in another
        // name gets the real name appended as a child.
        if (!parts[^1].Equals(Path.GetFileName(source), StringComparison.OrdinalIgnoreCase)) parts.Add(Path.GetFileName(source));
        return Path.Combine(parts.ToArray());
    }

    /// <summary>
    /// Compares on letters and digits only, in lowercase: "MEP Drawings" and "mep_drawings" both
    /// become "mepdrawings". The Arabic names are matched the same way, because
    /// char.IsLetterOrDigit keeps their letters.
    /// </summary>
    private static bool IsCategoryContainer(string value, ExportDocumentCategory category)
    {
        var key = new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return category switch
        {
            ExportDocumentCategory.Drawing => key is "drawing" or "drawings" or "mepdrawings" or "رسومات",
            ExportDocumentCategory.Specification => key is "spec" or "specs" or "specification" or "specifications" or "technicalspecs" or "technicalspecifications" or "مواصفات",
            ExportDocumentCategory.Vendor or ExportDocumentCategory.PriceList or ExportDocumentCategory.Quotation =>
                key is "supplier" or "suppliers" or "vendor" or "vendors" or "commercial" or "موردين",
            ExportDocumentCategory.Rfq => key is "rfq" or "rfqs" or "requestforquotation" or "طلباتاسعار",
            _ => false
        };
    }

    /// <summary>
    /// The trailing separator on the root stops a sibling such as "01 - Original BOQs2" from
    /// passing the prefix test. A relative path like "..\x" resolves outside the root and throws.
    /// </summary>
    private static string SafeDestination(string root, string relative)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A source-relative document path escaped its package category.");
        return full;
    }

    /// <summary>
    /// Keeps the destination when it is free or holds identical SHA-256 content. Otherwise the file
    /// goes into a subfolder named after the source's parent folder. Example: Specs\A.pdf is taken,
    /// the source is in "Rev B", so it goes to Specs\Rev B\A.pdf, then "Rev B 2", "Rev B 3". A
    /// source with no parent folder name uses "Source".
    /// </summary>
    private static string ResolveCollision(string destination, string source)
    {
        if (!File.Exists(destination)) return destination;
        if (FileHash(destination).Equals(FileHash(source), StringComparison.Ordinal)) return destination;
        var folder = new DirectoryInfo(Path.GetDirectoryName(source) ?? string.Empty).Name;
        var candidate = Path.Combine(Path.GetDirectoryName(destination)!,
            string.IsNullOrWhiteSpace(folder) ? "Source" : folder, Path.GetFileName(source));
        for (var number = 2; File.Exists(candidate); number++)
            candidate = Path.Combine(Path.GetDirectoryName(destination)!,
                string.IsNullOrWhiteSpace(folder) ? $"Source {number}" : $"{folder} {number}", Path.GetFileName(source));
        return candidate;
    }

    /// <summary>
    /// The top-level folder names must equal ExportPackageLayout.Folders in ordinal order, and the
    /// root must hold no files. Entries 2 and 3 of that list are taken as the specs and vendor
    /// parents.
    /// </summary>
    private static void ValidateStructure(string root)
    {
        var expected = ExportPackageLayout.Folders;
        var actual = Directory.GetDirectories(root).Select(Path.GetFileName)
            .OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException("Full MEP Package folder structure is not deterministic.");
        if (Directory.GetFiles(root).Length != 0)
            throw new InvalidDataException("Unexpected helper files were created in the Full MEP Package root.");
        string[] required = [
            Path.Combine(root, expected[2], "Drawings"), Path.Combine(root, expected[2], "Specs"),
            ..ExportPackageLayout.VendorFolders.Select(name => Path.Combine(root, expected[3], name))
        ];
        foreach (var folder in required)
            if (!Directory.Exists(folder)) throw new InvalidDataException("Required package folder is missing: " + folder);
    }

    /// <summary>
    /// One sheet per discipline that has items, mechanical first. Template 2 takes its names from
    /// the exporter, Arabic when the language is "ar"; otherwise fixed English names are used. A
    /// project with no items needs no sheets.
    /// </summary>
    private static string[] RequiredBreakdownSheets(ProjectState state)
    {
        var option2 = Template2WorkbookExporter.Selected(state);
        return new[] { true, false }.Where(mechanical => (mechanical ? state.MechanicalItems : state.ElectricalItems).Count > 0)
            .Select(mechanical => option2
                ? Template2WorkbookExporter.CostSheetName(state.QsProfile.Language == "ar", mechanical)
                : mechanical ? "Mechanical works breakdown" : "Electrical works breakdown").ToArray();
    }

    /// <summary>
    /// Scans every XML part of the Breakdown package for #REF!, #NAME? and #VALUE!, ignoring case,
    /// in 16K-character blocks. The last six characters of each block are carried into the next
    /// one, so a seven-character token split across two reads is still found. Company template
    /// workbooks are only read through, with no token or sheet checks.
    /// </summary>
    private static void ValidateBreakdown(string path, string[] requiredSheets, bool custom)
    {
        using var __ = PipelineTiming.Measure("Breakdown validation");
        using var archive = ZipFile.OpenRead(path);
        string[] badTokens = ["#REF!", "#NAME?", "#VALUE!"];
        var overlap = badTokens.Max(error => error.Length) - 1;
        var buffer = new char[16 * 1024];
        foreach (var entry in archive.Entries.Where(entry => entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = entry.Open();
            // Streaming preserves read-only validation while avoiding a full all-XML allocation.
            if (custom) { stream.CopyTo(Stream.Null); continue; }
            using var reader = new StreamReader(stream);
            var retained = 0;
            int read;
            // Each read fills the buffer after the characters carried over from the previous
            // block.
            while ((read = reader.Read(buffer, retained, buffer.Length - retained)) > 0)
            {
                var count = retained + read;
                foreach (var error in badTokens)
                    if (((ReadOnlySpan<char>)buffer.AsSpan(0, count)).Contains(error, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Breakdown validation found " + error + ".");
                // overlap is the longest token length minus one (7 - 1 = 6), which is enough to
                // hold any partial token.
                retained = Math.Min(overlap, count);
                Array.Copy(buffer, count - retained, buffer, 0, retained);
            }
        }
        if (custom) return;
        // For standard Breakdowns the sheet names in xl/workbook.xml must include every required
        // sheet.
        using var workbookStream = archive.GetEntry("xl/workbook.xml")!.Open();
        var sheets = XDocument.Load(workbookStream).Descendants(QsWorkbookPackage.S + "sheet")
            .Select(sheet => (string?)sheet.Attribute("name")).ToHashSet(StringComparer.Ordinal);
        foreach (var required in requiredSheets)
            if (!sheets.Contains(required)) throw new InvalidDataException("Required Breakdown worksheet is missing: " + required);
    }

    /// <summary>
    /// Rebuilds only the basis workbook, and only when the Breakdown still validates and the basis
    /// does not. Template 2 projects use their own exporter; others use the integrator. The pair is
    /// checked before the new basis is recorded.
    /// </summary>
    private static void RepairPricingBasis(PackageExportTransaction transaction, ProjectState state, string breakdown, string basis, CancellationToken token)
    {
        if (!transaction.Valid(breakdown) || transaction.Valid(basis)) return;
        transaction.Prepare(basis);
        if (Template2WorkbookExporter.Selected(state))
            Template2PricingBasisExporter.Export(breakdown, state, basis, requireFormulaRecalculation: true, token);
        else PricingBasisWorkbookIntegrator.Apply(breakdown, state, null, null, token, basis, true);
        BreakdownWorkbookArtifacts.Validate(breakdown, basis);
        transaction.Record(basis);
    }

    private static Dictionary<string, string> SourceHashes(IEnumerable<string> files)
        => files.Where(File.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(path => path, FileHash, StringComparer.OrdinalIgnoreCase);

    private static void ValidateSourcesUnchanged(IReadOnlyDictionary<string, string> hashes)
    {
        foreach (var hash in hashes)
            if (!File.Exists(hash.Key) || !FileHash(hash.Key).Equals(hash.Value, StringComparison.Ordinal))
                throw new IOException("A source file changed during export: " + hash.Key);
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the file contents, used to tell identical files from colliding
    /// ones.
    /// </summary>
    private static string FileHash(string path)
    {
        using var __ = PipelineTiming.Measure("File hashing");
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns the first non-blank path that exists as a directory, or null when none does.
    /// </summary>
    private static string? FirstExistingDirectory(params string?[] paths)
        => paths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));

    /// <summary>
    /// Blank names and names starting with "Untitled" become "MEP Project". Invalid file-name
    /// characters become '-', and edge spaces, dots and dashes are trimmed. Example: "Tower/Block
    /// ." becomes "Tower-Block". The result is cut to 100 characters.
    /// </summary>
    private static string SafeProjectName(string? value)
    {
        value = string.IsNullOrWhiteSpace(value) || value.StartsWith("Untitled", StringComparison.OrdinalIgnoreCase)
            ? "MEP Project" : value.Trim();
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '-' : character).ToArray()).Trim(' ', '.', '-');
        return safe.Length == 0 ? "MEP Project" : safe[..Math.Min(100, safe.Length)];
    }

    /// <summary>
    /// Adds a two-digit counter while a file or folder already uses the name: "X", then "X (02)",
    /// "X (03)". From 100 on the counter has three digits.
    /// </summary>
    private static string UniqueDirectory(string root, string name)
    {
        var candidate = Path.Combine(root, name);
        var number = 2;
        while (Directory.Exists(candidate) || File.Exists(candidate)) candidate = Path.Combine(root, $"{name} ({number++:00})");
        return candidate;
    }

    /// <summary>
    /// Also reports a coarse step count out of 6: percent / 18 capped at 5, so 39 percent is step 2
    /// and 92 percent is step 5.
    /// </summary>
    private static void Report(IProgress<TenderPackageProgress>? progress, int percent, string stage, string detail)
    {
        OperationExecution.Report(stage, detail, percent, Math.Min(5, percent / 18), 6, "steps");
        progress?.Report(new TenderPackageProgress(percent, stage, detail));
    }
    /// <summary>
    /// Writes one Breakdown per source group or volume. Workbooks already valid in the journal are
    /// reused, and the method checks that an item shared between scopes has the same cached rate in
    /// every one. Scope states are independent snapshots, so pricing applied to one scope does not
    /// change another.
    /// </summary>
    private async Task<List<ScopeOutput>> PrepareMultiScopeAsync(
        ProjectState state, IReadOnlyList<ExportBreakdownGroup> groups, string priceBreakdownFolder, string projectName, string extension,
        IReadOnlyList<string> sourceBoqs, bool useCustom, CustomBreakdownTemplateSelection? selection,
        PackageExportTransaction transaction, List<string> warnings, CancellationToken token)
    {
        // Counts PACKAGE- groups per sanitized name, so folder names get an id suffix only when
        // two package groups would share a name.
        var packageFolderNames = groups.Where(group => group.Id.StartsWith("PACKAGE-", StringComparison.Ordinal))
            .GroupBy(group => SafeProjectName(group.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var items = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // Only a single group with id COMBINED takes every item without looking at partitions.
        var combined = groups.Count == 1 && groups[0].Id == "COMBINED";
        // Outside COMBINED mode, items are assigned through their source occurrences, so an item
        // without any occurrence would belong to no scope.
        if (!combined && items.Any(i => i.SourceOccurrences.Count == 0))
            throw new InvalidOperationException("An unassigned manual pricing item requires an explicit source group before multi-scope export.");
        // Maps each partition id to the indices of the items that have an occurrence in it; an
        // item is listed once per partition.
        var partitionRows = combined ? null : items.SelectMany((item, index) => item.SourceOccurrences.Select(s => s.SourcePartitionId).Distinct(StringComparer.Ordinal).Select(id => (id, index)))
            .ToLookup(p => p.id, p => p.index, StringComparer.Ordinal);
        var outputs = new List<ScopeOutput>();
        // Cached rates by item id across all scopes, used to detect one item priced differently in
        // two workbooks.
        var rates = new Dictionary<Guid, decimal>();
        // PlanScopes yields lazily, so each scope snapshot is built only when the loop reaches it.
        foreach (var scope in PlanScopes())
        {
            OperationExecution.Report("Writing package Breakdown", scope.FolderName, scope.Start, 0, 0, "steps");
            using var _ = OperationExecution.Range(scope.Start, scope.End);
            token.ThrowIfCancellationRequested();
            var basisPath = BreakdownWorkbookArtifacts.PricingBasisPath(scope.State, scope.Path);
            var relative = Path.GetRelativePath(transaction.Journal.StagingFolder, scope.Path);
            transaction.RecoverLegacyPricingBasis(scope.Path, basisPath);
            // A Breakdown recorded for this staging-relative path is reused on a resumed run if it
            // passes the checks below.
            var breakdown = transaction.FindScopeBreakdown(relative);
            if (breakdown is not null) RepairPricingBasis(transaction, scope.State, scope.Path, basisPath, token);
            if (breakdown is null || breakdown.ArtifactVersion != 5
                || !transaction.Valid(scope.Path) || !transaction.Valid(basisPath))
            {
                transaction.Prepare(scope.Path);
                transaction.Prepare(basisPath);
                // Rewriting a scope workbook invalidates dependent BOQs, because their links point
                // at these cells.
                transaction.InvalidateDependentBoqs();
                if (useCustom)
                {
                    // Template scopes embed only the source files of their own projection, not
                    // every source BOQ.
                    var custom = await _customTemplates!.ExportAsync(selection!.TemplateId!.Value, scope.State, scope.Path, token);
                    var boqEmbedding = CompanyBoqTabEmbedder.Append(scope.Path, scope.State, scope.Files, custom.RateTargets, token);
                    warnings.Add(boqEmbedding.Summary);
                    var targets = custom.RateTargets.ToDictionary(pair => pair.Key, pair =>
                    {
                        var ids = new string(pair.Value.CellReference.SkipWhile(char.IsLetter).ToArray());
                        return new BreakdownRateTarget(pair.Value.SheetName, int.Parse(ids, CultureInfo.InvariantCulture), pair.Value.CellReference, pair.Value.Discipline, pair.Value.CachedRate);
                    }); breakdown = new(scope.Path, string.Empty, 0, [], [], targets) { PricingBasisWorkbook = basisPath, ArtifactVersion = 5 };
                    warnings.AddRange(custom.Warnings);
                }
                else breakdown = await Task.Run(() => _reports.ExportBreakdown(scope.State, scope.Path, null, null, false, token, true), token);
                // The pair is validated and recorded per scope, so a retry can skip scopes that
                // were finished.
                BreakdownWorkbookArtifacts.Validate(scope.Path, basisPath);
                transaction.RecordScopeBreakdown(scope.Path, basisPath, breakdown);
            }
            // Example: an item cached at 120.50 in one scope and 118 in another throws; equal
            // rates, or a rate in only one scope, pass.
            foreach (var target in breakdown.RateTargets.Where(pair => pair.Value.CachedRate.HasValue))
            {
                var rate = target.Value.CachedRate!.Value;
                if (rates.TryGetValue(target.Key, out var existing) && existing != rate)
                    throw new InvalidDataException("One shared pricing item resolved to different rates across source groups.");
                rates[target.Key] = rate;
            }
            // Generated pricing is applied to the scope's own snapshot items before that scope's
            // linked cells are mapped.
            if (breakdown.GeneratedPricing.Count > 0)
                foreach (var item in scope.State.MechanicalItems.Concat(scope.State.ElectricalItems))
                    if (breakdown.GeneratedPricing.TryGetValue(item.Id, out var pricing)) pricing.Apply(item);
            outputs.Add(new(scope.FolderName, scope.Path, basisPath, RequiredBreakdownSheets(scope.State), LinkedExportMapping.Breakdown(scope.State, breakdown.RateTargets), breakdown));
        }
        // Every group can yield nothing, for instance when groups is empty, so an empty result
        // stops the export here.
        if (outputs.Count == 0)
            throw new InvalidOperationException("No active source group is eligible for export.");
        transaction.Save();
        return outputs;

        // Splits 0–100 of the surrounding progress range evenly between groups (four groups gives
        // 25 points each) and then evenly between the volumes of a group.
        IEnumerable<(string FolderName, string Path, ProjectState State, string[] Files, double Start, double End)> PlanScopes()
        {
            for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var group = groups[groupIndex];
                var groupStart = 100d * groupIndex / groups.Count;
                var groupSpan = 100d / groups.Count;
                token.ThrowIfCancellationRequested();
                // Selected items are deduplicated and put back in project order by index; a
                // partition id with no items adds nothing.
                var selectedItems = combined ? items :
                    [.. group.SourcePartitionIds.SelectMany(id => partitionRows![id]).Distinct().Order().Select(index => items[index])];
                var projection = ProjectSaveSnapshot.Volume(state, selectedItems);
                // Template scopes get a plain capture; standard scopes get a pricing-group
                // capture.
                projection = useCustom ? ProjectSaveSnapshot.Capture(projection, false, false, token)
                    : ProjectSaveSnapshot.CapturePricingGroup(projection, token);
                // Partition eligibility is narrowed to the group's own partitions except in
                // COMBINED mode.
                if (groups.Count != 1 || group.Id != "COMBINED")
                    SourcePartitionRegistry.ApplyReconciledGroupEligibility(
                        projection, (IReadOnlySet<string>)group.SourcePartitionIds.ToHashSet(StringComparer.Ordinal));
                // Only source files that still exist are passed on for template BOQ embedding.
                var files = projection.MechanicalItems.Concat(projection.ElectricalItems)
                    .SelectMany(item => item.SourceOccurrences).Select(source => Path.GetFullPath(source.SourceFile))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToArray();
                // A PACKAGE- group gets "Name - Price Breakdown", plus "-" and the last eight
                // characters of its id when another package group has the same sanitized name. Any
                // other group gets "Name-" followed by its id.
                var folderName = SafeProjectName(group.Name) + (group.Id.StartsWith("PACKAGE-", StringComparison.Ordinal)
                    ? " - Price Breakdown" + (packageFolderNames[SafeProjectName(group.Name)] > 1 ? "-" + group.Id[^8..] : "")
                    : "-" + group.Id);
                var itemCount = projection.MechanicalItems.Count + projection.ElectricalItems.Count;
                // Template scopes are never split; standard scopes use the transaction's capacity
                // for their template.
                var capacity = useCustom ? int.MaxValue : transaction.VolumeCapacity(Template2WorkbookExporter.Selected(projection));
                if (useCustom || itemCount <= capacity)
                {
                    var path = Path.Combine(priceBreakdownFolder, folderName, projectName + " - Price Breakdown" + extension);
                    yield return (folderName, path, projection, files, groupStart, groupStart + groupSpan);
                    continue;
                }
                // Items are taken in breakdown family order, mechanical then electrical, so each
                // volume holds whole runs of that order.
                var volume = 0;
                var uniqueItems = BreakdownPackagePresentation.ExportFamilies(
                    CanonicalBreakdownOrganization.Bind(projection, MepDiscipline.Mechanical, projection.MechanicalItems, false), projection)
                    .Concat(BreakdownPackagePresentation.ExportFamilies(
                    CanonicalBreakdownOrganization.Bind(projection, MepDiscipline.Electrical, projection.ElectricalItems, false), projection))
                    .SelectMany(f => f.Items).ToArray();
                // Splitting stops unless the family listing contains every item exactly once.
                if (uniqueItems.Length != itemCount || uniqueItems.Select(i => i.Id).Distinct().Count() != itemCount)
                    throw new InvalidDataException("Cannot split this pricing package without preserving every item identity.");
                // Example: 12,000 items with capacity 5,000 give volumes of 5,000, 5,000 and
                // 2,000. volumeStages is 3, so volume 2 covers the middle third of the group's
                // progress span.
                foreach (var chunk in uniqueItems.Chunk(capacity))
                {
                    token.ThrowIfCancellationRequested();
                    var volumeState = ProjectSaveSnapshot.Volume(projection, chunk);
                    // Labels are "Volume 001", "Volume 002", or the Arabic word with the same
                    // three-digit number.
                    var volumeLabel = (state.QsProfile.Language == "ar" ? "جزء " : "Volume ") + (++volume).ToString("D3", CultureInfo.InvariantCulture);
                    var volumeFolder = Path.Combine(folderName, volumeLabel);
                    var volumePath = Path.Combine(priceBreakdownFolder, volumeFolder, projectName + " - Price Breakdown - " + volumeLabel + extension);
                    var volumeStages = (int)Math.Ceiling(itemCount / (double)capacity);
                    yield return (volumeFolder, volumePath, volumeState, files, groupStart + groupSpan * (volume - 1) / volumeStages,
                        groupStart + groupSpan * volume / volumeStages);
                }
            }
        }
    }
    /// <summary>
    /// One scope's folder, Breakdown path, basis workbook, required sheets, linked cells and writer
    /// result, used for linking, validation and registration.
    /// </summary>
    private sealed record ScopeOutput(string FolderName, string Path, string BasisPath, string[] RequiredSheets, List<LinkedExportCell> Cells, BreakdownExportResult Breakdown);

    /// <summary>
    /// Calls the callback directly on the reporting thread, so the running byte total in
    /// CopyCategoryAsync adds up each reported value without going through a synchronization
    /// context.
    /// </summary>
    private sealed class ByteProgress : IProgress<long>
    {
        private readonly Action<long> _report;
        public ByteProgress(Action<long> report) => _report = report;
        public void Report(long value) => _report(value);
    }
}
