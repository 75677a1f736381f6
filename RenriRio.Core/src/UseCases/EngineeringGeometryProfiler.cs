/*
 * Turns engineer-selected drawing entities into features measured in metres, using each page's
 * validated scale. Paths and symbols are indexed by page and entity, and each distinct
 * page/entity/role selection is looked up in those indexes. A path becomes a point list with a
 * length and an optional area, while a symbol becomes a single point. A selection that cannot be
 * measured adds a warning instead of a feature, and both lists are returned together.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

public sealed class EngineeringGeometryProfiler
{
    public EngineeringGeometryProfile Build(EngineeringDrawingSnapshot drawing, IReadOnlyList<EngineeringGeometrySelection> selections)
    {
        List<EngineeringGeometryFeature> features = [];
        List<string> warnings = [];
        // ToDictionary throws if the drawing holds two paths, or two symbols, with the same page
        // and entity.
        var paths = drawing.Paths.ToDictionary(path => (path.Page, path.EntityId));
        var symbols = drawing.Symbols.ToDictionary(symbol => (symbol.Page, symbol.EntityId));
        foreach (EngineeringGeometrySelection selection in selections.DistinctBy(selection => (selection.Page, selection.EntityId, selection.Role)))
        {
            EngineeringDrawingPage? page = drawing.Pages.FirstOrDefault(page => page.Page == selection.Page);
            // Needs a successful extraction, a non-blank engineer and a validated positive scale;
            // otherwise the selection is skipped with a warning.
            if (!drawing.Succeeded || string.IsNullOrWhiteSpace(selection.Engineer) || page?.Scale is not { Validated: true, MetresPerDrawingUnit: > 0 })
            {
                warnings.Add("Validated scale and engineer-confirmed geometry role required for " + selection.Name + ".");
                continue;
            }
            double factor = page.Scale.MetresPerDrawingUnit!.Value;
            // Confidence is .95 for a complete extraction and .55 for a partial one, which in
            // practice only reaches symbol features.
            var evidence = new EngineeringEvidenceReference(drawing.FilePath, drawing.ContentFingerprint, $"Page {selection.Page}, entity {selection.EntityId}", $"{selection.Name}; {selection.Role}; {page.Scale.Evidence}", EngineeringEvidenceLevel.DirectProject, drawing.Complete ? .95 : .55, true);
            if (paths.TryGetValue((selection.Page, selection.EntityId), out EngineeringDrawingPath? path))
            {
                if (!drawing.Complete) warnings.Add("Partial drawing extraction: recheck selected path " + selection.Name + " before using its length.");
                else
                {
                    // Points are each segment's start plus the last segment's end, so n segments
                    // give n+1 points; a path with no segments becomes a single origin point.
                    EngineeringPoint[] points = [.. path.Segments.Select(segment => Metres(segment.Start, factor)), path.Segments.Count == 0 ? new(0, 0, 0) : Metres(path.Segments[^1].End, factor)];
                    if (points.Any(point => !Finite(point))) warnings.Add("Invalid coordinates for " + selection.Name + ".");
                    else
                    {
                        double? area = null;
                        // Shoelace area, computed only for closed, straight-edged paths with at
                        // least four points on one level (Z within .001). A unit square of four
                        // segments gives (0,0),(1,0),(1,1),(0,1),(0,0); the cross terms 0+1+1+0
                        // sum to 2, and halving gives area 1.
                        if (path.Closed && path.Segments.All(segment => !segment.Curved) && points.Length >= 4 && points.All(point => Math.Abs(point.Z - points[0].Z) < .001)) area = Math.Abs(points.Zip(points.Skip(1), (a, b) => a.X * b.Y - b.X * a.Y).Sum()) / 2;
                        // Length sums the segments' drawing lengths and scales them once, so a
                        // curved segment counts its drawn length rather than the chord between its
                        // points.
                        features.Add(new(selection.EntityId, selection.Role, selection.Name, points, path.Segments.Sum(segment => segment.DrawingLength) * factor, area, evidence));
                    }
                }
            }
            else if (symbols.TryGetValue((selection.Page, selection.EntityId), out EngineeringDrawingSymbol? symbol))
            {
                EngineeringPoint point = Metres(symbol.Position, factor);
                // A symbol whose scaled position is not finite is dropped without a warning.
                if (Finite(point)) features.Add(new(selection.EntityId, selection.Role, selection.Name, [point], null, null, evidence));
            }
            else warnings.Add("Selected entity " + selection.EntityId + " is absent from the drawing revision.");
        }
        return new(features, warnings);
    }
    private static EngineeringPoint Metres(EngineeringPoint point, double factor) => new(point.X * factor, point.Y * factor, point.Z * factor);
    private static bool Finite(EngineeringPoint point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
}
