/*
 * Builds an in-memory, two-language knowledge base of MEP item families and answers lookups and
 * text searches against it. The constructor merges hand-written seed items with items generated
 * from DynamicFamilyCatalog.Default. Each non-blank catalog KnowledgeItemId becomes one item,
 * which replaces any seed with the same Id and borrows some of that seed's content. The alias list
 * is then assembled from the hand-written aliases, each item's English and Arabic names, and the
 * catalog's own aliases, with duplicates removed. Items and Aliases are fixed once construction
 * ends; FindById and Search only read them, and Search ranks items by substring hits in names and
 * aliases.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Data.Knowledge;

/// <summary>
/// Everything is rebuilt from the seeds and the default catalog each time an instance is
/// constructed, and nothing changes afterwards, so concurrent reads need no coordination.
/// </summary>
public sealed class SeedKnowledgeRepository : IKnowledgeRepository
{
    /// <summary>
    /// Order matters: surviving seed items come first, in BuildItems order, followed by the
    /// catalog-generated items in the order their Ids first appear in the catalog. An empty search
    /// returns items in exactly this order.
    /// </summary>
    public IReadOnlyList<KnowledgeItem> Items { get; }
    /// <summary>
    /// Holds hand-written aliases first, then generated name aliases, then catalog aliases. No two
    /// entries share the same item Id, language and exact text.
    /// </summary>
    public IReadOnlyList<KnowledgeAlias> Aliases { get; }

    /// <summary>
    /// The steps must run in this order: catalog items need the retained seeds to borrow from, and
    /// the name aliases need the final Items list.
    /// </summary>
    public SeedKnowledgeRepository()
    {
        // Definitions with a null, empty or whitespace KnowledgeItemId are dropped here. They
        // therefore produce neither an item nor aliases, which is why the null-forgiving operator
        // below is sound.
        var dynamicDefinitions = DynamicFamilyCatalog.Default.Definitions
            .Where(d => !string.IsNullOrWhiteSpace(d.KnowledgeItemId)).ToArray();
        // Materialised once so the Id lookups below do not rebuild every seed on each probe.
        var retained = BuildItems().ToArray();
        // Several catalog definitions may share one KnowledgeItemId; each such group collapses
        // into a single item. GroupBy never yields an empty group, which FromDefinition relies on.
        // The matching seed is found by exact, case-sensitive Id and is null when there is none.
        var catalogItems = dynamicDefinitions.GroupBy(d => d.KnowledgeItemId!)
            .Select(group => FromDefinition([.. group], retained.FirstOrDefault(k => k.Id == group.Key))).ToArray();
        // A seed is dropped when a catalog item carries its exact Id. For example, if the catalog
        // defines MEP-HVAC-FAN, the Sparse fan seed disappears and the generated item is appended
        // at the end of the list instead.
        Items = retained.Where(item => !catalogItems.Any(d => d.Id == item.Id)).Concat(catalogItems).ToArray();
        // DistinctBy keeps the first occurrence of each Id|language|text key, so a hand-written
        // alias beats an identical generated one, including its weight (95 or 50 rather than 100).
        // Text is compared exactly, so "Drainage Accessory" and "Drainage Accessories" both
        // survive. The Arabic-block test, U+0600 to U+06FF, tags a catalog alias "ar" if any one
        // character falls in that range, so a mixed string such as "ماسورة UPVC" counts as Arabic.
        Aliases = BuildAliases()
            .Concat(Items.SelectMany(item => new[]
            {
                new KnowledgeAlias(item.Id, item.Name.English, "en", 100),
                new KnowledgeAlias(item.Id, item.Name.Arabic, "ar", 100)
            }))
            .Concat(dynamicDefinitions.SelectMany(d =>
                d.Aliases.Select(a => new KnowledgeAlias(d.KnowledgeItemId!, a,
                    a.Any(c => c is >= '\u0600' and <= '\u06ff') ? "ar" : "en", 100))))
            .DistinctBy(alias => $"{alias.KnowledgeItemId}|{alias.Language}|{alias.Text}")
            .ToArray();
    }

    /// <summary>
    /// Takes discipline, system, names, unit, work stages, installation steps and loadings from the
    /// first definition only. Ids, parameter keys and supplier categories are unioned across the
    /// whole group. When a previous seed is present, its visual asset, risks, checks, tests and
    /// references are carried over, and each falls back to a generic default where the seed
    /// supplies null. Material, Crew and ProductivityBasis are not assigned, so they keep
    /// KnowledgeItem's defaults.
    /// </summary>
    private static KnowledgeItem FromDefinition(
        DynamicFamilyDefinition[] definitions, KnowledgeItem? previous)
    {
        // Safe to index because the constructor passes only non-empty groups. If definitions in
        // one group disagree on scalar fields, the later definitions are ignored for those fields.
        var definition = definitions[0];
        // Enum.Parse is case-sensitive here and throws if Discipline is not a MepDiscipline member
        // name, which aborts the whole constructor. Steps are numbered from 1 by position, so
        // three installation-method entries become steps 1, 2 and 3. References list the seed's
        // references before the catalog URLs, and DistinctBy on Url keeps the first. As a result,
        // a seed reference wins over a catalog one with the same URL, and several references with
        // empty URLs collapse to one.
        return new KnowledgeItem
        {
            Id = definition.KnowledgeItemId!,
            Discipline = Enum.Parse<MepDiscipline>(definition.Discipline),
            System = definition.System,
            Subsystem = definition.Subsystem,
            Category = definition.CanonicalFamily,
            ItemType = definition.PrimaryObject,
            Name = new(definition.Name.En, definition.Name.Ar),
            Unit = definition.Units.FirstOrDefault() ?? "",
            VisualAssetId = previous?.VisualAssetId ?? "",
            Risks = previous?.Risks ?? [new KnowledgeRisk(KnowledgeRiskLevel.High, new LocalizedText("Confirm service compatibility, energy isolation and access before installation; assess the selected product and site conditions.", "تأكيد توافق الخدمة وعزل مصادر الطاقة والوصول قبل التركيب؛ تقييم المنتج المختار وظروف الموقع."))],
            Checks = previous?.Checks ?? [new KnowledgeInspectionCheck(1, new LocalizedText("Verify approved product data, measurement unit, duty and package inclusions against the item schedule.", "مراجعة بيانات المنتج المعتمدة ووحدة القياس والأداء والمكونات المشمولة طبقاً لجدول البنود."))],
            Tests = previous?.Tests ?? [],
            Description = new("Parameterized engineering family. Confirm product selection and measured package boundaries before applying an analysis.", "عائلة هندسية ذات خصائص متغيرة. يجب تأكيد اختيار المنتج وحدود الحزمة المقاسة قبل تطبيق التحليل."),
            EngineeringFamilyIds = definitions.Select(x => x.Id).ToArray(),
            TechnicalParameterKeys = definitions.SelectMany(x => x.TechnicalParameterKeys).Distinct().ToArray(),
            SupplierCategoryIds = definitions.SelectMany(x => x.SupplierCategoryIds).Distinct().ToArray(),
            WorkStages = definition.WorkStages,
            Steps = definition.InstallationMethod.Select((s, n) => new KnowledgeInstallationStep(n + 1, new(s.En, s.Ar))).ToArray(),
            Loadings = definition.Primitives.Select(p => { var n = DynamicTemplateCompiler.ComponentName(p); return new KnowledgeLoading(p, new(n.En, n.Ar), new("Confirm quantity, package inclusion and verified rate; no price assumed.", "تأكيد الكمية وشمولها ضمن الحزمة والسعر الموثق؛ لا يفترض سعر."), KnowledgeApplicability.Optional, KnowledgeVerificationStatus.RequiresProject); }).ToArray(),
            References = (previous?.References ?? []).Concat(definition.References.Select(url => new KnowledgeReference(new("Product / engineering category reference", "مرجع فئة هندسية أو منتجات"), url, new("Category evidence only; confirm applicable specification and edition.", "مرجع للفئة فقط؛ يجب تأكيد المواصفة والإصدار المنطبقين.")))).DistinctBy(r => r.Url).ToArray(),
            EstimationChecks = [new("Separate included package components from separately measured work. Verify supply, installation and testing boundaries.", "فصل المكونات المشمولة ضمن الحزمة عن الأعمال المقاسة مستقلة وتأكيد حدود التوريد والتركيب والاختبار.")],
            Productivity = new("Unresolved — project evidence required", "غير محددة — يلزم دليل من المشروع"),
            VerificationStatus = KnowledgeVerificationStatus.RequiresProject
        };
    }

    /// <summary>
    /// Compares Ids ordinal and ignoring case, so "mep-hvac-ahu" finds MEP-HVAC-AHU. Returns the
    /// first match in Items order, or null.
    /// </summary>
    public KnowledgeItem? FindById(string id)
        => Items.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Scores every item and keeps only those with a positive score, ordered by score descending
    /// and then by Id ordinal for a stable tie-break. A limit of zero or less yields an empty
    /// result, since Take returns nothing for such counts.
    /// </summary>
    public IReadOnlyList<KnowledgeItem> Search(string query, AppLanguage language, int limit = 12)
    {
        // The query and every name and alias pass through the same KnowledgeMatcher.Normalize, so
        // containment is tested between normalised forms on both sides.
        var normalized = KnowledgeMatcher.Normalize(query);
        // A query that normalises to nothing skips scoring entirely and returns the first items in
        // Items order.
        if (normalized.Length == 0) return Items.Take(limit).ToArray();
        // The work grows with items times aliases, because SearchScore rescans the whole alias
        // list and re-normalises each alias for every item.
        return Items
            .Select(item => new { item, Score = SearchScore(item, normalized, language) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.item.Id, StringComparer.Ordinal)
            .Take(limit)
            .Select(x => x.item)
            .ToArray();
    }

    /// <summary>
    /// A name hit in the requested language is worth 100, and each alias of the item containing the
    /// query adds 20, whatever the alias's language; the alias weight field plays no part. Every
    /// item's names are also stored as aliases, so a name hit adds at least one alias hit. For
    /// example, a query found in the name and in two further aliases scores 100 + 20 + 2 × 20 =
    /// 160, while an alias-only hit on one alias scores 20.
    /// </summary>
    private int SearchScore(KnowledgeItem item, string query, AppLanguage language)
        => (KnowledgeMatcher.Normalize(item.Name.Get(language)).Contains(query, StringComparison.Ordinal) ? 100 : 0)
         + Aliases.Count(a => a.KnowledgeItemId == item.Id && KnowledgeMatcher.Normalize(a.Text).Contains(query, StringComparison.Ordinal)) * 20;

    /// <summary>
    /// Listed first in the constructor's concatenation, so these entries, weights included, win
    /// over any generated alias with the same Id, language and text. Every Id used here also
    /// appears in BuildItems.
    /// </summary>
    private static IReadOnlyList<KnowledgeAlias> BuildAliases() => new[]
    {
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "110 mm UPVC Drainage Pipe", "en", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "UPVC drainage pipe dia 110 mm", "en", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "4 inch UPVC soil waste pipe", "en", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "DN110 UPVC drain pipe", "en", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "ماسورة صرف UPVC قطر 110 مم", "ar", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "مواسير صرف صحي يو بي في سي ١١٠ ملم", "ar", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-UPVC-PIPE", "ماسورة صرف قطر 4 بوصة UPVC", "ar", 95),
        new KnowledgeAlias("MEP-HVAC-HWU", "HVAC High Wall Unit", "en", 100),
        new KnowledgeAlias("MEP-HVAC-HWU", "وحدة تكييف حائطية", "ar", 100),
        new KnowledgeAlias("MEP-PLB-CW-PIPE", "Cold Water Piping", "en", 100),
        new KnowledgeAlias("MEP-PLB-CW-PIPE", "Cold Water Pipe", "en", 100),
        new KnowledgeAlias("MEP-PLB-CW-PIPE", "مواسير مياه باردة", "ar", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-ACCESSORY", "Drainage Accessories", "en", 100),
        new KnowledgeAlias("MEP-PLB-DRAIN-ACCESSORY", "ملحقات الصرف", "ar", 100),
        new KnowledgeAlias("MEP-EL-LV-CABLE", "Low Voltage Cable", "en", 100),
        new KnowledgeAlias("MEP-EL-LV-CABLE", "كابل جهد منخفض", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-AHU", "Air Handling Unit", "en", 100),
        new KnowledgeAlias("MEP-HVAC-AHU", "وحدة مناولة هواء", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-FCU", "Fan Coil Unit", "en", 100),
        new KnowledgeAlias("MEP-HVAC-FCU", "وحدة ملف مروحة", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-CHILLER", "Water Chiller", "en", 100),
        new KnowledgeAlias("MEP-HVAC-CHILLER", "شيلر تبريد مياه", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-CHW-PIPE", "Chilled Water Pipe", "en", 100),
        new KnowledgeAlias("MEP-HVAC-CHW-PIPE", "ماسورة مياه مثلجة", "ar", 100),
        new KnowledgeAlias("MEP-MECH-PUMP", "Centrifugal Pump", "en", 100),
        new KnowledgeAlias("MEP-MECH-PUMP", "مضخة طرد مركزي", "ar", 100),
        new KnowledgeAlias("MEP-MECH-VALVE", "Isolation Valve", "en", 100),
        new KnowledgeAlias("MEP-MECH-VALVE", "محبس عزل", "ar", 100),
        new KnowledgeAlias("MEP-MECH-VALVE", "Butterfly Valve", "en", 100),
        new KnowledgeAlias("MEP-MECH-VALVE", "Gate Valve", "en", 100),
        new KnowledgeAlias("MEP-MECH-VALVE", "Ball Valve", "en", 100),
        new KnowledgeAlias("MEP-MECH-VALVE", "محبس فراشة", "ar", 100),
        // A family's head word alone ("check valve", "PVC conduit") suggests it: weight 50 is Likely, not Firm.
        new KnowledgeAlias("MEP-MECH-VALVE", "valve", "en", 50),
        new KnowledgeAlias("MEP-MECH-VALVE", "محبس", "ar", 50),
        new KnowledgeAlias("MEP-FF-PIPE", "Fire Fighting Pipe", "en", 100),
        new KnowledgeAlias("MEP-FF-PIPE", "ماسورة مكافحة حريق", "ar", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "Low Voltage Panel", "en", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "لوحة جهد منخفض", "ar", 100),
        // One alias a synonym: the matcher links a line only to a name or alias found whole in it.
        new KnowledgeAlias("MEP-EL-PANEL", "Distribution Board", "en", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "MDB", "en", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "SMDB", "en", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "MCC", "en", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "Panelboard", "en", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "لوحة توزيع", "ar", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "لوحة رئيسية", "ar", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "لوحة فرعية", "ar", 100),
        new KnowledgeAlias("MEP-EL-PANEL", "ام دي بي", "ar", 100),
        new KnowledgeAlias("MEP-EL-BREAKER", "Circuit Breaker", "en", 100),
        new KnowledgeAlias("MEP-EL-BREAKER", "قاطع كهربائي", "ar", 100),
        new KnowledgeAlias("MEP-EL-CONDUIT", "Electrical Conduit", "en", 100),
        new KnowledgeAlias("MEP-EL-CONDUIT", "ماسورة كهرباء", "ar", 100),
        new KnowledgeAlias("MEP-EL-CONDUIT", "conduit", "en", 50),
        new KnowledgeAlias("MEP-EL-LIGHT", "Lighting Fixture", "en", 100),
        new KnowledgeAlias("MEP-EL-LIGHT", "وحدة إنارة", "ar", 100),
        new KnowledgeAlias("MEP-EL-EARTH", "Earthing System", "en", 100),
        new KnowledgeAlias("MEP-EL-EARTH", "نظام التأريض", "ar", 100),
        new KnowledgeAlias("MEP-EL-LC-DEVICE", "Low Current Device", "en", 100),
        new KnowledgeAlias("MEP-EL-LC-DEVICE", "جهاز تيار خفيف", "ar", 100),
        // Family-level aliases for the remaining material/equipment families, one a synonym.
        new KnowledgeAlias("MEP-HVAC-DUCT", "GI duct", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DUCT", "air duct", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DUCT", "ductwork", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DUCT", "صاج دكت تكييف مجرى هواء", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-FAN", "exhaust fan", "en", 100),
        new KnowledgeAlias("MEP-HVAC-FAN", "ventilation fan", "en", 100),
        new KnowledgeAlias("MEP-HVAC-FAN", "مروحة شفط", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-DAMPER", "volume control damper", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DAMPER", "fire damper", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DAMPER", "smoke damper", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DAMPER", "دامبر هواء حريق دخان", "ar", 100),
        new KnowledgeAlias("MEP-HVAC-DIFFUSER", "diffuser", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DIFFUSER", "grille", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DIFFUSER", "louver", "en", 100),
        new KnowledgeAlias("MEP-HVAC-DIFFUSER", "مخرج هواء ديفيوزر جريل", "ar", 100),
        new KnowledgeAlias("MEP-PLB-WATER-HEATER", "water heater", "en", 100),
        new KnowledgeAlias("MEP-PLB-WATER-HEATER", "calorifier", "en", 100),
        new KnowledgeAlias("MEP-PLB-WATER-HEATER", "سخان مياه كالوريفاير", "ar", 100),
        new KnowledgeAlias("MEP-PLB-SANITARY", "sanitary fixture", "en", 100),
        new KnowledgeAlias("MEP-PLB-SANITARY", "water closet", "en", 100),
        new KnowledgeAlias("MEP-PLB-SANITARY", "wash basin", "en", 100),
        new KnowledgeAlias("MEP-PLB-SANITARY", "أطقم صحية مرحاض حوض", "ar", 100),
        new KnowledgeAlias("MEP-FF-SPRINKLER", "fire sprinkler head", "en", 100),
        new KnowledgeAlias("MEP-FF-SPRINKLER", "رشاش حريق", "ar", 100),
        new KnowledgeAlias("MEP-FF-HOSE", "hose reel", "en", 100),
        new KnowledgeAlias("MEP-FF-HOSE", "fire hose cabinet", "en", 100),
        new KnowledgeAlias("MEP-FF-HOSE", "صندوق خرطوم حريق", "ar", 100),
        new KnowledgeAlias("MEP-EL-TRANSFORMER", "distribution transformer", "en", 100),
        new KnowledgeAlias("MEP-EL-TRANSFORMER", "محول كهربائي", "ar", 100),
        new KnowledgeAlias("MEP-EL-GENERATOR", "diesel generator", "en", 100),
        new KnowledgeAlias("MEP-EL-GENERATOR", "genset", "en", 100),
        new KnowledgeAlias("MEP-EL-GENERATOR", "مولد ديزل", "ar", 100),
        new KnowledgeAlias("MEP-EL-CABLE-TRAY", "cable tray", "en", 100),
        new KnowledgeAlias("MEP-EL-CABLE-TRAY", "cable ladder", "en", 100),
        new KnowledgeAlias("MEP-EL-CABLE-TRAY", "cable basket", "en", 100),
        new KnowledgeAlias("MEP-EL-CABLE-TRAY", "تراي كابلات", "ar", 100),
        new KnowledgeAlias("MEP-EL-CABLE-TRAY", "لادر كابلات", "ar", 100),
        new KnowledgeAlias("MEP-EL-SOCKET", "socket outlet", "en", 100),
        new KnowledgeAlias("MEP-EL-SOCKET", "wiring accessory", "en", 100),
        new KnowledgeAlias("MEP-EL-SOCKET", "بريزة كهرباء", "ar", 100),
        new KnowledgeAlias("MEP-EL-FIRE-ALARM", "addressable fire alarm device", "en", 100),
        new KnowledgeAlias("MEP-EL-FIRE-ALARM", "جهاز إنذار حريق معنون", "ar", 100),
        new KnowledgeAlias("MEP-EL-CCTV", "CCTV", "en", 100),
        new KnowledgeAlias("MEP-EL-CCTV", "surveillance camera", "en", 100),
        new KnowledgeAlias("MEP-EL-CCTV", "كاميرا مراقبة", "ar", 100),
        new KnowledgeAlias("MEP-EL-DATA", "data outlet", "en", 100),
        new KnowledgeAlias("MEP-EL-DATA", "network rack", "en", 100),
        new KnowledgeAlias("MEP-EL-DATA", "data network", "en", 100),
        new KnowledgeAlias("MEP-EL-DATA", "مخرج بيانات", "ar", 100),
        new KnowledgeAlias("MEP-EL-DATA", "شبكة بيانات", "ar", 100),
        new KnowledgeAlias("MEP-EL-BMS", "building management system", "en", 100),
        new KnowledgeAlias("MEP-EL-BMS", "BMS", "en", 100),
        new KnowledgeAlias("MEP-EL-BMS", "نظام إدارة المبنى", "ar", 100)
    };

    /// <summary>
    /// List order fixes seed order in Items, and therefore the result of an empty search.
    /// MEP-MECH-GENERAL and MEP-EL-GENERAL have no hand-written aliases, so they match searches
    /// only through their own names or catalog aliases.
    /// </summary>
    private static IReadOnlyList<KnowledgeItem> BuildItems() => new[]
    {
        BuildUpvcDrainagePipe(),
        Sparse("MEP-HVAC-HWU", MepDiscipline.Mechanical, "unit", "HVAC", "Air Conditioning", "HVAC High Wall Unit", "وحدة تكييف حائطية"),
        Sparse("MEP-PLB-CW-PIPE", MepDiscipline.Mechanical, "pipe", "various", "Cold Water", "Cold Water Piping", "مواسير المياه الباردة"),
        Sparse("MEP-PLB-DRAIN-ACCESSORY", MepDiscipline.Mechanical, "accessory", "various", "Drainage", "Drainage Accessory", "ملحق صرف"),
        Sparse("MEP-EL-LV-CABLE", MepDiscipline.Electrical, "cable", "copper", "Low Voltage", "Low Voltage Cable", "كابل جهد منخفض"),
        Sparse("MEP-HVAC-AHU", MepDiscipline.Mechanical, "unit", "various", "HVAC", "Air Handling Unit", "وحدة مناولة هواء"),
        Sparse("MEP-HVAC-FCU", MepDiscipline.Mechanical, "unit", "various", "HVAC", "Fan Coil Unit", "وحدة ملف مروحة"),
        Sparse("MEP-HVAC-CHILLER", MepDiscipline.Mechanical, "equipment", "various", "Chilled Water", "Water Chiller", "شيلر تبريد مياه"),
        Sparse("MEP-HVAC-CHW-PIPE", MepDiscipline.Mechanical, "pipe", "various", "Chilled Water", "Chilled Water Pipe", "ماسورة مياه مثلجة"),
        Sparse("MEP-MECH-PUMP", MepDiscipline.Mechanical, "pump", "various", "Mechanical", "Centrifugal Pump", "مضخة طرد مركزي"),
        Sparse("MEP-MECH-VALVE", MepDiscipline.Mechanical, "valve", "various", "Mechanical", "Isolation Valve", "محبس عزل"),
        Sparse("MEP-FF-PIPE", MepDiscipline.Mechanical, "pipe", "steel", "Fire Fighting", "Fire Fighting Pipe", "ماسورة مكافحة حريق"),
        Sparse("MEP-EL-PANEL", MepDiscipline.Electrical, "panel", "various", "Low Voltage", "Low Voltage Panel", "لوحة جهد منخفض"),
        Sparse("MEP-EL-BREAKER", MepDiscipline.Electrical, "breaker", "various", "Low Voltage", "Circuit Breaker", "قاطع كهربائي"),
        Sparse("MEP-EL-CONDUIT", MepDiscipline.Electrical, "conduit", "various", "Containment", "Electrical Conduit", "ماسورة كهرباء"),
        Sparse("MEP-EL-LIGHT", MepDiscipline.Electrical, "fixture", "various", "Lighting", "Lighting Fixture", "وحدة إنارة"),
        Sparse("MEP-EL-EARTH", MepDiscipline.Electrical, "system", "copper", "Earthing", "Earthing System", "نظام التأريض"),
        Sparse("MEP-EL-LC-DEVICE", MepDiscipline.Electrical, "device", "various", "Low Current", "Low Current Device", "جهاز تيار خفيف"),
        Sparse("MEP-MECH-GENERAL", MepDiscipline.Mechanical, "mechanical item", "various", "Mechanical", "General Mechanical Item", "بند ميكانيكا عام"),
        Sparse("MEP-HVAC-DUCT", MepDiscipline.Mechanical, "duct", "galvanized steel", "HVAC", "Air Ductwork", "مجاري الهواء"),
        Sparse("MEP-HVAC-FAN", MepDiscipline.Mechanical, "fan", "various", "Ventilation", "Ventilation Fan", "مروحة تهوية"),
        Sparse("MEP-HVAC-DAMPER", MepDiscipline.Mechanical, "damper", "various", "HVAC", "Air Damper", "دامبر هواء"),
        Sparse("MEP-HVAC-DIFFUSER", MepDiscipline.Mechanical, "air terminal", "various", "HVAC", "Air Terminal", "مخرج هواء"),
        Sparse("MEP-PLB-WATER-HEATER", MepDiscipline.Mechanical, "equipment", "various", "Domestic Water", "Water Heater", "سخان مياه"),
        Sparse("MEP-PLB-SANITARY", MepDiscipline.Mechanical, "fixture", "vitreous china", "Plumbing", "Sanitary Fixture", "طقم صحي"),
        Sparse("MEP-FF-SPRINKLER", MepDiscipline.Mechanical, "sprinkler", "metal", "Fire Fighting", "Fire Sprinkler", "رشاش حريق"),
        Sparse("MEP-FF-HOSE", MepDiscipline.Mechanical, "equipment", "various", "Fire Fighting", "Fire Hose Reel", "صندوق خرطوم حريق"),
        Sparse("MEP-EL-GENERAL", MepDiscipline.Electrical, "electrical item", "various", "Electrical", "General Electrical Item", "بند كهرباء عام"),
        Sparse("MEP-EL-TRANSFORMER", MepDiscipline.Electrical, "transformer", "various", "Power Distribution", "Distribution Transformer", "محول توزيع"),
        Sparse("MEP-EL-GENERATOR", MepDiscipline.Electrical, "generator", "various", "Emergency Power", "Diesel Generator", "مولد ديزل"),
        Sparse("MEP-EL-CABLE-TRAY", MepDiscipline.Electrical, "containment", "galvanized steel", "Containment", "Cable Tray / Ladder", "حامل كابلات"),
        Sparse("MEP-EL-SOCKET", MepDiscipline.Electrical, "wiring accessory", "various", "Small Power", "Socket Outlet", "مقبس كهرباء"),
        Sparse("MEP-EL-FIRE-ALARM", MepDiscipline.Electrical, "device", "various", "Fire Alarm", "Fire Alarm Device", "جهاز إنذار حريق"),
        Sparse("MEP-EL-CCTV", MepDiscipline.Electrical, "device", "various", "CCTV", "CCTV Device", "جهاز مراقبة"),
        Sparse("MEP-EL-DATA", MepDiscipline.Electrical, "device", "various", "Data Network", "Data Network Item", "بند شبكة بيانات"),
        Sparse("MEP-EL-BMS", MepDiscipline.Electrical, "device", "various", "BMS", "BMS Device", "جهاز إدارة مبنى")
    };

    /// <summary>
    /// Arguments are positional: type becomes ItemType and material becomes Material, while system
    /// fills both System and Category. The crew's first member is an electrician only for
    /// Electrical; every other discipline gets a mechanical technician. Unit and VisualAssetId are
    /// left unset, so a catalog item replacing one of these seeds finds no visual asset to carry
    /// over.
    /// </summary>
    private static KnowledgeItem Sparse(string id, MepDiscipline discipline, string type, string material,
        string system, string en, string ar) => new()
    {
        Id = id,
        Discipline = discipline,
        ItemType = type,
        Material = material,
        System = system,
        Category = system,
        Name = new(en, ar),
        Description = new(
            $"{en} family guidance for estimating and installation review. Exact ratings, materials and acceptance criteria must follow the approved project documents and manufacturer instructions.",
            $"إرشادات عائلة {ar} لأغراض الحصر ومراجعة التنفيذ. يجب اعتماد المقاسات والخامات ومعايير القبول النهائية من مستندات المشروع وتعليمات المصنع."),
        Steps =
        [
            new(1, new("Verify the item identity, duty, location and interfaces against approved drawings and schedules.", "مراجعة هوية البند ووظيفته وموقعه وارتباطاته طبقاً للرسومات والجداول المعتمدة.")),
            new(2, new("Confirm the approved material, size/rating, manufacturer data and coordinated installation detail.", "تأكيد الخامة والمقاس/السعة المعتمدة وبيانات المصنع وتفاصيل التركيب المنسقة.")),
            new(3, new("Prepare supports, containment, builders-work and safe access before installation.", "تجهيز الحوامل والمسارات والأعمال المدنية ووسيلة الوصول الآمن قبل التركيب.")),
            new(4, new("Install, align, connect and label the item using the approved method statement.", "تركيب وضبط وتوصيل وترقيم البند وفق بيان الطريقة المعتمد.")),
            new(5, new("Inspect, test and record acceptance before concealment, energization or handover.", "الفحص والاختبار وتسجيل الاعتماد قبل الإخفاء أو التغذية أو التسليم."))
        ],
        Crew =
        [
            new(new(discipline == MepDiscipline.Electrical ? "Electrician / specialist" : "Mechanical technician / specialist", discipline == MepDiscipline.Electrical ? "كهربائي / فني متخصص" : "فني ميكانيكا / فني متخصص"), 1m),
            new(new("Helper", "مساعد"), 1m)
        ],
        Productivity = new("Project-dependent range", "مدى يعتمد على ظروف المشروع"),
        ProductivityBasis = new("Establish from quantity, access, repetition, crew skill, interfaces and approved working hours.", "تُحدد من الكمية وسهولة الوصول والتكرار ومهارة الطاقم والتداخلات وساعات العمل المعتمدة."),
        Risks =
        [
            new(KnowledgeRiskLevel.Medium, new("Coordinate lifting, access, isolation and permit requirements for the actual item and location.", "تنسيق متطلبات الرفع والوصول والعزل وتصاريح العمل طبقاً للبند والموقع الفعلي.")),
            new(KnowledgeRiskLevel.Medium, new("Do not rely on family guidance for a product-specific safety limit.", "لا يُعتمد على إرشادات العائلة كبديل لحدود السلامة الخاصة بالمنتج."))
        ],
        Checks =
        [
            new(1, new("Description, quantity, unit, size/rating and system are internally consistent.", "الوصف والكمية والوحدة والمقاس/السعة والنظام متسقة.")),
            new(2, new("Approved submittal and coordinated shop drawing cover the installed configuration.", "الاعتماد والرسومات التنفيذية المنسقة يغطيان التكوين المركب.")),
            new(3, new("Supports, clearances, access and identification are complete.", "الحوامل والخلوصات والوصول والترقيم مكتملة.")),
            new(4, new("Required inspection and test records are accepted.", "سجلات الفحص والاختبار المطلوبة معتمدة."))
        ],
        Loadings =
        [
            new("material", new("Primary material / equipment", "الخامة / المعدة الرئيسية"), new($"{en} to approved specification", $"{ar} طبقاً للمواصفة المعتمدة"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("accessories", new("Accessories and supports", "الملحقات والحوامل"), new("Connections, supports, fixings, labels and approved accessories", "الوصلات والحوامل والمثبتات والبطاقات والملحقات المعتمدة"), KnowledgeApplicability.Conditional, KnowledgeVerificationStatus.RequiresProject),
            new("labor", new("Installation labor", "عمالة التركيب"), new("Qualified trade crew plus supervision as required", "طاقم متخصص مع الإشراف حسب الحاجة"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("plant", new("Tools / plant", "الأدوات / المعدات"), new("Access, lifting, calibrated tools and consumables as applicable", "وسائل الوصول والرفع والأدوات المعايرة والمستهلكات حسب الحالة"), KnowledgeApplicability.Conditional, KnowledgeVerificationStatus.RequiresProject),
            new("testing", new("Testing and commissioning", "الاختبار والتشغيل"), new("Project-specified inspection, testing and records", "الفحص والاختبارات والسجلات المحددة بالمشروع"), KnowledgeApplicability.Optional, KnowledgeVerificationStatus.RequiresProject),
            new("waste", new("Waste / allowance", "الهالك / السماحيات"), new("Derive from procurement length, cutting pattern, packaging and site constraints", "يُحدد من أطوال التوريد ونمط القص والتعبئة وظروف الموقع"), KnowledgeApplicability.Optional, KnowledgeVerificationStatus.RequiresProject)
        ],
        Tests = [new(new("Project acceptance test", "اختبار قبول المشروع"), new("Use the approved ITP, specification, manufacturer method and calibrated instruments.", "يُطبق نموذج الفحص والمواصفة وطريقة المصنع والأجهزة المعايرة المعتمدة."))],
        References = [new(new("Approved project documents", "مستندات المشروع المعتمدة"), string.Empty, new("Drawings, specification, schedules, submittals, method statement and ITP take precedence.", "الأولوية للرسومات والمواصفات والجداول والاعتمادات وبيان الطريقة ونموذج الفحص."))],
        EstimationChecks = [
            new("Confirm whether supply, installation, accessories, supports, testing, transport and taxes are included in the BOQ rate.", "تأكيد شمول سعر البند للتوريد والتركيب والملحقات والحوامل والاختبار والنقل والضرائب."),
            new("Check quantity unit and avoid duplicating components priced elsewhere.", "مراجعة وحدة القياس ومنع تكرار تسعير مكونات مدرجة ببنود أخرى.")],
        VerificationStatus = KnowledgeVerificationStatus.NotEngineerVerified
    };

    /// <summary>
    /// The only seed with a unit ("m"), a visual asset, a numeric productivity range and a waste
    /// allowance. Category and VerificationStatus are left unset here, unlike Sparse items. If the
    /// catalog defines this Id, the generated item keeps this seed's visual asset, risks, checks,
    /// tests and references, but the generated item's Unit comes from the catalog's units instead.
    /// </summary>
    private static KnowledgeItem BuildUpvcDrainagePipe() => new()
    {
        Id = "MEP-PLB-DRAIN-UPVC-PIPE",
        Discipline = MepDiscipline.Mechanical,
        ItemType = "pipe",
        Material = "upvc",
        System = "drainage",
        Name = new("UPVC Drainage Pipe", "ماسورة صرف UPVC"),
        Description = new(
            "UPVC drainage pipe conveys wastewater and sewage by gravity in building drainage and soil-waste systems.",
            "تُستخدم ماسورة الصرف UPVC لنقل مياه الصرف والمخلفات بالجاذبية داخل أنظمة صرف المباني."),
        Unit = "m",
        VisualAssetId = "vis-upvc-drainage-installation",
        Steps =
        [
            new(1, new("Confirm routing, invert level, diameter and required slope from approved drawings.", "تأكيد المسار ومنسوب القاع والقطر والميل المطلوب طبقاً للرسومات المعتمدة.")),
            new(2, new("Measure and cut the pipe square using a fine-tooth saw.", "قياس الماسورة وقصّها عمودياً باستخدام منشار دقيق الأسنان.")),
            new(3, new("Deburr, chamfer and clean the spigot and socket surfaces.", "إزالة الرايش وشطف الحافة وتنظيف طرف الماسورة والجلبة.")),
            new(4, new("Dry-fit, mark insertion depth, then apply the approved jointing material evenly.", "إجراء تركيب تجريبي وتحديد عمق الإدخال ثم توزيع مادة الربط المعتمدة بالتساوي.")),
            new(5, new("Insert fully with a quarter turn and remove excess jointing material.", "إدخال الطرف بالكامل مع ربع لفة وإزالة مادة الربط الزائدة.")),
            new(6, new("Align the run and install supports without stressing the joints.", "ضبط استقامة المسار وتركيب الحوامل دون تحميل إجهاد على الوصلات.")),
            new(7, new("Inspect joints and perform the project-approved leakage test before concealment.", "فحص الوصلات وإجراء اختبار التسريب المعتمد بالمشروع قبل الإخفاء."))
        ],
        Crew =
        [
            new(new("Plumber", "سبّاك"), 1m),
            new(new("Helper", "مساعد"), 1m)
        ],
        Productivity = new("20–25 m/day", "20–25 م/يوم"),
        ProductivityBasis = new("Indicative range for an accessible, typical above-ground run; validate against project conditions.", "مدى استرشادي لمسار نموذجي ظاهر وسهل الوصول؛ يجب مراجعته وفق ظروف المشروع."),
        Risks =
        [
            new(KnowledgeRiskLevel.Medium, new("Provide ventilation when using solvent-based jointing products.", "توفير تهوية مناسبة عند استخدام مواد ربط تحتوي على مذيبات.")),
            new(KnowledgeRiskLevel.Medium, new("Control work in confined or poorly ventilated spaces.", "ضبط العمل داخل الأماكن المغلقة أو ضعيفة التهوية.")),
            new(KnowledgeRiskLevel.Low, new("Wear suitable gloves and eye protection while cutting and jointing.", "ارتداء قفازات ونظارات حماية مناسبة أثناء القص والربط."))
        ],
        Checks =
        [
            new(1, new("Diameter, class and material agree with approved submittal and drawings.", "القطر والفئة والخامة مطابقة للاعتماد والرسومات.")),
            new(2, new("Route, slope and alignment are correct and free from back-fall.", "المسار والميل والاستقامة صحيحة ولا يوجد ميل عكسي.")),
            new(3, new("Sockets are fully inserted and joints are clean and secure.", "الأطراف مدخلة بالكامل والوصلات نظيفة ومحكمة.")),
            new(4, new("Support type and spacing follow the approved project detail.", "نوع الحوامل والمسافات بينها طبقاً لتفاصيل المشروع المعتمدة.")),
            new(5, new("Leakage test is accepted before closing shafts or ceilings.", "اعتماد اختبار التسريب قبل غلق المناور أو الأسقف."))
        ],
        Loadings =
        [
            new("material", new("Material", "المواد"), new("UPVC pipe, fittings and approved jointing material", "ماسورة ووصلات UPVC ومادة الربط المعتمدة"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("accessories", new("Accessories", "الملحقات"), new("Pipe supports / clamps", "حوامل ومشابك المواسير"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("labor", new("Labor", "العمالة"), new("Plumber and helper", "سبّاك ومساعد"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("testing", new("Testing", "الاختبار"), new("Project-approved water / leakage test", "اختبار مياه / تسريب معتمد بالمشروع"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("waste", new("Waste", "الهالك"), new("Indicative 3–5%; validate by routing and procurement lengths", "استرشادي 3–5٪؛ يراجع حسب المسار وأطوال التوريد"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject),
            new("transport", new("Transportation", "النقل"), new("Include as applicable to procurement and site logistics", "يُدرج حسب التوريد ولوجستيات الموقع"), KnowledgeApplicability.Required, KnowledgeVerificationStatus.RequiresProject)
        ],
        Tests =
        [
            new(new("Leakage test", "اختبار التسريب"), new("Use the method and acceptance criteria stated in the approved project specification.", "تُستخدم طريقة ومعايير القبول الواردة بمواصفات المشروع المعتمدة."))
        ],
        References =
        [
            new(new("Project specification", "مواصفات المشروع"), string.Empty, new("No external standard has been asserted by this seed. Assign the approved project reference before issue.", "لم تُنسب مواصفة خارجية لهذا المحتوى المبدئي. يجب إسناد مرجع المشروع المعتمد قبل الإصدار."))
        ]
    };
}
