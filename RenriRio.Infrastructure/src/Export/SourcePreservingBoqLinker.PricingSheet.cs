/*
 * Resolves formulas, header columns and cells on a pricing worksheet's XML, caching lookups in the
 * sheet's state. A shared formula with no text of its own is rebuilt from its anchor formula, with
 * references shifted by the cell's offset. Adding a pricing column refreshes the row map that Cell
 * reads.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    private sealed partial class PricingSheet
    {
        public string AmountExpression(XElement formula, int row, int column)
        {
            if (formula.Value.Length > 0) return formula.Value;
            if ((string?)formula.Attribute("t") != "shared") return "";
            // Built once per sheet, mapping each shared-formula index to the formula element that
            // carries the text.
            sharedAnchors ??= Document.Descendants(Main + "f")
                .Where(f => (string?)f.Attribute("t") == "shared" && f.Value.Length > 0)
                .ToDictionary(f => (string)f.Attribute("si")!, f => f);
            if (sharedAnchors.GetValueOrDefault((string?)formula.Attribute("si") ?? "") is not { } anchor) return "";
            string anchorReference = (string)anchor.Parent!.Attribute("r")!;
            // Offset from the anchor cell; an anchor at C5 holding A5*B5, read for row 7, column
            // 3, gives rowDelta 2, columnDelta 0 and returns A7*B7.
            int rowDelta = row - int.Parse(new string(anchorReference.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);
            int columnDelta = column - OpenXmlWorkbookProbeService.ColumnIndex(anchorReference);
            // Quoted strings and quoted sheet names match first and are returned unchanged; only
            // bare references are shifted.
            return Regex.Replace(anchor.Value, @"""(?:[^""]|"""")*""|'(?:[^']|'')*'|(?<![A-Za-z0-9_])(?<column>\$?[A-Za-z]{1,3})(?<row>\$?[0-9]+)(?![A-Za-z0-9_(])",
                match =>
                {
                    if (!match.Groups["column"].Success) return match.Value;
                    string token = match.Groups["column"].Value, rowToken = match.Groups["row"].Value;
                    int movedColumn = OpenXmlWorkbookProbeService.ColumnIndex(token.TrimStart('$').ToUpperInvariant()) + (token.StartsWith('$') ? 0 : columnDelta);
                    int movedRow = int.Parse(rowToken.TrimStart('$'), CultureInfo.InvariantCulture) + (rowToken.StartsWith('$') ? 0 : rowDelta);
                    // A reference moved outside the sheet's column or row range becomes #REF!,
                    // while parts marked with $ keep their position.
                    return movedColumn is < 1 or > 16384 || movedRow is < 1 or > 1048576 ? "#REF!"
                        : (token.StartsWith('$') ? "$" : "") + OpenXmlWorkbookProbeService.ColumnName(movedColumn) + (rowToken.StartsWith('$') ? "$" : "") + movedRow;
                });
        }
        public int Header(params string[] names)
        {
            // The unit-separator character keeps different name lists from forming the same cache
            // key.
            string key = string.Join("\u001F", names);
            if (!headers.TryGetValue(key, out int column)) headers[key] = column = HeaderColumn(Source, names);
            return column;
        }
        public int PricingColumn(int column, string label)
        {
            if (column > 0) return column;
            if (!added.TryGetValue(label, out column))
            {
                added[label] = column = EnsurePricingColumn(Document, Source, 0, label);
                // TryAdd keeps existing entries and registers any row elements not yet mapped, so
                // Cell can reach them.
                foreach (XElement row in Document.Root!.Element(Main + "sheetData")!.Elements(Main + "row")) Rows.TryAdd((int)row.Attribute("r")!, row);
            }
            return column;
        }
        /// <summary>
        /// Returns null when the row is not mapped or has no cell with that reference, compared
        /// case-insensitively.
        /// </summary>
        public XElement? Cell(int row, int column) => Rows.GetValueOrDefault(row)?.Elements(Main + "c").FirstOrDefault(c => string.Equals((string?)c.Attribute("r"), OpenXmlWorkbookProbeService.ColumnName(column) + row, StringComparison.OrdinalIgnoreCase));
    }
}
