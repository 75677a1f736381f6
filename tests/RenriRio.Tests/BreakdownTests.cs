/*
 * Exercises the item-level pricing rules on BoqItem directly, without a view model. The tests
 * cover three things: the family-organisation evidence key, the component list of an engineering
 * analysis (adding drafts, reordering, editing in place) and how these affect the final unit rate.
 * The component tests go through EngineeringPriceAnalysisService.AddComponent and
 * ReorderComponents.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using Xunit;

namespace RenriRio.Tests;

public sealed partial class BreakdownTests
{
    [Fact]
    public void Family_organization_evidence_changes_when_the_item_description_changes()
    {
        var item = new BoqItem { Discipline = MepDiscipline.Mechanical, Description = "Gate valve DN50", Unit = "No", Quantity = 2m };
        // The evidence is compared as a whole value, so a change in the description's size, DN50
        // to DN80 here, must give different evidence.
        var before = BreakdownFamilyOrganization.Evidence(item);
        item.Description = "Gate valve DN80";
        Assert.NotEqual(before, BreakdownFamilyOrganization.Evidence(item));
    }

    [Fact]
    public void Component_menu_moves_components_and_duplicates_as_a_draft_that_leaves_the_rate()
    {
        // The workspace's component menu: Duplicate as draft adds a Draft copy, Move up/down
        // reorders through ReorderComponents, which keeps every component exactly once.
        var item = new BoqItem { Description = "Pipe 50 mm", Unit = "m", Quantity = 10m, MaterialSupplyRate = 100m };
        // Captured before any component exists, so it is the rate from MaterialSupplyRate alone.
        var before = item.FinalUnitRate;
        var fittings = new EngineeringCostComponent { Name = "Fittings", Kind = EngineeringCostKind.Accessories, Unit = "Set", UnitRate = 40m, Participation = EngineeringCostParticipation.Draft, Engineer = "qs" };
        EngineeringPriceAnalysisService.AddComponent(item, fittings);
        // The copy gets a new Id and an empty ScopeId, so it is added as a second draft rather
        // than refused as a duplicate of the first.
        EngineeringPriceAnalysisService.AddComponent(item, fittings with { Id = Guid.NewGuid(), ScopeId = "", Participation = EngineeringCostParticipation.Draft, ReplacesBaseRate = false });

        Assert.True(before > 0);
        // Both components are Draft, so the final rate still equals the rate captured before they
        // were added.
        Assert.Equal(before, item.FinalUnitRate);
        var reversed = item.EngineeringAnalysis!.Components.Select(component => component.Id).Reverse().ToArray();
        EngineeringPriceAnalysisService.ReorderComponents(item, reversed, "qs");
        Assert.Equal(reversed, item.EngineeringAnalysis!.Components.Select(component => component.Id));
        // A list naming only one of the two components does not cover every component, so
        // ReorderComponents refuses it.
        Assert.Throws<ArgumentException>(() => EngineeringPriceAnalysisService.ReorderComponents(item, [reversed[0]], "qs"));
    }

    [Fact]
    public void Component_form_edit_keeps_the_id_and_updates_the_component_in_place()
    {
        // The workspace's component form (Confirm component → ApplyEngineeringAnalysisAsync → AddComponent):
        // an edit confirms the component under its own Id; a new Id for the same scope is a duplicate.
        var item = new BoqItem { Description = "Pipe 50 mm", Unit = "m", Quantity = 10m, MaterialSupplyRate = 100m };
        var hangers = new EngineeringCostComponent { Name = "Pipe hangers", Kind = EngineeringCostKind.Accessories, Unit = "Set", UnitRate = 40m, FixedQuantity = 1m, UsesBoqQuantity = true, UsesAnalysisQuantity = false,
            Participation = EngineeringCostParticipation.Additional, AdditionalScopeReason = "Supports", Engineer = "qs",
            PriceEvidence = new EngineeringEvidenceReference("Engineer input", "", "Quote Q-1", "Quote Q-1", EngineeringEvidenceLevel.EngineerInput, 1, true) };
        EngineeringPriceAnalysisService.AddComponent(item, hangers);

        // Same Id with a new UnitRate: the list still holds one component, now at 50.
        EngineeringPriceAnalysisService.AddComponent(item, hangers with { UnitRate = 50m });
        Assert.Equal(50m, Assert.Single(item.EngineeringAnalysis!.Components).UnitRate);
        // A new Id for a component of the same scope is treated as a duplicate and throws.
        Assert.Throws<InvalidOperationException>(() => EngineeringPriceAnalysisService.AddComponent(item, hangers with { Id = Guid.NewGuid(), UnitRate = 60m }));
    }
}
