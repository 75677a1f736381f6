/*
 * Holds the result of one dynamic analysis run: each item with its resolution and optional
 * analysis, plus audit lines, with counts and coverage ratios recomputed from these lists on every
 * access.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed record DynamicGeneratedItem(
    BoqItem Source,
    DynamicResolvedItem Resolved,
    DynamicGeneratedAnalysis? Analysis)
{
    public string AnalysisReviewReason { get; init; } = "";
}

public sealed record DynamicAnalysisBatch(
    IReadOnlyList<DynamicGeneratedItem> Items,
    IReadOnlyList<DynamicGeneratedAnalysis> Analyses,
    IReadOnlyList<string> Audit,
    string Language,
    TimeSpan Elapsed)
{
    public int ValidPricedItems => Items.Count(i => i.Resolved.IsPriced);
    public int StructuredItems => Items.Count(i => i.Analysis is not null);
    public int ComponentCount => Analyses.Sum(a => a.Template.Components.Count);
    public int MatchedRateCount => Analyses.Sum(a => a.Rates.Count);

    /// <summary>
    /// Zero priced items gives full coverage; e.g. 3 structured over 4 priced gives 0.75.
    /// </summary>
    public decimal StructureCoverage => ValidPricedItems == 0
        ? 1m
        : (decimal)StructuredItems / ValidPricedItems;

    /// <summary>
    /// Zero components gives 0 rather than dividing by zero; 6 matched rates over 8 components
    /// gives 0.75.
    /// </summary>
    public decimal DatabaseRateCoverage => ComponentCount == 0
        ? 0m
        : (decimal)MatchedRateCount / ComponentCount;
}
