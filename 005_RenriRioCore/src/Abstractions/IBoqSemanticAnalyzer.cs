namespace RenriRio.Core.Abstractions;

/// <summary>
/// Semantic reading of BOQ content: rows, row context, source partitions, company placement,
/// breakdown hierarchy, equivalence, tender scope and template headers. ContextProvider names the
/// provider that answered the last context request.
/// </summary>
public interface IBoqSemanticAnalyzer
{
    string ContextProvider { get; }

    Task<IReadOnlyList<BoqSemanticItem>> AnalyzeAsync(IReadOnlyList<BoqSemanticInput> items, CancellationToken token);

    Task<IReadOnlyList<BoqContextResult>> AnalyzeContextAsync(IReadOnlyList<BoqContextInput> items, CancellationToken token);

    Task<IReadOnlyList<SourcePartitionSemanticResult>> InterpretSourcePartitionsAsync(IReadOnlyList<SourcePartitionSemanticInput> items, CancellationToken token);

    Task<IReadOnlyList<CompanyPlacementResult>> PlanCompanyPlacementAsync(IReadOnlyList<CompanyPlacementInput> items, string catalog, CancellationToken token);

    Task<IReadOnlyList<HierarchyResult>> PlanHierarchyAsync(IReadOnlyList<HierarchyInput> items, string catalog, CancellationToken token);

    Task<IReadOnlyList<BoqEquivalenceResult>> CompareAsync(IReadOnlyList<BoqEquivalenceInput> items, CancellationToken token);

    Task<TenderScopeRecommendation> RecommendScopeAsync(TenderScopeInput input, CancellationToken token);

    Task<IReadOnlyList<TemplateHeaderResult>> AnalyzeHeadersAsync(IReadOnlyList<TemplateHeaderInput> items, CancellationToken token);
}
