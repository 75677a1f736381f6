/*
 * Fields an engineer can override on a BOQ item, and the structural role a BOQ row plays.
 */
namespace RenriRio.Core.UseCases;

public enum EngineeringOverrideField { Description, Specification, Discipline, System, Subsystem, Family, WorkStage, CommercialScope, CommercialStatus, Unit, Size, Hierarchy, Recommendation, Quantity, ResourceGroup, WorkingVariant }
public enum StructuralBoqRole { Section, Subsection, GeneralScope, Continuation, Measurable, Note, Total, Ambiguous, Location, Child, MajorBranch }
