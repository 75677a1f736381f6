using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using Xunit;

namespace RenriRio.Tests;

public sealed class EmbeddedDataTests
{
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
        // A family known by its pattern alone still names a subject that is followed by a purpose clause.
        var patterned = DynamicFamilyCatalog.FromJson("""[{ "Id": "M-PIPE", "Patterns": ["\\bpipe\\b"], "Aliases": ["pipe"] },""" +
            """{ "Id": "M-GRILLE", "Name": { "En": "Air terminal", "Ar": "" }, "Patterns": ["\\bgrilles?\\b"] }]""");
        Assert.Equal("M-GRILLE", patterned.Explain("supply air grille for office", "", MepDiscipline.Mechanical, "").SuggestedFamily);
    }
}
