namespace RenriRio.Core.Domain;

/// <summary>
/// Starts at 1, so zero is not a named mode.
/// </summary>
public enum TenderMode { UnitPrice = 1, LumpSum, Mixed, Uncertain, BoqUnitRate, BreakdownOnly, LumpSumWithBill, Method1_Source, Method2_3_Custom, Method4_Lump, MixedRequiresReview, Unknown }
public enum TenderPricingState { Priced, Unpriced, NeedsReview, OutsideBaseScope }
public enum WorkStageScope { AllStages, FirstFix, SecondFix }
