/*
 * Assigns a construction document to one purpose category from a fixed catalogue of English and
 * Arabic term lists, and derives discipline, letter direction, status and revision tags alongside
 * it. Classify normalizes the title, text, table headers and filename, counts whole-word term hits
 * for each rule, and turns them into a weighted score. It picks the best-scoring rule unless a
 * long exact title term overrides it. Term lists are split and normalized once into a static
 * lookup keyed by the raw list string. CategoryInPath and Order reuse the same catalogue to map
 * folder paths to labels and to sort labels by catalogue position.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public static class ConstructionDocumentCatalog
{
    public const string Version = "purpose-1";
    /// <summary>
    /// Titles, Fields and Abbreviations hold pipe-separated terms. Titles are searched in the
    /// title, body and filename, Fields in table headers plus body, and Abbreviations in filename
    /// plus title. Arabic is only consulted by CategoryInPath.
    /// </summary>
    public sealed record Rule(
        string Label,
        string Arabic,
        string Titles,
        string Fields = "",
        string Abbreviations = "");
    /// <summary>
    /// Position in this list matters: equal scores are broken by the lower index, and Order reports
    /// the index, so inserting or reordering rules changes both results.
    /// </summary>
    public static IReadOnlyList<Rule> Rules { get; } =
    [
        new("BOQ and Pricing","المقايسات والتسعير","bill of quantities|bill of quantity|bills of quantities|boq|pricing schedule|quantity takeoff|rate analysis|price breakdown|cost breakdown|tender estimate|مقايسه|المقايسه|مقايسات|جدول كميات|حصر كميات|تحليل سعر|دراسه سعر|تسعير","item no|description|unit|quantity|tender rate|amount|الوصف|الوحده|الكميه|الفئه|الاجمالي"),
        new("Variation Orders","أوامر التغيير","variation order|change order|scope change|امر تغيير|اوامر تغيير|اعمال اضافيه|اعمال مستجده|تغيير نطاق|اضافه او حذف|مطالبه بتغيير","vo no|original scope|revised scope|cost impact|time impact|variation value|instruction reference|omission|substitution|النطاق الاصلي|نطاق معدل|قيمه التغيير","vo"),
        new("Letters and Correspondence","الخطابات والمراسلات","official letter|outgoing letter|incoming letter|correspondence|memorandum|transmittal|خطاب رسمي|خطاب موجه|مراسلات|خطاب صادر|خطاب وارد|اخطار|اشعار","subject|dear sir|reference|recipient|sincerely|الموضوع|بالاشاره الي|السيد|وتفضلوا|خطاب","letter"),

        new("Price Study Committee","لجان دراسة الأسعار","price study committee|pricing committee|rate review committee|price evaluation committee|لجنه دراسه سعر|لجنه دراسه الاسعار|لجنه تسعير|مذكره دراسه سعر|محضر لجنه دراسه سعر","committee members|compared rates|recommended price|approved rate|committee decision|اعضاء اللجنه|السعر الموصي|اعتماد السعر"),
        new("Bid Opening Minutes","محاضر فض المظاريف","bid opening minutes|tender opening minutes|technical envelope opening|financial envelope opening|offer opening record|محضر فض|محضر فض المظاريف|محضر فتح المظاريف|محضر فض فني|محضر فض مالي|محضر فتح العروض|جلسه فض المظاريف","bidders|submitted offers|opening date|offered amounts|technical envelope|financial envelope|المظاريف الماليه|المظاريف الفنيه|مقدمي العطاءات"),
        new("Invoices","الفواتير","tax invoice|proforma invoice|invoice|invoice number|invoice no|فاتوره|فاتوره ضريبيه|مطالبه ماليه","amount due|tax registration|subtotal|vat|payment due|total amount|supplied|ضريبه|المبلغ المستحق|اجمالي|رقم التسجيل الضريبي"),
        new("Inspection Requests","طلبات فحص الأعمال","work inspection request|inspection request|request for inspection|طلب فحص اعمال|طلب معاينه|استلام اعمال|طلب استلام","work activity|inspection date|installed work|drawing reference|checklist reference|consultant response|location|موقع الاعمال|تاريخ الفحص|نتيجه الفحص","ir|wir"),
        new("Material Inspection Requests","طلبات فحص المواد","material inspection request|material receiving inspection|material inspection report|طلب فحص مواد|طلب استلام مواد|اعتماد استلام مواد|فحص الخامات","material description|quantity received|country of origin|delivery note|manufacturer|supplier|material submittal reference|وصف المواد|كميه مستلمه|بلد المنشا|اذن توريد","mir"),
        new("RFIs and Clarifications","الاستفسارات الفنية","request for information|technical query|clarification request|استفسار فني|طلب معلومات|طلب توضيح|تعارض بالمستندات","question|proposed solution|consultant reply|consultant response|drawing reference|description of conflict|السوال|الحل المقترح|رد الاستشاري","rfi|tq"),
        new("RFQs","طلبات عروض الأسعار","request for quotation|request for quote|please quote|pricing request|طلب عرض سعر|طلب عروض اسعار","required quantity|closing date|submit quotation|السعر المطلوب|موعد الاقفال","rfq"),
        new("Supplier Quotations","عروض أسعار الموردين","supplier quotation|vendor quotation|quotation|budgetary quotation|commercial offer|عرض سعر|عروض اسعار","quotation number|quotation no|validity|delivery period|payment terms|unit price|صلاحية العرض|صلاحيه|مده التوريد|شروط الدفع"),
        new("Material Submittals","اعتمادات المواد","material submittal|material approval request|sample approval|اعتماد ماده|اعتماد خامه|اعتماد مواد|اعتماد خامات","manufacturer|compliance|sample|material description|مصنع|مطابقه","mar"),
        new("Technical Submittals","التقديمات الفنية","technical submittal|compliance statement|تقديم فني|اعتماد فني"),
        new("Shop Drawing Submittals","اعتمادات الرسومات التنفيذية","shop drawing submittal|تقديم رسومات تنفيذيه"),
        new("Prequalification Submittals","التأهيل المسبق","prequalification|supplier approval|اعتماد مورد|تاهيل مسبق"),
        new("Contracts and Agreements","العقود والاتفاقيات","contract|agreement|conditions of contract|scope of work|عقد|العقد|اتفاقيه|شروط العقد"),
        new("Letters of Award","خطابات الإسناد","letter of award|letter of intent|خطاب الاسناد|خطاب ترسيه"),
        new("Purchase Orders","أوامر الشراء","purchase order|امر شراء","po number|vendor|delivery|quantity","po"),
        new("Delivery Notes","أذون التوريد","delivery note|delivery receipt|اذن توريد|اشعار تسليم"),
        new("Payment Certificates","المستخلصات","payment certificate|interim payment|final account|مستخلص|مستخلصات"),
        new("Claims","المطالبات","contractual claim|claims|claim notice|مطالبات|مطالبه تعاقديه"),
        new("Extension of Time","تمديد المدة","extension of time|تمديد مده|مد مده","delay|days|cause|تاخير","eot"),
        new("Meeting Minutes","محاضر الاجتماعات","meeting minutes|minutes of meeting|محضر اجتماع","attendees|agenda|action items|الحضور|جدول الاعمال","mom"),
        new("Site Instructions","تعليمات الموقع","site instruction|site work instruction|تعليمات موقع","instruction no|work|activity","swi"),
        new("Engineers Instructions","تعليمات المهندس","engineer s instruction|engineers instruction|تعليمات المهندس"),
        new("Nonconformance Reports","تقارير عدم المطابقة","non conformance|nonconformance|عدم مطابقه","corrective action|root cause|اجراء تصحيحي","ncr"),
        new("Method Statements","طرق التنفيذ","method statement|method statements|طريقه تنفيذ|منهجيه تنفيذ"),
        new("Inspection and Test Plans","خطط الفحص والاختبار","inspection and test plan|inspection test plan|خطه فحص","hold point|witness|acceptance criteria","itp"),
        new("Checklists","قوائم الفحص","checklist|checklists|قائمه فحص"),
        new("Specifications","المواصفات","specification|specifications|technical specs|design criteria|مواصفات|المواصفات"),
        new("Drawings","الرسومات","drawing|drawings|shop drawing|ifc drawings|tender drawings|coordination drawings|as built drawing|schematic|single line diagram|layout|layouts|riser diagram|لوحات|رسومات|مخططات|رسم"),
        new("Calculations","الحسابات","calculation|calculations|حسابات"),
        new("Datasheets","البيانات الفنية","datasheet|data sheet|بيانات فنيه"),
        new("Catalogues","الكتالوجات","catalogue|catalog|كتالوج"),
        new("Daily Reports","التقارير اليومية","daily report|تقرير يومي"),
        new("Weekly Reports","التقارير الأسبوعية","weekly report|تقرير اسبوعي"),
        new("Monthly Reports","التقارير الشهرية","monthly report|تقرير شهري"),
        new("Progress Reports","تقارير التقدم","progress report|تقرير تقدم"),
        new("Schedules","البرامج الزمنية","baseline schedule|schedule|programme|look ahead|برنامج زمني|خطه تعافي"),
        new("Testing and Commissioning","الاختبارات والتشغيل","testing and commissioning|testing commissioning|commissioning|test report|اختبارات وتشغيل|اختبار وتشغيل|تشغيل تجريبي"),
        new("O&M Manuals","أدلة التشغيل والصيانة","operation and maintenance|operation maintenance|operating manual|o m manual|o and m|تشغيل وصيانه|صيانه وتشغيل|كتيب تشغيل"),
        new("Warranties","الضمانات","warranty|warranties|ضمان المعدات"),
        new("Handover Documents","مستندات التسليم","handover|تسليم نهائي"),
        new("Project Photos","صور المشروع","site photo|site photos|project photo|project photos|progress photos|صور موقع|صور المشروع"),
        new("Supplier Price Lists","قوائم أسعار الموردين","price list|pricelist|قائمه اسعار|قوائم اسعار"),
        new("Commercial Comparisons","المقارنات التجارية","commercial comparison|supplier comparison|comparison sheet|commercial evaluation|مقارنه اسعار|مقارنه تجاريه"),
        new("Technical Comparisons","المقارنات الفنية","technical comparison|مقارنه فنيه")
    ];
    private static string N(string value)
        => ConstructionDocumentClassifier.Normalize(value);
    /// <summary>
    /// Returns the normalized terms of one list that occur in the text as whole words. Both sides
    /// are padded with spaces, so "vo" inside "invoice" does not count. A multi-word term
    /// containing Arabic-block characters also matches with its words in reverse order, so a term
    /// "x y" is found as "y x" too. The terms argument must be one of the raw list strings, since
    /// it is looked up in Terms by that exact key.
    /// </summary>
    private static string[] Hits(string normalized, string terms)
        => Terms[terms].Where(t => (" " + normalized + " ").Contains(" " + t + " ", StringComparison.Ordinal)
            || (t.Any(c => c >= '\u0600' && c <= '\u06ff') && t.Contains(' ')
                && (" " + normalized + " ").Contains(" " + string.Join(" ", t.Split(' ').AsEnumerable().Reverse()) + " ", StringComparison.Ordinal)))
            .ToArray();
    /// <summary>
    /// Must stay declared after Rules, because static initializers run in textual order and moving
    /// this above Rules would read the list before it is set. Rules that leave Fields or
    /// Abbreviations at their default produce identical keys, so Distinct is what keeps
    /// ToDictionary from throwing on duplicates. The split drops empty entries.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Terms = Rules
        .SelectMany(r => new[] { r.Titles, r.Fields, r.Abbreviations }).Distinct()
        .ToDictionary(s => s, s => s.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(ConstructionDocumentClassifier.Normalize).Distinct().ToArray());
    public static OrganizationDocumentDecision Classify(OrganizationDocumentContext context)
    {
        // The fields text joins table headers with the body, so form labels count whether they
        // appear as headers or in running text. The filename loses its extension before matching.
        var title = N(context.Title); var content = N(context.Text);
        var fields = N(string.Join(" ", context.TableHeaders) + " " + context.Text);
        var name = N(Path.GetFileNameWithoutExtension(context.Filename));
        // For each rule, a title hit scores 85 plus half the longest term length, capped at 32. A
        // body hit scores 32 plus a third, capped at 18, and a filename hit 38 plus a third,
        // capped at 15. Each field hit adds 10, up to 60. An abbreviation adds 32 only with two or
        // more field hits. Example: title "invoice" (7 characters) gives 85+3=88, the same word in
        // the body adds 32+2=34, and three field hits add 30, for 152. Without any title-list hit,
        // fewer than three field hits scores zero. BOQ also needs description, quantity and unit
        // or amount among its field hits.
        var score = Rules.Select((rule, index) => { var a = Hits(title, rule.Titles); var b = Hits(content, rule.Titles); var c = Hits(name, rule.Titles); var f = Hits(fields, rule.Fields); var ab = Hits(name + " " + title, rule.Abbreviations); var fieldHits = f.Length; var value = (a.Length == 0 ? 0 : 85 + Math.Min(32, a.Max(t => t.Length) / 2)) + (b.Length == 0 ? 0 : 32 + Math.Min(18, b.Max(t => t.Length) / 3)) + (c.Length == 0 ? 0 : 38 + Math.Min(15, c.Max(t => t.Length) / 3)) + Math.Min(60, fieldHits * 10) + (ab.Length > 0 && fieldHits >= 2 ? 32 : 0); if (a.Length == 0 && b.Length == 0 && c.Length == 0 && fieldHits < 3) value = 0; if (rule.Label == "BOQ and Pricing" && a.Length == 0 && b.Length == 0 && c.Length == 0 && !(f.Contains("description") && f.Contains("quantity") && (f.Contains("unit") || f.Contains("amount")))) value = 0; return (rule, index, value, a, b, c, f, ab); }).OrderByDescending(r => r.value).ThenBy(r => r.index).ToArray();
        // The candidate here is the rule whose title hit is the longest term, with ties going to
        // the higher score. When no rule has a title hit this is the default tuple with a null
        // rule, which the next check guards against.
        var selected = score[0]; var exact = score.Where(r => r.a.Length > 0).OrderByDescending(r => r.a.Max(t => t.Length)).ThenByDescending(r => r.value).FirstOrDefault();
        // A title term of 15 or more characters overrides the score ranking, so a specific phrase
        // such as "request for information" beats a rule that only outscored it through field and
        // body hits.
        if (exact.rule is not null && exact.a.Max(t => t.Length) >= 15) selected = exact;
        // Below 55 the match is rejected unless a filename term of at least four characters hit. A
        // fields-only match therefore needs six field hits (60), or three plus an abbreviation
        // (30+32=62), while five field hits alone (50) fall to Unknown.
        if (selected.value < 55 && !selected.c.Any(t => t.Length >= 4))
            return new("Unknown", "", "", "", "", "", 0m, ["No supported document purpose has sufficient independent evidence."]);
        // Discipline comes first from the title and body, where a "Conflicting" result is reported
        // as MEP Coordination. Filename and parent path are only consulted when the content yields
        // nothing, and a conflict from them leaves discipline blank.
        var discipline = ConstructionDocumentClassifier.DisciplineFor(context.Title + " " + context.Text);
        if (discipline == "Conflicting") discipline = "MEP Coordination";
        if (discipline.Length == 0)
        {
            discipline = ConstructionDocumentClassifier.DisciplineFor(context.Filename + " " + context.ParentPath);
            if (discipline == "Conflicting") discipline = "";
        }
        // Status, revision and direction are looked up in the title, body and filename together,
        // with each candidate term normalized on every check.
        var all = N(context.Title + " " + context.Text + " " + context.Filename);
        Func<string, bool> has = t => (" " + all + " ").Contains(" " + N(t) + " ", StringComparison.Ordinal);
        // Returns the label of the first pair, in argument order, that has any term present. When
        // none matches it returns an empty string, since the default tuple's label is null.
        string Pick(params (string, string)[] values) => values.FirstOrDefault(v => v.Item2.Split('|').Any(has)).Item1 ?? "";
        // Argument order sets precedence. Text containing "approved as noted" also contains
        // "approved", so the longer phrase is listed first. Rejected is checked before Approved,
        // and a document mentioning both draft and closed reports Draft.
        var status = Pick(("Approved as Noted","approved as noted"),("Revise and Resubmit","revise and resubmit"),("Rejected","rejected|مرفوض"),("Approved","approved|accepted|معتمد|مقبول"),("Superseded","superseded|ملغي"),("Draft","draft|مسوده"),("Closed","closed|مغلق"),("Open","open|مفتوح"));
        // As-Built precedes Shop Drawings and IFC, so a drawing marked as built is tagged As-Built
        // even when it also says for construction.
        var revision = Pick(("As-Built","as built|asbuilt|طبقا للمنفذ"),("Shop Drawings","shop drawing|shop drawings|رسومات تنفيذيه"),("IFC","ifc|for construction|للتنفيذ"),("Coordination","coordination|تنسيق"),("Tender","tender|ift|طرح"));
        // Direction is only derived for letters; every other label gets an empty direction.
        var direction = selected.rule.Label == "Letters and Correspondence" ? Pick(("Outgoing","outgoing|sent|خطاب صادر|صادر"),("Incoming","incoming|received letter|خطاب وارد|وارد"),("Transmittals","transmittal|احاله"),("Notices","notice|اخطار|اشعار")) : "";
        // Confidence follows the strongest evidence tier: 0.95 for a title hit, 0.89 for a body
        // hit, 0.86 for three or more field hits, and otherwise 0.78, as for a match resting on
        // the filename.
        var confidence = selected.a.Length > 0 ? .95m : selected.b.Length > 0 ? .89m : selected.f.Length >= 3 ? .86m : .78m;
        // The first reason names the same tier that set the confidence and lists its matched
        // terms. The second always lists the field hits, even when there are none.
        return new(selected.rule.Label, discipline, direction, status, revision, selected.rule.Label, confidence,
            [selected.a.Length > 0 ? "Internal title: " + string.Join(", ", selected.a) : selected.b.Length > 0 ? "Internal text: " + string.Join(", ", selected.b) : selected.f.Length >= 3 ? "Internal form fields" : "Filename purpose", "Supporting fields: " + string.Join(", ", selected.f)]);
    }
    /// <summary>
    /// Maps a folder path to a catalogue label. It matches either the exact label, or the
    /// normalized English label or Arabic name as a space-bounded run inside the normalized path. A
    /// path with no match yields an empty string.
    /// </summary>
    public static string CategoryInPath(string path)
    {
        var normalized = N(path);
        // When several labels match, the longest wins. A path containing "Material Inspection
        // Requests" also contains "Inspection Requests", and the former is returned.
        return Rules.Where(r => r.Label == path || (" " + normalized + " ").Contains(" " + N(r.Label) + " ")
            || (" " + normalized + " ").Contains(" " + N(r.Arabic) + " "))
            .OrderByDescending(r => r.Label.Length).Select(r => r.Label).FirstOrDefault() ?? "";
    }
    /// <summary>
    /// Returns a label's catalogue index for sorting. Any unknown label gets 100, which places it
    /// after all 47 rules.
    /// </summary>
    public static int Order(string label)
    {
        for (var i = 0; i < Rules.Count; i++) if (Rules[i].Label == label) return i;
        return 100;
    }
}
