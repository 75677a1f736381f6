/*
 * Enumerates add-on categories and statuses, evidence source types and view kinds. The status and
 * evidence enums mix explicit values and aliases.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Short forms after Other are separate values, not aliases, for example Consumable (29) beside
/// Consumables (25) and Test (35) beside Testing (11).
/// </summary>
public enum ScopeAddOnCategory
{
    Accessory, Connection, Support, Fitting, Valve, Control, Wiring, Cable, Conduit,
    DrainConnection, Insulation, Testing, Commissioning, Programming, Termination, Sleeve,
    Hanger, FlexibleConnection, AntiVibration, BuildersWork, Interface, Protection,
    Labeling, EarthingBonding, Lifting, Consumables, AssociatedWork, Other,
    Civil,
    Consumable,
    Drain,
    Earthing,
    Flexible,
    Relationship,
    SpecialPart,
    Test,
    Vibration,
    Wire
}

/// <summary>
/// The default is Included (0). Covered is pinned to 9, leaving 8 unnamed, and later members run up
/// to TemporaryDeferred at 31.
/// </summary>
public enum ScopeAddOnStatus
{
    Included,
    Recommended,
    Review,
    Excluded,
    ByOthers,
    CoveredElsewhere,
    Rejected,
    AlternateDeclined,
    Covered = 9,
    CoveredByCurrentItem,
    CoveredByOtherLine,
    Detected,
    EvidenceRequired,
    ExcludedByArchitect,
    ExcludedByScope,
    Ignored,
    IncludedByBoq,
    IncludedElsewhere,
    Manual,
    MergedIntoBaseScope,
    NameOnly,
    NotApplicable,
    OutsideCurrentPackage,
    PossiblyCoveredByCurrentItem,
    PricingRequired,
    Questioned,
    ReportedOnly,
    RequestedDeductNotFullyCounted,
    RequiresEngineerReview,
    SourceEvidenceChanged,
    TemporaryDeferred
}

/// <summary>
/// Boq, BoqNote, CostAssumption, EngineerInput, Manufacturer and Sld alias earlier members, and
/// ToString on a shared value may yield either name. Imported (19) and SystemRule (23) are pinned,
/// since otherwise they would be 13 and 8, clashing with OtherBoqItem and RiserDiagram.
/// </summary>
public enum ScopeEvidenceSourceType
{
    BoqDescription, BoqNotes, Specification, Drawing, Detail, EquipmentSchedule, PanelSchedule,
    SingleLineDiagram, RiserDiagram, ManufacturerRequirement, ProjectDocument, EngineeringRule,
    EngineerAdded, OtherBoqItem, CostFactor,
    Boq = BoqDescription,
    BoqNote = BoqNotes,
    CostAssumption = CostFactor,
    EngineerInput = EngineerAdded,
    Imported = 19,
    Inferred,
    Manufacturer = ManufacturerRequirement,
    Sld = SingleLineDiagram,
    SystemRule = 23,
    Template,
    UserDefined
}

public enum ScopeViewKind { All, AddOns, ScopeGaps, Exclusions }
