/*
 * Immutable record types describe an electrical length network, whose arrays of point groups,
 * circuits, route segments and route resources default to empty rather than null. Resources point
 * at circuits and routes by string ids, not object references. A binding pairs a measurement with
 * a reference, a group id and a network.
 */
namespace RenriRio.Core.Analysis;

public sealed record ElectricalLengthNetwork
{
    /// <summary>
    /// Each new network gets a fresh 32-character hex id from the Guid "N" format unless one is set
    /// at init, and `with` copies keep the existing id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public int Revision { get; init; } = 1;
    public string Reference { get; init; } = "";
    public string Engineer { get; init; } = "";
    public ElectricalPointGroup[] Groups { get; init; } = Array.Empty<ElectricalPointGroup>();
    public ElectricalCircuit[] Circuits { get; init; } = Array.Empty<ElectricalCircuit>();
    public ElectricalRouteSegment[] Routes { get; init; } = Array.Empty<ElectricalRouteSegment>();
    public ElectricalRouteResource[] Resources { get; init; } = Array.Empty<ElectricalRouteResource>();
}

public sealed record ElectricalRouteResource
{
    public string Id { get; init; } = "";
    public string Material { get; init; } = "";
    public ElectricalResourceKind Kind { get; init; }
    public string CircuitId { get; init; } = "";
    public string Role { get; init; } = "";
    /// <summary>
    /// CoreCount and ParallelCount default to 1, not 0, so an unset resource has one core and one
    /// parallel run.
    /// </summary>
    public int CoreCount { get; init; } = 1;
    public int ParallelCount { get; init; } = 1;
    public string[] RouteIds { get; init; } = Array.Empty<string>();
    public decimal SlackM { get; init; }
    public decimal PullingAllowanceM { get; init; }
    public decimal WasteFraction { get; init; }
    public bool AllowancesAlreadyMeasured { get; init; }
    public decimal ActualCount { get; init; }
    public string AllowanceReference { get; init; } = "";
    public ElectricalAllocation[] Allocations { get; init; } = Array.Empty<ElectricalAllocation>();
    /// <summary>
    /// Supply and Installation both start as ReviewRequired, with empty strings and a default last
    /// value, until set at init.
    /// </summary>
    public ElectricalScopeDecision Supply { get; init; } = new(
        ElectricalResponsibility.ReviewRequired, "", "", default);
    public ElectricalScopeDecision Installation { get; init; } = new(
        ElectricalResponsibility.ReviewRequired, "", "", default);
}

public sealed record ElectricalLengthBinding(
    ElectricalMeasurement Measurement,
    string Reference,
    string GroupId,
    ElectricalLengthNetwork Network);
