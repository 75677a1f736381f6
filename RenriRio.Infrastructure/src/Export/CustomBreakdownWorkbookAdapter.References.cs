using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>Parses a plain or $-anchored A1 address; whole rows, whole columns and anything past the sheet limits fail.</summary>
    private static bool TryA1(string address, out (int Row, int Column) cell)
    {
        cell = default;
        var match = Regex.Match(address, @"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$", RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        int column = match.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        int row = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (row is < 1 or > 1_048_576 || column > 16_384) return false;
        cell = (row, column);
        return true;
    }

    /// <summary>The worksheet function that totals a component area, from the analysis's calculation method.</summary>
    private static string ComponentMethodName(string method) => method.Trim().ToUpperInvariant() switch
    {
        "SUM" or "" => "SUM",
        var other => throw new InvalidDataException("Unsupported component calculation method: " + other),
    };

    /// <summary>The components a company block carries: included engineering costs, as the block's direct cost counts them.</summary>
    private static bool IsExportedComponent(AnalysisComponentResult component) => component.Included
        && component.Component.Bucket is not (ComponentCostBucket.GeneralRequirements or ComponentCostBucket.Commercial or ComponentCostBucket.EditorialReserve);

    /// <summary>
    /// Where a prototype reference points in a block placed at <paramref name="destination"/>: cells
    /// inside the prototype block move with it, cells outside keep their address.
    /// </summary>
    private static string GeneratedReference(int column, int row, CompanyItemLayout layout, int destination) =>
        Address(layout.Block.Contains(row, column) ? row + destination - layout.Block.FirstRow : row, column);

    /// <summary>A header formula copied to row <paramref name="position"/>: relative rows follow it, absolute rows stay.</summary>
    private static string RewriteRelative(int column, int position, int row, bool absoluteColumn, bool absoluteRow) =>
        Address(absoluteRow ? row : position, column, absoluteColumn, absoluteRow);

    /// <summary>Every cell address of a range (a single cell when <paramref name="last"/> is null), refused beyond 10,000 cells.</summary>
    private static IEnumerable<string> ExpandRange(string first, string? last)
    {
        if (!TryA1(first, out var a) || !TryA1(last ?? first, out var b)) yield break;
        if ((long)(Math.Abs(a.Column - b.Column) + 1) * (Math.Abs(a.Row - b.Row) + 1) > 10000)
            throw new InvalidDataException("Template formula dependency range is too large for safe isolation: " + first + (last is null ? string.Empty : ":" + last));
        for (int r = Math.Min(a.Row, b.Row); r <= Math.Max(a.Row, b.Row); r++)
            for (int c = Math.Min(a.Column, b.Column); c <= Math.Max(a.Column, b.Column); c++)
                yield return Address(r, c);
    }

    /// <summary>Sheet name → worksheet part of a workbook package.</summary>
    private static Dictionary<string, string> Map(System.IO.Compression.ZipArchive zip)
    {
        var parts = Load(zip, "xl/_rels/workbook.xml.rels").Root!.Elements(Package + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => NormalizeWorksheetTarget((string)r.Attribute("Target")!), StringComparer.Ordinal);
        return Load(zip, "xl/workbook.xml").Descendants(Main + "sheet")
            .ToDictionary(s => (string)s.Attribute("name")!, s => parts[(string)s.Attribute(Office + "id")!], StringComparer.OrdinalIgnoreCase);
    }

    private sealed partial class RequiredRow
    {
        /// <summary>Addresses of the cells a dependency sheet must keep.</summary>
        private readonly HashSet<string> required = new(StringComparer.OrdinalIgnoreCase);

        private static XElement CopyCell(XElement cell) => new(cell);
    }
}
