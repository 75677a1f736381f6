namespace RenriRio.Core.Classification;

public enum MepRelevance { ConfirmedMep, ConfirmedNonMep, Ambiguous, ExcludedNonMep, PotentialNeedsReview }
/// <summary>
/// Levels run from 1 upward, from Workbook to Item.
/// </summary>
public enum PricingDetectionLevel { Workbook = 1, Sheet, Section, Package, Item }
public enum CostReadingStatus { Ready, NeedReview, Rejected, ManuallyCorrected, AutoAccepted, AutoReady, ManuallyVerified }
