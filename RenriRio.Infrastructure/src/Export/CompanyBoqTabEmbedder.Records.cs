/*
 * Declares the nested record types the company BOQ tab embedder works with: an immutable report of
 * cleanup counts, a pair of int-to-int style lookup tables, and a value type holding the row and
 * column bounds of a summary block.
 */
using System.Collections.Generic;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    /// <summary>
    /// Cleanup summary.
    /// </summary>
    private sealed partial record CompanyCleanupReport(
        int PermanentSheetsPreserved,
        int OldProjectTabsDetected,
        int OldProjectTabsRemoved,
        int OldSummaryRowsRemoved,
        int NewSummaryRowsCreated,
        int SummaryFormulasRebuilt,
        int RemovedExternalRateLinks,
        int DeletedSheetReferences,
        int RefErrors,
        int BreakdownRowsOutsidePrintArea,
        int SummaryRowsOutsidePrintArea,
        int InvalidPageBreaks,
        int DuplicateTabs,
        int UnexpectedExternalLinks);

    /// <summary>
    /// Being a record class, copies made with `with` share the same two dictionaries rather than
    /// cloning them.
    /// </summary>
    private sealed record StyleMap(
        Dictionary<int, int> CellStyles,
        Dictionary<int, int> DifferentialStyles);

    /// <summary>
    /// Copied by value and equal when all four bounds match; the constructor does not check that a
    /// first bound is not past its last.
    /// </summary>
    private readonly record struct SummaryRange(
        int FirstRow, int LastRow, int FirstColumn, int LastColumn);
}
