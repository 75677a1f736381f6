/*
 * Immutable bundle of pricing rates and lump-sum costs kept together as one value; being a record,
 * two instances are equal when every field matches.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Thirteen values are required; the other rates and the plant equipment cost default to zero, the
/// two explicit costs default to null and the flag defaults to false, so callers may leave them
/// out.
/// </summary>
public sealed record PricingInputs(
    decimal MaterialSupplyRate,
    decimal AccessoriesCost,
    decimal VatRate,
    decimal TransportationRate,
    decimal MaterialWastageRate,
    decimal ToolsAndEquipmentRate,
    decimal CivilWorksCost,
    decimal ExcavationCost,
    decimal BackfillingCost,
    decimal InstallationLabourCost,
    decimal TestingAndCommissioningRate,
    decimal HseQaQcBimRate,
    decimal OverheadRate,
    decimal StorageHandlingRate = 0m,
    decimal PlantEquipmentRate = 0m,
    decimal RiskContingencyRate = 0m,
    decimal TargetProfitMarginRate = 0m,
    decimal PlantEquipmentCost = 0m,
    decimal? ExplicitTestingCost = null,
    bool SeparateCommercialTestingRisk = false,
    decimal? ExplicitTransportationCost = null);
