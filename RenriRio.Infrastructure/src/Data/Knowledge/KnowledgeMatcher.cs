using System.Collections.Concurrent;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// Links a BOQ line to the knowledge catalogue: a project override or a stored engineer correction
/// wins; otherwise catalogue names and aliases are scored against the line's words. Results of the
/// scoring are cached per signature until ClearCache.
/// </summary>
public sealed class KnowledgeMatcher
{
    private const decimal Firm = 0.8m;
    private const decimal Likely = 0.5m;
    private const decimal Margin = 0.15m;
    private readonly IKnowledgeV2Repository _repository;
    private readonly ConcurrentDictionary<string, KnowledgeMatchResult> _cache = new(StringComparer.Ordinal);

    public KnowledgeMatcher(IKnowledgeV2Repository repository) => _repository = repository;

    /// <summary>
    /// Lower-cased, Arabic letter variants unified, punctuation collapsed to single spaces and
    /// trimmed, so "PPR-Pipe, 20mm" gives "ppr pipe 20mm".
    /// </summary>
    public static string Normalize(string? text) => TextNormalizer.Normalize(text).Trim();

    /// <summary>
    /// Discipline, normalized description and normalized unit joined by '|'; the key engineer
    /// corrections are stored under.
    /// </summary>
    public static string Signature(BoqItem item) =>
        $"{item.Discipline}|{Normalize(item.Description)}|{Normalize(item.Unit)}";

    public void ClearCache() => _cache.Clear();

    public KnowledgeMatchResult Match(BoqItem item, IReadOnlyList<KnowledgeMatchOverride>? overrides = null)
    {
        var attributes = Attributes(item);
        var chosen = overrides?.Where(value => value.BoqItemId == item.Id).MaxBy(value => value.UpdatedAtUtc);
        if (chosen is not null && _repository.FindById(chosen.KnowledgeItemId) is { } overridden)
            return new KnowledgeMatchResult(overridden, 1, KnowledgeMatchConfidence.ManualSelected, "Engineer-approved project override", [], attributes);
        if (_repository.FindCorrection(item) is { } correction && _repository.FindById(correction.KnowledgeItemId) is { } corrected)
            return new KnowledgeMatchResult(corrected, 1, KnowledgeMatchConfidence.ManualSelected, "Engineer correction of the same description", [], attributes);
        return _cache.GetOrAdd(Signature(item) + "|" + Normalize(item.Material) + "|" + Normalize(item.SizeOrCapacity), _ => Score(item, attributes));
    }

    private KnowledgeMatchResult Score(BoqItem item, IReadOnlyList<KnowledgeAttribute> attributes)
    {
        var query = " " + Normalize($"{item.Description} {item.Material} {item.SizeOrCapacity}") + " ";
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        var aliases = _repository.Aliases.ToLookup(alias => alias.KnowledgeItemId, StringComparer.OrdinalIgnoreCase);
        // A name or alias found whole scores 1; found in part (a shared "water" or "distribution")
        // it scores half its share, so it ranks the entry among the candidates but stays below Likely.
        decimal Share(string text) { var terms = Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).ToArray(); var found = terms.Count(words.Contains); return terms.Length == 0 ? 0m : found == terms.Length ? 1m : Likely * found / terms.Length; }
        var candidates = _repository.Items
            .Where(knowledge => item.Discipline == MepDiscipline.Unknown || knowledge.Discipline == item.Discipline)
            .Select(knowledge =>
            {
                // Share of the catalogue name's words found in the line, in English or in Arabic,
                // or an alias's weight times the share of its terms found in it, whichever is
                // higher; a matching material adds a little.
                var coverage = Math.Max(Share(knowledge.Name.English), Share(knowledge.Name.Arabic));
                var alias = aliases[knowledge.Id].Select(value => Share(value.Text) * Math.Clamp(value.Weight, 0, 100) / 100m).DefaultIfEmpty(0m).Max();
                var score = Math.Max(coverage, alias);
                if (score > 0 && knowledge.Material.Length > 0 && Normalize(knowledge.Material) == Normalize(item.Material)) score += 0.1m;
                return (Item: knowledge, Score: Math.Min(1m, score), Reason: score < Likely ? "Only part of a catalogue name or alias found in the description" : alias >= coverage ? "Catalogue alias found in the description" : $"{coverage:P0} of the catalogue name found in the description");
            })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score).ThenBy(candidate => candidate.Item.Id, StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        if (candidates.Length == 0)
            return new KnowledgeMatchResult(null, 0, KnowledgeMatchConfidence.NoMatch, "No catalogue entry shares the description's words", [], attributes);
        var best = candidates[0];
        var close = candidates.Length > 1 && best.Score - candidates[1].Score < Margin;
        var confidence = best.Score >= Likely && close ? KnowledgeMatchConfidence.Ambiguous
            : best.Score >= Firm ? KnowledgeMatchConfidence.DeterministicAutoLinked
            : best.Score >= Likely ? KnowledgeMatchConfidence.Suggested
            : KnowledgeMatchConfidence.Low;
        var list = candidates.Select(candidate => new KnowledgeMatchCandidate(candidate.Item, candidate.Score,
            candidate.Score >= Firm ? KnowledgeMatchConfidence.DeterministicAutoLinked : candidate.Score >= Likely ? KnowledgeMatchConfidence.Suggested : KnowledgeMatchConfidence.Low,
            candidate.Reason)).ToArray();
        var reason = close && best.Score >= Likely ? $"{best.Reason}; another entry scores nearly as high" : best.Reason;
        // A weak best candidate is offered only as a candidate, never as the match.
        return new KnowledgeMatchResult(confidence == KnowledgeMatchConfidence.Low ? null : best.Item, best.Score, confidence, reason, list, attributes);
    }

    private static IReadOnlyList<KnowledgeAttribute> Attributes(BoqItem item) =>
        new[] { ("Material", item.Material), ("Size", item.SizeOrCapacity), ("Unit", item.Unit) }
            .Where(value => !string.IsNullOrWhiteSpace(value.Item2))
            .Select(value => new KnowledgeAttribute(value.Item1, value.Item2.Trim(), Normalize(value.Item2), 1m))
            .ToArray();
}
