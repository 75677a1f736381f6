/*
 * TenderMode runs from 1 to 6 and then Unknown at 12, so 0 and 7 to 11 are unnamed.
 */
namespace RenriRio.Core.Domain;

public enum TenderMode { UnitPrice = 1, LumpSum, Mixed, Uncertain, BoqUnitRate, BreakdownOnly, Unknown = 12 }
public enum TenderPricingState { Priced, Unpriced, NeedsReview, OutsideBaseScope }
public enum WorkStageScope { AllStages, FirstFix, SecondFix }
