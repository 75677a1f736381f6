/*
 * Holds everything resolved about one BOQ item for pricing as one immutable record. It carries the
 * semantic context, country pack, currency, per-discipline responsibility decisions, applied
 * standards, decisions, rules and review notes, plus init-only assessments that have defaults. The
 * computed members read Responsibilities by the fixed keys "Supply", "Installation", "Testing",
 * "Commissioning", "Civil" and "Architectural", so each key must be present or the indexer throws
 * KeyNotFoundException. EngineeringBasis turns these fields into readable basis lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

/// <summary>
/// The random BOQ item is read and translated into machine language first. Excel irregularity becomes
/// canonical semantics here, and pricing waits for this one contract.
/// </summary>
public sealed record ResolvedItemPricingContext(Guid ItemId,MepItemSemanticContext Semantic,string Country,string Currency,CountryEngineeringPack CountryPack,string CommercialScope,string PricingType,WorkStage WorkStage,IReadOnlyDictionary<string,ResponsibilityDecision> Responsibilities,IReadOnlyList<AppliedStandard> Standards,IReadOnlyList<ResolvedPricingDecision> Decisions,IReadOnlyList<CodeEngineeringRule> AppliedRules,IReadOnlyList<string> Review,string Fingerprint,string Version="A1")
{
    public RenriRio.Core.Analysis.Dynamic.FamilyResolution FamilyResolution { get; init; }
    public string StandardsRegistryVersion { get; init; } = "2026.09.10";
    public string EngineeringRulesVersion { get; init; } = "A1";
    public IReadOnlyList<ResolvedEdition> LegacyEditions { get; init; } = [];
    /// <summary>
    /// The default has rate 0, so EngineeringBasis leaves out the T&amp;C contingency line until a
    /// real decision is assigned.
    /// </summary>
    public CommercialTcDecision CommercialTc { get; init; } = new(0m,"Commercial Factor","","",false,"");
    public TestingCommercialAssessment TestingAssessment { get; init; }
    public ReferenceResolutionAssessment ReferenceAssessment { get; init; }
    public RenriRio.Core.Analysis.ProjectAnalysisOverride TemplateInputs { get; init; } = new();
    /// <summary>
    /// Defaults to empty collections, so code reading Composition does not have to check for null.
    /// </summary>
    public AnalysisComposition Composition { get; init; } = new(Array.Empty<string>(), new Dictionary<string, RenriRio.Core.Analysis.Dynamic.DynamicResponsibility>(), new Dictionary<string, decimal>(), Array.Empty<string>());
    public EngineeringCoverageStatus CoverageStatus { get; init; }
    public IReadOnlyList<TestingConceptDecision> TestingConcepts { get; init; } = [];
    /// <summary>
    /// True as soon as Review holds at least one entry.
    /// </summary>
    public bool RequiresReview=>Review.Count>0;

    /// <summary>
    /// Supply rate lookup depends only on the Supply responsibility's CanCost flag; the RFQ flag
    /// below reuses it, so the two always agree.
    /// </summary>
    public bool ShouldLookupSupplyRate=>Responsibilities["Supply"].CanCost;

    public bool ShouldRequestSupplyRfq=>ShouldLookupSupplyRate;

    /// <summary>
    /// Builds a new scope on every read, passing the CanCost flags in this order: Supply,
    /// Installation, Testing, Commissioning, the fixed "new", Civil, Architectural.
    /// </summary>
    public RenriRio.Core.Analysis.Dynamic.DynamicScope DynamicScope=>new(
        Responsibilities["Supply"].CanCost,Responsibilities["Installation"].CanCost,Responsibilities["Testing"].CanCost,
        Responsibilities["Commissioning"].CanCost,"new",Responsibilities["Civil"].CanCost,Responsibilities["Architectural"].CanCost);

    /// <summary>
    /// Rebuilt on every read. The fixed lines come first, then legacy editions, then testing
    /// concepts. Lines that come out empty are dropped by the final length filter: a zero T&amp;C
    /// rate, no manual-override decisions, or no applied rules. A rate of 0.025 renders as "2.5%"
    /// using the invariant culture. With no standards, the line reads "General MEP Engineering
    /// Rules".
    /// </summary>
    public IReadOnlyList<string> EngineeringBasis =>
    new string[]
    {
        "ENGINEERING BASIS",
        "Rule Coverage: Partial — Project Specification / Engineer Review Required",
        "Country Coverage: " + CountryPack.CoverageStatus + " | Registry: " + StandardsRegistryVersion + " | Rules: " + EngineeringRulesVersion,
        "Country Pack: " + CountryPack.Name + " @ " + CountryPack.Version + " | Currency: " + Currency,
        "Commercial Scope: " + CommercialScope + " | Pricing Basis: " + PricingType + " | Work Stage: " + WorkStage,
        "Supply: " + Responsibilities["Supply"].Display + " | Installation: " + Responsibilities["Installation"].Display,
        "Testing: " + Responsibilities["Testing"].Display + " | Commissioning: " + Responsibilities["Commissioning"].Display,
        CommercialTc.Rate==0 ? "" : "T&C Contingency: " + (CommercialTc.Rate*100m).ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+"% | Commercial Factor | Source: "+CommercialTc.Source+" | "+CommercialTc.Purpose+(CommercialTc.CanCoexistWithActual?" | Separate risk: "+CommercialTc.DistinctScopeReason:" | Replaced by actual T&C cost when applied"),
        Standards.Count==0 ? "General MEP Engineering Rules" : string.Join(" | ",Standards.Select(s=>s.Definition.CanonicalName+" — "+s.DisplayEdition+"; "+s.EditionState+"; "+s.Evidence.Priority+"; "+s.Definition.AdoptionRole+"; "+s.Evidence.SourceDocument+(s.ManualOverride?"; Manual Override":""))),
        string.Join(" | ",Decisions.Where(d=>d.ManualOverride).Select(d=>d.Field+": Manual Override")),
        string.Join(" | ",AppliedRules.Select(r=>r.Component+": "+r.Requirement+"; "+r.Evidence.SourceDocument))
    }
    .Concat(LegacyEditions.Select(e=>"Legacy pack edition: "+e.PackId+" — "+(e.Edition.Length==0?"Not Specified":e.Edition)+" | "+e.State+" | "+(e.CanExecute?"Project edition confirmed":"Review Required; rules not executed")))
    .Concat(TestingConcepts.Select(t=>"Testing concept: "+t.Name+" — "+t.State+"; "+t.Evidence.SourceDocument))
    .Where(s=>s.Length>0).ToArray();
}
