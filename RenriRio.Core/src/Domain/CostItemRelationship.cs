/*
 * Enumerates cost item roles, relationship types, match confidence and sort orders.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// LabourOnly aliases Labor (10). Other is fixed at 19 because it would otherwise be 11 and collide
/// with Installation, which leaves 18 unused.
/// </summary>
public enum CostItemRole
{ Unknown, CoreItem, Accessory, Fitting, Component, Consumable, SparePart, Equipment, Assembly, Service, Labor, Installation, Testing, Bolt, Coating, FittingOrAccessory, Flange, Gasket, LabourOnly = Labor, Other = 19, SpecialLiner, TransportOrLaborAccessory }

public enum CostRelationshipType
{ Unknown, Core, AccessoryOf, FittingFor, ComponentOf, PartOf, UsedWith, SpareFor, CompatibleWith, Standalone, Accessory, Bolt, Coating, Flange, Gasket, LaborOrTest, SpecialLiner }

/// <summary>
/// Values start at 1, so 0 is unnamed, and numerically Likely (5) compares above Exact (4).
/// </summary>
public enum CostMatchConfidence { Low = 1, Possible, High, Exact, Likely, NoMeaningfulMatch, Rejected }
public enum CostSortOrder { BestMatch, Newest, Oldest, LowestRate, HighestRate }
