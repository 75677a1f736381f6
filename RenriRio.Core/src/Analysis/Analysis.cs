/*
 * Immutable records holding rate evidence, with one shared blank instance, and a saved project
 * analysis draft that pairs an item's instance and template with fingerprints and save time.
 */
namespace RenriRio.Core.Analysis;

public sealed record AnalysisRateEvidence(string Source, string Engineer, DateTimeOffset AtUtc, string Currency, string Unit, bool? ExcludesVat, string Supplier = "")
{
    /// <summary>
    /// Uses a default timestamp and null VAT flag, so it equals any evidence built from the same
    /// blank values.
    /// </summary>
    public static AnalysisRateEvidence Empty { get; } = new("", "", default, "", "", null);
}
public sealed record ProjectAnalysisDraft(Guid ItemId, ProjectAnalysisInstance Instance, AnalysisTemplateVersion Template, string SourceFingerprint, string ProfileFingerprint, DateTimeOffset SavedAtUtc)
{
    public AnalysisItemEdit? ItemEdit { get; init; }
    public string ItemFingerprint { get; init; } = "";
}
