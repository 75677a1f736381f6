/*
 * Loads seed data embedded in this assembly: a section taxonomy CSV, one price CSV per discipline,
 * and template streams. The loaders read the whole resource text, parse it with CsvParser, skip
 * the header row and map the remaining rows to domain records. Resources are found by filename
 * suffix. Taxonomy columns are read by fixed position, while price columns are found by header
 * name, so price files can reorder their columns.
 */
using System.Globalization;
using System.Reflection;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Data;

public static class EmbeddedReferenceCatalog
{
    private static readonly Assembly Assembly = typeof(EmbeddedReferenceCatalog).Assembly;

    /// <summary>
    /// Drops rows with fewer than 12 cells or an empty first cell. Cell 1 gives Electrical when it
    /// starts with "elec" in any case, otherwise Mechanical. An unparsable sort order becomes 0,
    /// cell 9 is not read, and cell 11 counts as true only when it is exactly "1".
    /// </summary>
    public static IReadOnlyList<TaxonomyRule> LoadTaxonomy()
    {
        var rows = CsvParser.Parse(ReadText("mep-section-dictionary.csv"));
        return rows.Skip(1).Where(row => row.Length >= 12 && row[0].Length > 0).Select(row => new TaxonomyRule(
            row[0], row[1].StartsWith("elec", StringComparison.OrdinalIgnoreCase) ? MepDiscipline.Electrical : MepDiscipline.Mechanical,
            row[2], row[3], row[4], int.TryParse(row[5], out var sort) ? sort : 0, row[6],
            SplitTerms(row[7]), SplitTerms(row[8]), row[10], row[11] == "1")).ToArray();
    }

    /// <summary>
    /// Returns an empty list for a file with no data rows. It omits rows with no Item Description
    /// and rows whose price is missing, unparsable or not above zero.
    /// </summary>
    public static IReadOnlyList<PriceReference> LoadPrices(MepDiscipline discipline)
    {
        var file = discipline == MepDiscipline.Electrical
            ? "mep-auto-electrical-prices.csv"
            : "mep-auto-mechanical-prices.csv";
        var rows = CsvParser.Parse(ReadText(file));
        if (rows.Count < 2) return [];
        // A header name that appears twice, ignoring case and surrounding spaces, makes
        // ToDictionary throw.
        var header = rows[0].Select((name, index) => (name: name.Trim(), index)).ToDictionary(x => x.name, x => x.index, StringComparer.OrdinalIgnoreCase);
        // Returns an empty string for an absent column or a short row, so ragged rows don't throw.
        static string Column(string[] row, Dictionary<string, int> header, string name)
            => header.TryGetValue(name, out var index) && index < row.Length ? row[index] : string.Empty;
        return rows.Skip(1).Where(row => row.Length > 0 && Column(row, header, "Item Description").Length > 0).Select(row =>
            new PriceReference(
                discipline,
                Column(row, header, "Item Description"),
                Column(row, header, "Section"),
                Column(row, header, "Match Key"),
                decimal.TryParse(Column(row, header, "Price After Discount"), NumberStyles.Any, CultureInfo.InvariantCulture, out var price) ? price : 0m,
                Column(row, header, "Unit"),
                Column(row, header, "Supplier Name"),
                Column(row, header, "PO Number"),
                DateTimeOffset.TryParse(Column(row, header, "Approved Date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var approved) ? approved : null,
                Column(row, header, "Source Type"),
                Column(row, header, "Strict Family ID"),
                Column(row, header, "Strict Variant ID"))).Where(item => item.Price > 0m).ToArray();
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    public static Stream OpenTemplate(string fileName)
    {
        var resource = FindResource(fileName);
        return Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Embedded template not found: " + fileName);
    }

    private static string ReadText(string suffix)
    {
        var resource = FindResource(suffix);
        using var stream = Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("Embedded seed not found: " + suffix);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Single throws unless exactly one resource name ends with the suffix, ignoring case.
    /// </summary>
    private static string FindResource(string suffix)
        => Assembly.GetManifestResourceNames().Single(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For example, "a| b ||c" becomes [a, b, c].
    /// </summary>
    private static string[] SplitTerms(string value)
        => value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
