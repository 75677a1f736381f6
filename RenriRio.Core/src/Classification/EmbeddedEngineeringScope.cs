namespace RenriRio.Core.Classification;

/// <summary>Explicit sub-work found inside one commercial line without inventing child scopes.</summary>
public sealed record EmbeddedEngineeringScope(RenriRio.Core.Domain.MepDiscipline Discipline,string Scope,string Evidence);
