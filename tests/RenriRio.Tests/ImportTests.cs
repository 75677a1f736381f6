/*
 * Exercises the cost-import path on files written into a temporary folder. CSV and xlsx price
 * lists go through CostImportPreviewService. Tender workbooks go through TenderWorkbookAnalyzer
 * and then into the SQLite cost database. A priced RFQ sheet goes through
 * SupplierQuotationWorkbookImporter. Fixture workbooks are built with NPOI, while the RFQ answers
 * are patched straight into the exported package's sheet XML, so the importer sees a workbook
 * edited cell by cell. xUnit creates a new instance for each test, so each test gets its own
 * folder, which Dispose removes recursively.
 */
using System.IO.Compression;
using System.Xml.Linq;
using NPOI.XSSF.UserModel;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Workbooks;
using Xunit;

namespace RenriRio.Tests;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// Every file a test writes, the SQLite databases included, lives under this uniquely named
    /// folder, so one recursive delete clears it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("renririo-import-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each inner array becomes one row starting at Excel row 1. A double becomes a numeric cell
    /// and anything else is cast to string, so passing an int or other non-string value throws
    /// InvalidCastException.
    /// </summary>
    private string Workbook(string name, string sheet, params object[][] rows)
    {
        var path = Path.Combine(root, name);
        using var workbook = new XSSFWorkbook();
        var grid = workbook.CreateSheet(sheet);
        for (var r = 0; r < rows.Length; r++)
        {
            var row = grid.CreateRow(r);
            for (var c = 0; c < rows[r].Length; c++)
            {
                if (rows[r][c] is double number) row.CreateCell(c).SetCellValue(number);
                else row.CreateCell(c).SetCellValue((string)rows[r][c]);
            }
        }
        // Both using declarations end when the method returns, the stream before the workbook, so
        // the file is complete and closed before its path is handed to a reader.
        using var stream = File.Create(path);
        workbook.Write(stream);
        return path;
    }

    /// <summary>
    /// The detector returns a pair: the Excluded status and the percentage read from the note, here
    /// 14.
    /// </summary>
    [Fact]
    public void Arabic_price_note_without_vat_reads_excluded_with_its_rate() =>
        Assert.Equal((CostVatStatus.Excluded, 14m), RenriRio.Core.Classification.CommercialPriceIntelligenceEngine.DetectVat("الأسعار غير شاملة ضريبة القيمة المضافة 14%"));

    /// <summary>
    /// Roles come from the description text alone and are compared in input order: pipe and valve
    /// are core items, the tee is a fitting.
    /// </summary>
    [Fact]
    public void Steel_pipe_and_valve_are_core_items_and_a_tee_is_a_fitting() =>
        Assert.Equal([CostItemRole.CoreItem, CostItemRole.CoreItem, CostItemRole.Fitting], new[] { "Galvanized steel pipe 2 inch", "Steel gate valve 50 mm", "PPR equal tee 25 mm" }
            .Select(RenriRio.Core.Classification.CommercialPriceIntelligenceEngine.ClassifyRole));

    [Fact]
    public async Task Csv_price_list_maps_description_unit_and_rate()
    {
        var path = Path.Combine(root, "prices.csv");
        File.WriteAllText(path, "Description,Unit,Unit Price\n\"PPR pipe 25 mm, PN20\",m,85.50\nGate valve 50 mm,ea,1200\n");

        var preview = await new CostImportPreviewService(new OpenXmlWorkbookProbeService()).BuildPreviewAsync(path, CostSourceType.MaterialPriceList);

        Assert.Equal(2, preview.Rows.Count);
        // The Rate field maps to the Unit Price header. Every field has exactly one mapping entry,
        // since Single would throw otherwise, and an unmatched one carries an empty SourceColumn.
        Assert.Equal("Unit Price", preview.SuggestedMappings.Single(m => m.Field == "Rate").SourceColumn);
        // "ip" inside "Description" is no protection-rating column.
        Assert.Equal("", preview.SuggestedMappings.Single(m => m.Field == "IpRating").SourceColumn);
        Assert.Equal("PPR pipe 25 mm, PN20", preview.Rows[0].Values["Description"]);
        // Row values stay text keyed by header name: 1200 comes back exactly as typed.
        Assert.Equal("1200", preview.Rows[1].Values["Unit Price"]);
        // SourceRow is the 1-based file line, so the second data row under the header is 3.
        Assert.Equal(3, preview.Rows[1].SourceRow);
    }

    /// <summary>
    /// The value must come out as 125.50 with its decimals, even though the trailing abbreviation
    /// has a dot of its own.
    /// </summary>
    [Fact]
    public void Price_followed_by_an_arabic_currency_abbreviation_keeps_its_decimals() =>
        Assert.Equal(125.50m, PriceListNumericParser.Parse("125.50 ج.م").Value);

    [Fact]
    public async Task Xlsx_price_list_keeps_the_rate_cell_reference()
    {
        // A title line sits above the header, so the header is on Excel row 2 and the data on rows
        // 3 and 4; the preview has to find the header below the title. The rates are doubles, so
        // they are written as numeric cells.
        var path = Workbook("prices.xlsx", "Price List",
            ["Supplier price list 2026"],
            ["Item", "Description", "Unit", "Rate"],
            ["1", "Copper cable 4x16 mm2", "m", 310.0],
            ["2", "Cable tray 300 mm", "m", 450.0]);

        var preview = await new CostImportPreviewService(new OpenXmlWorkbookProbeService()).BuildPreviewAsync(path, CostSourceType.MaterialPriceList);

        Assert.Equal("Description", preview.SuggestedMappings.Single(m => m.Field == "Description").SourceColumn);
        Assert.Equal(["Copper cable 4x16 mm2", "Cable tray 300 mm"], preview.Rows.Select(row => row.Values["Description"]));
        // The Rate column is D and the second data row is Excel row 4, which gives the rate cell
        // D4.
        Assert.Equal("D4", preview.Rows[1].Values["__RateCell"]);
        // The numeric cell written as 450.0 is echoed as the text 450.
        Assert.Equal("450", preview.Rows[1].Values["__OriginalRateText"]);
    }

    [Fact]
    public async Task Tender_workbook_reads_final_rates_and_skips_totals()
    {
        // The sheet name is expected back as each row's discipline. The last row has no item
        // number and no quantity and holds a total, so it must not become an item.
        var path = Workbook("Tender Tower A.xlsx", "Mechanical",
            ["Item", "Description", "Unit", "Qty", "Unit Rate", "Amount"],
            ["1", "PPR pipe 25 mm PN20", "m", 10.0, 12.5, 125.0],
            ["2", "Gate valve 50 mm", "No", 4.0, 900.0, 3600.0],
            ["", "Total mechanical works", "", "", 3725.0, ""]);

        var analysis = await new TenderWorkbookAnalyzer(new OpenXmlWorkbookProbeService()).AnalyzeAsync(path);

        // The expected name is the file name without its extension and without the leading Tender
        // word.
        Assert.Equal("Tower A", analysis.SuggestedProjectName);
        Assert.Equal(2, analysis.Preview.Rows.Count);
        var pipe = analysis.Preview.Rows[0].Values;
        Assert.Equal("12.5", pipe["Rate"]);
        Assert.Equal("Mechanical", pipe["Discipline"]);
        Assert.Equal("High", pipe["__ExtractionStatus"]);
        // The header is on row 1 and Unit Rate is column E, so the first item's rate sits at
        // Mechanical!E2.
        Assert.Equal("Mechanical!E2", pipe["__SourceLocation"]);
        // Saved to the cost database, the study is listed with its two rates.
        var knowledge = new RenriRio.Infrastructure.Data.Knowledge.SqliteKnowledgeRepository(Path.Combine(root, "knowledge.db"));
        await knowledge.InitializeAsync();
        // The cost database matches against the knowledge repository, so the knowledge store is
        // initialized first.
        var database = new RenriRio.Infrastructure.Persistence.SqliteCostDatabase(Path.Combine(root, "cost.db"), new RenriRio.Core.Classification.KnowledgeMatcher(knowledge));
        await database.InitializeAsync();
        // The preview and its suggested mappings are passed through unchanged, so the import sees
        // exactly the two rows asserted above.
        await database.ImportAsync(new CostImportRequest(analysis.Preview, analysis.Preview.SuggestedMappings, "Tower A", "Tower A", "", "", "", "EGP", null, "", "", new Dictionary<string, string>()));
        var study = Assert.Single(await database.GetTenderStudiesAsync());
        // ItemCount is a long, hence 2L; the total row is not counted.
        Assert.Equal(("Tower A", 2L), (study.ProjectName, study.ItemCount));
    }

    [Fact]
    public async Task Tender_workbook_refuses_a_non_workbook_source()
    {
        var path = Path.Combine(root, "tender.pdf");
        File.WriteAllText(path, "%PDF-1.4");
        // A .pdf source fails with NotSupportedException, while a CSV holding only a header fails
        // with InvalidDataException, so the two rejections are told apart by exception type.
        await Assert.ThrowsAsync<NotSupportedException>(() => new TenderWorkbookAnalyzer(new OpenXmlWorkbookProbeService()).AnalyzeAsync(path));
        var empty = Path.Combine(root, "empty.csv");
        File.WriteAllText(empty, "Description,Unit,Rate\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => new CostImportPreviewService(new OpenXmlWorkbookProbeService()).BuildPreviewAsync(empty, CostSourceType.MaterialPriceList));
    }

    /// <summary>
    /// Two items in order, each with new Guid ids and one quantity breakdown line. The importer
    /// must map the answered sheet rows back to these Id values.
    /// </summary>
    private static RfqRecord Rfq() => new()
    {
        Reference = "RFQ-M-001",
        Project = "Tower A",
        GeneralDescription = "Supply of plumbing materials",
        Discipline = MepDiscipline.Mechanical,
        Items =
        {
            new RfqItemRecord { ItemNumber = "1", BoqItemIds = { Guid.NewGuid() }, Discipline = MepDiscipline.Mechanical, ExportDescription = "PPR pipe 25 mm PN20", Unit = "m", Quantity = 10, QuantityBreakdown = { new() { Location = "Level 1", BoqItemNumber = "M-1", Unit = "m", Quantity = 10 } } },
            new RfqItemRecord { ItemNumber = "2", BoqItemIds = { Guid.NewGuid() }, Discipline = MepDiscipline.Mechanical, ExportDescription = "Gate valve 50 mm", Unit = "ea", Quantity = 4, QuantityBreakdown = { new() { Location = "Level 1", BoqItemNumber = "M-2", Unit = "ea", Quantity = 4 } } }
        }
    };

    /// <summary>Writes the supplier's answers into the RFQ sheet as a supplier would.</summary>
    private static void Price(string path, params (string Cell, string Value, bool Number)[] cells)
    {
        // Opens the saved xlsx as a zip and finds the part behind the sheet named RFQ through
        // workbook.xml and its relationships. It then replaces or adds each given cell, writing
        // numbers as plain v elements and text as inline strings.
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var package = ZipFile.Open(path, ZipArchiveMode.Update);
        XDocument Load(string part) { using var stream = package.GetEntry(part)!.Open(); return XDocument.Load(stream); }
        // The sheet element's r:id is looked up in xl/_rels/workbook.xml.rels, and that entry's
        // Target is taken as a path under xl/.
        var id = (string)Load("xl/workbook.xml").Descendants(s + "sheet").First(x => (string?)x.Attribute("name") == "RFQ").Attribute(r + "id")!;
        var part = "xl/" + ((string)Load("xl/_rels/workbook.xml.rels").Root!.Elements().First(x => (string?)x.Attribute("Id") == id).Attribute("Target")!).TrimStart('/');
        var sheet = Load(part); var data = sheet.Root!.Element(s + "sheetData")!;
        foreach (var (reference, value, number) in cells)
        {
            var rowNumber = reference.TrimStart('A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I');
            var row = data.Elements(s + "row").FirstOrDefault(x => (string?)x.Attribute("r") == rowNumber);
            // A missing row element is appended at the end of sheetData, not inserted in row
            // order.
            if (row is null) { row = new XElement(s + "row", new XAttribute("r", rowNumber)); data.Add(row); }
            // Any cell already at that reference is removed first, so a value is replaced rather
            // than duplicated; the new cell goes at the end of its row.
            row.Elements(s + "c").Where(x => (string?)x.Attribute("r") == reference).Remove();
            row.Add(number ? new XElement(s + "c", new XAttribute("r", reference), new XElement(s + "v", value))
                : new XElement(s + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"), new XElement(s + "is", new XElement(s + "t", value))));
        }
        package.GetEntry(part)!.Delete();
        // The sheet was already loaded into memory, so the old entry is deleted and a new entry of
        // the same name is created to hold the edited XML.
        using var output = package.CreateEntry(part).Open();
        sheet.Save(output);
    }

    [Fact]
    public void Priced_rfq_sheet_is_read_back_onto_the_rfq_items()
    {
        var rfq = Rfq();
        var path = Path.Combine(root, "rfq.xlsx");
        new QuotationTemplateExporter().ExportRfq(rfq, null, path);
        // Row 15 answers item 1 with rate 12.5, amount 125 and a brand in E15; row 16 answers item
        // 2 with only a rate of 900. F5 and F9 hold the header answers.
        Price(path, ("F5", "Nile Pipes", false), ("F9", "EGP", false), ("F15", "12.5", true), ("G15", "125", true), ("E15", "Brand A", false), ("F16", "900", true));

        var quote = new SupplierQuotationWorkbookImporter().Import(path, [rfq], []);

        Assert.Equal(rfq.Id, quote.RfqId);
        Assert.Equal("Nile Pipes", quote.SupplierName);
        Assert.Equal([rfq.Items[0].Id, rfq.Items[1].Id], quote.Lines.Select(line => line.RfqItemId));
        // 10 × 12.5 + 4 × 900 = 125 + 3600 = 3725; no amount was written for item 2, yet the total
        // still includes its 3600.
        Assert.Equal(3725m, quote.OriginalTotal);
        Assert.Equal("Brand A", quote.Lines[0].BrandModel);
        // The expected reference is the RFQ reference, then the supplier name upper-cased with the
        // space removed, then Q01.
        Assert.Equal("RFQ-M-001-NILEPIPES-Q01", quote.QuotationReference);

        // A supplier who edits a protected quantity has the whole file refused.
        Price(path, ("D16", "5", true));
        Assert.Contains("protected BOQ quantity for item 2",
            Assert.Throws<InvalidDataException>(() => new SupplierQuotationWorkbookImporter().Import(path, [rfq], [])).Message);
    }
}
