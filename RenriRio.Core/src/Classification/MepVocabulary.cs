/*
 * Holds fixed phrase lists in lowercase English and Arabic for recognising building-services
 * content. The lists are grouped into mechanical, plumbing, HVAC and electrical vocabularies,
 * non-MEP trades, file purposes that are not bills of quantities, names for BOQ documents, and
 * synonyms for BOQ column headers. Each discipline has three tiers: strong scope names, short
 * abbreviations and content terms naming items or materials. Several entries appear in more than
 * one list, so a phrase can count toward more than one group.
 */
namespace RenriRio.Core.Classification;

internal static class MepVocabulary
{
    /// <summary>
    /// These are scope-level headings and trade names, including spelled-out and abbreviated forms
    /// such as "plumbing", "plum" and "plbg". Arabic entries spell alef without hamza.
    /// </summary>
    internal static readonly string[] MechanicalStrong =
    [
        "mechanical", "mechanical works", "mech", "hvac", "air conditioning", "plumbing", "plum", "plbg", "sanitary", "drainage", "sewerage",
        "water supply", "fire fighting", "firefighting", "fire protection", "sprinkler", "chilled water", "ductwork", "ventilation", "irrigation",
        "medical gas", "lpg", "اعمال ميكانيكية", "ميكانيكا", "تكييف", "تهوية", "صحي", "سباكة", "صرف صحي", "تغذية مياه", "مكافحة حريق", "رشاشات حريق"
    ];
    /// <summary>
    /// These are abbreviations of two to five letters. Pipe materials such as "ppr", "upvc" and
    /// "hdpe" also appear in PlumbingTheme.
    /// </summary>
    internal static readonly string[] MechanicalShort = ["mec", "mepm", "plg", "ahu", "fcu", "chw", "vrf", "vrv", "ppr", "upvc", "hdpe"];
    /// <summary>
    /// These name physical items rather than scopes, so they describe line content, not section
    /// titles.
    /// </summary>
    internal static readonly string[] MechanicalContent =
    [
        "duct", "diffuser", "grille", "louver", "air handling unit", "fan coil unit", "split unit", "exhaust fan", "fresh air fan",
        "pump", "water heater", "calorifier", "copper pipe", "valve", "valve box", "valve chamber", "floor drain", "cleanout", "gully trap", "pipe fitting",
        "ماسورة", "مواسير", "محبس", "صندوق محبس", "غرفة محابس", "طلمبة", "جريلة", "دفيوزر", "بالوعة", "سخان"
    ];

    /// <summary>
    /// This overlaps MechanicalStrong and MechanicalShort (for example "hvac", "ahu" and "vrf") but
    /// is limited to air-side and cooling terms.
    /// </summary>
    internal static readonly string[] HvacTheme =
    [
        "hvac", "air conditioning", "air condition", "ventilation", "duct", "ductwork", "diffuser", "grille", "louver", "air handling unit",
        "ahu", "fan coil unit", "fcu", "vrf", "vrv", "chilled water", "chiller", "cooling tower", "exhaust fan", "fresh air",
        "تكييف", "تهوية", "دكت", "صاج تكييف", "جريلة", "دفيوزر", "وحدة مناولة هواء"
    ];
    /// <summary>
    /// This repeats plumbing abbreviations from the mechanical lists ("plum", "plbg", "plg") so
    /// that plumbing can be told apart from HVAC within mechanical scope.
    /// </summary>
    internal static readonly string[] PlumbingTheme =
    [
        "plumbing", "plum", "plbg", "plg", "sanitary", "drainage", "sewerage", "water supply", "cold water", "hot water", "domestic water",
        "ppr", "upvc", "hdpe", "floor drain", "gully trap", "cleanout", "sanitary fixture", "water heater", "irrigation", "rainwater",
        "سباكة", "صحي", "صرف صحي", "تغذية مياه", "مياه باردة", "مياه ساخنة", "مواسير", "بالوعة", "سخان", "ادوات صحية", "صرف امطار"
    ];
    /// <summary>
    /// This is a theme list mixing scope names and item names. The electrical tiers below are
    /// stricter splits of similar vocabulary.
    /// </summary>
    internal static readonly string[] ElectricalTheme =
    [
        "electrical", "electric", "power", "lighting", "light current", "low current", "elv", "cable", "wiring", "conduit", "distribution board",
        "panel board", "switchgear", "fire alarm", "cctv", "data network", "earthing", "grounding", "cable tray",
        "كهرباء", "قوى كهربائية", "اضاءة", "تيار خفيف", "كابل", "كابلات", "لوحة كهرباء", "انذار حريق", "مواسير كهرباء"
    ];
    /// <summary>
    /// This includes low-current and security systems (CCTV, access control, public address) as
    /// well as power and lighting.
    /// </summary>
    internal static readonly string[] ElectricalStrong =
    [
        "electrical", "electrical works", "electric", "elec", "power", "lighting", "light current", "low current", "extra low voltage",
        "fire alarm", "data network", "structured cabling", "telephone", "telecom", "cctv", "access control", "public address", "pava", "smatv",
        "matv", "earthing", "grounding", "lightning protection", "cable tray", "containment",
        "اعمال كهربائية", "كهرباء", "تيار خفيف", "انذار حريق", "اضاءة", "قوى كهربائية"
    ];
    /// <summary>
    /// These are short abbreviations such as "lv", "mv" and "hv". Some are only two letters long,
    /// which makes them more likely to appear inside unrelated text.
    /// </summary>
    internal static readonly string[] ElectricalShort = ["elc", "elv", "lv", "mv", "hv", "ltg", "ict", "fas", "bms", "ups", "mdb", "smdb", "mcc", "ats", "rmu", "sld"];
    /// <summary>
    /// Several Arabic entries here are shared with ElectricalTheme, such as the cable and
    /// distribution-board terms.
    /// </summary>
    internal static readonly string[] ElectricalContent =
    [
        "cable", "wiring", "conduit", "busbar", "busduct", "distribution board", "panel board", "switchgear", "transformer", "generator",
        "junction box", "pull box", "light fixture", "luminaire", "socket outlet", "switch socket", "single line diagram",
        "كابل", "كابلات", "لوحة كهرباء", "علبة توصيل", "علبة سحب", "مفتاح", "بريزة", "كشاف", "مواسير كهرباء"
    ];

    /// <summary>
    /// This lists civil, architectural and structural trades used for non-MEP content.
    /// </summary>
    internal static readonly string[] Other =
    [
        "civil works", "civil boq", "architectural", "architecture", "structural", "reinforced concrete", "reinforcement", "rebar", "formwork",
        "masonry", "blockwork", "brickwork", "plaster", "painting works", "flooring", "tiling", "marble", "granite", "doors", "windows",
        "waterproofing", "road works", "asphalt", "اعمال مدنية", "معماري", "انشائي", "خرسانة", "حديد تسليح", "مباني", "محارة"
    ];
    /// <summary>
    /// This lists phrases naming documents that are not priced quantity schedules, such as
    /// drawings, quotations, templates, backups and logs. It includes very short tokens such as
    /// "log", "cad" and "acc".
    /// </summary>
    internal static readonly string[] ExcludedFilePurposes =
    [
        "mep control center", "mep ralvino", "price breakdown", "price analysis", "cost analysis", "vendor list", "supplier list",
        "quotation comparison", "rfq template", "request for quotation", "summary", "cover", "index", "contents", "transmittal", "drawing",
        "drawings", "dwg", "cad", "shop drawing", "shop drawings", "detail", "details", "schematic", "schematics", "layout", "layouts",
        "submittal", "specification", "calculation", "method statement", "quotation", "price list", "comparison", "template", "breakdown",
        "controller", "backup", "presentation", "meeting minutes", "dashboard", "log", "acc"
    ];
    /// <summary>
    /// This lists English and Arabic names for a bill of quantities, including the dotted form
    /// "b.o.q".
    /// </summary>
    internal static readonly string[] BoqNames =
    [
        "boq", "b.o.q", "bill of quantities", "bill of quantity", "quantities", "priced boq", "unpriced boq", "quantity schedule",
        "schedule of quantities", "pricing schedule", "schedule of rates", "tender schedule", "مقايسة", "جدول كميات", "حصر كميات"
    ];
    /// <summary>
    /// This lists alternative column-header texts for the item description.
    /// </summary>
    internal static readonly string[] DescriptionHeaders = ["description", "item description", "particulars", "scope", "work item", "scope description", "بيان الاعمال", "وصف البند", "البيان", "الوصف"];
    /// <summary>
    /// This lists alternative column-header texts for the unit of measure.
    /// </summary>
    internal static readonly string[] UnitHeaders = ["unit", "uom", "الوحدة", "وحدة"];
    /// <summary>
    /// This lists alternative column-header texts for the quantity.
    /// </summary>
    internal static readonly string[] QuantityHeaders = ["quantity", "qty", "الكمية", "كمية"];
    /// <summary>
    /// This lists alternative column-header texts for the unit rate. Both "unit rate" and the
    /// shorter "rate" are present.
    /// </summary>
    internal static readonly string[] RateHeaders = ["unit rate", "unit price", "rate", "السعر", "سعر الوحدة"];
    /// <summary>
    /// This lists alternative column-header texts for the line amount. The generic "value" is
    /// included.
    /// </summary>
    internal static readonly string[] AmountHeaders = ["amount", "total price", "value", "الاجمالي", "القيمة"];
}
