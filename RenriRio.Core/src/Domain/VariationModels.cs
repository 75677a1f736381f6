/*
 * VariationStatus defaults to Draft, while VariationType starts at 1, leaving 0 unnamed.
 */
namespace RenriRio.Core.Domain;

public enum VariationStatus { Draft, Submitted, Pending, Approved, Rejected, Certified, Archived, PendingReview }
public enum VariationType { Addition = 1, Omission, Substitution, Rework, ScopeChange, Deletion, Replace }
