/*
 * Saves the semantic classification and engineering text produced for bill-of-quantities rows and
 * reattaches them to newly staged rows on re-import. Each saved record is keyed by a SHA-256 hash
 * of the row's text fields and a version string. Each Create method builds a lookup once, from
 * previous items or saved evidence, and returns an action that is applied to a staged batch.
 * Evidence is reattached only when exactly one distinct candidate passes Matches, and a work stage
 * is copied only onto unclassified priced rows.
 */
namespace RenriRio.Core.UseCases;

using System.Globalization;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

public sealed record ImportSemanticEvidence(string ContentHash, BoqContextResult Result,
    string ExceptionalRowSignature = "")
{
    /// <summary>
    /// Version is the first hash input, so changing it invalidates every stored content hash and
    /// exceptional-row signature.
    /// </summary>
    public const string Version = "import-context-v2|priced-subject-relevance-9|arabic-recognition-1";

    public static string ExceptionalSignature(RenriRio.Core.Domain.BoqItem item)
    {
        // Rows that need no exceptional review get an empty signature, and
        // MatchesExceptionalSource accepts those rows without comparing.
        if (!item.RequiresExceptionalRowReview) return "";
        // Invariant culture keeps the quantity text stable across locales, and a null quantity
        // hashes as "<missing>" rather than as empty text.
        return Hash(item.ItemNumber, item.Unit, item.CapturedQuantity?.ToString(CultureInfo.InvariantCulture) ?? "<missing>",
            item.SourceOccurrences.FirstOrDefault()?.OriginalQuantityFormula ?? "");
    }

    public bool MatchesExceptionalSource(RenriRio.Core.Domain.BoqItem item) =>
        !item.RequiresExceptionalRowReview || ExceptionalRowSignature == ExceptionalSignature(item);

    public static string Hash(string description, string unit, string general, string section)
    {
        // Joining on U+001F keeps field boundaries in the hash, so "ab"+"c" and "a"+"bc" give
        // different digests.
        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join('\u001F', Version, description, unit, general, section));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    /// <summary>
    /// Identical text is not enough: a stored result with confidence 0.85, or a label missing from
    /// the validation sets, is rejected.
    /// </summary>
    public bool Matches(string description, string unit, string general, string section) =>
        ContentHash == Hash(description, unit, general, section)
        && Result.Confidence is >= 0.9 and <= 1 && double.IsFinite(Result.Confidence)
        && SemanticContextValidation.RowKinds.Contains(Result.RowKind)
        && SemanticContextValidation.Disciplines.Contains(Result.Discipline)
        && SemanticContextValidation.Stages.Contains(Result.WorkStage)
        && SemanticContextValidation.Scopes.Contains(Result.CommercialScope);

    public static string ExcludedSupplyNote(string description, string general)
    {
        var full = description + " " + general;
        // Matches English and Arabic installation-only or owner-supplied wording in either field,
        // ignoring case.
        if (!System.Text.RegularExpressions.Regex.IsMatch(full,
                @"installation\s+only|install\s+only|client[ -]supplied|free[ -]issue|تركيب\s+فقط|توريد\s+(?:بواسطة|من\s+طرف)\s+المالك",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            return "";
        return "Main material supply excluded; installation / client-supplied scope. Engineer approval required for supply rates.";
    }

    public static void RestoreUnchangedSources(IEnumerable<RenriRio.Core.Domain.BoqItem> staged,
        IEnumerable<RenriRio.Core.Domain.BoqItem> previous) =>
        CreateSourceRestore(previous)(staged);

    public static Action<IEnumerable<RenriRio.Core.Domain.BoqItem>> CreateSourceRestore(
        IEnumerable<RenriRio.Core.Domain.BoqItem> previous)
    {
        // Each source occurrence of a previous item adds one entry, and file names are upper-cased
        // so the file lookup ignores case.
        var sources = previous.Where(x => x.ImportSemantics is not null)
            .SelectMany(x => x.SourceOccurrences.Select(s => (s.SourceFile, s.SourceSheet, s.SourceRow, x.ImportSemantics!)))
            .ToLookup(x => (x.SourceFile.ToUpperInvariant(), x.SourceSheet, x.SourceRow));
        return staged =>
        {
            if (sources.Count == 0) return;
            foreach (var item in staged)
            {
                // Only the staged item's own file, sheet and row are looked up here, not its other
                // occurrences.
                var matches = sources[(item.SourceFile.ToUpperInvariant(), item.SourceSheet, item.SourceRow)]
                    .Select(x => x.Item4).Distinct()
                    .Where(x => x.Matches(item.Description, item.Unit, item.GeneralDescription, item.Section))
                    .ToArray();
                // No match or two distinct matches leave the item unchanged.
                if (matches.Length == 1)
                {
                    item.ImportSemantics = matches[0];
                    // The stage is set only if the item is still Unclassified, the row is a priced
                    // item, and the stored stage name parses as a WorkStage.
                    if (item.WorkStage == RenriRio.Core.Domain.WorkStage.Unclassified
                        && matches[0].Result.RowKind == "PricedItem"
                        && Enum.TryParse<RenriRio.Core.Domain.WorkStage>(matches[0].Result.WorkStage, out var stage))
                        item.WorkStage = stage;
                }
            }
        };
    }
    public static void RestoreSavedReviewEvidence(IEnumerable<RenriRio.Core.Domain.BoqItem> staged,
        IEnumerable<SourceImportSemanticEvidence> saved) =>
        CreateReviewRestore(saved)(staged);

    public static Action<IEnumerable<RenriRio.Core.Domain.BoqItem>> CreateReviewRestore(
        IEnumerable<SourceImportSemanticEvidence> saved)
    {
        var bySource = saved.ToLookup(e => (e.SourceFile.ToUpperInvariant(), e.SourceSheet, e.SourceRow));
        return staged =>
        {
            if (bySource.Count == 0) return;
            // Items that already carry semantics are skipped, so saved evidence only fills gaps
            // and never replaces it.
            foreach (var item in staged.Where(b => b.ImportSemantics is null))
            {
                // Unlike the source restore, every occurrence of the item is searched.
                var candidates = item.SourceOccurrences
                    .SelectMany(source => bySource[(source.SourceFile.ToUpperInvariant(), source.SourceSheet, source.SourceRow)])
                    .Select(entry => entry.Evidence).Distinct()
                    .Where(evidence => evidence.Matches(item.Description, item.Unit, item.GeneralDescription, item.Section))
                    .ToArray();
                if (candidates.Length != 1) continue;
                item.ImportSemantics = candidates[0];
                if (item.WorkStage == WorkStage.Unclassified
                    && candidates[0].Result.RowKind == "PricedItem"
                    && Enum.TryParse<WorkStage>(candidates[0].Result.WorkStage, out var stage)) item.WorkStage = stage;
            }
        };
    }

    public static void ReuseIdenticalEngineeringText(IEnumerable<RenriRio.Core.Domain.BoqItem> staged,
        IEnumerable<RenriRio.Core.Domain.BoqItem> previous) =>
        CreateEngineeringTextReuse(previous)(staged);

    public static Action<IEnumerable<RenriRio.Core.Domain.BoqItem>> CreateEngineeringTextReuse(
        IEnumerable<RenriRio.Core.Domain.BoqItem> previous)
    {
        // Keyed by the text hash rather than by position, so a moved row with unchanged text still
        // finds its text.
        var known = previous.Where(item => item.EngineeringUnderstanding is not null)
            .ToLookup(item => Hash(item.Description, item.Unit, item.GeneralDescription, item.Section));
        return staged =>
        {
            if (known.Count == 0) return;
            foreach (var item in staged)
            {
                // Taking two is enough to spot ambiguity: two previous items with the same text
                // mean nothing is reused.
                var matches = known[Hash(item.Description, item.Unit, item.GeneralDescription, item.Section)].Take(2).ToArray();
                if (matches.Length == 1) item.EngineeringUnderstanding = matches[0].EngineeringUnderstanding;
            }
        };
    }
}
