using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Data;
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
