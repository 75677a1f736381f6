/*
 * Loads a catalog of engineering primitive definitions from five embedded JSON resources and
 * checks each one, then turns a resolved priced item into a spreadsheet-style analysis template.
 * Compile keeps only the item's primitives whose responsibility puts them in scope, orders them,
 * and requires a traced "Applicable" decision for each. It then caches CompileCore's result under
 * a JSON key built from every input that shapes the layout. CompileCore places shared drivers in
 * column H from row 4 and components in rows from 4, with quantity in E, rate in F and amount in
 * G, and sums G into a total cell. Inputs maps the item's driver values and confirmed driver
 * decisions onto those H cells.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed class DynamicTemplateCompiler
{
    /// <summary>
    /// Built once, the first time the type is used; an invalid or missing pack throws inside the
    /// type initializer, so the class becomes unusable rather than running with a partial catalog.
    /// </summary>
    static readonly IReadOnlyDictionary<string, DynamicPrimitiveDefinition> Primitives = ReadPrimitives();
    internal static IReadOnlyDictionary<string, DynamicPrimitiveDefinition> Definitions => Primitives;
    internal static IEnumerable<string> PrimitiveIds => Primitives.Keys;
    static IReadOnlyDictionary<string, DynamicPrimitiveDefinition> ReadPrimitives()
    {
        using var stream = typeof(DynamicTemplateCompiler).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.primitives.v1.json")
            ?? throw new InvalidDataException("Missing primitive pack.");
        using var expansion = typeof(DynamicTemplateCompiler).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.primitives.v2.json")
            ?? throw new InvalidDataException("Missing primitive expansion pack.");
        using var detailedComponents = typeof(DynamicTemplateCompiler).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.primitives.v3.json")
            ?? throw new InvalidDataException("Missing detailed component pack.");
        using var mechanicalResources = typeof(DynamicTemplateCompiler).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.primitives.mechanical.v1.json")
            ?? throw new InvalidDataException("Missing Mechanical resources.");
        using var electricalResources = typeof(DynamicTemplateCompiler).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.primitives.electrical.v1.json")
            ?? throw new InvalidDataException("Missing Electrical resources.");
        // The packs are concatenated in a fixed order and keyed by Id; ToDictionary throws if the
        // same Id appears twice, even across packs, and ids that differ only in case count as
        // different.
        var definitions = (JsonSerializer.Deserialize<List<DynamicPrimitiveDefinition>>(stream)
                               ?? throw new InvalidDataException("Invalid primitive pack.")).Concat(
                               JsonSerializer.Deserialize<List<DynamicPrimitiveDefinition>>(expansion) ?? throw new InvalidDataException("Invalid primitive expansion pack.")).Concat(
                               JsonSerializer.Deserialize<List<DynamicPrimitiveDefinition>>(detailedComponents) ?? throw new InvalidDataException("Invalid detailed component pack.")).Concat(
                               JsonSerializer.Deserialize<List<DynamicPrimitiveDefinition>>(mechanicalResources) ?? throw new InvalidDataException("Invalid Mechanical resources.")).Concat(
                               JsonSerializer.Deserialize<List<DynamicPrimitiveDefinition>>(electricalResources) ?? throw new InvalidDataException("Invalid Electrical resources."))
                              .ToDictionary(p => p.Id, StringComparer.Ordinal);
        foreach (var definition in definitions.Values)
        {
            // Drivers and formula references are structurally validated; never ship a placeholder.
            var used = Regex.Matches(definition.Formula, @"\{([^}]+)\}").Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
            // Three rules: the placeholder set must equal the driver id set, driver ids must be
            // unique (SetEquals alone ignores repeats), and the unit must not be blank. For
            // example, formula "{length}*{waste}" with drivers length and waste passes, but the
            // same formula with only a length driver throws.
            if (!used.SetEquals(definition.Drivers.Select(d => d.Id)) || definition.Drivers.Select(d => d.Id).Distinct().Count() != definition.Drivers.Count || string.IsNullOrWhiteSpace(definition.Unit))
                throw new InvalidDataException("Unresolved or unused quantity driver / measurement unit: " + definition.Id);
        }
        return definitions;
    }
    /// <summary>
    /// An unknown id falls back to a label whose first text is the id itself and whose second text
    /// is empty.
    /// </summary>
    public static BilingualText ComponentName(string id) => Primitives.TryGetValue(id, out var d) ? d.Label : new BilingualText(id, "");

    /// <summary>
    /// The cache belongs to each compiler instance. Items that serialize to the same key share one
    /// compiled template.
    /// </summary>
    readonly ConcurrentDictionary<string, DynamicCompiledTemplate> cache = new(StringComparer.Ordinal);
    public DynamicCompiledTemplate Compile(DynamicResolvedItem item)
    {
        if (!item.IsPriced) throw new InvalidOperationException("Header, total and unpriced rows do not have price analyses.");
        if (item.Family.Family == "Unclassified Items") throw new InvalidDataException("Confirm the product family before generating an engineering analysis.");
        // Sort weights: main-material 0, equipment 1, any other id 10, installation 80, testing
        // 90, commissioning 91, civil-interface 95, architectural-interface 96. Ties are broken by
        // ordinal id, so [testing, cable, main-material, anchor] becomes main-material, anchor,
        // cable, testing.
        var included = item.Primitives.Where(id => item.Responsibilities[id] is DynamicResponsibility.ExplicitScope or DynamicResponsibility.New or DynamicResponsibility.UserConfirmed).OrderBy(id => id switch { "main-material" => 0, "equipment" => 1, "installation" => 80, "testing" => 90, "commissioning" => 91, "civil-interface" => 95, "architectural-interface" => 96, _ => 10 }).ThenBy(id => id, StringComparer.Ordinal).ToArray();
        if (item.PricingContext is null) throw new InvalidDataException("ResolvedItemPricingContext is required for Dynamic Analysis.");
        foreach (var id in included)
        {
            // Every included component needs a decision on field "component.<id>" with value
            // "Applicable" and a non-empty rule and source document.
            if (!item.PricingContext.Decisions.Any(d => d.Field == "component." + id && d.Value == "Applicable" && d.Evidence.Rule.Length > 0 && d.Evidence.SourceDocument.Length > 0))
                throw new InvalidDataException("Untraced Dynamic Analysis component: " + id);
        }
        // Primitives left out of scope are not priced; they are listed as excluded or interface
        // items in the recommendations.
        var interfaces = item.Primitives.Except(included, StringComparer.Ordinal).ToArray();
        // The key holds the included and excluded lists in their final order plus the testing
        // flag, because each of these changes the rows, formulas or template flags that
        // CompileCore produces.
        var key = JsonSerializer.Serialize(new { item.Family.Id, item.Family.Version, item.Family.Name, item.Family.Division, item.Family.Family, item.Identity.Unit, item.Identity.Discipline, item.Identity.Scope.Installation, included, interfaces, item.Identity.Parameters, suppressLegacyTesting = SuppressTesting(item) });
        return cache.GetOrAdd(key, _ => CompileCore(item, included, interfaces));
    }
    /// <summary>
    /// A null pricing context makes the whole expression null, so the pattern fails and the result
    /// is false.
    /// </summary>
    static bool SuppressTesting(DynamicResolvedItem item) => item.PricingContext?.Responsibilities["Testing"].State is Applicability.Applicable or Applicability.ExplicitScope or Applicability.Newly or Applicability.UserConfirmed;
    static DynamicCompiledTemplate CompileCore(DynamicResolvedItem item, string[] included, string[] interfaces)
    {
        // An included id with no catalog entry throws, so every row has a definition.
        var definitions = included.Select(id => Primitives.TryGetValue(id, out var d) ? d : throw new InvalidDataException($"Unknown engineering primitive: {id}")).ToArray();
        var shared = SharedEngineeringDriverRegistry.Resolve(definitions);
        var sharedDrivers = shared.Select(r => r.Definition).ToArray();
        // The nth shared driver gets cell H(n+4), so the first is H4 and the third is H6. A
        // repeated driver id would make ToDictionary throw.
        var addresses = sharedDrivers.Select((d, n) => (d.Id, "H" + (n + 4))).ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal);
        var components = new List<AnalysisComponent>();
        var formulas = new List<AnalysisFormula>();
        var constants = new Dictionary<string, decimal>();
        for (var n = 0; n < definitions.Length; ++n) {
            // Component n sits in row n+4, the same starting row as the drivers.
            var d = definitions[n]; var r = n + 4;
            // Placeholders become driver cells: "{length}*2" becomes "H4*2" when length is the
            // first shared driver. A placeholder with no address throws KeyNotFoundException.
            var formula = Regex.Replace(d.Formula, @"\{([^}]+)\}", m => addresses[m.Groups[1].Value]);
            // The unit "$boq" means the component takes the item's own BOQ unit.
            var unit = d.Unit == "$boq" ? item.Identity.Unit : d.Unit;
            // A formula that parses as a plain number is Fixed and carries that constant. A
            // formula that is exactly one "factor" driver placeholder is RecommendedFactor.
            // Anything else is Calculated, and its constant stays 0 because TryParse failed.
            var kind = decimal.TryParse(formula, NumberStyles.Number, CultureInfo.InvariantCulture, out var constant) ? AnalysisQuantityKind.Fixed
                : d.Drivers.Count == 1 && d.Drivers[0].Unit == "factor" && d.Formula == "{" + d.Drivers[0].Id + "}" ? AnalysisQuantityKind.RecommendedFactor : AnalysisQuantityKind.Calculated;
            // The mech-main and elec-main rows take the family name as their label. Enum.Parse
            // throws on an unknown bucket string. The scope is Supply only for supply items that
            // are not installation material.
            components.Add(new AnalysisComponent(d.Id, d.Id is "mech-main" or "elec-main" ? item.Family.Name : d.Label, d.Type, Enum.Parse<ComponentCostBucket>(d.Bucket), unit,
                "E" + r, "F" + r, "G" + r, kind, constant, formula) with { Electrical = d.Electrical, Mechanical = d.Mechanical,
                    RequiresScopeDecision = d.ScopeReviewRequired,
                    RequiresPerBoqQuantityOverride = RequiresQuantityBasisReview(d, item.Identity.Unit),
                    CommercialScope = d.Supply && !d.InstallationMaterial ? UnitRateCostScope.Supply : UnitRateCostScope.Installation });
            formulas.Add(new(Cell: "E" + r, Expression: formula));
            formulas.Add(new(Cell: "G" + r, Expression: "E" + r + "*F" + r));
            // Every rate cell starts at zero, so amounts are zero until rates are supplied.
            constants["F" + r] = 0m;
        }
        // The total row goes past whichever list is longer. With 3 components and 5 drivers, the
        // total lands in G9 and does not overlap any row.
        var batch = 4 + Math.Max(definitions.Length, sharedDrivers.Length);
        // With 3 components this gives SUM(G4:G6); with none, the total is the literal 0.
        formulas.Add(new("G" + batch, definitions.Length == 0 ? "0" : "SUM(G4:G" + (definitions.Length + 3) + ")"));
        // Missing mechanical inputs are read only when installation is in scope, by splitting the
        // stored value on '|'. Empty recommendation lines are dropped before joining.
        return new(new AnalysisTemplateVersion {
            ElectricalProfileId = ElectricalCostCatalog.Profile(item.Family.Id)?.Id ?? "",
            ElectricalLengthApplicable = ElectricalCostCatalog.Profile(item.Family.Id)?.LengthApplicable ?? false,
            MechanicalProfileId = item.Identity.Parameters.GetValueOrDefault("mechanical.profile",""),
            MechanicalMissingInputs = item.Identity.Scope.Installation && item.Identity.Parameters.TryGetValue("mechanical.missing", out var mm) ? mm.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList() : [],
            SuppressLegacyTestingFactor = SuppressTesting(item),
            TemplateId = item.Family.Id, Version = item.Family.Version,
            Item = new(item.Family.Id, item.Identity.Discipline, item.Family.Division, item.Family.Family, item.Family.Name, item.Family.Name, item.Identity.Unit),
            Drivers = sharedDrivers.Select(d => new AnalysisDriver(addresses[d.Id], d.Label, d.Unit, d.Default, 0)).ToList(),
            Components = components, Formulas = formulas, Constants = constants, TotalCell = "G" + batch,
            SourceStartRow = 1, SourceEndRow = batch, SourceSheet = item.Identity.Discipline + " Item Analysis", SourceHash = "dynamic:" + item.Family.Version,
            Recommendations = string.Join("\n", new[]{interfaces.Length>0?"Excluded / interface: "+string.Join(", ",interfaces):"",
                            string.Join("\n", shared.Where(r => r.RequiresExplicitValue).Select(r => "Confirm shared input " + r.Definition.Id + " (" + r.Definition.Unit + "): differing defaults from " + string.Join(", ", r.Sources.Select(s => s.Owner)) + "; no default approved.")) }.Where(s=>s.Length>0))
        }, addresses, interfaces);
    }
    public static ProjectAnalysisOverride Inputs(DynamicCompiledTemplate compiled, DynamicResolvedItem item, QsProjectProfile profile)
    {
        if (item.PricingContext is null) throw new InvalidDataException("Missing pricing context.");
        // Driver values with no cell in this template are dropped; each kept value is keyed by its
        // H cell.
        var drivers = item.PricingContext.Composition.Drivers.Where(p => compiled.DriverCells.ContainsKey(p.Key)).ToDictionary(p => compiled.DriverCells[p.Key], p => p.Value);
        // Only "driver.<id>" decisions marked ProjectSpecified or EngineerOverride count. The
        // slice [7..] strips the seven-character prefix, and ids without a cell are discarded
        // before duplicates are removed.
        var confirmed = item.PricingContext.Decisions.Where(d => d.Field.StartsWith("driver.", StringComparison.Ordinal)
                && d.Evidence.Verification is RenriRio.Core.PricingIntelligence.KnowledgeStatus.ProjectSpecified or RenriRio.Core.PricingIntelligence.KnowledgeStatus.EngineerOverride)
                .Select(d => compiled.DriverCells.GetValueOrDefault(d.Field[7..])).Where(cell => cell is not null).Cast<string>().Distinct().ToList();
        return new() { Drivers = drivers, ConfirmedDrivers = confirmed };
    }
    public static bool RequiresQuantityBasisReview(DynamicPrimitiveDefinition primitive, string boqUnit)
    {
        // Only placeholders that directly follow a '/' are captured, so "{area}/ {coverage}"
        // yields coverage but not area.
        var denominatorIds = Regex.Matches(primitive.Formula, @"/\s*\{([^}]+)\}").Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
        string[] physicalUnits = ["m", "m2", "m3"];
        var normalizedBoq = Classification.CostTechnicalNormalizer.NormalizeUnit(boqUnit);
        // This is true when any divisor driver's normalized unit is m, m2 or m3 and differs from
        // the normalized BOQ unit. For example, "{qty}/{length}" with length in m needs review
        // unless the BOQ unit also normalizes to m.
        return primitive.Drivers.Where(d => denominatorIds.Contains(d.Id)).Select(d => Classification.CostTechnicalNormalizer.NormalizeUnit(d.Unit))
            .Any(unit => physicalUnits.Contains(unit) && unit != normalizedBoq);
    }
}
