/*
 * Indexes source rows already recorded in a project so they can be found by description and unit.
 * The constructor gathers occurrences from classified items, relevance-review items, survey
 * sources, import-audit captures and unclassified rows into one map keyed by source location. It
 * then fills in package fields that are missing and builds exact-text, normalized-text and token
 * lookups over the result. VerifiedMatches and Search read those lookups, and Get turns a key
 * taken from their results back into its entry. All lookups are filled once in the constructor and
 * not changed afterwards.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed class ManualSourceIndex
{
    /// <summary>
    /// Key-to-entry map; it is the constructor's case-insensitive dictionary, so Get ignores the
    /// case of the key.
    /// </summary>
    private readonly Dictionary<string, ManualSourceEntry> _byKey;
    /// <summary>
    /// Entries grouped by description with only outer whitespace trimmed, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, ManualSourceEntry[]> _exact;
    /// <summary>
    /// Entries grouped by Normalize(description); shared by VerifiedMatches and the second stage of
    /// Search.
    /// </summary>
    private readonly Dictionary<string, ManualSourceEntry[]> _normalized;
    /// <summary>
    /// Inverted index from each token of an entry's description and location to the keys of the
    /// entries that contain it.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _tokens = new(StringComparer.Ordinal);
    public IReadOnlyList<ManualSourceEntry> Entries { get; }
    public Guid ProjectId { get; }

    public static string Key(SourceOccurrence s) => ProjectEligibilityReevaluation.SourceKey(s.SourceFile, s.SourceSheet, s.SourceRow);
    public static string Normalize(string? text) => TextNormalizer.NormalizeForDiscipline(text).Trim();
    public static string UnitKey(string? text) => EngineeringUnitNormalizer.Normalize(text).Symbol.ToUpperInvariant();
    /// <summary>
    /// Keeps runs of letters and digits from the normalized text, without duplicates and without
    /// one-character runs, so "a 24000 BTU" yields no token for "a".
    /// </summary>
    private static string[] Tokens(string text) => Regex.Matches(Normalize(text), "[\\p{L}\\p{N}]+").Select(m => m.Value).Distinct().Where(t => t.Length > 1).ToArray();

    public ManualSourceIndex(ProjectState project, CancellationToken token = default)
    {
        ProjectId = project.ProjectId;
        var entries = new Dictionary<string, ManualSourceEntry>(StringComparer.OrdinalIgnoreCase);
        void Add(SourceOccurrence source, BoqItem? item, Guid? linked, bool review)
        {
            // Rows already tied to a manual addition, and occurrences without a positive row or a
            // file name, are not indexed.
            if (source.ManualAdditionId is not null || source.SourceRow <= 0 || source.SourceFile.Length == 0) return;
            var k = Key(source);
            // TryAdd keeps the first entry for a key, so the order of the passes below sets
            // priority: a row first met under a classified item keeps that item's link even if a
            // later pass meets the same row.
            entries.TryAdd(k, new(k, source, item, linked, review));
        }
        // Only this pass records a linked item id; every later pass passes null.
        foreach (var f in project.MechanicalItems.Concat(project.ElectricalItems))
            foreach (var s in f.SourceOccurrences) Add(s, f, f.Id, false);
        // Review items may lack occurrence lists, so ReviewSources builds one from the item's own
        // fields.
        foreach (var m in project.MepRelevanceReview.Concat(project.QuantitySurvey?.MepRelevanceReview ?? []))
        {
            foreach (var s in ReviewSources(m.Item)) Add(s, m.Item, null, true);
        }
        foreach (var f in project.QuantitySurvey?.MechanicalSources.Concat(project.QuantitySurvey.ElectricalSources) ?? [])
            foreach (var s in f.SourceOccurrences) Add(s, f, null, false);
        // Audit candidates carry no SourceOccurrence, so one is built from the captured fields,
        // with a missing quantity becoming 0.
        foreach (var p in (project.ImportAudits.Concat(project.QuantitySurvey?.ImportAudits ?? [])).SelectMany(a => a.CompleteCapture ?? [])) {
            // Cancellation is checked once per capture here and once per entry in the token pass.
            token.ThrowIfCancellationRequested();
            foreach (var c in p.Candidates)
                Add(new SourceOccurrence(p.SourceFile, Path.GetFileName(p.SourceFile), c.Sheet, c.AnchorRow, c.Quantity ?? 0, c.OriginalItemNumber, default, c.CapturedItemId,
                    "", "", c.OriginalDescription, c.Unit, 0, 0, c.GeneralDescription, c.FinalDiscipline, WorkStage.Unclassified,
                    c.SourceDescriptionColumn, 0, 0, 0, true, "", "", "", "", "", "", "", null, "", c.GeneralDescription, 0, "", "", "", "", "", "",
                    MepDiscipline.Unknown, true, "", "", "", MepDiscipline.Unknown, false, "", 0, "Existing detector", c.CapturedItemId,
                    c.SourceRowIds, "", 0, 0, c.BoqItemId ?? Guid.Empty, default, 0, "", "", false, !c.Quantity.HasValue, 0, "", false, 0), null, null, true);
        }
        // Unclassified and survey review rows are converted the same way and marked for review.
        foreach (var re in project.UnclassifiedItems.Concat(project.QuantitySurvey?.ReviewItems ?? []))
            Add(new(re.SourceFile, re.SourceRelativePath, re.SourceSheet, re.SourceRow, re.Quantity, re.ItemNumber, re.ImportBatchId, "", "", "", re.Description, re.Unit,
                re.OriginalUnitRate, re.OriginalAmount, re.ParentSection, re.DetectedDiscipline, re.WorkStage, 0, 0, 0, 0, true, "", "", "", "", "", "", "", null, "", "", 0,
                "", "", "", "", "", "", MepDiscipline.Unknown, true, "", "", "", MepDiscipline.Unknown, false, "", 0, "Existing detector", "", null, "", 0, 0,
                default, default, 0, "", "", false, re.QuantityUnresolved, 0, "", false, 0), null, null, true);
        // Package detection runs over the distinct source files of all gathered entries.
        var packages = BreakdownPackagePresentation.Detect(entries.Values.Select(e => e.Source.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase));
        // ToArray copies the pairs so entries can be replaced while looping; only entries with an
        // empty package id whose file was detected get the detected key and title.
        foreach (var (k, e) in entries.ToArray())
            if (e.Source.SourceLogicalPackageId.Length == 0 && packages.TryGetValue(e.Source.SourceFile, out var document))
                entries[k] = e with { Source = e.Source with { SourceLogicalPackageId = document.Key, SourceLogicalPackageName = document.Title, Package = document.Title } };
        _byKey = entries;
        Entries = entries.Values.ToArray();
        _exact = Entries.GroupBy(e => e.Description.Trim(), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // Rows whose descriptions differ only in ways Normalize removes share one bucket here.
        _normalized = Entries.GroupBy(e => Normalize(e.Description), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        foreach (var e in Entries)
        {
            token.ThrowIfCancellationRequested();
            // Location text is tokenized together with the description, so a query can reach an
            // entry through its location words.
            foreach (var t in Tokens($"{e.Description} {e.Location}"))
            {
                if (!_tokens.TryGetValue(t, out var s)) _tokens[t] = s = new();
                s.Add(e.Key);
            }
        }
    }

    /// <summary>
    /// Returns the item's own occurrences when it has any; otherwise one occurrence built from the
    /// item's fields if it has a positive row and a file name; otherwise an empty list.
    /// </summary>
    internal static IReadOnlyList<SourceOccurrence> ReviewSources(BoqItem item) => item.SourceOccurrences.Count > 0 ? item.SourceOccurrences : item.SourceRow > 0 && item.SourceFile.Length > 0 ? [new SourceOccurrence(item.SourceFile, item.SourceRelativePath, item.SourceSheet, item.SourceRow, item.Quantity,
        item.ItemNumber, default, "", "", "", item.Description, item.Unit, 0, 0, item.Section, item.Discipline, WorkStage.Unclassified,
        0, 0, 0, 0, false, "", "", "", "", "", "", "", null, "", item.GeneralDescription, 0, "", "", "", "", "", "",
        MepDiscipline.Unknown, true, "", "", "", MepDiscipline.Unknown, false, "", 0, "Existing detector", "", null, "", 0, 0, item.Id, default, 0,
        item.LogicalPackageId, item.LogicalPackageName, false, false, 0, "", false, 0)] : [];
    /// <summary>
    /// When the unit's symbol key is empty no unit filter applies; otherwise an entry needs the
    /// same upper-cased symbol.
    /// </summary>
    public IReadOnlyList<ManualSourceEntry> VerifiedMatches(string query, string unit = "")
    {
        var symbol = UnitKey(unit);
        return (_normalized.GetValueOrDefault(Normalize(query)) ?? []).Where(e => symbol.Length == 0 || UnitKey(e.Unit) == symbol).ToArray();
    }
    /// <summary>
    /// Throws InvalidOperationException rather than returning null when the key is not indexed.
    /// </summary>
    public ManualSourceEntry Get(string key) => _byKey.TryGetValue(key, out var e) ? e : throw new InvalidOperationException("The selected source is no longer indexed.");
    /// <summary>
    /// Matches come in stages: exact trimmed text, then normalized text, and only if both find
    /// nothing, token-based technical suggestions; each key appears once and the list stops at
    /// limit.
    /// </summary>
    public IReadOnlyList<ManualSourceMatch> Search(string query, string unit = "", int limit = 200, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        // A limit of 0 becomes 1 and 5000 becomes 1000.
        limit = Math.Clamp(limit, 1, 1000); var result = new List<ManualSourceMatch>(); var seen = new HashSet<string>();
        var unitKey = UnitKey(unit);
        bool accepted(ManualSourceEntry e) => unitKey.Length == 0 || UnitKey(e.Unit) == unitKey;
        void Add(IEnumerable<ManualSourceEntry> source, ManualMatchKind kind) {
            foreach (var e in source)
            {
                token.ThrowIfCancellationRequested();
                if (result.Count == limit) break;
                // The seen set keeps an entry already found by exact text from being added again
                // as Normalized.
                if (accepted(e) && seen.Add(e.Key)) result.Add(new(e, kind));
            }
        }
        Add(_exact.GetValueOrDefault(query.Trim()) ?? [], ManualMatchKind.Exact);
        Add(_normalized.GetValueOrDefault(Normalize(query)) ?? [], ManualMatchKind.Normalized);
        // Text matches end the search, so technical suggestions are never mixed with them.
        if (result.Count > 0) return result;
        var sets = Tokens(query).Select(t => _tokens.GetValueOrDefault(t)).ToArray();
        // Every query token must exist in the index, so one unknown token, or a query whose tokens
        // are all single characters, yields nothing.
        if (sets.Length == 0 || sets.Any(s => s is null)) return result;
        // Starting from the smallest set keeps the intersection cheap: with sets of 3, 40 and 900
        // keys, only 3 candidates are checked against the other two.
        var ordered = sets.OrderBy(s => s!.Count).ToArray();
        var parser = new DynamicTechnicalParser();
        var required = parser.Parse(query, new BoqItem());
        // At most 2000 intersected keys are examined, whatever the limit.
        foreach (var k in ordered[0]!.Where(k => ordered.Skip(1).All(s => s!.Contains(k))).Take(2000))
        {
            token.ThrowIfCancellationRequested();
            if (result.Count == limit) break;
            var e = _byKey[k]; if (!accepted(e) || seen.Contains(k)) continue;
            var actual = parser.Parse(e.Description, new BoqItem());
            // A candidate is rejected only when it parses an attribute that the query also has
            // with a different value; attributes the candidate lacks do not reject it.
            if (!required.Any(s => actual.TryGetValue(s.Key, out var v) && v != s.Value)) { seen.Add(k); result.Add(new(e, ManualMatchKind.TechnicalSuggestion)); }
        }
        return result;
    }
}
