/*
 * Clears the cached values of worksheet formula cells that depend, directly or through other
 * formulas, on a set of changed cells, so a spreadsheet application must recompute them.
 * InvalidateMonetaryCaches reads each formula's same-sheet references and builds a map from each
 * referenced address to the formula cells that read it. It then walks that map breadth-first from
 * the changed addresses. Shared-formula followers reuse their master's text, shifted by
 * ShiftReference using offsets from CellPosition.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    /// <summary>
    /// Open Packaging relationship type URIs and the spreadsheet external-link content type.
    /// </summary>
    private const string WorksheetRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
    private const string ExternalLinkRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/externalLink";
    private const string ExternalLinkPathRelationship =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/externalLinkPath";
    private const string ExternalLinkContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.externalLink+xml";

    private static IReadOnlyList<string> InvalidateMonetaryCaches(
        XDocument worksheet,
        string sheetName,
        IEnumerable<string> changed)
    {
        var seed = changed.ToHashSet(StringComparer.Ordinal);
        // Changed cells are left out, so their own cached values are kept; a duplicate r address
        // makes ToDictionary throw.
        var formulas = worksheet.Descendants(Main + "c")
            .Where(cell => cell.Element(Main + "f") is not null && !seed.Contains((string)cell.Attribute("r")!))
            .ToDictionary(cell => (string)cell.Attribute("r")!, cell => cell);
        // Ranges expand only to these addresses, since only changed or formula cells can carry a
        // change onward.
        var intervals = seed.Concat(formulas.Keys).Distinct().ToArray();
        var dependencies = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Follower cells of a shared formula carry no text; they take the master's text, shifted.
        var shared = worksheet.Descendants(Main + "f")
            .Where(f => (string?)f.Attribute("t") == "shared" && f.Value.Length > 0 && f.Attribute("si") is not null)
            .GroupBy(f => (string)f.Attribute("si")!)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (var (reference, cell) in formulas)
        {
        var formula = cell.Element(Main + "f")!;
        var (columns, rows) = (0, 0);
        // A follower's offset from its master, e.g. master B2 and follower B5, gives columns 0 and
        // rows 3.
        if (formula.Value.Length == 0 && shared.TryGetValue((string?)formula.Attribute("si") ?? "", out var master))
        {
            var (from, to) = (CellPosition((string)master.Parent!.Attribute("r")!), CellPosition(reference));
            (columns, rows) = (to.Column - from.Column, to.Row - from.Row);
            formula = master;
        }
        foreach (Match match in CacheReferences.Matches(formula.Value))
        {
            if (!match.Groups["start"].Success)
                continue;
            var sheet = match.Groups["sheet"].Value;
            // References qualified with another sheet are skipped; 'Q''s Sheet' is unquoted to Q's
            // Sheet before comparing.
            if (sheet.Length > 0 && sheet.Trim('\'').Replace("''", "'", StringComparison.Ordinal) != sheetName)
                continue;
            // Dollar signs are stripped only after shifting, so absolute parts stay fixed while
            // addresses still match the r attribute form.
            var start = ShiftReference(match.Groups["start"].Value, columns, rows).Replace("$", "", StringComparison.Ordinal);
            var end = ShiftReference(match.Groups["end"].Value, columns, rows).Replace("$", "", StringComparison.Ordinal);
            // A single reference maps to itself; a range maps to every known address inside it,
            // e.g. SUM(A1:A10) with A3 changed records A3 for that cell.
            foreach (var interval in string.IsNullOrEmpty(end)
                ? new[] { start }
                : intervals.Where(address => RangeContains(address, start, end)))
            {
                if (!dependencies.TryGetValue(interval, out var consumers))
                    dependencies[interval] = consumers = [];
                consumers.Add(reference);
            }
        }
        }
        var queue = new Queue<string>(seed);
        // Seeding with the changed cells means they are never invalidated, and each consumer is
        // queued once, so circular references still terminate.
        var seen = new HashSet<string>(seed, StringComparer.Ordinal);
        var invalidated = new List<string>();
        while (queue.TryDequeue(out var changedRef))
        {
            if (!dependencies.TryGetValue(changedRef, out var consumers))
                continue;
            foreach (var consumer in consumers)
                if (seen.Add(consumer))
                {
                    // Without a v element the cell has no cached result to show.
                    formulas[consumer].Elements(Main + "v").Remove();
                    invalidated.Add(consumer);
                    queue.Enqueue(consumer);
                }
        }
        return invalidated;
    }

    private static (int Column, int Row) CellPosition(string address)
    {
        var letters = address.TakeWhile(char.IsLetter).ToArray();
        // Letters are read as base 26 with A as 1, so AB12 gives (28, 12); an address without
        // digits makes int.Parse throw.
        return (letters.Aggregate(0, (sum, letter) => sum * 26 + char.ToUpperInvariant(letter) - 'A' + 1),
            int.Parse(address[letters.Length..], CultureInfo.InvariantCulture));
    }

    private static string ShiftReference(string address, int columns, int rows)
    {
        // Groups are an optional $, column letters, an optional $ and row digits, so whole-column
        // or whole-row parts also match.
        var parts = Regex.Match(address, @"^(\$?)([A-Za-z]*)(\$?)(\d*)$");
        if (!parts.Success || (columns == 0 && rows == 0))
            return address;
        var column = parts.Groups[2].Value.ToUpperInvariant();
        if (column.Length > 0 && parts.Groups[1].Length == 0)
        {
            // Shifting column C by 25 gives 28, which the loop turns back into AB.
            var number = column.Aggregate(0, (sum, letter) => sum * 26 + letter - 'A' + 1) + columns;
            for (column = ""; number > 0; number = (number - 1) / 26)
                column = (char)('A' + (number - 1) % 26) + column;
        }
        var row = parts.Groups[4].Value;
        if (row.Length > 0 && parts.Groups[3].Length == 0)
            row = (int.Parse(row, CultureInfo.InvariantCulture) + rows).ToString(CultureInfo.InvariantCulture);
        return parts.Groups[1].Value + column + parts.Groups[3].Value + row;
    }
}
