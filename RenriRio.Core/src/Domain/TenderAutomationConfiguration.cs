/*
 * Holds a tender's automation setup: the pricing method the user chose and the one detected, with
 * its confidence and evidence, plus project scope, work stages, MEP systems and who last updated
 * it. The override flag is kept consistent by the two pricing methods. ApplyPricingDetection
 * records a detection result, and ChoosePricingMethod records the user's pick. Normalize prunes
 * the lists against the catalogs below. Clone gives a copy whose lists can be edited without
 * touching the original.
 */
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public sealed class TenderAutomationConfiguration
{
    public TenderMode UserPricingMethod { get; set; } = TenderMode.UnitPrice;
    /// <summary>
    /// Stays Uncertain until ApplyPricingDetection runs.
    /// </summary>
    public TenderMode DetectedPricingMethod { get; set; } = TenderMode.Uncertain;
    public double PricingDetectionConfidence { get; set; }
    public string PricingDetectionEvidence { get; set; } = string.Empty;
    public bool PricingMethodUserOverride { get; set; }
    /// <summary>
    /// Runs the validator again on every read, and is true when no reported issue is Critical,
    /// including when the validator reports no issues at all.
    /// </summary>
    public bool IsValid => AutomationConfigurationValidator.Validate(this).All(issue => issue.Severity != AutomationIssueSeverity.Critical);

    public PackageMode ProjectScope { get; set; } = PackageMode.FullyFinished;
    /// <summary>
    /// By default every catalog stage and system is selected, and ToList gives each instance its
    /// own list.
    /// </summary>
    public List<WorkStage> SelectedWorkStages { get; set; } = AutomationWorkStageCatalog.All.ToList();
    public List<string> IncludedSystems { get; set; } = MepAutomationSystemCatalog.All.ToList();
    /// <summary>
    /// Set only at construction; none of the methods in this class refresh the update stamp.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string UpdatedBy { get; set; } = Environment.UserName;

    public static TenderAutomationConfiguration CreateDefault() => new();

    /// <summary>
    /// Drops repeated work stages and systems, and systems the catalog does not know, keeping the
    /// order the estimator chose.
    /// </summary>
    public void Normalize()
    {
        // Distinct keeps the first occurrence of each stage, so the original order survives.
        SelectedWorkStages = SelectedWorkStages.Distinct().ToList();
        // Unknown names and nulls fail IsSupported, and duplicates that differ only in case
        // collapse to the first spelling seen. For example, ["hvac", "HVAC", "Solar"] becomes
        // ["hvac"], and the kept spelling is not changed to the catalog form.
        IncludedSystems = IncludedSystems.Where(MepAutomationSystemCatalog.IsSupported)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The lists are copied with ToList, so changes to the clone's stages or systems do not reach
    /// this instance.
    /// </summary>
    public TenderAutomationConfiguration Clone() => new()
    {
        UserPricingMethod = UserPricingMethod,
        DetectedPricingMethod = DetectedPricingMethod,
        PricingDetectionConfidence = PricingDetectionConfidence,
        PricingDetectionEvidence = PricingDetectionEvidence,
        PricingMethodUserOverride = PricingMethodUserOverride,
        ProjectScope = ProjectScope,
        SelectedWorkStages = SelectedWorkStages.ToList(),
        IncludedSystems = IncludedSystems.ToList(),
        UpdatedAtUtc = UpdatedAtUtc,
        UpdatedBy = UpdatedBy
    };

    /// <summary>
    /// The setup's pricing pick: a method other than the current one becomes the engineer's choice,
    /// marked as an override unless it is the detected method (nothing detected yet marks it too).
    /// </summary>
    public void ChoosePricingMethod(TenderMode method)
    {
        // Picking the current method again returns early and leaves the override flag as it was.
        if (method == UserPricingMethod) return;
        UserPricingMethod = method;
        // While detection is still Uncertain, any new pick differs from it and is marked as an
        // override.
        PricingMethodUserOverride = method != DetectedPricingMethod;
    }

    public void ApplyPricingDetection(TenderMode method, double confidence, string evidence)
    {
        DetectedPricingMethod = method;
        // Confidence is forced into 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
        PricingDetectionConfidence = Math.Clamp(confidence, 0, 1);
        PricingDetectionEvidence = evidence ?? string.Empty;
        // The flag is recomputed against the user's current method. An Uncertain detection clears
        // it, as does a detection equal to that method.
        PricingMethodUserOverride = method != TenderMode.Uncertain && method != UserPricingMethod;
    }
}

public static class AutomationWorkStageCatalog
{
    /// <summary>
    /// Gives the default stage selection and its order.
    /// </summary>
    public static readonly IReadOnlyList<WorkStage> All = new[]
    {
        WorkStage.FirstFix,
        WorkStage.SecondFix,
        WorkStage.FinalFix,
        WorkStage.Equipment,
        WorkStage.TestingCommissioning
    };
}

public static class MepAutomationSystemCatalog
{
    public const string Hvac = "HVAC";
    public const string Plumbing = "Plumbing";
    public const string Drainage = "Drainage";
    public const string FireFighting = "Fire Fighting";
    public const string ElectricalPower = "Electrical Power";
    public const string Lighting = "Lighting";
    public const string Elv = "ELV";
    public const string TenantFitOut = "Tenant Fit-Out";
    public const string TestingCommissioning = "Testing & Commissioning";

    public static readonly IReadOnlyList<string> All = new[]
    {
        Hvac,
        Plumbing,
        Drainage,
        FireFighting,
        ElectricalPower,
        Lighting,
        Elv,
        TenantFitOut,
        TestingCommissioning
    };

    /// <summary>
    /// Null is treated as an empty string, which matches no catalog name, so the result is false.
    /// </summary>
    public static bool IsSupported(string? value) => All.Contains(value ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    public static int IndexOf(string value)
    {
        for (var index = 0; index < All.Count; index++)
        {
            if (All[index].Equals(value, StringComparison.OrdinalIgnoreCase)) return index;
        }
        // Unknown names return int.MaxValue, so when used as a sort key they come after every
        // catalog entry.
        return int.MaxValue;
    }
}
