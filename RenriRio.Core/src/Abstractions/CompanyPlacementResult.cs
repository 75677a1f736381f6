/*
 * Immutable result tying a source to a layout, with confidence and review flag.
 */
namespace RenriRio.Core.Abstractions;

public sealed record CompanyPlacementResult(
    string SourceId,
    string LayoutId,
    double Confidence,
    bool NeedsReview);
