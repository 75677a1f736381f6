namespace RenriRio.Core.Analysis;

/// <summary>
/// An electrical circuit under one declared origin: its topology, the point nodes
/// it serves and the source reference it was taken from.
/// </summary>
public sealed record ElectricalCircuit(
    string Id,
    string Origin,
    ElectricalTopology Topology,
    string[] PointNodes,
    string Reference);
