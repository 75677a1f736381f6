/*
 * Classifies one bill-of-quantities item and builds the pricing identity for it. Resolve joins the
 * item's text fields into one normalized string and picks a row kind and a priced flag. It parses
 * technical variables, caching them per text and location, and records any included or excluded
 * components the description names. A pricing context engine, rebuilt when the profile instance
 * changes, then supplies the family, scope and composition. The identity, the country settings and
 * the context are hashed into one fingerprint. DynamicCountryResolver maps a country code to a
 * fixed profile, falling back to the generic international one.
 */
using System.Collections.Concurrent;
using RenriRio.Core.Domain;
using System.Collections.Frozen;
using System.Text.Json;
using System.Collections.Generic;
using System.Buffers;
using System.Numerics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.UseCases;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed class DynamicAnalysisTemplatesEngine
{
    private readonly DynamicFamilyCatalog catalog;
    /// <summary>
    /// Built on first use in Resolve and reused while the same profile instance is passed; the test
    /// is by reference, so a new profile object with equal values still causes a rebuild.
    /// </summary>
    private GlobalMepPricingContextEngine? contextEngine;
    private QsProjectProfile? contextProfile;
    private readonly DynamicLanguageNormalizer language = new();
    private readonly DynamicTechnicalParser technical = new();
    /// <summary>
    /// Keyed by normalized text, a unit-separator character and the item location; entries are
    /// added but never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SortedDictionary<string, string>> parsed = new(StringComparer.Ordinal);
    public DynamicAnalysisTemplatesEngine(DynamicFamilyCatalog? families = null) => catalog = families ?? DynamicFamilyCatalog.Default;
    public DynamicResolvedItem Resolve(BoqItem item, QsProjectProfile profile, System.Threading.CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var text = language.Normalize($"{item.Description} {item.GeneralDescription} {item.Specification} {item.Material} {item.SizeOrCapacity} {item.PressureOrRating}");
        var unit = DynamicLanguageNormalizer.Unit(item.Unit);
        var cp = DynamicCountryResolver.Resolve(profile.Country);
        var row = DetectRow(item, text); var priced = IsPriced(row, item, unit);
        // The cached map is copied into a new SortedDictionary, so the keys added below do not
        // change the cached entry; the sorted order also keeps the serialized identity stable.
        var variables = new SortedDictionary<string, string>(parsed.GetOrAdd(text + "\u001F" + item.Location, _ => technical.Parse(text, item)), StringComparer.Ordinal);
        var clause = DynamicFamilyCatalog.ComponentClause(language.Normalize(item.Description));
        if (clause.Length > 0)
        {
            var requested = new SortedSet<string>(StringComparer.Ordinal);
            // The capturing groups keep each matched keyword in the split result, which is how the
            // loop sees the keywords; blank pieces are skipped in the loop.
            string[] parts = Regex.Split(clause, @"\b(excluding|without|excluding supply of|by others|separately measured|including|complete with|with)\b|(بدون|باستثناء|بمعرفه الغير|شامل)");
            // Each keyword sets the state for the parts that follow it, and each other part
            // records its component keys as state=key. For example, in "with fan without damper",
            // keys from "fan" are stored as listed and keys from "damper" as excluded.
            var state = "listed";
            foreach (var part in parts.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                if (part is "without" or "excluding" or "excluding supply of" or "بدون" or "باستثناء") state = "excluded";
                else if (part is "by others" or "separately measured" or "بمعرفه الغير") state = "separate";
                else if (part is "including" or "with" or "complete with" or "شامل") state = "listed";
                else foreach (var key in ScopeAddOnRuleCatalog.ComponentKeys(part)) requested.Add(state + "=" + key);
            }
            // The set is sorted by ordinal comparison, so equal clauses always give the same
            // pipe-joined value.
            if (requested.Count > 0) variables["listed.accessories"] = string.Join("|", requested);
        }

        if (!ReferenceEquals(contextProfile, profile))
        {
            contextProfile = profile;
            contextEngine = new GlobalMepPricingContextEngine(profile, families: catalog);
        }
        var context = contextEngine!.Resolve(item, token);
        var discipline = context.Semantic.Discipline;
        var family = catalog.ById(context.Semantic.Family);
        // Trade-only items stay unclassified unless their family is engineer-confirmed. Otherwise
        // the context family is kept only when the catalog knows it and its Discipline string
        // equals the enum name; if not, the family is resolved again from text, unit, system and
        // the item's family.
        if (item.IsTradeOnlyItem && context.FamilyResolution?.State != FamilyResolutionState.EngineerConfirmed) family = CanonicalItemFamily.Unclassified(discipline);
        else if (family is null || family.Discipline != discipline.ToString()) family = catalog.Resolve(text, discipline, unit, item.System, item.Family);
        var scope = context.DynamicScope;
        if (family.Family == "Composed")
        {
            // Collects runs of two or more lowercase Latin or Arabic letters, drops a fixed list
            // of common words, then removes duplicates and sorts. This leaves the words the
            // composed family could not explain.
            var unknownTokens = Regex.Matches(text, @"[a-z]{2,}|[\u0621-\u064a]{2,}").Select(m => m.Value).Where(t => !new[] { "supply", "installation", "including", "the", "and", "of", "for", "only", "testing", "commissioning" }.Contains(t)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
            variables["unresolved.technical.tokens"] = string.Join(" ", unknownTokens);
        }
        var selectedComponents = context.Composition;
        var mechanical = MechanicalCostCatalog.Select(item, family, variables);
        if (mechanical is not null)
        {
            variables["mechanical.profile"] = mechanical.Profile.Id;
            variables["mechanical.missing"] = string.Join('|', mechanical.MissingInputs);
            variables["mechanical.joining"] = mechanical.Joining;
            variables["mechanical.contexts"] = string.Join(',', mechanical.Contexts);
        }
        var primitives = selectedComponents.Primitives.ToHashSet(StringComparer.Ordinal);
        var responsibilities = selectedComponents.Responsibilities;
        // Sorted by key so the joined "key=value;..." string, and thus the fingerprint, does not
        // depend on dictionary order.
        variables["component.scope"] = string.Join(";", responsibilities.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        var identity = new DynamicIdentity(family.Id, family.Version, context.Semantic.Discipline, family.Division, family.System, family.Subsystem, family.Family, family.Subfamily, unit, variables, scope, cp.Iso, profile.CodeProfile + "/" + profile.CodeEdition, context.WorkStage.ToString(), "");
        var composition = selectedComponents;
        var audit = composition.Audit;
        // The identity is serialized while its Fingerprint is still empty, so the hash never
        // includes itself.
        var resolutionFingerprint = JsonSerializer.Serialize(identity); var countryFingerprint = JsonSerializer.Serialize(new { cp.Version, profile.CountryRules, profile.Dynamic, profile.PricingDate });
        // The SHA-256 hash covers the identity, the country version and rules, the dynamic
        // settings, the pricing date and the context fingerprint; any change to one of them
        // changes the hex string.
        identity = identity with { Fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(resolutionFingerprint + countryFingerprint + context.Fingerprint))) };
        var assumptions = new List<string> { "Family pack " + family.Id + " @ " + family.Version };
        assumptions.AddRange(audit);
        // A null or unrecognized country resolves to INT, and this note records the fallback.
        if (cp.Iso == "INT" && profile.Country != "INT") assumptions.Add("Unknown or absent project country: Generic International engineering profile selected; currency unchanged.");
        if (family.Family == "Composed") assumptions.Add("Composed from discipline, system, unit and extracted engineering primitives.");
        if (responsibilities.Values.Any(v => v == DynamicResponsibility.BuildersByOthers)) assumptions.Add("Civil/architectural interface retained; associated cost excluded from MEP scope.");
        // Applied after IsPriced, so only rows already priced are moved to the composite civil
        // kind.
        if (primitives.Contains("civil-interface") && priced) row = DynamicRowKind.CompositeMepCivil;
        return new(row, priced, family, identity, primitives.Order(StringComparer.Ordinal).ToArray(), responsibilities, assumptions) { PricingContext = context };
    }
    /// <summary>
    /// The checks run in order and the first match wins. A description that starts with "total" is
    /// treated as a total row only when the item lacks the signs of a priced Mechanical or
    /// Electrical row.
    /// </summary>
    private static DynamicRowKind DetectRow(BoqItem item, string text)
    {
        if (text.Length == 0) return DynamicRowKind.Blank;
        var pricedCandidate = item.Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical && !string.IsNullOrWhiteSpace(item.Unit) && (item.Quantity != 0m || item.OriginalUnitRate != 0m) && (item.SourceRow > 0 || item.SourceOccurrences.Count > 0 || item.IsManual);
        // Subtotal is tested before total because the Arabic subtotal phrase begins with the word
        // that the total pattern also matches.
        if (!pricedCandidate && Regex.IsMatch(text, @"^(?:sub\s*total|اجمالي\s*فرعي)\b")) return DynamicRowKind.Subtotal;
        if (!pricedCandidate && Regex.IsMatch(text, @"^(?:grand\s*total|total|الاجمالي|اجمالي)\b")) return DynamicRowKind.Total;
        if (Regex.IsMatch(text, @"^(?:note\b|ملاحظه|ملحوظه)")) return DynamicRowKind.TechnicalNote;
        if (Regex.IsMatch(text, @"provisional\s*sum|مبلغ\s*احتياطي")) return DynamicRowKind.ProvisionalSum;
        if (Regex.IsMatch(text, @"prime\s*cost|سعر\s*اولى")) return DynamicRowKind.PrimeCost;
        if (Regex.IsMatch(text, @"^optional\b|اختياري")) return DynamicRowKind.Optional;
        if (Regex.IsMatch(text, @"^alternative\b|بديل")) return DynamicRowKind.Alternative;
        if (item.Discipline is MepDiscipline.Civil or MepDiscipline.Structural) return DynamicRowKind.Civil;
        if (item.Discipline == MepDiscipline.Architectural) return DynamicRowKind.Architectural;
        // A row with no unit counts as a header when it has neither quantity nor rate, or has no
        // source row, occurrence or manual flag. For example, "chilled water system" with a blank
        // unit becomes SectionHeader, while text longer than 100 characters becomes
        // DescriptionHeader.
        if (string.IsNullOrWhiteSpace(item.Unit) && ((item.Quantity == 0 && item.OriginalUnitRate == 0) || (item.SourceRow <= 0 && item.SourceOccurrences.Count <= 0 && !item.IsManual))) return text.Length <= 100 ? DynamicRowKind.SectionHeader : DynamicRowKind.DescriptionHeader;
        return DynamicRowKind.PricedMep;
    }
    /// <summary>
    /// An item is priced when three things hold: its row kind can carry a price, it is Mechanical
    /// or Electrical, and it has a unit, quantity or rate. It also needs a quantity, source row,
    /// manual flag or rate. For example, unit "m" with a zero quantity and rate, no source row and
    /// no manual flag gives false.
    /// </summary>
    private static bool IsPriced(DynamicRowKind row, BoqItem item, string unit)
    {
        if ((row == DynamicRowKind.PricedMep || row == DynamicRowKind.Optional || row == DynamicRowKind.Alternative || row == DynamicRowKind.ProvisionalSum || row == DynamicRowKind.PrimeCost || row == DynamicRowKind.CompositeMepCivil) && item.Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            if (unit.Length > 0 || item.Quantity != 0 || item.OriginalUnitRate != 0)
                return item.Quantity != 0 || item.SourceRow > 0 || item.IsManual || item.OriginalUnitRate != 0;
        return false;
    }
}

public static class DynamicCountryResolver
{
    /// <summary>
    /// Lookup ignores case. Every profile has version "1.0.0", metric units and empty rule
    /// collections, and the INT entry has an empty currency.
    /// </summary>
    public static readonly FrozenDictionary<string, DynamicCountryProfile> Profiles = new[]
    {
        Country("EG", "Egypt", "مصر", "EGP"),
        Country("SA", "Saudi Arabia", "السعودية", "SAR"),
        Country("KW", "Kuwait", "الكويت", "KWD"),
        Country("AE", "United Arab Emirates", "الإمارات", "AED"),
        Country("QA", "Qatar", "قطر", "QAR"),
        Country("BH", "Bahrain", "البحرين", "BHD"),
        Country("OM", "Oman", "عمان", "OMR"),
        Country("US", "United States", "الولايات المتحدة", "USD"),
        Country("INT", "Generic International", "دولي عام", "")
    }.ToFrozenDictionary(p => p.Iso, StringComparer.OrdinalIgnoreCase);
    private static DynamicCountryProfile Country(string iso, string en, string ar, string currency) => new(iso, "1.0.0", new(en, ar), iso, currency, "Metric", "Unspecified", new Dictionary<string, string>(), new Dictionary<string, decimal>(), new Dictionary<string, string>(), new List<string>());
    /// <summary>
    /// The code is trimmed first; null or an unknown code returns the INT profile.
    /// </summary>
    public static DynamicCountryProfile Resolve(string country) => Profiles.GetValueOrDefault(country?.Trim() ?? "") ?? Profiles["INT"];
    public static (Dictionary<string, decimal>, List<DynamicRuleApplication>) Apply(DynamicIdentity identity, QsProjectProfile project, DynamicProjectSettings settings, IReadOnlyDictionary<string, decimal> defaults, IReadOnlyDictionary<string, string>? driverUnits = null)
        => AnalysisCompositionRuleProvider.ApplyLegacy(identity, project, settings, defaults, driverUnits);
}

/// <summary>
/// By default supply and installation are included, testing and commissioning are not, the
/// operation is "new", and civil and architectural work are excluded.
/// </summary>
public sealed record DynamicScope(bool Supply = true, bool Installation = true, bool Testing = false, bool Commissioning = false, string Operation = "new", bool CivilIncluded = false, bool ArchitecturalIncluded = false);
