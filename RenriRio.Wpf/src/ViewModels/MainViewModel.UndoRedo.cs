/*
 * Undoes and redoes breakdown edit transactions held in two list stacks, saving project state for
 * kinds that change the persisted project and re-running the transaction in the other direction if
 * that save throws. Also replaces custom breakdown templates and rebuilds the placement plan when
 * the replaced template is the active one. Finally, it saves a single-item or shared price
 * analysis against a reviewed fingerprint, rolls back item edits and analysis lists if any step
 * fails, and then persists the state and the project index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
namespace RenriRio.Wpf.ViewModels;
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Takes the newest transaction from the end of the undo list and applies it with true; the
    /// catch below applies it with false, as redo does, so the two flags run a transaction in
    /// opposite directions.
    /// </summary>
    private async Task UndoBreakdownChangeAsync()
    {
        // An empty undo list is a silent no-op: no status, progress or history notification
        // changes.
        if (_undoBreakdownEdits.Count == 0)
        {
            return;
        }
        BreakdownEditTransaction transaction = _undoBreakdownEdits[^1];
        ApplyBreakdownTransaction(transaction, true);
        // ValueChanged and PresentationOrdered edits are not saved here; every other kind,
        // including kinds not named in the switches below, triggers SaveStateAsync.
        bool persistedProjectChange = transaction.Kind is not BreakdownEditKind.ValueChanged and not BreakdownEditKind.PresentationOrdered;
        if (persistedProjectChange)
        {
            try
            {
                await SaveStateAsync();
            }
            catch
            {
                // Re-applies the transaction forward so memory matches what was last saved, then
                // rethrows; both lists stay untouched, so the same undo can be retried.
                ApplyBreakdownTransaction(transaction, false);
                throw;
            }
        }
        // The transaction moves to the redo stack only after the save, so a failed save leaves it
        // on the undo stack with its reversal withdrawn from memory.
        _undoBreakdownEdits.RemoveAt(_undoBreakdownEdits.Count - 1);
        _redoBreakdownEdits.Add(transaction);
        // The default arm covers every kind not listed, such as manual breakdown item actions.
        Status = transaction.Kind switch
        {
            BreakdownEditKind.Deleted => "Breakdown row deletion undone",
            BreakdownEditKind.Combined => "Combined pricing action undone",
            BreakdownEditKind.ValueChanged => "Breakdown value change undone",
            BreakdownEditKind.EngineeringChanged => "Engineer decision undone",
            BreakdownEditKind.DisciplineTransferred => "Discipline transfer undone",
            BreakdownEditKind.AnalysisChanged => "Price Analysis change undone",
            BreakdownEditKind.TenderChanged => "Tender edit undone",
            BreakdownEditKind.PresentationOrdered => "Breakdown order undone",
            _ => "Manual breakdown item undone"
        };
        // Counts affected rows for the message. For example, a Combined transaction with groups of
        // 3 and 2 members reports 5; a null edit or transfer list reports 0; the default uses
        // ManualManagement's AffectedIds when ManualManagement is present, otherwise Items.Count.
        var impact = transaction.Kind switch
        {
            BreakdownEditKind.ValueChanged => transaction.ValueEdits?.Count ?? 0,
            BreakdownEditKind.DisciplineTransferred => transaction.DisciplineTransfer?.Count ?? 0,
            BreakdownEditKind.Combined => transaction.PricingCombination?.Groups.Sum(group => group.Members.Count) ?? 0,
            BreakdownEditKind.PresentationOrdered => 1,
            _ => transaction.ManualManagement?.AffectedIds.Length ?? transaction.Items.Count
        };
        // N0 formats the count as a whole number with group separators, such as 1,234 in an
        // English culture.
        ProgressDetail = $"Undo completed for {impact:N0} {transaction.Discipline} breakdown change(s). Source BOQs were not changed.";
        // Raised after both lists change, so anything bound to the undo and redo availability sees
        // the new counts.
        RaiseBreakdownHistoryState();
    }
    /// <summary>
    /// Mirrors UndoBreakdownChangeAsync with the direction flags swapped: false applies the
    /// transaction, and true in the catch reverses it.
    /// </summary>
    private async Task RedoBreakdownChangeAsync()
    {
        if (_redoBreakdownEdits.Count == 0)
        {
            return;
        }
        BreakdownEditTransaction transaction = _redoBreakdownEdits[^1];
        ApplyBreakdownTransaction(transaction, false);
        bool persistedProjectChange = transaction.Kind is not BreakdownEditKind.ValueChanged and not BreakdownEditKind.PresentationOrdered;
        if (persistedProjectChange)
        {
            try
            {
                await SaveStateAsync();
            }
            catch
            {
                // Reverses the reapplied transaction so memory matches the saved state, then
                // rethrows with the redo list unchanged.
                ApplyBreakdownTransaction(transaction, true);
                throw;
            }
        }
        // As in undo, the transaction moves between lists only after any required save succeeds.
        _redoBreakdownEdits.RemoveAt(_redoBreakdownEdits.Count - 1);
        _undoBreakdownEdits.Add(transaction);
        Status = transaction.Kind switch
        {
            BreakdownEditKind.Deleted => "Breakdown row deletion reapplied",
            BreakdownEditKind.Combined => "Combined pricing action reapplied",
            BreakdownEditKind.ValueChanged => "Breakdown value change reapplied",
            BreakdownEditKind.EngineeringChanged => "Engineer decision reapplied",
            BreakdownEditKind.DisciplineTransferred => "Discipline transfer reapplied",
            BreakdownEditKind.AnalysisChanged => "Price Analysis change reapplied",
            BreakdownEditKind.TenderChanged => "Tender edit reapplied",
            BreakdownEditKind.PresentationOrdered => "Breakdown order reapplied",
            _ => "Manual breakdown item restored"
        };
        var impact = transaction.Kind switch
        {
            BreakdownEditKind.ValueChanged => transaction.ValueEdits?.Count ?? 0,
            BreakdownEditKind.DisciplineTransferred => transaction.DisciplineTransfer?.Count ?? 0,
            BreakdownEditKind.Combined => transaction.PricingCombination?.Groups.Sum(group => group.Members.Count) ?? 0,
            BreakdownEditKind.PresentationOrdered => 1,
            _ => transaction.ManualManagement?.AffectedIds.Length ?? transaction.Items.Count
        };
        // The impact count uses the same rules as undo, so an undo and redo of one transaction
        // report the same number.
        ProgressDetail = $"Redo completed for {impact:N0} {transaction.Discipline} breakdown change(s). Source BOQs were not changed.";
        RaiseBreakdownHistoryState();
    }
    /// <summary>
    /// Acts only when id is the active template. It always clears the placement plan and saves, but
    /// rebuilds the plan only when the loaded template's mapping is ready, so an unready or missing
    /// template is saved with a null plan.
    /// </summary>
    private async Task ReplaceCustomBreakdownTemplateAsync(Guid id)
    {
        CustomBreakdownTemplateSelection? active = State.CustomBreakdownTemplate;
        if (active?.TemplateId is Guid activeId && activeId == id)
        {
            State.CustomBreakdownTemplate.PlacementPlan = null;
            // FirstOrDefault yields null for an unknown id, and null == true is false, so
            // preparation is skipped.
            if (CustomBreakdownTemplates.FirstOrDefault(template => template.Id == id)?.Mapping.IsReady == true)
            {
                await _customTemplates.PreparePlacementAsync(id, State);
            }
            await SaveStateAsync();
        }
    }
    internal async Task<CustomTemplateCheckResult> ReplaceCustomBreakdownTemplateAsync(Guid id, string path, CancellationToken cancellationToken = default)
    {
        // Both access checks run before the template file is touched, so a refused caller changes
        // nothing.
        RequireProductiveAccess(); RequireCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.CompanyTemplate);
        CustomTemplateCheckResult installResult = await _customTemplates.ReplaceAsync(id, path, cancellationToken);
        // Refreshes the template list before the result is checked, so CustomBreakdownTemplates
        // reflects the replacement that was just installed.
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        if (!installResult.Ready)
        {
            CustomBreakdownTemplateSelection? active = State.CustomBreakdownTemplate;
            if (active?.TemplateId is Guid activeId && activeId == id)
            {
                // A failed replacement of the active template sets pricing authority back to the
                // built-in breakdown.
                BreakdownAuthority = BreakdownPricingAuthority.RalviNoStandard;
            }
        }
        if (installResult.Ready && State.CustomBreakdownTemplate?.TemplateId is Guid replacedId && replacedId == id)
        {
            // A replacement preserves placement-mapping rows so the engineer
            // can migrate visibly. It still cannot select a different asset.
            State.CustomBreakdownTemplate.PlacementPlan = null;
            await _customTemplates.PreparePlacementAsync(id, State, cancellationToken);
        }
        // Runs on both the ready and the failed paths, so a fallback of BreakdownAuthority is
        // saved too.
        await SaveStateAsync();
        return installResult;
    }
    private async Task<ProjectAnalysisInstance> SaveSharedAnalysisCoreAsync(
        BoqItem item,
        bool localException,
        AnalysisItemEdit? edit,
        string originalFingerprint,
        bool reset,
        ProjectAnalysisInstance draft,
        ProjectAnalysisOverride inputs,
        AnalysisTemplateVersion template,
        string confirmedFingerprint)
    {
        // Pricing save is a single mutation. Guard it again here so an old
        // automation entry point cannot reset/edit an imported source revision.
        RequireProductiveAccess();
        // The item must be the same object held in the index, not just one with the same Id, so a
        // stale copy from before a reload is rejected.
        if (!_breakdownItemIndex.TryGetValue(item.Id, out BoqItem? current) || !ReferenceEquals(current, item))
        {
            throw new InvalidOperationException("The selected project item changed.");
        }
        // State is synced before the snapshots so that rollback returns to the synced lists.
        SyncState();
        ProjectState projectState = State;
        // Copies of the three lists are kept so the catch can swap them back wholesale; the
        // objects inside them are not copied.
        List<ProjectAnalysisInstance> previousAnalyses = projectState.QsAnalyses.ToList();
        List<AnalysisAuditRecord> previousAudit = projectState.QsAnalysisAudit.ToList();
        List<ProjectAnalysisDraft> previousDrafts = projectState.QsAnalysisDrafts.ToList();
        // SingleOrDefault throws if two analyses claim this item; this happens before the try,
        // where nothing has been changed yet.
        ProjectAnalysisInstance? existing = previousAnalyses.SingleOrDefault(instance => instance.SourceBoqIds.Contains(item.Id));
        // Shared only when the caller did not ask for a local exception and the existing analysis
        // spans more than one source item; for example, an analysis over three BOQ ids makes all
        // three affected.
        bool shared = !localException && existing?.SourceBoqIds is { Count: > 1 };
        List<Guid> jointSourceIds = shared ? existing!.SourceBoqIds! : [item.Id];
        BoqItem[] affected = jointSourceIds
            .Select(id => _breakdownItemIndex.TryGetValue(id, out BoqItem? found) ? found : null)
            .ToArray()!;
        // Captures each affected item's tender state before any edit, both for rollback and for
        // the before side of the recorded change.
        Dictionary<Guid, TenderItemEditState> before = affected.ToDictionary(boq => boq.Id, TenderItemEditState.Capture);
        // The edit is refused if the item no longer matches the fingerprint taken when editing
        // began, so concurrent changes are not overwritten.
        if (edit is not null && AnalysisItemEdit.Fingerprint(item) != originalFingerprint)
        {
            throw new InvalidOperationException("The item changed while editing. Reopen Unite Rate Builder.");
        }

        ProjectAnalysisInstance instance;
        try
        {
            // Applied inside the try so a later failure restores the item through the captured
            // before state.
            edit?.Apply(item);
            // A reset prices with the draft's project defaults instead of the caller's inputs.
            ProjectAnalysisOverride effectiveInputs = reset ? draft.ProjectDefaults : inputs;
            // Exactly one of joint and approval is non-null, selected by shared.
            SharedAnalysisPreview? joint = shared
                ? SharedAnalysisApproval.Preview(projectState, item, draft, template, effectiveInputs)
                : null;
            AnalysisApprovalPreview? approval = shared
                ? null
                : AnalysisApproval.Preview(projectState, item, draft, template, effectiveInputs);
            if (joint is not null)
            {
                if (!joint.CanApply || joint.Fingerprint != confirmedFingerprint)
                {
                    throw new InvalidOperationException("Review and approve the current price changes for every shared item before Apply.");
                }
            }
            else
            {
                AnalysisApproval.Validate(approval!, confirmedFingerprint);
            }

            // The ordinal "dynamic:" prefix on the template's source hash chooses which service
            // writes the analysis instance into the project state.
            instance = template.SourceHash.StartsWith("dynamic:", StringComparison.Ordinal)
                ? DynamicAnalysisOverrides.Save(projectState, item, draft, template, effectiveInputs, Environment.UserName, shared)
                : QsProjectAnalysisService.Save(projectState, item, draft, template, effectiveInputs, Environment.UserName, shared);
            // Calculated once from the saved overrides and reused for every affected member.
            var calculation = QsAnalysisCalculator.Calculate(template, instance.Overrides);
            foreach (BoqItem member in affected)
            {
                // Each member is previewed again against the saved instance; its proposed rate
                // must equal the rate that was reviewed, taken from that member's entry in the
                // joint preview or from the single approval.
                AnalysisApprovalPreview memberPreview = AnalysisApproval.Preview(projectState, member, instance, template, instance.Overrides);
                AnalysisApprovalPreview expected = joint?.Items.Single(preview => preview.Item1.Id == member.Id).Item2 ?? approval!;
                if (!memberPreview.CanApply || memberPreview.ProposedRate != expected.ProposedRate)
                {
                    throw new InvalidOperationException("Effective project rules changed the reviewed analysis; no price was applied. Review the proposal again.");
                }
                QsCostApplication.Apply(member, instance, template, calculation);
            }
            Guid[] changedSourceIds = affected.Select(boq => boq.Id).ToArray();
            // Drafts for every priced item are discarded because the saved analysis replaces them.
            projectState.QsAnalysisDrafts.RemoveAll(saved => changedSourceIds.Contains(saved.ItemId));
            // Records each item's before and after tender state together with the analyses that
            // touched the changed ids before and after the save, labelled as a reset or an apply.
            CommitTenderChanges(
                affected.Select(boq => new TenderItemChange(boq, before[boq.Id], TenderItemEditState.Capture(boq))).ToArray(),
                reset ? "Reset project analysis" : "Apply project analysis",
                qsAnalysis: new QsAnalysisEditChange(
                    item.Id,
                    previousAnalyses.Where(saved => saved.SourceBoqIds.Any(changedSourceIds.Contains)).ToArray(),
                    projectState.QsAnalyses.Where(saved => saved.SourceBoqIds.Any(changedSourceIds.Contains)).ToArray(),
                    changedSourceIds));
        }
        catch
        {
            // Restores every affected item and puts back the three original lists, then rethrows.
            foreach (BoqItem boq in affected) before[boq.Id].Restore(boq);
            projectState.QsAnalyses = previousAnalyses;
            projectState.QsAnalysisAudit = previousAudit;
            projectState.QsAnalysisDrafts = previousDrafts;
            throw;
        }
        // Runs outside the try, so the catch above does not cover the state save or the index
        // update that follows it.
        await SaveStateAsync();
        // Loads the analysis index and writes this project's entries to its database after the
        // project state is saved.
        QsAnalysisIndex index = await QsAnalysisRuntime.LoadAsync();
        await index.Database.SaveProjectIndexAsync(projectState);
        // Returns the instance created by the chosen save service.
        return instance;
    }
}
