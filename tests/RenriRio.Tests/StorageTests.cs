/*
 * Tests the local storage layer against real files. It covers the SQLite project repository and
 * its JSON snapshots, the cost database's price-list import, delete and undo, the knowledge
 * matcher that links BOQ lines to catalogue items, and the xlsx reader fed a package written by
 * hand. Each test instance works under its own root folder, made in the constructor and removed in
 * Dispose, and Storage() places every path inside that root. The tests call UseProject before
 * InitializeAsync. The cost database is given a KnowledgeMatcher over a knowledge repository that
 * is initialized first.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Data.Knowledge;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Workbooks;
using Xunit;

namespace RenriRio.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// A new GUID in the folder name keeps each test's files apart from other tests and from
    /// earlier runs.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "renririo-storage-" + Guid.NewGuid().ToString("N"));

    public StorageTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        // Pooled SQLite connections are closed first so the database files are released before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Holds the root, the main database under Data, and the Seed and Templates folders, all inside
    /// the test root.
    /// </summary>
    private AppStorageOptions Storage() =>
        new(root, Path.Combine(root, "Data", "mep-ralvino.db"), Path.Combine(root, "Seed"), Path.Combine(root, "Templates"));

    [Fact]
    public async Task ProjectStateIsSavedAndReadBack()
    {
        var projectId = Guid.NewGuid();
        var repository = new SqliteProjectRepository(Storage());
        // The project id is chosen before InitializeAsync. The same call is repeated on the
        // reopened repository so both address the same project.
        repository.UseProject(projectId);
        await repository.InitializeAsync();
        var state = new ProjectState { ProjectId = projectId, ProjectName = "Tower A", PricingCurrency = "SAR" };
        state.MechanicalItems.Add(new BoqItem { Description = "PPR pipe 20 mm", Unit = "m", Quantity = 12.5m, Discipline = MepDiscipline.Mechanical });
        await repository.SaveAsync(state);
        state.ProjectName = "Tower A - rev 2";
        // Only the display name is saved the second time. The reopened repository reads the
        // renamed project together with the currency and item from the first save.
        await repository.SaveProjectDisplayNameAsync(state);

        var reopened = new SqliteProjectRepository(Storage());
        reopened.UseProject(projectId);
        var loaded = await reopened.LoadAsync();
        Assert.Equal("Tower A - rev 2", loaded.ProjectName);
        Assert.Equal("SAR", loaded.PricingCurrency);
        var item = Assert.Single(loaded.MechanicalItems);
        Assert.Equal(("PPR pipe 20 mm", 12.5m), (item.Description, item.Quantity));
        // The project file is what QuickDrop copies and reads back as a snapshot.
        var copy = await SqliteProjectRepository.ReadSnapshotAsync(reopened.CurrentStatePath);
        // The repository's current state path can also be read as a standalone snapshot that
        // carries the same project id.
        Assert.Equal(projectId, copy.ProjectId);
    }

    [Fact]
    public async Task SnapshotFromAnOlderVersionGetsItsMissingListsBack()
    {
        var path = Path.Combine(root, "job", "project.mepx.json");
        await SqliteProjectRepository.WriteSnapshotAsync(new ProjectState { ProjectName = "Legacy" }, path);
        // Turning the empty Logs list into null makes the file look like one written before that
        // list existed.
        var json = (await File.ReadAllTextAsync(path)).Replace("\"Logs\":[]", "\"Logs\":null", StringComparison.Ordinal);
        await File.WriteAllTextAsync(path, json);

        var state = await SqliteProjectRepository.ReadSnapshotAsync(path);
        Assert.Equal("Legacy", state.ProjectName);
        // Reading restores a non-null Logs list instead of keeping the null from the file.
        Assert.NotNull(state.Logs);
        // No temporary file is left in the snapshot's folder after the write and the read.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [Fact]
    public async Task JsonProjectFileOfAnEarlierVersionIsReadAndMovedIntoTheDatabase()
    {
        var projectId = Guid.NewGuid();
        var repository = new SqliteProjectRepository(Storage());
        repository.UseProject(projectId);
        // The JSON snapshot is written at the current state path before InitializeAsync runs, so
        // the repository starts from a file in the earlier format.
        await SqliteProjectRepository.WriteSnapshotAsync(new ProjectState { ProjectId = projectId, ProjectName = "Old tower" }, repository.CurrentStatePath);
        await repository.InitializeAsync();

        var state = await repository.LoadAsync();
        Assert.Equal("Old tower", state.ProjectName);
        state.ProjectName = "Old tower, saved again";
        await repository.SaveAsync(state);

        // After a save, a copy exists at the old path with .legacy.json appended, and the next
        // load returns the name saved to the database.
        Assert.True(File.Exists(repository.CurrentStatePath + ".legacy.json"));
        Assert.Equal("Old tower, saved again", (await repository.LoadAsync()).ProjectName);
    }

    [Fact]
    public async Task PriceListIsFoundDeletedAndBroughtBack()
    {
        var storage = Storage();
        // The knowledge store is initialized before the cost database, which receives a matcher
        // built on it.
        var knowledge = new SqliteKnowledgeRepository(storage.KnowledgeDatabasePath);
        await knowledge.InitializeAsync();
        var database = new SqliteCostDatabase(storage.DatabasePath, new KnowledgeMatcher(knowledge));
        await database.InitializeAsync();
        // Two preview rows, numbered 2 and 3, each keyed by the sheet's column headers.
        var rows = new[]
        {
            new CostImportPreviewRow(2, new Dictionary<string, string> { ["Item"] = "PPR pipe PN20 25 mm", ["Unit"] = "m", ["Price"] = "85.50" }),
            new CostImportPreviewRow(3, new Dictionary<string, string> { ["Item"] = "Gate valve brass 1 inch", ["Unit"] = "no", ["Price"] = "410" })
        };
        // Imported under the Cost Database's "Price List" choice, typed a Supplier Price List in the review dialog.
        var preview = new CostImportPreview(Path.Combine(root, "supplier-prices.xlsx"), CostSourceType.PriceList, "Prices",
            ["Item", "Unit", "Price"], rows, [], []);
        // The mappings send Item to Description, Unit to Unit and Price to Rate. The request names
        // the supplier and the EGP currency, tags the document as a supplier price list, and is
        // marked as engineer approved.
        var request = new CostImportRequest(preview,
            [new CostColumnMapping("Description", "Item"), new CostColumnMapping("Unit", "Unit"), new CostColumnMapping("Rate", "Price")],
            "Supplier price list 2026", "", "Nile Pipes", "", "", "EGP", new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero), "Cairo", "",
            new Dictionary<string, string> { ["CommercialDocumentType"] = "SupplierPriceList" }, EngineerApproved: true);

        var imported = await database.ImportAsync(request);
        Assert.Equal(2, imported.Imported);
        // The query words need not appear together: "PPR pipe 25" finds "PPR pipe PN20 25 mm" at
        // 85.50 with its supplier.
        var found = await database.SearchAsync(new CostSearchQuery("PPR pipe 25"));
        Assert.Contains(found.Records, evidence => evidence.Rate == 85.50m && evidence.Supplier == "Nile Pipes");

        // Both rows belong to the single price list the import created.
        var priceList = Assert.Single(await database.GetPriceListsAsync());
        Assert.Equal(2, priceList.ActiveRecords);
        // Deleting the list reports two records and a batch id for undo, and search then finds
        // nothing.
        var deleted = await database.DeletePriceListAsync(priceList.Id, "Wrong supplier");
        Assert.Equal(2, deleted.Deleted);
        Assert.Empty((await database.SearchAsync(new CostSearchQuery("PPR pipe 25"))).Records);

        // The first undo restores the batch; a second undo of the same batch returns false.
        Assert.True(await database.UndoDeleteAsync(deleted.BatchId));
        Assert.False(await database.UndoDeleteAsync(deleted.BatchId));
        Assert.Contains((await database.SearchAsync(new CostSearchQuery("PPR pipe 25"))).Records, evidence => evidence.Rate == 85.50m);
        // The deletion stays in the recent list, now marked as undone.
        Assert.True(Assert.Single(await database.GetRecentDeletionBatchesAsync()).Undone);

        // Deleted again, the list comes back by re-importing it; undo lasts the 10 minutes the screen states.
        Assert.InRange((await database.DeletePriceListAsync(priceList.Id, "Wrong supplier")).UndoUntilUtc - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        // After a second delete, importing the same rows again counts 2 new records and 0
        // duplicates. The deleted records are not treated as existing ones, and the new records
        // land in a new price list with its own id.
        Assert.Equal((2, 0), ((imported = await database.ImportAsync(request)).Imported, imported.Duplicates));
        Assert.Contains((await database.SearchAsync(new CostSearchQuery("PPR pipe 25"))).Records, evidence => evidence.Rate == 85.50m);
        Assert.Equal(2, (await database.GetPriceListsAsync()).Single(list => list.Id != priceList.Id).ActiveRecords);
    }

    [Fact]
    public async Task BoqLineIsLinkedToTheCatalogueAndAnEngineerCorrectionWins()
    {
        var knowledge = new SqliteKnowledgeRepository(Storage().KnowledgeDatabasePath);
        await knowledge.InitializeAsync();
        // The matcher reads the catalogue through the knowledge repository that was just
        // initialized.
        var matcher = new KnowledgeMatcher(knowledge);
        BoqItem Line(string description) => new() { Discipline = MepDiscipline.Mechanical, Description = description, Unit = "m" };

        // A full drainage pipe description links to the UPVC drainage pipe family with no review
        // needed.
        var linked = matcher.Match(Line("Supply and install UPVC drainage pipe dia 110 mm"));
        Assert.Equal("MEP-PLB-DRAIN-UPVC-PIPE", linked.Item?.Id);
        Assert.False(linked.RequiresReview);
        // A description with no catalogue family behind it links to nothing.
        var unmatched = matcher.Match(Line("Landscape irrigation timer programming"));
        Assert.Null(unmatched.Item);
        // A line naming a family in either of its languages, or by its head word, is linked to it; a
        // catch basin (a drainage pit) is no wash basin.
        foreach (var (discipline, description, family) in new (MepDiscipline, string, string?)[]
        {
            (MepDiscipline.Electrical, "Galvanized cable tray 300 mm", "MEP-EL-CABLE-TRAY"), (MepDiscipline.Electrical, "حامل كابلات مجلفن عرض 300 مم", "MEP-EL-CABLE-TRAY"),
            (MepDiscipline.Electrical, "لادر كابلات 300 مم", "MEP-EL-CABLE-TRAY"),
            (MepDiscipline.Electrical, "distribution board 24 way", "MEP-EL-PANEL"), (MepDiscipline.Electrical, "Supply and install PVC conduit 25 mm", "MEP-EL-CONDUIT"),
            (MepDiscipline.Electrical, "بريزة كهرباء 13 أمبير", "MEP-EL-SOCKET"), (MepDiscipline.Mechanical, "check valve 50 mm", "MEP-MECH-VALVE"),
            (MepDiscipline.Mechanical, "مروحة شفط للحمامات", "MEP-HVAC-FAN"), (MepDiscipline.Mechanical, "catch basin 600x600 mm", null)
        })
            Assert.Equal(family, matcher.Match(new BoqItem { Discipline = discipline, Description = description, Unit = "m" }).Item?.Id);
        // Words shared with part of a name ("chilled water" of "Chilled Water Pipe") link nothing.
        var pump = matcher.Match(Line("chilled water pump"));
        // "chilled water" is only part of a catalogue name, so no item is linked and confidence is
        // Low.
        Assert.Equal((null, KnowledgeMatchConfidence.Low), (pump.Item, pump.Confidence));
        Assert.StartsWith("Only part", pump.Reason);
        // Stored as the background linking stores them (Linked for a match, NoMatch without one), the
        // links are counted by the knowledge diagnostics.
        foreach (var (result, status) in new[] { (linked, KnowledgeLinkStatus.Linked), (unmatched, KnowledgeLinkStatus.NoMatch) })
            await knowledge.UpsertLinkAsync(new KnowledgeLink(Guid.NewGuid(), Guid.NewGuid(), result.Item?.Id ?? "", result.Score, result.Confidence, status, result.Reason, [], DateTimeOffset.UtcNow));
        var coverage = await knowledge.GetCoverageAsync();
        // The Linked row counts as ready and the NoMatch row as limited; none is counted under
        // review.
        Assert.Equal((1, 0, 1), (coverage.ReadyLinks, coverage.ReviewLinks, coverage.LimitedLinks));

        var custom = Line("Site-specific soil stack, as detail 7");
        // The correction is keyed by the line's signature and discipline and names the family to
        // use.
        await knowledge.SaveCorrectionAsync(new KnowledgeCorrection(KnowledgeMatcher.Signature(custom), custom.Discipline,
            "MEP-PLB-DRAIN-UPVC-PIPE", custom.Description, DateTimeOffset.UtcNow));
        // The extra inner space and the trailing period still produce the saved signature, so the
        // correction applies as a manual selection.
        var corrected = matcher.Match(Line("Site-specific  soil stack, as detail 7."));
        Assert.Equal(("MEP-PLB-DRAIN-UPVC-PIPE", KnowledgeMatchConfidence.ManualSelected), (corrected.Item?.Id, corrected.Confidence));
    }

    [Fact]
    public async Task WorkbookCellsAreReadFromTheXlsxPackage()
    {
        var path = Path.Combine(root, "boq.xlsx");
        WriteWorkbook(path);
        var service = new OpenXmlWorkbookProbeService();

        // Read with no row limit, the hand-written package yields one sheet.
        var workbook = await service.ReadAsync(path);
        Assert.True(workbook.Succeeded);
        var sheet = Assert.Single(workbook.Sheets);
        Assert.Equal("BOQ", sheet.Name);
        // Values appear in document order: a shared string, an inline string, a shared string
        // whose two runs are joined, the number 12 as text, and the boolean 1 shown as TRUE.
        Assert.Equal(["Description", "Qty", "PPR pipe 20 mm", "12", "TRUE"],
            sheet.Rows.SelectMany(row => row.Cells.Values.Select(cell => cell.Value)));
        Assert.True(sheet.Rows.Single(row => row.RowIndex == 3).IsHidden);
        // The merge A4:B4 is reported even though row 4 has no cells.
        Assert.Equal("A4:B4", Assert.Single(sheet.MergedRanges!).Reference);

        // A value past the row limit is reported rather than dropped silently.
        var limited = await service.ReadAsync(path, maximumRows: 2);
        // The sheet has three rows and the limit is 2, and the issue text names that limit.
        Assert.Contains(limited.CaptureIssues!, issue => issue.Contains("row capture limit 2", StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds the smallest xlsx the reader is asked to open: a workbook listing one sheet, the
    /// relationship that points that sheet to its XML part, a shared-string table and the
    /// worksheet.
    /// </summary>
    private static void WriteWorkbook(string path)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, string xml)
        {
            // Entries are written as UTF-8 without a byte-order mark.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
        // The sheet's r:id rId1 is resolved through the relationships part below to
        // worksheets/sheet1.xml.
        Entry("xl/workbook.xml", $"""<workbook xmlns="{main}" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="BOQ" sheetId="1" r:id="rId1"/></sheets></workbook>""");
        Entry("xl/_rels/workbook.xml.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet" Target="worksheets/sheet1.xml"/></Relationships>""");
        // The second shared string is split across two runs so the reader must join them.
        Entry("xl/sharedStrings.xml", $"""<sst xmlns="{main}"><si><t>Description</t></si><si><r><t>PPR pipe </t></r><r><t>20 mm</t></r></si></sst>""");
        // A1 and A2 point into the shared strings by index, B1 is inline, B2 is a number, and C3
        // is a boolean in hidden row 3; row 4 exists only through the merge.
        Entry("xl/worksheets/sheet1.xml", $"""
            <worksheet xmlns="{main}"><sheetData>
            <row r="1"><c r="A1" t="s"><v>0</v></c><c r="B1" t="inlineStr"><is><t>Qty</t></is></c></row>
            <row r="2"><c r="A2" t="s"><v>1</v></c><c r="B2"><v>12</v></c></row>
            <row r="3" hidden="1"><c r="C3" t="b"><v>1</v></c></row>
            </sheetData><mergeCells count="1"><mergeCell ref="A4:B4"/></mergeCells></worksheet>
            """);
    }
}
