namespace RenriRio.Core.Classification;

public enum MepRelevance { ConfirmedMep, ConfirmedNonMep, Ambiguous }
/// <summary>
/// Levels run from 1 upward, from Workbook to Item.
/// </summary>
public enum PricingDetectionLevel { Workbook = 1, Sheet, Section, Package, Item }
/// <summary>
/// AutoAccepted and ManuallyVerified are the names the cost database reads for AutoReady and
/// ManuallyCorrected, the states the reading rules set.
/// </summary>
public enum CostReadingStatus { Ready, NeedReview, Rejected, ManuallyCorrected, AutoReady, AutoAccepted = AutoReady, ManuallyVerified = ManuallyCorrected }
