/*
 * Classifies a BOQ line's pricing basis by normalizing its unit and combined description text,
 * detecting the tender pricing method, and then applying a fixed order of rules where the first
 * rule that fits returns. A calculation driver is derived once from keywords and reused by the
 * rules that have no more specific driver. Every assessment carries the Version constant, a
 * confidence, evidence text and a flag saying whether further engineering analysis is needed.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Determines the real physical measurement before a BOQ quantity enters the engineering estimate.</summary>
public static class PricingBasisDetector
{
    public const string Version = "1.0.1";

    public static PricingBasisAssessment Detect(BoqItem item)
    {
        var unit = EngineeringUnitNormalizer.Normalize(item.Unit);
        // The general description is appended to the item description so that keywords in either
        // one count.
        var description = TextNormalizer.NormalizeForDiscipline(item.Description + " " + item.GeneralDescription);
        var method = new TenderPricingMethodDetector().DetectItem(item);

        // Allowances are checked before anything else, so an allowance is always PackageBased with
        // manual input and confidence 1, whatever its unit.
        if (EngineeringCommercialSafety.IsAllowance(item))
            return Result(PricingBasis.PackageBased, CalculationDriver.ManualEngineerInput, true, 1, "Provisional / prime-cost allowance. Confirm physical scope separately; this amount does not establish network quantities.", method.Method);

        var equipment = Has(description, "pump", "fcu", "ahu", "fan coil", "air handling", "chiller", "fan", "generator", "transformer", "ups", "لوحه", "مضخه", "طلمبه");
        var network = Has(description, "network", "pipework", "piping", "wiring", "cabling", "distribution", "شبكه");
        var pipedOrCabled = Has(description, "pipe", "tube", "cable", "conduit", "tray", "trunking", "busway", "ماسوره", "كابل");
        // The order of this chain decides ties. Example: "VRF refrigerant copper pipe" gets
        // RefrigerantLinks, not ActualPipeLength. "Pump piping distribution" gets
        // NetworkInputRequired because network terms are checked before equipment.
        var driver = Has(description, "refrigerant", "vrf", "vrv") && pipedOrCabled ? CalculationDriver.RefrigerantLinks
            : Has(description, "riser", "رايزر") && pipedOrCabled ? CalculationDriver.RiserHeight
            : Has(description, "feeder", "power cable") ? CalculationDriver.FeederLength
            : network ? CalculationDriver.NetworkInputRequired
            : pipedOrCabled ? CalculationDriver.ActualPipeLength
            : equipment ? CalculationDriver.EquipmentCount
            : Has(description, "point", "نقطه") ? CalculationDriver.PointCount
            : Has(description, "floor", "طابق", "دور") ? CalculationDriver.FloorLength
            : CalculationDriver.RequiresClassification;

        // Only a lump-sum detection at confidence 0.9 or above wins over an explicit unit.
        if (method.Method == TenderMode.LumpSum && method.Confidence >= 0.9)
            return Result(PricingBasis.LumpSum, driver, true, method.Confidence, method.Evidence, method.Method);
        // For length and area units the BOQ quantity is used directly, and analysis is flagged
        // only when the quantity is zero or negative.
        if (unit.Dimension == EngineeringDimension.Length)
            return Result(PricingBasis.LengthBased, CalculationDriver.DirectBOQQuantity, item.Quantity <= 0, 0.98, "Explicit length unit; retain the BOQ quantity as the commercial quantity.", TenderMode.UnitPrice);
        if (unit.Dimension == EngineeringDimension.Area)
            return Result(PricingBasis.AreaBased, CalculationDriver.DirectBOQQuantity, item.Quantity <= 0, 0.98, "Explicit area unit; retain the BOQ quantity as the commercial quantity.", TenderMode.UnitPrice);
        // Equipment wins here only when no network term appears. Otherwise the item falls through
        // to the network rules.
        if (unit.Dimension == EngineeringDimension.Count && equipment && !network)
            return Result(PricingBasis.EquipmentBased, CalculationDriver.EquipmentCount, item.Quantity <= 0, 0.92, "Equipment subject and count/set unit. Installation accessories may need separate scope analysis.", method.Method);
        if (unit.Dimension == EngineeringDimension.Count && Has(description, "point", "نقطه"))
            return Result(PricingBasis.PointBased, CalculationDriver.PointCount, item.Quantity <= 0, 0.90, "Explicit point count. Route lengths are separate analytical inputs.", method.Method);
        // A network described in a commercial or "Set" unit always needs analysis, because that
        // quantity does not give a route length.
        if (network && (unit.Dimension == EngineeringDimension.Commercial || unit.Symbol == "Set"))
            return Result(PricingBasis.NetworkBased, driver, true, 0.88, "Network/package scope requires measurable network evidence; the commercial quantity does not establish route length.", method.Method);
        if (unit.Dimension == EngineeringDimension.Commercial)
            return Result(PricingBasis.PackageBased, driver, true, 0.80, "Lot/item/package unit requires an engineering breakdown of its physical scope.", method.Method);
        // A confident unit-price detection is the only path that returns analyze = false
        // regardless of quantity.
        if (method.Method == TenderMode.UnitPrice && method.Confidence >= 0.90)
            return Result(PricingBasis.UnitRate, CalculationDriver.DirectBOQQuantity, false, method.Confidence, method.Evidence, method.Method);

        // In the fallback, a positive quantity yields Unknown and a missing or non-positive
        // quantity yields NotIdentified, both at confidence 0.35.
        return Result(item.Quantity > 0 ? PricingBasis.Unknown : PricingBasis.NotIdentified, driver, true, 0.35, "The supplied quantity alone does not establish a reliable physical calculation driver.", method.Method);
    }

    private static PricingBasisAssessment Result(PricingBasis basis, CalculationDriver driver, bool analyze, double confidence,
        string evidence, TenderMode method)
        => new(basis, driver, analyze, confidence, evidence, method, Version);

    /// <summary>
    /// Returns true as soon as any one term is found as a phrase in the text.
    /// </summary>
    private static bool Has(string text, params string[] terms) => terms.Any(term => TextNormalizer.ContainsPhrase(text, term));
}
