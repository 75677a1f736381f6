/*
 * Tests the export layer end to end. RFQ, pricing-basis and breakdown workbooks are written
 * through their exporters and reopened with QsWorkbookPackage or NPOI to be checked cell by cell.
 * The class's folder, Workbook, Row, Shared and S helpers build minimal xlsx inputs. Failure paths
 * are covered too: a refused RFQ leaves the folder empty, a basis bound to one breakdown is
 * rejected for another, a protected sheet draws a warning, and an .xls template path is refused.
 */
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using Xunit;

namespace RenriRio.Tests;

public sealed partial class ExportTests
{
    /// <summary>
    /// Links the item and its single quantity-breakdown line (BOQ row 10) through one fresh id.
    /// Clearing BoqItemIds afterwards leaves the item unresolved, which the refusal test depends
    /// on.
    /// </summary>
    static RfqItemRecord RfqItem(string number, string description, string unit, decimal quantity)
    {
        var id = Guid.NewGuid();
        return new RfqItemRecord
        {
            ItemNumber = number, OriginalDescription = description, ExportDescription = description, Unit = unit, Quantity = quantity,
            Discipline = MepDiscipline.Mechanical, BoqItemIds = [id],
            QuantityBreakdown = [new RfqQuantityBreakdownLine { BoqItemId = id, BoqItemNumber = number, Unit = unit, Quantity = quantity, SourceSheet = "BOQ", SourceRow = 10 }],
        };
    }

    [Fact]
    public void Rfq_for_two_items_is_written_from_the_master_template_and_read_back()
    {
        var rfq = new RfqRecord
        {
            Reference = "RFQ-M-001", Project = "Tower A", Company = "Contractor Ltd", Package = "Plumbing",
            Discipline = MepDiscipline.Mechanical, Currency = "EGP",
            Items = [RfqItem("1.1", "PPR pipe 25 mm", "m", 120m), RfqItem("1.2", "Gate valve 2 in", "No", 4m)],
        };
        string path = Path.Combine(folder, "RFQ.xlsx");

        // The exporter fills the master template; the RFQ sheet is then read back by row number
        // and column letter.
        new QuotationTemplateExporter().ExportRfq(rfq, null, path);

        using var book = QsWorkbookPackage.Open(path);
        string part = book.Sheets.Single(s => s.Name == "RFQ").XmlPath;
        string Text(int row, string column) => book.Text(QsWorkbookPackage.Cell(book.Row(part, row), column));
        // The project name is expected in A3 and the currency in F9, and items start at row 15.
        Assert.Equal("Tower A", Text(3, "A"));
        Assert.Equal("EGP", Text(9, "F"));
        // Items go on consecutive rows in the order given: description in B, unit in C, quantity
        // in D.
        Assert.Equal(["PPR pipe 25 mm", "Gate valve 2 in"], new[] { Text(15, "B"), Text(16, "B") });
        Assert.Equal(["m", "No"], new[] { Text(15, "C"), Text(16, "C") });
        Assert.Equal(["120", "4"], new[] { Text(15, "D"), Text(16, "D") });
    }

    [Fact]
    public void Rfq_with_an_unresolved_item_is_refused_before_any_file_is_written()
    {
        var item = RfqItem("1.1", "PPR pipe 25 mm", "m", 120m);
        // The breakdown line keeps its id, but with BoqItemIds empty the item no longer resolves
        // to a BOQ row.
        item.BoqItemIds.Clear();
        var rfq = new RfqRecord { Reference = "RFQ-M-002", Project = "Tower A", Discipline = MepDiscipline.Mechanical, Items = [item] };

        // The exporter must throw before creating anything; an empty folder afterwards proves no
        // partial RFQ.xlsx was left.
        Assert.Throws<InvalidOperationException>(() => new QuotationTemplateExporter().ExportRfq(rfq, null, Path.Combine(folder, "RFQ.xlsx")));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Pricing_basis_is_written_beside_the_breakdown_with_the_project_packages_and_linked_to_it()
    {
        string breakdown = Workbook(Path.Combine(folder, "Breakdown.xlsx"), ["Summary", "Mechanical works breakdown"], _ => [Row(1, Shared("A1", 0))], "Breakdown");
        // The currency is given in lowercase here, and the basis shows it as "EGP" in O4.
        var project = new ProjectState { ProjectName = "Tower A", PricingCurrency = "egp" };
        project.MechanicalItems.Add(new BoqItem { Description = "PPR pipe 25 mm", Unit = "m", Quantity = 120m, Discipline = MepDiscipline.Mechanical, OverheadsRate = 0.1m, TargetProfitMarginRate = 0.15m });

        var result = PricingBasisWorkbookIntegrator.Apply(breakdown, project);

        // The basis is a separate workbook beside the breakdown, and it holds only the basis
        // sheet.
        string basis = PricingBasisWorkbookIntegrator.OutputPath(breakdown);
        Assert.Equal(PricingBasisWorkbookIntegrator.SheetName, result.SheetName);
        Assert.Equal([PricingBasisWorkbookIntegrator.SheetName], QsWorkbookPackage.ReadSheetNames(basis));
        // The basis must name Breakdown.xlsx as its owner, and Validate must accept the pair.
        PricingBasisExternalReferences.VerifyOwner(basis, "Breakdown.xlsx");
        BreakdownWorkbookArtifacts.Validate(breakdown, basis);
        // The same basis does not belong to another breakdown.
        File.Copy(breakdown, Path.Combine(folder, "Other.xlsx"));
        // The copy has identical contents but is still rejected, so the binding depends on more
        // than what the breakdown contains.
        Assert.Throws<IOException>(() => BreakdownWorkbookArtifacts.Validate(Path.Combine(folder, "Other.xlsx"), basis));
        using var book = QsWorkbookPackage.Open(basis);
        string part = book.Sheets.Single().XmlPath;
        // Splits an A1-style address into its row number and column letter to find the cell.
        string Text(string address) => book.Text(QsWorkbookPackage.Cell(book.Row(part, QsWorkbookPackage.AddressRow(address)), QsWorkbookPackage.Column(address)));
        Assert.Equal("EGP", Text("O4"));
        // Row 11 is the mechanical package, carrying the item's overheads rate (0.1) in R and its
        // profit rate (0.15) in S.
        Assert.Equal("Mechanical", Text("N11"));
        Assert.Equal("0.1", Text("R11"));
        Assert.Equal("0.15", Text("S11"));
        // Packages without items leave their input row empty.
        Assert.Equal("", Text("N12"));
    }

    [Fact]
    public async Task Company_template_analysis_fingerprints_the_workbook_and_flags_protected_sheets()
    {
        string path = Workbook(Path.Combine(folder, "Company.xlsx"), ["Breakdown"], _ =>
            [Row(1, Shared("A1", 0), Shared("B1", 1), Shared("C1", 2), Shared("D1", 3))], "Description", "Unit", "Quantity", "Final unit rate");
        // Edits sheet1.xml inside the zip. The XML is read, sheetProtection with sheet=1 is
        // inserted directly after sheetData (where the worksheet schema orders it), and the old
        // entry is replaced by a new one holding the edited XML.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("xl/worksheets/sheet1.xml")!;
            XDocument sheet;
            using (var read = entry.Open()) sheet = XDocument.Load(read);
            sheet.Root!.Element(S + "sheetData")!.AddAfterSelf(new XElement(S + "sheetProtection", new XAttribute("sheet", 1)));
            entry.Delete();
            using var write = zip.CreateEntry("xl/worksheets/sheet1.xml").Open();
            sheet.Save(write);
        }
        var analyzer = new CustomBreakdownTemplateAnalyzer(new RenriRio.Infrastructure.Workbooks.OpenXmlWorkbookProbeService());

        var check = await analyzer.AnalyzeAsync(path, "Company");

        // The analysis must warn about the protected worksheet rather than fail.
        Assert.Contains(check.Warnings, w => w.Contains("protected worksheet", StringComparison.OrdinalIgnoreCase));
        // A path ending in .xls is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => analyzer.AnalyzeAsync(Path.ChangeExtension(path, ".xls"), "Company"));
    }
    [Fact]
    public void Shipped_default_layout_templates_pass_the_exporter_checks_that_need_no_gdi32()
    {
        // As the default export uses them: a description band fills its merged B:E region, PO Number is where RemovePo
        // drops it, and no column Finalize sizes (analysis sheets take the reference's) is zero-width.
        var blocks = new QsTemplateBlocks();
        // Runs for both the English and the Arabic shipped template.
        foreach (var name in new[] { "IndustrialQs.en.xlsx", "IndustrialQs.ar.xlsx" })
        {
            using var book = QsWorkbookPackage.Resource(name);
            foreach (var (sheet, po) in new[] { ("Mechanical works breakdown", 8), ("Electrical works breakdown", 9) })
            {
                var xml = book.Xml(book.Sheets.Single(s => s.Name == sheet).XmlPath).Root!;
                xml.Element(S + "sheetData")!.Add(blocks.Copy(sheet, 10, 6));
                blocks.CopyMerges(sheet, 10, 10, 6, xml);
                // TryFill must succeed on the merged B6:E6 region copied in above.
                Assert.True(BreakdownDescriptionRegion.TryFill(book, xml, "B6:E6", "Split units"));
                QsBreakdownColumns.RemovePo(book, sheet, po);
            }
            var reference = new DynamicAnalysisStyleReference(QsWorkbookPackage.Resource("DynamicAnalysisReference.xlsx"), book);
            reference.CopySheetLayout("Mechanical Item Analysis"); reference.CopySheetLayout("Electrical Item Analysis");
            // A col element with no width attribute counts as 8.43, the usual default width, so
            // only an explicit zero or negative width fails.
            Assert.All(book.Sheets.SelectMany(s => book.Xml(s.XmlPath).Descendants(S + "col")), col => Assert.True(((double?)col.Attribute("width") ?? 8.43) > 0));
        }
    }

    [Fact]
    public void Breakdown_of_priced_items_is_written_by_the_report_exporter_and_read_back()
    {
        // The built-in option2 layout: the default one measures text through gdi32, which Linux lacks.
        var state = new ProjectState
        {
            ProjectName = "Tower A", RootFolder = folder,
            CustomBreakdownTemplate = new CustomBreakdownTemplateSelection { Authority = BreakdownPricingAuthority.RalviNoStandard, BuiltInLayout = "option2" },
            MechanicalItems =
            [
                new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "PPR pipe 25 mm", Unit = "m", Quantity = 120m, MaterialSupplyRate = 40m, InstallationLabour = 10m },
                new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Gate valve 2 in", Unit = "No", Quantity = 4m, MaterialSupplyRate = 300m },
            ],
        };
        string path = Path.Combine(folder, "Breakdown.xlsx");

        new WorkbookReportExporter().ExportBreakdown(state, path, MepDiscipline.Mechanical, includeLinkedBoqCopies: false);

        using var book = QsWorkbookPackage.Open(path);
        string part = book.Sheets.Single(sheet => sheet.Name == Template2WorkbookExporter.CostSheetName(false, true)).XmlPath;
        // Keeps only the rows whose column C reads m or No, which are the item rows. Each unit is
        // paired with AE's raw v element, read without any shared-string lookup.
        var rows = book.Xml(part).Descendants(QsWorkbookPackage.S + "row")
            .Select(row => (Unit: book.Text(QsWorkbookPackage.Cell(row, "C")), Quantity: (string?)QsWorkbookPackage.Cell(row, "AE")?.Element(QsWorkbookPackage.S + "v")))
            .Where(row => row.Unit is "m" or "No").ToList();
        Assert.Equal([("m", "120"), ("No", "4")], rows);

        // Two pipes priced by an applied analysis, one approved and one a working rate (no rate
        // evidence), recalculated as the spreadsheet does on load: the approved card still feeds its
        // rate, and the working-rate item stays in the discipline total.
        QsExportItem Analysed(string description, bool evidence)
        {
            // The item is 10 m with a supply rate of 20. The template has one fixed pipe component
            // of quantity 2, and the override prices it at 10.
            var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = description, Unit = "m", Quantity = 10m, MaterialSupplyRate = 20m };
            var template = new AnalysisTemplateVersion { TemplateId = description, TotalCell = "TOTAL",
                Components = [new("pipe", new("pipe"), "test", ComponentCostBucket.Material, "m", "pipeQ", "pipeR", "pipeC", AnalysisQuantityKind.Fixed, 2m, "")] };
            // Only the evidenced item gets an approved quote; the other keeps an empty evidence
            // map and so stays a working rate.
            var overrides = new ProjectAnalysisOverride { Rates = new() { ["pipe"] = 10m }, RateEvidence = evidence ? new() { ["pipe"] = new("Quote Q-1", "qs", DateTimeOffset.UtcNow, "EGP", "m", true) } : [] };
            var instance = new ProjectAnalysisInstance { TemplateSnapshot = template, Discipline = MepDiscipline.Mechanical, SourceBoqIds = [item.Id], Overrides = overrides };
            item.QsAppliedCosts = new(instance.Id, null, false);
            return new QsExportItem(item, new AnalysisMatch(item.Id, AnalysisMatchState.AutomaticAccepted, description, "", "", "", []),
                new QsExportAnalysis(instance, template, QsAnalysisCalculator.Calculate(template, overrides), description));
        }
        QsExportItem[] analysed = [Analysed("PPR pipe 25 mm", true), Analysed("PPR pipe 32 mm", false)];
        var project = new ProjectState { ProjectName = "Tower A", RootFolder = folder, PricingCurrency = "EGP", MechanicalItems = [.. analysed.Select(i => i.Item)] };
        string analysedPath = Path.Combine(folder, "Analysed.xlsx");
        new Template2WorkbookExporter(new QsExportPlan(project, [.. analysed], [.. analysed.Select(i => i.Analysis)])).Export(analysedPath);
        using var stream = File.OpenRead(analysedPath);
        // NPOI's evaluator computes each cell from its formula, much as a spreadsheet recalculates
        // on load, instead of trusting any value stored in the file.
        var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(stream);
        var evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
        double Recalculated(string sheet, string address)
        {
            var at = new NPOI.SS.Util.CellReference(address);
            // A missing row or cell throws, so these addresses must exist in the written sheets.
            return evaluator.Evaluate(workbook.GetSheet(sheet).GetRow(at.Row).GetCell(at.Col)).NumberValue;
        }
        Assert.Equal(36, Recalculated("Mechanical Cost", "D9"));
        Assert.Equal(720, Recalculated("Cost Summary", "F10"));
    }

    [Fact]
    public void Original_boq_copy_keeps_item_numbers_and_codes_as_text_and_numbers_as_numbers()
    {
        // Row 2 holds the shared strings "1.10" and "007" and the number 12.5 in C2.
        string source = Workbook(Path.Combine(folder, "Tender.xlsx"), ["BOQ"], _ =>
            [Row(1, Shared("A1", 0), Shared("B1", 1)), Row(2, Shared("A2", 2), Shared("B2", 3), new XElement(S + "c", new XAttribute("r", "C2"), new XElement(S + "v", "12.5")))],
            "Item", "Code", "1.10", "007");
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, SourceOccurrences = [new SourceOccurrence(source, "Tender.xlsx", "BOQ", 2, 12.5m, "1.10")] };

        // An empty numbering map is passed, and one source sheet must yield exactly one copy.
        var copy = Assert.Single(OriginalBoqSheetBuilder.Build(new ProjectState { MechanicalItems = [item] }, new Dictionary<MepDiscipline, IReadOnlyDictionary<Guid, int>>()).Sheets);

        // "1.10" and "007" stay text, because as numbers they would become 1.1 and 7. C2 stays
        // numeric as the decimal 12.5.
        Assert.Equal(new object?[] { "1.10", "007", 12.5m }, copy.Sheet.Rows[1].Select(cell => cell.Value));
    }
}
