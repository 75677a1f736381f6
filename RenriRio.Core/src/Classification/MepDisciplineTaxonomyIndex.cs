/*
 * Builds, once, a normalized copy of the taxonomy, with terms and exclusions trimmed, deduplicated
 * and stripped of empties. It also provides whole-phrase matching, in which a phrase counts only
 * when spaces surround it in the normalized text.
 */
using System.Collections.Concurrent;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

internal sealed record IndexedDisciplineTaxonomyEntry(
    DisciplineTaxonomyEntry Entry,
    string[] Terms,
    string[] Exclusions);

internal static class MepDisciplineTaxonomyIndex
{
    /// <summary>
    /// Counts how many distinct phrases occur, not how often each occurs, so a phrase repeated in
    /// the text still adds one.
    /// </summary>
    internal static int CountPhraseHits(string normalizedText, IEnumerable<string> normalizedPhrases) =>
        normalizedPhrases.Count(phrase => normalizedText.Contains(" " + phrase + " ", StringComparison.Ordinal));

    internal static bool ContainsPhrase(string normalizedText, string normalizedPhrase) =>
        normalizedPhrase.Length > 0 && normalizedText.Contains(" " + normalizedPhrase + " ", StringComparison.Ordinal);

    private static string NormalizePhrase(string value) => TextNormalizer.NormalizeForDiscipline(value).Trim();

    /// <summary>
    /// A null exclusion list becomes empty, and terms that normalize to the same string collapse to
    /// one, so they cannot count twice.
    /// </summary>
    internal static IReadOnlyList<IndexedDisciplineTaxonomyEntry> Entries { get; } =
        MepDisciplineTaxonomy.Entries.Select(entry =>
            new IndexedDisciplineTaxonomyEntry(
                entry,
                entry.Terms.Select(NormalizePhrase).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray(),
                (entry.Exclusions ?? Array.Empty<string>()).Select(NormalizePhrase).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray())).ToArray();
}
