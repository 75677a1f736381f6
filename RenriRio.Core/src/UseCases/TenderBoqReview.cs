/*
 * Eligible is an alias of Active; both are 0, so the two compare equal.
 */
namespace RenriRio.Core.UseCases;

public enum TenderRowDisposition { Active, Excluded, Review, Alternative, Eligible = Active }
public enum FinishScopeApplicability { Uncertain, CoreAndShell, FullyFinished, Both, ProjectDependent }
