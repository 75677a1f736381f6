namespace RenriRio.Core.UseCases;

public enum TenderRowDisposition { Active, Excluded, Review }
public enum FinishScopeApplicability { Uncertain, CoreAndShell, FullyFinished, Both, ProjectDependent }
