/*
 * Tests ManualSourceIndex search and ManualAddService additions: exact versus suggested matches
 * with a duplicated item reported once, target resolution for an index key, package name and value
 * carried from a reviewed row into an addition and back through a rebuilt index, and adds over
 * workbooks written to a temporary folder, where one add is refused without touching the file and
 * another lands in a second loaded workbook. CreateRequest builds each add request from an index
 * entry, so each add test first builds an index over the project and passes one of its keys.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

// Kept out: ManualSourceIndex searches and ManualAddService additions of another version: the add API
// (ManualAddService, ManualSourceTargets, ManualAdditionRecord) and the all-token search this file
// expects are not the program's (moved out of ManualSourceIndexTests).
/// <summary>
/// Tests for ManualSourceIndex lookups and for ManualAddService additions built on index keys.
/// </summary>
public sealed class ManualSourceOtherVersionTests
{
    [Fact]
    public void Detects_stages_ordered_possible_matches_without_exact_duplicates()
    {
        // Row takes the middle argument as description and the last as unit, so "pvc conduit"
        // meets this row's description and unit together.
        var conduit = Row("5", "PVC", "conduit");
        var valve = Row("10", "Gate", "valve");
        // The review list holds a clone of the conduit next to a butterfly valve, so the same item
        // reaches the index from two stages.
        var project = new ProjectState
        {
            MechanicalItems = [conduit, valve],
            QuantitySurvey = new QuantitySurveyWorkspace { ReviewItems = [conduit.Clone(), Row("20", "Butterfly", "valve")] }
        };
        var index = new ManualSourceIndex(project);

        var exact = index.Search("pvc conduit");
        var possible = index.Search("mild steel conduit");

        // One exact match although the conduit sits in both lists, and it links to the original
        // item's Id.
        Assert.Single(exact);
        Assert.Equal(ManualMatchKind.Exact, exact[0].Kind);
        Assert.Equal(conduit.Id, exact[0].Entry.LinkedItemId);
        Assert.NotEmpty(possible);
        // For "mild steel conduit" the first match is a technical suggestion, and the conduit is
        // among the matches.
        Assert.Equal(ManualMatchKind.TechnicalSuggestion, possible[0].Kind);
        Assert.Contains(possible, m => m.Entry.LinkedItemId == conduit.Id);
    }

    [Fact]
    public void Shares_logical_package_metadata_and_index_cap()
    {
        var project = new ProjectState { ProjectId = Guid.Parse("22222222-2222-2222-2222-222222222222"), MechanicalItems =
        [
            Row("1", "Shared PVC conduit", "ft"),
            Row("2", "Other PVC conduit", "ft")
        ] };
        var index = new ManualSourceIndex(project);
        var first = index.Search("pvc conduit", limit: 1)[0];
        var targets = ManualSourceTargets.Resolve(project, index, first.Entry.Key);

        Assert.Equal(first.Entry.Key, targets[0].Key);
        Assert.NotNull(targets[0].BoqTarget);
        Assert.NotNull(targets[0].ReviewTarget);
        // With limit -1 the search returns a single match here, though both rows hold "pvc
        // conduit".
        Assert.Single(index.Search("pvc conduit", limit: -1));
        // A key whose path, sheet and row belong to no index entry makes Resolve throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => ManualSourceTargets.Resolve(project, index, "/tmp/other.xlsx|Sheet|1"));
    }

    [Fact]
    public void Carries_breakdown_package_metadata_and_keyed_package_format_across_stages()
    {
        const string file = "HCB_BOQ_Take_Off.xlsx";
        const string family = "Boiler's Design Consideration";
        var project = new ProjectState
        {
            QuantitySurvey = new QuantitySurveyWorkspace { ReviewItems =
            [
                Reviewed(file, "BTF2C", 6694, family),
                Reviewed(file, "BTF2C", 6695, family)
            ] }
        };
        ManualSourceIndex index = new(project);
        string before = project.QuantitySurvey.ReviewItems[0].Description;

        ManualAddResult result = ManualAddService.Add(project, CreateRequest(0, index.Entries[0].Key, index));

        Assert.True(result.Success, result.Message);
        Assert.Equal(before, project.QuantitySurvey.ReviewItems[0].Description);
        Assert.Equal(1, project.QuantitySurvey.ReviewItems.Count(i => i.ManualAdditionId is not null));
        ManualAdditionRecord record = project.ManualAdditions!.Single();
        // The record keeps the package three ways, Package, LogicalPackageName and
        // OriginalDisplayedPackage, all equal to the SourcePackage given to Reviewed.
        string keyedFormat = record.Source["Package"];
        Assert.Equal("Boiler's Design Consideration", keyedFormat);
        Assert.Equal(family, record.Source["LogicalPackageName"]);
        Assert.Equal(keyedFormat, record.Source["OriginalDisplayedPackage"]);

        // A second add on the same key must not be refused as a repeat; seed 1 places it one row
        // after the first and it gets its own addition id.
        Exception? error = Record.Exception(() => ManualAddService.Add(project, CreateRequest(1, index.Entries[0].Key, index)));
        Assert.Null(error);
        Assert.Equal(2, project.ManualAdditions!.Count);
        Assert.NotEqual(record.ManualAdditionId, project.ManualAdditions[^1].ManualAdditionId);

        // A fresh index over the changed project must give the priced entry and the first manual
        // entry the same package name and value.
        ManualSourceIndex rebuilt = new(project);
        // Single also requires exactly one priced entry and exactly one entry for the first
        // addition in the rebuilt index.
        ManualSourceEntry boq = rebuilt.Entries.Single(e => e.LinkedItemId is not null && e.Source.ManualAdditionId is null);
        ManualSourceEntry manual = rebuilt.Entries.Single(e => e.ManualAdditionId == record.ManualAdditionId);
        Assert.Equal(family, boq.LogicalPackageName);
        Assert.Equal(boq.LogicalPackageName, manual.LogicalPackageName);
        Assert.Equal(keyedFormat, boq.PackageValue);
        Assert.Equal(keyedFormat, manual.PackageValue);
    }

    [Fact]
    public void Missing_breakdown_relationship_fails_safely_without_save()
    {
        using var temp = new TempDirectory();
        string file = Path.Combine(temp.Path, "relationship-free.xlsx");
        // The workbook holds just one row, in sheet BTF2C, with its discipline in column F.
        new ExcelSourceWriter().Write(new WorkbookDocument(file,
        [
            new WorksheetDocument("BTF2C", new Dictionary<string, string?>()
            {
                ["A1"] = "1", ["B1"] = "PVC conduit", ["C1"] = "ft", ["D1"] = "2", ["F1"] = "Electrical"
            })
        ]));
        ProjectPersistenceService persistence = new();
        ProjectState project = persistence.OpenProject(persistence.Create(filePaths: [file]));
        // The snapshot's file write time is the baseline showing the refused add wrote nothing to
        // the workbook.
        ProjectPersistenceService.SaveSnapshot saved = persistence.SaveSnapshot(project);
        ManualAddRequest request = CreateRequest(0, new ManualSourceIndex(project).Entries[0].Key, new ManualSourceIndex(project));

        // The add is refused with a message naming the locked logical source package,
        // ManualAdditions stays null, and saving afterwards still succeeds.
        ManualAddResult result = ManualAddService.Add(project, request);
        Exception? save = Record.Exception(() => persistence.SaveSnapshot(project));

        Assert.False(result.Success);
        Assert.Contains("locked logical source package", result.Message);
        Assert.Null(project.ManualAdditions);
        Assert.Equal(saved.FileWriteTimeUtc, File.GetLastWriteTimeUtc(file));
        Assert.Null(save);
    }

    #region happy-path-document-gap-resolution
    [Fact]
    public void Missing_breakdown_relationship_adds_from_detected_source_document()
    {
        using var temp = new TempDirectory();
        string electrical = Path.Combine(temp.Path, "electrical-boq.xlsx");
        string mechanical = Path.Combine(temp.Path, "mechanical-boq.xlsx");
        // The electrical workbook has one row with its discipline in column H; the mechanical one
        // has a package line at row 11 and two numbered items under it at rows 12 and 13.
        new ExcelSourceWriter().Write(new WorkbookDocument(electrical,
        [
            new WorksheetDocument("Electrical", new Dictionary<string, string?>()
            {
                ["A1"] = "1", ["B1"] = "PVC conduit", ["C1"] = "ft", ["D1"] = "2", ["H1"] = "Electrical"
            })
        ]));
        new ExcelSourceWriter().Write(new WorkbookDocument(mechanical,
        [
            new WorksheetDocument("Mechanical", new Dictionary<string, string?>()
            {
                ["A11"] = "4.2.3", ["B11"] = "This brief supply air diffuser package includes ducting, installation, and commissioning work in this Package.", ["F11"] = "Mechanical",
                ["A12"] = "4.2.4 .1", ["B12"] = "Ductstar Double Deflection DDS-A", ["C12"] = "Nos.", ["D12"] = "2", ["F12"] = "Mechanical",
                ["A13"] = "4.2.4 .2", ["B13"] = "Ductstar Double Deflection DDS-B", ["C13"] = "Nos.", ["D13"] = "1", ["F13"] = "Mechanical"
            })
        ]));
        string loadedElectricalRow = File.ReadAllText(electrical);
        string loadedMechanicalRow = File.ReadAllText(mechanical);
        ProjectPersistenceService persistence = new();
        ProjectState project = persistence.OpenProject(persistence.Create(filePaths: [electrical, mechanical]));

        // Simulate arbitrary prior Source Explorer reduction without deleting truth rows or overwriting loaded values.
        project.QuantitySurvey!.ReviewItems.RemoveAt(0);
        ProjectPersistenceService.SaveSnapshot saved = persistence.SaveSnapshot(project);
        ManualSourceIndex index = new(project);
        // The anchor is the single entry not from the electrical workbook, so it comes from the
        // mechanical sheet.
        ManualSourceEntry anchor = index.Entries.Single(e =>
            !e.Source.SourceFile.Equals(electrical, StringComparison.OrdinalIgnoreCase));
        Assert.Equal(new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(mechanical));
        Assert.Equal(saved.FileWriteTimeUtc, File.GetLastWriteTimeUtc(electrical));
        // The name matches the item number stem 4.2.4 and the words rows 12 and 13 share, with two
        // spaces between them.
        Assert.Equal("4.2.4  Ductstar Double Deflection", anchor.LogicalPackageName);
        // The words "supply air diffuser" appear only in row 11, yet the search returns the DDS-A
        // row.
        Assert.Contains("Ductstar Double Deflection DDS-A", index.Search("supply air diffuser").Select(m => m.Entry.Description));
        Assert.Equal(loadedMechanicalRow, File.ReadAllText(mechanical));

        int before = (project.QuantitySurvey.MechanicalSources ?? []).Count();
        int reviewBefore = project.QuantitySurvey.ReviewItems.Count;
        // The request carries the mechanical anchor's file and key, yet the added row lands in the
        // electrical workbook in column H, while the anchor's logical package name is carried
        // over.
        ManualAddResult result = ManualAddService.Add(project, CreateRequest(0, anchor.Key, index));

        Assert.True(result.Success, result.Message);
        Assert.Equal(before, project.QuantitySurvey.MechanicalSources!.Count());
        Assert.Equal(reviewBefore, project.QuantitySurvey.ReviewItems.Count(item => item.ManualAdditionId is null));
        UnclassifiedSourceItem row = Assert.Single(project.QuantitySurvey.ReviewItems, item => item.ManualAdditionId is not null);
        Assert.Equal(electrical, row.SourceFile);
        Assert.Equal("H", row.SourceColumnLetter);
        Assert.Equal("4.2.4  Ductstar Double Deflection", row.LogicalPackageName);
        Assert.Contains("Ductstar Double Deflection", row.Package);
        Assert.Equal(ManualRecordConfidence.Verified, project.ManualAdditions!.Single().Confidence);
        Assert.Equal(ManualRowAdditionMode.InsertAfterSelectedRow, project.ManualAdditions![0].AdditionMode);
        Assert.Equal(loadedMechanicalRow, File.ReadAllText(mechanical));
        // After the add the electrical workbook's text is exactly "Package:\n", while the
        // mechanical workbook is unchanged.
        Assert.Equal("Package:\n", File.ReadAllText(electrical));
        ProjectPersistenceService.SaveSnapshot reloadSaved = persistence.SaveSnapshot(project);
        Assert.Equal(reloadSaved.FileWriteTimeUtc, File.GetLastWriteTimeUtc(electrical));
        // A project opened again from both paths still has the one manual row with the same
        // addition id.
        ProjectState reloaded = persistence.OpenProject(persistence.Create(filePaths: [electrical, mechanical]));
        Assert.Single(reloaded.QuantitySurvey!.ReviewItems, item => item.ManualAdditionId is not null);
        Assert.NotNull(reloaded.ManualAdditions);
        Assert.Equal(project.ManualAdditions!.Single().ManualAdditionId, reloaded.ManualAdditions![0].ManualAdditionId);
        // Reopening does not restore the rewritten electrical workbook; the mechanical workbook keeps its contents as first loaded.
        Assert.NotEqual(loadedElectricalRow, File.ReadAllText(electrical));
        Assert.Equal(loadedMechanicalRow, File.ReadAllText(mechanical));
    }
    #endregion

    private static ManualAddRequest CreateRequest(int seed, string anchorKey, ManualSourceIndex index)
    {
        ManualSourceEntry anchor = index.Get(anchorKey);
        // The item copies the anchor's file, relative path and sheet; its row is the larger of
        // 1000 and the anchor row, plus seed, so an anchor at row 12 with seed 0 gives 1000 and
        // one at row 6694 with seed 1 gives 6695; item number is seed plus one, quantity 0,
        // discipline Electrical with confidence 1, and the request needs a save for its audit
        // record.
        return new(new BoqItem
        {
            SourceFile = anchor.Source.SourceFile,
            SourceRelativePath = anchor.Source.SourceRelativePath,
            SourceSheet = anchor.Source.SourceSheet,
            SourceRow = Math.Max(1000, anchor.Source.SourceRow) + seed,
            ItemNumber = (seed + 1).ToString(),
            Description = "manual breakdown item",
            Quantity = 0,
            Unit = anchor.PrimaryUnit,
            Discipline = MepDiscipline.Electrical,
            DisciplineConfidence = 1
        }, anchor.Key) { RequireSaveForAuditPersistence = true };
    }

    /// <summary>
    /// Every Row item sits in file.xlsx, sheet Mechanical, and its row number is parsed from r, so
    /// r must be an integer string.
    /// </summary>
    private static BoqItem Row(string r, string d, string u) => new() { SourceFile = "file.xlsx", SourceSheet = "Mechanical", SourceRow = int.Parse(r), Description = d, Unit = u };

    /// <summary>
    /// Reviewed items all share item number DDS-A, description "Supply air diffuser", unit "Nos."
    /// and quantity 2; only file, sheet, row and package vary.
    /// </summary>
    private static UnclassifiedSourceItem Reviewed(string file, string sheet, int row, string package) => new()
    {
        SourceFile = file,
        SourceRelativePath = Path.GetFileName(file),
        SourceSheet = sheet,
        SourceRow = row,
        ItemNumber = "DDS-A",
        Description = "Supply air diffuser",
        Unit = "Nos.",
        Quantity = 2,
        SourcePackage = package,
        Discipline = MepDiscipline.Mechanical,
    };
}
