using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
///     One member that was moved, with its original item and previous rate, both required for reversal.
///     OriginalItem is the full BoqItem snapshot captured before any mutation.
/// </summary>
public sealed record PricingCombinationMember(
    Guid ItemId,
    TenderRateOverride? PreviousRate,
    BoqItem? OriginalItem = null);

/// <summary>
///     A committed combined pricing event, with the member snapshots needed to reverse it.
/// </summary>
public sealed record PricingCombination(
    Guid Id,
    MepDiscipline Discipline,
    string Unit,
    IReadOnlyList<PricingCombinationMember> Members,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// Null when no directed result was recorded for the event.
    /// </summary>
    public BoqItem? DirectedResult { get; init; }

    public IReadOnlyList<BoqItem>? InputSnapshots { get; init; }

    /// <summary>
    /// Defaults to an empty array so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<Guid> InputGroupIds { get; init; } = Array.Empty<Guid>();

    public BreakdownPresentationState? PresentationBefore { get; init; }

    public BreakdownPresentationState? PresentationAfter { get; init; }

    public int[]? BulkPositions { get; init; }

    /// <summary>Combined quantity of all items assigned to this combination.</summary>
    public decimal Quantity(ProjectState project)
    {
        // Reads the current project, not the stored snapshots, so the total covers only lines
        // still assigned to this group. Mechanical and electrical lines are both scanned, whatever
        // Discipline says. With no matching lines the sum is zero.
        return project.MechanicalItems.Concat(project.ElectricalItems)
            .Where(i => i.CombinedPricingGroupId == Id)
            .Sum(i => i.Quantity);
    }
}
