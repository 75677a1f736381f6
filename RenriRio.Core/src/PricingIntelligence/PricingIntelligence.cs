/*
 * Enums for pricing rules and evidence, where evidence priority and confidence carry explicit
 * numbers.
 */
namespace RenriRio.Core.PricingIntelligence;

public enum PricingRuleCategory { Classification, Scope, Responsibility, Stage, Engineering, Code, Specification, Applicability, Analysis, Commercial, Risk }
/// <summary>
/// Declaration order differs from numeric order: CountryPack 15 sits between CountryDefault 10 and
/// ProjectDefault 20, and ProjectProfile 25 and ProjectSpecification 35 also fall between
/// earlier-listed steps, so compare priorities by value, not by position.
/// </summary>
public enum EvidencePriority { General = 0, CountryDefault = 10, ProjectDefault = 20, GeneralNotes = 30, Specification = 40, Instruction = 50, Contract = 60, ScopeMatrix = 70, Section = 80, ItemRemarks = 90, Item = 100, EngineerOverride = 110, CountryPack = 15, ProjectProfile = 25, ProjectSpecification = 35 }
/// <summary>
/// Values run from 0 to 5, with Unresolved lowest and Explicit highest.
/// </summary>
public enum EvidenceConfidence { Unresolved = 0, Low = 1, Medium = 2, High = 3, Confirmed = 4, Explicit = 5 }
public enum CountryCoverageStatus { VerifiedBaseline, Partial, ProjectSpecificationRequired, GeneralMepFallback, InProgress, Official }
public enum EditionResolutionState { ProjectSpecifiedEdition, CountryPackDefaultEdition, LegacyPackEdition, NotSpecified, CountryDefault, Resolved, Superseded }
public enum EngineeringCoverageStatus { Partial, VerifiedMapped }
