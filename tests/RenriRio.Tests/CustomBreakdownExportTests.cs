/*
 * Tests the custom breakdown export. Each test writes a minimal xlsx package by hand as a zip of
 * OpenXML parts, then runs it through CustomBreakdownTemplateService (import, replace, placement,
 * export, delete) or directly through CustomBreakdownWorkbookAdapter. It reads the result back
 * with OpenXmlWorkbookProbeService, or from the raw zip parts where sheet state or relationships
 * matter. The service's template store sits in a subfolder of a per-instance temporary folder, so
 * every test starts with no stored templates.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Workbooks;
using Xunit;

namespace RenriRio.Tests;

/// <summary>
/// xUnit creates a new instance for each test and disposes it afterwards, so every test gets its
/// own temporary folder and cleans it up.
/// </summary>
public sealed class CustomBreakdownExportTests : IDisposable
{
    /// <summary>
    /// S is the worksheet and workbook namespace, R the namespace of the r:id attribute, P the
    /// package relationship parts and C the content types part. The hand-built parts and the raw
    /// reads in the hidden-sheet test both depend on these four.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Created when the instance is constructed; the prefix plus a random suffix keeps parallel
    /// test instances apart.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("renririo-custom-breakdown-").FullName;

    /// <summary>
    /// The recursive delete removes the sources, the service's stored copies and the exports
    /// together.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// An inline string cell carries its text inside the cell, so the package needs no shared
    /// strings part.
    /// </summary>
    static XElement Text(string address, string text) => new(S + "c", new XAttribute("r", address), new XAttribute("t", "inlineStr"), new XElement(S + "is", new XElement(S + "t", text)));
    /// <summary>
    /// A cell with no t attribute is read as a number.
    /// </summary>
    static XElement Number(string address, decimal value) => new(S + "c", new XAttribute("r", address), new XElement(S + "v", value));
    /// <summary>
    /// The v element is the cached result that readers show without recalculating, for example 50
    /// for D3*E3 with 10 and 5.
    /// </summary>
    static XElement Formula(string address, string formula, decimal cached) => new(S + "c", new XAttribute("r", address), new XElement(S + "f", formula), new XElement(S + "v", cached));
    /// <summary>
    /// The caller keeps each cell address on the same row number, for example A3 inside Row(3,
    /// ...).
    /// </summary>
    static XElement Row(int number, params XElement[] cells) => new(S + "row", new XAttribute("r", number), cells);

    /// <summary>A company workbook with one sheet of rows given, as a spreadsheet program saves it.</summary>
    static string Workbook(string path, string sheet, params XElement[] rows)
    {
        // In create mode a ZipArchive can write only one entry at a time, so each entry's stream
        // is disposed before the next entry is opened.
        void Add(ZipArchive zip, string name, XElement root) { using var stream = zip.CreateEntry(name).Open(); new XDocument(root).Save(stream); }
        // The archive is disposed when the method returns, which writes the central directory
        // before the caller opens the file.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Default types cover .rels and .xml parts; overrides mark the workbook, the single sheet
        // and the styles. No shared strings override is needed, because every text cell is inline.
        Add(zip, "[Content_Types].xml", new XElement(C + "Types",
            new XElement(C + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(C + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(C + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(C + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")),
            new XElement(C + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"))));
        // The package root relationship is the entry point that leads a reader to xl/workbook.xml.
        Add(zip, "_rels/.rels", new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"),
            new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
        // The sheet's r:id value rId1 must match the worksheet relationship written to
        // workbook.xml.rels below.
        Add(zip, "xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName),
            new XElement(S + "sheets", new XElement(S + "sheet", new XAttribute("name", sheet), new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1"))),
            new XElement(S + "calcPr")));
        // rId1 resolves the one sheet and rId2 the styles; both targets are relative to the xl
        // folder.
        Add(zip, "xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
            new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml")),
            new XElement(P + "Relationship", new XAttribute("Id", "rId2"), new XAttribute("Type", R.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml"))));
        // One xf entry means style index 0, the default for every unstyled cell, exists.
        Add(zip, "xl/styles.xml", new XElement(S + "styleSheet", new XElement(S + "cellXfs", new XElement(S + "xf"))));
        // Row numbers may skip, as in the tests that start at row 2.
        Add(zip, "xl/worksheets/sheet1.xml", new XElement(S + "worksheet", new XElement(S + "sheetData", rows)));
        return path;
    }

    [Fact]
    public async Task A_breakdown_is_placed_in_a_company_template_and_exported_through_the_service()
    {
        // The company's own breakdown: a title, a Description/Unit/Qty/Unit Rate table and two old rows.
        string source = Workbook(Path.Combine(folder, "Company Breakdown.xlsx"), "Mechanical Works",
            Row(1, Text("A1", "Mechanical works breakdown")),
            Row(2, Text("A2", "Item"), Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Qty"), Text("E2", "Unit Rate"), Text("F2", "Amount")),
            Row(3, Text("A3", "1"), Text("B3", "Old pipe"), Text("C3", "m"), Number("D3", 10), Number("E3", 5), Formula("F3", "D3*E3", 50)),
            Row(4, Text("A4", "2"), Text("B4", "Old valve"), Text("C4", "nr"), Number("D4", 2), Number("E4", 7), Formula("F4", "D4*E4", 14)));
        // The service keeps its stored template copies under this root.
        string root = Path.Combine(folder, "app");
        var service = new CustomBreakdownTemplateService(root, new CustomBreakdownTemplateAnalyzer(new OpenXmlWorkbookProbeService()));
        // Material 100 with 10 % overheads and a 20 % margin, nothing else: ROUNDUP(100 × 1.1 / 0.8) = 138.
        var pipe = new BoqItem { ItemNumber = "1.1", Description = "PPR PN16 pipe 25 mm", Unit = "m", Quantity = 12, Discipline = MepDiscipline.Mechanical,
            MaterialSupplyRate = 100, VatRate = 0, TransportationRate = 0, StorageHandlingRate = 0, WastageRate = 0, ToolsRate = 0, PlantEquipmentRate = 0,
            TestingRate = 0, HseQaQcBimRate = 0, RiskContingencyRate = 0, OverheadsRate = 0.1m, TargetProfitMarginRate = 0.2m };
        // Only mechanical items are given; the check on the generated electrical sheet below
        // covers the discipline the company sheet lacks.
        var project = new ProjectState { ProjectName = "Clinic", MechanicalItems = [pipe] };

        // The app installs the workbook as a template, re-installs it (ReplaceAsync), plans the placement, then exports.
        var imported = await service.ImportAsync(source);
        // If the mapping is not ready, the import warnings become the failure message.
        Assert.True(imported.Template.Mapping.IsReady, string.Join(" ", imported.Warnings));
        // The first stored path is taken before replacing, so the test can check afterwards that
        // this copy is gone.
        string firstCopy = service.SourcePath(imported.Template);
        var replaced = await service.ReplaceAsync(imported.Template.Id, source);
        Assert.True(replaced.Ready);
        Assert.Equal(2, replaced.Template.Revision);
        // The new revision is stored under a new name and the old copy is removed.
        Assert.False(File.Exists(firstCopy));
        // The plan is stored on the project, and the next line reads it from there.
        await service.PreparePlacementAsync(imported.Template.Id, project);
        Assert.Equal("Ready", project.CustomBreakdownTemplate!.PlacementPlan!.Status);
        // The replace left the single imported entry in place; it did not add a second one.
        Assert.Single(await service.ListAsync());
        // The out folder does not exist yet; the export writes the workbook into it.
        string output = Path.Combine(folder, "out", "Clinic - Breakdown.xlsx");
        var result = await service.ExportAsync(imported.Template.Id, project, output);

        Assert.True(result.Validation.Passed);
        Assert.Equal(output, result.WorkbookPath);
        var workbook = await new OpenXmlWorkbookProbeService().ReadAsync(output);
        // The discipline the company left out gets one generated sheet; no sheet stands twice.
        Assert.Equal(workbook.Sheets.Count, workbook.Sheets.Select(s => s.Name).Distinct().Count());
        Assert.Contains(workbook.Sheets, s => s.Name == "Electrical works breakdown");
        var sheet = workbook.Sheets.Single(s => s.Name == "Mechanical Works");
        // Cells is keyed by column, so Values gives every cell of the sheet's rows, flattened into
        // one list of texts.
        var texts = sheet.Rows.SelectMany(row => row.Cells.Values).Select(cell => cell.Value).ToArray();
        Assert.Contains(texts, text => text.Contains("PPR PN16 pipe 25 mm", StringComparison.Ordinal));
        Assert.DoesNotContain("Old valve", texts);
        // The final rate links to the cost factors and carries its calculated value for readers that do not recalculate.
        var rate = sheet.Rows.Single(row => row.RowIndex == 3).Cells[5];
        Assert.Contains("MEPX Default Cost Factors", rate.Formula);
        // The rate held in the result and the value cached in the cell must agree, so readers that
        // do not recalculate see the same figure.
        Assert.Equal(138m, result.RateTargets[pipe.Id].CachedRate);
        Assert.Equal("138", rate.Value);
        // The replaced revision's stored copy still exists after the export.
        Assert.True(File.Exists(service.SourcePath(replaced.Template)));

        await service.DeleteAsync(imported.Template.Id);
        Assert.Empty(await service.ListAsync());
    }

    [Fact]
    public async Task A_stored_template_changed_after_analysis_is_refused_and_nothing_is_published()
    {
        string source = Workbook(Path.Combine(folder, "Company.xlsx"), "Mechanical Works",
            Row(1, Text("A1", "Mechanical works")),
            Row(2, Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Qty"), Text("E2", "Unit Rate")),
            Row(3, Text("B3", "Old pipe"), Text("C3", "m"), Number("D3", 10), Number("E3", 5)));
        var service = new CustomBreakdownTemplateService(Path.Combine(folder, "app"), new CustomBreakdownTemplateAnalyzer(new OpenXmlWorkbookProbeService()));
        var project = new ProjectState { ProjectName = "Clinic", MechanicalItems = [new BoqItem { Description = "PPR pipe 25 mm", Unit = "m", Quantity = 4, Discipline = MepDiscipline.Mechanical }] };
        var template = (await service.ImportAsync(source)).Template;
        // Appending one space changes the stored copy's bytes after import, so they no longer
        // match what was analysed.
        await File.AppendAllTextAsync(service.SourcePath(template), " ");
        string output = Path.Combine(folder, "out", "Breakdown.xlsx");

        // The export of the changed copy is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ExportAsync(template.Id, project, output));
        // Passes when the output folder was never created or is empty, so the refused export left
        // no partial file behind.
        Assert.False(Directory.Exists(Path.GetDirectoryName(output)) && Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(output)!).Any());
    }

    [Fact]
    public async Task An_input_the_item_rows_overwrite_is_kept_on_a_hidden_sheet_the_rows_point_at()
    {
        // Every amount uses the labour factor on row 4, a row of the old table the new items replace.
        string source = Workbook(Path.Combine(folder, "Company.xlsx"), "Mechanical Works",
            Row(1, Text("A1", "Mechanical works")),
            Row(2, Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Qty"), Text("E2", "Unit Rate"), Text("F2", "Amount")),
            Row(3, Text("B3", "Old pipe"), Text("C3", "m"), Number("D3", 10), Number("E3", 5), Formula("F3", "D3*E3*$D$4", 55)),
            Row(4, Text("B4", "Labour factor"), Text("C4", "ratio"), Number("D4", 1.1m)));
        var service = new CustomBreakdownTemplateService(Path.Combine(folder, "app"), new CustomBreakdownTemplateAnalyzer(new OpenXmlWorkbookProbeService()));
        var project = new ProjectState { ProjectName = "Clinic", MechanicalItems = [new BoqItem { Description = "PPR pipe 25 mm", Unit = "m", Quantity = 4, Discipline = MepDiscipline.Mechanical }] };
        var template = (await service.ImportAsync(source)).Template;
        string output = Path.Combine(folder, "out", "Breakdown.xlsx");

        await service.ExportAsync(template.Id, project, output);

        var workbook = await new OpenXmlWorkbookProbeService().ReadAsync(output);
        // Column 6 (F) is the Amount column of the first item row.
        var amount = workbook.Sheets.Single(s => s.Name == "Mechanical Works").Rows.Single(row => row.RowIndex == 3).Cells[6];
        // The absolute reference now points at the hidden inputs sheet, quoted because the sheet
        // name contains spaces.
        Assert.Equal("D3*E3*'MEPX Template Inputs 1'!$D$4", amount.Formula);
        using var zip = ZipFile.OpenRead(output);
        // Reads one part straight from the exported zip, because the probe service output is not
        // used here to check sheet state or relationship targets.
        XDocument Part(string name) { using var stream = zip.GetEntry(name)!.Open(); return XDocument.Load(stream); }
        var hidden = Part("xl/workbook.xml").Descendants(S + "sheet").Single(s => (string?)s.Attribute("name") == "MEPX Template Inputs 1");
        Assert.Equal("veryHidden", (string?)hidden.Attribute("state"));
        // The hidden sheet's r:id leads to its relationship, whose target is relative to the xl
        // folder.
        string target = (string)Part("xl/_rels/workbook.xml.rels").Descendants(P + "Relationship").Single(r => (string?)r.Attribute("Id") == (string?)hidden.Attribute(R + "id")).Attribute("Target")!;
        var factor = Part("xl/" + target).Descendants(S + "c").Single(c => (string?)c.Attribute("r") == "D4");
        // Invariant culture is used because OpenXML stores numbers with a dot separator.
        Assert.Equal(1.1m, decimal.Parse(factor.Element(S + "v")!.Value, System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void A_percent_sign_after_a_cell_reference_divides_the_cell_by_100()
        => Assert.Equal(30m, CompanyFormulaEvaluator.Evaluate("=D3%*200", _ => 15m));

    [Fact]
    public async Task Importing_a_workbook_again_after_its_stored_copy_changed_keeps_one_entry()
    {
        string source = Workbook(Path.Combine(folder, "Company.xlsx"), "Mechanical Works",
            Row(2, Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Qty"), Text("E2", "Unit Rate")),
            Row(3, Text("B3", "Old pipe"), Text("C3", "m"), Number("D3", 10), Number("E3", 5)));
        var service = new CustomBreakdownTemplateService(Path.Combine(folder, "app"), new CustomBreakdownTemplateAnalyzer(new OpenXmlWorkbookProbeService()));
        // Imports once, then changes the stored copy in the same statement.
        await File.AppendAllTextAsync(service.SourcePath((await service.ImportAsync(source)).Template), " ");

        // The same source file is imported a second time.
        await service.ImportAsync(source);

        Assert.Single(await service.ListAsync());
    }

    [Fact]
    public async Task Items_beyond_the_template_blocks_go_below_the_last_whole_block_and_the_trailing_row_moves_down()
    {
        // Item blocks of two rows at rows 3-4, then a trailing note row 5 inside the mapped range.
        string source = Workbook(Path.Combine(folder, "Company.xlsx"), "Mechanical Works",
            Row(2, Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Qty"), Text("E2", "Unit Rate")),
            Row(3, Text("B3", "Old pipe"), Text("C3", "m"), Number("D3", 10), Number("E3", 5)),
            Row(4, Text("B4", "Fittings")),
            Row(5, Text("B5", "Note")));
        // The region is given by hand instead of by analysis: header on row 2, item rows 3 to 5,
        // blocks two rows high starting at prototype row 3, and columns B to E.
        var region = new CustomBreakdownItemRegion { Discipline = MepDiscipline.Mechanical, SheetName = "Mechanical Works", Section = "Mechanical", HeaderRow = 2,
            FirstItemRow = 3, LastItemRow = 5, PrototypeRow = 3, BlockHeight = 2, DescriptionColumn = 2, UnitColumn = 3, QuantityColumn = 4, FinalUnitRateColumn = 5 };
        // The definition's SourceSha256 is computed here from the source's own bytes, as uppercase
        // hex, so it matches the file passed to Export.
        var definition = new CustomBreakdownTemplateDefinition { SourceSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source))), Mapping = new() { Regions = [region] } };
        var project = new ProjectState { ProjectName = "Clinic", MechanicalItems = [
            new BoqItem { ItemNumber = "1", Description = "PPR pipe 25 mm", Unit = "m", Quantity = 4, Discipline = MepDiscipline.Mechanical },
            new BoqItem { ItemNumber = "2", Description = "PPR pipe 32 mm", Unit = "m", Quantity = 6, Discipline = MepDiscipline.Mechanical }] };
        string output = Path.Combine(folder, "out", "Breakdown.xlsx");

        // Calls the adapter directly, without the service and its template store.
        CustomBreakdownWorkbookAdapter.Export(source, definition, project, output, CancellationToken.None);

        var rows = (await new OpenXmlWorkbookProbeService().ReadAsync(output)).Sheets.Single(s => s.Name == "Mechanical Works").Rows;
        // The first item fills the block on rows 3 and 4. Row 5 alone is not a whole two-row
        // block, so the second item starts at row 5, below the last whole block.
        Assert.Equal("PPR pipe 32 mm", rows.Single(row => row.RowIndex == 5).Cells[2].Value);
        // The trailing note moves down by one block height, from row 5 to row 7.
        Assert.Equal("Note", rows.Single(row => row.RowIndex == 7).Cells[2].Value);
    }
}
