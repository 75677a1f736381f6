/*
 * Holds where one cost-evidence value came from as an immutable positional record, with value
 * equality; Fields is compared by reference, not by contents.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// RawSourceText is the only string declared non-nullable, and Fields can be left out, in which
/// case it stays null.
/// </summary>
public sealed record CostEvidenceSourceMetadata(
    string? EvidenceId,
    string RawSourceText,
    string? OriginalRateText,
    int? SourcePage,
    string? SourceTable,
    string? SourceBounds,
    string? ExtractionProvider,
    decimal? ExtractionConfidence,
    string? ExtractionStatus,
    string? SourceSheet,
    string? DescriptionCell,
    string? UnitCell,
    string? RateCell,
    string? OriginalFormula,
    string? SourceHash,
    string? StudyDateSource,
    string? AlternativePrices,
    IReadOnlyDictionary<string, string>? Fields = null);
