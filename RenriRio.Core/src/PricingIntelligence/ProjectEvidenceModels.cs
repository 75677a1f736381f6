/*
 * Enums describing project evidence: how well a fact is known, how a standard is adopted, what
 * kind of reference backs it, who is responsible, whether scope applies, and what kind of document
 * it came from.
 */
namespace RenriRio.Core.PricingIntelligence;

/// <summary>
/// Members have no explicit values, so they take 0 upward in declaration order and Unknown is the
/// default.
/// </summary>
public enum KnowledgeStatus { Unknown, Suggested, Known, ProjectSpecificationRequired, GeneralDefault, CountryDefault, ProjectSpecified, Verified, EngineerOverride, RequiresReview, ProjectSelected, UnknownReview, Unverified }
public enum StandardAdoptionRole { IdentityOnly, InternationalReference, NationalReference, NationallyAdopted, LocallyRequired, CommonlyReferenced, ProjectSpecified }
public enum ReferenceEvidenceKind { UnverifiedRecommendation, VerifiedOfficialMetadata, VerifiedTechnicalRequirement, ProjectSpecificationRequirement, GeneralEngineeringGuidance, ExpertReviewRequired, OfficialPublication, Reference, Unknown }
public enum ResponsibleParty { Contractor, Client, MainContractor, MepSubcontractor, SpecialistVendor, ByOthers, Shared, NotApplicable, Unknown, EngineerReviewRequired, EngineerReview }
public enum Applicability { Applicable, NotApplicable, ByClient, ByOthers, IncludedElsewhere, ReviewRequired, ExplicitScope, InsufficientEvidence, Newly, NotRequired, ProjectSpecific, Unknown, Unspecified, UserConfirmed }
/// <summary>
/// Unknown is first, so it is the zero default for an unset field.
/// </summary>
public enum ProjectDocumentKind
{ Unknown, Boq, Specification, ScopeMatrix, Contract, Subcontract, Clarification, Addendum, DesignCriteria, Drawing, Schedule, ManufacturerList, VendorList, PriceList, Quotation, PurchaseOrder, TechnicalSubmittal, CommercialOffer, Instruction, Variation, Catalogue }
