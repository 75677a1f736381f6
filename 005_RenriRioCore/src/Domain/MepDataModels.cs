namespace RenriRio.Core.Domain;

/// <summary>
/// Unknown is the default discipline.
/// </summary>
public enum MepDiscipline { Unknown, Mechanical, Electrical, Mixed, Other, Civil, Structural, Architectural }
public enum WorkStage { Unclassified, FirstFix, SecondFix, FinalFix, Equipment, TestingCommissioning, Mixed }
