/*
 * Immutable snapshots of manual item state taken before and after an operation, together with the
 * ids of the affected items.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Immutable before/after seam for manual add/edit/delete/AI operations.</summary>
public sealed record ManualItemTransaction(
    ManualItemState Before,
    ManualItemState After,
    Guid[] AffectedIds);

/// <summary>
/// Record equality compares these array members by reference, not by their contents.
/// </summary>
public sealed record ManualItemState(
    BoqItem[] Mechanical,
    BoqItem[] Electrical,
    ManualBoqAddition[] Additions,
    BreakdownPresentationState Presentation,
    QuantitySurveyWorkspace QuantitySurvey,
    UnclassifiedSourceItem[] Review,
    MepRelevanceReviewSnapshot[] RelevanceReview,
    CanonicalBreakdownTree Tree);
