/*
 * Enumerates cost kinds, confidence and evidence levels, participation, document kinds, geometry
 * and system roles and measure kinds. Only the evidence levels and ScaledRoute carry explicit
 * values.
 */
namespace RenriRio.Core.Domain;

public enum EngineeringCostKind
{
    Material,
    Labour,
    Plant,
    Accessories,
    Fittings,
    Supports,
    Insulation,
    Consumables,
    Tools,
    Testing,
    Commissioning,
    EngineerFieldLabour,
    HseQaQcBimSurvey,
    Installation,
    MaterialWaste,
    Other,
    PpmProgram,
    ServiceLabour
}

/// <summary>
/// Values follow declaration order, so numeric comparison places Benchmark, Calculated and
/// Confirmed between High (2) and VeryHigh (6).
/// </summary>
public enum EngineeringConfidenceLevel { Low, Medium, High, Benchmark, Calculated, Confirmed, VeryHigh }

public enum EngineeringCostParticipation
{
    Draft,
    Additional,
    IncludedInBoq,
    CoveredElsewhere,
    Excluded,
    ByOthers,
    IndirectIncluded,
    Provisional
}

/// <summary>
/// The levels start at 1, so a default 0 names no level; Verified is 11.
/// </summary>
public enum EngineeringEvidenceLevel
{
    DirectProject = 1,
    DerivedProject,
    ProjectEstimate,
    Benchmark,
    EngineerInput,
    Deterministic,
    EngineerConfirmed,
    InferredNeedsReview,
    Manual,
    UserOverride,
    Verified
}

public enum EngineeringDocumentKind
{
    Unknown,
    Boq,
    Layout,
    Schedule,
    Riser,
    SingleLineDiagram,
    Specification,
    ArchitecturalGeometry,
    ArchitecturalCad,
    Cad,
    RiserDiagram,
    SourceWorkbook,
    SpecificationText
}

public enum EngineeringGeometryRole
{
    BuildingOutline,
    RoomOutline,
    Corridor,
    Shaft,
    Riser,
    Route,
    Equipment,
    Panel,
    DrainPoint,
    ServiceZone,
    DimensionedRoute,
    /// <summary>
    /// This is pinned to 12 while DimensionedRoute is 10, so 11 names no role.
    /// </summary>
    ScaledRoute = 12
}

public enum EngineeringSystemRole
{
    Unknown,
    Main,
    Branch,
    Header,
    Riser,
    Drop,
    Stack,
    FinalConnection,
    Distribution,
    Backbone,
    Terminal,
    Loop,
    Return,
    Supply,
    Exhaust,
    Intake
}

/// <summary>
/// There is no Unknown member, so an unset value reads as NominalDN (0).
/// </summary>
public enum EngineeringMeasureKind
{
    NominalDN,
    NominalNB,
    OutsideDiameter,
    MetricSize,
    InchSize,
    ConductorArea,
    Dimensions,
    Power,
    CoolingCapacity,
    Airflow,
    Flow,
    Head,
    Voltage,
    Area,
    AreaUpperBound,
    Count,
    Length,
    Perimeter,
    Volume
}
