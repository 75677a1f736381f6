using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

/// <summary>
/// The Core types that were missing, exercised through the Core code that calls them.
/// </summary>
public sealed class CoreTypesTests
{
    private static BoqItem Row(int row, string description, decimal quantity, string unit, MepDiscipline discipline) => new()
    {
        Discipline = discipline, Description = description, Unit = unit, Quantity = quantity,
        SourceFile = "/p/boq.xlsx", SourceRelativePath = "boq.xlsx", SourceSheet = "BOQ", SourceRow = row,
        SourceOccurrences = [new SourceOccurrence("/p/boq.xlsx", "boq.xlsx", "BOQ", row, quantity, row.ToString(), OriginalDescription: description, OriginalUnit: unit)]
    };

    /// <summary>
    /// The technical stage of the source search keeps a row whose stated values agree with the
    /// query and drops one that states the same attribute with another value.
    /// </summary>
    [Fact]
    public void Source_search_rejects_rows_with_conflicting_technical_values()
    {
        var project = new ProjectState { MechanicalItems = [Row(5, "Valve 50 mm 16 bar", 1, "No", MepDiscipline.Mechanical), Row(6, "Valve 16 mm 50 bar", 1, "No", MepDiscipline.Mechanical)] };

        var match = Assert.Single(new ManualSourceIndex(project).Search("valve 50 mm"));
        Assert.Equal(ManualMatchKind.TechnicalSuggestion, match.Kind);
        Assert.Equal("Valve 50 mm 16 bar", match.Entry.Description);
    }

    /// <summary>
    /// A voltage stated in kV is held in volts like one stated in V, so both compare on one scale.
    /// </summary>
    [Fact]
    public void Voltages_in_kv_and_in_v_are_read_in_volts()
    {
        Assert.Equal("11000 V", CostTechnicalNormalizer.Parse("XLPE cable 11 kV").Voltage);
        Assert.Equal("400 V", CostTechnicalNormalizer.Parse("XLPE cable 400 V").Voltage);
    }

    /// <summary>
    /// A rectangular duct size is read as dimensions, not as a cable; a cable size keeps its cores and section.
    /// </summary>
    [Fact]
    public void Duct_size_is_no_cable_composition()
    {
        var extractor = new MepStructuredEntityExtractor();
        var duct = extractor.Parse("Galvanized steel duct 600x400 mm");
        Assert.Equal(("600X400MM", null, null, ""), (duct.Dimensions, duct.Cores, duct.CrossSectionMm2, duct.CableComposition));
        Assert.Equal("4X16MM2", extractor.Parse("Copper cable 4x16 mm2").CableComposition);
        Assert.Equal("4X16MM2", extractor.Parse("Copper cable 4Cx16").CableComposition);
    }

    /// <summary>
    /// A block kept for review with no decided discipline stays an ambiguous review item after
    /// routing is reconciled; it is not excluded as non-MEP.
    /// </summary>
    [Fact]
    public void Undecided_review_block_stays_ambiguous_after_reconciliation()
    {
        var row = new CapturedSourceRow("r5", "b5", "s1", "BOQ", 5, SourceCaptureStatus.AMBIGUOUS_CANDIDATE, "Source block preserved for review", []);
        var block = new CapturedBoqItem("c5", "w1", "s1", "b5", "BOQ", 5, ["r5"], "1", "Item as described", "", "No", 2, MepDiscipline.Unknown, 0, "Source block preserved for review");
        var audit = new BoqCompleteCaptureAudit("/p/boq.xlsx", "w1", [row], [block], 1, 0).ReconcileRouting([],
            [new UnclassifiedSourceItem() with { SourceFile = "/p/boq.xlsx", SourceSheet = "BOQ", SourceRow = 5, Reason = "Source block preserved for review" }]);
        Assert.Equal((1, SourceCaptureStatus.AMBIGUOUS_CANDIDATE), (audit.AmbiguousItems, audit.Rows[0].Status));
    }

    /// <summary>
    /// A mixed-number inch size keeps its whole part, so it does not share a family key with the
    /// bare fraction.
    /// </summary>
    [Fact]
    public void Family_key_keeps_the_whole_part_of_a_mixed_inch_size()
    {
        Assert.Equal("1-1/2IN", FamilyKeyBuilder.Build("Steel pipe 1 1/2 inch", MepDiscipline.Mechanical).SizeOrCapacity);
    }

    /// <summary>
    /// Cable sizes of one recognised family share one RFQ scope under their size-free description,
    /// routed to the exact family first; an unrecognisable row is a controlled fallback with no
    /// supplier route.
    /// </summary>
    [Fact]
    public void Rfq_lines_of_one_family_group_across_sizes()
    {
        var scopes = new SelectedItemProcurementEngine().Build(
        [
            Row(10, "XLPE cable 4x16 mm2", 100, "m", MepDiscipline.Electrical),
            Row(11, "XLPE cable 4x25 mm2", 50, "m", MepDiscipline.Electrical),
            Row(12, "Item 7", 5, "No", MepDiscipline.Electrical)
        ]);

        Assert.Equal(2, scopes.Count);
        var cables = scopes[0];
        Assert.Equal(["16", "25"], cables.Lines.Select(l => l.Attributes["crosssection.mm2"]));
        Assert.Equal("XLPE cable", cables.GeneralDescription);
        Assert.All(cables.Lines, l => Assert.Equal(RfqClassificationConfidence.HIGH, l.RfqConfidence));
        Assert.Equal(RfqVendorFallbackLevel.EXACT_FAMILY, cables.VendorRoutes[0].Level);
        Assert.Equal(cables.FamilyId, cables.VendorRoutes[0].FamilyId);
        var unknown = Assert.Single(scopes[1].Lines);
        Assert.Equal(RfqClassificationSource.CONTROLLED_FALLBACK, unknown.RfqClassificationSource);
        Assert.Empty(unknown.VendorRoutes);
        Assert.False(unknown.VendorRecommendationEligible);
    }

    /// <summary>
    /// The analysis composition of a recognised fan carries its family components: supply and
    /// installation parts are included, while commissioning, whose responsibility is unresolved,
    /// stays an interface.
    /// </summary>
    [Fact]
    public void Analysis_composition_follows_component_responsibility()
    {
        var resolved = new DynamicAnalysisTemplatesEngine(null).Resolve(Row(20, "Exhaust fan 500 l/s", 2, "No", MepDiscipline.Mechanical), new QsProjectProfile());

        Assert.Equal("500", resolved.Identity.Parameters["flow.ls"]);
        Assert.Equal(DynamicResponsibility.Included, resolved.Responsibilities["supplied-equipment"]);
        Assert.Equal(DynamicResponsibility.Included, resolved.Responsibilities["installation"]);
        Assert.Equal(DynamicResponsibility.MepInterface, resolved.Responsibilities["mech-commissioning"]);
        Assert.Contains(resolved.PricingContext!.Review, r => r.Contains("component mech-commissioning"));
    }
}
