namespace RenriRio.Core.Domain;

/// <summary>One worksheet merged cell range, kept as the original Reference
/// ("D120:D121") and its 1-based bounds. Generic merge data; the reader
/// does not interpret it.</summary>
public sealed record WorkbookMergedRange(
    string Reference,
    int StartRow,
    int EndRow,
    int StartColumn,
    int EndColumn);
