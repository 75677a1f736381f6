/*
 * Tests members of Core types one by one, each with small hand-built data: the export
 * project-identity guard, reconciliation that keeps manual rows, fingerprints that isolate rows in
 * unique pricing, recommendation-rule choice, context recovery and BOQ extraction from rows, and
 * the testing-rate guard. The helpers build source occurrences, items, rule contexts and workbook
 * rows. Extract runs BoqItemExtractor on a single accepted Mechanical sheet. The class is placed
 * in a collection with parallel runs turned off.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

/// <summary>
/// Members of existing Core types that the files used and nobody held: the export identity guard,
/// manual additions surviving re-import, isolation in unique pricing, rule evaluation and the
/// structural capture of the BOQ extractor.
/// </summary>
// The extractor's regular expressions carry a 100 ms timeout, so these run alone, not beside the other tests.
[CollectionDefinition(nameof(CoreMembersTests), DisableParallelization = true)]
public sealed class CoreMembersCollection;

/// <summary>
/// Joins the collection defined above, so these tests do not run alongside other test classes.
/// </summary>
[Collection(nameof(CoreMembersTests))]
public sealed class CoreMembersTests
{
    /// <summary>
    /// The row number also becomes the last text field. A non-null manual id marks the occurrence
    /// as a manual addition.
    /// </summary>
    private static SourceOccurrence Occurrence(string file, int row, decimal quantity, Guid? manual = null) =>
        new(file, file, "BOQ", row, quantity, row.ToString()) { ManualAdditionId = manual };

    /// <summary>
    /// The first source gives the item's file and row, so at least one occurrence must be passed;
    /// with none, sources[0] throws.
    /// </summary>
    private static BoqItem Item(string description, decimal quantity, params SourceOccurrence[] sources) => new()
    {
        Discipline = MepDiscipline.Mechanical,
        Description = description,
        Unit = "m",
        Quantity = quantity,
        SourceFile = sources[0].SourceFile,
        SourceSheet = "BOQ",
        SourceRow = sources[0].SourceRow,
        SourceOccurrences = [.. sources]
    };

    [Fact]
    public void Export_guard_names_both_projects_only_when_the_survey_belongs_to_another_project()
    {
        var state = new ProjectState { ProjectId = Guid.NewGuid(), ProjectName = "Tower B" };
        state.QuantitySurvey = new QuantitySurveyWorkspace
        {
            SourceProjectId = Guid.NewGuid(),
            ProjectName = "Tower A",
            Packages = [new QuantitySurveyPackage("p1", "Package", [])]
        };

        // The survey's SourceProjectId differs from the state's ProjectId, so the guard throws and
        // its message quotes both project names.
        var error = Assert.Throws<ProjectDataMismatchException>(() => ProjectExportIdentity.Validate(state));
        Assert.Contains("«Tower A»", error.Message);
        Assert.Contains("«Tower B»", error.Message);

        state.QuantitySurvey.SourceProjectId = state.ProjectId;
        // Once the ids match, Validate must return without throwing.
        ProjectExportIdentity.Validate(state);
    }

    [Fact]
    public void Replacing_every_source_row_keeps_manual_additions_and_drops_imported_rows()
    {
        var manual = Item("Supply and install gate valve 50 mm", 4, Occurrence("Old.xlsx", 0, 4, Guid.NewGuid()));
        var imported = Item("Supply and install UPVC drainage pipe 110 mm", 20, Occurrence("Old.xlsx", 12, 20));

        // With replaceAll and no new rows, every imported row goes. The manual row survives
        // because its occurrence carries a ManualAdditionId.
        var result = CanonicalItemConsolidator.ReconcileSourceRows(MepDiscipline.Mechanical, [manual, imported], [], replaceAll: true);

        Assert.Equal([manual.Id], result.Select(i => i.Id));
    }

    [Fact]
    public void Unique_pricing_isolates_manual_rows_and_edited_quantities()
    {
        // Only this row matches its single source occurrence (quantity 20 against 20), so it alone
        // gets an ordinary fingerprint.
        var plain = Item("UPVC drainage pipe 110 mm", 20, Occurrence("A.xlsx", 5, 20));
        var manual = Item("UPVC drainage pipe 110 mm", 3, Occurrence("A.xlsx", 0, 3, Guid.NewGuid()));
        // Its quantity of 25 no longer matches its occurrence's 20, which counts as an edited
        // quantity.
        var edited = Item("UPVC drainage pipe 110 mm", 25, Occurrence("A.xlsx", 6, 20));
        // It has no source occurrences at all; this too is isolated.
        var unsourced = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "UPVC drainage pipe 110 mm", Unit = "m", Quantity = 1 };

        Assert.DoesNotContain("ISOLATED:", UniquePackagePricing.Fingerprint(plain));
        Assert.Equal($"ISOLATED:{manual.Id}", UniquePackagePricing.Fingerprint(manual));
        Assert.Equal($"ISOLATED:{edited.Id}", UniquePackagePricing.Fingerprint(edited));
        Assert.Equal($"ISOLATED:{unsourced.Id}", UniquePackagePricing.Fingerprint(unsourced));
    }

    /// <summary>
    /// Every input carries the same direct-project evidence at 0.9, so rule choice here depends
    /// only on which inputs are present.
    /// </summary>
    private static EngineeringInput Input(string key, decimal value, string unit) => new(key, value, unit,
        new EngineeringEvidenceReference("C:/project/E-101.pdf", "F1", "Sheet E-101", "Panel schedule", EngineeringEvidenceLevel.DirectProject, 0.9));

    /// <summary>
    /// A single Electrical board item priced as a unit rate counted by equipment, with no geometry.
    /// </summary>
    private static EngineeringRuleContext Context(params EngineeringInput[] inputs) => new(
        new BoqItem { Discipline = MepDiscipline.Electrical, Description = "Main distribution board MDB", Unit = "nr", Quantity = 1 },
        new PricingBasisAssessment(PricingBasis.UnitRate, CalculationDriver.EquipmentCount, true, 0.9, "", TenderMode.UnitPrice, "1"),
        inputs, EngineeringGeometryProfile.Empty);

    [Fact]
    public void Rule_evaluation_takes_the_highest_priority_rule_with_complete_evidence_unless_another_is_preferred()
    {
        var service = new EngineeringRecommendationService();

        // With only the count input, the count rule applies and recommends the count itself, 3.
        var countOnly = service.Evaluate(Context(Input("Equipment count", 3, "count")));
        Assert.Equal("elec.equipment.count", countOnly.RuleId);
        Assert.Equal(3, countOnly.RecommendedQuantity);

        var withLabour = Context(Input("Equipment count", 3, "count"), Input("Labour hours per equipment", 8, "h"));
        var labour = service.Evaluate(withLabour);
        Assert.Equal("elec.equipment.labour", labour.RuleId);
        // Adding hours per equipment makes the labour rule complete, and it outranks the count
        // rule: 3 × 8 = 24.
        Assert.Equal(24, labour.RecommendedQuantity);
        // Naming a preferred rule id selects that rule even though a higher-priority rule is
        // complete.
        Assert.Equal("elec.equipment.count", service.Evaluate(withLabour, "elec.equipment.count").RuleId);

        // With no inputs, no rule has complete evidence, so there is no quantity, review is
        // required and the missing evidence is listed.
        var none = service.Evaluate(Context());
        Assert.Null(none.RecommendedQuantity);
        Assert.True(none.RequiresEngineerReview);
        Assert.NotEmpty(none.MissingEvidence);
    }

    /// <summary>
    /// Empty strings are left out of the row. Each cell's address is a letter from 'A' plus the
    /// column offset, followed by the row index, e.g. value 3 in row 4 gives "C4".
    /// </summary>
    private static WorkbookRow Row(int index, params string[] values) => new(index,
        values.Select((value, column) => (value, column: column + 1)).Where(c => c.value.Length > 0)
            .ToDictionary(c => c.column, c => new WorkbookCell(c.column, $"{(char)('A' + c.column - 1)}{index}", c.value)));

    /// <summary>One BOQ sheet of the given rows, extracted as the import extracts an accepted Mechanical workbook.</summary>
    private static ExtractionResult Extract(params WorkbookRow[] rows) => new BoqItemExtractor([]).Extract(
        new WorkbookData("C:/tender/Plumbing.xlsx", [new WorkbookSheetData("BOQ", true, rows, "")]),
        new ScannedBoqCandidate(Guid.NewGuid(), Guid.NewGuid(), new PackageFileCandidate("C:/tender/Plumbing.xlsx", "Plumbing.xlsx", "Plumbing.xlsx", ".xlsx", 1, DateTimeOffset.UtcNow),
            new BoqClassificationResult(MepDiscipline.Mechanical, CandidateDecision.Accepted, 10, 0, 0, 10, ["BOQ"], []), DateTimeOffset.UtcNow), Guid.NewGuid());

    [Fact]
    public void Context_recovery_reads_a_heading_merged_across_the_description_and_unit_columns_as_a_heading()
    {
        // The merged range A2:D2 covers row 2, columns 1 to 4, so the heading text also lies over
        // the unit column.
        var heading = Row(2, "PLUMBING WORKS");
        var context = new BOQContextInheritanceEngine(new WorkbookSheetData("BOQ", true, [heading], "",
            [new WorkbookMergedRange("A2:D2", 2, 2, 1, 4)])).Recover(heading, 2, 3, 4);
        // Recovery has to return the text as a heading with an empty unit, rather than reading it
        // as a unit.
        Assert.Equal(("PLUMBING WORKS", "", BoqSourceRowKind.HeadingText), (context.Description, context.Unit, context.Kind));
    }

    [Fact]
    public void Extraction_joins_an_inclusion_clause_to_its_payable_row_and_drops_the_absorbed_row()
    {
        // Row 3 has neither item number nor quantity; its clause belongs to row 2 above.
        var result = Extract(
            Row(1, "Item", "Description", "Unit", "Qty", "Rate", "Amount"),
            Row(2, "1", "Supply and install UPVC drainage pipe 110 mm", "m", "20", "10", "200"),
            Row(3, "", "including fittings and supports"),
            Row(4, "2", "Supply and install gate valve 50 mm", "nr", "4", "50", "200"));

        var pipe = Assert.Single(result.Items, i => i.SourceRow == 2);
        Assert.Contains("including fittings and supports", pipe.Description);
        Assert.Equal(20, pipe.Quantity);
        // The absorbed row must appear neither as an item nor as a review entry.
        Assert.DoesNotContain(result.Items.Concat<object>(result.NeedsReviewItems ?? []),
            i => i is BoqItem { SourceRow: 3 } or UnclassifiedSourceItem { SourceRow: 3 });
    }

    [Fact]
    public void Extraction_rebuilds_a_numbered_multiline_item_onto_its_payable_row()
    {
        // The item number is on row 2, the description continues on row 3, and unit, quantity and
        // amounts are only on row 4.
        var result = Extract(
            Row(1, "Item", "Description", "Unit", "Qty", "Rate", "Amount"),
            Row(2, "1", "Supply and install copper pipe"),
            Row(3, "", "15 mm diameter type L"),
            Row(4, "", "", "m", "20", "10", "200"));

        var pipe = Assert.Single(result.Items);
        // The item takes row 4 as its source row, and the two description lines are joined with a
        // space.
        Assert.Equal((4, "Supply and install copper pipe 15 mm diameter type L", 20m), (pipe.SourceRow, pipe.Description, pipe.Quantity));
    }

    [Fact]
    public void A_row_the_tender_status_sends_to_review_keeps_its_quantity_and_carries_the_review_marker()
    {
        var result = Extract(
            Row(1, "Item", "Description", "Unit", "Qty", "Rate", "Amount", "Status"),
            Row(2, "1", "Supply and install UPVC drainage pipe 110 mm", "m", "20", "10", "200", "Included"),
            Row(3, "2", "Supply and install gate valve 50 mm", "nr", "4", "50", "200", "Pending client"));

        // The review marker text is formed by passing this Arabic text through
        // WorkbookReader.ArabicToRoman, the same form the extractor writes.
        var marker = WorkbookReader.ArabicToRoman("مراجعة العميل قبل التسعير");
        var pipe = Assert.Single(result.Items, i => i.SourceRow == 2);
        Assert.DoesNotContain(marker, pipe.Description);
        // The valve may land in either Items or NeedsReviewItems, so both lists are searched for
        // row 3.
        var valve = Assert.Single(result.Items.Select(i => (i.SourceRow, i.Description, i.Quantity))
            .Concat((result.NeedsReviewItems ?? []).Select(i => (i.SourceRow, i.Description, i.Quantity))), i => i.SourceRow == 3);
        Assert.Contains(marker, valve.Description);
        Assert.Equal(4, valve.Quantity);
    }

    [Fact]
    public void A_testing_rate_is_refused_when_a_testing_or_commissioning_component_is_already_priced()
    {
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Chilled water pump", Unit = "nr", Quantity = 1 };
        // With no analysis yet, a testing rate is accepted.
        TenderItemFactorService.Set(item, nameof(BoqItem.TestingRate), 0.02m);

        item.EngineeringAnalysis = new EngineeringPriceAnalysis
        {
            Components = [new EngineeringCostComponent { Name = "Commissioning", Kind = EngineeringCostKind.Commissioning, Participation = EngineeringCostParticipation.Additional }]
        };
        // A Commissioning component that takes part as Additional already prices testing, so
        // setting a non-zero testing rate throws.
        Assert.Throws<InvalidOperationException>(() => TenderItemFactorService.Set(item, nameof(BoqItem.TestingRate), 0.02m));
        // Setting the rate to zero is still accepted while the component exists.
        TenderItemFactorService.Set(item, nameof(BoqItem.TestingRate), 0m);
    }

    [Fact]
    public void A_scope_paragraph_under_a_heading_becomes_the_general_description_not_the_section()
    {
        // A paragraph of scope text between the heading on row 2 and the item on row 4 goes into
        // the general description, not into the section.
        var result = Extract(
            Row(1, "Item", "Description", "Unit", "Qty", "Rate", "Amount"),
            Row(2, "", "PLUMBING WORKS"),
            Row(3, "", "All drainage pipes shall be supplied complete with fittings, supports, sleeves and testing as shown on the drawings."),
            Row(4, "1", "Supply and install UPVC drainage pipe 110 mm", "m", "20", "10", "200"));

        var pipe = Assert.Single(result.Items, i => i.SourceRow == 4);
        Assert.Contains("PLUMBING WORKS", pipe.Section);
        Assert.DoesNotContain("shall be supplied", pipe.Section);
        Assert.Contains("shall be supplied", pipe.GeneralDescription);
    }
}
