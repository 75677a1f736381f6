/*
 * Finds MEP terminology in already-normalized text and reports each hit as weighted evidence. The
 * constructor joins the built-in entries with any extensions, validates them, and tokenizes every
 * alias once with the injected normalizer. Match scans the text's tokens for contiguous runs equal
 * to an alias, then greedily keeps non-overlapping hits. It emits the kept hits in text order,
 * each carrying a score derived from its entry's strength. Matching only works when the text was
 * tokenized the same way as the aliases, since tokens are compared ordinally.
 */
namespace RenriRio.Core.Intelligence;

/// <summary>Versioned, deterministic MEP terminology evidence.</summary>
public sealed class MepTerminologyCatalog : IMepTerminologyCatalog
{
    /// <summary>
    /// Stamped into every MepEvidenceSet that Match returns, through Version.
    /// </summary>
    public const string CatalogVersion = "1.0.0-phase1-foundation";
    private readonly IMepTextNormalization normalization;
    /// <summary>
    /// Holds one item per alias, carrying the alias's normalized token strings; it is built once
    /// and only read afterwards.
    /// </summary>
    private readonly IReadOnlyList<IndexedEntry> index;

    public MepTerminologyCatalog(
        IMepTextNormalization? normalization = null,
        IEnumerable<MepTerminologyEntry>? extensions = null)
    {
        // Aliases go through this same normalizer, so "CABLE TRAY" is indexed as the tokens
        // "cable" and "tray".
        this.normalization = normalization ?? new MepTextNormalization();
        // Built-in entries come first and extensions follow; this order is also the index order,
        // which settles candidates that tie on every sort key in Match.
        Entries = CreateEntries().Concat(extensions ?? []).ToArray();
        // Throws InvalidDataException when an extension has a blank ID, has no aliases, or reuses
        // an existing ID; a duplicated built-in ID such as "mep" is rejected the same way.
        Validate(Entries);
        // Aliases that normalize to no tokens (punctuation only, for example) are dropped here, so
        // they can never match.
        index = Entries
            .SelectMany(entry => entry.Aliases.Select(alias => new IndexedEntry(
                entry,
                alias,
                this.normalization.Tokenize(alias.Value).Select(token => token.Value).ToArray())))
            .Where(item => item.Tokens.Count > 0)
            .ToArray();
    }

    public string Version => CatalogVersion;
    public IReadOnlyList<MepTerminologyEntry> Entries { get; }

    /// <summary>
    /// Throws on null text; text with no tokens yields a set with no contributions.
    /// </summary>
    public MepEvidenceSet Match(MepNormalizedText text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var candidates = new List<Candidate>();
        foreach (var item in index)
        {
            // An alias longer than the text cannot fit anywhere, and skipping it also keeps the
            // loop bound below non-negative.
            if (item.Tokens.Count > text.Tokens.Count)
            {
                continue;
            }
            // Every start position is tried, so one alias can produce several candidates. For
            // example, "cable" appears twice in "cable x cable" and yields candidates at starts 0
            // and 2.
            for (var start = 0; start <= text.Tokens.Count - item.Tokens.Count; start++)
            {
                var matches = true;
                for (var offset = 0; offset < item.Tokens.Count; offset++)
                {
                    if (!string.Equals(
                        text.Tokens[start + offset].Value,
                        item.Tokens[offset],
                        StringComparison.Ordinal))
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    candidates.Add(new Candidate(item, start));
                }
            }
        }

        var occupied = new HashSet<int>();
        var selected = new List<Candidate>();
        // Longer aliases are claimed first, then higher Strength enum values, then earlier starts.
        // For "fire pump", the two-token "FIRE PUMP" at start 0 beats "PUMP" at start 1. Because
        // LINQ ordering is stable, remaining ties keep index order.
        foreach (var candidate in candidates
            .OrderByDescending(item => item.Alias.Tokens.Count)
            .ThenByDescending(item => item.Alias.Entry.Strength)
            .ThenBy(item => item.Start))
        {
            var indices = Enumerable.Range(
                candidate.Start,
                candidate.Alias.Tokens.Count).ToArray();
            // A candidate is dropped if any one of its token positions is already taken, so kept
            // hits never share a token.
            if (indices.Any(occupied.Contains)) continue;
            selected.Add(candidate);
            foreach (var index in indices) occupied.Add(index);
        }

        // Reordering by start makes the output follow the text's reading order, whatever order the
        // greedy pass kept the hits in.
        var contributions = selected
            .OrderBy(item => item.Start)
            .Select(item => new MepEvidenceContribution(
                item.Alias.Entry.Id,
                item.Alias.Entry.Name,
                item.Alias.Entry.Domain,
                item.Alias.Entry.Strength,
                Contribution(item.Alias.Entry.Strength),
                text.SourceKind,
                item.Alias.Alias.Value,
                item.Alias.Alias.Language,
                item.Start,
                item.Alias.Tokens.Count))
            .ToArray();
        return new MepEvidenceSet(Version, contributions);
    }

    /// <summary>
    /// Container entries such as "mep" still appear as evidence but add 0 to the score.
    /// </summary>
    private static double Contribution(MepEvidenceStrength strength) => strength switch
    {
        MepEvidenceStrength.Strong => .90,
        MepEvidenceStrength.Supporting => .55,
        _ => 0
    };

    private sealed record IndexedEntry(
        MepTerminologyEntry Entry,
        MepTerminologyAlias Alias,
        IReadOnlyList<string> Tokens);

    private sealed record Candidate(IndexedEntry Alias, int Start);

    /// <summary>
    /// Each entry is built by E, so alias languages are set by Language rather than written by
    /// hand.
    /// </summary>
    private static IReadOnlyList<MepTerminologyEntry> CreateEntries() =>
    [
        E("mep", "MEP container", MepTerminologyDomain.MepContainer, MepEvidenceStrength.Container, "MEP"),

        E("electrical", "Electrical", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong,
            "ELECTRICAL", "ELECT", "ELEC", "ELE", "EE", "EL", "EP", "كهرباء"),
        E("power", "Power", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong, "POWER", "PWR", "قوى"),
        E("lighting", "Lighting", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong,
            "LIGHTING", "LIGHT", "LTG", "إنارة", "اضاءة"),
        E("electrical-voltage", "Electrical voltage systems", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Supporting, "LV", "MV", "ELV", "LC", "تيار خفيف"),
        E("fire-alarm", "Fire alarm", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong,
            "FDAS", "FAS", "FIRE ALARM", "إنذار حريق"),
        E("public-address", "Public address", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Supporting, "PA", "PUBLIC ADDRESS"),
        E("cctv", "CCTV", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong, "CCTV", "كاميرا"),
        E("data-ict", "Data and ICT", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong,
            "DATA", "ICT", "TELECOM", "SMATV", "IPTV", "داتا"),
        E("building-controls", "Building controls", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Supporting, "BMS", "ACCESS CONTROL"),
        E("electrical-equipment", "Electrical equipment", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Strong, "UPS", "GENERATOR", "TRANSFORMER"),
        E("earthing", "Earthing and lightning protection", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Strong, "EARTHING", "GROUNDING", "LIGHTNING PROTECTION", "تأريض", "مانع صواعق"),
        E("cable", "Cable", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong,
            "CABLE", "كابل", "كابلات", "أسلاك"),
        E("cable-containment", "Cable containment", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Strong, "CABLE TRAY", "CABLE LADDER"),
        E("panel", "Electrical panel", MepTerminologyDomain.Electrical, MepEvidenceStrength.Strong,
            "DB", "MDB", "SMDB", "PANEL", "SWITCHBOARD", "SWITCHGEAR", "لوحة", "لوحة توزيع"),
        E("electrical-outlets", "Electrical outlets", MepTerminologyDomain.Electrical,
            MepEvidenceStrength.Supporting, "مخارج", "برايز", "مفاتيح"),

        E("mechanical", "Mechanical", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "MECHANICAL", "MECH", "MEC", "ME", "ميكانيكا"),
        E("hvac", "HVAC", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "HVAC", "AC", "A/C", "VENTILATION", "تكييف", "تهوية"),
        E("duct", "Ductwork", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong, "DUCT", "دكت"),
        E("chw", "Chilled water", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong, "CHW"),
        E("refrigerant-systems", "Refrigerant systems", MepTerminologyDomain.Mechanical,
            MepEvidenceStrength.Strong, "DX", "VRF", "VRV"),
        E("air-equipment", "Air-side equipment", MepTerminologyDomain.Mechanical,
            MepEvidenceStrength.Strong, "AHU", "FCU", "FAHU"),
        E("plumbing", "Plumbing", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "PLUMBING", "PLUM", "PLBG", "PLB", "PLG", "سباكة"),
        E("water", "Water systems", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Supporting,
            "WATER", "DOMESTIC WATER", "COLD WATER", "HOT WATER", "مياه", "تغذية", "خزان", "سخان"),
        E("sanitary", "Sanitary", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "SANITARY", "SAN", "صرف صحي"),
        E("drainage", "Drainage", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "DRAINAGE", "DRAIN", "DR", "SEWAGE", "SOIL", "WASTE", "RAINWATER", "صرف", "صرف أمطار"),
        E("fire-fighting", "Fire fighting", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "FIRE FIGHTING", "FF", "FP", "SPRINKLER", "FIRE PUMP", "FHC", "حريق", "مكافحة حريق", "رشاشات"),
        E("gas", "Gas systems", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "GAS", "LPG", "MEDICAL GAS"),
        E("pump", "Pump", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong, "PUMP", "مضخة", "طلمبة"),
        E("pipework", "Pipework", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Strong,
            "PIPING", "PIPEWORK", "مواسير"),
        E("valves", "Valves", MepTerminologyDomain.Mechanical, MepEvidenceStrength.Supporting,
            "محابس", "صمامات"),
    ];

    private static MepTerminologyEntry E(
        string id,
        string name,
        MepTerminologyDomain domain,
        MepEvidenceStrength strength,
        params string[] aliases) => new(
            id,
            name,
            domain,
            strength,
            aliases.Select(value => new MepTerminologyAlias(value, Language(value))).ToArray());

    /// <summary>
    /// Any character in U+0600–U+06FF makes the alias Arabic; otherwise any letter makes it
    /// English, and an alias with no letters at all is Neutral. "A/C" is English because it
    /// contains letters.
    /// </summary>
    private static MepTermLanguage Language(string value) => value.Any(character =>
            character is >= '\u0600' and <= '\u06ff')
        ? MepTermLanguage.Arabic
        : value.Any(char.IsLetter) ? MepTermLanguage.English : MepTermLanguage.Neutral;

    private static void Validate(IEnumerable<MepTerminologyEntry> entries)
    {
        // The sequence is materialized so it can be scanned twice below.
        var values = entries.ToArray();
        if (values.Any(entry => string.IsNullOrWhiteSpace(entry.Id) || entry.Aliases.Count == 0))
        {
            throw new InvalidDataException("MEP terminology entries require an ID and aliases.");
        }
        // IDs are compared ordinally, so "MEP" and "mep" count as different IDs.
        if (values.GroupBy(entry => entry.Id, StringComparer.Ordinal).Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("MEP terminology IDs must be unique.");
        }
    }
}
