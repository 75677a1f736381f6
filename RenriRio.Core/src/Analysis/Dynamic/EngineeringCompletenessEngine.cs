/*
 * Assesses engineering completeness at two levels. Per family, it derives a fixed set of
 * dimensions from the catalog primitives. Per BOQ item, it collects quantity and input gaps,
 * missing prices and blocking aspects, then combines them into readiness states and a
 * certification flag. Assess reuses the cached family dimensions and hashes all relevant inputs
 * into a fingerprint. A dimension stops blocking only when an engineer review carries that exact
 * fingerprint. Record creates such reviews, so any change to a hashed input leaves earlier reviews
 * unmatched.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis.Dynamic;

public static class EngineeringCompletenessEngine
{
    /// <summary>
    /// The version is part of the hashed material in Assess, so changing it changes every
    /// fingerprint and no stored review matches any more.
    /// </summary>
    public const string Version = "EC-1";

    /// <summary>
    /// Assesses every default-catalog family once, on first use, keyed by family id. ToDictionary
    /// throws if two families share an id.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, FamilyEngineeringAssessment>> FamilyReports =
        new(static () => DynamicFamilyCatalog.Default.Definitions.Select(AssessFamily).ToDictionary(static f => f.FamilyId, StringComparer.Ordinal));

    /// <summary>
    /// Dimensions are built in a fixed order. Only Identity, MeasurementUnit and the
    /// component-backed dimensions can come out satisfied; every other dimension is constructed as
    /// false and can only be cleared by review. Primitives unknown to the template compiler are
    /// silently dropped from the parts list.
    /// </summary>
    public static FamilyEngineeringAssessment AssessFamily(DynamicFamilyDefinition family)
    {
        var parts = family.Primitives.Where(DynamicTemplateCompiler.Definitions.ContainsKey).Select(id => DynamicTemplateCompiler.Definitions[id]).ToArray();
        // Drivers are deduplicated by id and formatted as "id [unit]"; Productivity,
        // QuantityBasis, ProjectVariables and the returned inputs all reuse these strings.
        var drivers = parts.SelectMany(static p => p.Drivers).DistinctBy(static d => d.Id).Select(static d => d.Id + " [" + d.Unit + "]").ToArray();
        var dimensions = new List<FamilyAssessmentDimension>();
        dimensions.Add(new("Identity", family.Id + " · " + family.Discipline + " · " + family.System + " · " + family.Subfamily, [], family.Id.Length > 0 && family.System.Length > 0));
        Add("Supply", parts.Where(static p => p.Supply), inputs: null);
        Add("Installation", parts.Where(static p => p.Type == "Labour" || p.Id == "installation"), inputs: null);
        Add("FittingsAccessories", parts.Where(static p => p.Bucket == "Accessories"), inputs: null);
        // A part counts as a consumable if its id is exactly "consumables", or if it is mechanical
        // installation material whose id contains one of these keywords. The keyword match is
        // ordinal and case-sensitive. Because && binds tighter than ||, the keyword test applies
        // only to the second branch.
        Add("Consumables", parts.Where(static p => p.Id == "consumables" || p.Mechanical && (p.InstallationMaterial && new[] { "filler","gas","alloy","nitrogen","cement","cleaner","sealant","adhesive","solder","lubricant" }.Any(k => p.Id.Contains(k, StringComparison.Ordinal)))), inputs: null);
        dimensions.Add(new("Wastage", "Actual item material/waste basis; no generic percentage is certified", [], false));
        Add("Labour", parts.Where(static p => p.Bucket == "InstallationLabour"), inputs: null);
        // Productivity inputs are the formatted drivers whose text contains "productivity", which
        // means the unit part of the string can also produce a match.
        dimensions.Add(new("Productivity", "Project-specific installation method / access / crew / output", drivers.Where(static d => d.Contains("productivity")).ToArray(), false));
        Add("Equipment", parts.Where(static p => p.Bucket == "Equipment"), inputs: null);
        Add("TestingCommissioning", parts.Where(static p => p.Bucket == "TestingCommissioning"), inputs: null);
        Add("Civil", parts.Where(static p => p.Type == "Civil" || p.Id == "civil-interface"), inputs: null);
        Add("Architectural", parts.Where(static p => p.Id == "architectural-interface"), inputs: null);
        dimensions.Add(new("MeasurementUnit", string.Join(" / ", family.Units), [], family.Units.Length > 0));
        // QuantityBasis lists every resolved part and uses all family drivers as its inputs. It is
        // satisfied whenever at least one primitive resolved.
        Add("QuantityBasis", parts, drivers);
        dimensions.Add(new("Specifications", "BOQ/contract/project specification; library title is insufficient", family.RequiredInputs, false));
        dimensions.Add(new("TechnicalReferences", "Lawfully available applicable requirement / edition; metadata is not a clause", family.References, false));
        dimensions.Add(new("ProjectVariables", "Family inputs plus quantified component drivers", family.RequiredInputs.Concat(drivers).Distinct().ToArray(), false));
        dimensions.Add(new("Exclusions", "Explicit scope exclusion evidence", [], false));
        dimensions.Add(new("ByOthers", "Supplier / subcontract / civil / architectural responsibility", [], false));
        dimensions.Add(new("PricingEvidence", "Current country/currency/unit-compatible quotations or explicit engineer-approved rates", [], false));
        dimensions.Add(new("SpecialistApproval", family.Division == "Healthcare" || family.System.Contains("Special", StringComparison.OrdinalIgnoreCase) ? "Specialist design, certification, authority and vendor approval required" : "System-specific specialist applicability must be reviewed", [], false));
        // The family state is NeedsClassification only when the family has primitives and all of
        // them resolve. For example, 5 primitives with 4 known gives NeedsEngineeringReview.
        return new(family.Id, family.Version, family.Discipline, family.System, dimensions, family.RequiredInputs.Concat(drivers).Distinct().ToArray(), family.References,
            family.Primitives.Length > 0 && parts.Length == family.Primitives.Length ? EngineeringReadinessState.NeedsClassification : EngineeringReadinessState.NeedsEngineeringReview);
        // When no parts match, the detail asks for scope or exclusion confirmation and the
        // dimension is unsatisfied. When inputs is null, the inputs become the matched parts' own
        // drivers formatted as "id [unit]".
        void Add(string id, IEnumerable<DynamicPrimitiveDefinition> parts, IEnumerable<string>? inputs) => dimensions.Add(new(id,
            parts.Any() ? string.Join("; ", parts.Select(static p => p.Id + " · " + p.Label.En + " · " + p.Unit + " · quantity=" + p.Formula)) : "Project scope / explicit exclusion must be confirmed",
            (inputs ?? parts.SelectMany(static p => p.Drivers.Select(static d => d.Id + " [" + d.Unit + "]"))).Distinct().ToArray(), parts.Any()));
    }

    /// <summary>
    /// A null catalog returns the cached default reports. A supplied catalog is assessed again on
    /// every call.
    /// </summary>
    public static IReadOnlyList<FamilyEngineeringAssessment> Inventory(DynamicFamilyCatalog? catalog = null) => catalog is null ? FamilyReports.Value.Values.ToArray() : catalog.Definitions.Select(AssessFamily).ToArray();

    public static EngineeringReadinessAssessment Assess(BoqItem item, ResolvedItemPricingContext context, DynamicGeneratedAnalysis? generated = null)
    {
        // The family is looked up only in the default catalog. If none matches, there are no
        // dimensions to clear, and a blocking entry is added further down instead.
        var family = DynamicFamilyCatalog.Default.Definitions.FirstOrDefault(f => f.Id == context.Semantic.Family);
        var dimensions = family is null ? [] : FamilyReports.Value[family.Id].Dimensions;
        var gaps = new List<string>();
        var missingPrice = new List<string>();
        var components = new List<ComponentCompleteness>();

        if (generated is not null)
            gaps.AddRange(generated.Template.MechanicalMissingInputs);
        if (generated is not null)
            gaps.AddRange(ElectricalLengthAnalysis.Review(generated.Template));
        if (generated is not null)
        {
            // Keyed by component id. ToDictionary throws on duplicate ids, and the indexer below
            // throws if a calculated component has no review row.
            var inputReview = AnalysisInputReview.Assess(generated.Template, generated.Instance.Overrides, generated.Calculation, generated.Instance.Currency).ToDictionary(static r => r.ComponentId);
            foreach (var row in generated.Calculation.Components)
            {
                // A rate counts as evidenced only when it matches the calculated unit rate exactly
                // and carries both a source and an evidence id.
                var rate = generated.Rates.FirstOrDefault(r => r.ComponentId == row.Component.Id && r.Rate == row.UnitRate && r.Source.Length > 0 && r.EvidenceId.Length > 0);
                var quantityKnown = inputReview[row.Component.Id].QuantityKnown;
                // Read as (evidenced rate and positive unit rate) or the input review's RateKnown,
                // so either route marks the rate known.
                var rateKnown = rate is not null && row.UnitRate > 0 || inputReview[row.Component.Id].RateKnown;
                components.Add(new(row.Component.Id, row.Component.Unit, row.Component.QuantityFormula, row.Quantity, row.UnitRate, row.Included, quantityKnown, rateKnown, rate?.Source ?? inputReview[row.Component.Id].Detail));
                if (row.Included && !quantityKnown) gaps.Add("Quantity / unit: " + row.Component.Id);
                if (row.Included && !rateKnown) missingPrice.Add(row.Component.Id);
            }
        }
        else
        {
            // Without a generated analysis, no quantity or rate is known. Each responsible
            // primitive therefore adds both a quantity gap and a missing price. Unknown ids get an
            // empty unit and formula.
            foreach (var id in context.Composition.Primitives)
            {
                var responsible = context.Composition.Responsibilities.GetValueOrDefault(id) is DynamicResponsibility.Included or DynamicResponsibility.SupplyOnly or DynamicResponsibility.InstallOnly;
                var known = DynamicTemplateCompiler.Definitions.TryGetValue(id, out var definition);
                components.Add(new(id, known ? definition!.Unit : "", known ? definition!.Formula : "", null, null, responsible, false, false, "Current analysis quantity and rate evidence required"));
                if (responsible) { gaps.Add("Quantity / unit: " + id); missingPrice.Add(id); }
            }
        }
        // This applies only when there is no generated analysis. A driver valued zero or below
        // becomes a gap if any responsible primitive declares that driver.
        foreach (var d in context.Composition.Drivers.Where(d => generated is null && d.Value <= 0 && context.Composition.Primitives.Any(id => DynamicTemplateCompiler.Definitions.TryGetValue(id, out var def) && def.Drivers.Any(v => v.Id == d.Key) && context.Composition.Responsibilities.GetValueOrDefault(id) is DynamicResponsibility.Included or DynamicResponsibility.SupplyOnly or DynamicResponsibility.InstallOnly)))
            gaps.Add("Project driver: " + d.Key);

        // This object is serialized to JSON and hashed. Any change to the item, pricing context,
        // template, overrides or component rows yields a new fingerprint.
        var material = new { Version, item.Id, Fingerprint = context.Fingerprint, context.Country, context.Currency, item.Unit, item.Quantity, item.Specification, item.TestingRate, item.WastageRate, Generated = generated?.Template, generated?.Instance.Overrides.Drivers, Components = components, ManualRates = generated?.Instance.Overrides.Rates, generated?.Instance.ProjectId, Reference = context.ReferenceAssessment };
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(material))));
        // A review counts only if its fingerprint matches, its source, engineer and reason are all
        // non-empty, and its timestamp is set.
        var reviewed = item.EngineeringCompletenessReviews.Where(r => r.Fingerprint == fingerprint && r.Source.Length > 0 && r.Engineer.Length > 0 && r.Reason.Length > 0 && r.AtUtc != default).Select(static r => r.Aspect).ToHashSet(StringComparer.Ordinal);
        // Every family dimension without a matching review blocks, including dimensions already
        // marked satisfied.
        var blocking = dimensions.Where(d => !reviewed.Contains(d.Id)).Select(static d => d.Id).ToList();
        if (family is null) blocking.Add("Family identity unresolved / composed fallback");
        // Comparing with != true treats a null resolution the same as one that cannot be approved.
        if (context.FamilyResolution?.CanApprove != true) blocking.Add("Measured family confirmation required");
        if (context.ReferenceAssessment?.Review.Count > 0) blocking.Add("Mandatory reference / authority conflict remains unresolved");
        // The family's required inputs stay listed as gaps until the ProjectVariables aspect has a
        // matching review.
        if (family is not null && !reviewed.Contains("ProjectVariables")) gaps.AddRange(family.RequiredInputs.Select(static i => "Family project input: " + i));

        // The list starts with the classification state and ends with Certified or
        // NeedsEngineeringReview. Distinct removes repeats, for example NeedsEngineeringReview
        // appearing twice when the family is unresolved.
        var state = new List<EngineeringReadinessState> { family is null ? EngineeringReadinessState.NeedsEngineeringReview : EngineeringReadinessState.NeedsClassification };
        if (gaps.Count > 0) state.Add(EngineeringReadinessState.InputsIncomplete);
        if (missingPrice.Count > 0) state.Add(EngineeringReadinessState.PricingEvidenceRequired);
        // Certification needs no blocking aspects, no gaps, no missing prices, and no testing
        // review. A null testing assessment does not prevent it.
        var certified = blocking.Count == 0 && gaps.Count == 0 && missingPrice.Count == 0 && context.TestingAssessment?.RequiresReview != true;
        state.Add(certified ? EngineeringReadinessState.Certified : EngineeringReadinessState.NeedsEngineeringReview);
        return new(context.Semantic.Family, Version, fingerprint, state.Distinct().ToArray(), components, gaps.Distinct().ToArray(), missingPrice.Distinct().ToArray(), blocking, certified);
    }

    /// <summary>
    /// The aspect must still be listed as unreviewed, and the source, engineer and reason must be
    /// non-blank. The review is stamped with the current UTC time and the assessment's fingerprint,
    /// so it clears the aspect only while the inputs hash the same.
    /// </summary>
    public static EngineeringCompletenessReview Record(EngineeringReadinessAssessment assessment, string aspect, string source, string engineer, string reason)
    {
        if (!assessment.UnreviewedAspects.Contains(aspect) || new[] { source, engineer, reason }.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Choose an unresolved aspect and provide its actual evidence, engineer and review reason.");
        return new(aspect, source.Trim(), engineer.Trim(), reason.Trim(), DateTimeOffset.UtcNow, assessment.Fingerprint);
    }
}
