/*
 * Loads the scope component rules and subject patterns from a JSON catalog once, when the type is
 * first used, and compiles them into case-insensitive regexes. Item text is capped in length and
 * has Arabic letter variants folded before any pattern sees it. Subject patterns then build a
 * family flag set, component rules yield matching keys, and the catalog's Arabic names serve
 * display.
 */
using RenriRio.Core.Domain;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

public sealed record ScopeComponentRule(
    string Key, string Name, ScopeAddOnCategory Category, ScopeItemFamily Families,
    Regex Pattern, ScopeQuantityBasis Basis = ScopeQuantityBasis.ProjectSpecific);

public static class ScopeAddOnRuleCatalog
{
    public const string Version = "1.1-location-coverage";
    private sealed record RuleEntry(string Key, string Name, string ArabicName, ScopeAddOnCategory Category, ScopeItemFamily Families, string Pattern, ScopeQuantityBasis Basis = ScopeQuantityBasis.ProjectSpecific);
    private sealed record SubjectEntry(ScopeItemFamily Family, string Pattern);
    private sealed record Definition(RuleEntry[] Components, SubjectEntry[] Subjects);
    /// <summary>
    /// Must stay above the static members that read Catalog, because static initializers run in
    /// textual order and those members would otherwise see null.
    /// </summary>
    private static readonly Definition Catalog = Load();
    public static IReadOnlyList<ScopeComponentRule> Rules { get; } = Catalog.Components.Select(rule => new ScopeComponentRule(rule.Key, rule.Name, rule.Category, rule.Families, Rx(rule.Pattern), rule.Basis)).ToArray();
    private static readonly Dictionary<string, RuleEntry> ByKey = Catalog.Components.ToDictionary(rule => rule.Key, StringComparer.Ordinal);
    private static readonly (ScopeItemFamily Family, Regex Pattern)[] FamilyPatterns = Catalog.Subjects.Select(subject => (subject.Family, Rx(subject.Pattern))).ToArray();
    private static readonly Regex HeadBoundary = Rx("\\bwith\\b|\\bincluding\\b|\\bcomplete with\\b|\\bcomprising\\b|شامل|متضمن|بما في ذلك");
    /// <summary>
    /// The Arabic catalog name is used only when Arabic is asked for, no decision description
    /// exists, the key is known and the name still equals the catalog name; any edited name falls
    /// back to DisplayName.
    /// </summary>
    public static string DisplayName(ScopeAddOn addon, bool arabic) =>
        arabic && string.IsNullOrWhiteSpace(addon.Decision?.Description) && ByKey.TryGetValue(addon.ScopeKey, out RuleEntry? rule) && addon.Name == rule.Name
            ? rule.ArabicName
            : addon.DisplayName;

    private static Definition Load()
    {
        var data = EngineeringCatalogResource.Read<Definition>("scope-components.v1.json");
        // This runs before ByKey is built, so a repeated key fails here with a data error rather
        // than inside ToDictionary.
        if (data.Components.Select(rule => rule.Key).Distinct(StringComparer.Ordinal).Count() != data.Components.Length)
            throw new InvalidDataException("Duplicate engineering scope component key.");
        return data;
    }
    /// <summary>
    /// NonBacktracking keeps matching linear in input length, and the 80 ms timeout throws
    /// RegexMatchTimeoutException if exceeded.
    /// </summary>
    internal static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(80));
    internal static string Text(string value)
    {
        // A 30,000-character value keeps only its first 25,000 characters.
        string bounded = value.Length <= 25_000 ? value : value[..25_000];
        // Alef forms, teh marbuta and alef maksura are folded so spelling variants hit the same
        // patterns.
        return bounded
            .Replace('أ', 'ا')
            .Replace('إ', 'ا')
            .Replace('آ', 'ا')
            .Replace('ة', 'ه')
            .Replace('ى', 'ي');
    }
    public static ScopeItemFamily FamilyFor(BoqItem item)
    {
        var text = Text($"{item.Description} {item.GeneralDescription} {item.System}");
        (ScopeItemFamily Family, Regex Pattern)[] patterns = FamilyPatterns;
        ScopeItemFamily result = ScopeItemFamily.None;
        // Families are ORed, so text matching two subjects carries both flags, and no match leaves
        // None.
        foreach (var pattern in patterns) if (pattern.Pattern.IsMatch(text)) result |= pattern.Family;
        return result;
    }
    public static string PrimaryText(BoqItem item)
    {
        string text = Text(item.Description);
        // A count of 2 splits only at the first boundary, so "Pump with motor" gives "Pump " (the
        // space is kept), and text without one comes back whole.
        string[] head = HeadBoundary.Split(text, 2);
        return head[0];
    }
    public static IReadOnlyList<string> ComponentKeys(string description)
    {
        string text = Text(description);
        // Every rule is tested, so several keys can return, in catalog order.
        return Rules.Where(rule => rule.Pattern.IsMatch(text)).Select(rule => rule.Key).ToArray();
    }
}
