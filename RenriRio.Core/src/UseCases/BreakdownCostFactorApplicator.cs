/*
 * Writes one cost factor rate onto the BOQ items of a single MEP discipline and returns how many
 * items it changed. Apply checks the rate range, checks discipline integrity with
 * DisciplineIntegrityGuard, and runs ValidateApply before changing anything. Only then does it
 * write the rate through Set and keep or drop the manual numeric input stored under PropertyName.
 * Get, PropertyName and Set map the same ten factors to the same BoqItem properties and must be
 * kept in step. The scope test is written out in both Apply and ValidateApply and must match, or
 * validation would check different items than the ones changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Applies one validated unit-cost percentage to the selected MEP discipline only.
/// </summary>
public static class BreakdownCostFactorApplicator
{
    /// <summary>
    /// For scopes other than Selected, only items whose current rate equals previousRate change;
    /// with previousRate 0.05 and item rates 0.05, 0.05 and 0.07 under a scope that includes every
    /// item, two items change and 0.07 is left alone. Selected ignores previousRate.
    /// </summary>
    public static int Apply(
        IEnumerable<BoqItem> source,
        MepDiscipline discipline,
        BreakdownCostFactor factor,
        decimal previousRate,
        decimal newRate,
        CostFactorApplyScope scope,
        IReadOnlySet<Guid>? selectedIds = null,
        string? system = null,
        ManualNumericInput? numericInput = null)
    {
        ValidateRate(newRate, factor);
        // Materialised once, so validation and the update loop see the same items even if source
        // is a lazy sequence.
        var items = source.ToArray();
        DisciplineIntegrityGuard.ValidateCollection(items, discipline);
        ValidateApply(items, discipline, factor, previousRate, newRate, scope, selectedIds, system);
        var changed = 0;
        foreach (var item in items)
        {
            // BySystem matches either System or Section, ignoring case, and a blank system
            // includes nothing, so the result is 0. Selected with a null set also includes
            // nothing.
            var included = scope switch
            {
                CostFactorApplyScope.BySystem => !string.IsNullOrWhiteSpace(system) &&
                    (item.System.Equals(system, StringComparison.OrdinalIgnoreCase) ||
                        item.Section.Equals(system, StringComparison.OrdinalIgnoreCase)),
                CostFactorApplyScope.Selected => selectedIds?.Contains(item.Id) == true,
                _ => true,
            };
            if (!included || (scope != CostFactorApplyScope.Selected && Get(item, factor) != previousRate))
            {
                continue;
            }

            var propertyName = PropertyName(factor);
            Set(item, factor, newRate);
            // A manual input is kept only when its ModelValue equals the rate just written;
            // otherwise any entry for this property is removed, so no stored input disagrees with
            // the rate.
            if (numericInput?.ModelValue == newRate)
            {
                item.ManualNumericInputs[propertyName] = numericInput;
            }
            else
            {
                item.ManualNumericInputs.Remove(propertyName);
            }
            // Counts every item written, even when newRate equals the old rate.
            changed++;
        }

        return changed;
    }

    /// <summary>
    /// Rejects the whole operation before it mutates any item. The factor tools
    /// and standard costs are mutually exclusive for an item; no preview is valid
    /// when an accepted cost component already covers the same tools or testing cost.
    /// </summary>
    public static void ValidateApply(
        IEnumerable<BoqItem> source,
        MepDiscipline discipline,
        BreakdownCostFactor factor,
        decimal previousRate,
        decimal newRate,
        CostFactorApplyScope scope,
        IReadOnlySet<Guid>? selectedIds = null,
        string? system = null)
    {
        // Only a positive rate for SmallTools or TestingCommissioning needs the overlap check.
        // Zero or any other factor returns early, and the discipline loop below is then skipped
        // too.
        ValidateRate(newRate, factor);
        if (newRate <= 0 || factor is not BreakdownCostFactor.SmallTools and not BreakdownCostFactor.TestingCommissioning)
        {
            return;
        }

        foreach (var item in source)
        {
            // Any item of another discipline aborts, whether or not it falls in scope.
            if (item.Discipline != discipline)
            {
                throw new InvalidOperationException("Cost factors cannot cross disciplines.");
            }

            var included = scope switch
            {
                CostFactorApplyScope.BySystem => !string.IsNullOrWhiteSpace(system) &&
                    (item.System.Equals(system, StringComparison.OrdinalIgnoreCase) ||
                        item.Section.Equals(system, StringComparison.OrdinalIgnoreCase)),
                CostFactorApplyScope.Selected => selectedIds?.Contains(item.Id) == true,
                _ => true,
            };
            if (!included || (scope != CostFactorApplyScope.Selected && Get(item, factor) != previousRate))
            {
                continue;
            }

            // A component overlaps when it is Additional, or IncludedInBoq and replacing the base
            // rate. Testing covers the Testing, Commissioning and PpmProgram kinds.
            var hasAcceptedComponent = (item.EngineeringAnalysis?.Components ?? Array.Empty<EngineeringCostComponent>()).Any(component =>
                    (component.Participation == EngineeringCostParticipation.Additional
                        || (component.Participation == EngineeringCostParticipation.IncludedInBoq
                            && component.ReplacesBaseRate))
                    && (factor == BreakdownCostFactor.SmallTools
                        ? component.Kind == EngineeringCostKind.Tools
                        : component.Kind is EngineeringCostKind.Testing or EngineeringCostKind.Commissioning or EngineeringCostKind.PpmProgram));
            // One overlapping item in scope aborts the whole apply, and because Apply calls this
            // first, no item has been changed.
            if (hasAcceptedComponent)
            {
                throw new InvalidOperationException(
                    "An accepted cost component already covers this tools or testing cost. " +
                    "Resolve the overlap before applying the factor.");
            }
        }
    }

    /// <summary>
    /// Reads the current rate that Apply compares with previousRate; an unmapped factor throws.
    /// </summary>
    public static decimal Get(BoqItem item, BreakdownCostFactor factor) => factor switch
    {
        BreakdownCostFactor.FreightDelivery => item.TransportationRate,
        BreakdownCostFactor.StorageHandling => item.StorageHandlingRate,
        BreakdownCostFactor.Wastage => item.WastageRate,
        BreakdownCostFactor.SmallTools => item.ToolsRate,
        BreakdownCostFactor.PlantEquipment => item.PlantEquipmentRate,
        BreakdownCostFactor.TestingCommissioning => item.TestingRate,
        BreakdownCostFactor.SiteIndirectsPreliminaries => item.HseQaQcBimRate,
        BreakdownCostFactor.RiskContingency => item.RiskContingencyRate,
        BreakdownCostFactor.CorporateOverhead => item.OverheadsRate,
        BreakdownCostFactor.TargetProfitMargin => item.TargetProfitMarginRate,
        _ => throw new ArgumentOutOfRangeException(nameof(factor)),
    };

    /// <summary>
    /// The name returned is used as the key into ManualNumericInputs.
    /// </summary>
    public static string PropertyName(BreakdownCostFactor factor) => factor switch
    {
        BreakdownCostFactor.FreightDelivery => nameof(BoqItem.TransportationRate),
        BreakdownCostFactor.StorageHandling => nameof(BoqItem.StorageHandlingRate),
        BreakdownCostFactor.Wastage => nameof(BoqItem.WastageRate),
        BreakdownCostFactor.SmallTools => nameof(BoqItem.ToolsRate),
        BreakdownCostFactor.PlantEquipment => nameof(BoqItem.PlantEquipmentRate),
        BreakdownCostFactor.TestingCommissioning => nameof(BoqItem.TestingRate),
        BreakdownCostFactor.SiteIndirectsPreliminaries => nameof(BoqItem.HseQaQcBimRate),
        BreakdownCostFactor.RiskContingency => nameof(BoqItem.RiskContingencyRate),
        BreakdownCostFactor.CorporateOverhead => nameof(BoqItem.OverheadsRate),
        BreakdownCostFactor.TargetProfitMargin => nameof(BoqItem.TargetProfitMarginRate),
        _ => throw new ArgumentOutOfRangeException(nameof(factor)),
    };

    /// <summary>
    /// Mirrors Get property for property; a factor added to one but not the other would read one
    /// field and write another.
    /// </summary>
    private static void Set(BoqItem item, BreakdownCostFactor factor, decimal value)
    {
        switch (factor)
        {
            case BreakdownCostFactor.FreightDelivery: item.TransportationRate = value; break;
            case BreakdownCostFactor.StorageHandling: item.StorageHandlingRate = value; break;
            case BreakdownCostFactor.Wastage: item.WastageRate = value; break;
            case BreakdownCostFactor.SmallTools: item.ToolsRate = value; break;
            case BreakdownCostFactor.PlantEquipment: item.PlantEquipmentRate = value; break;
            case BreakdownCostFactor.TestingCommissioning: item.TestingRate = value; break;
            case BreakdownCostFactor.SiteIndirectsPreliminaries: item.HseQaQcBimRate = value; break;
            case BreakdownCostFactor.RiskContingency: item.RiskContingencyRate = value; break;
            case BreakdownCostFactor.CorporateOverhead: item.OverheadsRate = value; break;
            case BreakdownCostFactor.TargetProfitMargin: item.TargetProfitMarginRate = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(factor));
        }
    }

    private static void ValidateRate(decimal value, BreakdownCostFactor factor)
    {
        // TargetProfitMargin allows 0 up to but not including 1 (0.999 passes, 1 throws); every
        // other factor allows 0 through 1 inclusive.
        if (factor == BreakdownCostFactor.TargetProfitMargin ? value is < 0 or >= 1 : value is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Percentage must be within its valid range.");
        }
    }
}
