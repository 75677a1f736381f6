namespace RenriRio.Core.Analysis;

/// <summary>
/// A wire between two electrical nodes, with its horizontal run and its vertical
/// rise in metres and the basis on which that length was obtained.
/// </summary>
public sealed record ElectricalRouteSegment(
    string Id,
    string From,
    string To,
    decimal HorizontalM,
    decimal VerticalM,
    ElectricalLengthBasis Basis,
    string Reference);

/// <summary>A group's declared share of one circuit's load.</summary>
public sealed record ElectricalAllocation(string GroupId, decimal Share);
