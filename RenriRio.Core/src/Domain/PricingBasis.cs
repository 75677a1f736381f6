/*
 * PricingBasis defaults to Unknown (0), which is distinct from NotIdentified (14);
 * ScopeQuantityBasis defaults to PerUnit.
 */
namespace RenriRio.Core.Domain;

public enum PricingBasis
{
    Unknown, UnitRate, LumpSum, Mixed, EquipmentBased, PointBased, LengthBased,
    AreaBased, NetworkBased, FloorBased, BuildingBased, SystemBased, PackageBased,
    QuantityProvidedButAnalysisRequired,
    NotIdentified
}

public enum ScopeQuantityBasis { PerUnit, PerSet, PerMetre, PerSquareMetre, PerPanel, PerPoint, PerSystem, ProjectSpecific }
