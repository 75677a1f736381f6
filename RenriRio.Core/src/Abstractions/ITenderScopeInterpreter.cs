namespace RenriRio.Core.Abstractions;

/// <summary>
/// Classifies each tender document's scope, pricing method and work stage from prepared summaries.
/// </summary>
public interface ITenderScopeInterpreter
{
    Task<IReadOnlyList<TenderScopeRecommendation>> RecommendAsync(
        IReadOnlyList<TenderScopeInput> documents,
        CancellationToken token = default);
}

/// <summary>Deliberately bounded snippets prepared by the application for an LLM/live AI integration.</summary>
public sealed record TenderScopeInput(string SourceId, string Summary);

/// <summary>
/// IncludedSystems defaults to null, so callers must handle an absent list as distinct from an
/// empty one.
/// </summary>
public sealed record TenderScopeRecommendation(
    string SourceId,
    string ProjectScope,
    string PricingMethod,
    string WorkStage,
    double Confidence,
    IReadOnlyList<string>? IncludedSystems = null);
