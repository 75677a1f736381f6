namespace RenriRio.Core.UseCases;

/// <summary>Context carried on a layout spacer row after safe per-file inheritance and merged-cell normalization.</summary>
public sealed record BoqRecoveredContext(
    string Description,
    string Unit,
    BoqSourceRowKind Kind,
    string InheritedFrom,
    IReadOnlyList<string> MergedReferences,
    bool RequiresDescriptionReview);
