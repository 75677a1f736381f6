/*
 * Checks how project documents are found and classified for export, and how quantity survey
 * packages are written as workbooks. The resolver tests lay out files under a temp project root,
 * run ProjectDocumentResolver over a ProjectState, and inspect both its result and the registry it
 * leaves in the state. The export tests build packages from Row and check file names, sheet names,
 * cell text and refused inputs, including that no temporary files remain in the destination.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Workbooks;
using Xunit;

namespace RenriRio.Tests;

public sealed class ExportDocumentsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder; Dispose deletes
    /// it with everything in it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("renririo-docs-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Writes text to a path under root, creating any missing folders first, and returns the full
    /// path. The name hides System.IO.File inside this class, hence the qualified call below.
    /// </summary>
    string File(string relative, string text = "x")
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    ProjectState Project() => new() { ProjectName = "Tower A", OriginalProjectRoot = root };

    /// <summary>
    /// Shared by every Row call across tests. Interlocked gives each occurrence a distinct row
    /// number even if calls overlap, starting at 11.
    /// </summary>
    static int sourceRow = 10;

    /// <summary>
    /// The package string fills two fields of the row, and the single source occurrence carries the
    /// row's quantity and code.
    /// </summary>
    static QuantitySurveyRow Row(string package, string code, MepDiscipline discipline, decimal quantity) =>
        new(Guid.NewGuid(), package, package, code, "Supply and install " + code, "m", quantity,
            [new SourceOccurrence("BOQ.xlsx", "BOQ.xlsx", "Sheet1", Interlocked.Increment(ref sourceRow), quantity, code)]) { Discipline = discipline };

    [Fact]
    public async Task Resolving_a_project_keeps_MEP_drawings_specs_and_linked_quotations_and_excludes_civil_paths()
    {
        string drawing = File("Mechanical Drawings/HVAC layout.dwg");
        string spec = File("Electrical/Specifications/lighting specification.xls");
        string civil = File("Architectural/plan.dwg");
        string quote = File("Suppliers/offer 17.xls");
        var state = Project();
        state.SupplierQuotations.Add(new SupplierQuotationRecord { OriginalFilePath = quote, Lines = [new SupplierQuotationLine { IsSelected = true }] });

        // The exclusion list is empty, so only the resolver's own rules decide what is dropped.
        var resolution = await new ProjectDocumentResolver(new OpenXmlWorkbookProbeService()).ResolveAsync(state, []);

        // ToDictionary throws on a repeated SourcePath, so this also checks that each document
        // appears once.
        var byPath = resolution.Documents.ToDictionary(document => document.SourcePath);
        Assert.Equal(ExportDocumentCategory.Drawing, byPath[drawing].Category);
        Assert.Equal(MepDiscipline.Mechanical, byPath[drawing].Discipline);
        // RelativePath is taken from the project root and is expected with the platform's
        // separator, as Path.Combine builds it.
        Assert.Equal(Path.Combine("Mechanical Drawings", "HVAC layout.dwg"), byPath[drawing].RelativePath);
        Assert.Equal(ExportDocumentCategory.Specification, byPath[spec].Category);
        Assert.Equal(ExportDocumentCategory.Quotation, byPath[quote].Category);
        Assert.DoesNotContain(civil, byPath.Keys);
        Assert.Contains(resolution.ExcludedDocuments, excluded => excluded.SourcePath == civil && excluded.Reason == "Excluded non-MEP path");
        // The classified documents are kept in the project's registry.
        var registered = Assert.Single(state.DocumentClassifications, entry => entry.CanonicalPath == drawing);
        Assert.Equal("Drawing", registered.Category);
        Assert.Equal(MepDiscipline.Mechanical, registered.Discipline);
        Assert.True(registered.Confidence >= .95m);
    }

    [Fact]
    public async Task A_quotation_whose_rate_was_applied_to_a_selected_item_is_resolved()
    {
        string quote = File("Suppliers/offer 17.xls");
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Chiller", SelectedForRfq = true, Supplier = "Acme" };
        var quotation = new SupplierQuotationRecord { OriginalFilePath = quote, Lines = [new SupplierQuotationLine { IsSelected = true }] };
        var state = Project();
        state.MechanicalItems.Add(item);
        state.Vendors.Add(new VendorRecord { SupplierName = "Acme" });
        state.SupplierQuotations.Add(quotation);
        state.QuotationRateApplications.Add(new QuotationRateApplication { BoqItemId = item.Id, QuotationId = quotation.Id, SupplierName = "Acme", QuotationFile = quote });

        var resolution = await new ProjectDocumentResolver(new OpenXmlWorkbookProbeService()).ResolveAsync(state, []);

        // Here the quotation is tied to a selected BOQ item through a QuotationRateApplication,
        // and it is the only document resolved.
        Assert.Equal(ExportDocumentCategory.Quotation, Assert.Single(resolution.Documents).Category);
    }

    [Fact]
    public async Task Once_the_registry_holds_documents_only_registered_paths_are_verified_again()
    {
        string drawing = File("Mechanical Drawings/HVAC layout.dwg");
        var state = Project();
        var resolver = new ProjectDocumentResolver(new OpenXmlWorkbookProbeService());
        // The first resolve fills state.DocumentClassifications with the drawing that exists at
        // that moment.
        await resolver.ResolveAsync(state, []);
        string later = File("Electrical Drawings/lighting layout.dwg");

        // The lighting drawing was written after the registry was filled, so this resolve does not
        // pick it up.
        var again = await resolver.ResolveAsync(state, []);

        Assert.Equal([drawing], again.Documents.Select(document => document.SourcePath));
        Assert.DoesNotContain(state.DocumentClassifications, entry => entry.CanonicalPath == later);
        // Excluded paths never enter the result, whatever their classification.
        var excluded = await resolver.ResolveAsync(Project(), [drawing]);
        Assert.Equal([later], excluded.Documents.Select(document => document.SourcePath));
    }

    [Fact]
    public void Quantity_survey_export_writes_one_four_sheet_workbook_per_package()
    {
        var state = Project();
        QuantitySurveyPackage pumps = new("p1", "Pumps", [Row("p1", "M-1", MepDiscipline.Mechanical, 12), Row("p1", "E-1", MepDiscipline.Electrical, 3)]);
        // Both packages are named Pumps and differ only by id, which forces a file-name collision.
        QuantitySurveyPackage other = new("p2", "Pumps", [Row("p2", "M-2", MepDiscipline.Mechanical, 5)]);

        var result = QuantitySurveyExportService.Export(state, [pumps, other], root, false, CancellationToken.None, null, false, false);

        Assert.Equal(Path.Combine(root, "Quantity Survey - Tower A"), result.Folder);
        // Packages whose names collide get their id appended, so neither workbook replaces the other.
        Assert.Equal(["Pumps [p1] - Quantity Survey.xlsx", "Pumps [p2] - Quantity Survey.xlsx"], result.Workbooks.Select(Path.GetFileName));
        var book = QsWorkbookPackage.Open(result.Workbooks[0]);
        // The two quantity sheets come first, then the two source sheets, with mechanical before
        // electrical in each pair.
        Assert.Equal(["Mechanical QS", "Electrical QS", "Mech. Sources", "Elec. Sources"], book.Sheets.Select(sheet => sheet.Name));
        // Joins the text of every cell on a sheet with | so that Contains can search the whole
        // sheet at once.
        string Texts(int sheet) => string.Join("|", book.Xml(book.Sheets[sheet].XmlPath).Descendants(QsWorkbookPackage.S + "c").Select(book.Text));
        Assert.Contains("Supply and install M-1", Texts(0));
        Assert.DoesNotContain("Supply and install E-1", Texts(0));
        Assert.Contains("Supply and install E-1", Texts(1));
        // No file matching .qs-* is left in the export folder.
        Assert.Empty(Directory.GetFiles(result.Folder, ".qs-*"));
    }

    [Fact]
    public void Quantity_survey_export_refuses_bad_destinations_and_crossed_packages()
    {
        var state = Project();
        QuantitySurveyPackage package = new("p1", "Pumps", [Row("p1", "M-1", MepDiscipline.Mechanical, 12)]);
        // Both a missing folder and a relative path are refused with DirectoryNotFoundException.
        Assert.Throws<DirectoryNotFoundException>(() => QuantitySurveyExportService.Export(state, [package], Path.Combine(root, "missing"), false, registerLinked: false));
        Assert.Throws<DirectoryNotFoundException>(() => QuantitySurveyExportService.Export(state, [package], "relative", false, registerLinked: false));
        // This row belongs to package p2 while its source occurrence names p1 as its logical
        // package, and both exporters refuse it.
        QuantitySurveyPackage crossed = new("p2", "Fans", [Row("p2", "M-2", MepDiscipline.Mechanical, 1) with { Sources = [new SourceOccurrence("BOQ.xlsx", "BOQ.xlsx", "Sheet1", 11, 1, "M-2", SourceLogicalPackageId: "p1")] }]);
        Assert.Throws<InvalidDataException>(() => QuantitySurveyExportService.Export(state, [crossed], root, false, registerLinked: false));
        Assert.Throws<InvalidDataException>(() => QuantitySurveyFourSheetExporter.Export(state, [package, crossed], Path.Combine(root, "two.xlsx"), false));
        // The refused four-sheet export leaves no workbook at its target path.
        Assert.False(System.IO.File.Exists(Path.Combine(root, "two.xlsx")));
    }

    [Fact]
    public void QuickDrop_single_workbook_output_never_overwrites_an_earlier_workbook()
    {
        var state = Project();
        QuantitySurveyPackage package = new("p1", "Pumps", [Row("p1", "M-1", MepDiscipline.Mechanical, 12)]);
        string destination = Path.Combine(root, "Pumps QS.xlsx");

        string first = QuickDropOutput.ExportQuantitySurvey(state, [package], destination, true, false, CancellationToken.None);
        string second = QuickDropOutput.ExportQuantitySurvey(state, [package], destination, true, false, CancellationToken.None);

        Assert.Equal(destination, first);
        // The second export finds the first file in place and writes beside it with a (1) suffix.
        Assert.Equal(Path.Combine(root, "Pumps QS (1).xlsx"), second);
        Assert.Equal(4, QsWorkbookPackage.ReadSheetNames(second).Count);
        // An empty package list and a list of two packages are both refused for this
        // single-workbook output.
        Assert.Throws<InvalidDataException>(() => QuickDropOutput.ExportQuantitySurvey(state, [], destination, true, false, CancellationToken.None));
        QuantitySurveyPackage fans = new("p2", "Fans", [Row("p2", "M-2", MepDiscipline.Mechanical, 1)]);
        Assert.Throws<InvalidDataException>(() => QuickDropOutput.ExportQuantitySurvey(state, [package, fans], destination, true, false, CancellationToken.None));
        // No .mepx-qs-* file is left in the destination after the exports, refused ones included.
        Assert.Empty(Directory.GetFiles(root, ".mepx-qs-*"));
    }
}
