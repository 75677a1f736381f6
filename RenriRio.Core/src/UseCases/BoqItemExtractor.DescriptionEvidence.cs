/*
 * Gathers up to 24 distinct typed description values from rows below a detected header, as bounded
 * evidence.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed partial class BoqItemExtractor
{
    public static IReadOnlyList<string> BoundedTenderDescriptionEvidence(WorkbookSheetData sheet)
    {
        // Header search scans only the first 250 rows; without a header, no evidence is returned.
        var header = DetectHeader(sheet.Rows.Take(250));
        if (header is null) return Array.Empty<string>();
        // Skips missing and formula cells and keeps 12–220 character values, deduplicated
        // case-insensitively in row order.
        return sheet.Rows.Where(r => r.RowIndex > header.RowIndex).Select(r => r.Cells.GetValueOrDefault(header.DescriptionColumn))
            .Where(c => c is not null && string.IsNullOrEmpty(c!.Formula) && c.Value.Length is >= 12 and <= 220)
            .Select(c => c!.Value).Distinct(StringComparer.OrdinalIgnoreCase).Take(24).ToArray();
    }
}
