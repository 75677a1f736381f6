namespace RenriRio.Core.Domain;

/// <summary>
/// Centreline routing request: waypoints in metres, plus optional allowances and a routing factor.
/// </summary>
public sealed record EngineeringRouteRequest(
    IReadOnlyList<EngineeringPoint> WaypointsMetres,
    EngineeringEvidenceReference Evidence,
    double? RiserAllowanceMetres,
    double? ConnectionAllowanceMetres,
    double? RoutingFactor,
    string RoutingJustification);
