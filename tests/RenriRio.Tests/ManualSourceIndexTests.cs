using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

/// <summary>
/// Tests for ManualSourceIndex lookups.
/// </summary>
public sealed class ManualSourceIndexTests
{
    /// <summary>
    /// Two different rows of the same file and sheet (12 and 30) stay as two entries. Only the
    /// priced item carries a LinkedItemId.
    /// </summary>
    [Fact]
    public void Indexes_preserved_sources_without_creating_manual_entries()
    {
        var sourceGuid = Guid.Parse("11111111-1111-1111-1111-111111111111");
        var project = new ProjectState
        {
            MechanicalItems =
            [
                new BoqItem
                {
                    Id = sourceGuid,
                    Description = "Split air conditioning unit 24000 BTU",
                    Unit = "EA",
                    SourceFile = "Old.xlsx",
                    SourceSheet = "Mechanical",
                    SourceRow = 12
                }
            ],
            QuantitySurvey = new QuantitySurveyWorkspace
            {
                ReviewItems =
                [
                    new UnclassifiedSourceItem
                    {
                        SourceFile = "Old.xlsx",
                        SourceSheet = "Mechanical",
                        SourceRow = 30,
                        Description = "24000 BTU split air conditioning unit package",
                        Unit = "EA"
                    }
                ]
            }
        };

        // Indexing reads the project only. No source occurrence gains a ManualAdditionId.
        var index = new ManualSourceIndex(project);

        Assert.Equal(2, index.Entries.Count);
        Assert.Single(index.Entries, e => e.LinkedItemId == sourceGuid);
        Assert.All(index.Entries, e => Assert.Null(e.Source.ManualAdditionId));
        // Case, hyphens, commas, thousands separators and padding differ from the stored text, and
        // the unit is lower case. The match relies on Normalize and on UnitKey upper-casing the
        // unit symbol.
        Assert.Single(index.VerifiedMatches(" split air-conditioning unit, 24,000 BTU ", "ea"));
    }

    /// <summary>
    /// The clone in ReviewItems has the same file, sheet and row as the priced conduit, so it
    /// shares its key. Only one entry should survive, linked to the priced item.
    /// </summary>
    [Fact]
    public void Detects_stages_ordered_possible_matches_without_exact_duplicates()
    {
        // Row parses the first argument as the source row, so these keys differ only by row
        // number.
        var conduit = Row("5", "PVC", "conduit");
        var valve = Row("10", "Gate", "valve");
        var project = new ProjectState
        {
            MechanicalItems = [conduit, valve],
            QuantitySurvey = new QuantitySurveyWorkspace { ReviewItems = [Review(conduit), Review(Row("20", "Butterfly", "valve"))] }
        };
        var index = new ManualSourceIndex(project);

        // This query should hit the Exact or Normalized stage, which stops Search before any token
        // matching.
        var exact = index.Search("pvc conduit");
        // This text matches no description, so any result can only come from the technical keyword
        // stage.
        var possible = index.Search("mild steel conduit");

        Assert.Single(exact);
        Assert.Equal(ManualMatchKind.Exact, exact[0].Kind);
        // The surviving entry is the priced one, because priced items are indexed before review
        // rows.
        Assert.Equal(conduit.Id, exact[0].Entry.LinkedItemId);
        Assert.NotEmpty(possible);
        Assert.Equal(ManualMatchKind.TechnicalSuggestion, possible[0].Kind);
        Assert.Contains(possible, m => m.Entry.LinkedItemId == conduit.Id);
    }

    private static BoqItem Row(string r, string d, string u) => new() { SourceFile = "file.xlsx", SourceSheet = "Mechanical", SourceRow = int.Parse(r), Description = d, Unit = u };

    /// <summary>
    /// Review row carrying a BoQ row's file, sheet, row, description and unit, so it shares the
    /// priced row's key.
    /// </summary>
    private static UnclassifiedSourceItem Review(BoqItem item) => new()
    {
        SourceFile = item.SourceFile, SourceSheet = item.SourceSheet, SourceRow = item.SourceRow, Description = item.Description, Unit = item.Unit
    };
}
