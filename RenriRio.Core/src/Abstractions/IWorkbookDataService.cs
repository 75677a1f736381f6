/*
 * Extends workbook probing with a capped, optionally sheet-filtered asynchronous read.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IWorkbookDataService : IWorkbookProbeService
{
    /// <summary>
    /// These are 2^20 rows and 2^14 columns, and the read defaults of 200,000 rows and 128 columns
    /// stay beneath both.
    /// </summary>
    public const int ExcelMaximumRows = 1_048_576;
    public const int ExcelMaximumColumns = 16_384;

    Task<WorkbookData> ReadAsync(
        string path,
        IReadOnlyCollection<string>? sheetNames = null,
        int maximumRows = 200_000,
        int maximumColumns = 128,
        CancellationToken cancellationToken = default);
}
