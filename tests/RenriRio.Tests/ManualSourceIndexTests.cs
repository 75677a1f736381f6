/*
 * Builds a project with one classified mechanical item and one survey review row from the same
 * workbook and indexes it. It then checks the entry count, the item link, the absence of
 * manual-addition ids and a normalized, unit-filtered lookup.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

/// <summary>
/// Tests for ManualSourceIndex lookups.
/// </summary>
public sealed class ManualSourceIndexTests
{
    [Fact]
    public void Indexes_preserved_sources_without_creating_manual_entries()
    {
        // A fixed id lets the assertion below pick out the entry linked to this item.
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
                    SourceRow = 12,
                    SourceOccurrences = [new SourceOccurrence("Old.xlsx", "Old.xlsx", "Mechanical", 12, 0, "", OriginalDescription: "Split air conditioning unit 24000 BTU", OriginalUnit: "EA")]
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

        // Uses the default cancellation token.
        var index = new ManualSourceIndex(project);

        // Rows 12 and 30 give different keys, so neither is dropped as a duplicate: one entry
        // comes from the item's occurrence and one from the review row.
        Assert.Equal(2, index.Entries.Count);
        // Only the classified-item pass records a linked id; the review row's entry has none.
        Assert.Single(index.Entries, e => e.LinkedItemId == sourceGuid);
        // Add skips sources carrying a manual-addition id, and neither source here sets one.
        Assert.All(index.Entries, e => Assert.Null(e.Source.ManualAdditionId));
        // Case, hyphens, commas and padding differ from the stored text, and the unit is lower
        // case. The match relies on Normalize and on UnitKey upper-casing the unit symbol.
        Assert.Single(index.VerifiedMatches(" split air-conditioning unit, 24000 BTU ", "ea"));
    }
}
