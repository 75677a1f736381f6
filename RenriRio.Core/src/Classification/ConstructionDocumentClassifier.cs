/*
 * Classifies construction files into category, discipline, system, stage and document kind by
 * matching keyword tables against the file name, extracted text and parent folder path. Every
 * input passes through Normalize, and each table's pipe-separated terms are normalized once into
 * Tokens, so matching is whole-word on the same folded form. Score ranks a rule by its strongest
 * matching term, and Best picks the top rule, with ties going to the earlier table entry. Assess
 * merges the name, content and context results into one assessment carrying a conflict flag, a
 * confidence, a placeholder flag and a reason text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;
namespace RenriRio.Core.Classification;
public static class ConstructionDocumentClassifier
{
    public const string Version = "construction-3";
    /// <summary>
    /// Terms lists alternatives separated by '|'; the raw string is also the key into Tokens, so a
    /// rule is only scorable if it sits in one of the five tables below.
    /// </summary>
    public sealed record TermRule(string Label, string Terms);
    public static string Normalize(string text)
    {
        // Collapses dotted abbreviations before lowercasing, e.g. "M.E.P." becomes "MEP " as one
        // word; at least two letter-dot pairs are required, so a lone "Q." is left alone.
        text = Regex.Replace(text, @"\b(?:[a-zA-Z]\s*\.\s*){2,}(?:(?<=\.)[a-zA-Z]\b)?\.?", match => Regex.Replace(match.Value, @"[\s.]", "") + " ");
        var sb = new System.Text.StringBuilder(text.Length);
        // FormKC folds compatibility forms such as full-width letters and Arabic presentation
        // forms into base characters before lowercasing, so table terms match them.
        foreach (char ch in text.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
        {
            // Drops combining marks such as Arabic diacritics and the tatweel stretch character,
            // which would otherwise split or alter words.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark || ch == '\u0640') continue;
            // Alef variants become bare alef, alef maksura becomes yeh and teh marbuta becomes
            // heh; digits of any script map to ASCII by numeric value (Arabic-Indic '٣' becomes
            // '3'); every other non-letter, including '_', '-' and '(', becomes a space.
            char mapped = ch switch { 'آ' or 'أ' or 'إ' => 'ا', 'ى' => 'ي', 'ة' => 'ه', _ when char.IsDigit(ch) => (char)('0' + char.GetNumericValue(ch)), _ when char.IsLetter(ch) => ch, _ => ' ' };
            sb.Append(mapped);
        }
        // Runs of spaces collapse to one and ends are trimmed, so word boundaries in Score are
        // always single spaces.
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }
    /// <summary>
    /// Returns 0 when no term occurs; otherwise the highest weight among matching terms.
    /// </summary>
    static int Score(TermRule rule, string normalized)
    {
        // Padding with spaces makes matches whole-word, so "mech" does not hit inside "mechanical"
        // and short terms like "po" or "ir" need to stand alone.
        string padded = " " + normalized + " ";
        var terms = Tokens[rule.Terms];
        int best = 0;
        foreach (string term in terms)
            if (padded.Contains(" " + term + " ", StringComparison.Ordinal)) best = Math.Max(best, term.Length + term.Count(c => c == ' ') * 12);
        return best;
    }
    /// <summary>
    /// Normalizes the value for every rule, keeps rules with a positive score, and takes the
    /// highest, breaking ties by table position; returns "" when nothing matches.
    /// </summary>
    static string Best(IReadOnlyList<TermRule> rules, string value) => rules.Select((rule, index) => new { rule, index, score = Score(rule, Normalize(value)) }).Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.index).Select(x => x.rule.Label).FirstOrDefault() ?? "";
    public static string CategoryFor(string value) => Best(Categories, value);
    /// <summary>
    /// Does not rank: any discipline with a hit counts, so "HVAC lighting layout" hits Mechanical
    /// and Electrical and yields "Conflicting".
    /// </summary>
    public static string DisciplineFor(string value)
    {
        string n = Normalize(value);
        var found = Disciplines.Where(r => Score(r, n) > 0).Select(r => r.Label).ToArray();
        // MEP Coordination wins whenever it is found, even next to other disciplines.
        if (found.Contains("MEP Coordination")) return "MEP Coordination";
        return found.Length == 1 ? found[0] : found.Length == 0 ? "" : "Conflicting";
    }
    /// <summary>
    /// An unknown or empty label yields the default tuple whose index is 0, the same as the first
    /// category.
    /// </summary>
    public static int CategoryOrder(string category) => Categories.Select((x, i) => (x, i)).FirstOrDefault(x => x.x.Label == category).i;
    /// <summary>
    /// Matched after Normalize, so "New_Folder (2)" becomes "new folder 2" and counts as a
    /// placeholder.
    /// </summary>
    public static bool IsPlaceholder(string name) => Regex.IsMatch(Normalize(name), @"^(?:new folder|folder|untitled folder|مجلد جديد)(?: \d+)?$");
    /// <summary>
    /// The extension is removed first and a number may be spaced or attached: "IMG_0042.jpg" gives
    /// "img 0042" and "Scan3" gives "scan3", both generic.
    /// </summary>
    public static bool IsGenericFile(string name) => Regex.IsMatch(Normalize(Path.GetFileNameWithoutExtension(name)), @"^(?:scan|document|doc|final|copy|file|img|image|scan document|مستند|صوره|ملف)(?: \d+|\d+)?$");
    public static ConstructionDocumentAssessment Assess(string fileName, string parentContext, string content = "")
    {
        // The name without extension is the strongest evidence; only the first 5000 characters of
        // content are considered.
        string strongName = Path.GetFileNameWithoutExtension(fileName);
        string c = content.Length > 5000 ? content[..5000] : content;
        string nameCategory = CategoryFor(strongName), contentCategory = CategoryFor(c), contextCategory = CategoryFor(parentContext);
        string nameKind = Best(DocumentKinds, strongName), contentKind = Best(DocumentKinds, c);
        string nameDiscipline = DisciplineFor(strongName), contentDiscipline = DisciplineFor(c), contextDiscipline = DisciplineFor(parentContext);
        // Context category never counts toward conflict, and a "Conflicting" context discipline is
        // ignored; a definite context discipline only conflicts with a non-empty name or content
        // discipline that differs from it.
        bool conflict = (nameCategory != "" && contentCategory != "" && nameCategory != contentCategory)
            || (nameKind != "" && contentKind != "" && nameKind != contentKind)
            || nameDiscipline == "Conflicting" || contentDiscipline == "Conflicting"
            || (nameDiscipline != "" && contentDiscipline != "" && nameDiscipline != contentDiscipline)
            || (contextDiscipline != "" && contextDiscipline != "Conflicting" && nameDiscipline != "" && nameDiscipline != contextDiscipline)
            || (contextDiscipline != "" && contextDiscipline != "Conflicting" && contentDiscipline != "" && contentDiscipline != contextDiscipline);
        // Precedence is name, then content, then context; each source contributes only when the
        // ones before it found nothing.
        string category = nameCategory != "" ? nameCategory : contentCategory != "" ? contentCategory : contextCategory;
        // A "Conflicting" name or content discipline passes through as the label, while a
        // "Conflicting" context discipline becomes "".
        string discipline = nameDiscipline != "" ? nameDiscipline : contentDiscipline != "" ? contentDiscipline : contextDiscipline == "Conflicting" ? "" : contextDiscipline;
        // Any conflict zeroes confidence; a category from the name gives .88, from content only
        // .84, and from context alone 0.
        decimal confidence = conflict ? 0m : nameCategory != "" ? .88m : contentCategory != "" ? .84m : 0m;
        // True when the file name is generic, the name alone gives no category, or the last
        // segment of parentContext is a placeholder folder name.
        bool placeholder = IsGenericFile(fileName) || nameCategory == "" || IsPlaceholder(Path.GetFileName(parentContext));
        // Without a discipline these categories are capped at .68, below the .70 threshold used
        // for the reason; "Shop Drawings.pdf" drops from .88 to .68 and gets the
        // insufficient-evidence reason.
        if ((category is "Drawings" or "Specifications" or "Material Submittals") && discipline == "") confidence = Math.Min(confidence, .68m);
        // System and stage are ranked over name, content and context joined together, while
        // document kind prefers the name's result over the content's.
        return new(category, discipline, Best(Systems, strongName + " " + c + " " + parentContext), Best(Stages, strongName + " " + c + " " + parentContext), confidence, conflict, placeholder, conflict ? "Conflicting filename, document or discipline evidence; safely unchanged." : confidence >= .70m ? "Construction purpose supported by local filename/content and retained parent context." : "Insufficient document-purpose or discipline evidence; safely unchanged.", nameKind != "" ? nameKind : contentKind);
    }
    /// <summary>
    /// Order matters: ties in Best go to the earlier entry and CategoryOrder returns this index.
    /// </summary>
    public static IReadOnlyList<TermRule> Categories { get; } = new TermRule[]
    {
        new("Project Administration","prequalification|insurance|bonds|guarantees|project administration|تاهيل مسبق|تامين|ضمان"),
        new("Contract and Scope","contract|agreement|scope of work|conditions of contract|particular conditions|general conditions|letter of award|letter of intent|addendum|appendix|العقد|عقد|نطاق الاعمال|شروط العقد|خطاب الاسناد"),
        new("Tender Documents","tender package|bid documents|tender documents|دعوة مناقصة|مستندات الطرح|مستندات المناقصة"),
        new("BOQ and Cost Estimate","boq|bill of quantities|bills of quantities|pricing schedule|price breakdown|cost breakdown|rate analysis|estimate|estimation|tender estimate|lump sum|unit rate|supply rate|installation rate|cost factor|cost report|budget|summary|مقايسة|مقايسات|تحليل اسعار|تقدير تكلفة|موازنة"),
        new("Drawings","drawing|drawings|shop drawing|shop drawings|ifc drawings|ift drawings|tender drawings|coordination drawings|composite drawings|builders work|builder s work|schematic|single line diagram|sld|riser diagram|drawing register|drawing log|layouts|layout|typical details|sections|cad references|xref|bim model|revit|navisworks|لوحات|لوحة|مخططات|مخطط|رسومات|رسومات تنفيذية"),
        new("Specifications","specification|specifications|technical specs|specs|employer requirements|design criteria|المواصفات|مواصفات|متطلبات المالك"),
        new("Technical Submittals","technical submittal|technical submittals|compliance statement|datasheet|data sheet|catalogue|catalog|calculations|technical report|technical offer|submittal log|حسابات|كتالوج|اعتماد فني|تقديم فني"),
        new("Material Submittals","material submittal|material submittals|اعتماد مواد|اعتماد خامات|اعتمادات مواد"),
        new("RFIs and Clarifications","rfi|request for information|tq|technical query|technical clarification|rfi log|استفسار فني|استفسارات"),
        new("Method Statements and ITP","method statement|method statements|itp|inspection and test plan|inspection test plan|طريقة تنفيذ|منهجية تنفيذ|خطة فحص"),
        new("Procurement","purchase order|po|material request|material requisition|procurement log|procurement|delivery note|امر شراء|طلب شراء|طلب مواد|اذن توريد"),
        new("Vendors and Quotations","rfq|request for quotation|supplier quotation|vendor quotation|quotation|quotations|quote|comparison sheet|commercial evaluation|budgetary quotation|vendor list|approved vendor|price list|pricelist|subcontractor offer|commercial offer|عرض سعر|عروض اسعار|طلب عرض|قائمة اسعار|مقارنة اسعار|موردين"),
        new("Quantity Survey","quantity takeoff|quantity take off|quantity survey|quantity surveying|qto|حصر كميات|حصر"),
        new("Payment and Invoices","payment certificate|payment certificates|invoice|invoices|interim payment|final account|proforma invoice|cash flow|مستخلص|مستخلصات|فاتورة|فواتير|حساب ختامي"),
        new("Variation Orders and Claims","variation order|variation orders|change order|claim|claims|eot|امر تغيير|اوامر تغيير|مطالبة|مطالبات|تمديد مدة"),
        new("Planning and Reports","daily report|weekly report|monthly report|progress report|schedule|baseline|recovery plan|look ahead|planning|programme|program|تقرير يومي|تقرير اسبوعي|تقرير شهري|برنامج زمني|خطة تعافي"),
        new("QA-QC","qa qc|qaqc|checklist|checklists|mir|wir|ir|inspection request|ncr|non conformance|quality|طلب فحص|طلب استلام|جودة"),
        new("HSE and Safety","hse|safety|health and safety|risk assessment|permit to work|toolbox talk|سلامة|الصحة والسلامة|تصريح عمل|تقييم مخاطر"),
        new("Site Instructions and Correspondence","site instruction|engineer s instruction|confirmation of verbal instruction|cvi|email|letter|transmittal|mom|minutes of meeting|memo|notice|correspondence|document register|تعليمات موقع|مراسلات|محضر اجتماع|خطاب|مذكرة"),
        new("Testing and Commissioning","testing and commissioning|testing commissioning|commissioning|test report|اختبارات وتشغيل|اختبار وتشغيل|اختبارات|تشغيل تجريبي"),
        new("As-Built and Handover","as built|asbuilt|redline|red line|handover|تسليم نهائي|طبقا للمنفذ|كما تم التنفيذ"),
        new("O&M Manuals and Warranties","o m|o and m|operation maintenance|operation and maintenance|operating manual|warranty|warranties|صيانة وتشغيل|تشغيل وصيانة|كتيب تشغيل|ضمان المعدات"),
        new("Project Photos","site photo|site photos|project photo|project photos|progress photos|صور موقع|صور المشروع"),
        new("Archive","superseded archive|project archive|ارشيف المشروع")
    };
    /// <summary>
    /// Terms overlap with Systems, so one word such as "ductwork" both sets the Mechanical
    /// discipline and ranks the HVAC system.
    /// </summary>
    public static IReadOnlyList<TermRule> Disciplines { get; } = new TermRule[]
    {
        new("Architectural","architectural|architecture|architect|المعماري|معماري|معمارية"), new("Structural","structural|structure|reinforcement|concrete|الانشائي|انشائي|انشائية|خرسانة|تسليح"), new("Civil","civil|infrastructure|road|roads|landscape|بنية تحتية|المدني|مدني|طرق|لاندسكيب"),
        new("Mechanical","mechanical|mechanic|mech|hvac|ventilation|air conditioning|chilled water|chw|refrigerant|vrf|vrv|duct|ductwork|plumbing|water supply|drainage|stormwater|roof drainage|sewage|irrigation|firefighting|fire fighting|fire protection|gas|lpg|medical gas|fuel|pumps|pump|mechanical equipment|gas piping|الميكانيكا|ميكانيكا|ميكانيكي|ميكانيكية|تكييف|تهوية|سباكة|صحي|تغذية مياه|صرف|مكافحة حريق|ري|مضخات|غاز طبي"),
        new("Electrical","electrical|electric|elec|power|lighting|small power|low voltage|medium voltage|lv|mv|transformer|transformers|generator|generators|ups|earthing|lightning protection|cable tray|busbar|elv|fire alarm|cctv|access control|telephone|public address|smatv|bms|home automation|structured cabling|data cabling|الكهرباء|كهرباء|كهربائي|كهربائية|اضاءة|انارة|قوي|تيار خفيف|انذار حريق|كاميرات|تاريض|مولد|محول"),
        new("MEP Coordination","mep coordination|combined mep|coordinated mep|تنسيق ميكانيكا وكهرباء|تنسيق الخدمات")
    };
    public static IReadOnlyList<TermRule> Systems { get; } = new TermRule[]
    {
        new("HVAC","hvac|air conditioning|ventilation|ductwork|chilled water|vrf|vrv|refrigerant|تكييف|تهوية"), new("Plumbing","plumbing|water supply|drainage|stormwater|sewage|irrigation|سباكة|صرف|تغذية مياه|صحي"), new("Fire Protection","firefighting|fire fighting|fire protection|مكافحة حريق"),
        new("Gas and Fuel","medical gas|lpg|gas piping|fuel|غاز|وقود"), new("Power","power|lv|mv|transformer|generator|ups|earthing|busbar|cable tray|قوي|تاريض|مولد"), new("Lighting","lighting|light fittings|انارة|اضاءة"), new("ELV","elv|fire alarm|cctv|access control|telephone|public address|smatv|bms|home automation|structured cabling|تيار خفيف|انذار حريق|كاميرات")
    };
    /// <summary>
    /// Longer phrases outscore shorter ones regardless of order, so "approved as noted" (17 + 24 =
    /// 41) beats "approved" (8).
    /// </summary>
    public static IReadOnlyList<TermRule> Stages { get; } = new TermRule[]
    {
        new("Tender","tender|ift|for tender|طرح"), new("IFC","ifc|for construction|للتنفيذ"), new("Shop Drawings","shop drawing|shop drawings|رسومات تنفيذية"), new("Coordination","coordination|composite|تنسيق"), new("As-Built","as built|asbuilt|طبقا للمنفذ"),
        new("First Fix","first fix|1st fix|تاسيس اول"), new("Second Fix","second fix|2nd fix|تاسيس ثاني"), new("Final Fix","final fix|third fix|تشطيب نهائي"), new("For Approval","for approval|للاعتماد"), new("For Review","for review|للمراجعة"),
        new("Approved as Noted","approved as noted"), new("Revise and Resubmit","revise and resubmit"), new("Rejected","rejected|مرفوض"), new("Superseded","superseded|ملغي"), new("Approved","approved|معتمد"), new("Draft","draft|مسودة"), new("Final","final|نهائي")
    };
    /// <summary>
    /// Some Arabic terms are spelled with heh in place of teh marbuta; since Normalize maps both to
    /// heh, either spelling in the text matches.
    /// </summary>
    public static IReadOnlyList<TermRule> DocumentKinds { get; } = new TermRule[]
    {
        new("RFQs","rfq|rfqs|request for quotation|طلب عرض"), new("Supplier Quotations","supplier quotation|vendor quotation|quotation|quotations|subcontractor offer|budgetary quotation|commercial offer|عرض سعر|عروض اسعار"),
        new("Price Lists","price list|pricelist|قائمه اسعار"), new("Vendor Lists","vendor list|approved vendor|قائمه موردين"), new("Comparison Sheets","comparison sheet|commercial evaluation|مقارنه اسعار"),
        new("Purchase Orders","purchase order|امر شراء"), new("Material Requests","material request|material requisition|طلب مواد"), new("Delivery Notes","delivery note|اذن توريد"),
        new("Method Statements","method statement|method statements|طريقه تنفيذ"), new("Inspection and Test Plans","itp|inspection and test plan|خطه فحص"), new("Material Inspections","mir|material inspection|استلام مواد"),
        new("Work Inspections","wir|work inspection|استلام اعمال"), new("Nonconformance Reports","ncr|non conformance|عدم مطابقه")
    };
    /// <summary>
    /// Static initializers run in textual order, so this must stay after the tables or it would
    /// read null lists. Grouping on the raw term string keeps ToDictionary from throwing if two
    /// rules share identical terms, and each term is normalized so it compares with text folded the
    /// same way.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string[]> Tokens = Categories.Concat(Disciplines).Concat(Systems).Concat(Stages).Concat(DocumentKinds)
        .GroupBy(x => x.Terms, StringComparer.Ordinal)
        .ToDictionary(g => g.Key, g => g.Key.Split('|').Select(Normalize).ToArray(), StringComparer.Ordinal);
}
public sealed record CostFieldAssessment(decimal Confidence, string Reason = "");
