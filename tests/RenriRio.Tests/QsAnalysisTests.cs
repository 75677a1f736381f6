using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Infrastructure.Export.IndustrialQs;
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
    public void Calculate_PricesARateOverrideOverATemplateRateFormula()
    {
        var template = new AnalysisTemplateVersion { TemplateId = "pipe-test", TotalCell = "TOTAL", Components = [Component("pipe", ComponentCostBucket.Material, 2)], Formulas = [new("pipeR", "3")] };
        Assert.Equal(20m, QsAnalysisCalculator.Calculate(template, new ProjectAnalysisOverride { Rates = new() { ["pipe"] = 10 } }).DirectTotal);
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

    // The editor's review step (OpenApprovalReview → Record review): with the default 5% T&C factor the
    // reviews alone leave Apply closed; approving the factor with the same evidence (and reloading the
    // analysis, as LoadAsync does) opens it. Apply Rate (SaveSharedAnalysisCoreAsync) then saves the
    // build-up, whose cost row the engineer's save traces, and prices the item through QsCostApplication;
    // the generated template itself has no cost rows, its untraced family components stay interfaces.
    [Fact]
    public void Review_step_approves_the_default_testing_factor_so_the_reviewed_rate_applies()
    {
        var pipe = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Supply only UPVC drainage pipe dia 110 mm", Unit = "m", Quantity = 10 };
        var state = new ProjectState { PricingCurrency = "EGP", MechanicalItems = [pipe, new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Butterfly valve 100 mm", Unit = "No", Quantity = 2 }] };
        var analysis = QsExportPlan.CreateWithRates(state, DynamicRateSnapshot.Empty).Analyses.Single(a => a.Instance.SourceBoqIds.Contains(pipe.Id));
        var instance = analysis.Instance;
        Assert.Empty(analysis.Template.Components);
        var mode = UnitRateBuildUpService.Create(analysis.Template, analysis.Instance.Overrides, "EGP");
        mode = mode with { Entries = [.. mode.Entries, Entry("custom:1", ComponentCostBucket.Material) with { Direct = true, Amount = 120, Evidence = new("Quote Q-7", "qs", DateTimeOffset.UtcNow, "EGP", "m", true) }] };
        var (template, inputs) = UnitRateBuildUpService.Compile(new UnitRateBuildUp("SupplyAndInstall", new() { ["SupplyAndInstall"] = mode }), "m");
        AnalysisApprovalPreview Preview(BoqItem item) => AnalysisApproval.Preview(state, item, instance, template, inputs);
        BoqItem Reviewed(bool approveTesting)
        {
            var item = AnalysisItemEdit.DetachedCopy(pipe);
            var resolved = new GlobalMepPricingContextEngine(state.QsProfile, state.PricingCurrency).Resolve(item);
            if (approveTesting) item.CommercialTcConfiguration = TestingCommercialReview.Approve(item, resolved, state.ProjectId, "Spec 15", resolved.TestingAssessment.Purpose, "Checked", "qs");
            if (approveTesting) instance = QsExportPlan.CreateWithRates(new ProjectState { ProjectId = state.ProjectId, PricingCurrency = "EGP", MechanicalItems = [item] }, DynamicRateSnapshot.Empty).Analyses.Single().Instance;
            var readiness = Preview(item).Readiness;
            foreach (var aspect in readiness.UnreviewedAspects) item.EngineeringCompletenessReviews.Add(EngineeringCompletenessEngine.Record(readiness, aspect, "Spec 15", "qs", "Checked"));
            return item;
        }

        Assert.False(Preview(Reviewed(false)).CanApply);
        var reviewed = Reviewed(true);
        var confirmed = Preview(reviewed);
        AnalysisItemEdit.Capture(reviewed).Apply(pipe);
        AnalysisApproval.Validate(Preview(pipe), confirmed.Fingerprint);
        var saved = DynamicAnalysisOverrides.Save(state, pipe, instance, template, inputs, "qs");
        QsCostApplication.Apply(pipe, saved, template, QsAnalysisCalculator.Calculate(template, saved.Overrides));
        Assert.Equal(120m, pipe.MaterialSupplyRate); // priced in the added component's own bucket
        Assert.True(pipe.FinalUnitRate > 120m);
        Assert.Equal(confirmed.ProposedRate, pipe.FinalUnitRate);
        Assert.Equal(120m, QsExportPlan.CreateWithRates(state, DynamicRateSnapshot.Empty).Analyses.Single(a => a.Instance.SourceBoqIds.Contains(pipe.Id)).Calculation.DirectTotal);
    }
}
