using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Integrity rules of the Quantity Survey projection: one package per id, every row filed in its
/// own package with a confirmed Mechanical or Electrical discipline and a non-negative quantity,
/// and every source occurrence counted in exactly one row.
/// </summary>
public static partial class QuantitySurveyIntegrity
{
    public static void Validate(IReadOnlyList<QuantitySurveyPackage> packages)
    {
        var packageIds = new HashSet<string>(StringComparer.Ordinal);
        var rowIds = new HashSet<Guid>();
        var occurrences = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var package in packages)
        {
            if (!packageIds.Add(package.Id)) throw new InvalidDataException($"Quantity Survey package '{package.Name}' appears more than once.");
            foreach (var row in package.Rows)
            {
                if (row.PackageId != package.Id) throw new InvalidDataException($"QS row {row.Code} is filed outside its package '{package.Name}'.");
                if (row.Discipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))
                    throw new InvalidDataException($"QS row {row.Code} has no confirmed Mechanical/Electrical discipline.");
                if (row.Quantity < 0) throw new InvalidDataException($"QS row {row.Code} has a negative quantity.");
                if (!rowIds.Add(row.Id)) throw new InvalidDataException($"Conflicting QS item identity: {row.Id}. Original records retained.");
                foreach (var source in row.Sources)
                {
                    // The same row may list one occurrence once; another row claiming it would count it twice.
                    if (OccurrenceKey(source) is { } key && !occurrences.TryAdd(key, row.Id) && occurrences[key] != row.Id)
                        throw Conflict(source);
                }
            }
        }
    }

    /// <summary>
    /// Identifies a source occurrence by file, sheet, row and quantity column. Null when the
    /// occurrence has no file or no row and so cannot be matched.
    /// </summary>
    public static string? OccurrenceKey(SourceOccurrence source)
    {
        var file = string.IsNullOrWhiteSpace(source.SourceFile) ? source.SourceRelativePath : source.SourceFile;
        if (string.IsNullOrWhiteSpace(file) || source.SourceRow <= 0) return null;
        return string.Join('|', file.Trim().Replace('\\', '/').ToUpperInvariant(), source.SourceSheet.Trim().ToUpperInvariant(), source.SourceRow, source.SourceQuantityColumn);
    }

    public static InvalidDataException Conflict(SourceOccurrence source) =>
        new($"Conflicting QS source occurrence: {Path.GetFileName(source.SourceFile)} | {source.SourceSheet} | row {source.SourceRow}. Original records retained.");

    /// <summary>
    /// The general description to print above an item, or empty when it only repeats the item's own
    /// description (ignoring case, spacing and trailing full stops).
    /// </summary>
    public static string DistinctContext(string description, string general)
    {
        string context = Key(general), own = Key(description);
        if (context.Length == 0 || context == own || own.StartsWith(context, StringComparison.Ordinal)) return "";
        return general.Trim();
    }

    /// <summary>
    /// A copy for printing: descriptions single-spaced and trimmed, general context kept only where
    /// distinct, and hierarchy levels that are blank or repeat the context dropped.
    /// </summary>
    public static IReadOnlyList<QuantitySurveyPackage> NormalizeDescriptions(IReadOnlyList<QuantitySurveyPackage> packages) =>
        packages.Select(package => package with
        {
            Rows = package.Rows.Select(row =>
            {
                string description = Whitespace().Replace(row.Description, " ").Trim();
                string general = DistinctContext(description, Whitespace().Replace(row.GeneralDescription, " "));
                return row with
                {
                    Description = description,
                    GeneralDescription = general,
                    Hierarchy = row.Hierarchy.Select(level => Whitespace().Replace(level, " ").Trim())
                        .Where(level => level.Length > 0 && Key(level) != Key(general)).ToArray()
                };
            }).ToArray()
        }).ToArray();

    private static string Key(string? value) => Whitespace().Replace(value ?? "", " ").Trim().TrimEnd('.').Trim().ToUpperInvariant();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)] private static partial Regex Whitespace();
}
