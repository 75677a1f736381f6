namespace RenriRio.Core.Domain;

/// <summary>One spreadsheet cell by 1-based column index. Generic to the
/// source workbook: every semantic interpretation (a trigger word, a rate
/// column, an amount) is left to adapters and parsers.</summary>
public sealed record WorkbookCell(
    int ColumnIndex,
    string Reference,
    string Value,
    string? Formula = null,
    int Indent = 0,
    string? Comment = null);
