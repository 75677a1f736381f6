namespace RenriRio.Core.Domain;

/// <summary>
/// Describes a temporary visual cluster from one or multiple source imports without modifying source identity.
/// </summary>
public sealed record BreakdownVisualContext(
    string Id,
    string Description,
    List<Guid> ItemIds,
    string? TransferOriginId = null);

/// <summary>
/// A non-destructive record of a grouped-order change.
/// Each element in a context has a stable identity, so arbitrary regrouping can be
/// undone or redone by restoring these states.
/// </summary>
public sealed record BreakdownOrderChange(
    BreakdownPresentationState Before,
    BreakdownPresentationState After);
