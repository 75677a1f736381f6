using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Provides deterministic technical proof classification axes for a
/// workspace inventory node.
/// </summary>
public sealed record SourceVisibilityClassification(
    MepDiscipline Discipline,
    WorkStage Stage,
    string System,
    string Scope);
