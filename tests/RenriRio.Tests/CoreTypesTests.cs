using RenriRio.Core.Abstractions;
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
    private static CostReadingRow Reading(params (string Key, string Value)[] values) =>
        new(new CostImportPreviewRow(1, values.ToDictionary(v => v.Key, v => v.Value)), CostSourceType.Invoice);

    /// <summary>
    /// A complete invoice row is ready; a stated amount that disagrees with quantity × rate needs
    /// review until the engineer corrects it; a row with neither description nor rate is rejected.
    /// </summary>
    [Fact]
    public void Cost_reading_rows_are_validated_and_corrected()
    {
        var ready = Reading(("Description", "PPR pipe 25 mm"), ("Quantity", "2"), ("Rate", "12.5"), ("Amount", "25"));
        Assert.Equal(CostReadingStatus.AutoReady, ready.Status);
        Assert.True(ready.CanImport);
        Assert.Equal(25m, ready.CalculatedTotal);

        var mismatch = Reading(("Description", "PPR pipe 32 mm"), ("Quantity", "2"), ("Rate", "10"), ("Amount", "25"));
        Assert.Equal(CostReadingStatus.NeedReview, mismatch.Status);
        Assert.False(mismatch.CanImport);
        Assert.Contains("does not match", mismatch.Issues);
        mismatch["Amount"] = "20";
        Assert.Equal(CostReadingStatus.ManuallyCorrected, mismatch.Status);
        Assert.True(mismatch.CanImport);
        // Restoring the original value brings the mismatch back.
        mismatch.Restore("Amount");
        Assert.Equal(CostReadingStatus.NeedReview, mismatch.Status);

        // An invoice row must state its quantity.
        Assert.Equal(CostReadingStatus.NeedReview, Reading(("Description", "Valve"), ("Rate", "5")).Status);
        Assert.Equal(CostReadingStatus.Rejected, Reading(("Unit", "m")).Status);
    }

    /// <summary>
    /// Context and header answers are read into their records by position and name; a label
    /// outside the closed sets rejects the batch.
    /// </summary>
    [Fact]
    public void Semantic_answers_are_read_into_the_contract_records()
    {
        BoqContextInput[] rows = [new("r1", "Split unit 24000 BTU", "No", "HVAC", "", "", "")];
        var result = Assert.Single(SemanticContextValidation.ParseContext(
            """{"items":[{"sourceId":"r1","rowKind":"PricedItem","discipline":"Mechanical","system":"HVAC","family":"Split unit","workStage":"Equipment","commercialScope":"SupplyAndInstall","confidence":0.92}]}""",
            rows));
        Assert.Equal(("r1", "PricedItem", "Mechanical", "Split unit", "Equipment", "SupplyAndInstall", 0.92),
            (result.SourceId, result.RowKind, result.Discipline, result.Family, result.WorkStage, result.CommercialScope, result.Confidence));
        Assert.Throws<InvalidDataException>(() => SemanticContextValidation.ParseContext(
            """{"items":[{"sourceId":"r1","rowKind":"PricedItem","discipline":"Plumbing","system":"","family":"","workStage":"Equipment","commercialScope":"Unknown","confidence":0.5}]}""",
            rows));

        var header = Assert.Single(SemanticContextValidation.ParseHeaders(
            """{"items":[{"sourceId":"h1","role":"Quantity","confidence":1}]}""", [new TemplateHeaderInput("h1", "Qty", "")]));
        Assert.Equal("Quantity", header.Role);

        var item = Assert.Single(BoqSemanticValidation.Parse(
            """{"items":[{"sourceId":"s1","isBoqItem":true,"discipline":"Electrical","system":"Power","family":"Cable","size":"4x16","confidence":0.8,"reasonCodes":["UNIT_M"]}]}""",
            [new BoqSemanticInput("s1", "Cable 4x16 mm2", "m")]));
        Assert.True(item.IsBoqItem);
        Assert.Equal(["UNIT_M"], item.ReasonCodes);
    }

    /// <summary>
    /// The Quantity Survey counts each source row once: two items claiming the same row with
    /// different quantities stop the projection, while a lone item projects into its package.
    /// </summary>
    [Fact]
    public void Quantity_survey_refuses_a_source_row_counted_twice()
    {
        static BoqItem Item(decimal quantity) => new()
        {
            Discipline = MepDiscipline.Mechanical, Description = "Gate valve DN50", Unit = "No", Quantity = quantity,
            SourceFile = "/p/mech.xlsx", SourceRelativePath = "mech.xlsx", SourceSheet = "BOQ", SourceRow = 5,
            SourceOccurrences = [new SourceOccurrence("/p/mech.xlsx", "mech.xlsx", "BOQ", 5, quantity, "1.1", OriginalDescription: "Gate valve DN50", OriginalUnit: "No")]
        };

        var package = Assert.Single(QuantitySurveyProjection.Create([Item(2)]));
        Assert.Equal(2m, Assert.Single(package.Rows).Quantity);
        var conflict = Assert.Throws<InvalidDataException>(() => QuantitySurveyProjection.Create([Item(2), Item(3)]));
        Assert.Contains("Conflicting QS source occurrence", conflict.Message);
    }

    private static BoqItem Row(int row, string description, decimal quantity, string unit, MepDiscipline discipline) => new()
    {
        Discipline = discipline, Description = description, Unit = unit, Quantity = quantity,
        SourceFile = "/p/boq.xlsx", SourceRelativePath = "boq.xlsx", SourceSheet = "BOQ", SourceRow = row,
        SourceOccurrences = [new SourceOccurrence("/p/boq.xlsx", "boq.xlsx", "BOQ", row, quantity, row.ToString(), OriginalDescription: description, OriginalUnit: unit)]
    };

    /// <summary>
    /// A cable is classified Electrical with an auto-commit decision, so only the Electrical
    /// destination accepts it; a text without discipline evidence cannot be committed.
    /// </summary>
    [Fact]
    public void Classification_result_gates_destinations()
    {
        var classifier = new MepDisciplineClassifier();
        DisciplineItemContext Item(string description) => new("boq.xlsx", "boq.xlsx", "BOQ", "", "", description, "", "m", [], MepDiscipline.Unknown);

        var cable = classifier.Classify(Item("Power cable 4x16 mm2 XLPE/PVC copper"));
        Assert.True(cable.CanAutoCommit);
        Assert.False(classifier.ValidateDestination(cable, MepDiscipline.Mechanical, out var refused));
        Assert.Contains("rejects destination Mechanical", refused);
        Assert.True(classifier.ValidateDestination(cable, MepDiscipline.Electrical, out _));
        Assert.False(classifier.ValidateDestination(classifier.Classify(Item("Item 7")), MepDiscipline.Electrical, out var review));
        Assert.Contains("not safe for automatic commit", review);
    }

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
