using RenriRio.Core.Analysis;
using Xunit;

namespace RenriRio.Tests;

/// <summary>
/// The rate build-up editor saves the selected pricing mode through UnitRateBuildUpService.Compile:
/// which entries are priced, how a direct amount is carried and which build-ups are refused.
/// </summary>
public sealed class QsAnalysisTests
{
    private static AnalysisComponent Component(string id, ComponentCostBucket bucket, decimal quantity) =>
        new(id, new BilingualText(id), "test", bucket, "m", id + "Q", id + "R", id + "C", AnalysisQuantityKind.Fixed, quantity, "");

    private static UnitRateCostEntry Entry(string id, ComponentCostBucket bucket, params string[] components) =>
        new(id, new BilingualText(id), new BilingualText(""), bucket) { ComponentIds = [.. components] };

    /// <summary>A pipe (2 × 10, supply) and a fitter (1 × 5, installation) under the materials and labor rows.</summary>
    private static UnitRateBuildUp Book(string scope, params UnitRateCostEntry[] extra)
    {
        var template = new AnalysisTemplateVersion
        {
            TemplateId = "pipe-test",
            TotalCell = "TOTAL",
            Components = [Component("pipe", ComponentCostBucket.Material, 2), Component("fitter", ComponentCostBucket.InstallationLabour, 1)]
        };
        var inputs = new ProjectAnalysisOverride { Rates = new() { ["pipe"] = 10, ["fitter"] = 5 } };
        var entries = new List<UnitRateCostEntry> { Entry("materials", ComponentCostBucket.Material, "pipe"), Entry("labor", ComponentCostBucket.InstallationLabour, "fitter") };
        foreach (var entry in extra)
        {
            entries.RemoveAll(e => e.Id == entry.Id);
            entries.Add(entry);
        }
        return new UnitRateBuildUp(scope, new() { [scope] = new UnitRateMode(template, inputs, entries) });
    }

    private static decimal Priced(UnitRateBuildUp book)
    {
        var (template, inputs) = UnitRateBuildUpService.Compile(book, "m");
        return QsAnalysisCalculator.Calculate(template, inputs).DirectTotal;
    }

    [Fact]
    public void Compile_PricesDetailedRowsAndDirectAmountsAndCarriesTheBuildUp()
    {
        var custom = Entry("custom:1", ComponentCostBucket.Accessories) with { Direct = true, Amount = 7 };
        var book = Book("SupplyAndInstall", custom);

        var (template, inputs) = UnitRateBuildUpService.Compile(book, "m");

        var direct = Assert.Single(template.Components, c => c.Id == "unit-cost-custom:1");
        Assert.Equal(1m, direct.FixedQuantity);
        Assert.Equal(7m, inputs.Rates[direct.Id]);
        Assert.Same(book, template.BuildUp);
        Assert.True(template.UnitRateScopeRevision > 0);
        Assert.Equal(2 * 10 + 5 + 7m, QsAnalysisCalculator.Calculate(template, inputs).DirectTotal);
    }

    [Fact]
    public void Compile_LeavesOutEntriesTheModeExcludesOrAQuotationCovers()
    {
        // Supply only: the labor row is an installation cost.
        Assert.Equal(20m, Priced(Book("SupplyOnly")));

        // A quoted labor row that covers the materials: the quote is priced once, the pipe and the
        // fitter's own rates drop out of the inputs.
        var quoted = Entry("labor", ComponentCostBucket.InstallationLabour, "fitter") with
        {
            Direct = true, Amount = 12, QuotationLineKey = "q:1", QuotationCoveredEntries = ["materials"]
        };
        var book = Book("SupplyAndInstall", quoted);
        var (template, inputs) = UnitRateBuildUpService.Compile(book, "m");
        Assert.DoesNotContain(template.Components, c => c.Id is "pipe" or "fitter");
        Assert.DoesNotContain("fitter", inputs.Rates.Keys);
        Assert.Equal(12m, Priced(book));
    }

    [Fact]
    public void Compile_RefusesABuildUpThatCountsACostTwice()
    {
        var first = Entry("materials", ComponentCostBucket.Material, "pipe") with { Direct = true, Amount = 20, QuotationLineKey = "q:1" };
        var second = Entry("labor", ComponentCostBucket.InstallationLabour, "fitter") with { Direct = true, Amount = 5, QuotationLineKey = "q:1" };
        Assert.Throws<InvalidDataException>(() => UnitRateBuildUpService.Compile(Book("SupplyAndInstall", first, second), "m"));

        var shared = Entry("custom:2", ComponentCostBucket.Accessories, "pipe");
        Assert.Throws<InvalidDataException>(() => UnitRateBuildUpService.Compile(Book("SupplyAndInstall", shared), "m"));

        var route = Entry("el-route:cable", ComponentCostBucket.Material) with { Direct = true, Amount = 3 };
        Assert.Throws<InvalidDataException>(() => UnitRateBuildUpService.Compile(Book("SupplyAndInstall", route), "m"));
    }
}
