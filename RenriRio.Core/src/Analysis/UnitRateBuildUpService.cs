/*
 * Builds the category-level unit-rate breakdown of an analysis template and compiles it back into
 * a template that can be priced. Create runs the calculator and the input review, then lays out
 * costs either as one row per component, when a mechanical or electrical profile is set, or as the
 * fixed Categories rows using Group. UseResourceInputs reruns Create after a resource edit and
 * merges the new amounts into an existing mode. Compile validates the selected mode through
 * UnitRateScopePolicy and turns direct amounts into extra fixed-quantity components next to the
 * kept detailed ones.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public static class UnitRateBuildUpService
{
    /// <summary>
    /// Array order is also row order in Create, and only the first five ids (materials through
    /// consumables) are emitted even when empty. Consumables and accessories share the Accessories
    /// bucket, so Group tells them apart by id, not by bucket.
    /// </summary>
    public static readonly (string Id, BilingualText Label, ComponentCostBucket Bucket)[] Categories =
    [
        ("materials", new("Materials", "الخامات"), ComponentCostBucket.Material),
        ("labor", new("Labor", "المصنعية"), ComponentCostBucket.InstallationLabour),
        ("equipment", new("Equipment", "المعدات"), ComponentCostBucket.Equipment),
        ("transport", new("Transportation", "النقل"), ComponentCostBucket.Transportation),
        ("consumables", new("Consumables", "المستهلكات"), ComponentCostBucket.Accessories),
        ("accessories", new("Accessories", "الملحقات"), ComponentCostBucket.Accessories),
        ("civil", new("Civil works", "الأعمال المدنية"), ComponentCostBucket.CivilWorks),
        ("excavation", new("Excavation", "الحفر"), ComponentCostBucket.Excavation),
        ("backfill", new("Backfilling", "الردم"), ComponentCostBucket.Backfilling),
        ("testing", new("Testing & commissioning", "الاختبار والتشغيل"), ComponentCostBucket.TestingCommissioning)
    ];

    /// <summary>
    /// Id substrings win over the bucket: a Material-bucket component with id "cable-freight"
    /// groups as "transport", and one with id "consumables-tape" groups as "consumables". Buckets
    /// with no listed case, Transportation included, fall through to "transport".
    /// </summary>
    public static string Group(AnalysisComponent c)
    {
        // Transport/freight is distinct from materials regardless of id naming
        // ("...-materials" must never swallow a "transport-..." component).
        if (c.Id.Contains("transport", StringComparison.OrdinalIgnoreCase) ||
            c.Id.Contains("freight", StringComparison.OrdinalIgnoreCase))
            return "transport";
        if (c.Id.Contains("consum", StringComparison.OrdinalIgnoreCase)) return "consumables";
        return c.Bucket switch
        {
            ComponentCostBucket.Material => "materials",
            ComponentCostBucket.InstallationLabour => "labor",
            ComponentCostBucket.Equipment => "equipment",
            ComponentCostBucket.Accessories => "accessories",
            ComponentCostBucket.CivilWorks => "civil",
            ComponentCostBucket.Excavation => "excavation",
            ComponentCostBucket.Backfilling => "backfill",
            ComponentCostBucket.TestingCommissioning => "testing",
            _ => "transport"
        };
    }

    public static UnitRateMode Create(AnalysisTemplateVersion source, ProjectAnalysisOverride inputs, string currency)
    {
        // Statuses are keyed by component id, so ToDictionary throws if the review returns a
        // component twice, and the statuses indexer below throws if a calculated component has no
        // status.
        var calculation = QsAnalysisCalculator.Calculate(source, inputs);
        var statuses = AnalysisInputReview.Assess(source, inputs, calculation, currency)
            .ToDictionary(s => s.ComponentId);

        var entries = new List<UnitRateCostEntry>();

        // Profile path: one row per component resource.
        if (source.MechanicalProfileId.Length > 0 || source.ElectricalProfileId.Length > 0)
        {
            // Every calculated component gets a row here, whether or not it is marked Included,
            // and the row id is the component id rather than a category id.
            foreach (var row in calculation.Components)
            {
                var c = row.Component;
                var status = statuses[c.Id];
                // A null Amount marks a row whose quantity or rate is still unknown, so it is not
                // priced as zero. Responsibility decisions are looked up by component id in the
                // inputs and take the default value when absent.
                entries.Add(new UnitRateCostEntry(
                    c.Id,
                    c.Label,
                    new BilingualText(c.Label.En + " / " + c.Unit, c.Label.Display("ar") + " / " + c.Unit),
                    c.Bucket)
                {
                    Electrical = c.Electrical,
                    ElectricalDecision = inputs.ElectricalResponsibilities.GetValueOrDefault(c.Id),
                    Mechanical = c.Mechanical,
                    RequiresScopeDecision = c.RequiresScopeDecision,
                    MechanicalDecision = inputs.MechanicalResponsibilities.GetValueOrDefault(c.Id),
                    Required = true,
                    Amount = status.QuantityKnown && status.RateKnown ? row.Cost : null,
                    ComponentIds = [c.Id],
                    CommercialScope = c.CommercialScope,
                    ScopeReason = c.Electrical ? "Structured Electrical installation resource" : "Structured Mechanical installation resource",
                    ScopeEngineer = "Family catalog",
                    ScopeAtUtc = DateTimeOffset.UtcNow
                });
            }

            // The stored source template has BuildUp cleared; Compile sets it again to the book
            // being compiled.
            return new UnitRateMode(source with { BuildUp = null }, inputs, entries);
        }

        foreach (var category in Categories)
        {
            // Only components marked Included count toward a category.
            var owned = calculation.Components.Where(c => Group(c.Component) == category.Id && c.Included).ToArray();
            // Entries grows by one per added category, so the first five categories are always
            // emitted, even when empty, and later empty ones are skipped: with no civil
            // components, "civil" gets no row.
            if (owned.Length == 0 && entries.Count >= 5) continue;
            // Amount is summed only when every owned component has a known quantity and rate; an
            // empty category is never complete, so its Amount is null.
            var complete = owned.Length > 0 && owned.All(c => statuses[c.Component.Id].QuantityKnown && statuses[c.Component.Id].RateKnown);
            entries.Add(new UnitRateCostEntry(
                category.Id,
                category.Label,
                new BilingualText(
                    string.Join(" + ", owned.Select(p => p.Component.Label.En)),
                    string.Join(" + ", owned.Select(p => p.Component.Label.Display("ar")))),
                category.Bucket)
            {
                // The category takes a scope only when all owned components carry the same
                // non-null one: Supply with Supply gives Supply, Supply with null gives null,
                // which later falls back to DefaultScope.
                Required = owned.Length > 0,
                Amount = complete ? owned.Sum(p => p.Cost) : null,
                ComponentIds = owned.Select(p => p.Component.Id).ToList(),
                CommercialScope = owned.Length > 0 && owned.All(p => p.Component.CommercialScope != null) && owned.Select(p => p.Component.CommercialScope).Distinct().Count() == 1 ? owned[0].Component.CommercialScope : null,
                ScopeReason = owned.Length > 0 ? "Structured family component responsibility" : "",
                ScopeEngineer = owned.Length > 0 ? "Family catalog" : "",
                ScopeAtUtc = owned.Length > 0 ? DateTimeOffset.UtcNow : default
            });
        }

        return new UnitRateMode(source with { BuildUp = null }, inputs, entries);
    }

    /// <summary>
    /// Entries missing from the recomputed mode are kept unchanged. The edited entry becomes
    /// detailed again and loses its quotation link and coverage. Other direct entries keep their
    /// amounts, and other detailed entries take the recomputed amount.
    /// </summary>
    public static UnitRateMode UseResourceInputs(UnitRateMode mode, ProjectAnalysisOverride inputs, string editedEntryId, string currency)
    {
        // An edited resource input changes components, not the quotation. Keep
        // every non-edited overwrite; only the edited row becomes detailed again.
        var calculated = Create(mode.SourceTemplate, inputs, currency).Entries.ToDictionary(e => e.Id);
        return mode with
        {
            SourceInputs = inputs,
            Entries = mode.Entries.Select(entry =>
            {
                if (!calculated.TryGetValue(entry.Id, out var computed)) return entry;
                return entry.Id == editedEntryId
                    ? entry with
                    {
                        Direct = false,
                        Amount = computed.Amount,
                        DetailQuantity = null,
                        DetailRate = null,
                        Expression = "",
                        QuotationLineKey = "",
                        QuotationCoveredEntries = []
                    }
                    : entry.Direct ? entry : entry with { Amount = computed.Amount };
            }).ToList()
        };
    }
    /// <summary>
    /// Turns the selected mode into the template and inputs that price the item: detailed entries
    /// keep their components, a direct entry becomes one "unit-cost-" component of quantity 1 per
    /// BOQ unit at its amount, and entries the mode excludes or a quotation covers are left out.
    /// </summary>
    public static (AnalysisTemplateVersion Template, ProjectAnalysisOverride Inputs) Compile(UnitRateBuildUp book, string unit)
    {
        // Validation throws on a missing mode, duplicate ids, overlapping quotation coverage or
        // double ownership before anything is compiled.
        UnitRateScopePolicy.Validate(book);
        var mode = book.Modes[book.Scope];
        var included = mode.Entries.Where(e => UnitRateScopePolicy.Included(book, e)).ToArray();
        // Only detailed entries keep their source components. Components of direct or
        // quotation-covered entries are dropped, and their rates and quantities are filtered out
        // with them.
        var kept = included.Where(e => !e.Direct).SelectMany(e => e.ComponentIds).ToHashSet(StringComparer.Ordinal);
        var components = mode.SourceTemplate.Components.Where(c => kept.Contains(c.Id)).ToList();
        var inputs = mode.SourceInputs;
        var rates = inputs.Rates.Where(p => kept.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        // Evidence and zero-cost reasons are copied whole rather than filtered by the kept ids.
        var evidence = new Dictionary<string, AnalysisRateEvidence>(inputs.RateEvidence);
        var zeroReasons = new Dictionary<string, string>(inputs.ZeroCostReasons);
        // A direct entry with a null Amount adds no component, so its cost is left out. Example:
        // direct "labor" at 12.5 becomes component "unit-cost-labor" with fixed quantity 1 and
        // rate 12.5, which is 12.5 per BOQ unit.
        foreach (var entry in included.Where(e => e.Direct && e.Amount != null))
        {
            var id = "unit-cost-" + entry.Id;
            components.Add(new AnalysisComponent(id, entry.Label, "unit-rate-build-up", entry.Bucket, unit, id + ":quantity", id + ":rate", id + ":cost", AnalysisQuantityKind.Fixed, 1m, "") { CommercialScope = entry.CommercialScope });
            rates[id] = entry.Amount!.Value;
            evidence[id] = entry.Evidence;
            if (entry.ZeroReason.Length > 0) zeroReasons[id] = entry.ZeroReason;
        }
        // The revision is raised to at least 1: 0 becomes 1, and 3 stays 3.
        var template = mode.SourceTemplate with { Components = components, BuildUp = book, UnitRateScopeRevision = Math.Max(1, mode.SourceTemplate.UnitRateScopeRevision) };
        return (template, inputs with
        {
            Rates = rates,
            Quantities = inputs.Quantities.Where(p => kept.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value),
            RateEvidence = evidence,
            ZeroCostReasons = zeroReasons
        });
    }
}
