/*
 * Record types for analysis data: aliases and variants tie back to a canonical item id, templates
 * carry a current version, and formulas and drivers are addressed by cell.
 */
using System.Collections.Generic;
using RenriRio.Core.Domain;
namespace RenriRio.Core.Analysis;

public sealed record CanonicalItemAlias(string CanonicalItemId, MepDiscipline Discipline, string NormalizedAlias, string Language, string ApprovedBy);

public sealed record ItemVariant(string Key, string CanonicalItemId,
    Dictionary<string, string> Attributes, string Unit, WorkStage WorkStage, CommercialScope Scope);

public sealed record AnalysisTemplate(string Id, string CanonicalItemId, string CurrentVersion);

public sealed record AnalysisFormula(string Cell, string Expression);
/// <summary>
/// Minimum falls back to 0 when a caller omits it.
/// </summary>
public sealed record AnalysisDriver(string Cell, BilingualText Label, string Unit, decimal DefaultValue, decimal Minimum = 0);
