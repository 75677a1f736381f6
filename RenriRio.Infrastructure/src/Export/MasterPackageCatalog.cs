using System.Globalization;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Export;

/// <summary>Cell addresses as the package catalogue reads them.</summary>
internal static class MasterPackageCatalog
{
    /// <summary>Row and column of an A1 address ("$C$12" or "C12"); null for anything else.</summary>
    public static (int Row, int Column)? ParseCellAddress(string address)
    {
        var match = Regex.Match(address.Trim(), @"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$", RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        int column = match.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        return (int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), column);
    }
}
