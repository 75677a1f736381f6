/*
 * Turns a bill-of-quantities item into an engineering profile. It normalizes the description, cuts
 * it to the primary clause before connectors such as "with", and combines an extractor parse,
 * discipline scope analysis and canonical family resolution to choose the family. Ordered keyword
 * tables then set commercial scope and status, system role and service system, with the first
 * matching entry winning. Profiles are cached by a SHA-256 fingerprint through weak references, so
 * a collected profile is rebuilt on the next call.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Classification;

public sealed partial class MEPItemSemanticNormalizer
{
    /// <summary>
    /// Version is hashed into every fingerprint, so changing it changes every cache key as well as
    /// the profile's NormalizationVersion.
    /// </summary>
    public const string Version = "1.0.2-canonical-family";
    /// <summary>
    /// Weak references let collected profiles vanish, but their dead entries stay in the dictionary
    /// and still count toward CachedItems and the size cap.
    /// </summary>
    private readonly ConcurrentDictionary<string, WeakReference<EngineeringItemProfile>> _cache = new(StringComparer.Ordinal);
    private readonly MepStructuredEntityExtractor _technical = new();
    /// <summary>
    /// Within one context the first matching row wins, so "supply only" beats the broader
    /// supply-and-install terms, and the generic "complete with" row is tried last.
    /// </summary>
    private static readonly (CommercialScope Scope, string[] Terms)[] ScopeRules =
    [
        (CommercialScope.SupplyOnly, ["supply only", "توريد فقط"]),
        (CommercialScope.InstallationOnly, ["installation only", "install only", "تركيب فقط"]),
        (CommercialScope.LabourOnly, ["labour only", "labor only", "مصنعيه فقط"]),
        (CommercialScope.MaterialOnly, ["material only", "materials only"]),
        (CommercialScope.SupplyAndInstall, ["supply and install", "supply install", "supply installation", "s i", "توريد وتركيب"]),
        (CommercialScope.TestingAndCommissioning, ["testing and commissioning", "test and commission", "اختبار وتشغيل"]),
        (CommercialScope.TestingOnly, ["testing only", "test only", "اختبار فقط"]),
        (CommercialScope.CompleteScope, ["fully complete", "complete with", "complete scope", "شامل", "بالكامل"])
    ];
    /// <summary>
    /// Tried in order against the primary clause only, so text with both "excluded" and "optional"
    /// becomes Excluded.
    /// </summary>
    private static readonly (CommercialStatus Status, string[] Terms)[] StatusRules =
    [
        (CommercialStatus.Excluded, ["excluded", "not included", "غير مشمول", "مستثني"]),
        (CommercialStatus.ByOthers, ["by others", "بواسطه الغير", "بمعرفه الغير"]),
        (CommercialStatus.ClientSupply, ["client supply", "client supplied", "free issue", "توريد المالك"]),
        (CommercialStatus.Provisional, ["provisional sum", "prime cost sum", "pc sum", "مبلغ احتياطي"]),
        (CommercialStatus.Optional, ["optional", "اختياري"]),
        (CommercialStatus.Alternative, ["alternative", "بديل"]),
        (CommercialStatus.ContractorSupply, ["contractor supply", "contractor supplied"])
    ];
    /// <summary>
    /// The first matching row wins, so a description containing both "riser" and "branch" is given
    /// Riser.
    /// </summary>
    private static readonly (EngineeringSystemRole Role, string[] Terms)[] RoleRules =
    [
        (EngineeringSystemRole.Riser, ["riser", "رايزر"]), (EngineeringSystemRole.Stack, ["stack"]),
        (EngineeringSystemRole.Branch, ["branch", "فرعي"]), (EngineeringSystemRole.Main, ["main", "رئيسي"]),
        (EngineeringSystemRole.Header, ["header"]), (EngineeringSystemRole.Drop, ["drop"]),
        (EngineeringSystemRole.Backbone, ["backbone"]), (EngineeringSystemRole.Loop, ["loop", "حلقه"]),
        (EngineeringSystemRole.FinalConnection, ["final connection"]),
        (EngineeringSystemRole.Return, ["chw return", "return pipe", "return air", "chwr"]),
        (EngineeringSystemRole.Supply, ["chw supply", "supply pipe", "supply air", "chws"]),
        (EngineeringSystemRole.Exhaust, ["exhaust", "extract"])
    ];

    public int CachedItems => _cache.Count;

    public EngineeringItemProfile Normalize(BoqItem item)
    {
        var fingerprint = FingerprintFor(item);
        // On a miss with a dead target, weak stays non-null, which lets the store further down
        // refresh that key even when the cache is full.
        if (_cache.TryGetValue(fingerprint, out var weak) && weak.TryGetTarget(out var cached)) return cached;
        var normalizedDescription = MepDescriptionNormalizer.Normalize(item.Description);
        // Drops accessories after connectors, so the technical parse, role and connection describe
        // the main item rather than what it comes with.
        var primaryDescription = PrimaryClause(normalizedDescription);
        var technicalText = string.Join(' ', primaryDescription, item.GeneralDescription, item.Specification);
        var technical = _technical.Parse(technicalText, item.Unit, "", null);
        // Uses the raw description, because the primary clause would cut off scope phrases such as
        // "complete with". The description, general description and section are searched in that
        // order.
        var commercial = ResolveCommercial(item.Description, item.GeneralDescription, item.Section);
        var disciplineText = TextNormalizer.NormalizeForDiscipline(item.Section + " " + technicalText);
        // A decisive mechanical scope supplies the family in upper case with underscores, e.g.
        // "Fan Coil" becomes "FAN_COIL". Otherwise the extractor's family is used.
        var scope = DisciplineScopeEngine.Analyze(item.Description);
        var family = scope.PrimaryDiscipline == MepDiscipline.Mechanical && scope.IsDecisive
            ? scope.Family.ToUpperInvariant().Replace(' ', '_') : technical.Family;
        // Final fallback when neither the scope analysis nor the extractor produced a family.
        if (family.Length == 0) family = FamilyKeyBuilder.Build(primaryDescription, item.Discipline).ItemType;
        var (canonicalDefinition, canonicalResolution) = CanonicalItemFamily.Resolve(item);
        // A canonical definition counts only when the resolution's suggested family equals its id.
        var canonicalFamily = canonicalResolution.SuggestedFamily == canonicalDefinition.Id ? canonicalDefinition : null;
        // A confirmed canonical family overrides the earlier choice, but a specific extractor
        // family still beats the canonical legacy type unless it is empty or "GENERIC"; an empty
        // legacy type keeps the earlier choice.
        if (canonicalFamily is not null)
            family = technical.Family.Length > 0 && technical.Family != "GENERIC" ? technical.Family
                : canonicalFamily.LegacyItemType.Length > 0 ? canonicalFamily.LegacyItemType : family;
        var material = technical.Material;
        // Carbon steel is checked first and black steel second, and either replaces the
        // extractor's material.
        if (Has(disciplineText, "carbon steel")) material = "CARBON_STEEL";
        else if (Has(disciplineText, "black steel")) material = "BLACK_STEEL";
        var system = ResolveSystem(item.Discipline, disciplineText);
        // ItemType mirrors Family. Armour checks "unarmoured" before "swa" and "awa". VoltageClass
        // takes the first match, e.g. "0.6/1 kV" becomes "0.6/1KV", or "" when nothing matches.
        var profile = new EngineeringItemProfile
        {
            NormalizationVersion = Version, SemanticFingerprint = fingerprint,
            PrimaryDiscipline = item.Discipline, NormalizedDescription = normalizedDescription,
            System = system.System, Subsystem = system.Subsystem, Family = family, ItemType = family,
            CanonicalFamilyId = canonicalFamily?.Id ?? "",
            Material = material, Specification = item.Specification, Standard = technical.Standard,
            PressureClass = technical.PressureClass, ScheduleClass = technical.Schedule,
            ConnectionType = Connection(primaryDescription, technical.ConnectionType),
            CableCores = technical.Cores, ConductorAreaMm2 = technical.CrossSectionMm2,
            ConductorMaterial = technical.Conductor,
            CableInsulation = Has(disciplineText, "xlpe") ? "XLPE" : "",
            CableArmour = Has(disciplineText, "unarmoured", "unarmored") ? "NONE"
                : Has(disciplineText, "swa") ? "SWA" : Has(disciplineText, "awa") ? "AWA" : "",
            CableSheath = Has(disciplineText, "lszh") ? "LSZH" : Has(disciplineText, "pvc") ? "PVC" : "",
            VoltageClass = VoltagePattern().Match(technicalText).Value.ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal),
            Insulation = InsulationPattern().Match(technicalText).Value,
            CommercialScope = commercial.Scope, CommercialStatus = commercial.Status,
            CommercialScopeEvidence = commercial.ScopeEvidence, CommercialStatusEvidence = commercial.StatusEvidence,
            WorkStage = item.WorkStage, SystemRole = ResolveRole(primaryDescription),
            Unit = EngineeringUnitNormalizer.Normalize(item.Unit), Measures = EngineeringSizeNormalizer.Parse(technicalText),
            RelatedEquipment = scope.RelatedEquipment
        };
        // New keys stop being cached at 20000 entries, but a key already present is still
        // refreshed. Uncached profiles are returned all the same.
        if (_cache.Count < 20000 || weak is not null) _cache[fingerprint] = new(profile);
        return profile;
    }

    /// <summary>
    /// The unit separator keeps adjacent fields from running together, and pricing overrides are
    /// serialized so items differing only in overrides get different keys. The result is 64 hex
    /// characters.
    /// </summary>
    public static string FingerprintFor(BoqItem item) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001F',
        Version, FamilyResolution.SourceFingerprint(item),
        JsonSerializer.Serialize(item.PricingContextOverrides)))));

    /// <summary>
    /// Blank contexts are skipped. Scope and status are resolved independently, each taking the
    /// first context that matches and keeping that context's raw text as evidence. When nothing
    /// matches, both stay Unknown with empty evidence.
    /// </summary>
    public static CommercialScopeAssessment ResolveCommercial(params string[] contexts)
    {
        var scope = CommercialScope.Unknown; var status = CommercialStatus.Unknown;
        var scopeEvidence = ""; var statusEvidence = "";
        foreach (var value in contexts.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            var text = TextNormalizer.NormalizeForDiscipline(value);
            if (scope == CommercialScope.Unknown)
                foreach (var rule in ScopeRules)
                    if (Has(text, rule.Terms)) { scope = rule.Scope; scopeEvidence = value; break; }
            if (status == CommercialStatus.Unknown)
            {
                // Status is read only from the primary clause, so "valve complete with optional
                // actuator" reduces to "valve" and is not marked Optional.
                var clause = TextNormalizer.NormalizeForDiscipline(PrimaryClause(MepDescriptionNormalizer.Normalize(value)));
                foreach (var rule in StatusRules)
                    if (Has(clause, rule.Terms)) { status = rule.Status; statusEvidence = value; break; }
            }
        }
        return new(scope, status, scopeEvidence, statusEvidence);
    }

    private static EngineeringSystemRole ResolveRole(string text)
    {
        var normalized = TextNormalizer.NormalizeForDiscipline(text);
        foreach (var rule in RoleRules) if (Has(normalized, rule.Terms)) return rule.Role;
        return EngineeringSystemRole.Unknown;
    }

    /// <summary>
    /// For electrical items, the first term found names the system, e.g. "Fire Alarm" gives
    /// ("FIRE_ALARM", "Fire Alarm"), and unmatched items default to power. For other disciplines
    /// the checks run in a fixed order, so chilled water wins over the later air-distribution
    /// terms, and unmatched items fall back to MECHANICAL with an empty subsystem.
    /// </summary>
    private static (string System, string Subsystem) ResolveSystem(MepDiscipline discipline, string text)
    {
        if (discipline == MepDiscipline.Electrical)
        {
            foreach (var term in new[] { "Fire Alarm", "CCTV", "Access Control", "Public Address", "SMATV",
                "Telephone", "Intercom", "BMS", "Data", "Earthing", "Lightning Protection", "Lighting" })
                if (Has(text, term)) return (term.ToUpperInvariant().Replace(' ', '_'), term);
            return ("POWER", "Electrical Power");
        }
        if (Has(text, "chilled water", "chiled water", "chw", "chws", "chwr", "مياه مثلجه")) return ("HVAC", "Chilled Water");
        if (Has(text, "refrigerant", "vrf", "vrv", "split ac", "dx")) return ("HVAC", "Refrigerant");
        if (Has(text, "fire fighting", "fire figthing", "fire pump", "sprinkler", "hydrant", "hose reel", "مكافحه الحريق"))
            return ("FIRE_FIGHTING", "Fire Fighting");
        if (Has(text, "hvac", "fcu", "ahu", "air handling", "fan coil", "duct", "ductwork", "diffuser", "grille",
            "ventilation", "air conditioning", "مجاري الهواء", "موزع هواء")) return ("HVAC", "Air Distribution");
        if (Has(text, "drainage", "waste", "soil", "sanitary", "صرف")) return ("PLUMBING", "Drainage");
        if (Has(text, "hot water", "مياه ساخنه")) return ("PLUMBING", "Hot Water");
        if (Has(text, "cold water", "domestic water", "ppr", "plumbing", "pumbing", "pluming", "مياه بارده"))
            return ("PLUMBING", "Domestic Water");
        return ("MECHANICAL", "");
    }
    /// <summary>
    /// "wafer" is checked before "lug"; if neither appears, the extractor's connection type is
    /// kept.
    /// </summary>
    private static string Connection(string text, string fallback)
    { var t = TextNormalizer.NormalizeForDiscipline(text); return Has(t, "wafer") ? "WAFER" : Has(t, "lug") ? "LUG" : fallback; }
    /// <summary>
    /// Padding with spaces lets connectors match at either end of the text, and the cut is made at
    /// the earliest connector found. For example, "pipe 50mm with fittings including supports"
    /// becomes "pipe 50mm". Matching is ordinal and case-sensitive, so the input is expected to be
    /// normalized already.
    /// </summary>
    private static string PrimaryClause(string text)
    {
        var value = " " + text + " "; var cut = value.Length;
        foreach (var connector in new[] { " complete with ", " including ", " with ", " شامل ", " شامله " })
        { var index = value.IndexOf(connector, StringComparison.Ordinal); if (index >= 0) cut = Math.Min(cut, index); }
        return value[..cut].Trim();
    }
    /// <summary>
    /// True when any one of the terms is found by the phrase matcher.
    /// </summary>
    private static bool Has(string normalized, params string[] terms) => terms.Any(term => TextNormalizer.ContainsPhrase(normalized, term));
    /// <summary>
    /// The match times out after 100 ms. It matches values such as "400V", "11kV" and "0.6/1 kV".
    /// </summary>
    [GeneratedRegex(@"\b\d+(?:\.\d+)?(?:/\d+(?:\.\d+)?)?\s*(?:kV|V)\b", RegexOptions.IgnoreCase, 100)] private static partial Regex VoltagePattern();
    /// <summary>
    /// Matches "25mm thick insulation" or "insulation 25 mm"; only the first match is used.
    /// </summary>
    [GeneratedRegex(@"\b(?:\d+(?:\.\d+)?\s*mm\s*(?:thick\s*)?insulation|insulation\s*\d+(?:\.\d+)?\s*mm)\b", RegexOptions.IgnoreCase, 100)] private static partial Regex InsulationPattern();
}
