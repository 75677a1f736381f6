namespace RenriRio.Core.Domain;

/// <summary>One worksheet's generic grid carrier: the content-like rows of
/// a selected source worksheet plus its worksheet identity and package
/// location.</summary>
public sealed record WorkbookSheetData(
    string Name,
    bool IsVisible,
    IReadOnlyList<WorkbookRow> Rows,
    // Optional worksheet package path for diagnostics only; empty for
    // carriers that do not come from an open-package reader.
    string PackageEntry,
    // Merged cell ranges of this worksheet; null or empty for carriers that
    // carry no merges.
    IReadOnlyList<WorkbookMergedRange>? MergedRanges = null)
{
    /// <summary>The 1-based column of the first quantity header in the first 250 rows; 0 when none is found.</summary>
    public int DetectedQuantityColumn => DetectColumn(Classification.MepVocabulary.QuantityHeaders);

    /// <summary>The 1-based column of the first amount header in the first 250 rows; 0 when none is found.</summary>
    public int DetectedAmountColumn => DetectColumn(Classification.MepVocabulary.AmountHeaders);

    private int DetectColumn(string[] headers) => Rows.Take(250)
        .SelectMany(row => row.Cells.Values.OrderBy(cell => cell.ColumnIndex))
        .FirstOrDefault(cell => headers.Any(term => Classification.TextNormalizer.ContainsPhrase(Classification.TextNormalizer.Normalize(cell.Value), term)))?.ColumnIndex ?? 0;
}
