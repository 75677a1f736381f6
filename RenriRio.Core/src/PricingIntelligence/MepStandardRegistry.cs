/*
 * Loads standard definitions, either passed in or read from an embedded JSON resource, fills in
 * missing metadata, and indexes them case-insensitively by `StandardId`. For each standard with
 * aliases it compiles a regex, which `Detect` uses to find standard references and optional
 * edition years in free text. `IsFirePump` and `Relevant` filter standards against an item's
 * discipline, family, package and description.
 */
using System.Collections.Frozen;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;

namespace RenriRio.Core.PricingIntelligence;

public sealed class MepStandardRegistry
{
    public const string LegacyVersion = "2026.09.10";
    public const string Version = "2026.09.10.2";
    /// <summary>
    /// One detector per standard that has aliases; standards without aliases can never be detected.
    /// </summary>
    private readonly (StandardDefinition Definition, Regex Regex)[] detectors;
    public IReadOnlyDictionary<string, StandardDefinition> Standards { get; }

    public MepStandardRegistry(IEnumerable<StandardDefinition>? definitions = null,
                               string resource = "standards.v2.json")
    {
        // When no definitions are passed, they are read from the named embedded resource, with
        // enums read as strings.
        if (definitions is null)
        {
            using var stream = typeof(MepStandardRegistry).Assembly.GetManifestResourceStream(
                $"RenriRio.Core.PricingIntelligence.{resource}")!;
            var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            definitions = JsonSerializer.Deserialize<StandardDefinition[]>(stream, options)!;
        }
        // Fills gaps in each definition. An empty publisher takes the authority, and an empty
        // evidence ID becomes "<id>/metadata". An `Unknown` evidence kind becomes
        // `OfficialPublication` when the standard is `Verified`, and `Reference` otherwise.
        Standards = definitions.Select(d => d with
        {
            Publisher = d.Publisher.Length > 0 ? d.Publisher : d.Authority,
            EvidenceId = d.EvidenceId.Length > 0 ? d.EvidenceId : $"{d.StandardId}/metadata",
            EvidenceKind = d.EvidenceKind is ReferenceEvidenceKind.Unknown
            ? d.VerificationStatus is KnowledgeStatus.Verified
            ? ReferenceEvidenceKind.OfficialPublication
            : ReferenceEvidenceKind.Reference
            : d.EvidenceKind
        }).ToFrozenDictionary(d => d.StandardId, StringComparer.OrdinalIgnoreCase);
        // Alias spaces are widened to match any run of whitespace, dots or hyphens, and matches
        // must not touch word characters. An optional separator and a year from 19xx or 20xx are
        // captured as group 1. For example, alias "NFPA 72" matches "nfpa-72 - 2022" with group 1
        // "2022".
        detectors = [.. Standards.Values
            .Where(d => d.Aliases.Length > 0)
            .Select(d => (d, new Regex(
            $@"(?<![\w])(?:{string.Join("|", d.Aliases.Select(a => Regex.Escape(a).Replace("\\ ", @"[\s.\-]*")))})(?![\w])(?:\s*[-—:/]?\s*((?:19|20)\d{{2}}))?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))))];
    }

    public static MepStandardRegistry Legacy { get; } = new(null, "standards.v1.json");
    public static MepStandardRegistry Default { get; } = new();
    /// <summary>
    /// Only the two named versions resolve; anything else throws instead of falling back.
    /// </summary>
    public static MepStandardRegistry ForVersion(string? version) => version switch
    {
        LegacyVersion => Legacy,
        Version => Default,
        _ => throw new InvalidDataException($"Unavailable Standards Registry version: {version}. Preserve project; select a supported version explicitly.")
    };

    /// <summary>
    /// Each match becomes a selection whose edition is the captured year, or empty when there is
    /// none. Its evidence copies the caller's evidence with the matched text, `Explicit` confidence
    /// and `ProjectSpecified` status. Duplicate standard and edition pairs keep the first match,
    /// while two editions of one standard stay separate.
    /// </summary>
    public IReadOnlyList<ProjectStandardSelection> Detect(string text, PricingEvidence evidence,
                                                          ContextTarget? target = null)
        => detectors.SelectMany(rule => rule.Regex.Matches(text)
            .Select(m => new ProjectStandardSelection(
                rule.Definition.StandardId, m.Groups[1].Value, target, "", "", "", true,
                false, true, false, (int)evidence.Priority,
                evidence with
                {
                    OriginalText = m.Value,
                    Confidence = EvidenceConfidence.Explicit,
                    Verification = KnowledgeStatus.ProjectSpecified
                })))
        .DistinctBy(s => (s.StandardId, s.Edition)).ToArray();

    /// <summary>
    /// An item counts as a fire pump only if its family matches `M-PUMP` and its description
    /// contains the word "fire" or the Arabic term in the pattern.
    /// </summary>
    public static bool IsFirePump(MepItemSemanticContext item)
        => DynamicFamilyCatalog.MatchesRuleFamily(item.Family, "M-PUMP") && Regex.IsMatch(
            item.NormalizedDescription, @"\bfire\b|حريق", RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// All four tests must pass. An `Unknown` discipline, empty families and empty packages each
    /// mean no restriction. The three fire standards are rejected only for pump items that are not
    /// fire pumps.
    /// </summary>
    public static bool Relevant(StandardDefinition s, MepItemSemanticContext item)
        => (s.Discipline is RenriRio.Core.Domain.MepDiscipline.Unknown
            || s.Discipline == item.Discipline)
        && (s.Families.Length == 0 || s.Families.Any(
            f => DynamicFamilyCatalog.MatchesRuleFamily(item.Family, f)))
        && (s.Packages.Length == 0 || s.Packages.Contains(item.Package, StringComparer.OrdinalIgnoreCase))
        && (s.StandardId is not ("NFPA-20" or "SBC-801" or "AE-FIRE-LIFE")
            || !DynamicFamilyCatalog.MatchesRuleFamily(item.Family, "M-PUMP") || IsFirePump(item));
}
