/*
 * Both enums start at 1, leaving a default 0 unnamed; PackageMode runs up to SingleProject (9).
 */
namespace RenriRio.Core.Domain;

public enum PackageMode { FullyFinished = 1, CoreAndShell, Custom, AutoScanBoq, Batch, ConstructionConsultant, FullTender, MultiProject, SingleProject }
public enum CandidateDecision { Accepted = 1, NeedsReview, Excluded, Unsupported, Failed, Ignored, NotBoq }
