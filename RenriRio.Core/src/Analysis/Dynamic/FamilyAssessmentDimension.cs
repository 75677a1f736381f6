/*
 * Immutable record pairing a dimension id and basis with its inputs and a flag.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed record FamilyAssessmentDimension(string Id, string Basis, IReadOnlyList<string> Inputs, bool StructurallyDefined);
