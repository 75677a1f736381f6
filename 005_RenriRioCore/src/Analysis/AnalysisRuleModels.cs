using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>
/// Rule lifecycle runs Draft, then Approved, then Retired.
/// </summary>
public enum RuleApprovalState { Draft, Approved, Retired }
public enum MechanicalCostResponsibility { Included, SeparateMechanicalItem, CivilPackage, ElectricalPackage, ArchitecturalPackage, SpecialistSubcontract, ByOthers, Excluded, ReviewRequired }
/// <summary>
/// ReviewRequired is the first member here, so it is the default value, while in
/// MechanicalCostResponsibility the first member is Included; member order differs between the two
/// enums.
/// </summary>
public enum ElectricalResponsibility { ReviewRequired, Included, SeparateBoqItem, ByOthers, Excluded, CivilPackage, MechanicalPackage, SpecialistPackage }
public enum ElectricalResourceKind { MulticoreCable, SingleCoreConductor, Containment, Accessory }
/// <summary>
/// Unspecified is the default, so a rate with no scope set reads as unknown rather than supply or
/// installation.
/// </summary>
public enum UnitRateCostScope { Unspecified, Supply, Installation, Combined }
public enum ElectricalTopology { Radial, Star, Ring, DaisyChain, Loop, SharedBackbone }
public enum ElectricalLengthBasis { Unverified, Measured, CircuitDerived, EngineerEstimate, Reference }
public enum ElectricalMeasurement { Unresolved, DeviceOnly, SeparatelyMeasured, RouteNetwork, ManualPerUnit }
public enum ComponentCostBucket { Material, Accessories, Equipment, InstallationLabour, CivilWorks, Excavation, Backfilling, TestingCommissioning, Transportation }
/// <summary>
/// Fixed is the default kind.
/// </summary>
public enum AnalysisQuantityKind { Fixed, Calculated, RecommendedFactor }
/// <summary>
/// ConfirmedZero is a separate state from QuantityMissing or RateMissing.
/// </summary>
public enum AnalysisInputState { QuantityMissing, RateMissing, EvidenceRequired, ConfirmedZero, Priced, Excluded }
public enum AnalysisMatchState { Unmatched, Review, Approved }
