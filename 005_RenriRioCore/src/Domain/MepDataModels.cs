namespace RenriRio.Core.Domain;

/// <summary>
/// Unknown is the default discipline.
/// </summary>
public enum MepDiscipline { Unknown, Mechanical, Electrical, Mixed, Other, Civil, Structural, Architectural, Both, ExcludedAsbestos, Hvac, MechanicalHvac, MechanicalPlumbing, NonMep, Nonconforming, None, NotIdentified, OutOfScope, Plumbing, Power, PowerOverEthernet, ReviewRequired, Shared, Unclassified, Unresolved, Unspecified, Utilities, MixedServices, Electromechanical, MechanicalElectrical, MechanicalOrElectrical }
public enum WorkStage { Unclassified, FirstFix, SecondFix, FinalFix, Equipment, TestingCommissioning, Mixed, Commissioning, None, OriginalScope, Testing, Unknown }
