/*
 * Turns one bill-of-quantities line item into a priced-object result: a canonical primary object,
 * the accessories its wording includes, technical attributes, a confidence score and an evidence
 * sentence, tagged with the item's source location. The description has its digits westernized and
 * is then normalized. It is split at the earliest scope connector, so the object is looked for
 * before the connector and accessories after it. A dynamic family catalog is asked first, with the
 * parent section and subsection as context, and the static alias tables here override its match in
 * set cases. Inside a scope opened by BeginImportEvaluation, results for repeated content are
 * cached per async flow.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Intelligence;

public sealed partial class MepPricedObjectExtractor : IMepPricedObjectExtractor
{
    public const string Version = "4.0.0-universal";
    /// <summary>
    /// Supplies normalization and tokenization for every match; the import cache is used only when
    /// this is the foundation default instance.
    /// </summary>
    private readonly IMepTextNormalization normalization;

    /// <summary>
    /// FindObject takes the alias that starts at the earliest token; among aliases starting at the
    /// same token the one with more catalog tokens wins, e.g. "valve chamber" beats "valve". Equal
    /// ties keep this table order because the LINQ ordering is stable.
    /// </summary>
    private static readonly (string PrimaryObject, string[] Aliases)[] Objects =
    {
        ("Inspection Chamber", ["inspection chamber", "inspection chambers", "غرفه تفتيش", "غرف تفتيش"]),
        ("Valve Chamber", ["valve chamber", "valve chambers", "valve box", "غرفه محابس", "غرف محابس"]),
        ("Meter Chamber", ["meter chamber", "meter chambers", "غرفه عداد"]),
        ("Pull Pit", ["pull pit", "pull pits", "cable pit", "cable pits"]),
        ("Electrical Manhole", ["electrical manhole", "electrical manholes"]),
        ("Manhole", ["manhole", "manholes", "غرفه خدمات", "غرف خدمات"]),
        ("Duct Bank", ["duct bank", "duct banks", "concrete encasement"]),
        ("Equipment Base", ["equipment base", "equipment bases", "concrete base", "concrete foundation", "قواعد خرسانيه", "قاعده خرسانيه"]),
        ("Trench", ["trench", "trenching", "خندق", "خنادق"]),
        ("Excavation", ["excavation", "excavations", "حفريات", "حفر"]),
        ("Backfilling", ["backfill", "backfilling", "ردم"]),
        ("Sleeve", ["sleeve", "sleeves", "جلبه", "جلب"]),
        ("Firestop", ["firestopping", "fire stopping", "firestop", "fire collar", "سد اختراقات", "مانع انتشار الحريق"]),
        ("Opening", ["opening", "openings", "فتحه", "فتحات"]),
        ("Builders Work", ["builders work", "builder s work", "اعمال مساعده"]),
        ("Cable Tray", ["cable tray", "سله كابلات", "حوامل كابلات"]),
        ("Cable Ladder", ["cable ladder", "سلم كابلات"]),
        ("Electrical Conduit", ["electrical conduit", "pvc conduit", "gi conduit", "مواسير كهرباء"]),
        ("Trunking", ["cable trunking", "trunking", "ترنك", "مجرى كابلات"]),
        ("Isolator", ["disconnecting switch", "disconnected switch", "disconnect switch", "fuse isolator", "isolator", "مفتاح عزل"]),
        ("Lighting Switch", ["lighting switch", "light switch", "dimmer switch", "مفتاح اناره", "مفتاح إنارة"]),
        ("Push Button", ["push button", "pushbutton", "زر ضغط"]),
        ("Electrical Meter", ["kwh meter", "energy meter", "electricity meter", "digital power meter", "عداد كهرباء", "عداد طاقه"]),
        ("Communication Outlet", ["outlet using cat 6 cable", "outlet using cat 06 cable", "data outlet", "telephone outlet", "tel data outlet", "مخرج بيانات", "مخرج تليفون"]),
        ("Intercom Unit", ["audio video intercom", "video intercom", "intercom indoor unit", "intercom outdoor unit", "intercom", "انتركم"]),
        ("SMATV Device", ["passive multi switch", "smatv", "matv", "tv box", "نظام تلفزيون مركزي"]),
        ("Fire Alarm Device", ["manual call point", "heat detector", "fire alarm sounder", "fire alarm device", "fire alarm module", "كاشف حراره", "نقطه نداء يدويه"]),
        ("Earthing System", ["earthing system", "grounding system", "earth pit", "earth rod", "نظام تأريض"]),
        ("Lightning Protection", ["lightning protection", "lightning arrester", "مانع صواعق"]),
        ("Butterfly Valve", ["butterfly valve", "محبس فراشه", "صمام فراشه"]),
        ("LED Downlight", ["led downlight", "downlight", "داون لايت"]),
        ("Smoke Detector", ["smoke detector", "كاشف دخان"]),
        ("IP Camera", ["ip camera", "كاميرا ip"]),
        ("FCU", ["fcu", "fan coil unit", "وحده ملف مروحي"]),
        ("AHU", ["ahu", "air handling unit", "وحده مناولة هواء"]),
        ("FAHU", ["fahu", "fresh air handling unit"]),
        ("Pump", ["pump", "water pump", "fire pump", "مضخه", "طلمبه"]),
        ("Floor Drain", ["floor drain", "floor gully", "بلوعه ارضيه", "بالوعه ارضيه"]),
        ("Pipe", ["sprinkler pipe", "cold water pipe", "hot water pipe", "chilled water pipe", "pipe", "piping", "pipework", "ماسوره", "مواسير", "انبوب", "انابيب"]),
        ("Duct", ["duct", "ductwork", "دكت", "مجاري هواء"]),
        ("Cable", ["power cable", "control cable", "feeder cable", "fiber optic cable", "cable", "كابل", "كابلات"]),
        ("Electrical Wire", ["electrical wire", "copper wire", "conductors", "اسلاك كهرباء", "سلك نحاس"]),
        ("Distribution Board", ["distribution board", "panel board", "mdb", "smdb", "db", "لوحه توزيع"]),
        ("Switchboard", ["switchboard", "switchgear"]),
        ("Circuit Breaker", ["circuit breaker", "mccb", "mcb", "acb", "قاطع"]),
        ("Transformer", ["transformer", "محول"]),
        ("Generator", ["generator", "مولد"]),
        ("Valve", ["valve", "محبس", "صمام"]),
        ("Tank", ["tank", "خزان"]),
        ("Water Heater", ["water heater", "heater", "سخان"]),
        ("Sprinkler", ["sprinkler", "رشاش"]),
        ("Lighting Fixture", ["lighting fixtures", "lighting fixture", "light fitting", "luminaire", "وحده اناره"]),
        ("Lighting Outlet", ["lighting outlet", "lighting outlets", "lighting point", "lighting points", "light point", "light points", "مخرج اناره", "نقطه اناره"]),
        ("Socket Outlet", ["socket outlet", "power socket", "power outlet", "electrical outlet", "switched socket", "socket", "مخرج كهرباء", "بريزه"])
    };

    /// <summary>
    /// FindAll reports every entry with any alias anywhere in the accessory part of the text, not
    /// just the first match.
    /// </summary>
    private static readonly (string Accessory, string[] Aliases)[] Accessories =
    {
        ("Fittings", ["fitting", "fittings", "وصلات", "قطع خاصه"]),
        ("Valves", ["valve", "valves", "محابس", "صمامات"]),
        ("Supports", ["support", "supports", "hangers", "brackets", "حوامل"]),
        ("Controller", ["controller", "control panel", "thermostat", "وحده تحكم", "ثرموستات"]),
        ("Cable Glands", ["gland", "glands", "cable glands", "جلاند", "جلاندات"]),
        ("Cable Lugs", ["lug", "lugs", "cable lugs", "ترامل", "نهايات كابلات"]),
        ("Accessories", ["accessory", "accessories", "ملحق", "ملحقات"]),
        ("Electrical Connection", ["electrical connection", "power connection", "wiring connection", "توصيله كهربائيه", "توصيلات كهربائيه"]),
        ("Connections", ["connection", "connections", "توصيلات"]),
        ("Testing", ["testing", "test", "اختبار", "اختبارات"]),
        ("Commissioning", ["commissioning", "تشغيل", "وضع في الخدمه"])
    };

    /// <summary>
    /// FindCatalog prefers the matching alias with the most tokens, so a two-token "u pvc" gives
    /// uPVC over the one-token "pvc"; equal counts fall back to table order.
    /// </summary>
    private static readonly (string Material, string[] Aliases)[] Materials =
    {
        ("PP-R", ["pp r", "ppr"]), ("uPVC", ["upvc", "u pvc"]), ("CPVC", ["cpvc"]), ("HDPE", ["hdpe"]), ("PVC", ["pvc"]), ("Copper", ["copper", "نحاس"]),
        ("Galvanized Steel", ["galvanized steel", "galvanised steel", "gi", "حديد مجلفن"]), ("Black Steel", ["black steel", "حديد اسود"]),
        ("Carbon Steel", ["carbon steel"]), ("Stainless Steel", ["stainless steel", "ss", "صلب غير قابل للصدا"]), ("Aluminum", ["aluminum", "aluminium", "al", "الومنيوم"])
    };

    /// <summary>
    /// ScopeSplit cuts the description at whichever of these starts earliest; words after the
    /// connector are treated as included accessories.
    /// </summary>
    private static readonly string[] ScopeConnectors =
    {
        "including", "inclusive of", "complete with", "supplied with", "together with", "with all", "comprising",
        "شامل", "بما في ذلك", "متضمن", "مع جميع"
    };

    public MepPricedObjectExtractor(IMepTextNormalization? normalization = null)
    {
        this.normalization = normalization ?? MepIntelligenceFoundation.Default.Normalization;
    }

    /// <summary>
    /// Aliases and connectors are tokenized here so they compare ordinally, token by token, with
    /// description tokens; the concrete normalizer's catalog tokenizer is used when available,
    /// otherwise plain Tokenize.
    /// </summary>
    private IReadOnlyList<MepToken> CatalogTokens(string phrase) =>
        normalization is MepTextNormalization concrete ? concrete.CatalogTokens(phrase) : normalization.Tokenize(phrase);

    public IReadOnlyList<MepPricedObjectResult> Analyze(IEnumerable<UniversalBoqItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // ToArray evaluates eagerly, so every item is analyzed during this call, while any import
        // scope on the current async flow is still open.
        return items.Select(Analyze).ToArray();
    }

    public MepPricedObjectResult Analyze(UniversalBoqItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return AnalyzeWithImportCache(item);
    }

    /// <summary>
    /// Holds the content cache for the current async flow; it is null outside an import scope,
    /// which turns caching off.
    /// </summary>
    private static readonly AsyncLocal<Dictionary<ContentKey, MepPricedObjectResult>?> ImportContent = new();
    /// <summary>
    /// Record equality over these five fields means items with identical content share one cached
    /// result whatever workbook, sheet or row they came from.
    /// </summary>
    private sealed record ContentKey(string Description, string Unit, string Parent, string Subsection, GeneralMepDiscipline Discipline);
    private sealed class ContentScope : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so this captures the outer value
        /// before the constructor may replace it.
        /// </summary>
        private readonly Dictionary<ContentKey, MepPricedObjectResult>? previous = ImportContent.Value;
        /// <summary>
        /// Creates a dictionary only when none exists, so nested scopes share the outermost cache.
        /// </summary>
        public ContentScope() => ImportContent.Value ??= new Dictionary<ContentKey, MepPricedObjectResult>();
        /// <summary>
        /// Restores the captured value, which is null again when the outermost scope ends.
        /// </summary>
        public void Dispose() => ImportContent.Value = previous;
    }
    /// <summary>
    /// Callers wrap a batch in a using block; results stay cached until the returned scope is
    /// disposed.
    /// </summary>
    internal static IDisposable BeginImportEvaluation() => new ContentScope();

    private MepPricedObjectResult AnalyzeWithImportCache(UniversalBoqItem item)
    {
        var cache = ImportContent.Value;
        // A custom normalizer could produce different results for the same key, so caching is
        // skipped for it.
        if (cache is null || !ReferenceEquals(normalization, MepIntelligenceFoundation.Default.Normalization))
            return AnalyzeContent(item);
        var key = new ContentKey(item.RawDescription, item.Unit, item.ParentSection, item.ParentSubsection, item.DetectedDiscipline);
        MepPricedObjectResult? cached;
        // The dictionary reference flows into child tasks, so reads and writes lock on it.
        // Analysis runs outside the lock, so two threads may compute one key, and TryAdd keeps the
        // first.
        lock (cache) cache.TryGetValue(key, out cached);
        if (cached is null)
        {
            // Location fields are blanked so the shared entry carries no single item's source.
            cached = AnalyzeContent(item) with { Workbook = "", Sheet = "", SourceRow = 0, SourcePath = "" };
            // Accessories are copied into a read-only wrapper so callers of the shared instance
            // cannot change the cached list through it.
            cached = cached with { IncludedAccessories = Array.AsReadOnly(cached.IncludedAccessories.ToArray()) };
            // The cache is capped at 4096 entries; after that, results are still computed but no
            // longer stored.
            lock (cache) if (cache.Count < 4096) cache.TryAdd(key, cached);
        }
        // Each caller gets a new record with its own workbook, sheet, row and path.
        return cached with { Workbook = item.Workbook, Sheet = item.Sheet, SourceRow = item.SourceRow, SourcePath = item.SourcePath };
    }

    private MepPricedObjectResult AnalyzeContent(UniversalBoqItem item)
    {
        // FormKC folds compatibility characters before digits are westernized; the raw string
        // feeds the regexes and catalog recognition, while the normalized text feeds token
        // matching.
        var raw = WesternizeDigits(item.RawDescription.Normalize(System.Text.NormalizationForm.FormKC));
        var text = normalization.NormalizeDescription(raw);
        var split = ScopeSplit(text);
        var catalog = RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.Default;
        // Only Mechanical and Electrical map across; Plumbing and everything else become Unknown.
        // The mapped value is used only by the parent-only retry below.
        var dynamicDiscipline = item.DetectedDiscipline switch { GeneralMepDiscipline.Mechanical => MepDiscipline.Mechanical, GeneralMepDiscipline.Electrical => MepDiscipline.Electrical, _ => MepDiscipline.Unknown };
        // When this finds nothing and the raw text is just a tag plus one rating, e.g. "FCU-01 800
        // CFM", the next check retries with the section, then the subsection, alone.
        var dynamicFamily = catalog.Recognize(raw, $"{item.ParentSubsection} {item.ParentSection}", MepDiscipline.Unknown, "");
        // Official context-required sheets may identify their product-bearing parent separately from concise ducting lists.
        if (dynamicFamily is null && Regex.IsMatch(raw.Trim(), @"^[A-Z][A-Z.\-/]*\d+[A-Z0-9.\-/]*\s+\d+(?:\.\d+)?\s*(?:CFM|TR|kW|HP|L/s|m3/h)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
            dynamicFamily = catalog.Recognize(item.ParentSection, "", dynamicDiscipline, "") ?? catalog.Recognize(item.ParentSubsection, "", dynamicDiscipline, "");
        // Subsection is tried before section; a parent counts only if the policy treats the raw
        // text as a contextual variant of it and the parent has an engineering subject. The first
        // recognized parent replaces any family found so far.
        var sourceParent = new[] { item.ParentSubsection, item.ParentSection }
            .Where(parent => MepRelevancePolicy.IsContextualVariant(raw, parent) && MepRelevancePolicy.Assess(parent).HasEngineeringSubject)
            .Select(parent => catalog.Recognize(parent, "", MepDiscipline.Unknown, ""))
            .FirstOrDefault(parent => parent is not null);
        if (sourceParent is not null) dynamicFamily = sourceParent;
        // Gathers distinct primary objects of the family's rule families that exist, share its
        // discipline and name an object.
        var sourceObjects = dynamicFamily?.RuleFamilies.Select(id => catalog.ById(id)).Where(parent => parent is not null && parent.Discipline == dynamicFamily!.Discipline && parent.PrimaryObject.Length > 0).Select(parent => parent!.PrimaryObject).Distinct().ToArray() ?? Array.Empty<string>();
        var matchedPrimaryObject = dynamicFamily?.PrimaryObject ?? string.Empty;
        // This fallback applies only when exactly one such object exists; an ambiguous set leaves
        // the object empty.
        if (matchedPrimaryObject.Length == 0 && sourceObjects.Length == 1) matchedPrimaryObject = sourceObjects[0];
        // The family's English name serves as the alias, and a non-empty alias adds 0.20 to the
        // confidence.
        var matched = (PrimaryObject: matchedPrimaryObject, Alias: dynamicFamily?.Name.En ?? string.Empty);
        // Only the text before the first scope connector is searched, so accessory words after it
        // cannot become the object.
        var scopeObject = FindObject(split.Primary);
        // With no dynamic family, a supporting object from the table is taken only when it opens
        // the text.
        if (dynamicFamily is null && scopeObject.PrimaryObject.Length > 0 &&
            MepPrimaryObjectDiscipline.IsSupporting(scopeObject.PrimaryObject))
        {
            var scopeObjectIndex = FirstPhraseIndex(split.Primary.Tokens, CatalogTokens(scopeObject.Alias));
            // Index 1 is accepted only for an equipment base after "concrete", e.g. "concrete
            // equipment base" matches "equipment base" at token 1.
            if (scopeObjectIndex == 0 || (scopeObjectIndex == 1 &&
                scopeObject.PrimaryObject == "Equipment Base" && split.Primary.Value.StartsWith("concrete ", StringComparison.Ordinal)))
                matched = scopeObject;
        }
        // A decisive isolation-switch verdict from the scope engine promotes the table's Isolator
        // match even when a dynamic family was found.
        if (scopeObject.PrimaryObject == "Isolator" && DisciplineScopeEngine.Analyze(raw) is { IsDecisive: true } scopeDecision &&
            scopeDecision.Family == "Isolation switch") matched = scopeObject;
        // If the table alias itself resolves to the same canonical family, the table's object name
        // and alias replace the family's.
        if (dynamicFamily is not null && catalog.Recognize(scopeObject.Alias, "", MepDiscipline.Unknown, "")?.CanonicalFamily == dynamicFamily.CanonicalFamily)
            matched = scopeObject;
        // Material is searched across the whole normalized text, including the accessory part.
        var material = FindCatalog(text, Materials);
        // E.g. object "Pipe" with material "Copper" becomes "Copper Pipe".
        var primary = CanonicalPrimaryObject(matched.PrimaryObject, material, raw, text);
        // No connector means an empty accessory part and so no accessories.
        var accessoryScope = split.Accessories.IsEmpty ? [] : FindAll(split.Accessories, Accessories);
        var attributes = ExtractAttributes(raw, text, item, material) with
        { EngineeringParameters = new RenriRio.Core.Analysis.Dynamic.DynamicTechnicalParser().Parse(raw, new BoqItem()) };
        // The count of populated attributes is taken after the engineering parameters are added to
        // the record.
        var confidence = Confidence(primary, matched.Alias, accessoryScope.Length, attributes.Populated.Count, item.DetectedDiscipline);
        // An empty primary object yields a fixed explanation and, through Confidence, a score of
        // 0.20.
        var evidence = primary.Length == 0
            ? "No non-generic priced object was proven; scope and accessory words were not promoted to PrimaryObject."
            : $"Primary object '{primary}' matched from '{matched.Alias}'; {accessoryScope.Length} included accessories and {attributes.Populated.Count} technical attributes captured.";
        return new MepPricedObjectResult(primary, accessoryScope, attributes, confidence, evidence, item.Workbook, item.Sheet, item.SourceRow, item.SourcePath);
    }

    /// <summary>
    /// Regexes read the raw text; keyword lookups such as insulation, armour and scope phrases read
    /// the normalized text.
    /// </summary>
    private MepTechnicalAttributes ExtractAttributes(
        string raw, MepNormalizedText normalized, UniversalBoqItem item, string material)
    {
        var cable = CableSizeRegex().Match(raw);
        // DN wins over a diameter phrase: "DN 50" gives "DN50", and only when no DN appears does
        // "dia 2 inch" give "2 in".
        var nominal = First(DnRegex(), raw, match => "DN" + Number(match, "value"), DiameterRegex(), FormatDiameter);
        var dimensions = DimensionsRegex().Match(raw);
        // Precedence is cable size, then width x height, then nominal size: "4C x 16 mm2" gives
        // "4C x 16 mm²", and "300 x 200 mm" gives "300 x 200 mm".
        var size = cable.Success ? CableSize(cable) : dimensions.Success ? Number(dimensions, "a") + " x " + Number(dimensions, "b") + " mm" : nominal;
        var pn = Format(PnRegex(), raw, "PN");
        var sdr = Format(SdrRegex(), raw, "SDR");
        var schedule = Format(ScheduleRegex(), raw, "SCH");
        // A pressure phrase wins: "pressure 16 bar" gives "16 bar"; otherwise "class 150" gives
        // "Class 150".
        var pressure = First(PressureRegex(), raw, match => Number(match, "value") + " " + match.Groups["unit"].Value.ToLowerInvariant(), ClassRegex(), match => "Class " + match.Groups["value"].Value.ToUpperInvariant());
        var cfm = WithUnit(CfmRegex(), raw, "CFM");
        var tr = WithUnit(TrRegex(), raw, "TR");
        var kw = WithUnit(KwRegex(), raw, "kW");
        var hp = WithUnit(HpRegex(), raw, "HP");
        var flow = MatchWithCapturedUnit(FlowRegex(), raw);
        var head = WithUnit(HeadRegex(), raw, "m");
        var capacity = MatchWithCapturedUnit(CapacityRegex(), raw);
        var voltage = MatchWithCapturedUnit(VoltageRegex(), raw);
        var frequency = WithUnit(FrequencyRegex(), raw, "Hz");
        var breaker = BreakerRegex().Match(raw);
        var breakerRating = breaker.Success ? Number(breaker, "value") + " A" : string.Empty;
        // A breaker rating is reused as the current, so "MCCB 100A" gives "100 A" for both;
        // otherwise any amperage is used.
        var current = breakerRating.Length > 0 ? breakerRating : WithUnit(AmperageRegex(), raw, "A");
        var phase = PhaseRegex().Match(raw);
        // The first listed term found wins, in list order rather than text order, and is
        // upper-cased.
        var insulation = FindFirst(normalized, ["xlpe", "pvc", "epr"]);
        var armour = FindFirst(normalized, ["swa", "sta", "armoured", "armored", "مدرع"]);
        // Only spaces are removed, so "ip 65" becomes "IP65".
        var ip = IpRegex().Match(raw);
        var fire = FireRatingRegex().Match(raw);
        return new MepTechnicalAttributes(
            material, size, nominal, pn, sdr, schedule, pressure, capacity, flow, head, cfm, tr, kw, hp, voltage,
            phase.Success ? CanonicalPhase(phase.Groups["value"].Value) : string.Empty, frequency, current, breakerRating,
            cable.Success ? cable.Groups["cores"].Value + "C" : string.Empty, cable.Success ? CableSize(cable) : string.Empty,
            insulation.ToUpperInvariant(), armour.ToUpperInvariant(), ip.Success ? ip.Value.ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal) : string.Empty,
            fire.Success ? fire.Value.Trim() : string.Empty, item.Unit, SupplyScope(normalized.Value), InstallationScope(normalized.Value), WorkStage(normalized.Value));
    }

    /// <summary>
    /// Earliest start wins; connectors starting at the same token keep list order. E.g. "pump
    /// complete with controller and fittings" splits into "pump" and "controller and fittings".
    /// </summary>
    private (MepNormalizedText Primary, MepNormalizedText Accessories) ScopeSplit(MepNormalizedText text)
    {
        var matches = ScopeConnectors.Select(connector => { var tokens = CatalogTokens(connector); return (start: FirstPhraseIndex(text.Tokens, tokens), length: tokens.Count); })
            .Where(match => match.start >= 0).OrderBy(match => match.start).FirstOrDefault();
        // With no connector found, FirstOrDefault yields the default tuple, whose zero length
        // marks that case.
        if (matches.length == 0) return (text, normalization.NormalizeDescription(string.Empty));
        // Both halves are rebuilt by joining token values with spaces and normalizing again.
        return (normalization.NormalizeDescription(string.Join(' ', text.Tokens.Take(matches.start).Select(token => token.Value))),
                normalization.NormalizeDescription(string.Join(' ', text.Tokens.Skip(matches.start + matches.length).Select(token => token.Value))));
    }

    /// <summary>
    /// Uses exact ordinal phrase positions, without the Arabic stem fallback that ContainsAlias
    /// applies.
    /// </summary>
    private (string PrimaryObject, string Alias) FindObject(MepNormalizedText text)
    {
        var matches = Objects.SelectMany(entry => entry.Aliases.Select(alias => (entry.PrimaryObject, alias, start: FirstPhraseIndex(text.Tokens, CatalogTokens(alias))))).Where(match => match.start >= 0)
            .OrderBy(match => match.start).ThenByDescending(match => CatalogTokens(match.alias).Count).ToArray();
        return matches.Length == 0 ? (string.Empty, string.Empty) : (matches[0].PrimaryObject, matches[0].alias);
    }

    /// <summary>
    /// Nothing matching leaves the default tuple, whose null Canonical becomes an empty string.
    /// </summary>
    private string FindCatalog(MepNormalizedText text, IEnumerable<(string Canonical, string[] Aliases)> catalog)
    {
        var match = catalog.SelectMany(entry => entry.Aliases.Select(alias => (entry.Canonical, alias))).Where(match => ContainsAlias(text, match.alias))
            .OrderByDescending(match => CatalogTokens(match.alias).Count).FirstOrDefault();
        return match.Canonical ?? string.Empty;
    }

    private string[] FindAll(MepNormalizedText text, IEnumerable<(string Canonical, string[] Aliases)> catalog)
    {
        var found = catalog.Where(entry => entry.Aliases.Any(alias => ContainsAlias(text, alias))).Select(entry => entry.Canonical).Distinct(StringComparer.Ordinal).ToList();
        // "Electrical Connection" also matches the bare "connection" aliases, so the broader
        // "Connections" entry is dropped when both are present.
        if (found.Contains("Electrical Connection", StringComparer.Ordinal)) found.Remove("Connections");
        return found.ToArray();
    }

    /// <summary>
    /// A cable counts as a power cable when the text mentions power or XLPE, or the raw text has a
    /// cores x size pattern.
    /// </summary>
    private static string CanonicalPrimaryObject(string canonical, string material, string raw, MepNormalizedText normalized) =>
        canonical == "Pipe" && material.Length > 0 ? material + " Pipe" :
        canonical == "Cable" && (normalized.Value.Contains("power", StringComparison.Ordinal) || normalized.Value.Contains("xlpe", StringComparison.Ordinal) || CableSizeRegex().IsMatch(raw)) ? "Power Cable" : canonical;

    /// <summary>
    /// Worked example: object and alias present, Electrical, 2 accessories, 8 attributes gives
    /// .62+.20+.05+.04+.04 = .95. The largest possible sum is exactly .98, the clamp ceiling.
    /// </summary>
    private static double Confidence(string primary, string alias, int accessoryCount, int attributeCount, GeneralMepDiscipline discipline) =>
        primary.Length == 0 ? .20 : Math.Clamp(.62 + (alias.Length > 0 ? .20 : 0) + (discipline is GeneralMepDiscipline.Mechanical or GeneralMepDiscipline.Electrical or GeneralMepDiscipline.Plumbing ? .05 : 0) + Math.Min(.06, accessoryCount * .02) + Math.Min(.05, attributeCount * .005), 0, .98);

    /// <summary>
    /// "supply only" is checked first because the plain "supply" term is also a substring of it.
    /// </summary>
    private static string SupplyScope(string text) => Has(text, "supply only", "توريد فقط") ? "Included; supply only" : Has(text, "supply", "provide", "توريد") ? "Included" : string.Empty;
    /// <summary>
    /// A supply-only phrase forces Excluded even when installation words also appear.
    /// </summary>
    private static string InstallationScope(string text) => Has(text, "supply only", "توريد فقط") ? "Excluded" : Has(text, "install", "installation", "تركيب") ? "Included" : string.Empty;
    /// <summary>
    /// Stages are checked in a fixed order and the first hit wins, so text naming both the first
    /// and second stage reports the first stage.
    /// </summary>
    private static string WorkStage(string text) => Has(text, "first fix", "1st fix", "مرحله اولي", "المرحله الاولي") ? "First Fix" :
        Has(text, "second fix", "2nd fix", "مرحله ثانيه", "المرحله الثانيه") ? "Second Fix" :
        Has(text, "testing", "commissioning", "اختبار", "تشغيل") ? "Testing & Commissioning" : string.Empty;
    /// <summary>
    /// Plain ordinal substring search, not token matching.
    /// </summary>
    private static bool Has(string text, params string[] terms) => terms.Any(term => text.Contains(term, StringComparison.Ordinal));
    private string FindFirst(MepNormalizedText text, IEnumerable<string> values) => values.FirstOrDefault(value => ContainsAlias(text, value)) ?? string.Empty;
    /// <summary>
    /// Slides the alias over the text tokens; a token matches on exact ordinal equality or, when
    /// the expected token has Arabic-block characters, on equal stems.
    /// </summary>
    private bool ContainsAlias(MepNormalizedText text, string alias)
    {
        var tokens = CatalogTokens(alias);
        if (tokens.Count == 0 || tokens.Count > text.Tokens.Count) return false;
        for (var start = 0; start <= text.Tokens.Count - tokens.Count; start++)
        {
            var match = true;
            for (var offset = 0; offset < tokens.Count; offset++)
            {
                var actual = text.Tokens[start + offset].Value;
                var expected = tokens[offset].Value;
                if (!actual.Equals(expected, StringComparison.Ordinal) &&
                    !(expected.Any(character => character is >= '\u0600' and <= '\u06FF') &&
                      ArabicStem(actual).Equals(ArabicStem(expected), StringComparison.Ordinal)))
                { match = false; break; }
            }
            if (match) return true;
        }
        return false;
    }
    /// <summary>
    /// Strips a leading "وال" or "ال" only when something remains after it.
    /// </summary>
    private static string ArabicStem(string value) =>
        value.StartsWith("وال", StringComparison.Ordinal) && value.Length > 3 ? value[3..] :
        value.StartsWith("ال", StringComparison.Ordinal) && value.Length > 2 ? value[2..] : value;

    /// <summary>
    /// The second pattern is tried only when the first finds nothing.
    /// </summary>
    private static string First(Regex first, string text, Func<Match, string> firstValue, Regex second, Func<Match, string> secondValue)
    {
        var match = first.Match(text);
        if (match.Success) return firstValue(match);
        match = second.Match(text);
        return match.Success ? secondValue(match) : string.Empty;
    }

    /// <summary>
    /// E.g. "PN 16" yields "PN16".
    /// </summary>
    private static string Format(Regex regex, string text, string prefix)
    {
        var match = regex.Match(text);
        return match.Success ? prefix + Number(match, "value") : string.Empty;
    }

    /// <summary>
    /// The unit is fixed by the caller, e.g. "12 kw" becomes "12 kW".
    /// </summary>
    private static string WithUnit(Regex regex, string text, string unit)
    {
        var match = regex.Match(text);
        return match.Success ? Number(match, "value") + " " + unit : string.Empty;
    }

    /// <summary>
    /// The unit is kept as written in the text, e.g. "11 kv" stays "11 kv".
    /// </summary>
    private static string MatchWithCapturedUnit(Regex regex, string text)
    {
        var match = regex.Match(text);
        return match.Success ? Number(match, "value") + " " + match.Groups["unit"].Value : string.Empty;
    }

    private static string FormatDiameter(Match match)
    {
        var unit = match.Groups["unit"].Value.Trim().ToLowerInvariant();
        // A missing or unrecognized unit, including "مم", defaults to mm.
        var normalized = unit is "in" or "inch" or "inches" or "\"" or "″" ? "in" : unit is "cm" or "سم" ? "cm" : "mm";
        return Number(match, "value") + " " + normalized;
    }
    /// <summary>
    /// A decimal comma becomes a point and trailing zeros drop: "2,50" gives "2.5" and "16.0" gives
    /// "16".
    /// </summary>
    private static string Number(Match match, string group) => decimal.Parse(match.Groups[group].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)
        .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private static string CableSize(Match match) => match.Groups["cores"].Value + "C x " + Number(match, "size") + " mm²";
    /// <summary>
    /// Case-insensitive, so "Three" gives "3 Phase".
    /// </summary>
    private static string CanonicalPhase(string value) => value.ToLowerInvariant() switch { "1" or "single" or "one" => "1 Phase", "3" or "three" => "3 Phase", _ => value };

    /// <summary>
    /// Returns the first start index of an exact ordinal phrase match, or -1 when the phrase is
    /// empty, longer than the source or absent.
    /// </summary>
    private static int FirstPhraseIndex(IReadOnlyList<MepToken> source, IReadOnlyList<MepToken> phrase)
    {
        if (phrase.Count == 0 || phrase.Count > source.Count) return -1;
        for (var start = 0; start <= source.Count - phrase.Count; start++)
        {
            var offset = 0;
            while (offset < phrase.Count && string.Equals(phrase[offset].Value, source[start + offset].Value, StringComparison.Ordinal)) offset++;
            if (offset == phrase.Count) return start;
        }
        return -1;
    }
    /// <summary>
    /// Maps both the Arabic-Indic and the Extended Arabic-Indic digit ranges to ASCII, e.g. "١٢"
    /// becomes "12"; all other characters pass through.
    /// </summary>
    private static string WesternizeDigits(string value)
    {
        // Arabic-letter workbooks may use Eastern Arabic numerals without a number-format cell.
        // Canonicalize only digit characters so attributes remain culture-independent.
        var characters = value.ToCharArray();
        for (var index = 0; index < characters.Length; index++)
            characters[index] = characters[index] switch
            {
                >= '٠' and <= '٩' => (char)('0' + characters[index] - '٠'),
                >= '۰' and <= '۹' => (char)('0' + characters[index] - '۰'),
                _ => characters[index]
            };
        return new string(characters);
    }

    /// <summary>
    /// E.g. "3 core x 2.5 sq mm" captures cores 3 and size 2.5, formatted as "3C x 2.5 mm²".
    /// </summary>
    [GeneratedRegex(@"(?<cores>\d+)\s*(?:c|core|cores)?\s*[x×]\s*(?<size>\d+(?:[.,]\d+)?)\s*(?:mm2|mm²|sq\.?\s*mm)", RegexOptions.IgnoreCase)]
    private static partial Regex CableSizeRegex();
    [GeneratedRegex(@"\bdn\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DnRegex();
    /// <summary>
    /// The unit group is optional, which is why FormatDiameter falls back to mm.
    /// </summary>
    [GeneratedRegex(@"(?:diameter|dia|ø|قطر)\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>inches|inch|in|mm|cm|مم|سم|[""″])?", RegexOptions.IgnoreCase)]
    private static partial Regex DiameterRegex();
    /// <summary>
    /// Requires a trailing mm, so unitless pairs are not read as dimensions.
    /// </summary>
    [GeneratedRegex(@"(?<a>\d+(?:[.,]\d+)?)\s*[x×]\s*(?<b>\d+(?:[.,]\d+)?)\s*mm\b", RegexOptions.IgnoreCase)]
    private static partial Regex DimensionsRegex();
    [GeneratedRegex(@"\bpn\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PnRegex();
    [GeneratedRegex(@"\bsdr\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SdrRegex();
    /// <summary>
    /// Allows one letter after the number.
    /// </summary>
    [GeneratedRegex(@"\b(?:sch|schedule)\s*[-:]?\s*(?<value>\d+[a-z]?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ScheduleRegex();
    [GeneratedRegex(@"(?:working\s+pressure|pressure|ضغط)\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>bar|psi|kpa|mpa)", RegexOptions.IgnoreCase)]
    private static partial Regex PressureRegex();
    [GeneratedRegex(@"\bclass\s*[-:]?\s*(?<value>[a-z0-9.]+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ClassRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*cfm\b", RegexOptions.IgnoreCase)]
    private static partial Regex CfmRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*tr\b", RegexOptions.IgnoreCase)]
    private static partial Regex TrRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*kw\b", RegexOptions.IgnoreCase)]
    private static partial Regex KwRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*hp\b", RegexOptions.IgnoreCase)]
    private static partial Regex HpRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>l/s|lps|m3/h|m³/h|gpm)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FlowRegex();
    /// <summary>
    /// Requires a head word before the value and a length unit after it.
    /// </summary>
    [GeneratedRegex(@"(?:head|رفع)\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?:m|meter|metre|متر)\b", RegexOptions.IgnoreCase)]
    private static partial Regex HeadRegex();
    /// <summary>
    /// Requires a capacity word before the value.
    /// </summary>
    [GeneratedRegex(@"(?:capacity|سعه)\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>kw|hp|tr|cfm|l/s|m3/h)", RegexOptions.IgnoreCase)]
    private static partial Regex CapacityRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*(?<unit>kv|v|volt|volts)\b", RegexOptions.IgnoreCase)]
    private static partial Regex VoltageRegex();
    /// <summary>
    /// Accepts digits or words, e.g. "3 phase" or "single ph".
    /// </summary>
    [GeneratedRegex(@"\b(?<value>1|3|single|one|three)\s*(?:ph|phase|phases)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PhaseRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*hz\b", RegexOptions.IgnoreCase)]
    private static partial Regex FrequencyRegex();
    [GeneratedRegex(@"(?<value>\d+(?:[.,]\d+)?)\s*(?:a|amp|amps|ampere)\b", RegexOptions.IgnoreCase)]
    private static partial Regex AmperageRegex();
    /// <summary>
    /// The rating must follow a breaker word, with an optional amp suffix.
    /// </summary>
    [GeneratedRegex(@"\b(?:mccb|mcb|acb|breaker|قاطع)\s*[-:]?\s*(?<value>\d+(?:[.,]\d+)?)\s*(?:a|amp)?\b", RegexOptions.IgnoreCase)]
    private static partial Regex BreakerRegex();
    /// <summary>
    /// Two or three digits, with optional spaces, hyphen or colon after "ip".
    /// </summary>
    [GeneratedRegex(@"\bip\s*[-:]?\s*\d{2,3}\b", RegexOptions.IgnoreCase)]
    private static partial Regex IpRegex();
    /// <summary>
    /// The duration is optional, so a bare "fire rated" still matches.
    /// </summary>
    [GeneratedRegex(@"(?:fire\s*rat(?:ed|ing)|مقاوم(?:ه)?\s+حريق)\s*[-:]?\s*(?:\d+(?:[.,]\d+)?\s*(?:h|hr|hour|min|minute))?", RegexOptions.IgnoreCase)]
    private static partial Regex FireRatingRegex();
}
