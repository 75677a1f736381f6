using System.Collections.Generic;

namespace RenriRio.Core.Intelligence;

/// <summary>Curated description context for discipline scoring.</summary>
public sealed record MepDisciplineItemEvidence(
    string Description,
    string Unit = "",
    IReadOnlyList<string>? SurroundingContext = null);
