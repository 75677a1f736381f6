using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public static class QsCostApplication
{
    /// <summary>
    /// The one QS cost entry point: AnalysisCalculation -> BoqItem bucket
    /// properties + QsAppliedCosts. Throws when the item, instance and
    /// template disagree on discipline or the item is not a source of the
    /// instance.
    /// </summary>
    public static void Apply(
        BoqItem item,
        ProjectAnalysisInstance instance,
        AnalysisTemplateVersion template,
        AnalysisCalculation calculation)
    {
        // All three discipline checks and the source membership must hold before any bucket is
        // written, so a rejected call leaves the item unchanged.
        if (item.Discipline != instance.Discipline ||
            item.Discipline != template.Item.Discipline ||
            !instance.SourceBoqIds.Contains(item.Id))
        {
            throw new InvalidDataException(
                "Analysis cost application crossed a source identity or discipline.");
        }

        // Every bucket read here is looked up by indexer, so the calculation must carry all of
        // these buckets; a missing one throws KeyNotFoundException after the checks above have
        // passed.
        var buckets = calculation.Buckets;
        item.MaterialSupplyRate = buckets[ComponentCostBucket.Material];
        item.Accessories = buckets[ComponentCostBucket.Accessories];
        item.PlantAndEquipment = buckets[ComponentCostBucket.Equipment];
        item.InstallationLabour = buckets[ComponentCostBucket.InstallationLabour];
        item.CivilWorks = buckets[ComponentCostBucket.CivilWorks];
        item.Excavation = buckets[ComponentCostBucket.Excavation];
        item.Backfilling = buckets[ComponentCostBucket.Backfilling];

        // Supply-Only exclusions are derived from the resolved template.
        bool supplyOnly = template.UnitRateScopeRevision > 0
            && template.BuildUp?.Scope == "SupplyOnly";
        // Testing is frozen as an explicit cost (never left null) for
        // Supply-Only rates, when the template suppresses the legacy testing
        // factor, or when a priced Testing/Commissioning component exists.
        bool suppressLegacyTestingFactor = template.SuppressLegacyTestingFactor;
        // A scope revision of zero ignores the build-up scope, so a SupplyOnly scope alone does
        // not exclude installation factors. Recommendation components never count toward testing
        // or wastage ownership.
        bool ownsTesting = supplyOnly || suppressLegacyTestingFactor
            || template.Components.Any(c => c.Bucket == ComponentCostBucket.TestingCommissioning
                && !c.IsRecommendation);
        bool ownsWastage = template.Components.Any(c => c.OwnsWastage && !c.IsRecommendation);
        // SupersededComponents records the IDs of the item's existing
        // engineering analysis components.
        item.QsAppliedCosts = new QsAppliedCosts(
            instance.Id,
            ownsTesting ? buckets[ComponentCostBucket.TestingCommissioning] : null,
            ownsWastage,
            SupersededComponents: item.EngineeringAnalysis?.Components.Select(c => c.Id).ToList() ?? new())
        {
            ExcludeInstallationFactors = supplyOnly,
            // Equipment is owned only when the template names an electrical
            // profile and has an Equipment component.
            OwnsPlantEquipment = !string.IsNullOrWhiteSpace(template.ElectricalProfileId)
                && template.Components.Any(c => c.Bucket == ComponentCostBucket.Equipment)
        };
        // Transportation is frozen only when the template has a
        // Transportation component; otherwise it stays null.
        item.QsAppliedCosts = item.QsAppliedCosts with
        {
            TransportationCost = template.Components.Any(c => c.Bucket == ComponentCostBucket.Transportation)
                ? buckets[ComponentCostBucket.Transportation]
                : null
        };
        // Clearing the entered rate makes the bucket costs above the item's rate source; the
        // change notification is sent only after every field is set.
        item.EnteredRate = null; // derived analyses never persist Manual
        item.NotifyEngineeringChanged();
    }
}
