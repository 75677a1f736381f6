/*
 * Holds the enumerations for rule approval, responsibilities, electrical resource kinds, cost
 * scope, topology, length basis, measurement, cost buckets, quantity kinds and input and match
 * states. None of them assigns explicit values, so declaration order sets every number.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public enum RuleApprovalState { Draft, Approved, Retired }
/// <summary>
/// Zero, and so the default, is Included, not Unspecified, which sits last at 17. Near-pairs such
/// as Civil and CivilPackage, or ByOthers and ProvidedByOthers, are separate values, so code
/// treating them alike must match both.
/// </summary>
public enum MechanicalCostResponsibility { Included, SeparateMechanicalItem, CivilPackage, ElectricalPackage, ArchitecturalPackage, SpecialistSubcontract, ByOthers, Excluded, ReviewRequired, Architectural, Civil, Electrical, IncludedInCurrent, Other, ProvidedByOthers, Specialist, SupplyOnly, Unspecified }
public enum ElectricalResponsibility { ReviewRequired, Included, SeparateBoqItem, ByOthers, Excluded, CivilPackage, MechanicalPackage, SpecialistPackage, BoqAllowance, CivilBySubcontractor, MechanicalBySubcontractor, NotApplicable, SpecialistSubcontractor, Unassigned, Unresolved }
public enum ElectricalResourceKind { MulticoreCable, SingleCoreConductor, Containment, Accessory, ConductorOrTrunking, TerminationOrSplice }
/// <summary>
/// Unspecified is 0, so an unset field reads as Unspecified rather than Supply.
/// </summary>
public enum UnitRateCostScope { Unspecified, Supply, Installation, Combined }
public enum ElectricalTopology { Radial, Star, Ring, DaisyChain, Loop, SharedBackbone }
public enum ElectricalLengthBasis { Unverified, Measured, CircuitDerived, EngineerEstimate, Reference, AutoCad2D, Inferred, Map }
public enum ElectricalMeasurement { Unresolved, DeviceOnly, SeparatelyMeasured, RouteNetwork, ManualPerUnit, Connectivity, Included, LinearWire, None }
public enum ComponentCostBucket { Material, Accessories, Equipment, InstallationLabour, CivilWorks, Excavation, Backfilling, TestingCommissioning, Transportation, Commercial, EditorialReserve, GeneralRequirements, Overhead, Profit, Taxes }
public enum AnalysisQuantityKind { Fixed, Calculated, RecommendedFactor, NetPlan }
/// <summary>
/// The default is QuantityMissing (0), Priced is 4 and ZeroNeedsReason is 8.
/// </summary>
public enum AnalysisInputState { QuantityMissing, RateMissing, EvidenceRequired, ConfirmedZero, Priced, Excluded, Included, Unknown, ZeroNeedsReason }
/// <summary>
/// Review (1) and ReviewRequired (7) are distinct members, as are Approved (2) and Matched (6); the
/// default is Unmatched.
/// </summary>
public enum AnalysisMatchState { Unmatched, Review, Approved, AutomaticAccepted, Blocked, Exact, Matched, ReviewRequired, Suggested, UnmatchedAccepted }
