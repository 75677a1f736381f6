using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>One place a quantity survey item was taken from: its location, workbook and sheet.</summary>
public sealed record QuantitySurveyLocationEntry(string Location, string File, string Sheet, decimal Quantity, int Occurrences);

/// <summary>Where an item's quantity comes from, and how far the counted sources are from its total.</summary>
public sealed record QuantitySurveyLocationTrace(IReadOnlyList<QuantitySurveyLocationEntry> Entries, decimal SourceQuantity, decimal Difference);

/// <summary>
/// Traces a quantity survey item to the counted source occurrences behind it, grouped by location,
/// workbook and sheet. Occurrences not counted toward MEP quantity (duplicates) are left out.
/// </summary>
public static class QuantitySurveyLocations
{
    public static QuantitySurveyLocationTrace Create(QuantitySurveyRow item)
    {
        var entries = item.Sources
            .Where(source => source.MepQuantityCounted)
            .GroupBy(source => (Location: Label(source), File: Path.GetFileName(source.SourceFile), Sheet: source.SourceSheet))
            .Select(group => new QuantitySurveyLocationEntry(group.Key.Location, group.Key.File, group.Key.Sheet, group.Sum(source => source.Quantity), group.Count()))
            .ToArray();
        var sourceQuantity = entries.Sum(entry => entry.Quantity);
        return new(entries, sourceQuantity, item.Quantity - sourceQuantity);
    }

    /// <summary>The distinct locations of the item, in source order, for one cell of text.</summary>
    public static string Summary(QuantitySurveyRow item) =>
        string.Join("; ", Create(item).Entries.Select(entry => entry.Location).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The recorded location, else building / zone / floor / area, else the workbook and sheet.
    /// </summary>
    private static string Label(SourceOccurrence source)
    {
        if (!string.IsNullOrWhiteSpace(source.Location)) return source.Location.Trim();
        var parts = new[] { source.Building, source.Zone, source.Floor, source.Area }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()).ToArray();
        return parts.Length > 0 ? string.Join(" / ", parts) : $"{Path.GetFileNameWithoutExtension(source.SourceFile)} · {source.SourceSheet}";
    }
}
