/*
 * Checks a tender automation configuration for missing or invalid selections and collects every
 * problem as a coded issue with a severity, rather than stopping at the first. A separate record
 * holds BOQ review counts and a coverage summary.
 */
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public static class AutomationConfigurationValidator
{
    /// <summary>Validates only objective selections. It deliberately does not calculate pricing coverage or guess missing clauses.</summary>
    public static IReadOnlyList<AutomationConfigurationIssue> Validate(TenderAutomationConfiguration configuration)
    {
        // A null configuration returns one critical issue at once, because every later check reads
        // its properties.
        if (configuration is null) return new[] { new AutomationConfigurationIssue("CONFIGURATION_MISSING", AutomationIssueSeverity.Critical, "Automation configuration is missing.") };
        var issues = new List<AutomationConfigurationIssue>();
        // Only these three modes pass, so any other TenderMode value is reported.
        if (configuration.UserPricingMethod is not (TenderMode.UnitPrice or TenderMode.Mixed or TenderMode.LumpSum)) issues.Add(new("PRICING_METHOD_REQUIRED", AutomationIssueSeverity.Critical, "Select a valid tender pricing method."));
        // IsDefined rejects integers cast to ProjectScope that match no named member.
        if (!Enum.IsDefined(configuration.ProjectScope)) issues.Add(new("PROJECT_SCOPE_REQUIRED", AutomationIssueSeverity.Critical, "Select a valid project scope."));
        // The property pattern fails for both a null and an empty collection.
        if (configuration.SelectedWorkStages is not { Count: > 0 }) issues.Add(new("WORK_STAGE_REQUIRED", AutomationIssueSeverity.Critical, "Select at least one work stage."));
        if (configuration.IncludedSystems is not { Count: > 0 }) issues.Add(new("CUSTOM_SYSTEM_REQUIRED", AutomationIssueSeverity.Critical, "Select at least one MEP system for this project scope."));
        // Informational only, so a non-empty result does not by itself mean the configuration is
        // invalid.
        if (configuration.PricingMethodUserOverride) issues.Add(new("PRICING_OVERRIDE", AutomationIssueSeverity.Information, "The engineer-selected pricing method overrides the detected source structure."));
        return issues;
    }
}

public sealed record AutomationReviewSnapshot(bool HasBoqAnalysis, int MechanicalItems, int ElectricalItems, int NeedsReview, int LumpSumItems, int PossibleIssues, string CoverageSummary);
