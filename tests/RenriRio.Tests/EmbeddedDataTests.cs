using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Data;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Persistence;
using Xunit;

namespace RenriRio.Tests;

public sealed class EmbeddedDataTests
{
    [Fact]
    public void LoadersReadTheirEmbeddedResources()
    {
        Assert.Equal("SA", ProcurementMarkets.Normalize("KSA"));
        Assert.Equal("SAR", ProcurementMarkets.All.Single(m => m.Iso == "SA").Currency);
        Assert.NotEmpty(EngineeringRecognitionText.Prepare("كابل"));
        Assert.Equal(MepDiscipline.Mechanical, DisciplineScopeEngine.Analyze("pipe").PrimaryDiscipline);
        Assert.Contains(DynamicFamilyCatalog.Default.Definitions, family => family.Id == "E-DB" && family.Primitives.Contains("supplied-breakers"));
        Assert.Equal("Hydrostatic pressure test", DynamicTemplateCompiler.ComponentName("mech-pressure-test").En);
        Assert.Equal("pipe", MechanicalCostCatalog.Profile("M-PIPE")!.Id);
        Assert.True(ElectricalCostCatalog.Profile("E-LV-CABLE")!.LengthApplicable);
        Assert.Contains(ScopeAddOnRuleCatalog.Rules, rule => rule.Key == "support");
        Assert.True(TestingConceptProvider.HasNamedConcept("hydrostatic pressure test"));
        Assert.Contains("NFPA-20", MepStandardRegistry.ForVersion(MepStandardRegistry.LegacyVersion).Standards.Keys);
        Assert.Contains("IEC-60502-1", MepStandardRegistry.Default.Standards.Keys);
        Assert.NotEmpty(SelectedItemsRFQEmailComposer.Requirements("M-PUMP"));
        Assert.Contains(EmbeddedReferenceCatalog.LoadTaxonomy(), rule => rule.Discipline == MepDiscipline.Electrical && rule.Enabled);
        Assert.Empty(EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Mechanical));
        Assert.Empty(EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Electrical));
        foreach (var (name, sheets) in new[] { ("ApprovedPricingBasis.xlsx", "Pricing Basis"), ("QS_Template_EN.xlsx", "Quantity Survey|Sources"),
                     ("QS_Template_AR.xlsx", "حصر الكميات|المصادر"), ("IndustrialQs.AnalysisLibrary.xlsx", "Mechanical Item Analysis|Electrical Item Analysis"),
                     ("IndustrialQs.en.xlsx", string.Join('|', QsTemplatePreparation.SheetNames)), ("IndustrialQs.ar.xlsx", string.Join('|', QsTemplatePreparation.SheetNames)),
                     ("UniversalCostSummaryReference.xlsx", "Full MEP|Mechanical|Electrical") })
        {
            using var book = QsWorkbookPackage.Resource(name);
            Assert.Equal(sheets, string.Join('|', book.Sheets.Select(sheet => sheet.Name)));
        }
        Assert.Equal(["M-PLB-001", "E-LVC-001"], QsAnalysisLibraryReader.Read().Select(template => template.TemplateId));
        using (var analysis = QsWorkbookPackage.Resource("DynamicAnalysisReference.xlsx"))
        {
            var style = new DynamicAnalysisStyleReference(QsWorkbookPackage.Resource("DynamicAnalysisReference.xlsx"), analysis);
            style.CopySheetLayout("Electrical Item Analysis");
            var blocks = new QsTemplateBlocks();
            Assert.Equal((2, 34), (blocks.Copy("Cost Factors %", 8, 9).Elements().Count(), blocks.Copy("Mechanical works breakdown", 11, 12).Elements().Count()));
            Assert.Equal((8, 2), (style.Row("Mechanical Item Analysis", "component", 20).Elements().Count(), style.Row("Electrical Item Analysis", "total", 21).Elements().Count()));
        }
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ItemAnalysisNavigation).TypeHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(RenriRio.Infrastructure.Import.CompanyTemplateBooster).TypeHandle);
        Assert.Empty(BuiltInVendorDirectory.Create().Vendors);
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var vendors = Path.Combine(folder, "Vendors.xlsx");
            var exporter = new QuotationTemplateExporter();
            exporter.ExportVendorList(new ProjectState { ProjectName = "Clinic" },
                [new VendorRecord { SupplierName = "Supplier A", PackageScope = "Plumbing" }], vendors);
            var item = new RfqItemRecord { BoqItemIds = [Guid.NewGuid()], ExportDescription = "PPR PN16 pipe 25 mm", Unit = "m", Quantity = 12,
                Discipline = MepDiscipline.Mechanical, QuantityBreakdown = [new() { Location = "Level 1", BoqItemNumber = "1.1", Unit = "m", Quantity = 12 }] };
            exporter.ExportRfq(new RfqRecord { Reference = "RFQ-001", Project = "Clinic", Discipline = MepDiscipline.Mechanical, Items = [item] },
                null, Path.Combine(folder, "RFQ.xlsx"));
            var basis = PricingBasisWorkbookIntegrator.Apply(vendors, new ProjectState { ProjectName = "Clinic" });
            Assert.Equal(("INT", "USD"), (basis.CountryCode, basis.DefaultCurrency));
            Assert.True(File.Exists(Path.Combine(folder, "Pricing Basis.xlsx")));
            foreach (var language in new[] { "en", "ar" })
            {
                var pipe = new BoqItem { ItemNumber = "1.1", Description = "PPR PN16 pipe 25 mm", Unit = "m", Quantity = 12, Discipline = MepDiscipline.Mechanical };
                var project = new ProjectState { ProjectName = "Clinic", QsProfile = new() { Language = language }, MechanicalItems = [pipe] };
                Assert.Single(new Template2WorkbookExporter(new QsExportPlan(project, [new QsExportItem(pipe, null!, null!)], []))
                    .Export(Path.Combine(folder, "Breakdown." + language + ".xlsx")));
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void CatalogsClassifyBoqLines()
    {
        var classifier = new MepDisciplineClassifier();
        DisciplineClassificationResult Classify(string description) => classifier.Classify(new DisciplineItemContext(
            "boq.xlsx", "boq.xlsx", "BOQ", "", "", description, "1.1", "m", [], MepDiscipline.Unknown));
        var cable = Classify("Supply and install 4x16 mm2 XLPE cable for booster pump");
        Assert.Equal((MepDiscipline.Electrical, "cable", "pump", DisciplineClassificationDecision.PrimaryAccepted),
            (cable.Discipline, cable.Family, cable.RelatedEquipment, cable.Decision));
        // The glued Arabic words are split by the family vocabulary before the subject is looked up.
        var arabic = Classify("توريد وتركيب كابلجهدمنخفض");
        Assert.Equal((MepDiscipline.Electrical, "cable"), (arabic.Discipline, arabic.Family));
        // The family catalog names the priced object, in English or through the Arabic terminology pack.
        foreach (var line in new[] { "supply and install ppr pipe 25 mm including fittings", "توريد وتركيب مواسير بي بي ار قطر 25 مم" })
        {
            var family = DynamicFamilyCatalog.Default.Explain(line, "", MepDiscipline.Mechanical, "m");
            Assert.Equal((FamilyResolutionState.Confident, "M-PIPE"), (family.State, family.SuggestedFamily));
        }
    }
}
