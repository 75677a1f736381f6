using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>
/// Per-component line of a calculation. Cost is kept even when Included is false, so excluded
/// components stay visible.
/// </summary>
public sealed record AnalysisComponentResult(
    AnalysisComponent Component,
    decimal Quantity,
    decimal UnitRate,
    decimal Cost,
    bool Included);

/// <summary>
/// The resolved-input calculation result: per-component costs and the bucket
/// totals.
/// </summary>
public sealed record AnalysisCalculation(
    List<AnalysisComponentResult> Components,
    Dictionary<ComponentCostBucket, decimal> Buckets,
    decimal DirectTotal,
    Dictionary<string, decimal> Cells,
    DateTimeOffset AtUtc);
