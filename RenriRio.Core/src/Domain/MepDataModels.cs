/*
 * MepDiscipline defaults to Unknown and WorkStage to Unclassified. Unknown, NotIdentified,
 * Unresolved and ReviewRequired are distinct disciplines.
 */
namespace RenriRio.Core.Domain;

public enum MepDiscipline { Unknown, Mechanical, Electrical, Mixed, Other, Civil, Structural, Architectural, ExcludedAsbestos, Hvac, MechanicalHvac, MechanicalPlumbing, Nonconforming, NotIdentified, OutOfScope, Plumbing, Power, PowerOverEthernet, ReviewRequired, Shared, Unresolved, Utilities }
public enum WorkStage { Unclassified, FirstFix, SecondFix, FinalFix, Equipment, TestingCommissioning, Mixed, OriginalScope }
