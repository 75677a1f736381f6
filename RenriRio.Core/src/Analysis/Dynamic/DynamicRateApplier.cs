/*
 * Records for rate evidence, a snapshot pairing evidence with audit text, a link from a component
 * to the evidence whose rate it used, and a result combining an analysis override with applied and
 * missing entries.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed record DynamicRateEvidence(
    string Id,
    string Description,
    MepDiscipline Discipline,
    string? Country,
    string? Currency,
    string? Unit,
    decimal Rate,
    DateTimeOffset? Date,
    CostItemRole Role,
    bool SupplyOnly,
    bool Verified,
    bool ExcludesVat,
    string Source);

public sealed record DynamicRateSnapshot(
    IReadOnlyList<DynamicRateEvidence> Evidence,
    IReadOnlyList<string> Audit)
{
    /// <summary>
    /// A single shared instance built on Array.Empty arrays, so an empty snapshot exposes
    /// zero-length lists rather than null.
    /// </summary>
    public static DynamicRateSnapshot Empty { get; } = new(Array.Empty<DynamicRateEvidence>(), Array.Empty<string>());
}

public sealed record DynamicRateApplication(
    string ComponentId,
    string EvidenceId,
    decimal Rate,
    string? Country,
    string? Currency,
    string? Unit,
    string Source);

public sealed record DynamicRateResult(
    ProjectAnalysisOverride Inputs,
    IReadOnlyList<DynamicRateApplication> Applied,
    IReadOnlyList<string> Missing);
