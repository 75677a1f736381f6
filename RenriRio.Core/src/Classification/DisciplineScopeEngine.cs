/*
 * Classifies a free-text item description into a primary MEP discipline and equipment family by
 * matching whole-word aliases from a JSON subject catalog. Analyze normalizes the text and drops
 * leading action words through SubjectText. It then cuts the text at the first scope boundary and
 * at " between ", and checks both sides of the first " and " for conflicting disciplines before
 * FindSubject picks the primary subject. Mechanical subjects also collect power, control and
 * drainage interfaces from the full text, and electrical subjects record the first mechanical
 * family mentioned. All lookup tables are static and built once when the type is first used.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public sealed record DisciplineScopeAssessment(
    MepDiscipline PrimaryDiscipline,
    string Family,
    string Subject,
    IReadOnlyList<EmbeddedEngineeringScope> EmbeddedScopes,
    string RelatedEquipment,
    bool IsDecisive,
    bool IsMixed);

public static class DisciplineScopeEngine
{
    public static DisciplineScopeAssessment Analyze(string description)
    {
        string text = TextNormalizer.NormalizeForDiscipline(description).Trim();
        string source = SubjectText(text);
        int end = source.Length;
        // The head ends at the earliest boundary found, so in "fan coil unit with thermostat" only
        // "fan coil unit" can decide the subject.
        foreach (string boundary in ScopeBoundaries)
        {
            int index = source.IndexOf(boundary, StringComparison.Ordinal);
            if (index >= 0)
                end = Math.Min(end, index);
        }
        string head = source[..end];
        int comparison = head.IndexOf(" between ", StringComparison.Ordinal);
        if (comparison >= 0)
            head = head[..comparison];
        // Only the first " and " is examined; the offset 5 skips the five characters of " and ".
        int and = head.IndexOf(" and ", StringComparison.Ordinal);
        if (and >= 0)
        {
            var first = FindSubject(head[..and]);
            var second = FindSubject(head[(and + 5)..]);
            // Conflicting disciplines on each side give a Mixed result with IsDecisive false and
            // no embedded scopes.
            if (first.Rule is not null && second.Rule is not null && first.Rule.Discipline != second.Rule.Discipline)
                return new(MepDiscipline.Mixed, "Mixed scope", head, [], "", false, true);
        }
        var primary = FindSubject(head);
        // The earliest related-object separator marks where the served object begins; with no
        // separator the whole head counts.
        int relatedStart = RelatedObjectBoundaries
            .Select(separator => head.IndexOf(separator, StringComparison.Ordinal))
            .Where(index => index >= 0)
            .DefaultIfEmpty(head.Length)
            .Min();
        // A subject found only after a separator such as " for " describes what is served, so the
        // search repeats on the text before it.
        if (primary.Index > relatedStart)
            primary = FindSubject(head[..relatedStart]);
        // No alias matched, so the result is Unknown and not decisive.
        if (primary.Rule is null)
            return new(MepDiscipline.Unknown, "", head, [], "", false, false);
        // The second half is checked again against the primary chosen after narrowing, which can
        // differ from the first-half match above.
        if (and >= 0)
        {
            var second = FindSubject(head[(and + 5)..]);
            if (second.Rule is not null && second.Rule.Discipline != primary.Rule.Discipline)
                return new(MepDiscipline.Mixed, "Mixed scope", head, [], "", false, true);
        }
        // Embedded scopes search the full text, not the head, so terms after boundaries like "
        // with " still count; each Add contributes at most one entry.
        var scopes = new List<EmbeddedEngineeringScope>(3);
        if (primary.Rule.Discipline == MepDiscipline.Mechanical)
        {
            Add(scopes, text, PowerTerms, MepDiscipline.Electrical, "Power interface");
            Add(scopes, text, ControlTerms, MepDiscipline.Electrical, "Controls interface");
            Add(scopes, text, DrainTerms, MepDiscipline.Mechanical, "Condensate drainage");
        }
        // Subjects is ordered longest alias first, so the longest mechanical alias present
        // supplies the family; with no match the default tuple has a null Rule and gives "".
        string relatedEquipment = primary.Rule.Discipline == MepDiscipline.Electrical
            ? Subjects.Where(value => value.Rule.Discipline == MepDiscipline.Mechanical)
                .FirstOrDefault(value => ContainsPhrase(text, value.Phrase)).Rule?.Family ?? ""
            : "";
        return new(primary.Rule.Discipline, primary.Rule.Family, head, scopes, relatedEquipment, true, false);
    }

    /// <summary>
    /// Text starting with "supply air " is returned as is so that "supply" is not removed as an
    /// action word.
    /// </summary>
    public static string SubjectText(string normalized)
    {
        string text = normalized.Trim();
        if (text.StartsWith("supply air ", StringComparison.Ordinal))
            return text;
        if (text.StartsWith("s i ", StringComparison.Ordinal))
            text = text[4..];
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int index = 0;
        // At most 12 leading action words are skipped, e.g. "supply and install the fan coil unit"
        // becomes "fan coil unit"; if every word is an action word the result is empty.
        while (index < Math.Min(words.Length, 12) && LeadingActions.Contains(words[index]))
            index++;
        return string.Join(' ', words.Skip(index));
    }

    private static void Add(
        List<EmbeddedEngineeringScope> scopes,
        string text,
        string[] terms,
        MepDiscipline discipline,
        string scope)
    {
        string? term = terms.FirstOrDefault(term => ContainsPhrase(text, term));
        if (term is not null)
            scopes.Add(new(discipline, scope, term));
    }

    /// <summary>
    /// An electrical alias ending exactly at the end of the text wins, longest first; otherwise the
    /// earliest match wins, with ties going to the longer phrase. With no match, Rule is null.
    /// </summary>
    private static (SubjectRule? Rule, string Phrase, int Index) FindSubject(string text)
    {
        var matches = Subjects
            .Select(value => (value.Rule, value.Phrase, Index: PhraseIndex(text, value.Phrase)))
            .Where(value => value.Index >= 0)
            .ToArray();
        var suffix = matches.Where(value => value.Rule.Discipline == MepDiscipline.Electrical && value.Index + value.Phrase.Length == text.Length)
            .OrderByDescending(value => value.Phrase.Length)
            .FirstOrDefault();
        if (suffix.Rule is not null)
            return suffix;
        return matches.OrderBy(value => value.Index).ThenByDescending(value => value.Phrase.Length).FirstOrDefault();
    }

    private static int PhraseIndex(string text, string phrase)
    {
        // Padding both strings with spaces enforces whole-word matches, and the padded index
        // equals the phrase's start in the unpadded text.
        int index = (" " + text + " ").IndexOf(" " + phrase + " ", StringComparison.Ordinal);
        return index >= 0 ? index : -1;
    }

    private static bool StartsWithPhrase(string text, string phrase) =>
        text == phrase || text.StartsWith(phrase + " ", StringComparison.Ordinal);

    private static bool ContainsPhrase(string text, string phrase) =>
        (" " + text + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);

    /// <summary>
    /// Terms are normalized the same way as descriptions so that ContainsPhrase compares like with
    /// like.
    /// </summary>
    private static string[] Normalize(string[] terms) => terms.Select(term => TextNormalizer.NormalizeForDiscipline(term).Trim()).ToArray();

    private sealed record SubjectRule(MepDiscipline Discipline, string Family, string[] Aliases);

    private static readonly SubjectRule[] Rules =
        EngineeringCatalogResource.Read<SubjectRule[]>("discipline-subjects.v1.json");

    /// <summary>
    /// All aliases are flattened and sorted longest first, so more specific phrases come first in
    /// every first-match search.
    /// </summary>
    private static readonly (SubjectRule Rule, string Phrase)[] Subjects =
        Rules.SelectMany(rule => rule.Aliases.Select(alias => (Rule: rule, Phrase: TextNormalizer.NormalizeForDiscipline(alias).Trim())))
            .OrderByDescending(value => value.Phrase.Length)
            .ToArray();
    private static readonly HashSet<string> LeadingActions = new(StringComparer.Ordinal)
    {
        "supply", "install", "installation", "test", "testing", "commission", "commissioning", "and", "of", "the", "only",
        "توريد", "وتركيب", "تركيب", "واختبار", "اختبار", "وتشغيل", "تشغيل", "و", "فقط",
    };
    private static readonly string[] ScopeBoundaries = [" complete with ", " including ", " with ", " شامل ", " شامله ", " مزود "];
    private static readonly string[] PowerTerms = Normalize(["power connection", "power supply", "electrical connection", "تغذية كهربائية"]);
    private static readonly string[] ControlTerms = Normalize(["control wiring", "thermostat", "bms interface", "control interface", "ثرموستات", "اسلاك التحكم"]);
    private static readonly string[] DrainTerms = Normalize(["condensate", "drain connection", "صرف التكثيف"]);
    private static readonly string[] RelatedObjectBoundaries = [" for ", " to ", " serving ", " feeding ", " dedicated to ", " suitable for "];
}
