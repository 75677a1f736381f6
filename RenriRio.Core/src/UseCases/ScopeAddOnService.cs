/*
 * Records engineer decisions on a BOQ item's scope add-ons, adds manual scopes, prices accepted
 * scopes and checks cost components before they join the item's engineering analysis. Changes to
 * individual scope records go through Replace, which rebuilds the summary and review flag and
 * raises the scope-changed notification. Decide also moves the participation of cost components
 * tied to a scope, and ResetDecision runs Decide before clearing the current decision. Price hands
 * a component to EngineeringPriceAnalysisService.AddComponent, and the two Validate methods throw
 * on the first rule a component breaks. InvalidateDocument marks scopes stale when a source
 * document's fingerprint changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class ScopeAddOnService
{
    /// <summary>
    /// Stores the given state as-is; unlike Replace, it recomputes neither Summary nor NeedsReview.
    /// </summary>
    public static void ApplyState(BoqItem item, ScopeAddOnState state)
    {
        item.ScopeAddOns = state;
        item.NotifyScopeChanged();
    }

    public static void Decide(BoqItem item, string id, ScopeEngineerDecision decision, bool evidenceReviewed = false)
    {
        // A null quantity passes; only an explicit negative value is rejected.
        if (string.IsNullOrWhiteSpace(decision.Engineer) || string.IsNullOrWhiteSpace(decision.Reason) || decision.Quantity is < 0)
            throw new ArgumentException("An engineer, decision reason and non-negative quantity are required.");
        if (decision.Quantity.HasValue && string.IsNullOrWhiteSpace(decision.Unit)) throw new ArgumentException("An explicit quantity needs its unit.");
        // The pattern binds tighter than &&, so this reads as (status is one of these five) &&
        // Accepted; statuses outside the list, such as Included or Recommended, may be accepted.
        if (decision.Status is ScopeAddOnStatus.Review or ScopeAddOnStatus.ByOthers or ScopeAddOnStatus.CoveredElsewhere or ScopeAddOnStatus.Excluded or ScopeAddOnStatus.Rejected && decision.Accepted)
            throw new InvalidOperationException("Resolve the scope status before accepting it.");
        // Single throws when the id is absent or appears more than once.
        var scope = (item.ScopeAddOns ?? throw new InvalidOperationException("No scope record exists.")).Items.Single(scope => scope.Id == id);
        // A default timestamp is filled in so every history entry carries a time.
        if (decision.AtUtc == default) decision = decision with { AtUtc = DateTimeOffset.UtcNow };
        // History is appended to, never replaced; a stale flag is cleared only when the caller
        // says the evidence was reviewed, and a fresh scope never becomes stale here.
        var updated = scope with { Decision = decision, DecisionHistory = scope.DecisionHistory.Append(decision).ToArray(),
            EvidenceIsStale = scope.EvidenceIsStale && !evidenceReviewed };
        // The scope record is updated even when the item has no engineering analysis.
        Replace(item, updated);
        if (item.EngineeringAnalysis is { } analysis)
        {
            // An unresolved or rejected review cannot keep an old priced component alive.
            if (!updated.Accepted || updated.Status != ScopeAddOnStatus.Recommended)
            {
                // Maps the new status onto linked components, for example Excluded or Rejected
                // gives Excluded, and Recommended without acceptance falls to Draft; an accepted
                // Recommended decision skips this block and leaves components as they were.
                var participation = updated.Status switch
                {
                    ScopeAddOnStatus.Included => EngineeringCostParticipation.IncludedInBoq,
                    ScopeAddOnStatus.ByOthers => EngineeringCostParticipation.ByOthers,
                    ScopeAddOnStatus.CoveredElsewhere => EngineeringCostParticipation.CoveredElsewhere,
                    ScopeAddOnStatus.Excluded or ScopeAddOnStatus.Rejected => EngineeringCostParticipation.Excluded,
                    _ => EngineeringCostParticipation.Draft,
                };
                // Only components whose ScopeId equals this id are rewritten; all others are
                // copied through unchanged.
                item.EngineeringAnalysis = analysis with { Components = analysis.Components.Select(component =>
                    component.ScopeId == id ? component with { Participation = participation } : component).ToArray() };
            }
        }
        // Raised whether or not an analysis existed.
        item.NotifyEngineeringChanged();
    }

    public static ScopeAddOn AddManual(BoqItem item, string name, ScopeAddOnCategory category, string sourceNote, string engineer)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sourceNote) || string.IsNullOrWhiteSpace(engineer))
            throw new ArgumentException("Name, source note and engineer identity are required.");
        // Alias keys of the name are used both for the duplicate check and for the key choice
        // below.
        var aliases = ScopeAddOnRuleCatalog.ComponentKeys(name);
        var existing = item.ScopeAddOns?.Items ?? Array.Empty<ScopeAddOn>();
        // Rejects a match on any alias key, or on the display name after trimming and ignoring
        // case.
        if (existing.Any(scope => aliases.Contains(scope.ScopeKey) || scope.DisplayName.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("This scope already exists. Edit the existing record to keep a single component identity.");
        // Exactly one alias reuses that key, so the manual scope shares identity with it; zero or
        // several aliases give a random key, so each such call yields a new Id.
        var key = aliases.Count == 1 ? aliases[0] : "manual:" + Guid.NewGuid().ToString("N");
        // A manual scope starts as a Review suggestion with medium confidence and one
        // engineer-added evidence entry timestamped in round-trip "O" format.
        var scope = new ScopeAddOn
        {
            Id = ScopeAddOnEngine.Identity(item.Id, key),
            ScopeKey = key,
            ParentCanonicalItemId = item.Id,
            Name = name.Trim(),
            Category = category,
            IsManual = true,
            WorkStage = item.WorkStage,
            CommercialScope = item.Engineering?.CommercialScope ?? CommercialScope.Unknown,
            SuggestedStatus = ScopeAddOnStatus.Review,
            Confidence = EngineeringConfidenceLevel.Medium,
            Reason = sourceNote,
            Evidence = new EngineeringCollectionView<ScopeEvidence>(new ScopeEvidence(ScopeEvidenceSourceType.EngineerAdded, new EngineeringEvidenceReference(engineer, "", DateTimeOffset.UtcNow.ToString("O"), sourceNote, EngineeringEvidenceLevel.EngineerInput, 0.75, true, null, ""), sourceNote, 6))
        };
        // The Id is new, so Replace simply appends the record.
        Replace(item, scope);
        return scope;
    }

    public static void ResetDecision(BoqItem item, string id, string engineer)
    {
        var scope = (item.ScopeAddOns ?? throw new InvalidOperationException("No scope record exists.")).Items.Single(scope => scope.Id == id);
        // The reset decision is not accepted, so Decide moves linked components to the
        // participation of the suggested status, for example Recommended to Draft; passing false
        // keeps any stale flag.
        Decide(item, id, new ScopeEngineerDecision(scope.SuggestedStatus, false, null, null, null,
            "Reset to current evidence", "", false, false, engineer, DateTimeOffset.UtcNow), false);
        // Re-read because Decide stored a new record; the state cannot be null here, since the
        // lookup above succeeded.
        var reset = item.ScopeAddOns.Items.Single(scope => scope.Id == id);
        // Clears the current decision while the reset entry stays in DecisionHistory.
        Replace(item, reset with { Decision = null });
    }

    public static void Price(BoqItem item, string id, EngineeringCostKind kind, decimal quantity, string unit,
        decimal rate, EngineeringEvidenceReference rateSource, string engineer, string reason,
        bool replaceIncludedBaseRate = false)
    {
        // A missing state throws InvalidOperationException, while an unknown id makes Single
        // throw.
        var scope = item.ScopeAddOns?.Items.Single(value => value.Id == id) ?? throw new InvalidOperationException("No scope record exists.");
        // Pricing needs an accepted Included or Recommended decision (ScopeAddOn.Accepted).
        if (!scope.Accepted) throw new InvalidOperationException("Accept the scope decision before pricing it.");
        if (quantity < 0 || string.IsNullOrWhiteSpace(unit)) throw new ArgumentException("A non-negative physical quantity and unit are required.");
        // Included scope is priced inside the BOQ; any other accepted status is treated as
        // additional cost.
        var participation = scope.Status == ScopeAddOnStatus.Included ? EngineeringCostParticipation.IncludedInBoq : EngineeringCostParticipation.Additional;
        // ComponentId is derived from scope and kind, so pricing the same scope and kind again
        // produces the same component Id.
        EngineeringPriceAnalysisService.AddComponent(item, new EngineeringCostComponent
        {
            Id = ComponentId(id, kind), ScopeId = id, Name = scope.DisplayName, Kind = kind,
            Participation = participation, UsesAnalysisQuantity = false, FixedQuantity = quantity, Unit = unit, UnitRate = rate,
            QuantityBasis = scope.Basis.ToString(), AdditionalScopeReason = reason, PriceEvidence = rateSource,
            Engineer = engineer, ReplacesBaseRate = scope.Status == ScopeAddOnStatus.Included && replaceIncludedBaseRate
        });
    }

    /// <summary>
    /// Returns normally only when the component may replace a whole base cost category for an
    /// accepted, current Included scope.
    /// </summary>
    public static void ValidateIncludedReplacement(BoqItem item, EngineeringCostComponent component)
    {
        // An unknown ScopeId gives null and is rejected below; duplicate ids make SingleOrDefault
        // throw.
        var scope = item.ScopeAddOns?.Items.SingleOrDefault(value => value.Id == component.ScopeId);
        if (scope is null || scope.Status != ScopeAddOnStatus.Included || !scope.Accepted || scope.EvidenceIsStale)
            throw new InvalidOperationException("An accepted, current Included scope record is required to build a replacement cost breakdown.");
        if (string.IsNullOrWhiteSpace(component.AdditionalScopeReason))
            throw new InvalidOperationException("Record why the complete base cost category is being replaced. Include the main equipment/material in that replacement breakdown.");
        // Any known or possible coverage, or a commercial status of by-others, excluded or client
        // supply, counts as an ownership overlap.
        var overlap = scope.CoveredByItems.Count > 0 || scope.PossibleCoverageItems.Count > 0
            || item.Engineering?.CommercialStatus is CommercialStatus.ByOthers or CommercialStatus.Excluded or CommercialStatus.ClientSupply;
        if (overlap) throw new InvalidOperationException("Resolve scope ownership before replacing a cost category.");
        // A positive ToolsRate already prices tools through a factor.
        if (component.Kind == EngineeringCostKind.Tools && item.ToolsRate > 0)
            throw new InvalidOperationException("Tools are already covered by a cost factor.");
        var supplyOnly = item.Engineering?.CommercialScope is CommercialScope.SupplyOnly or CommercialScope.MaterialOnly;
        var installationOnly = item.Engineering?.CommercialScope is CommercialScope.InstallationOnly or CommercialScope.LabourOnly;
        // Commercial scope limits the kinds allowed: supply-only forbids labour, installation and
        // testing, and installation-only forbids material.
        if (supplyOnly && component.Kind is EngineeringCostKind.Labour or EngineeringCostKind.Installation or EngineeringCostKind.Testing)
            throw new InvalidOperationException("A supply-only item cannot include installation labour.");
        if (installationOnly && component.Kind == EngineeringCostKind.Material)
            throw new InvalidOperationException("An installation-only item cannot include supplied equipment/material.");
        // Multiple alternates are still allowed, but two enabled alternates of
        // the same component,kind must never be added together accidentally.
        var existing = item.EngineeringAnalysis?.Components ?? Array.Empty<EngineeringCostComponent>();
        // A different component of the same scope and kind that already replaces the base rate
        // conflicts, unless both are assembly details with different trimmed names; for example,
        // "Brackets" beside "Cable tray" passes, while "cable tray " beside "Cable tray" is
        // rejected.
        if (existing.Any(existing => existing.Id != component.Id && existing.ScopeId == component.ScopeId
            && existing.Kind == component.Kind && existing.ReplacesBaseRate
            && (!existing.IsAssemblyDetail || !component.IsAssemblyDetail || existing.Name.Trim().Equals(component.Name.Trim(), StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("This included component/category already exists. Update it instead.");
    }

    /// <summary>
    /// Checks a component priced as extra over the BOQ, throwing on the first rule it breaks.
    /// </summary>
    public static void ValidateAdditional(BoqItem item, EngineeringCostComponent component)
    {
        var supplyOnly = item.Engineering?.CommercialScope is CommercialScope.SupplyOnly or CommercialScope.MaterialOnly;
        if (supplyOnly && component.Kind is EngineeringCostKind.Labour or EngineeringCostKind.Installation or EngineeringCostKind.Testing)
            throw new InvalidOperationException("This is supply-only scope. Resolve the commercial scope before adding installation or testing labour.");
        var installationOnly = item.Engineering?.CommercialScope is CommercialScope.InstallationOnly or CommercialScope.LabourOnly;
        if (installationOnly && component.Kind == EngineeringCostKind.Material)
            throw new InvalidOperationException("This is installation/labour-only scope. Resolve the commercial scope before adding supplied equipment or material.");
        if (item.Engineering?.CommercialStatus is CommercialStatus.ByOthers or CommercialStatus.Excluded)
            throw new InvalidOperationException("The BOQ scope is excluded or by others.");
        // Under client supply, only labour-type kinds may be charged.
        if (item.Engineering?.CommercialStatus == CommercialStatus.ClientSupply && component.Kind is not (EngineeringCostKind.Labour
            or EngineeringCostKind.Installation or EngineeringCostKind.Testing or EngineeringCostKind.ServiceLabour or EngineeringCostKind.EngineerFieldLabour))
            throw new InvalidOperationException("Client-supplied equipment/material must not be charged again.");
        var keys = ScopeAddOnRuleCatalog.ComponentKeys(component.Name);
        var scopes = item.ScopeAddOns?.Items ?? Array.Empty<ScopeAddOn>();
        // An empty ScopeId means the component is unattached; a non-empty one must still exist in
        // the scope list.
        if (component.ScopeId.Length > 0 && !scopes.Any(scope => scope.Id == component.ScopeId))
            throw new InvalidOperationException("The attached scope identity is no longer available.");
        // Both the attached scope and any scope sharing an alias key with the component name must
        // be an accepted, current recommendation.
        foreach (var scope in scopes.Where(scope => scope.Id == component.ScopeId || keys.Contains(scope.ScopeKey)))
        {
            if (scope.EvidenceIsStale) throw new InvalidOperationException("Scope evidence changed. Review the current source before pricing.");
            if (scope.Status != ScopeAddOnStatus.Recommended || !scope.Accepted)
                throw new InvalidOperationException("Scope is included, covered, excluded or unresolved. Record an accepted recommendation before adding commercial cost.");
            // Any sign of existing responsibility needs ConfirmedAdditionalScope set to true; a
            // null decision fails.
            if ((scope.IncludedInBoq || scope.IncludedInSpecification || scope.PricingBlockReason.Length > 0
                    || scope.CoveredByItems.Count > 0 || scope.PossibleCoverageItems.Count > 0)
                && scope.Decision?.ConfirmedAdditionalScope != true)
                throw new InvalidOperationException("This scope overlaps existing responsibility. An explicit, reasoned additional-scope decision is required.");
        }
        // With no scope records at all, the engine is run fresh over an index built from this item
        // alone, and cost is refused when the wording already includes, excludes or covers a
        // matching key.
        if (scopes.Count == 0 && keys.Count > 0 && ScopeAddOnEngine.Evaluate(item, new ScopeCoverageIndex(new EngineeringCollectionView<BoqItem>(item)))
                .Items.Any(scope => keys.Contains(scope.ScopeKey) && scope.Status is ScopeAddOnStatus.Included or ScopeAddOnStatus.ByOthers or ScopeAddOnStatus.CoveredElsewhere))
            throw new InvalidOperationException("The BOQ wording already includes or excludes this component. Review its scope before adding cost.");
        if (component.Kind == EngineeringCostKind.Tools && item.ToolsRate > 0)
            throw new InvalidOperationException("Small tools are already covered by a cost factor. Resolve that overlap before adding a separate tools component.");
        // Two active duplicates can double-charge. A disabled or rejected
        // component can remain as a decision record.
        foreach (var existingComponent in item.EngineeringAnalysis?.Components ?? Array.Empty<EngineeringCostComponent>())
        {
            // Only other Additional components of the same kind can double-charge; everything else
            // is skipped.
            if (existingComponent.Id == component.Id || existingComponent.Participation != EngineeringCostParticipation.Additional
                || existingComponent.Kind != component.Kind) continue;
            // A duplicate is the same attached scope, a shared alias key compared ordinally, or
            // the same trimmed name ignoring case.
            if ((component.ScopeId.Length > 0 && existingComponent.ScopeId == component.ScopeId) || (keys.Intersect(
                    ScopeAddOnRuleCatalog.ComponentKeys(existingComponent.Name), StringComparer.Ordinal).Any()
                || component.Name.Trim().Equals(existingComponent.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("An accepted cost component already prices this scope/category. Update that component instead.");
        }
    }
    public static void InvalidateDocument(BoqItem item, string path, string fingerprint)
    {
        // Without scope state there is nothing to invalidate.
        var current = item.ScopeAddOns; if (current is null) return;
        // The changed flag is set inside the Select lambda; ToArray runs it immediately, so the
        // flag is final before it is read.
        var fullPath = Path.GetFullPath(path); bool changed = false;
        // Only evidence references still listed by the dependency index can make a scope stale.
        var dependencies = EngineeringDependencyIndex.ScopeReferences(item).ToHashSet();
        // A scope turns stale when one of its tracked, rooted evidence paths resolves to the same
        // full path, ignoring case, with a different fingerprint; an unchanged fingerprint or an
        // already stale scope is returned as-is.
        var items = current.Items.Select(scope =>
        {
            // Compare the complete source identity, not only the path.
            if (scope.EvidenceIsStale || !scope.Evidence.Any(source => dependencies.Contains(source.Reference)
                    && Path.IsPathRooted(source.Reference.DocumentPath)
                    && Path.GetFullPath(source.Reference.DocumentPath).Equals(fullPath, StringComparison.OrdinalIgnoreCase)
                    && source.Reference.DocumentFingerprint != fingerprint))
                return scope;
            changed = true;
            return scope with { EvidenceIsStale = true };
        }).ToArray();
        // No match means no rewrite and no notification.
        if (!changed) return;
        // Only Items and NeedsReview are rebuilt; Summary is carried over from the current state.
        item.ScopeAddOns = current with { Items = items, NeedsReview = items.Any(scope => scope.EvidenceIsStale) };
        item.NotifyScopeChanged();
    }
    /// <summary>
    /// Takes the first 16 bytes of SHA-256 over "scopeId|kind", using the enum name, so the same
    /// pair always gives the same Guid.
    /// </summary>
    private static Guid ComponentId(string scopeId, EngineeringCostKind kind) => new(SHA256.HashData(Encoding.UTF8.GetBytes(scopeId + "|" + kind))[..16]);
    /// <summary>
    /// Drops any record with the same Id and appends the replacement, so an updated record moves to
    /// the end of the list; a missing state is created empty first.
    /// </summary>
    private static void Replace(BoqItem item, ScopeAddOn replacement)
    {
        var state = item.ScopeAddOns ?? new ScopeAddOnState();
        var items = state.Items.Where(scope => scope.Id != replacement.Id).Append(replacement).ToArray();
        item.ScopeAddOns = state with { Items = items, Summary = ScopeAddOnSummary.From(items),
            NeedsReview = items.Any(scope => scope.EvidenceIsStale) };
        item.NotifyScopeChanged();
    }
}
