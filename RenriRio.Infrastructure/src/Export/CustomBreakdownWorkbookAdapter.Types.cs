/*
 * Helper types for the workbook adapter. A reset plan writes zero prices into sheet cells in two
 * ways: at parsed addresses shifted by a row offset, skipping formula cells, or across one
 * detached row, where it restores saved styles. A comparer orders strings that contain numbers by
 * their numeric value. A record names a sheet with a first and last reference.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Analysis;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    private sealed partial record ManualPricingResetPlan(
        HashSet<string> Zero,
        HashSet<string> PerItem,
        Dictionary<string, int> DetachedPrices,
        Dictionary<int, string> DetachedStyles)
    {
        internal void Apply(XElement data, int offset)
        {
            foreach (string address in Zero)
            {
                var (column, row) = QsFormula.ParseAddress(address);
                // Cells that hold a formula ("f" element) are left unchanged, so only literal
                // values are zeroed.
                if (EnsureCell(data, row + offset, column).Element(Main + "f") is not null)
                {
                    continue;
                }
                SetNumber(data, row + offset, column, 0m);
            }
        }

        internal void ApplyDetached(XElement data, int row)
        {
            foreach (int priceColumn in DetachedPrices.Values)
            {
                SetNumber(data, row, priceColumn, 0m);
                if (DetachedStyles.TryGetValue(priceColumn, out string? baseStyle))
                {
                    // Re-applies the saved style index ("s" attribute) to the cell after it has
                    // been zeroed.
                    EnsureCell(data, row, priceColumn).SetAttributeValue("s", baseStyle);
                }
            }
        }
    }

    private sealed class NaturalTextComparer : IComparer<string>
    {
        public static NaturalTextComparer Instance { get; } = new();

        public int Compare(string? left, string? right)
        {
            left ??= string.Empty;
            right ??= string.Empty;
            // The capturing group keeps the digit runs in the result. "Item10" splits into
            // ["Item","10",""] and "Item9" into ["Item","9",""], so 10 is compared with 9 and
            // Item9 sorts first.
            string[] leftParts = Regex.Split(left, "([0-9]+)");
            string[] rightParts = Regex.Split(right, "([0-9]+)");
            for (int index = 0; index < Math.Min(leftParts.Length, rightParts.Length); index++)
            {
                // Parts are compared as numbers only when both parse as long. Digit runs too long
                // for long fall back to case-insensitive ordinal comparison.
                int part = long.TryParse(leftParts[index], out long leftNumber) && long.TryParse(rightParts[index], out long rightNumber)
                    ? leftNumber.CompareTo(rightNumber)
                    : StringComparer.OrdinalIgnoreCase.Compare(leftParts[index], rightParts[index]);
                if (part != 0)
                {
                    return part;
                }
            }
            // When every shared part ties, the string with fewer parts sorts first.
            return leftParts.Length.CompareTo(rightParts.Length);
        }
    }

    private sealed record CompanyFormulaReference(string Sheet, string First, string Last);
}
