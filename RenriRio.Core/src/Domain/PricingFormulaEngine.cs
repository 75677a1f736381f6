/*
 * Turns per-unit material and cost inputs into a priced unit rate through a fixed cascade:
 * material plus VAT, then rate-based and flat direct costs, then testing and HSE on the direct
 * total, then risk, overhead and a profit margin. Each rate is applied to the unrounded result of
 * the stage before it, so the order of steps shapes the result. Calculate checks every rate first
 * and throws before any arithmetic, clamps negative amounts to zero, and rounds only when building
 * the PricingResult.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// The last nine parameters default to zero, so building it from only the first ten values leaves
/// them at zero; Calculate always supplies all nineteen.
/// </summary>
public sealed record PricingResult(
    decimal VatCost,
    decimal TotalMaterialCost,
    decimal TransportationCost,
    decimal MaterialWastageCost,
    decimal ToolsAndEquipmentCost,
    decimal TotalDirectCost,
    decimal TestingAndCommissioningCost,
    decimal HseQaQcBimCost,
    decimal DryCost,
    decimal FinalUnitRate,
    decimal StorageHandlingCost = 0m,
    decimal PlantEquipmentFactorCost = 0m,
    decimal DirectBaseCost = 0m,
    decimal RiskContingencyCost = 0m,
    decimal CorporateOverheadCost = 0m,
    decimal CostBeforeProfit = 0m,
    decimal TargetProfitAmount = 0m,
    decimal ActualTestingCost = 0m,
    decimal CommercialTestingContingencyCost = 0m);

public static class PricingFormulaEngine
{
    public static PricingResult Calculate(PricingInputs inputs)
    {
        // Every rate is checked up front, so an out-of-range value throws
        // ArgumentOutOfRangeException naming that input before anything is computed.
        ValidateRate(inputs.VatRate, nameof(inputs.VatRate));
        ValidateRate(inputs.TransportationRate, nameof(inputs.TransportationRate));
        ValidateRate(inputs.MaterialWastageRate, nameof(inputs.MaterialWastageRate));
        ValidateRate(inputs.ToolsAndEquipmentRate, nameof(inputs.ToolsAndEquipmentRate));
        ValidateRate(inputs.TestingAndCommissioningRate, nameof(inputs.TestingAndCommissioningRate));
        ValidateRate(inputs.HseQaQcBimRate, nameof(inputs.HseQaQcBimRate));
        ValidateRate(inputs.OverheadRate, nameof(inputs.OverheadRate));
        ValidateRate(inputs.StorageHandlingRate, nameof(inputs.StorageHandlingRate));
        ValidateRate(inputs.PlantEquipmentRate, nameof(inputs.PlantEquipmentRate));
        ValidateRate(inputs.RiskContingencyRate, nameof(inputs.RiskContingencyRate));
        ValidateMargin(inputs.TargetProfitMarginRate, nameof(inputs.TargetProfitMarginRate));

        var materialBase = NonNegative(inputs.MaterialSupplyRate) + NonNegative(inputs.AccessoriesCost);
        var vatCost = materialBase * inputs.VatRate;
        var totalMaterialCost = materialBase + vatCost;
        // An explicit transportation amount replaces the rate entirely, with a negative one
        // clamped to zero; TransportationRate is applied to the VAT-inclusive material cost only
        // when that amount is null.
        var transportationCost = inputs.ExplicitTransportationCost is { } explicitTransportation
            ? NonNegative(explicitTransportation)
            : totalMaterialCost * inputs.TransportationRate;
        var storageCost = totalMaterialCost * inputs.StorageHandlingRate;
        var wastageCost = totalMaterialCost * inputs.MaterialWastageRate;
        var toolsCost = totalMaterialCost * inputs.ToolsAndEquipmentRate;
        var plantEquipmentFactorCost = totalMaterialCost * inputs.PlantEquipmentRate;
        // Flat amounts such as labour and civil works join the material cost here but are never
        // multiplied by the rates above, which all use totalMaterialCost alone.
        var directBaseCost = totalMaterialCost
            + NonNegative(inputs.PlantEquipmentCost)
            + NonNegative(inputs.CivilWorksCost)
            + NonNegative(inputs.ExcavationCost)
            + NonNegative(inputs.BackfillingCost)
            + NonNegative(inputs.InstallationLabourCost);
        var totalDirectCost = directBaseCost
            + transportationCost
            + storageCost
            + wastageCost
            + toolsCost
            + plantEquipmentFactorCost;
        var testingCost = inputs.ExplicitTestingCost is { } explicitTesting
            ? NonNegative(explicitTesting)
            : 0m;
        // Contingency applies when no explicit testing amount exists, or when one exists and
        // SeparateCommercialTestingRisk is set; explicit 50 with the flag off gives 50 + 0, while
        // with the flag on, a 2% rate and a direct cost of 1000 it gives 50 + 20 = 70.
        var commercialTestingContingencyCost = inputs.ExplicitTestingCost is null
            || inputs.SeparateCommercialTestingRisk
                ? totalDirectCost * inputs.TestingAndCommissioningRate
                : 0m;
        var testingTotalCost = testingCost + commercialTestingContingencyCost;
        var hseQaQcCost = totalDirectCost * inputs.HseQaQcBimRate;
        var dryCost = totalDirectCost + testingTotalCost + hseQaQcCost;
        // Risk is charged on dryCost and overhead on dry plus risk, so the two compound: dry 1000
        // with risk 5% and overhead 10% gives 1050, then 1155.
        var riskContingencyCost = dryCost * inputs.RiskContingencyRate;
        var directAndRiskCost = dryCost + riskContingencyCost;
        var overheadCost = directAndRiskCost * inputs.OverheadRate;
        var costBeforeProfit = directAndRiskCost + overheadCost;
        // The margin is on the selling price, not a markup: cost 85 at 15% gives 85 / 0.85 = 100,
        // while 85.1 gives 100.117 and a ceiling of 101. With zero margin the cost is still
        // rounded up to the next whole unit.
        var finalUnitRate = inputs.TargetProfitMarginRate == 0
            ? decimal.Ceiling(costBeforeProfit)
            : decimal.Ceiling(costBeforeProfit / (1 - inputs.TargetProfitMarginRate));
        // Profit is taken after the ceiling, so it includes the rounding up; at zero margin that
        // rounding gain is not reported as profit.
        var targetProfitAmount = inputs.TargetProfitMarginRate == 0
            ? 0m
            : finalUnitRate - costBeforeProfit;

        // Components are rounded to two places with decimal.Round's default banker's rounding,
        // while finalUnitRate comes from unrounded values, so the rounded parts need not add up
        // exactly to the rounded totals.
        return new PricingResult(
            decimal.Round(vatCost, 2),
            decimal.Round(totalMaterialCost, 2),
            decimal.Round(transportationCost, 2),
            decimal.Round(wastageCost, 2),
            decimal.Round(toolsCost, 2),
            decimal.Round(totalDirectCost, 2),
            decimal.Round(testingTotalCost, 2),
            decimal.Round(hseQaQcCost, 2),
            decimal.Round(dryCost, 2),
            finalUnitRate,
            decimal.Round(storageCost, 2),
            decimal.Round(plantEquipmentFactorCost, 2),
            decimal.Round(directBaseCost, 2),
            decimal.Round(riskContingencyCost, 2),
            decimal.Round(overheadCost, 2),
            decimal.Round(costBeforeProfit, 2),
            decimal.Round(targetProfitAmount, 2),
            decimal.Round(testingCost, 2),
            decimal.Round(commercialTestingContingencyCost, 2));
    }

    /// <summary>
    /// Negative amounts are silently treated as zero, whereas out-of-range rates throw.
    /// </summary>
    private static decimal NonNegative(decimal value) => value < 0m ? 0m : value;

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1 (100%) are accepted.
    /// </summary>
    private static void ValidateRate(decimal value, string parameterName)
    {
        if (value is < 0m or > 1m)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "A percentage rate must be between 0 and 1.");
        }
    }

    /// <summary>
    /// A margin of 1 is excluded because Calculate divides by one minus the margin, which would
    /// then be zero.
    /// </summary>
    private static void ValidateMargin(decimal value, string parameterName)
    {
        if (value is < 0m or >= 1m)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "A target profit margin must be from 0 up to, but not including, 100%.");
        }
    }
}
