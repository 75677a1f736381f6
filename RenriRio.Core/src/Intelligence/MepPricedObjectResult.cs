/*
 * Immutable result pairing a primary object and its accessories with attributes, confidence,
 * reason and source location.
 */
namespace RenriRio.Core.Intelligence;

public sealed record MepPricedObjectResult(
    string PrimaryObject,
    IReadOnlyList<string> IncludedAccessories,
    MepTechnicalAttributes TechnicalAttributes,
    double Confidence,
    string Reason,
    string Workbook,
    string Sheet,
    int SourceRow,
    string SourcePath);
