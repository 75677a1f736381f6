/*
 * Checks that SourcePreservingBoqLinker.TryLineTotal accepts a source line-total formula only in
 * the shapes it knows, and that export preflight refuses a missing destination with a recovery
 * hint.
 */
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using Xunit;

namespace RenriRio.Tests;

public class ExportLinkerTests
{
    [Fact]
    public void TryLineTotal_accepts_the_source_line_total_shapes_and_refuses_others()
    {
        Assert.True(SourcePreservingBoqLinker.TryLineTotal("='Bill 1'!$C$5*D5", "Bill 1", "C5", "D5", 3m, 2.5m, out var plain));
        Assert.Equal(7.5m, plain);
        // 3 × 1.235 = 3.705, which rounds to 3.71 at two places. A C5+D5 sum is not a line total,
        // so that call fails with a null result.
        Assert.True(SourcePreservingBoqLinker.TryLineTotal("=IFERROR(ROUND(D5*C5,2),0)", "Bill 1", "C5", "D5", 3m, 1.235m, out var rounded));
        Assert.Equal(3.71m, rounded);
        Assert.False(SourcePreservingBoqLinker.TryLineTotal("=C5+D5", "Bill 1", "C5", "D5", 3m, 2m, out var other));
        Assert.Null(other);
    }

    [Fact]
    public void Preflight_refuses_a_destination_that_does_not_exist()
    {
        var missing = Path.Combine(Path.GetTempPath(), "renririo-preflight-" + Guid.NewGuid().ToString("N"));
        var error = Assert.Throws<PackagePreflightException>(() => PackageExportPreflight.Validate(new ProjectState { ProjectName = "Clinic" }, missing));
        Assert.Contains(missing, error.Message);
        Assert.Equal("Choose an existing writable destination.", error.Recovery);
    }
}
