using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Data;
using RenriRio.Infrastructure.Export.IndustrialQs;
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
        Assert.Contains(EmbeddedReferenceCatalog.LoadTaxonomy(), rule => rule.Discipline == MepDiscipline.Electrical && rule.Enabled);
        Assert.Empty(EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Mechanical));
        Assert.Empty(EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Electrical));
        foreach (var (name, sheets) in new[] { ("ApprovedPricingBasis.xlsx", "Pricing Basis"), ("QS_Template_EN.xlsx", "Quantity Survey|Sources"),
                     ("QS_Template_AR.xlsx", "حصر الكميات|المصادر"), ("IndustrialQs.AnalysisLibrary.xlsx", "Mechanical Item Analysis|Electrical Item Analysis") })
        {
            using var book = QsWorkbookPackage.Resource(name);
            Assert.Equal(sheets, string.Join('|', book.Sheets.Select(sheet => sheet.Name)));
        }
    }

    [Fact]
    public void SubjectCatalogClassifiesBoqLines()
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
    }
}
