namespace RenriRio.Core.Classification;

/// <summary>The reading status of one cost row, the issues behind it, and a confidence per business field.</summary>
public sealed record CostReadingValidation(
    CostReadingStatus Status,
    IReadOnlyList<string> Issues,
    IReadOnlyDictionary<string, decimal> Fields);
