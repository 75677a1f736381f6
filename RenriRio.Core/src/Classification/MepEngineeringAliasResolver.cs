/*
 * Classifies a normalized MEP description by matching it against a fixed table of materials,
 * pipes, fittings, valves, HVAC units, air terminals and electrical items. Resolve returns one
 * match per table entry that fits, trying an exact whole-phrase alias hit first and a
 * small-edit-distance single-word hit second. A caller-supplied dictionary of learned aliases can
 * add one more match. ExpansionTokens goes the other way, from a canonical key to its normalized
 * alias spellings.
 */
namespace RenriRio.Core.Classification;

public static class MepEngineeringAliasResolver {
    /// <summary>
    /// Family is empty for entries that only name a material, insulation or sheath, such as copper
    /// or xlpe.
    /// </summary>
    private sealed record Definition(string Canonical, string Family, string Category, string[] Aliases);

    /// <summary>
    /// Aliases mix English names, abbreviations, common misspellings and Arabic-script spellings.
    /// Table order sets the order of Resolve's results.
    /// </summary>
    private static readonly Definition[] Definitions =
    [
        new("ppr", "PIPE", "PIPING", ["ppr", "pp-r", "pprc", "pppr", "polypropylene random copolymer", "polypropylene pipe", "بي بي ار", "بولي بروبلين"]),
        new("upvc", "PIPE", "PIPING", ["upvc", "u-pvc", "pvc-u", "unplasticized pvc", "rigid pvc", "يو بي في سي", "بي في سي غير ملدن"]),
        new("hdpe", "PIPE", "PIPING", ["hdpe", "high density polyethylene", "بولي ايثيلين عالي الكثافه"]),
        new("copper", "", "MATERIAL", ["copper", "cu", "نحاس", "نحاص"]),
        new("galvanized_steel", "", "MATERIAL", ["galvanized steel", "galvanised steel", "gi", "حديد مجلفن"]),
        new("black_steel", "PIPE", "PIPING", ["black steel", "carbon steel", "cs pipe", "حديد اسود"]),
        new("pipe", "PIPE", "PIPING", ["pipe", "piping", "tube", "ماسوره", "ماسورة", "مواسير"]),
        new("elbow", "ELBOW", "FITTING", ["elbow", "bend", "كوع"]),
        new("tee", "TEE", "FITTING", ["tee", "تيه", "مشترك"]),
        new("reducer", "REDUCER", "FITTING", ["reducer", "reducing", "مخفض", "مسلبه"]),
        new("coupling", "COUPLING", "FITTING", ["coupling", "socket", "جلبه", "سوكت"]),
        new("gate_valve", "GATE_VALVE", "VALVE", ["gate valve", "gv", "جيت فالف", "محبس بوابه", "صمام بوابه"]),
        new("butterfly_valve", "BUTTERFLY_VALVE", "VALVE", ["butterfly valve", "buterfly valve", "buttrefly valve", "bfv", "b/f valve", "b.f.v", "باترفلاي فالف", "محبس فراشه", "محبش فراشه", "صمام فراشه"]),
        new("ball_valve", "BALL_VALVE", "VALVE", ["ball valve", "محبس كره", "صمام كروي"]),
        new("check_valve", "CHECK_VALVE", "VALVE", ["check valve", "non return valve", "nrv", "صمام عدم رجوع", "محبس عدم رجوع"]),
        new("control_valve", "CONTROL_VALVE", "VALVE", ["control valve", "picv", "drv", "صمام تحكم"]),
        new("fcu", "FCU", "HVAC_EQUIPMENT", ["fcu", "fan coil unit", "fan coil", "فان كويل", "وحده فان كويل", "وحده ملف ومروحه"]),
        new("ahu", "AHU", "HVAC_EQUIPMENT", ["ahu", "air handling unit", "air handler", "اير هاندلنج", "وحده مناوله هواء"]),
        new("fahu", "FAHU", "HVAC_EQUIPMENT", ["fahu", "fresh air handling unit", "وحده مناوله هواء نقي"]),
        new("grille", "GRILLE", "AIR_TERMINAL", ["grille", "grill", "جريل", "جريله"]),
        new("supply_air_grille", "GRILLE", "AIR_TERMINAL", ["sag", "supply air grille", "supply grille", "جريل هواء تغذيه"]),
        new("return_air_grille", "GRILLE", "AIR_TERMINAL", ["rag", "return air grille", "return grille", "جريل هواء راجع"]),
        new("diffuser", "DIFFUSER", "AIR_TERMINAL", ["diffuser", "difuser", "diffusser", "ديفيوزر", "دفيوزر"]),
        new("louver", "LOUVER", "AIR_TERMINAL", ["louver", "louvre", "لوفر"]),
        new("cable", "CABLE", "ELECTRICAL", ["cable", "كابل"]),
        new("xlpe", "", "INSULATION", ["xlpe", "cross linked polyethylene"]),
        new("pvc", "", "SHEATH", ["pvc", "بي في سي"]),
        new("mdb", "MDB", "PANEL", ["mdb", "main distribution board", "main db", "لوحه توزيع رئيسيه"]),
        new("smdb", "SMDB", "PANEL", ["smdb", "sub main distribution board", "لوحه توزيع فرعيه رئيسيه"]),
        new("db", "DB", "PANEL", ["distribution board", "db", "لوحه توزيع"]),
        new("mccb", "MCCB", "BREAKER", ["mccb", "moulded case circuit breaker", "molded case circuit breaker"]),
        new("mcb", "MCB", "BREAKER", ["mcb", "miniature circuit breaker"])
    ];

    /// <summary>
    /// Built once at type initialization, it keeps each normalized alias at the same index as its
    /// raw form, so an index found here maps back to Definition.Aliases.
    /// </summary>
    private static readonly (Definition Definition, string[] Aliases)[] PreparedDefinitions =
        Definitions.Select(definition => (definition, definition.Aliases.Select(MepDescriptionNormalizer.Normalize).ToArray())).ToArray();

    public static IReadOnlyList<MepAliasMatch> Resolve(string normalized, IReadOnlyDictionary<string, string>? learnedAliases = null) {
        var matches = new List<MepAliasMatch>();
        // Padding both ends lets every alias be tested as a whole space-bounded phrase: for "mdb
        // panel", " mdb " is found but " db " is not, so the db entry does not fire.
        var padded = $" {normalized} ";
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var (definition, aliases) in PreparedDefinitions) {
            var exactIndex = Array.FindIndex(aliases, alias => padded.Contains($" {alias} ", StringComparison.Ordinal));
            // An exact match reports the raw table spelling, not its normalized form.
            var exact = exactIndex < 0 ? null : definition.Aliases[exactIndex];
            if (exact is not null) {
                matches.Add(new MepAliasMatch(definition.Canonical, definition.Family, definition.Category, exact, false));
                continue;
            }
            // Only single-word aliases and tokens of at least four characters are compared.
            // Aliases of eight or more characters allow two edits and shorter ones allow one. For
            // example, the token "diffusr" is one edit from "diffuser", which allows two. Unlike
            // an exact hit, a fuzzy hit reports the normalized alias, and the final flag is true.
            var fuzzy = aliases.Where(alias => !alias.Contains(' ') && alias.Length >= 4)
                .FirstOrDefault(alias => tokens.Any(token => token.Length >= 4 && EditDistance(token, alias) <= (alias.Length >= 8 ? 2 : 1)));
            if (fuzzy is not null)
                matches.Add(new MepAliasMatch(definition.Canonical, definition.Family, definition.Category, fuzzy, true));
        }
        // A learned alias must match the whole normalized string, and an empty canonical value is
        // ignored. Its Canonical is the value lowercased, its Family is the value uppercased, and
        // its Category is LEARNED.
        if (learnedAliases is not null && learnedAliases.TryGetValue(normalized, out var learnedCanonical) && learnedCanonical.Length > 0)
            matches.Add(new MepAliasMatch(learnedCanonical.ToLowerInvariant(), learnedCanonical.ToUpperInvariant(), "LEARNED", normalized, false));
        // Duplicates are removed by ordinal Canonical, keeping the first. Because the learned
        // match is added last, a built-in entry with the same canonical key takes its place.
        return matches.GroupBy(match => match.Canonical, StringComparer.Ordinal).Select(group => group.First()).ToArray();
    }

    public static IReadOnlyList<string> ExpansionTokens(string canonical) {
        // A canonical key not found in the table is returned alone and is not normalized.
        var definition = Definitions.FirstOrDefault(item => item.Canonical == canonical);
        return definition is null ? [canonical] : definition.Aliases.Append(definition.Canonical).Select(MepDescriptionNormalizer.Normalize).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Levenshtein distance kept in two rolling rows, so memory grows with right.Length only.
    /// </summary>
    private static int EditDistance(string left, string right) {
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var row = 1; row <= left.Length; row++) {
            current[0] = row;
            for (var column = 1; column <= right.Length; column++) {
                var cost = left[row - 1] == right[column - 1] ? 0 : 1;
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), previous[column - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[right.Length];
    }
}
