using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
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
}
