namespace RenriRio.Core.Domain;

/// <summary>
/// Accessory is the default category.
/// </summary>
public enum ScopeAddOnCategory
{
    Accessory, Connection, Support, Fitting, Valve, Control, Wiring, Cable, Conduit,
    DrainConnection, Insulation, Testing, Commissioning, Programming, Termination, Sleeve,
    Hanger, FlexibleConnection, AntiVibration, BuildersWork, Interface, Protection,
    Labeling, EarthingBonding, Lifting, Consumables, AssociatedWork, Other
}

/// <summary>
/// Included is the default status.
/// </summary>
public enum ScopeAddOnStatus
{
    Included,
    Recommended,
    Review,
    Excluded,
    ByOthers,
    CoveredElsewhere,
    Rejected
}

/// <summary>
/// BoqDescription is the default source type.
/// </summary>
public enum ScopeEvidenceSourceType
{
    BoqDescription, BoqNotes, Specification, Drawing, Detail, EquipmentSchedule, PanelSchedule,
    SingleLineDiagram, RiserDiagram, ManufacturerRequirement, ProjectDocument, EngineeringRule,
    EngineerAdded, OtherBoqItem, CostFactor
}

public enum ScopeViewKind { All, AddOns, ScopeGaps, Exclusions }
