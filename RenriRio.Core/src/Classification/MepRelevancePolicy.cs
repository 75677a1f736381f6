using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;

namespace RenriRio.Core.Classification;

/// <summary>
/// Language-agnostic gate for admitting a priced line item as an MEP item.
/// </summary>
public static class MepRelevancePolicy
{
    public const string Version = "priced-subject-relevance-9|arabic-recognition-1";

    public const string SemanticGuidance = "Separate BOQ row validity from MEP relevance. A unit-only or quantity-only row can be valid. Classify the actual priced engineering function, not materials, locations, shared nouns, served equipment or included accessories. Parent sections support interpretation but never make every row MEP. Genuine HVAC, plumbing, firefighting, power, lighting, ELV and controls can occur in any division. Use Civil/Structural/Architectural/Other only for supported non-MEP responsibility, and Unclassified with low confidence for ambiguous relevance. Preserve source IDs and explain conflicting evidence through the existing classification fields; never invent a family to justify admission.";
    /// <summary>
    /// The English alternatives are word-bounded, but the Arabic prefixes are not, so they also
    /// match inside a longer word.
    /// </summary>
    private static readonly Regex Related = new(
        @"\b(?:for|to|at|serving|feeding|dedicated\s+to|suitable\s+for|installed\s+in|between)\b|(?:لخدمة|لشبكة)",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly string[] EnglishFunctions =
    [
        "ventilation", "airflow", "supply air", "return air", "exhaust air", "air intake", "air exhaust",
        "air supply", "air return", "ductwork", "plumbing", "potable water", "cold water", "hot water",
        "drain pipe", "drain piping", "drain network", "drainage", "sewage", "irrigation", "fire alarm",
        "fire suppression", "fire fighting", "lighting", "illumination", "earthing", "grounding",
        "automation", "bms", "hvac",
    ];
    /// <summary>
    /// The padding spaces make a match need whole words on both sides; a function at the very start
    /// or end of the normalised text is found only if the normaliser pads it.
    /// </summary>
    private static readonly string[] EnglishFunctionTokens =
        EnglishFunctions.Select(phrase => " " + phrase + " ").ToArray();

    private static readonly string[] ArabicFunctions =
    [
        "تهويه", "تكييف", "صرف", "اناره", "اضاءه", "تاريض", "انذار حريق", "تغذيه مياه", "اطفاء حريق",
        "اطفاء الحريق", "اطفاء غاز", "اطفاء بغاز", "محابس تنفيس", "محابس عدم رجوع", "محابس بوابه", "محابس تحكم", "صمامات تنفيس",
        "صمامات عدم رجوع", "صمامات بوابه", "صمامات تحكم", "صفايه ارضيه", "سحب الدخان", "هواء سحب", "هواء طرد",
        "هواء تغذيه", "كابينه حريق",
    ];

    /// <summary>
    /// The optional leading code must contain a digit, so "AHU-1 2500 cfm" passes while a bare word
    /// before the number does not.
    /// </summary>
    private static readonly Regex Variant = new(
        @"^(?:[a-z][a-z.\-/]*\d+[a-z0-9.\-/]*\s+)?\d+(?:\.\d+)?\s*(?:cfm|tr|kw|hp|l/s|m3/h)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));
    private static readonly GeneralMepDisciplineDetector Detector = new();
    // Recognition memoises each definition's normalised aliases; caching
    // removes that repeated work while retaining the exact same key input.
    private static readonly ConcurrentDictionary<string, string>
        NormalizedAliases = new(StringComparer.Ordinal);
    private static string NormalizeAlias(string alias)
    {
        // The cache is keyed by the exact alias string with ordinal comparison, so aliases
        // differing only in case are cached separately.
        if (NormalizedAliases.TryGetValue(alias, out var normalized)) return normalized;
        normalized = TextNormalizer.NormalizeForDiscipline(
            DynamicFamilyCatalog.PrimarySubject(alias)).Trim();
        // The cache stops growing at 4096 entries; later aliases are still normalised each time,
        // just not stored.
        if (NormalizedAliases.Count < 4096) NormalizedAliases.TryAdd(alias, normalized);
        return normalized;
    }
    // Subtype-to-trade map precomputed once from the catalogue's aliases.
    private static readonly Lazy<Dictionary<string, string>> SubtypeTrades =
        new(() =>
        {
            // Keep an Electrical/Mechanical collision absent; ambiguity must not become permission.
            return DynamicFamilyCatalog.Default.Definitions
                .SelectMany(f => f.Aliases.Select(a => (Key: NormalizeAlias(a), f.Discipline)))
                .Where(pair => pair.Key.Length >= 3)
                .GroupBy(pair => pair.Key, StringComparer.Ordinal)
                .Where(group => group.Select(pair => pair.Discipline).Distinct().Count() == 1)
                .ToDictionary(group => group.Key, group => group.First().Discipline, StringComparer.Ordinal);
        });

    private static readonly Regex ItemCode = new(
        @"^(?:item|type|بند|نوع)\s*(?:\(\s*[A-Z][A-Z0-9-]*\d[A-Z0-9-]*\s*\)|[A-Z][A-Z0-9-]*\d[A-Z0-9-]*)$",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly Regex AirflowCode = new(
        @"^[A-Z][A-Z.\-_/]*\d+[A-Z0-9.\-_/]*\s+(?:بمعدل\s+تدفق\s+هواء|ذات\s+سعة)\s*[٠-٩\d]",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Every unit alternative needs a word boundary after it, while digits and non-word characters
    /// repeat freely; for "dn 50 x 3 mm" each piece is consumed.
    /// </summary>
    private static readonly Regex SizeExpression = new(
        @"^(?:(?:dn|od|pn|sdr|dia|diameter|nom|size|mm2|mm|cm|m|x|v|kv|a|cfm|tr|kw|hp|btu|hr|ecc|مقاس|قطر|مم|سم|بوصه|بوصة)\b|x\d|[\d\W])+$",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly string[] CapacityUnits = ["cfm", "tr", "kw", "hp", "l/s", "m3/h"];

    private static readonly Regex CableSchedule = new(
        @"^(?:\d+\s*[cx]\s*[-x]?\s*)?\d+(?:\.\d+)?\s*mm[²2]\s*[-,]?\s*(?:cu|al)\s*[,/-]\s*(?:xlpe|pvc)(?:\s*/\s*(?:pvc|swa|lsoh))*\s*(?:\+\s*\d+(?:\.\d+)?\s*mm[²2]\s*[-,]?\s*(?:cu|al)\s*/\s*(?:pvc|xlpe))?$",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly Regex PanelTag = new(
        @"^(?:DP|LPP|LP|PP|MDB|SMDB|DB)-[A-Z0-9]+(?:-[A-Z0-9]+)*$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly Regex SwitchSchedule = new(
        @"^(?:\d+\s*v\s+\d+\s*a\s+(?:one|two|three|four|\d+)\s+way\s+(?:one|two|three|four|\d+)\s+gang(?:\s+(?:(?:flush|surface)\s+mounted|but|weather\s*proof|type|ip\s*\d+))*|push butt(?:on|om)\s+(?:for|to(?:\s+switch)?)\s+(?:the\s+)?(?:bell|(?:public|common|emergency)\s+lighting))$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly Regex SuppressionCapacity = new(
        @"^.+\(\s*\d+(?:\.\d+)?\s*(?:kg|cylinders?)\s*\)\s*[./]*\s*$",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));

    private static readonly Regex EarthworkPurpose = new(
        @"^(?:(?:bulk|local|selective|hand|mechanical)\s+)?(?:excavat(?:ion|ions|ing|e)|trench(?:es|ing)?|backfill(?:ing)?|bedding|(?:اعمال\s+)?(?:الحفر|حفر|حفريات|الحفريات|خنادق|الخنادق|الردم|ردم))\s+(?:(?:of\s+)?(?:the\s+)?(?:trenches?\s+)?(?:for|to\s+lay)\s+(?:the\s+)?|(?:ل(?:مسار|تمديد|تركيب|شبكه|شبكات|خطوط|مواسير|كابلات)\s*))(.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static readonly Regex WaterService = new(
        @"^(?:(?:buried|underground|new|شبكه|شبكات|خطوط|مواسير)\s+)*(?:plumbing|drainage|sewer|stormwater|irrigation|(?:potable|cold|hot|chilled|fire)\s+water|water\s+(?:supply|main|pipe)|fire\s*(?:fighting|protection)|(?:ال)?(?:صرف|مياه|ري|حريق)|تغذيه\s+(?:ال)?مياه)\b",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static readonly Regex PowerService = new(
        @"^(?:(?:buried|underground|new)\s+)*(?:(?:power|electrical|telecom|communications?|fibre|fiber|lv|mv|hv)\s+(?:cabl\w*|conduits?|ducts?|distribution|services?)|(?:cable|duct)\s+(?:route|bank)|(?:ال)?(?:كابلات|كهرباء|قوي))\b",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// True when <paramref name="description"/> is a numeric capacity variant
    /// (<c>5 tr</c>, <c>20 kw</c>, <c>1 hp</c>, <c>2,500 cfm</c>, …) — the cost
    /// driver beneath a row (a VRF indoor unit's <c>5 tr</c>), never an item of
    /// its own.
    /// </summary>
    public static bool IsCapacityVariant(string description)
    {
        var text = description.Trim().TrimStart('-', '*', '•').Trim();
        // The cheap suffix check runs first so the regex is evaluated only for rows that end in a
        // capacity unit.
        return CapacityUnits.Any(unit =>
            text.EndsWith(unit, StringComparison.OrdinalIgnoreCase))
            && Variant.IsMatch(text);
    }

    /// <summary>
    /// True for an installed catalogue/type suffix which cannot create a neighbouring family.
    /// A capacity remains the broader variant rule. An item/type/code qualifier ties a measured
    /// size to the parent, an airflow code supplies affiliation/rating, and an engineering size
    /// tolerates only supported symbols—not a lower-case material noun or a zoneless switch number.
    /// </summary>
    public static bool IsTechnicalVariant(string description)
    {
        var text = description.Trim().TrimStart('-', '*', '•').Trim();
        // An empty or bullet-only row returns here, which also keeps the index reads on the first
        // character below in range.
        if (text.Length == 0) return false;

        var normalized = TextNormalizer.Normalize(text);
        if (IsCapacityVariant(text)) return true;
        if ((text.StartsWith("item", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("type", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("بند", StringComparison.Ordinal)
                || text.StartsWith("نوع", StringComparison.Ordinal))
            && MatchesBoundedVariant(ItemCode, text))
            return true;
        // The ASCII upper-case first-character test guards the Arabic airflow regex, whose leading
        // code must start with a Latin capital.
        if (char.IsAsciiLetterUpper(text[0])
            && (text.Contains("بمعدل") || text.Contains("ذات"))
            && AirflowCode.IsMatch(text))
            return true;
        // A bare code such as "FCU-2" or "AHU.3/B" is a variant only if it is entirely upper-case
        // letters, digits and - . / _ and holds a digit; any lower-case letter or space rejects
        // it.
        if (char.IsAsciiLetterUpper(text[0])
            && text.Any(char.IsAsciiDigit)
            && text.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)
                || c is '-' or '.' or '/' or '_')) return true;
        // The size check runs on the normalised text, so Arabic digits and spellings reach the
        // regex in their normalised form.
        return normalized.Any(char.IsDigit) && SizeExpression.IsMatch(normalized);
    }

    private static bool MatchesBoundedVariant(Regex expression, string input)
    {
        // On a timeout the match is retried once for inputs up to 256 characters; a second
        // timeout, or any timeout on a longer input, propagates to the caller.
        try { return expression.IsMatch(input); }
        catch (RegexMatchTimeoutException) when (input.Length <= 256)
        {
            return expression.IsMatch(input);
        }
    }

    /// <summary>
    /// True for a cable, panel-tag, switch or suppression-capacity schedule row beneath a parent
    /// recognised as the matching family. The family is resolved through the same dynamic
    /// recognition path used elsewhere.
    /// </summary>
    public static bool IsContextualVariant(string description, string parent)
    {
        if (IsTechnicalVariant(description)) return true;
        var text = description.Trim();
        var catalog = DynamicFamilyCatalog.Default;
        bool CableRow()
        {
            // The cheap leading-digit and "mm" checks gate the cable regex before the catalogue
            // lookup on the parent.
            if (text.Length == 0 || !char.IsDigit(text[0])
                || !text.Contains("mm", StringComparison.OrdinalIgnoreCase)
                || !MatchesBoundedVariant(CableSchedule, text)) return false;
            var look = catalog.Recognize(parent, "", MepDiscipline.Unknown, "");
            return look?.Id is "E-LV-CABLE" or "E-MV-CABLE" or "E-HV-CABLE";
        }
        if (CableRow()) return true;
        if (text.Contains('-') && MatchesBoundedVariant(PanelTag, text)
            && catalog.Recognize(parent, "", MepDiscipline.Unknown, "")?.Id == "E-DB")
            return true;
        // Switch rows are matched on discipline-normalised text because the switch regex uses
        // lower-case literals without IgnoreCase.
        var switchText = TextNormalizer.NormalizeForDiscipline(description).Trim();
        if ((switchText.StartsWith("push butt", StringComparison.Ordinal)
                || (switchText.Contains("way", StringComparison.Ordinal)
                    && switchText.Contains("gang", StringComparison.Ordinal)))
            && MatchesBoundedVariant(SwitchSchedule, switchText)
            && catalog.Recognize(parent, "", MepDiscipline.Unknown, "")?.Id
                == "E-SWITCH") return true;
        if (text.Contains('(') && text.Contains(')')
            && MatchesBoundedVariant(SuppressionCapacity, text)
            && catalog.Recognize(parent, "", MepDiscipline.Unknown, "")?.Id
                == "M-SPECIAL-SUPPRESSION") return true;
        return false;
    }

    /// <summary>
    /// One canonical interpretation of a priced row. Hierarchy is not evidence here;
    /// the caller supplies any genuine engineering context separately.
    /// </summary>
    public static MepRelevanceEvidence Assess(
        string description, string engineeringContext = "")
    {
        var raw = DynamicFamilyCatalog.RawPrimarySubject(description);
        // Service earthwork returns before any family recognition; a trench serving both water and
        // power yields Unknown, which is not admitted as independent but still reports the
        // earthwork discipline.
        if (ServiceEarthwork(raw) is { } serviceDiscipline)
            return new MepRelevanceEvidence(raw, serviceDiscipline
                is MepDiscipline.Mechanical or MepDiscipline.Electrical, true,
                false, "The earthwork is explicitly assigned to a building-services route.")
            { ServiceEarthwork = serviceDiscipline };
        var related = Related.Match(raw);
        // A relation word at index zero leaves the whole clause as the owned segment, so "for ..."
        // at the start is not cut down to an empty subject.
        var ownSegment = related.Success && related.Index > 0
            ? raw[..related.Index] : raw;
        var service = DisciplineScopeEngine.Analyze(description);
        var own = DynamicFamilyCatalog.Default.Recognize(ownSegment, engineeringContext,
            MepDiscipline.Unknown, "");
        // Do not normalise clauses, descriptions or aliases independently for
        // every recognition condition.  The same value already supplies the
        // durable model key, so computing it once preserves every predicate
        // while avoiding repeated string work on very large tender workbooks.
        var normalizedOwn = TextNormalizer.NormalizeForDiscipline(ownSegment);
        var hasFunction = HasFunction(normalizedOwn);
        var measuredFunction = hasFunction && Regex.IsMatch(ownSegment,
            @"\d\s*(?:l/s|cfm|m3/h|pa|kw|dn|mm)\b", RegexOptions.IgnoreCase,
            TimeSpan.FromMilliseconds(100));

        // The context is the primary subject plus the surrounding sheet/header text.
        var context = TextNormalizer.NormalizeForDiscipline(raw + " " + engineeringContext);
        var aliasOwn = TextNormalizer.NormalizeForDiscipline(
            DynamicFamilyCatalog.PrimarySubject(ownSegment));
        var aliasRelation = Related.Match(aliasOwn);
        if (aliasRelation.Success && aliasRelation.Index > 0)
            aliasOwn = aliasOwn[..aliasRelation.Index].Trim();

        // A subtype-only noun with installation/power syntax after it is the price feature
        // ("Domestic mixer with hose and shower", "wall mounted charger for batteries"). This
        // cannot infer standalone fire equipment/battery stock from exact words like
        // "battery bracket".  The trade comes from that exact family when it is unambiguous.
        IEnumerable<string> NormalizedAliases(DynamicFamilyDefinition candidate) =>
            candidate.Aliases.Concat(candidate.AdditionalAliases)
                .Concat(candidate.ContextualSubjectAliases)
                // Include the last word of the family's English name as a generic noun.
                .Concat([candidate.Name.En.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault() ?? ""])
                .Select(alias => NormalizeAlias(alias))
                .Where(alias => alias.Length > 2
                    && aliasOwn.Contains(alias, StringComparison.Ordinal));
        // The alias whose match ends furthest right wins, then the longest, so the residual is the
        // text after the last family noun; for "wall mounted charger for batteries" the residual
        // is taken after "charger".
        var subtype = own is null ? null : NormalizedAliases(own)
            .Where(alias => MepDisciplineTaxonomyIndex.ContainsPhrase(aliasOwn, alias))
            .OrderByDescending(alias => aliasOwn.LastIndexOf(alias, StringComparison.Ordinal) + alias.Length)
            .ThenByDescending(alias => alias.Length)
            .Select(alias => aliasOwn[(aliasOwn.LastIndexOf(alias, StringComparison.Ordinal) + alias.Length)..].Trim())
            .FirstOrDefault();
        // Tap/handle finish, size and pipe-pressure class are the connecting characteristics of
        // the same plumbing items ("DN15 x 6mm PN16 tap"). Any other first word (an island,
        // discount, make/model, a material, another resolved family) remains a standalone scope.
        static bool IsTechnicalTail(string tail, DynamicFamilyDefinition family)
        {
            // The optional label must be followed directly by a digit, so "dn 50" and "ip65" are
            // measured while "filter fine" is not.
            bool Measured(string value) => Regex.IsMatch(value.Trim(),
                // Optional form/label words must still anchor the final measured
                // characteristic; "filter fine", "master control" and
                // "transformer 15-16/2" are standalone named variants.
                @"^(?:(?:dn|od|pn|sdr|ip|class|type|model|size|dia|diameter|مقاس|قطر|قطرها|سعه|قدره)\s*)?\d" +
                @"|^(?:رقم|نوع)\s+(?:[a-z]+\s+){0,2}[a-z][a-z\s]*\d|^[a-z]{1,6}\s*\d",
                RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            // Storage/display equipment's shelf/cabinet vocabulary is that
            // priced unit's characteristic, not a second medical/HVAC item.
            if (Regex.IsMatch(tail,
                @"\b(?:(?:storage|display)\s+(?:cabinet|case|shel(?:f|ves)|rack)" +
                @"|(?:packing|shipping|transport)\s+(?:box|crate))\b",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return false;
            // Isolator/switch enclosure finishes are part of the same priced
            // unit, but a following supply-service phrase is a handover and
            // cannot leave an unsupported residual.
            if (family.Id == "E-DISCONNECT" && Regex.IsMatch(tail, @"^(?:outlets?|weather\s*proof)" +
                @"[\s.,]*$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return true;
            if (family.Id == "E-INTERCOM" && Regex.IsMatch(tail,
                @"^\(?\s*(?:master|slave)\s*\)?[\s.,]*$",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return true;
            // Trailing "as specified", "complete" or "only" words are stripped before the
            // family-specific checks, so "of complete wc" is compared without a trailing
            // "complete".
            tail = Regex.Replace(tail,
                @"(?:\s+|^)(?:(?:as specified|as scheduled|complete|only)\s*)+$", "",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Trim();
            // "of complete wc" describes the same sanitary fixture.
            if (family.Id == "M-SANITARY-FIXTURE" && tail == "of complete wc")
                return true;
            // A DX unit's capacity rating is a characteristic of the same machine.
            if (family.Id == "M-DX" && Regex.IsMatch(tail,
                @"^(?:\d+\s+)?unit\s+\d+(?:\s+\d+)?\s+(?:hp|kw|tr|btu)$",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return true;
            // The list/schedule is a requirement placed on the supplied panel,
            // not a second panel.  Only a negligible source numeral qualifies;
            // "... and 3 feeder circuits" / "3 no switchboard" are independent.
            if (family.Id == "E-DB" && Regex.IsMatch(tail,
                @"^contains\s+\d+\s+meters?$",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) return true;
            // A drain's outlet position/size phrase describes the same drain;
            // its following numeric characteristics are kept.
            if (family.Id is "M-FLOOR-DRAIN" or "M-DRAIN-TRAP")
                tail = Regex.Replace(tail,
                    @"^(?:bottom outlet|side outlet|of outlet size)\s+", "",
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // A pipe's fittings, medium and installation condition precede its measured size.
            if (family.Id.StartsWith("M-PIPE", StringComparison.Ordinal))
                tail = Regex.Replace(tail,
                    @"^(?:(?:and\s+)?fittings\s+|(?:(?:cold|hot|chilled|potable)\s+water|underground|buried|exposed|concealed)\s+)+",
                    "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // A diameter sign before a number is part of the measured size.
            tail = Regex.Replace(tail, @"^[ø⌀]\s*(?=\d)", "",
                RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
            // Cabling accompanying a refrigerant route belongs to the same route.
            if (family.Id == "M-REFRIGERANT-PIPE" &&
                tail.Trim() == "and cabling") return true;
            // The tail is tested three times, raw, then with the family's own alias words removed,
            // then with parsed technical values removed, and it passes as soon as any stage is
            // measured.
            if (Measured(tail)) return true;
            var tail2 = Regex.Replace(tail, @"\bsizes?\s+as\s+(?:the\s+)?(?:following|follows)\b.*$", "",
                RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            // Remove the current family's own alias words before re-testing, so a repeated
            // family noun ahead of a measurement is not taken as a separate subject.
            foreach (var ownAlias in family.Aliases.Concat(family.Archetypes.SelectMany(a => a.Aliases))
                .SelectMany(
                    alias => Regex.Matches(TextNormalizer.NormalizeForDiscipline(alias), @"\p{L}{3,}")
                        .Select(match => match.Value)).Distinct())
                tail2 = Regex.Replace(tail2, @"(?<!\p{L})" + Regex.Escape(ownAlias)
                    + @"(?!\p{L})", " ", RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(100));
            // Alias words of three letters or more are replaced by spaces only at letter
            // boundaries, so a repeated family noun before a size ("valve valve dn50") still
            // counts as measured.
            if (Measured(tail2)) return true;

            // Remove the technical values the parser recognises in the tail;
            // whatever remains must be measured or empty.
            foreach (var alias in new RenriRio.Core.Analysis.Dynamic.DynamicTechnicalParser()
                .Parse(tail, new RenriRio.Core.Domain.BoqItem())
                .Values.SelectMany(value => value.Split('+'))
                .OrderByDescending(value => value.Length).Where(value => value.Length > 1))
                tail2 = Regex.Replace(tail2, @"(?<!\p{L})" + Regex.Escape(alias) + @"(?!\p{L})", " ",
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
            tail2 = tail2.Trim(' ', '/', '-', ',', ';');
            if (Measured(tail2)) return true;
            // The tail passes only when nothing but punctuation and spaces remains after
            // stripping.
            return !Regex.IsMatch(tail2, @"[\p{L}\p{N}]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        }

        // A residual after the family's own alias that is neither a technical characteristic nor
        // the same trade's central-equipment subtype is a separate priced subject.
        var standaloneResidual = !hasFunction && !string.IsNullOrEmpty(subtype)
            && !IsTechnicalTail(subtype, own!)
            && !(aliasOwn.Contains("central equipment", StringComparison.Ordinal)
                && SubtypeTrades.Value.GetValueOrDefault(subtype.Trim()) == own!.Discipline)
            && (own!.Id != "E-DB" || !Regex.IsMatch(description.Trim(),
                @"^(?:MDB|SMDB|DB)-[A-Z0-9]+(?:-[A-Z0-9]+)*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)));

        // A family with no relevance-context aliases is modelled outright; otherwise at least one
        // of its aliases must appear in the normalised subject-plus-header context.
        var modeled = own is not null && (own.RelevanceContextAliases.Length == 0
            || own.RelevanceContextAliases.Any(alias =>
                context.Contains(TextNormalizer.NormalizeForDiscipline(alias), StringComparison.Ordinal)));
        // With no recognised family, candidates whose primary terms match may still admit the
        // row when they all belong to one mechanical or electrical trade and their context
        // aliases are present.
        var owningCandidates = own is null ? DynamicFamilyCatalog.Default
            .Explain(ownSegment, engineeringContext, MepDiscipline.Unknown, "")
            .Candidates.Where(c => c.PrimaryMatches > 0).Select(
                currentCandidate => DynamicFamilyCatalog.Default.ById(currentCandidate.Id))
            .Where(currentCandidate => currentCandidate is not null)
            .Cast<DynamicFamilyDefinition>().ToArray()
            : [];
        // Admission without a recognised family needs every primary-matching candidate to share
        // one discipline, Mechanical or Electrical, and each to have its context aliases
        // satisfied; a mixed set never admits.
        var serviceContextImplication = own is null && owningCandidates.Length > 0
            && owningCandidates.Select(candidate => candidate.Discipline).Distinct().Count() == 1
            && owningCandidates.All(candidate => candidate.Discipline
                is "Mechanical" or "Electrical"
                && (candidate.RelevanceContextAliases.Length == 0 || candidate.RelevanceContextAliases.Any(
                    alias => context.Contains(TextNormalizer.NormalizeForDiscipline(alias),
                        StringComparison.Ordinal))));
        // With no catalogue candidate, an exact taxonomy term that ends the clause
        // or precedes a number owns it.
        var nonServiceTaxonomyOwns = own is null && owningCandidates.Length == 0
            && MepDisciplineTaxonomyIndex.Entries.Where(e => !e.Entry.Family.Contains("Context", StringComparison.OrdinalIgnoreCase))
                .Where(e => !e.Exclusions.Any(term => MepDisciplineTaxonomyIndex.ContainsPhrase(normalizedOwn, term)))
                .Any(e => e.Terms.Any(term =>
                {
                    var at = normalizedOwn.IndexOf(term, StringComparison.Ordinal);
                    if (at < 0 || !MepDisciplineTaxonomyIndex.ContainsPhrase(normalizedOwn, term)) return false;
                    var after = normalizedOwn[(at + term.Length)..].Trim();
                    // The term counts only when it ends the clause or is directly followed by a
                    // digit; for "valve 50" the rest "50" starts with a digit, so it owns.
                    return after.Length == 0 || char.IsDigit(after[0]);
                }));
        // A standalone residual vetoes independence even when the discipline engine is decisive,
        // so a second priced subject after the family alias is never admitted on the first
        // subject's strength.
        var independent = !standaloneResidual
            && (service.IsDecisive
                || (modeled && own?.Discipline is "Mechanical" or "Electrical")
                || measuredFunction
                || serviceContextImplication
                || nonServiceTaxonomyOwns);
        // The full clause is re-checked only when a relation word cut it, so a function named
        // after "for" still counts as any-function without making the row independent.
        var hasAnyFunction = (raw == ownSegment
            ? hasFunction
            : HasFunction(TextNormalizer.NormalizeForDiscipline(raw))) || HasRefrigerantFunction(raw);
        // The generic subject detector supplies an explicit non-MEP estimating-work signal.
        var modern = Detector.Detect(new(DisciplineDetectionLevel.Item, "", "", "",
            null, null, null, [new(ownSegment, "", null)]));
        // A non-MEP signal counts only when its matched text ends the owned clause or precedes a
        // number, the same ownership test as the taxonomy rule.
        var hasNonMep = modern.DetectionSignals.Any(s => s.Supports == GeneralMepDiscipline.NonMep
            && s.IsContentConfirmation && normalizedOwn.IndexOf(
            TextNormalizer.NormalizeForDiscipline(s.MatchedValue), StringComparison.Ordinal)
            is var at && at >= 0
            && normalizedOwn[(at + TextNormalizer.NormalizeForDiscipline(s.MatchedValue).Length)..].Trim() is var after
            && (after.Length == 0 || char.IsDigit(after[0])));
        // The non-MEP flag is raised only when the row is neither independent nor a standalone
        // residual, so an admitted row never also reports a non-MEP owner.
        return new(ownSegment, independent, hasAnyFunction, hasNonMep && !independent && !standaloneResidual,
            independent ? "Independent priced engineering subject."
            : hasNonMep ? "Non-MEP terminology owns the priced clause; included/served equipment cannot own it."
            : "No independent MEP subject is established; hierarchy and model family are supporting evidence only.");
    }

    private static MepDiscipline? ServiceEarthwork(string clause)
    {
        var match = EarthworkPurpose.Match(TextNormalizer.NormalizeForDiscipline(clause).Trim());
        if (!match.Success) return null;
        // Purposes split on "and", "or", the Arabic conjunction, commas, slashes and the Arabic
        // comma, so each listed service is tested separately.
        var purposes = Regex.Split(match.Groups[1].Value,
            @"\s+(?:(?:and|or)\s+|و\s*)|[,/،]");
        var water = purposes.Any(value => WaterService.IsMatch(value));
        var power = purposes.Any(value => PowerService.IsMatch(value));
        // A clause naming both a water and a power purpose returns Unknown rather than picking one
        // discipline.
        return water && power ? MepDiscipline.Unknown : water ? MepDiscipline.Mechanical
            : power ? MepDiscipline.Electrical : null;
    }

    private static bool HasRefrigerantFunction(string value) => Regex.IsMatch(
        TextNormalizer.NormalizeForDiscipline(value),
        @"\brefrigerant\s+(?:pipe|line)s?\b|\b(?:liquid\s+(?:and\s+)?suction|suction\s+(?:and\s+)?liquid)\s+(?:line|pipe)s?\b",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    private static bool HasFunction(string normalized)
    {
        foreach (var functionToken in EnglishFunctionTokens)
            if (normalized.Contains(functionToken, StringComparison.Ordinal)) return true;
        foreach (var function in ArabicFunctions)
            if (normalized.Contains(function, StringComparison.Ordinal)) return true;
        return false;
    }
}
