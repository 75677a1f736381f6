using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

/// <summary>
/// Immutable accepted scope row and its final analysis.
/// </summary>
public sealed record QsExportItem(BoqItem Item, AnalysisMatch Match, QsExportAnalysis Analysis)
{
    /// <summary>
    /// Init-only and null unless set when the record is created.
    /// </summary>
    public FamilyResolutionState? FamilyState { get; init; }
}
