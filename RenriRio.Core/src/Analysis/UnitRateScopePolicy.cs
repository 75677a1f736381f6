/*
 * Decides which unit-rate cost entries a pricing mode includes and rejects build-ups whose
 * structure does not hold together. An entry's commercial scope is its explicit CommercialScope,
 * or else a default taken from its category id. Eligible matches that scope against the selected
 * mode, and Included also drops entries covered by a direct quoted entry. Compile calls Validate
 * before it relies on Included.
 */
namespace RenriRio.Core.Analysis;
public static class UnitRateScopePolicy
{
    /// <summary>
    /// Ids outside the category set, such as the per-component rows of a profile build-up, get
    /// Unspecified and are eligible only in SupplyAndInstall.
    /// </summary>
    public static UnitRateCostScope DefaultScope(UnitRateCostEntry entry) => entry.Id switch
    {
        "materials" => UnitRateCostScope.Supply,
        "equipment" or "labor" or "civil" or "consumables" or "excavation" or "backfill" or "testing" => UnitRateCostScope.Installation,
        "transport" => UnitRateCostScope.Supply,
        _ => UnitRateCostScope.Unspecified
    };
    public static UnitRateCostScope Scope(UnitRateCostEntry entry) => entry.CommercialScope ?? DefaultScope(entry);
    /// <summary>
    /// Mode names are compared exactly; any other string throws.
    /// </summary>
    public static bool Eligible(string mode, UnitRateCostEntry entry) => mode switch
    {
        "SupplyAndInstall" => true,
        "SupplyOnly" => Scope(entry) == UnitRateCostScope.Supply,
        "InstallationOnly" => Scope(entry) == UnitRateCostScope.Installation,
        _ => throw new InvalidDataException("Unknown unit-rate pricing mode: " + mode)
    };
    public static void Validate(UnitRateBuildUp book)
    {
        if (!book.Modes.TryGetValue(book.Scope, out var mode)) throw new InvalidDataException("Missing selected pricing mode.");
        // Ids compare ordinally, so "Labor" and "labor" count as different entries.
        if (mode.Entries.Select(e => e.Id).Distinct(StringComparer.Ordinal).Count() != mode.Entries.Count) throw new InvalidDataException("Duplicate unit-cost category.");
        foreach (var entry in mode.Entries)
            if (entry.Direct && entry.Id.StartsWith("el-route:"))
                throw new InvalidDataException("Route resources retain derived quantities. Edit the take-off or resource rate instead of replacing the route cost.");
        foreach (var entry in mode.Entries)
            if (entry.CommercialScope is { } s && !Enum.IsDefined(s)) throw new InvalidDataException("Unknown component responsibility.");
        var entries = mode.Entries.Where(e => Eligible(book.Scope, e)).ToArray();
        // Coverage pairs come only from eligible direct entries that have an amount and a
        // quotation line key.
        var coverage = entries
            .Where(e => e.Direct && e.Amount != null && e.QuotationLineKey.Length > 0)
            .SelectMany(e => e.QuotationCoveredEntries.Select(id => (Owner: e.Id, Covered: id)))
            .ToArray();
        // Rejected cases are an entry covering itself, covering an id not in the mode, one id
        // covered by two owners, and an owner that is itself covered, which blocks chains such as
        // A covers B while C covers A.
        if (coverage.Any(c => c.Covered == c.Owner || mode.Entries.All(e => e.Id != c.Covered))
            || coverage.GroupBy(c => c.Covered).Any(g => g.Count() > 1)
            || coverage.Any(c => coverage.Any(other => other.Covered == c.Owner)))
            throw new InvalidDataException("Quotation coverage overlaps or refers to a missing component. Assign each included cost once.");
        foreach (var entry in entries)
        {
            if (entry.CommercialScope is { } s && !Enum.IsDefined(s)) throw new InvalidDataException("Unknown component responsibility.");
            // An explicit scope equal to the default needs no basis; only a changed scope needs a
            // reason, an engineer and a non-default time.
            if (entry.CommercialScope != null && entry.CommercialScope != DefaultScope(entry) && (string.IsNullOrWhiteSpace(entry.ScopeReason) || string.IsNullOrWhiteSpace(entry.ScopeEngineer) || entry.ScopeAtUtc == default)) throw new InvalidDataException("A changed component responsibility requires an engineer, date and scope basis.");
        }
        var rows = entries.Where(e => e.Direct && e.Amount != null && e.QuotationLineKey.Length > 0).ToArray();
        if (rows.GroupBy(e => e.QuotationLineKey, StringComparer.Ordinal).Any(g => g.Count() > 1)) throw new InvalidDataException("The same quotation line is assigned more than once. Use one component for the complete quoted scope.");
        // Detailed ownership is checked only among eligible entries, so a component may also
        // appear in an entry the mode excludes.
        var owned = entries.Where(e => !e.Direct).SelectMany(e => e.ComponentIds).ToArray();
        if (owned.Distinct(StringComparer.Ordinal).Count() != owned.Length) throw new InvalidDataException("A detailed component is owned by more than one cost category.");
    }
    /// <summary>
    /// An entry is dropped when any eligible direct quoted owner lists its id in
    /// QuotationCoveredEntries, under the same conditions that Validate uses to build its coverage
    /// pairs.
    /// </summary>
    public static bool Included(UnitRateBuildUp book, UnitRateCostEntry entry) => Eligible(book.Scope, entry) && !book.Modes[book.Scope].Entries.Any(owner => Eligible(book.Scope, owner) && owner.Direct && owner.Amount != null && owner.QuotationLineKey.Length > 0 && owner.QuotationCoveredEntries.Contains(entry.Id));
}
