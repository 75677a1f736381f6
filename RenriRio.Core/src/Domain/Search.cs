/*
 * Holds two value records: a scored technical match with matched and conflicting attributes, and a
 * user's timestamped selection of search evidence.
 */
namespace RenriRio.Core.Domain;

public sealed record MepTechnicalMatch(
    decimal Score,
    CostMatchConfidence Confidence,
    IReadOnlyList<string> MatchedAttributes,
    IReadOnlyList<string> ConflictingAttributes,
    string Explanation,
    string ResultGroup);

public sealed record CostSearchFeedback(
    string QueryText,
    string SelectedEvidenceId,
    string SelectedFamily,
    DateTimeOffset SelectedAtUtc,
    string SelectedBy);
