/*
 * Enumerates breakdown row roles, pricing authorities and calculation drivers.
 * BreakdownPricingAuthority skips 2 and 5, with ChildrenSum at 3, EstimateRates at 4 and
 * SourcePreserving at 6.
 */
namespace RenriRio.Core.Domain;

public enum BreakdownRowRole { Discipline, Package, System, Family, Variant, GeneralDescription, PricedItem }
/// <summary>
/// RalviNoStandard is the default authority.
/// </summary>
public enum BreakdownPricingAuthority { RalviNoStandard, TemplateAuthoritativePricing, ChildrenSum = 3, EstimateRates, SourcePreserving = 6 }
/// <summary>
/// There are no explicit values, so DirectBOQQuantity is the default (0) and members keep
/// declaration order up to RequiresClassification (25).
/// </summary>
public enum CalculationDriver
{
    DirectBOQQuantity, DrawingMeasuredLength, EquipmentCount, PointCount, EquipmentCountTimesAverageRun,
    PointCountTimesAverageRun, FloorArea, BuildingArea, RouteGeometry, FloorCount, FixtureCount, TerminalCount,
    PanelToLoadDistance, IndoorToOutdoorUnitDistance, RiserHeight, NetworkTopology, DrawingCount, ScheduleCount,
    EngineeringBenchmark, ManualEngineerInput,
    ActualPipeLength,
    FeederLength,
    FloorLength,
    NetworkInputRequired,
    RefrigerantLinks,
    RequiresClassification
}
