/*
 * Builds per-country engineering packs and a library of code engineering rules, and applies both
 * to resolved pricing contexts. Each pack is built from a `MepStandardRegistry` and the country
 * list in `QsProfileResolver`, and a version string chooses the engine or rule set to use.
 * `Resolve` picks a country's pack and falls back to the `INT` pack. Rules are indexed by
 * `StandardId`, so the standards applied to a project select their rules. `ValidateComponents`
 * checks that every component decision can be traced to evidence, `BindSourceTemplate` fills in
 * decisions that are untraced, and `ApplyManualInputs` copies manual override values into an
 * analysis override.
 */
using System.Collections.Frozen;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

public sealed class CountryAwareMepRulePackEngine
{
    public const string Version = "A2";
    /// <summary>
    /// Because the version passed here is "A1" and not `Version`, every legacy pack has an empty
    /// list where the Saudi pack would otherwise carry its four codes.
    /// </summary>
    public static CountryAwareMepRulePackEngine Legacy { get; } = new("A1", MepStandardRegistry.Legacy);
    public static CountryAwareMepRulePackEngine Default { get; } = new();

    public IReadOnlyDictionary<string, CountryEngineeringPack> Packs { get; }

    /// <summary>
    /// Builds one pack for each entry in `QsProfileResolver.Countries`. A pack lists the standards
    /// whose country is its own code or `INT`, but only the distinct non-empty authorities of its
    /// own country, so `INT` authorities are not copied into other packs. Packs are keyed
    /// case-insensitively by country code.
    /// </summary>
    public CountryAwareMepRulePackEngine(string version = Version,
        MepStandardRegistry? registry = null)
    {
        registry ??= MepStandardRegistry.Default;
        Packs = QsProfileResolver.Countries.Select(c => new CountryEngineeringPack(
            c.Code, c.En, version,
            "Partial — project specification / authority confirmation required",
            registry.Standards.Values.Where(s => s.Country == c.Code || s.Country == "INT")
                .Select(s => s.StandardId).ToArray(),
            version == Version && c.Code == "SA"
                ? new[] { "SBC-501", "SBC-401", "SBC-701", "SBC-801" } : [],
            new Dictionary<string, string> { ["Unit Rate"] = "BOQ Unit Rate",
                ["Schedule of Rates"] = "Schedule of Rates", ["مقطوعية"] = "Lump Sum",
                ["مقايسة"] = "BOQ Unit Rate" },
            registry.Standards.Values.Where(s => s.Country == c.Code && s.Authority.Length > 0)
                .Select(s => s.Authority).Distinct().ToArray(),
            ["Local adoption and applicable edition", "Regional authority amendments",
             "Package-specific engineering requirements"])
        {
            // Only `INT` is marked `Official`; every other country starts as `InProgress`.
            CoverageStatus = c.Code is "INT" ? CountryCoverageStatus.Official : CountryCoverageStatus.InProgress
        }).ToFrozenDictionary(p => p.Country, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "A1" and the current `Version` are accepted. Null or any other string throws, so an
    /// unsupported version never silently falls back to `Default`.
    /// </summary>
    public static CountryAwareMepRulePackEngine ForVersion(string? version) => version switch
    {
        "A1" => Legacy,
        Version => Default,
        _ => throw new InvalidDataException($"Unavailable Country Pack version: {version}")
    };

    /// <summary>
    /// The lookup ignores case, so "sa" finds `SA`. An unknown code gets the `INT` pack, and if the
    /// country list has no `INT` entry the indexer throws `KeyNotFoundException`.
    /// </summary>
    public CountryEngineeringPack Resolve(string country)
        => Packs.GetValueOrDefault(country) ?? Packs["INT"];
}

public sealed class CodeEngineeringRuleLibrary
{
    public const string Version = "A2";
    /// <summary>
    /// Every rule built here is `Applicable`, and its requirement text is extended with fixed
    /// wording that leaves method, quantity and rate to the project. Its evidence carries the
    /// standard and edition, `Specification` priority, `High` confidence, `Verified` status and
    /// this library's version.
    /// </summary>
    private static CodeEngineeringRule Rule(string id, string standard, string edition,
        ContextTarget target, string component, string requirement, string url, string section)
        => new(id, Version, standard, edition, target, component, Applicability.Applicable,
            requirement + "; method per project specification; quantity/duration from project or engineer; rate from cost database or engineer",
            new PricingEvidence(url, "", "", null, null, section,
                id + " — publisher scope only; no numerical clause encoded",
                EvidencePriority.Specification, EvidenceConfidence.High,
                KnowledgeStatus.Verified, Version)
            { StandardId = standard, StandardEdition = edition,
                Kind = ReferenceEvidenceKind.GeneralEngineeringGuidance,
                RequirementBasis = "Public publisher scope / contents, not verified mandatory technical clause" });

    /// <summary>
    /// The single "A1" rule is built directly rather than through `Rule`, so its evidence has no
    /// `StandardId` or `StandardEdition` set and carries its own version tag, "1".
    /// </summary>
    public static IReadOnlyList<CodeEngineeringRule> LegacyRules { get; } = [new("IEC-60364-6-verification", "A1", "IEC-60364-6", "2016", new ContextTarget(MepDiscipline.Electrical, "Power", "", "", null), "testing", Applicability.Applicable, "Electrical installation verification; method and quantity per project", new PricingEvidence("https://webstore.iec.ch/en/publication/24656", "", "", null, null, "", "Publisher scope abstraction", EvidencePriority.Specification, EvidenceConfidence.High, KnowledgeStatus.Verified, "1") { Kind = ReferenceEvidenceKind.GeneralEngineeringGuidance, RequirementBasis = "Publisher scope abstraction; no full technical clause encoded" })];


    /// <summary>
    /// Holds the legacy rule plus five more. Under "A2", a standard that has several rules returns
    /// all of them.
    /// </summary>
    public static IReadOnlyList<CodeEngineeringRule> VerifiedRules { get; } =
    [.. LegacyRules,
        Rule("IEC-60364-6-lighting", "IEC-60364-6", "2016", new ContextTarget(MepDiscipline.Electrical, "Lighting", "", "", null), "testing", "Electrical installation verification",
            "https://webstore.iec.ch/en/publication/24656", "Publisher scope"),
        Rule("NFPA-13-sprinkler-acceptance", "NFPA-13", "2022", new(MepDiscipline.Mechanical, "FireFighting", "M-FIRE-PIPE", "", null), "testing", "Sprinkler system acceptance",
            "https://link.nfpa.org/all-publications/13/2022", "Chapter 29"),
        Rule("NFPA-13-sprinkler-support", "NFPA-13", "2022", new(MepDiscipline.Mechanical, "FireFighting", "M-FIRE-PIPE", "", null), "supports", "Sprinkler piping support scope",
            "https://link.nfpa.org/all-publications/13/2022", "Chapter 17"),
        Rule("NFPA-20-fire-pump-acceptance", "NFPA-20", "2025", new(MepDiscipline.Mechanical, "", "M-PUMP", "", null), "testing", "Stationary fire pump acceptance",
            "https://link.nfpa.org/all-publications/20/2025", "Chapter 14"),
        Rule("NFPA-72-alarm-verification", "NFPA-72", "2022", new(MepDiscipline.Electrical, "ELV", "E-FIRE-ALARM", "", null), "testing", "Fire alarm inspection and testing scope",
            "https://link.nfpa.org/all-publications/72/2022", "Chapter 14"),
    ];

    /// <summary>
    /// Groups rules case-insensitively by `StandardId`, so one standard ID maps to every rule that
    /// carries it, in `VerifiedRules` order.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CodeEngineeringRule[]> Index =
        VerifiedRules.GroupBy(r => r.StandardId, StringComparer.OrdinalIgnoreCase)
            .ToFrozenDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// "A1" ignores the standards and always returns `LegacyRules`. "A2" takes the distinct
    /// standard IDs (case-insensitive), so a standard applied twice does not duplicate its rules,
    /// and an ID with no rules adds nothing. Any other version throws.
    /// </summary>
    public static IEnumerable<CodeEngineeringRule> ForVersion(string? version,
        IEnumerable<AppliedStandard> standards) => version switch
    {
        "A1" => LegacyRules,
        Version => standards.Select(s => s.Definition.StandardId).Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(id => Index.GetValueOrDefault(id, [])),
        _ => throw new InvalidDataException($"Unavailable Engineering Rules version: {version}")
    };

    /// <summary>
    /// Sprinkler rules (IDs starting "NFPA-13-sprinkler-") apply only when the description contains
    /// the word "sprinkler" or the Arabic term in the pattern. The fire-pump rule applies only
    /// where `IsFirePump` holds, and every other rule is always in scope. A regex running past 100
    /// ms throws instead of returning.
    /// </summary>
    public static bool WithinScope(CodeEngineeringRule r, MepItemSemanticContext item)
        => (!r.Id.StartsWith("NFPA-13-sprinkler-", StringComparison.Ordinal)
            || System.Text.RegularExpressions.Regex.IsMatch(
                item.NormalizedDescription, @"\bsprinkler\b|رشاش",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100)))
        && (r.Id != "NFPA-20-fire-pump-acceptance"
            || MepStandardRegistry.IsFirePump(item));
}

public static class StandardsExpansion
{
    /// <summary>
    /// Returns a copy that pins the three version settings to their current values and leaves all
    /// other settings as they were.
    /// </summary>
    public static PricingBasisSettings Enable(PricingBasisSettings current) => current with
    {
        StandardsRegistryVersion = MepStandardRegistry.Version,
        CountryPackVersion = "A2", EngineeringRulesVersion = CodeEngineeringRuleLibrary.Version
    };
}

public static class PricingContextApplication
{
    /// <summary>
    /// There are two checks, and the first failure throws. Each applied rule that has a standard ID
    /// needs a component decision matching its standard, edition and source document, at confidence
    /// `High` or above by enum order. Each non-recommendation template component needs an
    /// `Applicable` decision that has both a source document and a rule.
    /// </summary>
    public static void ValidateComponents(ResolvedItemPricingContext context,
                                          RenriRio.Core.Analysis.AnalysisTemplateVersion template)
    {
        foreach (var rule in context.AppliedRules.Where(r => r.StandardId.Length > 0))
            if (!context.Decisions.Any(d => d.Field == $"component.{rule.Component}"
                && d.Evidence.StandardId == rule.StandardId && d.Evidence.StandardEdition == rule.Edition
                && d.Evidence.SourceDocument == rule.Evidence.SourceDocument && d.Evidence.Confidence >= EvidenceConfidence.High))
                throw new InvalidDataException($"Untraced code requirement: {rule.Id}");
        foreach (var component in template.Components.Where(c => !c.IsRecommendation))
            if (!context.Decisions.Any(d => d.Field == $"component.{component.Id}" && d.Value == "Applicable"
                && d.Evidence.SourceDocument.Length > 0 && d.Evidence.Rule.Length > 0))
                throw new InvalidDataException($"Untraced analysis component: {component.Id}");
    }

    /// <summary>
    /// Works on a copy of the decisions and returns a new context, leaving the input unchanged. A
    /// component keeps its decisions only if one is standard-backed and some applied rule targets
    /// that component. Otherwise its decisions are replaced by a single decision sourced from the
    /// template. The fingerprint is re-hashed over the old fingerprint, the template and the
    /// approver.
    /// </summary>
    public static ResolvedItemPricingContext BindSourceTemplate(ResolvedItemPricingContext context,
                                                                RenriRio.Core.Analysis.AnalysisTemplateVersion template,
                                                                string approvedBy)
    {
        var decisions = context.Decisions.ToList();
        foreach (var c in template.Components)
            if (!decisions.Any(d => d.Field == $"component.{c.Id}" && d.Evidence.StandardId.Length > 0
                && context.AppliedRules.Any(r => r.Component == c.Id)))
            {
                // Removing before adding leaves exactly one decision for the field, so manual or
                // non-standard decisions for it are discarded.
                decisions.RemoveAll(d => d.Field == $"component.{c.Id}");
                // Recommendation components come out as `ReviewRequired`; all others come out as
                // `Applicable`.
                var state = c.IsRecommendation ? "ReviewRequired" : "Applicable";
                decisions.Add(new ResolvedPricingDecision("component." + c.Id, state, state,
                    new PricingEvidence("Analysis template " + template.TemplateId, template.SourceHash,
                        template.SourceSheet, null, template.SourceStartRow, "",
                        $"Source template component {c.Id}; match approval: {approvedBy}",
                        EvidencePriority.ProjectDefault, EvidenceConfidence.Confirmed,
                        KnowledgeStatus.GeneralDefault, template.Version), false));
            }
        return context with { Decisions = decisions, Fingerprint = GlobalMepPricingContextEngine.Hash(
            new { context.Fingerprint, template, approvedBy }) };
    }

    public static RenriRio.Core.Analysis.ProjectAnalysisOverride ApplyManualInputs(
        ResolvedItemPricingContext context,
        RenriRio.Core.Analysis.Dynamic.DynamicCompiledTemplate template,
        RenriRio.Core.Analysis.ProjectAnalysisOverride input)
    {
        // The dictionaries are copied so the caller's input keeps its original values, and entries
        // with no matching override are carried over unchanged.
        var rates = new Dictionary<string, decimal>(input.Rates);
        var quantities = new Dictionary<string, decimal>(input.Quantities);
        var drivers = new Dictionary<string, decimal>(input.Drivers);
        foreach (var decision in context.Decisions.Where(d => d.ManualOverride))
        {
            // Values are parsed with the invariant culture, so "1,250.5" becomes 1250.5.
            // Unparsable or negative values such as "-3" are skipped.
            if (!decimal.TryParse(decision.Value, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
                continue;
            // Splits at the first dot only, so "Rate.C1" gives ["Rate","C1"] and "Rate.a.b" gives
            // ["Rate","a.b"]. Fields without a dot are skipped.
            var parts = decision.Field.Split('.', 2);
            if (parts.Length != 2) continue;
            // Rates and quantities are kept only for component IDs in the template. Drivers and
            // factors are stored under the cell mapped in `DriverCells`, and a later decision with
            // the same key overwrites an earlier one.
            if (parts[0] == "Rate" && template.Template.Components.Any(c => c.Id == parts[1])) rates[parts[1]] = value;
            if (parts[0] == "Quantity" && template.Template.Components.Any(c => c.Id == parts[1])) quantities[parts[1]] = value;
            if ((parts[0] == "Driver" || parts[0] == "Factor") && template.DriverCells.TryGetValue(parts[1], out var cell))
                drivers[cell] = value;
        }
        return input with { Rates = rates, Quantities = quantities, Drivers = drivers };
    }

    /// <summary>
    /// Two items that differ only in parameter order or in `component.scope` get the same key,
    /// because parameters are sorted and that one is excluded before hashing.
    /// </summary>
    public static string TechnicalKey(RenriRio.Core.Analysis.Dynamic.DynamicResolvedItem item)
        => GlobalMepPricingContextEngine.Hash(new { item.Family.Id, item.Identity.Unit, item.Identity.Discipline,
            Parameters = item.Identity.Parameters.Where(p => p.Key != "component.scope").OrderBy(p => p.Key) });
}
