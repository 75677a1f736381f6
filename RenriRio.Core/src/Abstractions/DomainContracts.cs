/*
 * Three immutable records carry stage data: a source line with a candidate description, a decision
 * with confidence per source, and a source's item ids with optional placement context.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Abstractions;

public sealed record BoqEquivalenceInput(string SourceId, string Description, string Unit, string? GeneralDescription, string CandidateDescription, string? CandidateGeneralDescription);
public sealed record BoqEquivalenceResult(string SourceId, string Decision, double Confidence);
public sealed record CompanyPlacementInput(string SourceId, IReadOnlyList<string> ItemIds, string? Discipline, string? Description, string? Unit, string? Hierarchy);
