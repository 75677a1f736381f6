using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    /// <summary>Excel's last worksheet row: the height of a whole-column BOQ reference.</summary>
    private const int MaximumBoqRow = 1_048_576;

    /// <summary>The last row a source reference may name before or after an insertion shifts it.</summary>
    private const int MaximumSourceRow = MaximumBoqRow;

    /// <summary>Excel's last worksheet column (XFD).</summary>
    private const int MaximumColumnNumber = 16_384;

    /// <summary>The row being written and its number, handed by reference to the cell writers.</summary>
    private struct Ctx
    {
        public XElement row;
        public int rowIndex;
    }

    /// <summary>
    /// The rate of an approved manual addition in a source-preserving copy: column D of the item's row on
    /// the Breakdown rate sheet added to the same copy, so no external workbook is involved.
    /// </summary>
    private static AdditionRate AdditionRateResolver(BoqItem item, IReadOnlyDictionary<Guid, (string SheetName, int Row)> rates, string destination)
    {
        if (!rates.TryGetValue(item.Id, out var target))
            throw new InvalidDataException("An approved manual BOQ addition has no same-discipline Breakdown rate row in " + Path.GetFileName(destination) + ".");
        return new AdditionRate($"'{target.SheetName.Replace("'", "''", StringComparison.Ordinal)}'!$D${target.Row}", item.FinalUnitRate,
            target.SheetName, "D" + target.Row, "");
    }

    /// <summary>
    /// The sheet, row and column a cell's address names. A sheet-qualified address ("BOQ!C12") gives its
    /// sheet; a plain one gives an empty sheet name. Null when the address is not a single cell.
    /// </summary>
    private static (string Sheet, int Row, int Column)? Reference(XElement cell)
    {
        string address = (string?)cell.Attribute("r") ?? "";
        int bang = address.LastIndexOf('!');
        string sheet = bang < 0 ? "" : address[..bang].Trim('\'').Replace("''", "'", StringComparison.Ordinal);
        var match = System.Text.RegularExpressions.Regex.Match(address[(bang + 1)..], @"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$");
        if (!match.Success) return null;
        return (sheet, int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), ColumnNumber(match.Groups[1].Value));
    }
}
