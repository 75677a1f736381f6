/*
 * Cost factors for a breakdown, applied to all items, by system, or to selected items.
 */
namespace RenriRio.Core.UseCases;

public enum BreakdownCostFactor { FreightDelivery, StorageHandling, Wastage, SmallTools, PlantEquipment, TestingCommissioning, SiteIndirectsPreliminaries, RiskContingency, CorporateOverhead, TargetProfitMargin }
public enum CostFactorApplyScope { All, BySystem, Selected }
