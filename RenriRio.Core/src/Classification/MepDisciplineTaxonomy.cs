/*
 * Defines a fixed list of weighted English and Arabic phrase groups, each tagged with a Mechanical
 * or Electrical discipline, a sub-discipline and a family. Two private helpers stamp the
 * discipline and fill in the constant last constructor argument, so the table reads as one call
 * per row. The list is built once, on first use of the class, and the index reads it to normalize
 * every term and match it as a space-delimited whole phrase. Broad system-context rows sit beside
 * narrower equipment rows, and their phrases often overlap, so one piece of text can hit several
 * rows at once.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// Weights run from 0.6 for the generic insulation family up to 2.1 for water heating. The
/// system-context families sit between 1.8 and 1.95, and every other family lies between 1.1 and
/// 1.65. Several phrases appear in more than one row: 'تغذية مياه' is in both the plumbing system
/// context and water supply, 'صرف صحي' is in both the drainage system context and drainage, and
/// 'صرف امطار' is in both the drainage system context and storm water. Text containing one of these
/// phrases therefore counts toward both rows.
/// </summary>
public static class MepDisciplineTaxonomy
{
    /// <summary>
    /// A const string, so each referencing assembly copies the value into its own build and sees a
    /// change only after it is recompiled. Nothing in this class ties the value to the contents of
    /// Entries, so adding or editing rows leaves it unchanged unless it is edited by hand as well.
    /// </summary>
    public const string Version = "2.2.2";

    /// <summary>
    /// Builds a Mechanical row from a sub-discipline, family, weight and phrase list. The params
    /// array lets each row list its phrases inline, and the array is passed to the constructor as
    /// received. The last constructor argument is always null for rows built here. Every mechanical
    /// row, Medical Gas included, goes through this helper. A new mechanical family therefore needs
    /// only another M call in Entries, and the index picks it up because it projects over the whole
    /// list.
    /// </summary>
    private static DisciplineTaxonomyEntry M(string sub, string family, double weight, params string[] terms) =>
        new(MepDiscipline.Mechanical, sub, family, weight, terms, null);

    /// <summary>
    /// The Electrical twin of M, differing only in the discipline it stamps, and it passes the same
    /// null final argument. The Infrastructure rows for earthing, lightning protection, medium
    /// voltage and street lighting are built with it, so they carry the Electrical discipline.
    /// Street lighting is filed under Infrastructure rather than Lighting. Its Arabic terms 'عمود
    /// انارة' and 'انارة شوارع' still contain 'انارة', which is a Lighting system-context phrase,
    /// so such text registers a hit on both rows.
    /// </summary>
    private static DisciplineTaxonomyEntry E(string sub, string family, double weight, params string[] terms) =>
        new(MepDiscipline.Electrical, sub, family, weight, terms, null);

    /// <summary>
    /// Terms match only as whole space-delimited phrases, which is why plurals need their own
    /// entries ('jet fan' and 'jet fans', 'lighting fixture' and 'lighting fixtures'). For the same
    /// reason, short codes such as 'db', 'dp' and 'ups' never match inside longer words, and 'drain
    /// valve' does not match 'drainage'. Longer phrases can contain shorter ones: 'electrical water
    /// heater' also contains 'electrical', so it hits Water Heating at 2.1 and Power System Context
    /// at 1.9. 'alarm check valve' hits both Fire Fighting Valves and the plumbing valves row.
    /// 'fire alarm cable' gives Fire Alarm two hits.
    /// </summary>
    public static IReadOnlyList<DisciplineTaxonomyEntry> Entries { get; } =
    [
        // ── Mechanical ────────────────────────────────────────────────────────

        // HVAC ────────────────────────────────────────────────────────────────
        M("HVAC", "System Context", 1.8, "hvac", "hvac works", "air conditioning", "air conditioning works", "central air conditioning", "تكييف", "اعمال تكييف", "تكييف مركزي", "تهوية", "اعمال تهوية"),
        M("Plumbing", "System Context", 1.8, "plumbing", "plumbing works", "water supply works", "domestic water system", "sanitary plumbing", "سباكة", "اعمال سباكة", "تغذية مياه", "اعمال تغذية المياه"),
        M("Plumbing", "Drainage System Context", 1.85, "drainage works", "sanitary drainage", "sewage system", "soil and waste", "storm water system", "اعمال الصرف الصحي", "شبكة صرف صحي", "صرف صحي", "صرف امطار"),
        M("Fire Fighting", "System Context", 1.95, "fire fighting", "fire fighting works", "fire protection hydraulic", "sprinkler system", "مكافحة حريق", "اعمال مكافحة الحريق", "شبكة حريق", "اطفاء حريق"),
        M("HVAC", "Ductwork", 1.35, "duct", "ductwork", "gi duct", "rectangular duct", "spiral duct", "صاج تكييف", "دكت"),
        M("HVAC", "Air Terminals", 1.3, "diffuser", "grille", "louver", "air terminal", "دفيوزر", "جريلة", "لوفر"),
        M("HVAC", "Air Control", 1.3, "volume control damper", "fire damper", "smoke damper", "motorized damper", "flexible connection", "مخمد هواء"),
        M("HVAC", "Air Handling Units", 1.45, "ahu", "air handling unit", "fahu", "fresh air handling unit", "وحدة مناولة هواء"),
        M("HVAC", "Fan Coil Units", 1.45, "fcu", "fan coil unit", "وحدة ملف مروحة"),
        M("HVAC", "Fans", 1.25, "exhaust fan", "fresh air fan", "inline fan", "axial fan", "centrifugal fan", "jet fan", "jet fans", "مروحة نفاثة", "مراوح نفاثة", "مروحة سحب", "مروحة طرد"),
        M("HVAC", "VRF / DX", 1.4, "vrf", "vrv", "dx unit", "split unit", "high wall", "cooling load", "supply air", "condensing unit", "refrigerant pipe", "مواسير فريون"),
        M("HVAC", "Chilled Water Piping", 1.5, "chilled water", "chw pipe", "black steel pipe", "مياه مبردة", "مياه مثلجة"),
        M("HVAC", "Chillers", 1.45, "chiller", "cooling tower", "شيلر", "برج تبريد"),
        M("HVAC", "HVAC Insulation", 1.1, "duct insulation", "pipe insulation", "عزل مواسير", "عزل دكت"),
        // Generic category – low weight; specific pipe system entries score higher
        M("HVAC", "Insulation Context", 0.6, "thermal insulation"),

        // Plumbing ────────────────────────────────────────────────────────────
        M("Plumbing", "Water Supply", 1.35, "water supply", "cold water", "hot water", "domestic water", "ppr", "pex", "cpvc", "تغذية مياه", "مياه باردة", "مياه ساخنة"),
        M("Plumbing", "Drainage", 1.45, "drainage", "drain piping network", "soil pipe", "waste pipe", "upvc drainage", "floor drain", "cleanout", "gully trap", "صرف صحي", "ماسورة صرف", "بالوعة", "جراب تنظيف"),
        M("Plumbing", "Storm Water", 1.35, "storm water", "rainwater", "roof drain", "صرف امطار", "مياه امطار"),
        M("Plumbing", "Sanitary Fixtures", 1.4, "sanitary fixture", "water closet", "wash basin", "lavatory", "toilet", "urinal", "sink", "shower mixer", "basin mixer", "ادوات صحية", "مرحاض", "حوض", "مبولة"),
        M("Plumbing", "Pumps", 1.3, "water pump", "booster pump", "sump pump", "sewage pump", "transfer pump", "طلمبة مياه", "مضخة مياه"),
        M("Plumbing", "Tanks", 1.25, "water tank", "break tank", "storage tank", "خزان مياه"),
        M("Plumbing", "Water Treatment", 1.25, "water treatment", "softener", "filtration unit", "reverse osmosis", "معالجة مياه"),
        M("Plumbing", "Water Heating", 2.1, "electric water heater", "electrical water heater", "domestic water heater", "central water heater", "ewh", "سخان مياه كهربائي", "سخان كهربائي"),
        M("Plumbing", "Valves & Accessories", 1.62, "valve box", "valve chamber", "valve pit", "valve cabinet", "water valve", "gate valve", "butterfly valve", "check valve", "non return valve",
            "ball valve", "globe valve", "balancing valve", "pressure reducing valve", "pressure relief valve",
            "air release valve", "motorized valve", "solenoid valve", "control valve", "valve actuator",
            "y strainer", "water meter", "flow meter", "pressure gauge", "thermometer", "صندوق محبس", "صندوق محابس", "غرفة محابس", "بيارة محابس", "خزانة محابس", "محبس مياه", "محبس بوابة", "محبس فراشة",
            "محبس عدم رجوع", "صمام عدم رجوع", "محبس كروي", "محبس موازنة", "محبس تخفيض ضغط", "محبس تنفيس هواء", "صمام تحكم", "مصفاة مياه", "عداد مياه", "مقياس تدفق", "مقياس ضغط"),
        M("Plumbing", "Piping Accessories", 1.48, "pipe sleeve", "puddle flange", "flexible coupling", "flexible connector", "expansion joint",
            "pipe support", "pipe hanger", "water hammer arrestor", "drain valve", "test point",
            "جراب ماسورة", "فلانشة عزل", "وصلة مرنة", "وصلة تمدد", "حامل مواسير", "معلق مواسير", "مانع طرقعة المياه"),

        // Fire Fighting ───────────────────────────────────────────────────────
        M("Fire Fighting", "Sprinklers", 1.55, "fire sprinkler", "sprinkler head", "رشاش حريق", "رشاشات حريق"),
        M("Fire Fighting", "Fire Pumps", 1.55, "fire pump", "jockey pump", "diesel fire pump", "طلمبة حريق", "مضخة حريق"),
        M("Fire Fighting", "Fire Hose Reels", 1.55, "fire hose reel", "hose reel", "fire cabinet", "صندوق حريق", "بكرة خرطوم"),
        M("Fire Fighting", "Fire Fighting Piping", 1.5, "fire fighting pipe", "fire protection pipe", "sprinkler pipe", "مواسير حريق", "ماسورة مكافحة حريق"),
        M("Fire Fighting", "Valves", 1.45, "landing valve", "alarm check valve", "zone control valve", "hydrant", "محبس حريق", "حنفية حريق"),
        M("Fire Fighting", "Suppression", 1.45, "fm200", "novec", "co2 suppression", "fire suppression", "اطفاء غازي"),
        M("Medical Gas", "Medical Gas Piping", 1.45, "medical gas", "oxygen outlet", "vacuum outlet", "nitrous oxide", "غازات طبية"),

        // ── Electrical ────────────────────────────────────────────────────────

        // System context ──────────────────────────────────────────────────────
        E("Power", "System Context", 1.9, "electrical", "electrical works", "power works", "power distribution", "electrical installation", "كهرباء", "اعمال كهربائية", "قوى كهربائية", "شبكة كهرباء"),
        E("Lighting", "System Context", 1.85, "lighting works", "lighting system", "انارة", "اعمال الانارة", "اضاءة", "اعمال الاضاءة"),
        E("ELV", "System Context", 1.9, "elv", "elv works", "low current", "low current works", "extra low voltage", "تيار خفيف", "اعمال التيار الخفيف"),

        // Power ───────────────────────────────────────────────────────────────
        E("Power", "LV Cables", 1.6, "power cable", "power supply cable", "power connection", "electrical connection", "lv cable", "xlpe cable", "swa cable", "copper cable", "4c x", "3c x", "كابل قوى", "كابل نحاس", "كابل xlpe"),
        E("Power", "Wiring", 1.35, "electrical wire", "copper wire", "wiring", "اسلاك كهرباء", "سلك نحاس"),
        E("Power", "Wiring Devices", 1.45, "socket outlet", "switched socket", "power outlet", "isolator", "disconnect switch", "disconnecting switch", "door bell", "doorbell", "بريزة", "مفتاح عزل", "جرس باب", "مقبس"),
        E("Power", "LV Panels", 1.55, "mdb", "smdb", "db", "dp", "distribution board", "panel board", "switchboard", "switchgear", "lv distribution panel", "low voltage distribution panel", "electrical distribution panel", "power distribution panel", "لوحة توزيع", "لوحة جهد منخفض"),
        E("Power", "Motor Control", 1.5, "mcc", "motor control center", "vfd panel", "motor starter", "لوحة تشغيل محرك"),
        E("Power", "Protection", 1.45, "mccb", "mcb", "rcbo", "circuit breaker", "fuse switch", "قاطع كهربائي"),
        E("Power", "Transformers", 1.55, "transformer", "محول كهربائي"),
        E("Power", "Generators", 1.55, "generator", "diesel generator", "مولد كهربائي"),
        E("Power", "UPS", 1.55, "ups", "uninterruptible power supply", "مزود طاقة غير منقطع"),
        E("Power", "Containment", 1.35, "cable tray", "cable ladder", "trunking", "electrical conduit", "busbar", "busduct", "سلم كابلات", "ترنك", "مواسير كهرباء"),
        E("Power", "Electrical Boxes", 1.58, "junction box", "pull box", "draw box", "back box", "floor box", "terminal box", "cable box", "electrical box", "electrical handhole", "cable handhole", "splice box", "weatherproof box", "علبة توصيل", "صندوق توصيل", "علبة سحب", "بوكس سحب", "علبة خلفية", "علبة ارضية", "علبة أرضية", "صندوق كابلات", "غرفة كابلات", "هاند هول كهرباء"),

        // Lighting ────────────────────────────────────────────────────────────
        E("Lighting", "Lighting Fixtures", 1.5, "luminaire", "light fixture", "lighting fixture", "lighting fixtures", "downlight", "led panel light", "floodlight", "كشاف", "وحدة اضاءة", "داون لايت"),
        E("Lighting", "Emergency Lighting", 1.55, "emergency light", "exit sign", "central battery", "اضاءة طوارئ", "علامة خروج"),
        E("Lighting", "Lighting Control", 1.45, "lighting switch", "dimmer", "lighting control", "مفتاح انارة", "تحكم اضاءة"),

        // ELV ─────────────────────────────────────────────────────────────────
        E("ELV", "Fire Alarm", 1.65, "fire alarm", "smoke detector", "heat detector", "manual call point", "sounder", "fire alarm cable", "كاشف دخان", "كاشف حرارة", "انذار حريق"),
        E("ELV", "CCTV", 1.6, "cctv", "security camera", "ip camera", "network video recorder", "كاميرا مراقبة"),
        E("ELV", "Access Control", 1.6, "access control", "card reader", "magnetic lock", "قارئ كروت", "تحكم دخول"),
        E("ELV", "Data", 1.5, "data outlet", "data network", "structured cabling", "cat6", "cat6a", "fiber optic", "network rack", "ont", "poe switch", "مخرج بيانات", "شبكة بيانات"),
        E("ELV", "Telephone", 1.45, "telephone outlet", "telephone system", "pbx", "مخرج تليفون", "هاتف"),
        E("ELV", "Public Address", 1.5, "public address", "pa system", "pava", "ceiling speaker", "نظام نداء", "سماعة سقف"),
        E("ELV", "SMATV", 1.5, "smatv", "matv", "satellite outlet", "tv outlet", "نظام تلفزيون مركزي"),
        E("ELV", "Intercom", 1.45, "intercom", "video door phone", "انتركم"),
        E("ELV", "Nurse Call", 1.5, "nurse call", "nursecall", "نداء الممرضات", "استدعاء الممرضات", "نداء التمريض"),
        E("ELV", "BMS", 1.4, "bms cable", "bms panel", "building management system", "كابل bms", "لوحة bms"),

        // Earthing / Lightning / MV ───────────────────────────────────────────
        E("Infrastructure", "Earthing", 1.55, "earthing", "grounding", "earth pit", "earth rod", "تأريض", "حفرة تأريض"),
        E("Infrastructure", "Lightning Protection", 1.6, "lightning protection", "lightning arrester", "air terminal lightning", "مانع صواعق", "حماية من الصواعق"),
        E("Infrastructure", "MV", 1.55, "medium voltage", "mv cable", "rmu", "جهد متوسط"),
        E("Infrastructure", "Street Lighting", 1.5, "street lighting", "lighting pole", "عمود انارة", "انارة شوارع"),
    ];
}
