/*
 * Gives each BOQ item a scope-package key, label, confidence and evidence text by searching its
 * source file names, paths, sheets, sections, packages and hierarchy for contract-scope phrases.
 * Assign first keeps an existing key when asked to preserve it. Otherwise it builds one evidence
 * string with SourceEvidence, tries the ordered Rules table, then mechanical-only and
 * electrical-only phrases, and finally falls back to Unclassified. Every outcome other than
 * preservation goes through Apply, which writes all four scope fields together.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace RenriRio.Core.Domain;

public static class BreakdownScopeClassifier
{
    /// <summary>
    /// Order matters: the first rule with any matching token wins, so text containing both "first
    /// fix" and "variation" is classed FirstFix. Matching is a case-insensitive substring search,
    /// so short tokens such as "c&amp;s" or "vo " can match inside longer words.
    /// </summary>
    private static readonly (string Key, string[] Tokens)[] Rules =
    [
        (BreakdownScopeCatalog.CoreAndShell, ["core and shell", "core shell", "core & shell", "core-shell", "c&s"]),
        (BreakdownScopeCatalog.FullyFinished, ["fully finished", "full finish", "fit out", "fit-out"]),
        (BreakdownScopeCatalog.FirstFix, ["first fix", "1st fix"]),
        (BreakdownScopeCatalog.SecondFix, ["second fix", "2nd fix"]),
        (BreakdownScopeCatalog.FinalFix, ["final fix", "3rd fix"]),
        (BreakdownScopeCatalog.Variation, ["variation order", "variation", "vo "]),
        (BreakdownScopeCatalog.Additional, ["additional works", "additional work", "addendum"]),
        (BreakdownScopeCatalog.Optional, ["optional scope", "optional item", "option "]),
        (BreakdownScopeCatalog.Alternative, ["alternative scope", "alternative item", "alternate "]),
        (BreakdownScopeCatalog.FullBoq, ["full boq", "complete boq", "combined boq"]),
        (BreakdownScopeCatalog.MepOnly, ["mep only", "mep works"]),
        (BreakdownScopeCatalog.Mixed, ["mixed scope", "mixed package"]),
        (BreakdownScopeCatalog.Custom, ["custom scope"])
    ];

    public static void Assign(IEnumerable<BoqItem> items, bool preserveExisting = true)
    {
        foreach (BoqItem item in items)
        {
            Assign(item, preserveExisting);
        }
    }

    public static void Assign(BoqItem item, bool preserveExisting = true)
    {
        // When preserving, a non-blank key is only normalized and given a label if none exists;
        // confidence and evidence stay as they were.
        if (preserveExisting && !string.IsNullOrWhiteSpace(item.ScopePackageKey))
        {
            item.ScopePackageKey = BreakdownScopeCatalog.Normalize(item.ScopePackageKey);
            if (string.IsNullOrWhiteSpace(item.ScopePackageLabel))
            {
                item.ScopePackageLabel = BreakdownScopeCatalog.DisplayName(item.ScopePackageKey);
            }
            return;
        }

        string evidence = SourceEvidence(item);
        foreach ((string key, string[] tokens) in Rules)
        {
            // Within a rule, the first listed token that is found is the one quoted in the
            // evidence text.
            string? matched = tokens.FirstOrDefault(value => evidence.Contains(value, StringComparison.OrdinalIgnoreCase));
            if (matched is not null)
            {
                // Table matches get 0.96 confidence, the mechanical and electrical fallbacks get
                // 0.9, and Unclassified gets 0.
                Apply(item, key, 0.96, $"Source context contains '{matched}'.");
                return;
            }
        }
        // These checks run only when no table rule matched, so a sheet marked both "mechanical
        // only" and "first fix" is classed FirstFix.
        if (ContainsAny(evidence, ["mechanical only", "mechanical boq", "mech boq"]))
        {
            Apply(item, BreakdownScopeCatalog.MechanicalOnly, 0.9, "Source identifies a Mechanical-only package.");
            return;
        }
        if (ContainsAny(evidence, ["electrical only", "electrical boq", "elec boq"]))
        {
            Apply(item, BreakdownScopeCatalog.ElectricalOnly, 0.9, "Source identifies an Electrical-only package.");
            return;
        }
        // With preserveExisting false, this also overwrites any key the item already had.
        Apply(item, BreakdownScopeCatalog.Unclassified, 0d, "No reliable contractual scope marker was found in source context.");
    }

    /// <summary>
    /// Reads the export flag directly; nothing in this class sets it.
    /// </summary>
    public static bool IsIncluded(BoqItem item) => item.ScopePackageIncludedInExport;

    private static void Apply(BoqItem item, string key, double confidence, string evidence)
    {
        item.ScopePackageKey = BreakdownScopeCatalog.Normalize(key);
        // DisplayName normalizes the key itself, so the label always matches the stored key.
        item.ScopePackageLabel = BreakdownScopeCatalog.DisplayName(key);
        item.ScopePackageConfidence = confidence;
        item.ScopePackageEvidence = evidence;
    }

    private static string SourceEvidence(BoqItem item)
    {
        // Null or blank entries are collected here too and dropped when the string is built.
        var values = new List<string?>
        {
            Path.GetFileNameWithoutExtension(item.SourceFile), item.SourceRelativePath, item.SourceSheet
        };
        foreach (SourceOccurrence occurrence in item.SourceOccurrences)
        {
            values.Add(Path.GetFileNameWithoutExtension(occurrence.SourceFile));
            values.Add(occurrence.SourceRelativePath);
            values.Add(occurrence.SourceSheet);
            values.Add(occurrence.SourceSection);
            values.Add(occurrence.Package);
            if (occurrence.OriginalHierarchy is not null)
            {
                values.AddRange(occurrence.OriginalHierarchy);
            }
        }

        var builder = new System.Text.StringBuilder();
        foreach (string value in values.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            // Underscores, backslashes, slashes, hyphens and dots become spaces, so a file named
            // First_Fix-Lighting yields "First Fix Lighting" and can match "first fix".
            builder.Append(' ').Append(Regex.Replace(value!, "[_\\\\/\\-.]+", " "));
        }

        // Runs of whitespace collapse to single spaces so two-word tokens still match, and the
        // leading separator space is trimmed.
        return Regex.Replace(builder.ToString(), "\\s+", " ").Trim();
    }

    private static bool ContainsAny(string text, params string[] tokens) =>
        tokens.Any(token => text.Contains(token, StringComparison.OrdinalIgnoreCase));
}
