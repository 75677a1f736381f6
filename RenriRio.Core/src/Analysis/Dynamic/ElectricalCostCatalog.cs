/*
 * Loads the embedded Electrical methodology pack once, when the class is first used, and looks up
 * its profiles by family id. Enrich merges a matching profile into an Electrical family
 * definition. It replaces the version and primitives and appends the profile's inputs, references
 * and parameter keys. Select builds one BOQ item's component list from the profile, drops
 * components that don't fit certain families, and adds extra ones when the item text mentions
 * live-site or high-level work.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

public sealed record ElectricalCostProfile(string Id, string Methodology, string[] Components, BilingualText Method, string[] RequiredInputs, string[] References, bool LengthApplicable, string Status)
{ public string[] TechnicalParameterKeys { get; init; } = []; }
public sealed record ElectricalEnvironment(string Id, BilingualText Name, string Requirements);
public sealed record ElectricalCostPack(string Version, ElectricalCostProfile[] Profiles, ElectricalEnvironment[] Environments);

public static class ElectricalCostCatalog
{
    /// <summary>
    /// NonBacktracking keeps matching time linear in text length, so the infinite timeout on the
    /// patterns below does not risk runaway matching.
    /// </summary>
    private const RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
    /// <summary>
    /// In these patterns '.' matches any character, so 'live.site' matches 'live site' and
    /// 'live-site' alike.
    /// </summary>
    private static readonly Regex LiveSite = new("retrofit|replacement|relocation|live.site|tie.in|shutdown|demolition|dismantl|استبدال|إحلال|ربط على القائم", MatchOptions, Regex.InfiniteMatchTimeout);
    private static readonly Regex HighLevel = new("high.level|work at height|scaffold|على ارتفاع|سقال", MatchOptions, Regex.InfiniteMatchTimeout);
    private static ElectricalCostPack Read()
    {
        using var stream = typeof(ElectricalCostCatalog).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.electrical.v1.json") ?? throw new InvalidDataException("Missing Electrical methodology catalog.");
        var pack = System.Text.Json.JsonSerializer.Deserialize<ElectricalCostPack>(stream) ?? throw new InvalidDataException("Invalid Electrical methodology catalog.");
        // Ids must be unique because Profile returns only the first match, so a duplicate fails
        // the whole load.
        if (pack.Profiles.Select(p => p.Id).Distinct().Count() != pack.Profiles.Length) throw new InvalidDataException("Duplicate Electrical methodology binding.");
        return pack;
    }
    /// <summary>
    /// Read runs once in the static initializer, and a missing or invalid resource surfaces as a
    /// TypeInitializationException on first access.
    /// </summary>
    public static ElectricalCostPack Pack { get; } = Read();
    public static ElectricalCostProfile? Profile(string family) => Pack.Profiles.FirstOrDefault(p => p.Id == family);
    public static DynamicFamilyDefinition Enrich(DynamicFamilyDefinition family)
    {
        // Non-Electrical families and families without a profile are returned unchanged.
        if (family.Discipline != "Electrical" || Profile(family.Id) is not { } profile) return family;
        // Distinct keeps first occurrences, so family entries stay ahead of profile entries,
        // except in InstallationMethod, where the profile's method leads.
        return family with
        {
            Version = Pack.Version, Primitives = profile.Components,
            TechnicalParameterKeys = family.TechnicalParameterKeys.Concat(profile.TechnicalParameterKeys).Distinct().ToArray(),
            WorkStages = family.WorkStages.Length == 0 ? ["Installation", "TestingCommissioning"] : family.WorkStages,
            RequiredInputs = family.RequiredInputs.Concat(profile.RequiredInputs).Distinct().ToArray(),
            InstallationMethod = new[] { profile.Method }.Concat(family.InstallationMethod).Distinct().ToArray(),
            References = family.References.Concat(profile.References).Distinct().ToArray(),
            ReviewStatus = "REVIEW REQUIRED — project design, measurement, scope and price evidence must be confirmed",
            Archetypes = family.Archetypes.Length == 0 ? [new EngineeringArchetype(family.Id + "-DEFAULT", family.Name, family.Aliases)] : family.Archetypes,
        };
    }
    public static string[]? Select(BoqItem item, DynamicFamilyDefinition family)
    {
        // Null rather than an empty array means no profile applies to this item.
        if (item.Discipline != MepDiscipline.Electrical || Profile(family.Id) is not { } profile) return null;
        var selected = profile.Components.ToHashSet();
        var text = item.Description + " " + item.Specification + " " + item.GeneralDescription;
        if (family.Id == "E-LV-CABLE") selected.Remove("elec-mvtest");
        if (family.Id == "E-FIBRE-PANEL") { selected.Remove("elec-copper"); selected.Remove("elec-coppertest"); }
        if (family.Id == "E-DATA-PANEL") { selected.Remove("elec-fiber"); selected.Remove("elec-fibertest"); selected.Remove("elec-splicecons"); }
        // For example, text "Replacement at high level" adds elec-isolate, elec-remove,
        // elec-reconnect and elec-access, and the set absorbs any duplicates.
        if (LiveSite.IsMatch(text)) selected.UnionWith(["elec-isolate", "elec-remove", "elec-reconnect"]);
        if (HighLevel.IsMatch(text)) selected.Add("elec-access");
        // An ordinal sort gives an order that depends neither on hash-set iteration nor on
        // culture.
        return selected.Order(StringComparer.Ordinal).ToArray();
    }
}
