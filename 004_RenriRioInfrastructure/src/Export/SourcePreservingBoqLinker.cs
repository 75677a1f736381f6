using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    private const string WorksheetRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
    private const string ExternalLinkRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/externalLink";
    private const string ExternalLinkPathRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/externalLinkPath";
    private const string ExternalLinkContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.externalLink+xml";

    /// <summary>
    /// Breadth-first walk from the changed cells: for example, with A1 changed, B1 =A1*2 and C1
    /// =SUM(B1:B3), it returns [B1, C1] in that order.
    /// </summary>
    private static IReadOnlyList<string> InvalidateMonetaryCaches(
        XDocument worksheet,
        string sheetName,
        IEnumerable<string> changed)
    {
        // Changed cells are left out of the formula set, so their own values are never cleared.
        var seed = changed.ToHashSet(StringComparer.Ordinal);
        var formulas = worksheet.Descendants(Main + "c")
            .Where(cell => cell.Element(Main + "f") is not null && !seed.Contains((string)cell.Attribute("r")!))
            .ToDictionary(cell => (string)cell.Attribute("r")!, cell => cell);
        // Ranges are matched only against changed and formula cells, because no other cell on the
        // sheet can cause a recalculation.
        var intervals = seed.Concat(formulas.Keys).Distinct().ToArray();
        var dependencies = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (reference, cell) in formulas)
        foreach (Match match in CacheReferences.Matches(cell.Element(Main + "f")!.Value))
        {
            if (!match.Groups["start"].Success)
                continue;
            var sheet = match.Groups["sheet"].Value;
            // References to another sheet are skipped; a quoted name has its outer quotes removed
            // and doubled quotes collapsed before the comparison.
            if (sheet.Length > 0 && sheet.Trim('\'').Replace("''", "'", StringComparison.Ordinal) != sheetName)
                continue;
            var start = match.Groups["start"].Value.Replace("$", "", StringComparison.Ordinal);
            var end = match.Groups["end"].Value.Replace("$", "", StringComparison.Ordinal);
            foreach (var interval in string.IsNullOrEmpty(end)
                ? new[] { start }
                : intervals.Where(address => RangeContains(address, start, end)))
            {
                if (!dependencies.TryGetValue(interval, out var consumers))
                    dependencies[interval] = consumers = [];
                consumers.Add(reference);
            }
        }
        var queue = new Queue<string>(seed);
        // Seeding with the changed cells stops cycles and clears each consumer only once.
        var seen = new HashSet<string>(seed, StringComparer.Ordinal);
        var invalidated = new List<string>();
        while (queue.TryDequeue(out var changedRef))
        {
            if (!dependencies.TryGetValue(changedRef, out var consumers))
                continue;
            foreach (var consumer in consumers)
                if (seen.Add(consumer))
                {
                    // Removing the cached value makes the spreadsheet program recalculate the
                    // cell.
                    formulas[consumer].Elements(Main + "v").Remove();
                    invalidated.Add(consumer);
                    queue.Enqueue(consumer);
                }
        }
        return invalidated;
    }
}
