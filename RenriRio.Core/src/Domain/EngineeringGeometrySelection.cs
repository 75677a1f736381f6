namespace RenriRio.Core.Domain;

/// <summary>
/// An engineer-supplied geometry selection.
/// </summary>
public sealed record EngineeringGeometrySelection(
    string EntityId,
    int Page,
    EngineeringGeometryRole Role,
    string Name,
    string Engineer,
    DateTimeOffset ApprovedAtUtc);
