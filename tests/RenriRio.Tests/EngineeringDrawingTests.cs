/*
 * Builds a small DXF file in a temp folder, reads it with EngineeringDrawingReader, and checks the
 * snapshot's scale, paths, labels and block symbols. The same snapshot then feeds
 * EngineeringGeometryProfiler and EngineeringRouteEstimator, so the test follows a drawing from
 * file to a summed route length in metres.
 */
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Engineering;
using Xunit;

namespace RenriRio.Tests;

public sealed class EngineeringDrawingTests
{
    /// <summary>
    /// Wraps the given group-code pairs in a fixed file: a header setting $INSUNITS, a BLOCKS
    /// section defining DIFFUSER with one LINE from (0,0) to (1,0), the opening of ENTITIES, and
    /// the closing ENDSEC and EOF. Values alternate code then value.
    /// </summary>
    private static string Dxf(params string[] body) => string.Join("\n",
        new[] { "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "4", "0", "ENDSEC",
                "0", "SECTION", "2", "BLOCKS", "0", "BLOCK", "2", "DIFFUSER", "0", "LINE", "8", "0", "10", "0", "20", "0", "30", "0", "11", "1", "21", "0", "31", "0", "0", "ENDBLK",
                "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES" }
        .Concat(body).Concat(new[] { "0", "ENDSEC", "0", "EOF" }));

    [Fact]
    public async Task Dxf_drawing_gives_routes_labels_and_devices_in_metres()
    {
        // A Guid in the name keeps concurrent runs from sharing a file; the finally block deletes
        // it.
        var path = Path.Combine(Path.GetTempPath(), $"renririo-{Guid.NewGuid():N}.dxf");
        File.WriteAllText(path, Dxf(
            "0", "LINE", "5", "1A", "8", "DUCT", "10", "0", "20", "0", "30", "0", "11", "3000", "21", "4000", "31", "0",
            "0", "TEXT", "5", "1B", "8", "DUCT", "10", "5", "20", "5", "30", "0", "1", "600x300 SA",
            "0", "INSERT", "5", "1C", "8", "DEVICES", "66", "1", "2", "DIFFUSER", "10", "100", "20", "200", "30", "0", "50", "90",
            "0", "ATTRIB", "2", "TAG", "1", "SD-1", "0", "SEQEND",
            "0", "LINE", "5", "1D", "8", "HIDDEN", "60", "1", "10", "0", "20", "0", "30", "0", "11", "1", "21", "1", "31", "0"));
        try
        {
            var reader = new EngineeringDrawingReader();
            var snapshot = await reader.ReadAsync(new EngineeringDrawingReadRequest(path));

            Assert.True(snapshot.Succeeded);
            Assert.Equal(0.001, snapshot.Pages[0].Scale.MetresPerDrawingUnit);
            var duct = Assert.Single(snapshot.Paths, p => p.EntityId == "1A");
            // Entity 1A runs from (0,0) to (3000,4000), so its length is sqrt(3000² + 4000²) =
            // 5000 drawing units, checked to six decimals.
            Assert.Equal(5000, duct.Segments[0].DrawingLength, 6);
            Assert.Equal("600x300 SA", Assert.Single(snapshot.Labels).Text);
            var device = Assert.Single(snapshot.Symbols);
            Assert.Equal(("DIFFUSER", "SD-1"), (device.BlockName, device.Attributes["TAG"]));
            // Entity 1D sits on layer HIDDEN with group 60 set to 1, and it must not appear among
            // the paths.
            Assert.DoesNotContain(snapshot.Paths, p => p.Layer == "HIDDEN");
            // A format no provider reads fails with a reason.
            Assert.Equal("Unsupported", (await reader.ReadAsync(new EngineeringDrawingReadRequest(Path.ChangeExtension(path, ".skp")))).Provider);
            // Linking the drawn lengths (EngineeringEvidencePanel.LinkGeometryAsync) sums the engineer-selected scaled routes.
            EngineeringGeometrySelection Route(string id, EngineeringGeometryRole role = EngineeringGeometryRole.ScaledRoute) => new(id, 0, role, "duct", "qs", DateTimeOffset.UtcNow);
            var profile = new RenriRio.Core.UseCases.EngineeringGeometryProfiler().Build(snapshot, [Route("1A"), Route("1C/1")]);
            // Route 1A gives 5000 units × 0.001 = 5 m; the remaining 0.001 m matches the one-unit
            // LINE inside the DIFFUSER block inserted as 1C and selected here as 1C/1.
            Assert.Equal(5.001, new RenriRio.Core.UseCases.EngineeringRouteEstimator().SumNetwork(profile.Features)!.Value, 6);
            // A drain point is no route: its drawn length is not taken as one.
            Assert.Null(new RenriRio.Core.UseCases.EngineeringRouteEstimator().SumNetwork(new RenriRio.Core.UseCases.EngineeringGeometryProfiler().Build(snapshot, [Route("1A", EngineeringGeometryRole.DrainPoint)]).Features));
        }
        finally { File.Delete(path); }
    }
}
