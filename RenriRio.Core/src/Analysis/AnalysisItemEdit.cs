using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis;

// A cancellable detached copy of the inputs that shape one engineered rate.
public sealed record AnalysisItemEdit(
    TenderFactorValues Factors,
    List<EngineerContextOverride> Context,
    List<EngineeringCompletenessReview> Reviews,
    CommercialTcConfiguration? CommercialTc = null)
{
    /// <summary>
    /// The lists are copied so later edits to the item do not alter this capture.
    /// </summary>
    public static AnalysisItemEdit Capture(BoqItem item) => new(
        TenderFactorValues.Capture(item),
        item.PricingContextOverrides.ToList(),
        item.EngineeringCompletenessReviews.ToList(),
        item.CommercialTcConfiguration);

    public void Apply(BoqItem item)
    {
        Factors.Apply(item);
        // Copying again lets the same edit be applied more than once without sharing lists with
        // the item.
        item.PricingContextOverrides = Context.ToList();
        item.EngineeringCompletenessReviews = Reviews.ToList();
        // A draft saved before the T&C approval was carried leaves the item's own configuration.
        item.CommercialTcConfiguration = CommercialTc ?? item.CommercialTcConfiguration;
        item.NotifyEngineeringChanged();
    }

    /// <summary>
    /// The JSON round trip gives an independent object; only serialized members survive it.
    /// </summary>
    public static BoqItem DetachedCopy(BoqItem item) => JsonSerializer.Deserialize<BoqItem>(
        JsonSerializer.Serialize(item))!;

    // A brand-new service system needs no discipline setting: ordinary
    // plumbing can start with a 34% staff/on-cost default.
    // This is unsaved until the user approves the
    // resulting rate, so cancelling the editor leaves the quote unchanged.
    public static bool ApplyNewPlumbingDefault(
        BoqItem edit, bool hasSavedAnalysis, string resolvedSystem)
    {
        // Any overhead, saved analysis, applied costs or entered rate takes precedence, so the
        // default only fills a blank mechanical item.
        if (edit.HasConfiguredOverhead || hasSavedAnalysis
            || edit.QsAppliedCosts != null || edit.HasEnteredRate
            || edit.Discipline != MepDiscipline.Mechanical
            || !resolvedSystem.Equals("Plumbing", StringComparison.OrdinalIgnoreCase))
            return false;
        edit.OverheadsRate = 0.34m;
        return true;
    }

    /// <summary>
    /// Hashes the full serialized item, so any change to a serialized member gives a different hex
    /// string.
    /// </summary>
    public static string Fingerprint(BoqItem item) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(item))));
}
