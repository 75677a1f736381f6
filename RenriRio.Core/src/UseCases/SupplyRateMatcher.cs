/*
 * Fills material supply rates on BOQ items from a fixed list of price references. For each item
 * that the pricing context marks for lookup, references of the same discipline and compatible unit
 * are scored. The best one scoring at least 0.55 is copied onto the item with its supplier, PO
 * number and provenance. Apply returns how many items it updated.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.PricingIntelligence;
using System.Threading; using RenriRio.Core.Analysis;

namespace RenriRio.Core.UseCases;

public sealed class SupplyRateMatcher(IReadOnlyList<PriceReference> references)
{
    public int Apply(IList<BoqItem> items, bool overwriteExisting = false, QsProjectProfile? profile = null)
    {
        var resolver = new GlobalMepPricingContextEngine(profile);
        var count = 0;
        foreach (var item in items)
        {
            if (!resolver.Resolve(item).ShouldLookupSupplyRate)
            {
                continue;
            }

            // A positive rate is kept unless overwriteExisting is set, while a zero or negative
            // rate is always replaced.
            if (!overwriteExisting && item.MaterialSupplyRate > 0)
            {
                continue;
            }

            var best = references
                .Where(reference => reference.Discipline == item.Discipline &&
                                    UnitCompatible(item.Unit, reference.Unit))
                .Select(reference => (reference, score: Score(item, reference)))
                .Where(candidate => candidate.score >= 0.55m)
                .OrderByDescending(candidate => candidate.score)
                .ThenByDescending(candidate => candidate.reference.SourceType.Equals("PO", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(candidate => candidate.reference.Date)
                .FirstOrDefault();
            if (best.reference is null)
            {
                continue;
            }

            // The guard runs before any field is written, so if it throws, this item stays
            // unchanged.
            DisciplineIntegrityGuard.ValidatePriceLink(item, best.reference);
            item.MaterialSupplyRate = best.reference.Price;
            item.ApplySourceSupplier(best.reference.Supplier);
            item.ManualNumericInputs.Remove(nameof(BoqItem.MaterialSupplyRate));
            item.PoNumber = best.reference.PoNumber;
            item.PricingSource = $"{best.reference.SourceType} · {best.reference.Date:yyyy-MM-dd}";
            item.PricingConfidence = decimal.Round(best.score, 2);
            item.PriceSourceType = best.reference.SourceType;
            item.PriceSourceVendor = best.reference.Supplier;
            item.PriceSourceReference = best.reference.PoNumber;
            count++;
        }

        return count;
    }

    private static decimal Score(BoqItem item, PriceReference reference)
    {
        var source = CommercialPriceIntelligenceEngine.AnalyzeItem(item.Description, item.FamilyKey, item.Section);
        var candidate = CommercialPriceIntelligenceEngine.AnalyzeItem(reference.Description, reference.FamilyKey, reference.Section);
        // A failed exact-match check scores 0, below the 0.55 threshold, so that reference is
        // never chosen.
        if (!CommercialPriceIntelligenceEngine.CanBeExactMatch(source, candidate, out _)) return 0m;
        var score = 0m;
        var left = TextNormalizer.Normalize(item.FamilyKey);
        var right = TextNormalizer.Normalize(reference.FamilyKey);
        // The weights add up to at most 1.00. An exact family key with the unit bonus (0.45 +
        // 0.10) reaches 0.55 on its own. A partial key with matching section (0.28 + 0.15 + 0.10 =
        // 0.53) also needs a token similarity of at least about 0.067, for example 1 shared token
        // in 10.
        if (left.Length > 2 && left == right)
        {
            score += .45m;
        }
        else if (left.Length > 2 && right.Trim().Length > 2 && (left.Contains(right.Trim(), StringComparison.Ordinal) || right.Contains(left.Trim(), StringComparison.Ordinal)))
        {
            score += .28m;
        }

        if (TextNormalizer.Normalize(item.Section) == TextNormalizer.Normalize(reference.Section))
        {
            score += .15m;
        }

        // Apply only scores references that already passed UnitCompatible, so there this always
        // adds 0.10.
        if (UnitCompatible(item.Unit, reference.Unit))
        {
            score += .10m;
        }

        score += .30m * TokenSimilarity(item.Description, reference.Description);
        return Math.Min(1m, score);
    }

    private static decimal TokenSimilarity(string left, string right)
    {
        // Jaccard similarity over distinct normalized tokens longer than two characters: {abc,
        // def, ghi} and {abc, def, xyz} share 2 of 4 tokens, giving 0.5 and so 0.15 of score.
        var leftTokens = TextNormalizer.Normalize(left).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length > 2).ToHashSet();
        var rightTokens = TextNormalizer.Normalize(right).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length > 2).ToHashSet();
        if (leftTokens.Count == 0 || rightTokens.Count == 0)
        {
            return 0m;
        }

        var intersection = leftTokens.Count(rightTokens.Contains);
        var union = leftTokens.Union(rightTokens).Count();
        return union == 0 ? 0m : (decimal)intersection / union;
    }

    /// <summary>
    /// A blank unit on either side counts as compatible.
    /// </summary>
    private static bool UnitCompatible(string left, string right) =>
        string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) ||
        TextNormalizer.CompactKey(left) == TextNormalizer.CompactKey(right);
}
