/*
 * Enumerates row kinds, responsibilities, rule priorities, readiness states and family resolution
 * states. Only DynamicRulePriority assigns explicit values.
 */
using System.Text.Json;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Blank is last (13), so the default value is PricedMep, not Blank.
/// </summary>
public enum DynamicRowKind
{
    PricedMep,
    SectionHeader,
    DescriptionHeader,
    TechnicalNote,
    Subtotal,
    Total,
    ProvisionalSum,
    PrimeCost,
    Optional,
    Alternative,
    Civil,
    Architectural,
    CompositeMepCivil,
    Blank
}

public enum DynamicResponsibility
{
    MepIncluded,
    MepInterface,
    BuildersByOthers,
    CivilIncludedByContract,
    ArchitecturalIncludedByContract,
    ExcludedMep,
    CompositeShared,
    BuildersByThisPackage,
    ContractorIncluded,
    ExplicitScope,
    Included,
    InstallOnly,
    New,
    SupplyOnly,
    UserConfirmed
}

/// <summary>
/// Priorities step by 10 from FamilyDefault (0) to ProjectSpecification (60), so numeric comparison
/// ranks ContractScope (50) above ApprovedProjectOverride (40). The gaps let a level be added
/// between two others without renumbering.
/// </summary>
public enum DynamicRulePriority
{
    FamilyDefault = 0,
    InternationalStandard = 10,
    NationalCode = 20,
    LocalAuthority = 30,
    ApprovedProjectOverride = 40,
    ContractScope = 50,
    ProjectSpecification = 60
}

public enum EngineeringReadinessState
{
    StructurallyDefined,
    EngineeringReviewRequired,
    InputsIncomplete,
    PricingEvidenceRequired,
    EngineerApproved,
    Certified,
    NeedsClassification,
    NeedsEngineeringReview
}

public enum FamilyResolutionState
{
    Confident,
    MultipleCandidates,
    Ambiguous,
    InsufficientEvidence,
    ConflictingEvidence,
    Unsupported,
    EngineerConfirmed,
    AutoResolved,
    GenericWrapRequired,
    MultiScope,
    Probable,
    SectionDerived,
    StaleOverride,
    Unclassified,
    UnitConflict,
    UnsupportedFamily
}
