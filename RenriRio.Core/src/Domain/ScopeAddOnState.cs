/*
 * Init-only record that bundles scope add-on items with their summary, an input fingerprint and a
 * review flag, and defaults its version to ScopeAddOns.Version.
 */
namespace RenriRio.Core.Domain;

public sealed record ScopeAddOnState
{
    public string Version { get; init; } = ScopeAddOns.Version;
    public string InputFingerprint { get; init; } = "";
    public IReadOnlyList<ScopeAddOn> Items { get; init; } = [];
    public ScopeAddOnSummary Summary { get; init; } = ScopeAddOnSummary.Empty;
    public bool NeedsReview { get; init; }
}
