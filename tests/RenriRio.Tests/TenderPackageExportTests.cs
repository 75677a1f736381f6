/*
 * Builds raw OpenXML workbooks by hand and drives the tender-package export chain over them.
 * CompanyBoqTabEmbedder copies source BOQ tabs into a company template. PackageJobService takes a
 * dropped folder through scan, deep review and export. FullTenderPackageExporter writes the full
 * folder set, and LinkedExportGenerators, SourcePreservingBoqLinker and LinkedExportMapping
 * regenerate priced copies and map source rows to breakdown cells. Most assertions read the
 * written XML, checking that rate cells hold formulas pointing at their item's breakdown cell.
 * XDG_DATA_HOME is process-wide, so each instance redirects it into its folder and Dispose
 * restores it, with the collection run without parallelization.
 */
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Packaging;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.LocalBridge;
using Xunit;

namespace RenriRio.Tests;

/// <summary>The exporter keeps checkpoints and job folders under the user's data folder; these tests point it at a temp folder, so they run alone.</summary>
[CollectionDefinition(nameof(TenderPackageExportTests), DisableParallelization = true)]
public sealed class TenderPackageExportCollection;

[Collection(nameof(TenderPackageExportTests))]
public sealed class TenderPackageExportTests : IDisposable
{
    /// <summary>
    /// S and R are taken from QsWorkbookPackage so the built XML uses the same spreadsheet and
    /// relationship namespaces the package reader queries. P and C are the package-level
    /// relationship and content-type namespaces for the _rels parts and [Content_Types].xml.
    /// </summary>
    static readonly XNamespace S = QsWorkbookPackage.S, R = QsWorkbookPackage.R;
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    readonly string folder = Directory.CreateTempSubdirectory("renririo-package-").FullName;

    /// <summary>
    /// Holds the value from before the test, possibly null; setting null in Dispose removes the
    /// variable again.
    /// </summary>
    readonly string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// Set in the constructor so the exporter's checkpoints and job folders land under folder/data
    /// and are deleted with it.
    /// </summary>
    public TenderPackageExportTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Directory.Delete(folder, true);
    }

    /// <summary>An xlsx with the given sheets (rows as cells), shared strings, two cell styles and a calc chain.</summary>
    static string Workbook(string path, (string Name, XElement[] Rows)[] sheets, params string[] shared)
    {
        // Parts are built in memory and only written by Save. The relationships start with the
        // fixed ids rIdStrings and rIdChain, so the numbered sheet ids never clash with them.
        var book = QsWorkbookPackage.Create();
        var types = new XElement(C + "Types",
            new XElement(C + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(C + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")));
        var relationships = new XElement(P + "Relationships",
            new XElement(P + "Relationship", new XAttribute("Id", "rIdStrings"), new XAttribute("Type", R.NamespaceName + "/sharedStrings"), new XAttribute("Target", "sharedStrings.xml")),
            new XElement(P + "Relationship", new XAttribute("Id", "rIdChain"), new XAttribute("Type", R.NamespaceName + "/calcChain"), new XAttribute("Target", "calcChain.xml")));
        var list = new XElement(S + "sheets");
        for (int index = 0; index < sheets.Length; index++)
        {
            // Sheet n, counted from 1, gets id rIdn and part worksheets/sheetn.xml, so the third
            // sheet is rId3 at xl/worksheets/sheet3.xml.
            string id = "rId" + (index + 1), part = $"worksheets/sheet{index + 1}.xml";
            list.Add(new XElement(S + "sheet", new XAttribute("name", sheets[index].Name), new XAttribute("sheetId", index + 1), new XAttribute(R + "id", id)));
            relationships.Add(new XElement(P + "Relationship", new XAttribute("Id", id), new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", part)));
            // Each worksheet needs its own Override, because the xml Default only gives the
            // generic application/xml type.
            types.Add(new XElement(C + "Override", new XAttribute("PartName", "/xl/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
            book.AddXml("xl/" + part, new XDocument(new XElement(S + "worksheet", new XElement(S + "sheetData", sheets[index].Rows))));
        }
        types.Add(new XElement(C + "Override", new XAttribute("PartName", "/xl/calcChain.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.calcChain+xml")));
        book.AddXml("[Content_Types].xml", new XDocument(types));
        book.AddXml("_rels/.rels", new XDocument(new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))));
        // The r prefix is declared on the root so the sheets' r:id attributes use it.
        book.AddXml("xl/workbook.xml", new XDocument(new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), list, new XElement(S + "calcPr"))));
        book.AddXml("xl/_rels/workbook.xml.rels", new XDocument(relationships));
        // cellXfs holds two formats, style indexes 0 and 1, which is what a Shared cell with style
        // 1 points at. When a source sheet is copied into a template, its styles have to be
        // renumbered after these.
        book.AddXml("xl/styles.xml", new XDocument(new XElement(S + "styleSheet",
            new XElement(S + "fonts", new XElement(S + "font")), new XElement(S + "fills", new XElement(S + "fill")), new XElement(S + "borders", new XElement(S + "border")),
            new XElement(S + "cellStyleXfs", new XElement(S + "xf")), new XElement(S + "cellXfs", new XElement(S + "xf"), new XElement(S + "xf", new XAttribute("fontId", 0))))));
        // Shared strings are indexed by their position in the params list, the number a Shared
        // cell stores in v.
        book.AddXml("xl/sharedStrings.xml", new XDocument(new XElement(S + "sst", shared.Select(text => new XElement(S + "si", new XElement(S + "t", text))))));
        // Every fixture carries an empty calc chain part, so a test can check whether an export
        // keeps or removes it.
        book.AddXml("xl/calcChain.xml", new XDocument(new XElement(S + "calcChain")));
        book.Save(path);
        return path;
    }

    static XElement Row(int number, params XElement[] cells) => new(S + "row", new XAttribute("r", number), cells);
    /// <summary>
    /// Inline-string cell: the text is stored in the cell itself, with no shared-string lookup.
    /// </summary>
    static XElement Text(string address, string text) => new(S + "c", new XAttribute("r", address), new XAttribute("t", "inlineStr"), new XElement(S + "is", new XElement(S + "t", text)));
    /// <summary>
    /// Shared-string cell: v holds the index into the shared list and s the cellXfs index.
    /// </summary>
    static XElement Shared(string address, int index, int style = 0) => new(S + "c", new XAttribute("r", address), new XAttribute("s", style), new XAttribute("t", "s"), new XElement(S + "v", index));
    static XElement Number(string address, decimal value) => new(S + "c", new XAttribute("r", address), new XElement(S + "v", value));
    /// <summary>
    /// Formula cells carry a cached value of 0, as an unrecalculated workbook would.
    /// </summary>
    static XElement Formula(string address, string formula) => new(S + "c", new XAttribute("r", address), new XElement(S + "f", formula), new XElement(S + "v", 0));

    /// <summary>
    /// Looks the cell up by its A1 address in the named sheet's XML. It returns null if the cell is
    /// absent and throws if the sheet name or the address occurs more than once.
    /// </summary>
    static XElement? Cell(QsWorkbookPackage book, string sheet, string address)
        => book.Xml(book.Sheets.Single(s => s.Name == sheet).XmlPath).Descendants(S + "c").SingleOrDefault(c => (string?)c.Attribute("r") == address);

    /// <summary>
    /// One source occurrence on sheet BOQ at the given row. The rate, amount and quantity columns
    /// 5, 6 and 4 line up with the fixtures' Rate in E, Amount in F and Qty in D.
    /// </summary>
    static BoqItem Item(MepDiscipline discipline, string file, int row) => new()
    {
        Discipline = discipline,
        Description = "Line " + row,
        SourceOccurrences = [new SourceOccurrence(file, Path.GetFileName(file), "BOQ", row, 4, row.ToString(), SourceRateColumn: 5, SourceAmountColumn: 6, SourceQuantityColumn: 4)],
    };

    [Fact]
    public void Company_template_gets_the_source_boq_tab_linked_and_loses_the_old_project_tab()
    {
        // Summary C4 points at the Old Villa BOQ tab, a leftover from an older project that the
        // export must remove and re-point. Breakdown F5 holds the 1250 rate the links target, and
        // Cover is a plain tab that must survive.
        string template = Workbook(Path.Combine(folder, "Company Breakdown.xlsx"),
        [
            ("Summary", [Row(1, Text("A1", "Project"), Text("B1", "Old tower")), Row(3, Text("A3", "Work"), Text("B3", "Building"), Text("C3", "Amount")),
                Row(4, Text("A4", "Mechanical works"), Text("B4", "Old Villa BOQ"), Formula("C4", "'Old Villa BOQ'!F3")),
                Row(5, Text("A5", "Total Mechanical"), Formula("C5", "SUM(C4:C4)"))]),
            ("Breakdown", [Row(5, Text("A5", "Split unit"), Number("F5", 1250m))]),
            ("Old Villa BOQ", [Row(1, Text("A1", "Item"), Text("B1", "Description"), Text("C1", "Unit"), Text("D1", "Qty"), Text("E1", "Rate"), Text("F1", "Amount")),
                Row(3, Text("A3", "1"), Text("B3", "Old pump"), Number("D3", 2), Number("E3", 90), Formula("F3", "D3*E3"))]),
            ("Cover", [Row(1, Text("A1", "Tender"))]),
        ]);
        // The source BOQ stores its text as shared strings, with zero rates and D*E amount
        // formulas; the copied tab takes the file name without its extension.
        string source = Workbook(Path.Combine(folder, "Villa 7 BOQ.xlsx"),
        [
            ("BOQ", [Row(1, Shared("A1", 0), Shared("B1", 1), Shared("C1", 2), Shared("D1", 3), Shared("E1", 4), Shared("F1", 5)),
                Row(2, Number("A2", 1), Shared("B2", 6, 1), Number("D2", 4), Number("E2", 0), Formula("F2", "D2*E2")),
                Row(3, Number("A3", 2), Shared("B3", 7), Number("D3", 10), Number("E3", 0), Formula("F3", "D3*E3")),
                Row(4, Number("A4", 3), Shared("B4", 8), Number("D4", 2), Number("E4", 0), Formula("F4", "D4*E4"))]),
        ], "Item", "Description", "Unit", "Qty", "Rate", "Amount", "Split AC unit", "Copper pipe", "Cable tray");
        // Row 2 is linked correctly and row 3 is claimed by two items. Row 4 belongs to an
        // electrical item whose target is mechanical.
        var linked = Item(MepDiscipline.Mechanical, source, 2);
        var wrongDiscipline = Item(MepDiscipline.Electrical, source, 4);
        var project = new ProjectState
        {
            ProjectName = "Palm Villas", RootFolder = folder,
            // Two items claiming row 3 leave it unlinked.
            MechanicalItems = [linked, Item(MepDiscipline.Mechanical, source, 3), Item(MepDiscipline.Mechanical, source, 3)],
            ElectricalItems = [wrongDiscipline],
        };
        // Both targets are Breakdown!F5 for mechanical work; only linked has the matching
        // discipline.
        var targets = new Dictionary<Guid, CustomTemplateRateTarget>
        {
            [linked.Id] = new("Breakdown", "F5", MepDiscipline.Mechanical, 1250m),
            [wrongDiscipline.Id] = new("Breakdown", "F5", MepDiscipline.Mechanical, 1250m),
        };

        var result = CompanyBoqTabEmbedder.Append(template, project, [source], targets, CancellationToken.None);

        Assert.Equal((1, 1, 1), (result.SourceWorkbooks, result.CopiedBoqTabs, result.OldProjectTabsRemoved));
        // Rows 2 to 4 are expected, giving 3. Only row 2 is written, row 3 is missing because it
        // is claimed twice, and row 4 is refused for discipline. No target is broken, since
        // Breakdown!F5 exists.
        Assert.Equal((3, 1, 1, 1, 0), (result.ExpectedRateLinks, result.WrittenRateLinks, result.MissingLinks, result.WrongDisciplineLinks, result.BrokenTargets));
        Assert.Equal(["Villa 7 BOQ"], result.ExportedSheetNames);
        using var book = QsWorkbookPackage.Open(template);
        // The old project tab is gone and the copied tab is added after the remaining sheets.
        Assert.Equal(["Summary", "Breakdown", "Cover", "Villa 7 BOQ"], book.Sheets.Select(s => s.Name));
        // The linked rate becomes an absolute reference inside the same workbook, and its cached
        // value is the target's 1250.
        Assert.Equal("'Breakdown'!$F$5", Cell(book, "Villa 7 BOQ", "E2")!.Element(S + "f")!.Value);
        Assert.Equal("1250", Cell(book, "Villa 7 BOQ", "E2")!.Element(S + "v")!.Value);
        // Rows 3 and 4 get no formula and keep their own values.
        Assert.Null(Cell(book, "Villa 7 BOQ", "E3")!.Element(S + "f"));
        Assert.Null(Cell(book, "Villa 7 BOQ", "E4")!.Element(S + "f"));
        // Shared strings become inline text; the source's second cell style is appended after the template's two.
        Assert.Equal("Split AC unit", book.Text(Cell(book, "Villa 7 BOQ", "B2")!));
        Assert.Equal("3", (string?)Cell(book, "Villa 7 BOQ", "B2")!.Attribute("s"));
        // The project name replaces the old one in B1, and the building cell B4 now names the
        // copied tab.
        Assert.Equal("Palm Villas", book.Text(Cell(book, "Summary", "B1")!));
        Assert.Equal("Villa 7 BOQ", book.Text(Cell(book, "Summary", "B4")!));
        // The summary line that pointed at the old tab now sums the new tab's amount column, over
        // linked row 2 only. The total line's formula is left as it was.
        Assert.Equal("SUM('Villa 7 BOQ'!$F$2:$F$2)", Cell(book, "Summary", "C4")!.Element(S + "f")!.Value);
        Assert.Equal("SUM(C4:C4)", Cell(book, "Summary", "C5")!.Element(S + "f")!.Value);
        // The calc chain part is removed from the package once formulas have changed.
        Assert.False(book.HasPart("xl/calcChain.xml"));
    }

    /// <summary>A small mechanical BOQ as a client issues it: a header row and three priced-to-be lines.</summary>
    string Boq(string directory)
    {
        // The header is on row 3, followed by three lines on rows 4 to 6, each with a zero rate
        // and a D*E amount. The later rate-link loops check exactly these three rows.
        Directory.CreateDirectory(directory);
        return Workbook(Path.Combine(directory, "Mechanical BOQ.xlsx"),
        [
            ("Mechanical BOQ", [Row(3, Text("A3", "Item"), Text("B3", "Description"), Text("C3", "Unit"), Text("D3", "Qty"), Text("E3", "Rate"), Text("F3", "Amount")),
                Row(4, Text("A4", "1"), Text("B4", "Supply and install ducted split air conditioning unit 24000 BTU"), Text("C4", "nr"), Number("D4", 4), Number("E4", 0), Formula("F4", "D4*E4")),
                Row(5, Text("A5", "2"), Text("B5", "Supply and install insulated copper refrigerant pipe 1/2 inch"), Text("C5", "m"), Number("D5", 60), Number("E5", 0), Formula("F5", "D5*E5")),
                Row(6, Text("A6", "3"), Text("B6", "Supply and install PPR water supply pipe 25 mm PN20"), Text("C6", "m"), Number("D6", 120), Number("E6", 0), Formula("F6", "D6*E6"))]),
        ]);
    }

    /// <summary>The dropped folder taken through the package job's quick and deep review, as QuickDrop runs it.</summary>
    async Task<JobRecord> ReviewedJob(PackageJobService service)
    {
        // The dropped folder holds only the BOQ, so the scan finds one source file.
        string source = Path.Combine(folder, "Palm Villas");
        Boq(source);
        var job = new JobRecord { Action = "export", Command = "scan", Source = source, OutputParent = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName };
        await service.ExecuteAsync(job, CancellationToken.None);
        // A scan alone stops at QuickReview. The same job record is then reused with the
        // deep-review command, so scan must run before deep-review.
        Assert.Equal(("QuickReview", 1), (job.Status, job.TotalRows));
        job.Command = "deep-review";
        await service.ExecuteAsync(job, CancellationToken.None);
        return job;
    }

    // The default breakdown layout measures text through gdi32 (QsWorkbookLayout), which Linux lacks;
    // the built-in option2 layout writes the same package without it.
    static CustomBreakdownTemplateSelection Option2() => new() { Authority = BreakdownPricingAuthority.RalviNoStandard, BuiltInLayout = "option2" };

    [Fact]
    public async Task Package_job_reviews_a_dropped_folder_and_exports_its_tender_package()
    {
        var service = new PackageJobService();
        var job = await ReviewedJob(service);
        // After deep review the job is in Preview, with one mechanical source and
        // DeepReviewCompleted set.
        Assert.Equal(("Preview", 1, true), (job.Status, job.Mechanical, job.DeepReviewCompleted));
        var state = await SqliteProjectRepository.ReadSnapshotAsync(job.ProjectPath, CancellationToken.None);
        // The saved snapshot holds one item per BOQ line.
        Assert.Equal(3, state.MechanicalItems.Count);
        state.CustomBreakdownTemplate = Option2();
        // The job only carries ProjectPath, so the layout choice has to be written into the saved
        // snapshot for the export to use it.
        await SqliteProjectRepository.WriteSnapshotAsync(state, job.ProjectPath, CancellationToken.None);

        job.Command = "export";
        // Export is refused with InvalidOperationException until ReviewConfirmed is set; the same
        // call then succeeds.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExecuteAsync(job, CancellationToken.None));
        job.ReviewConfirmed = true;
        await service.ExecuteAsync(job, CancellationToken.None);

        Assert.Equal("ExportComplete", job.Status);
        // The priced copy keeps the source file name inside the 06 folder.
        Assert.True(File.Exists(Path.Combine(job.OutputPath, "06 - Priced BOQs", "Mechanical BOQ.xlsx")));
        // The job detail opens with the source-file and linked-row counts: one file, three rows.
        Assert.StartsWith("1 source files · 3 linked BOQ rows", job.Detail);
    }

    [Fact]
    public async Task Full_tender_package_is_exported_as_the_app_exports_it()
    {
        var job = await ReviewedJob(new PackageJobService());
        var state = await SqliteProjectRepository.ReadSnapshotAsync(job.ProjectPath, CancellationToken.None);
        state.CustomBreakdownTemplate = Option2();
        // Two drawings and a specification beside the BOQ; in the package plan the specification is
        // renamed and one drawing removed.
        foreach (var (directory, name) in new[] { ("Mechanical Drawings", "HVAC layout.dwg"), ("Mechanical Drawings", "Plumbing layout.dwg"), ("Specifications", "HVAC specification.pdf") })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(job.Source, directory)).FullName, name), "x");
        // The package plan is projected from the files now in the workspace, so it must run after
        // the drawings and the specification are written. Rename and Remove then edit entries by
        // their Id.
        state.ExportPackage = PackageStagingService.Project(state.ExportPackage, (await ExportWorkspaceInventory.ReadAsync(state, CancellationToken.None)).Files);
        RenriRio.Core.UseCases.ExportPackageEditing.Rename(state.ExportPackage, state.ExportPackage.Entries.Single(e => e.Name == "HVAC specification.pdf").Id, "M-01 specification.pdf");
        RenriRio.Core.UseCases.ExportPackageEditing.Remove(state.ExportPackage, [state.ExportPackage.Entries.Single(e => e.Name == "HVAC layout.dwg").Id]);
        // A metered export carries its commit marker; the evidence travels inside the package.
        string evidence = Path.Combine(folder, "evidence");
        state.PendingCommercialExportCommitMarker = "local-commit-1";
        state.PendingCommercialEvidenceRoot = evidence;
        var exporter = new FullTenderPackageExporter(new WorkbookReportExporter(), new QuotationTemplateExporter(), new OpenXmlWorkbookProbeService(), null);
        // The prepared plan is built from state, so every edit above must come before this call.
        var prepared = await QsExportPlan.PrepareTenderAsync(state, CancellationToken.None);

        var result = await exporter.ExportPreparedAsync(prepared, job.OutputParent, new Progress<TenderPackageProgress>(), CancellationToken.None);

        // The package folder name is the project name followed by an en dash and MEP Full Package.
        Assert.Equal("Palm Villas – MEP Full Package", Path.GetFileName(result.PackageFolder));
        Assert.Equal(["01 - Original BOQs", "02 - Price Breakdown", "03 - Drawings & Specs", "04 - Vendors & Quotations", "05 - Quantity Surveys", "06 - Priced BOQs"],
            Directory.GetDirectories(result.PackageFolder).Select(Path.GetFileName).Order());
        // The original BOQ is copied byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(job.Source, "Mechanical BOQ.xlsx")), File.ReadAllBytes(Path.Combine(result.PackageFolder, "01 - Original BOQs", "Mechanical BOQ.xlsx")));
        // The search is recursive, so subfolders count, yet only the kept drawing and the renamed
        // specification are present.
        Assert.Equal(["M-01 specification.pdf", "Plumbing layout.dwg"], Directory.GetFiles(Path.Combine(result.PackageFolder, "03 - Drawings & Specs"), "*", SearchOption.AllDirectories).Select(Path.GetFileName).Order());
        Assert.Equal(3, result.LinkedBoqRows);
        // Each priced BOQ rate cell points at the breakdown cell that holds its item's final rate.
        var breakdownCells = result.OutputCells[Path.GetRelativePath(result.PackageFolder, result.BreakdownWorkbook)];
        using var priced = QsWorkbookPackage.Open(Path.Combine(result.PackageFolder, "06 - Priced BOQs", "Mechanical BOQ.xlsx"));
        foreach (var row in new[] { 4, 5, 6 })
        {
            var target = breakdownCells.Single(cell => cell.SourceRow == row);
            // Splits an address such as D12 into column D and row 12, so the expected absolute
            // reference $D$12 can be built.
            string column = new(target.OutputCell.TakeWhile(char.IsLetter).ToArray()), number = target.OutputCell[column.Length..];
            // The [1] prefix is an external-workbook index, because the priced BOQ is a separate
            // file from the breakdown it points at.
            Assert.Equal($"'[1]{target.OutputSheet}'!${column}${number}", Cell(priced, "Mechanical BOQ", "E" + row)!.Element(S + "f")!.Value);
        }
        // The commit marker set on the state is found in the package's evidence file, and one file
        // lands in the evidence root.
        Assert.Contains("local-commit-1", File.ReadAllText(Path.Combine(result.PackageFolder, ExportCommitEvidence.FileName)));
        Assert.Single(Directory.GetFiles(evidence));
    }

    [Fact]
    public async Task Company_template_package_carries_the_source_boq_tabs_linked_to_the_company_rates()
    {
        var job = await ReviewedJob(new PackageJobService());
        var state = await SqliteProjectRepository.ReadSnapshotAsync(job.ProjectPath, CancellationToken.None);
        // A company template with one priced sheet, its header on row 2 and an old line on row 3.
        string template = Workbook(Path.Combine(folder, "Company.xlsx"),
        [
            ("Mechanical Works", [Row(1, Text("A1", "Mechanical works")),
                Row(2, Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Qty"), Text("E2", "Unit Rate"), Text("F2", "Amount")),
                Row(3, Text("B3", "Old pipe"), Text("C3", "m"), Number("D3", 10), Number("E3", 5), Formula("F3", "D3*E3"))]),
        ]);
        var probe = new OpenXmlWorkbookProbeService();
        // Templates are stored under folder/app. Import analyzes the workbook, and placement sets
        // state.CustomBreakdownTemplate, which the next step relies on.
        var templates = new CustomBreakdownTemplateService(Path.Combine(folder, "app"), new CustomBreakdownTemplateAnalyzer(probe));
        var imported = await templates.ImportAsync(template);
        await templates.PreparePlacementAsync(imported.Template.Id, state);
        state.CustomBreakdownTemplate!.Authority = BreakdownPricingAuthority.TemplateAuthoritativePricing;
        var exporter = new FullTenderPackageExporter(new WorkbookReportExporter(), new QuotationTemplateExporter(), probe, templates);

        // ExportAsync is called with the state, unlike the prepared-plan call in the previous
        // test.
        var result = await exporter.ExportAsync(state, job.OutputParent);

        // The embedder's counts are reported only in a warning string, and all three BOQ rows are
        // expected to link with none broken.
        Assert.Contains(result.Warnings, warning => warning.Contains("copied-tabs=1; expected-links=3; written-links=3; missing=0; broken-targets=0", StringComparison.Ordinal));
        // The source BOQ now stands as a tab of the company breakdown, each rate pointing at its item's company rate cell.
        var rates = result.OutputCells[Path.GetRelativePath(result.PackageFolder, result.BreakdownWorkbook)];
        using var book = QsWorkbookPackage.Open(result.BreakdownWorkbook);
        // The copied tab is named BOQ followed by the source file name; the Where filter ignores
        // any other sheets the exporter adds.
        Assert.Equal(["Mechanical Works", "BOQ Mechanical BOQ"], book.Sheets.Select(sheet => sheet.Name).Where(name => name is "Mechanical Works" or "BOQ Mechanical BOQ"));
        foreach (var row in new[] { 4, 5, 6 })
        {
            var target = rates.Single(cell => cell.SourceRow == row);
            string column = new(target.OutputCell.TakeWhile(char.IsLetter).ToArray());
            // No [1] prefix here, because the links stay inside the breakdown workbook itself.
            Assert.Equal($"'{target.OutputSheet}'!${column}${target.OutputCell[column.Length..]}", Cell(book, "BOQ Mechanical BOQ", "E" + row)!.Element(S + "f")!.Value);
        }
    }

    [Fact]
    public async Task Linked_priced_boqs_are_regenerated_and_unverified_generators_refused()
    {
        var job = await ReviewedJob(new PackageJobService());
        var state = await SqliteProjectRepository.ReadSnapshotAsync(job.ProjectPath, CancellationToken.None);
        var exporter = new FullTenderPackageExporter(new WorkbookReportExporter(), new QuotationTemplateExporter(), new OpenXmlWorkbookProbeService(), null);
        // SettingsJson carries the project's current template selection serialized as JSON; the
        // PricedBoqs kind selects the priced-BOQ generator.
        var package = new LinkedExportPackage { ProjectId = state.ProjectId, Kind = "PricedBoqs", SettingsJson = System.Text.Json.JsonSerializer.Serialize(state.CustomBreakdownTemplate) };
        string directory = Directory.CreateDirectory(Path.Combine(folder, "linked")).FullName;

        var output = await LinkedExportGenerators.GenerateAsync(state, package, directory, exporter, new WorkbookReportExporter(), CancellationToken.None);

        // Sources is keyed by file name, and the one BOQ gives one entry.
        Assert.Equal(["Mechanical BOQ.xlsx"], output.Sources.Keys);
        using (var priced = QsWorkbookPackage.Open(Path.Combine(output.Folder, "Mechanical BOQ.xlsx")))
        {
            // The priced copy carries its own Mechanical Breakdown sheet, so each of rows 4 to 6
            // links to a sheet in the same file.
            Assert.Contains("Mechanical Breakdown", priced.Sheets.Select(sheet => sheet.Name));
            Assert.All(new[] { "E4", "E5", "E6" }, address => Assert.StartsWith("'Mechanical Breakdown'!$", Cell(priced, "Mechanical BOQ", address)!.Element(S + "f")!.Value));
        }
        // A standalone breakdown refuses company-cell pricing, a company breakdown needs its template, and unknown kinds have no generator.
        var companyCell = new CustomBreakdownTemplateSelection { Authority = BreakdownPricingAuthority.TemplateAuthoritativePricing };
        // Each tuple is a kind, its settings, and a fragment the refusal message must contain.
        foreach (var (kind, settings, reason) in new[] { ("Breakdown", companyCell, "standalone"), ("CompanyBreakdown", new CustomBreakdownTemplateSelection(), "unavailable"), ("Drawings", new CustomBreakdownTemplateSelection(), "No verified") })
        {
            var refused = new LinkedExportPackage { Kind = kind, PrimaryFile = "Breakdown.xlsx", SettingsJson = System.Text.Json.JsonSerializer.Serialize(settings) };
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => LinkedExportGenerators.GenerateAsync(state, refused, directory, exporter, new WorkbookReportExporter(), CancellationToken.None));
            Assert.Contains(reason, failure.Message);
        }
    }

    // Regenerating or repairing one priced copy in a project with two BOQs rewrites that copy alone.
    [Fact]
    public void One_priced_boq_copy_is_regenerated_and_repaired_alone()
    {
        // Two identical BOQs in folders A and B, so only the path tells them apart.
        string first = Boq(Path.Combine(folder, "A")), second = Boq(Path.Combine(folder, "B")), output = Path.Combine(folder, "priced");
        // Each item claims row 6, the PPR pipe line, on sheet Mechanical BOQ of its own file. The
        // with-expression replaces only the sheet name of the occurrence.
        BoqItem Line(string file) { var item = Item(MepDiscipline.Mechanical, file, 6); item.Description = "Supply and install PPR water supply pipe 25 mm PN20"; item.SourceOccurrences[0] = item.SourceOccurrences[0] with { SourceSheet = "Mechanical BOQ" }; return item; }
        var state = new ProjectState { ProjectName = "Palm Villas", RootFolder = folder, MechanicalItems = [Line(first), Line(second)] };
        // Every item links to Mechanical Cost D9 with rate 10, the one cell the breakdown workbook
        // below holds.
        var targets = state.MechanicalItems.ToDictionary(item => item.Id, _ => new BreakdownRateTarget("Mechanical Cost", 9, "D9", MepDiscipline.Mechanical, 10m));
        string breakdown = Workbook(Path.Combine(folder, "Breakdown.xlsx"), [("Mechanical Cost", [Row(9, Number("D9", 10m))])]), regenerated = Path.Combine(folder, "again", "A.xlsx"), repaired = Path.Combine(folder, "repair", "B.xlsx");
        var exported = SourcePreservingBoqLinker.ExportExternalLinkedCopies(state, [first, second], output, folder, breakdown, targets);

        // RegenerateCopy writes only the named source to the given path and reports that single
        // file.
        Assert.Equal([regenerated], exported.RegenerateCopy!(first, regenerated).Files);
        // With a repair pair given, only that source and output pair appears in SourceCopies.
        var repair = SourcePreservingBoqLinker.ExportExternalLinkedCopies(state, [first, second], output, folder, breakdown, targets, repair: (second, repaired));
        Assert.Equal([(second, repaired)], repair.SourceCopies.Select(pair => (pair.Key, pair.Value)));
        using var copy = QsWorkbookPackage.Open(repaired);
        // The repaired copy links externally, through [1], to the breakdown's Mechanical Cost
        // sheet.
        Assert.StartsWith("'[1]Mechanical Cost'!", Cell(copy, "Mechanical BOQ", "E6")!.Element(S + "f")!.Value);
    }

    [Fact]
    public void Linked_breakdown_cells_map_every_source_row_and_drop_unknown_items()
    {
        // The same item occurs at rows 7 and 9 of one file. The manual item has no source
        // occurrence at all.
        var piped = Item(MepDiscipline.Mechanical, "/boq/a.xlsx", 7);
        piped.SourceOccurrences.Add(piped.SourceOccurrences[0] with { SourceRow = 9 });
        var manual = new BoqItem { Discipline = MepDiscipline.Electrical, Description = "Manual line" };
        var state = new ProjectState { MechanicalItems = [piped], ElectricalItems = [manual] };
        // The third key belongs to no item in the project.
        var targets = new Dictionary<Guid, BreakdownRateTarget>
        {
            [piped.Id] = new("Mechanical Cost", 12, "D12", MepDiscipline.Mechanical, 10m),
            [manual.Id] = new("Electrical Cost", 5, "D5", MepDiscipline.Electrical, 3m),
            [Guid.NewGuid()] = new("Mechanical Cost", 20, "D20", MepDiscipline.Mechanical, 1m),
        };

        var cells = LinkedExportMapping.Breakdown(state, targets);

        // Each occurrence yields its own cell with the item's target cell, in item order. An item
        // without occurrences yields one cell at row 0, and the unknown key yields none.
        Assert.Equal([(piped.Id, 7, "D12"), (piped.Id, 9, "D12"), (manual.Id, 0, "D5")], cells.Select(cell => (cell.ItemId, cell.SourceRow, cell.OutputCell)));
        // The manual item's cell has an empty SourcePath, since it has no source file.
        Assert.Equal("", cells[2].SourcePath);
    }
}
