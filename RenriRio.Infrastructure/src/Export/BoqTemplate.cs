using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Export;

/// <summary>Recognises the sheet of a source workbook that holds its bill of quantities.</summary>
internal static class BoqTemplate
{
    static readonly Regex BoqName = new(@"\bB\.?\s?O\.?\s?Q\b|bills?\s+of\s+quantit|مقايس|جدول\s+الكميات", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The first sheet named like a bill of quantities, or null when none is.</summary>
    public static string? FindSheetName(IEnumerable<string> sheetNames) => sheetNames.FirstOrDefault(name => BoqName.IsMatch(name));
}
