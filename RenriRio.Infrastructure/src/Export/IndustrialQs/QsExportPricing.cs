/*
 * Copies a BoqItem's seven cost-component rates and its applied QS costs into an immutable record,
 * and writes such a record back onto an item; Capture and Apply use the same eight fields, in
 * matching order.
 */
namespace RenriRio.Infrastructure.Export.IndustrialQs;

using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;

public sealed record QsExportPricing(
    decimal Material,
    decimal Accessories,
    decimal Equipment,
    decimal Labour,
    decimal Civil,
    decimal Excavation,
    decimal Backfilling,
    QsAppliedCosts Applied)
{
    public static QsExportPricing Capture(BoqItem item) =>
        new(
            item.MaterialSupplyRate,
            item.Accessories,
            item.PlantAndEquipment,
            item.InstallationLabour,
            item.CivilWorks,
            item.Excavation,
            item.Backfilling,
            item.QsAppliedCosts);

    public void Apply(BoqItem item)
    {
        item.MaterialSupplyRate = Material;
        item.Accessories = Accessories;
        item.PlantAndEquipment = Equipment;
        item.InstallationLabour = Labour;
        item.CivilWorks = Civil;
        item.Excavation = Excavation;
        item.Backfilling = Backfilling;
        item.QsAppliedCosts = Applied;
        // Called only after all eight fields are written, so whatever it triggers sees the
        // complete restored set rather than a partial one.
        item.NotifyEngineeringChanged();
    }
}
