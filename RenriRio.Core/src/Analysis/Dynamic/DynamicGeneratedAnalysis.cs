using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// One generated analysis: the saved instance, the item resolution it was built from, the template
/// and its calculation, the rates applied and the components still without a rate. Key is the
/// analysis key shared by every item with identical inputs; Readiness is attached once all of
/// those items have been assessed.
/// </summary>
public sealed record DynamicGeneratedAnalysis(
    ProjectAnalysisInstance Instance,
    DynamicResolvedItem Resolved,
    AnalysisTemplateVersion Template,
    AnalysisCalculation Calculation,
    IReadOnlyList<DynamicRateApplication> Rates,
    IReadOnlyList<string> MissingRates,
    string Key)
{
    public IReadOnlyList<EngineeringReadinessAssessment> Readiness { get; init; } = [];

    /// <summary>Tender-ready only when assessed and every assessment of its items is tender-ready.</summary>
    public bool TenderReady => Readiness.Count > 0 && Readiness.All(static r => r.TenderReady);

    /// <summary>Component costs add up to the direct cost, so a workbook totals component areas with SUM.</summary>
    public string ComponentCalculationMethod => "SUM";

    /// <summary>
    /// The analysis as an XML record for a workbook's item map: identity, template, direct total,
    /// readiness, each component's quantity, rate and cost, and the components without a rate.
    /// </summary>
    public XElement ToXml() => new("analysis",
        new XAttribute("id", Instance.Id), new XAttribute("key", Key),
        new XAttribute("template", Template.TemplateId), new XAttribute("templateVersion", Template.Version),
        new XAttribute("currency", Instance.Currency), new XAttribute("directTotal", Calculation.DirectTotal),
        new XAttribute("tenderReady", TenderReady),
        Calculation.Components.Select(static c => new XElement("component",
            new XAttribute("id", c.Component.Id), new XAttribute("unit", c.Component.Unit), new XAttribute("quantity", c.Quantity),
            new XAttribute("unitRate", c.UnitRate), new XAttribute("cost", c.Cost), new XAttribute("included", c.Included))),
        MissingRates.Select(static id => new XElement("missingRate", new XAttribute("component", id))));
}
