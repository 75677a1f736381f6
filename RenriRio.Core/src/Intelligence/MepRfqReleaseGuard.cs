/*
 * Checks that every selected canonical item has passed its RFQ gate, returning the items or
 * throwing with the combined distinct blocking reasons.
 */
namespace RenriRio.Core.Intelligence;

public static class MepRfqReleaseGuard
{
    public static IReadOnlyList<MepCanonicalItem> RequireReleased(IEnumerable<MepCanonicalItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Materialized once so the input is enumerated a single time across the empty check, the
        // filter and the return.
        MepCanonicalItem[] materialized = items.ToArray();
        if (materialized.Length == 0)
        {
            throw new InvalidOperationException("No canonical items were selected for RFQ release.");
        }

        MepCanonicalItem[] blocked = materialized
            .Where(item => !item.RfqGate.IsReleased)
            .ToArray();
        if (blocked.Length > 0)
        {
            IEnumerable<string> reasons = blocked
                .SelectMany(item => item.RfqGate.BlockingReasons)
                .Distinct(StringComparer.Ordinal);
            throw new InvalidOperationException(
                $"RFQ release blocked for {blocked.Length} canonical item(s): {string.Join("; ", reasons)}");
        }

        return materialized;
    }
}
