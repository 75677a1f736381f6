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
    IReadOnlyList<WorkbookMergedRange>? MergedRanges = null);
