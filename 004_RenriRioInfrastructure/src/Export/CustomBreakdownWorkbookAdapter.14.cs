using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Analysis;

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

    private sealed partial class RequiredRow
    {
        /// <summary>Addresses of the cells a dependency sheet must keep.</summary>
        private readonly HashSet<string> required = new(StringComparer.OrdinalIgnoreCase);

        private static XElement CopyCell(XElement cell) => new(cell);
    }
}
