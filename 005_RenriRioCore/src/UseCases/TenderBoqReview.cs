namespace RenriRio.Core.UseCases;

public enum TenderRowDisposition { Active, Excluded, Review, Alternative, Eligible }
public enum FinishScopeApplicability { Uncertain, CoreAndShell, FullyFinished, Both, ProjectDependent }
