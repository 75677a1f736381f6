namespace RenriRio.Core.Abstractions;

/// <summary>
/// Semantic reading of BOQ content: rows, row context, source partitions, company placement,
/// breakdown hierarchy, equivalence, tender scope and template headers. Every analyzer reads rows
/// and source partitions; a request an analyzer does not serve fails with NotSupportedException,
/// which lets a fallback analyzer take it. ContextProvider names the provider that answered the
/// last context request.
/// </summary>
public interface IBoqSemanticAnalyzer
{
    string ContextProvider => "";

    Task<IReadOnlyList<BoqSemanticItem>> AnalyzeAsync(IReadOnlyList<BoqSemanticInput> items, CancellationToken token);

    Task<IReadOnlyList<SourcePartitionSemanticResult>> InterpretSourcePartitionsAsync(IReadOnlyList<SourcePartitionSemanticInput> items, CancellationToken token);

    Task<IReadOnlyList<BoqContextResult>> AnalyzeContextAsync(IReadOnlyList<BoqContextInput> items, CancellationToken token) =>
        Unsupported<IReadOnlyList<BoqContextResult>>("BOQ row context");

    Task<IReadOnlyList<CompanyPlacementResult>> PlanCompanyPlacementAsync(IReadOnlyList<CompanyPlacementInput> items, string catalog, CancellationToken token) =>
        Unsupported<IReadOnlyList<CompanyPlacementResult>>("company placement");

    Task<IReadOnlyList<HierarchyResult>> PlanHierarchyAsync(IReadOnlyList<HierarchyInput> items, string catalog, CancellationToken token) =>
        Unsupported<IReadOnlyList<HierarchyResult>>("breakdown hierarchy");

    Task<IReadOnlyList<BoqEquivalenceResult>> CompareAsync(IReadOnlyList<BoqEquivalenceInput> items, CancellationToken token) =>
        Unsupported<IReadOnlyList<BoqEquivalenceResult>>("BOQ equivalence");

    Task<TenderScopeRecommendation> RecommendScopeAsync(TenderScopeInput input, CancellationToken token) =>
        Unsupported<TenderScopeRecommendation>("tender scope");

    Task<IReadOnlyList<TemplateHeaderResult>> AnalyzeHeadersAsync(IReadOnlyList<TemplateHeaderInput> items, CancellationToken token) =>
        Unsupported<IReadOnlyList<TemplateHeaderResult>>("template headers");

    private static Task<T> Unsupported<T>(string request) =>
        Task.FromException<T>(new NotSupportedException("This semantic analyzer does not read " + request + "."));
}
