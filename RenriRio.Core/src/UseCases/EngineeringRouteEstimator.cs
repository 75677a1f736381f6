/*
 * Produces route lengths in metres in two ways. Estimate sums axis-aligned horizontal and vertical
 * distances between waypoints, adds the allowances and multiplies by a routing factor. Measure
 * takes a drawing feature's length only if it passes role, range and engineer-validation checks.
 * SumNetwork removes duplicate edges and adds them up through Measure. Failures come back as issue
 * messages with a null base length rather than as exceptions.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed class EngineeringRouteEstimator
{
    private const string RouteRule = "(horizontal orthogonal + vertical + additional riser + connections) × routing factor";
    public EngineeringRouteResult Estimate(EngineeringRouteRequest request)
    {
        var issues = new List<string>();
        double horizontal = 0, vertical = 0;
        if (request.WaypointsMetres.Count < 2) issues.Add("At least two project route locations are required.");
        if (request.WaypointsMetres.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z)))
            issues.Add("Route coordinates must be finite metres.");
        // Null allowances fail, so a zero must be recorded explicitly. The NaN fallback makes a
        // null also fail the finiteness checks.
        if (request.RiserAllowanceMetres is null or < 0 || request.ConnectionAllowanceMetres is null or < 0
            || request.RoutingFactor is null or < 1 || !double.IsFinite(request.RiserAllowanceMetres ?? double.NaN)
            || !double.IsFinite(request.ConnectionAllowanceMetres ?? double.NaN) || !double.IsFinite(request.RoutingFactor ?? double.NaN))
            issues.Add("Record riser and connection allowances (including an explicit zero) and a routing factor of at least 1.");
        if (request.RoutingFactor is > 1 && string.IsNullOrWhiteSpace(request.RoutingJustification))
            issues.Add("The routing factor requires a project-specific justification.");
        if (string.IsNullOrWhiteSpace(request.Evidence.DocumentPath) || string.IsNullOrWhiteSpace(request.Evidence.Locator))
            issues.Add("Route locations require a traceable project or engineer input reference.");
        // Distances build up only when there are no issues, and otherwise they stay at zero.
        if (issues.Count == 0)
        {
            for (var index = 1; index < request.WaypointsMetres.Count; index++)
            {
                var previous = request.WaypointsMetres[index - 1];
                var point = request.WaypointsMetres[index];
                // Example: from (0,0,0) to (3,4,2) the horizontal distance is 7 and the vertical
                // is 2. With a riser of 1, connections of 0.5 and a factor of 1.1, the total is
                // (7+2+1+0.5)×1.1 = 11.55.
                horizontal += Math.Abs(point.X - previous.X) + Math.Abs(point.Y - previous.Y);
                vertical += Math.Abs(point.Z - previous.Z);
            }
        }
        // These fallbacks affect only the breakdown of a failed result, because its total is null.
        var riser = request.RiserAllowanceMetres ?? 0;
        var connections = request.ConnectionAllowanceMetres ?? 0;
        var factor = request.RoutingFactor ?? 1;
        // The flag after the evidence is always true here, while Measure sets it only for an
        // untrusted length.
        return new EngineeringRouteResult(
            issues.Count == 0 ? (horizontal + vertical + riser + connections) * factor : null, horizontal, vertical, riser, connections,
            factor, RouteRule,
            request.Evidence, true,
            issues.Count > 0 ? issues : ["Orthogonal route is an estimate; confirm walls, service zones, obstacles and routing constraints. Waste is excluded."]);
    }
    public EngineeringRouteResult Measure(EngineeringGeometryFeature feature)
    {
        // NaN fails the >= 0 test, and positive infinity passes it but then fails IsFinite.
        var trustedLength = feature.Role is EngineeringGeometryRole.Corridor or EngineeringGeometryRole.DimensionedRoute
            or EngineeringGeometryRole.ScaledRoute &&
            feature.MeasuredLengthMetres is >= 0 and var measured && double.IsFinite(measured)
            && feature.Evidence.EngineerValidated;
        var length = trustedLength ? feature.MeasuredLengthMetres : null;
        return new EngineeringRouteResult(
            length, 0, 0, 0, 0, 1,
            "Sum of selected, scaled drawing segments", feature.Evidence, !trustedLength,
            trustedLength ? Array.Empty<string>() : ["A scaled, engineer-selected route is required."]);
    }
    public double? SumNetwork(IEnumerable<EngineeringGeometryFeature> edges)
    {
        // Edges that share a document fingerprint, locator and entity id count once, and the first
        // of them is kept.
        var copies = edges.DistinctBy(edge => (edge.Evidence.DocumentFingerprint, edge.Evidence.Locator, edge.EntityId)).ToArray();
        // An empty network returns null rather than 0. A single untrusted edge makes the whole sum
        // null, so each edge that gets summed has a measured length.
        if (copies.Length == 0 || copies.Any(edge => !Measure(edge).BaseMetres.HasValue)) return null;
        return copies.Sum(edge => edge.MeasuredLengthMetres!.Value);
    }
}
