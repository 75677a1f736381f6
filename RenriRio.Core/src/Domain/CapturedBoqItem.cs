using System;
using System.Collections.Generic;

namespace RenriRio.Core.Domain
{
    /// <summary>
    /// A normalized, immutable representation of a MEP or Non-MEP item captured from the tender document.
    /// </summary>
    public sealed record CapturedBoqItem(
        string CapturedItemId,
        string SourceWorkbookId,
        string SourceSheetId,
        string SourceBlockId,
        string Sheet,
        int AnchorRow,
        IReadOnlyList<string> SourceRowIds,
        string OriginalItemNumber,
        string OriginalDescription,
        string GeneralDescription,
        string Unit,
        decimal? Quantity,
        MepDiscipline FinalDiscipline,
        double ClassificationConfidence,
        string ClassificationReason,
        Guid? BoqItemId = null,
        Guid? BreakdownRateId = null,
        bool ExplicitNonMepExclusion = false,
        int SourceDescriptionColumn = 0,
        bool ExplicitTenderExclusion = false);
}
