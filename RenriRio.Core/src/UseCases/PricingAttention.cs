/*
 * Adds warnings to each item's PricingAttentionReason in three passes over one array. The first
 * pass flags trade-only items that have no Family override, and items whose source BOQs carry
 * notes. The second flags items with no unit. The third groups items that share package,
 * discipline and normalized description, and names how the members still differ. Join appends each
 * warning on a new line under any text already there.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class PricingAttention
{
    public static void Annotate(IEnumerable<BoqItem> items)
    {
        // Enumerated once so that all three passes see and change the same item objects.
        var list = items.ToArray();
        foreach (var item in list)
        {
            if (item.IsTradeOnlyItem
                && EngineeringOverrideService.Value(item, EngineeringOverrideField.Family) is null)
                item.PricingAttentionReason = Join(item.PricingAttentionReason,
                    "Review product family · مراجعة عائلة البند");

            var notes = SourceItemNotes.Texts(item);
            if (notes.Length > 0)
            {
                // With five notes this gives the first three, each shortened by Concise and joined
                // by "; ", then "; +2 more source note(s)".
                var preview = string.Join("; ", notes.Take(3).Select(Concise));
                if (notes.Length > 3)
                    preview += $"; +{notes.Length - 3} more source note(s)";
                item.PricingAttentionReason = Join(item.PricingAttentionReason,
                    "Source BOQs contain pricing-relevant notes: " + preview + ". Open Location for the exact occurrences.");
            }
        }

        // A unit that is null, empty or only whitespace counts as missing.
        foreach (var item in list.Where(static item => string.IsNullOrWhiteSpace(item.Unit)))
            item.PricingAttentionReason = Join(item.PricingAttentionReason,
                "Source unit is missing. Item and quantity are preserved. Confirm the unit before generating a price analysis or export-back rate link.");
        // Descriptions that normalize to empty are skipped. Only groups with at least two members
        // are flagged.
        foreach (var group in list.GroupBy(static item => (
                     Package: item.LogicalPackageId,
                     item.Discipline,
                     Description: UniquePackagePricing.Normalize(item.Description)))
                     .Where(static group => group.Key.Description.Length > 0 && group.Count() > 1))
        {
            var reasons = new List<string>();
            if (group.Select(static item => UniquePackagePricing.Normalize(item.Unit)).Distinct().Count() > 1)
                reasons.Add("different units");
            if (group.Select(static item => item.ScopePackageKey).Distinct().Count() > 1)
                reasons.Add("different scopes");
            // Each item's notes are compared as one newline-joined string, so the same notes in a
            // different order count as different.
            if (group.Select(static item => string.Join("\n", SourceItemNotes.Texts(item))).Distinct().Count() > 1)
                reasons.Add("different source notes");
            if (group.Select(static item => item.WorkStage).Distinct().Count() > 1)
                reasons.Add("different work stages");
            // If none of the four checks finds a difference, a general reason is used so the
            // warning is still added.
            if (reasons.Count == 0)
                reasons.Add("technical, hierarchy, pricing or source-context differences");
            foreach (var item in group)
                item.PricingAttentionReason = Join(item.PricingAttentionReason,
                    "Similar descriptions remain separate: " + string.Join(", ", reasons)
                    + ". Review Location and source conditions before Combine.");
        }
    }

    private static string Concise(string text)
    {
        // A null separator array splits on any whitespace, so runs of spaces, tabs and newlines
        // become one space. Longer text is cut to 117 characters plus "...", which is exactly 120.
        var value = string.Join(' ', text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        return value.Length <= 120 ? value : value[..117] + "...";
    }

    /// <summary>
    /// Empty sides are dropped. When both sides are ordinally equal, the text is kept once instead
    /// of repeated.
    /// </summary>
    private static string Join(string left, string right) =>
        string.Join("\n", new[] { left, right }.Where(static value => value.Length > 0).Distinct(StringComparer.Ordinal));
}
