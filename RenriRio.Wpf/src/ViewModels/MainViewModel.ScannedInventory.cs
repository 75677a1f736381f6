/*
 * Rebuilds one MEP discipline's items from the accepted scan candidates and commits the result
 * under a processing lease. Each accepted workbook is re-read, re-extracted and optionally
 * enriched. The results go through production integration and are narrowed to the selected
 * discipline. That discipline's items are then aligned with its existing items, priced,
 * consolidated into canonical items and turned into a breakdown tree. The work runs on a captured
 * inventory, and State is replaced only after CommitImportAsync returns. The lease is completed
 * only when the commit carried real source occurrences; it is aborted otherwise, or when anything
 * throws before that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Import;
namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Any failure, including a workbook that cannot be re-read, goes to the caller after the lease
    /// is aborted. The other discipline's existing items are carried into the staged state as they
    /// are.
    /// </summary>
    private async Task RebuildScannedInventoryAsync(MepDiscipline discipline, CancellationToken token)
    {
        // Only candidates whose classification is accepted take part. The same array drives the
        // scan result, the re-read loop, the rebuilt-source set and the audit's file count.
        var acceptedCandidates = Candidates.Where(candidate =>
            candidate.Classification.IsAccepted).ToArray();
        // A synthetic scan result built from the accepted candidates is offered to
        // TryBeginProcessingAsync. A tender summary is attached only when a confirmed tender
        // context exists, and it reuses that context's fingerprint.
        var (started, processingLease) = await TryBeginProcessingAsync(new PackageScanResult(
            Guid.NewGuid(),
            State.ProjectName,
            State.RootFolder,
            State.PackageMode,
            DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow,
            0,
            acceptedCandidates.Length,
            false,
            acceptedCandidates)
        {
            TenderSummary = State.ConfirmedTenderContext is { } priorTender
                ? new TenderSourceSummary(priorTender.SourceFingerprint, acceptedCandidates.Length, 0, string.Empty)
                : null
        }, token);
        // When processing could not begin, the method returns without touching State or any lease.
        if (!started) return;
        // Becomes true only after a commit that carried source occurrences; the catch handlers
        // check it so a verified commit is not aborted afterwards.
        var committed = false;
        try
        {
            SyncState(notifySummary: true);
            var original = State;
            var inventory = ExportWorkspaceInventory.Capture(original, includeUserReviewDecisions: true);
            var extractor = new BoqItemExtractor(_taxonomy);
            var batch = Guid.NewGuid();
            // One batch id tags this rebuild throughout: extraction, integration, review entries,
            // consolidation and the audit report.
            _activeImportSessionId = batch;
            var items = new List<BoqItem>();
            var captureReview = new List<UnclassifiedSourceItem>();
            var completeCaptures = new List<BoqCompleteCaptureAudit>();
            foreach (var candidate in acceptedCandidates)
            {
                var workbook = await _workbooks.ReadAsync(
                    candidate.File.FullPath,
                    token: token);
                // Throwing here, before any state change, leaves existing items and review entries
                // as they were, and the catch handler aborts the lease.
                if (!workbook.Succeeded)
                {
                    throw new InvalidDataException(
                        "Source workbook could not be re-read; existing items and review entries were preserved. " +
                        workbook.FailureReason);
                }
                var corrections = inventory.DisciplineCorrections.ToArray();
                // User-reviewed persistent discipline assignments are applied as evidence
                // while re-extracting the workbook, before canonical consolidation can
                // treat an unreviewed item as the final word.
                var overrideSources = inventory.MechanicalItems.Concat(inventory.ElectricalItems)
                    .Where(item => item.EngineeringOverrides.Count > 0).ToArray();
                // Extraction runs on the thread pool. The token given to Task.Run only prevents
                // the work from starting; it does not stop an extraction already running.
                var extracted = await Task.Run(() => extractor.ExtractWithAudit(
                        workbook, candidate.File, batch,
                        disciplineCorrections: corrections,
                        engineeringOverrideSources: overrideSources),
                    token);
                // Keep every imported occurrence and user intent. The deterministic
                // context clusterer below owns row/description/unit grouping. A
                // delayed semantic-queue update must never merge two specifications
                // merely because detached sources share an item number.
                ImportSemanticEvidence.RestoreUnchangedSources(
                    extracted.Items,
                    inventory.MechanicalItems.Concat(inventory.ElectricalItems));
                // Semantic enrichment is optional; without a semantic context the extracted items
                // go forward unchanged.
                if (_semanticContext is { } semanticContext)
                    await semanticContext.EnrichAsync(
                        extracted.Items,
                        workbook,
                        token,
                        inventory.MechanicalItems.Concat(inventory.ElectricalItems));
                items.AddRange(extracted.Items);
                captureReview.AddRange(extracted.NeedsReviewItems ?? []);
                if (extracted.CompleteCapture is { } completeCapture)
                    completeCaptures.Add(completeCapture);
            }
            // The integration root falls back from the original project root, to the root folder,
            // to the first accepted file's directory, and finally to the current directory. With
            // both roots empty and a first file at C:\jobs\a.xlsx, the root is C:\jobs. With no
            // accepted candidates, GetDirectoryName(null) yields null and the current directory is
            // used.
            var integrationRoot = inventory.OriginalProjectRoot.Length > 0
                ? inventory.OriginalProjectRoot
                : inventory.RootFolder.Length > 0
                    ? inventory.RootFolder
                    : Path.GetDirectoryName(
                        acceptedCandidates.FirstOrDefault()?.File.FullPath) ??
                      Environment.CurrentDirectory;
            var mepIntegration = await Task.Run(() => MepProductionIntegrator.Apply(
                items,
                batch,
                integrationRoot), token);
            // Routing is validated against all integrated items and review entries, before the
            // list is narrowed to one discipline.
            foreach (var completeCapture in completeCaptures)
                completeCapture.ValidateRouting(
                    mepIntegration.ValidatedItems,
                    captureReview.Concat(mepIntegration.ReviewItems));

            // From here on only the selected discipline's items are carried; the other
            // discipline's integrated items are used only in the review step further down.
            items = [.. mepIntegration.ValidatedItems.Where(item => item.Discipline == discipline)];
            // The existing items of the selected discipline seed alignment, equivalence resolution
            // and consolidation.
            var genericSeed = discipline == MepDiscipline.Mechanical
                ? inventory.MechanicalItems : inventory.ElectricalItems;
            GenericBoqReuse.Align(items, genericSeed);
            // Without a semantic context a default resolver is used, so equivalence resolution
            // always runs.
            await (_semanticContext is { } resolutionServices
                ? resolutionServices.Equivalence.ResolveAsync(items, genericSeed, token)
                : new BoqEquivalenceResolver().ResolveAsync(items, genericSeed, token));
            var identityReview = new List<UnclassifiedSourceItem>();
            // Items the automation configuration routes to review are collected in identityReview,
            // which is appended to the unclassified list near the end.
            AutomationScopeRouter.RouteToReview(items, identityReview, inventory.AutomationConfiguration, batch, null);
            // The selected discipline's pricing defaults are applied to each item before
            // consolidation.
            foreach (var item in items)
                (discipline == MepDiscipline.Mechanical
                    ? inventory.MechanicalPricingDefaults
                    : inventory.ElectricalPricingDefaults).ApplyTo(item);
            // Reconciles the new items against the existing seed, replacing semantic evidence; the
            // result later replaces the discipline's item list in the inventory.
            var consolidated = CanonicalItemConsolidator.ReconcileForDiscipline(
                discipline,
                genericSeed,
                items,
                recognizableRowIds: null,
                replaceSemanticEvidence: true,
                importSessionId: batch);
            await (_semanticContext?.Hierarchy
                ?? new BreakdownHierarchyPlanner(null)).PrepareAsync(consolidated, token);
            // Pairs the new consolidated list with the other discipline's existing items; this
            // staged state feeds both the destination row set and the tree build.
            var stagedTreeState = new ProjectState
            {
                MechanicalItems = discipline == MepDiscipline.Mechanical ? consolidated : inventory.MechanicalItems,
                ElectricalItems = discipline == MepDiscipline.Electrical ? consolidated : inventory.ElectricalItems,
                ConfirmedTenderContext = inventory.ConfirmedTenderContext
            };
            var stagedDestinations = stagedTreeState.MechanicalItems.Concat(stagedTreeState.ElectricalItems).ToArray();
            // Tuples compare by value, so a row counts as landed when any staged item has an
            // occurrence with the same file, sheet and row. For example, when rebuilding
            // Mechanical stages an occurrence at (a.xlsx, Sheet1, 12), an Electrical integrated
            // item from that same row is not sent to review.
            var destinationRows = stagedDestinations.SelectMany(item => item.SourceOccurrences)
                .Select(source => (source.SourceFile, source.SourceSheet, source.SourceRow)).ToHashSet();
            // Preserve the other discipline boundaries that matched this file before
            // replacing the selected discipline's rows with the new canonical output.
            foreach (var priorDestinationItem in mepIntegration.ValidatedItems.Where(item => item.Discipline != discipline))
            {
                // Only rows of other-discipline items that no staged item covers become review
                // entries.
                foreach (var source in priorDestinationItem.SourceOccurrences.Where(source =>
                    !destinationRows.Contains((source.SourceFile, source.SourceSheet, source.SourceRow))))
                {
                    captureReview.Add(new UnclassifiedSourceItem(
                        source.SourceFile, source.SourceRelativePath, source.SourceSheet,
                        source.SourceRow, source.ItemNumber, source.OriginalDescription, source.OriginalUnit,
                        source.Quantity,
                        "Captured outside the selected rebuild discipline; retained for review.",
                        batch, priorDestinationItem.Discipline, priorDestinationItem.ClassificationConfidence,
                        "", "", "", batch));
                }
            }
            // Classified audit rows whose source row does not land in any staged destination are
            // reset to an unknown output route with a review note, so the audit keeps the row
            // without claiming where it was routed.
            completeCaptures = completeCaptures.Select(audit => audit.WithSourceRows(audit.Rows.Select(row =>
                row.Status == SourceCaptureStatus.Classified &&
                !destinationRows.Contains((row.SourceFile, row.SourceSheet, row.SourceRow))
                    ? row with
                    {
                        OutputRoute = CaptureOutputRoute.Unknown,
                        ReviewDetail =
                            "Import audit preserved, but this original BoQ row outside the selected rebuild discipline needs explicit routing."
                    }
                    : row))).ToList();
            // The tree is built from the staged state, because the inventory's item lists are not
            // updated until after this line.
            var cluster = await Task.Run(() => BreakdownTreeBuilder.Build(stagedTreeState), token);
            // Checked after the tree build and before the first assignment to the inventory, so a
            // late cancellation leaves the inventory's item lists untouched.
            token.ThrowIfCancellationRequested();
            if (discipline == MepDiscipline.Mechanical) inventory.MechanicalItems = consolidated;
            else inventory.ElectricalItems = consolidated;
            inventory.BreakdownTree = cluster;
            var rebuiltSources = acceptedCandidates.Select(candidate => candidate.File.FullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Paths match case-insensitively. Only ManualRouteRequired entries from the rebuilt
            // files are dropped; entries of other categories or other files stay, and the fresh
            // review lists are appended after them.
            inventory.UnclassifiedItems.RemoveAll(entry =>
                rebuiltSources.Contains(entry.SourceFile) &&
                entry.Category == SourceReviewCategory.ManualRouteRequired);
            inventory.UnclassifiedItems.AddRange(mepIntegration.ReviewItems);
            inventory.UnclassifiedItems.AddRange(captureReview);
            inventory.UnclassifiedItems.AddRange(identityReview);
            // The audit sums per-capture figures (distinct source sheet ids, scanned blocks,
            // candidates linked to a BoQ item, unsafe-missing rows and ambiguous items) alongside
            // the consolidated item count.
            inventory.ImportAudits.Add(new ImportAuditReport(
                batch,
                DateTimeOffset.UtcNow,
                acceptedCandidates.Length,
                completeCaptures.Sum(audit => audit.Rows.Select(row => row.SourceSheetId).Distinct().Count()),
                completeCaptures.Sum(audit => audit.SourceBlocksScanned),
                completeCaptures.Sum(audit => audit.Candidates.Count(candidate => candidate.BoqItemId is not null)),
                completeCaptures.Sum(audit => audit.Candidates.Count(candidate => candidate.BoqItemId is not null)),
                consolidated.Count,
                0,
                completeCaptures.Sum(audit => audit.Rows.Count(row => row.Status == SourceCaptureStatus.UnsafeMissing)),
                completeCaptures.Sum(audit => audit.AmbiguousItems),
                0,
                "Rebuild capture reconciled",
                0,
                0,
                0,
                0,
                0,
                "",
                completeCaptures));
            // A commit counts as verified only when at least one candidate was accepted and the
            // consolidated list holds at least one source occurrence. Otherwise the commit still
            // runs, but without the lease.
            var hadVerifiedCommit = acceptedCandidates.Length > 0 &&
                CanonicalItemConsolidator.SourceCount(consolidated) > 0;
            var prepared = await PrepareImportedCollectionsAsync(inventory, token);
            await CommitImportAsync(
                original,
                inventory,
                prepared,
                hadVerifiedCommit ? processingLease : null,
                token);
            // Set right after the commit returns, so for a verified commit, later failures such as
            // in publishing no longer abort the lease.
            committed = hadVerifiedCommit;
            // State is replaced only once the commit has returned, and the breakdown collections
            // are then republished from it.
            State = inventory;
            PublishBreakdownCollections();
            if (hadVerifiedCommit)
            {
                // Completion and abort use CancellationToken.None, so the lease is settled even if
                // the rebuild token was cancelled in the meantime.
                if (processingLease is not null)
                    await processingLease.CompleteAsync(CancellationToken.None);
            }
            else if (processingLease is not null)
            {
                // An unverified commit aborts the lease with the not-cancelled flag.
                await processingLease.AbortAsync(false, CancellationToken.None);
            }
            QueueKnowledgeEnrichment(consolidated);
            Status = "Breakdown rebuilt";
            // For example, 48 source occurrences consolidated into 12 Mechanical items reads "48
            // source occurrences → 12 unique Mechanical items; …".
            ProgressDetail = $"{CanonicalItemConsolidator.SourceCount(consolidated):N0} source occurrences → {consolidated.Count:N0} unique {discipline} items; canonical IDs and existing pricing preserved.";
            ReportOperationProgress(Status, ProgressDetail, 100);
            // Navigation to the rebuilt discipline is raised last, after status and progress have
            // been reported.
            NavigationRequested?.Invoke(this, new NavigationRequestedEventArgs(discipline));
        }
        catch (OperationCanceledException)
        {
            // Before a verified commit, cancellation aborts the lease as cancelled and other
            // failures as failed. Both handlers rethrow, so the caller still sees the original
            // exception.
            if (!committed && processingLease is not null)
                await processingLease.AbortAsync(true, CancellationToken.None);
            throw;
        }
        catch (Exception)
        {
            if (!committed && processingLease is not null)
                await processingLease.AbortAsync(false, CancellationToken.None);
            throw;
        }
    }

}
