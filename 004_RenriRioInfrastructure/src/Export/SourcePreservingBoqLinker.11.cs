using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    /// <summary>Excel's last worksheet row: the height of a whole-column BOQ reference.</summary>
    private const int MaximumBoqRow = 1_048_576;

    /// <summary>The last row a source reference may name before or after an insertion shifts it.</summary>
    private const int MaximumSourceRow = MaximumBoqRow;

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
}
