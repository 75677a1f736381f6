/*
 * Decides whether an item may sit in the Mechanical or Electrical breakdown, throwing
 * DisciplineIntegrityException on the first rule it breaks. ValidateDestination is the core check,
 * and the collection, project-state and price-link entry points all funnel into it. Project-state
 * validation adds checks across the two lists on IDs and canonical identities. An engineering
 * discipline override lifts the firewall re-resolution and the source and provenance checks, but
 * not the stored-discipline, confidence or session checks.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

/// <summary>Final import/mutation fence. Confidence gates UI review, but never authorizes contradictory discipline.</summary>
public static class DisciplineIntegrityGuard
{
    public const double MinimumAutomaticCommitConfidence = 0.75;

    /// <summary>
    /// Picks the discipline that counts: with an engineering override the stored discipline is
    /// kept. Otherwise a Mechanical or Electrical MepValidatedDiscipline wins, then a Mechanical or
    /// Electrical FinalResolvedDiscipline, else the stored one. For example, validated Electrical
    /// with final Mechanical yields Electrical.
    /// </summary>
    public static MepDiscipline AuthoritativeDiscipline(BoqItem item)
    {
        if (EngineeringOverrideService.HasDisciplineOverride(item)) return item.Discipline;
        if (item.MepValidatedDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical) return item.MepValidatedDiscipline;
        if (item.FinalResolvedDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical) return item.FinalResolvedDiscipline;
        return item.Discipline;
    }

    public static void ValidateDestination(BoqItem item, MepDiscipline destination, Guid? activeSessionId = null)
    {
        // Only Mechanical and Electrical are breakdown destinations, and every other value is
        // rejected before the item is examined.
        if (destination is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))
            throw new DisciplineIntegrityException($"'{destination}' is not a Breakdown destination.");

        MepDiscipline authority = AuthoritativeDiscipline(item);
        if (!EngineeringOverrideService.HasDisciplineOverride(item))
        {
            // Without an engineering override the firewall re-resolves the item; stored
            // discipline alone cannot accept it.
            var decision = ItemDisciplineFirewall.Resolve(item);
            if (!decision.IsResolved)
                throw new DisciplineIntegrityException($"Firewall rejected unresolved item '{item.Description}' from automatic {destination} commit.");
            // The firewall's fresh verdict must name this destination even when the stored fields
            // agree with it.
            if (decision.FinalDiscipline != destination)
                throw new DisciplineIntegrityException($"Firewall revalidated '{item.Description}' as {decision.FinalDiscipline}, not {destination}: {decision.DisciplineEvidence}");
        }
        // An authority outside Mechanical and Electrical is not rejected here; it is left to the
        // stored-discipline check below.
        if (authority is MepDiscipline.Mechanical or MepDiscipline.Electrical && authority != destination)
            throw new DisciplineIntegrityException($"Firewall rejected authoritative {authority} item '{item.Description}' from {destination} Breakdown.");
        if (item.FinalResolvedDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical && item.FinalResolvedDiscipline != destination)
            throw new DisciplineIntegrityException($"Firewall rejected final {item.FinalResolvedDiscipline} item '{item.Description}' from {destination} Breakdown.");
        if (item.Discipline != destination)
            throw new DisciplineIntegrityException($"Rejected {item.Discipline} item '{item.Description}' from {destination} Breakdown.");
        // A confidence of zero or below skips this check; for example 0.6 is rejected while 0 and
        // 0.75 pass.
        if (item.ClassificationConfidence > 0 && item.ClassificationConfidence < MinimumAutomaticCommitConfidence)
            throw new DisciplineIntegrityException($"Rejected low-confidence item '{item.Description}' from automatic commit.");
        // Session staleness is only checked when both the active session and the item
        // carry a non-empty session ID.
        if (activeSessionId is { } sessionId && sessionId != Guid.Empty && item.ImportSessionId != Guid.Empty && item.ImportSessionId != sessionId)
            throw new DisciplineIntegrityException($"Rejected stale import session for '{item.Description}'.");
        // Any one linked source tagged with the other discipline rejects the item, while sources
        // with any other discipline value are ignored.
        if (!EngineeringOverrideService.HasDisciplineOverride(item) && item.SourceOccurrences.Any(source =>
            source.SourceDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical && source.SourceDiscipline != destination))
            throw new DisciplineIntegrityException($"Rejected cross-discipline source link for '{item.Description}'.");
        if (!EngineeringOverrideService.HasDisciplineOverride(item) && item.MepProvenance.Any(source =>
            source.ValidatedDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical && source.ValidatedDiscipline != destination))
            throw new DisciplineIntegrityException($"Rejected cross-discipline validated provenance for '{item.Description}'.");
    }

    public static void ValidateCollection(IEnumerable<BoqItem> items, MepDiscipline destination, Guid? activeSessionId = null)
    {
        ValidateCollection(items, destination, activeSessionId, CancellationToken.None);
    }

    private static void ValidateCollection(IEnumerable<BoqItem> items, MepDiscipline destination, Guid? activeSessionId, CancellationToken token)
    {
        // The import-evaluation scope spans the whole loop and is disposed even when a check
        // throws or cancellation is raised.
        using var importScope = ItemDisciplineFirewall.BeginImportEvaluation();
        foreach (BoqItem item in items)
        {
            token.ThrowIfCancellationRequested();
            ValidateDestination(item, destination, activeSessionId);
        }
    }

    public static void ValidateProjectState(ProjectState state) => ValidateProjectState(state, CancellationToken.None);

    public static void ValidateProjectState(ProjectState state, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Ownership across both lists is checked before any per-item rule runs.
        BreakdownPackagePresentation.ValidateOwnership(state.MechanicalItems.Concat(state.ElectricalItems));
        ValidateCollection(state.MechanicalItems, MepDiscipline.Mechanical, null, token);
        ValidateCollection(state.ElectricalItems, MepDiscipline.Electrical, null, token);
        // Per-item checks cannot see the other list, so an ID present in both breakdowns is caught
        // here.
        HashSet<Guid> mechanicalIds = state.MechanicalItems.Select(item => item.Id).ToHashSet();
        if (state.ElectricalItems.Any(item => mechanicalIds.Contains(item.Id)))
            throw new DisciplineIntegrityException("A canonical item ID cannot exist in both Breakdowns.");
        // Overridden items and empty identities are left out of the identity comparison, which is
        // ordinal and so case-sensitive.
        HashSet<string> mechanicalKeys = state.MechanicalItems.Where(item => !EngineeringOverrideService.HasDisciplineOverride(item))
            .Select(item => item.MepCanonicalIdentity).Where(value => value.Length > 0).ToHashSet(StringComparer.Ordinal);
        if (state.ElectricalItems.Any(item => !EngineeringOverrideService.HasDisciplineOverride(item) && item.MepCanonicalIdentity.Length > 0 && mechanicalKeys.Contains(item.MepCanonicalIdentity)))
            throw new DisciplineIntegrityException("A canonical identity cannot cross Mechanical/Electrical namespaces.");
    }

    public static void ValidatePriceLink(BoqItem item, PriceReference reference)
        => ValidatePriceLink(item, reference.Discipline, reference.Description);

    public static void ValidatePriceLink(BoqItem item, MepDiscipline sourceDiscipline, string sourceDescription)
    {
        if (sourceDiscipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))
            throw new DisciplineIntegrityException($"Rejected unclassified price evidence '{sourceDescription}'. Review its discipline first.");
        // No session is passed, so the staleness rule does not apply to price links.
        ValidateDestination(item, sourceDiscipline);
        if (item.Discipline != sourceDiscipline)
            throw new DisciplineIntegrityException($"Rejected {sourceDiscipline} price link '{sourceDescription}' for {item.Discipline} item '{item.Description}'.");
    }
}

/// <summary>
/// Deriving from InvalidOperationException lets callers that catch that type also catch integrity
/// rejections.
/// </summary>
public sealed class DisciplineIntegrityException : InvalidOperationException
{
    public DisciplineIntegrityException(string message) : base(message) { }
}
