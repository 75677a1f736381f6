/*
 * Builds the subject and bilingual (English or Arabic) HTML body of an RFQ email from five fixed
 * templates, then keeps drafts in step with those generated bodies as they are edited,
 * re-templated or translated. Composition cleans the caller's values, swaps each one for an
 * indexed marker while the wording is assembled, and resolves markers per paragraph so user text
 * is escaped and direction-isolated apart from the fixed wording. The draft helpers parse HTML
 * fragments as XML under a synthetic root element and compare or rewrite paragraphs, the closing
 * signature block and the generated section marked data-rfq-engineering="1". Where parsing fails,
 * they fall back to returning an input unchanged instead of throwing.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Procurement;

namespace RenriRio.Wpf.Services;

/// <summary>Localized composition for the fixed RFQ templates.</summary>
public static class RfqMailPresentation
{
    /// <summary>
    /// Array order matters: Compose looks up a template's position and picks wording by it, so 0 is
    /// standard, 1 urgent, 2 budgetary, 3 follow-up and 4 revised.
    /// </summary>
    public static readonly Template[] Templates =
    [
        new(new("cb605a90-529d-4e14-aac5-000000000001"), "Standard RFQ", "طلب عرض أسعار"),
        new(new("cb605a90-529d-4e14-aac5-000000000002"), "Urgent RFQ", "طلب عرض أسعار عاجل"),
        new(new("cb605a90-529d-4e14-aac5-000000000003"), "Budgetary Price Request", "طلب أسعار تقديرية"),
        new(new("cb605a90-529d-4e14-aac5-000000000004"), "Follow-up", "متابعة طلب عرض أسعار"),
        new(new("cb605a90-529d-4e14-aac5-000000000005"), "Revised RFQ", "طلب عرض أسعار محدّث")
    ];

    /// <summary>
    /// Returns null for a null id or any id not in Templates, because a null Guid? never equals a
    /// Guid.
    /// </summary>
    public static Template Find(Guid? id) => Templates.FirstOrDefault(t => t.Id == id);
    /// <summary>
    /// True only when the stored template has no variants and matches, on name, language, subject
    /// and body exactly, one of the entries that RfqEmailTemplateDefaults.Ensure places into a
    /// fresh empty list.
    /// </summary>
    public static bool IsLegacyDefault(RfqEmailTemplate template)
    {
        var previous = new List<RfqEmailTemplate>();
        RfqEmailTemplateDefaults.Ensure(previous);
        return template.Variants.Count == 0 && previous.Any(t =>
            t.Name == template.Name && t.Language == template.Language && t.Subject == template.Subject && t.Body == template.Body);
    }
    /// <summary>
    /// Record equality matters here: Array.IndexOf in Compose matches any Template equal in all
    /// three fields, and anything else yields -1, which falls into the standard-wording branches.
    /// </summary>
    public sealed record Template(Guid Id, string English, string Arabic);
    public sealed record Context(string Engineer, string Company, string Project, string Supplier, string Reference);

    public static RfqEmailTemplateContent Compose(Template template, string language, Context context, string section)
    {
        // Only the exact code "ar" selects Arabic; every other value produces English.
        var ar = language == "ar";
        var engineer = Clean(context.Engineer); var company = Clean(context.Company); var project = Clean(context.Project); var supplier = Clean(context.Supplier);
        var fields = new List<string>();
        // Each call appends the value and returns a marker made of two private-use characters
        // around its list position, so the first call yields position 0. Markers keep user text
        // out of the RFQ/MEP wrapping and let Paragraph escape and isolate it.
        string Sensitive(string value) { fields.Add(value); return "\uE000" + (fields.Count - 1).ToString() + "\uE001"; }
        var greeting = ar
            ? (supplier.Length > 0 ? $"السادة/ {Sensitive(supplier)} المحترمين،" : "السادة المحترمين،")
            : (supplier.Length > 0 ? $"Dear {Sensitive(supplier)}," : "Dear Sir/Madam,");
        // Strips any run of leading titles so the name is not titled twice. "Eng." or "Engineer"
        // must be followed by a dot, whitespace or the end, so "Eng. Engineer A" becomes "A" while
        // a name beginning "England" is kept.
        var signer = Regex.Replace(engineer, @"^(?:(?:Eng(?:ineer)?(?:\.\s*|\s+|$)|المهندس(?:ة)?(?:\s*/?\s*|$)|م\.\s*))+", "", RegexOptions.IgnoreCase).Trim();
        // A template not in Templates gives -1, which every index switch below treats as the
        // standard template.
        var index = Array.IndexOf(Templates, template);
        // With a signer, the intro names them and optionally the company. With only a company, it
        // uses company-only wording. With neither, it is empty and body1 starts at the scope
        // phrase.
        var intro = ar ? signer.Length > 0 ? $"معكم المهندس {Sensitive(signer)}" + (company.Length > 0 ? $" من شركة {Sensitive(company)}" : "") : company.Length > 0 ? $"نتواصل معكم من شركة {Sensitive(company)}" : "" : signer.Length > 0 ? $"My name is Eng. {Sensitive(signer)}" + (company.Length > 0 ? $" from {Sensitive(company)}" : "") : company.Length > 0 ? $"We are contacting you from {Sensitive(company)}" : "";
        var mepScope = ar ? index switch
        {
            1 => "نعمل حاليًا على تسعير أعمال الكهروميكانيكا (MEP)",
            2 => "نعمل حاليًا على دراسة التكلفة التقديرية لأعمال الكهروميكانيكا (MEP)",
            _ => "نعمل حاليًا على إعداد تسعير أعمال الكهروميكانيكا (MEP)"
        } : index switch
        {
            1 => "we are currently preparing the MEP cost estimate",
            2 => "we are currently conducting a preliminary cost assessment for the Mechanical, Electrical, and Plumbing (MEP) works",
            _ => "we are currently preparing the Mechanical, Electrical, and Plumbing (MEP) cost estimate"
        };
        // When there is no intro, English capitalises the first letter because the scope phrase
        // opens the sentence. For example, an empty intro and the project "Tower" give "We are
        // currently preparing the ... cost estimate for Tower."
        var body1 = (intro.Length > 0 ? intro + (ar ? "، و" : ", and ") : "")
            + (intro.Length > 0 || ar ? mepScope : (char.ToUpperInvariant(mepScope[0]) + mepScope[1..]))
            + (project.Length > 0 ? (ar ? " لمشروع " : index == 2 ? " of " : " for ") + Sensitive(project) : "") + ".";
        // Follow-up (3) and revised (4) open with their own reference sentence instead of body1,
        // and that sentence carries the project name itself.
        var paragraphs = ar ? index switch
        {
            1 => new[] { body1, "نظرًا لضيق الوقت وارتباطنا بموعد تسليم التسعير، برجاء التكرم بموافاتنا بعرض أسعاركم للبنود الموضحة في شيت الـ RFQ المرفق في أقرب وقت ممكن.", "كما نرجو تأكيد الموعد المتوقع لإرسال عرض الأسعار، مع توضيح مدة التوريد وصلاحية العرض.", "شاكرين لكم سرعة تعاونكم واستجابتكم." },
            2 => new[] { body1, "برجاء موافاتنا بأسعاركم التقديرية للبنود الموضحة في شيت الـ RFQ المرفق، وذلك للاستعانة بها في إعداد الدراسة المالية الأولية للمشروع.", "ويرجى توضيح أي افتراضات أو ملاحظات فنية تم الاستناد إليها في تحديد الأسعار.", "شاكرين لكم تعاونكم." },
            3 => new[] { $"بالإشارة إلى طلب عرض الأسعار المرسل إليكم سابقًا" + (project.Length > 0 ? $" بخصوص مشروع {Sensitive(project)}" : "") + "، نرجو التكرم بموافاتنا بموقف عرض الأسعار الخاص بالبنود الموضحة في شيت الـ RFQ المرسل سابقًا.", "كما نرجو إفادتنا بالموعد المتوقع لاستلام العرض، وفي حال وجود أي استفسارات أو حاجة إلى توضيحات فنية، يرجى التواصل معنا.", "شاكرين لكم تعاونكم." },
            4 => new[] { $"بالإشارة إلى طلب عرض الأسعار السابق" + (project.Length > 0 ? $" الخاص بمشروع {Sensitive(project)}" : "") + "، نرفق لسيادتكم النسخة المحدثة من شيت الـ RFQ بعد إجراء بعض التعديلات على البنود المطلوبة.", "برجاء التكرم بمراجعة المرفق الجديد وموافاتنا بعرض أسعاركم المحدث وفقًا للبنود الواردة به، مع توضيح أي تغييرات في الأسعار أو مدة التوريد إن وجدت.", "ويرجى اعتماد النسخة المحدثة بدلًا من النسخة السابقة.", "شاكرين لكم تعاونكم." },
            _ => new[] { body1, "برجاء موافاتنا بعرض أسعاركم للبنود الموضحة في شيت الـ RFQ المرفق بهذا البريد، مع توضيح مدة التوريد وصلاحية العرض، وأي ملاحظات أو استثناءات فنية إن وجدت.", "شاكرين لكم حسن تعاونكم." }
        } : index switch {
            1 => new[] { body1, "Due to our upcoming estimation submission deadline, we kindly request your quotation for the items listed in the attached RFQ sheet at your earliest convenience.", "Please also confirm the expected date of submission of your quotation, including the delivery lead time and quotation validity.", "Your prompt response and cooperation would be greatly appreciated." },
            2 => new[] { body1, "Kindly provide your budgetary prices for the items listed in the attached RFQ sheet to support our preliminary project cost estimation.", "Please indicate any technical assumptions or remarks considered in determining the proposed prices.", "Thank you for your cooperation." },
            3 => new[] { "With reference to our previously submitted RFQ" + (project.Length > 0 ? $" for {Sensitive(project)}" : "") + ", we would appreciate an update regarding the status of your quotation for the items included in the RFQ sheet previously shared with you.", "Kindly advise on the expected quotation submission date. Should you require any additional information or technical clarification, please feel free to contact us.", "Thank you for your cooperation." },
            4 => new[] { "With reference to our previous RFQ" + (project.Length > 0 ? $" for {Sensitive(project)}" : "") + ", please find attached the revised RFQ sheet reflecting the latest modifications to the requested items.", "Kindly review the updated attachment and provide your revised quotation accordingly, indicating any changes in pricing or delivery lead time, if applicable.", "Please consider this updated RFQ sheet as superseding the previously issued version.", "Thank you for your cooperation." },
            _ => new[] { body1, "Kindly provide your quotation for the items listed in the RFQ sheet attached to this email, indicating the delivery lead time, quotation validity, and any technical remarks or exceptions, if applicable.", "Thank you for your cooperation." }
        };
        // The closing phrase here must stay identical to the text FindClosing searches for. An
        // empty signer or company still emits an empty paragraph. The trailing empty section is
        // the slot the generated schedule later fills.
        var html = $"<div dir=\"{(ar ? "rtl" : "ltr")}\">" + Paragraph(greeting) + Paragraph(ar ? "تحية طيبة وبعد،" : "Greetings,") + string.Concat(paragraphs.Select(Paragraph)) + Paragraph(ar ? "وتفضلوا بقبول فائق الاحترام،" : "Best regards,") + Paragraph(signer.Length > 0 ? (ar ? "" : "Eng. ") + Sensitive(signer) : "") + Paragraph(company.Length > 0 ? Sensitive(company) : "") + "<section data-rfq-engineering=\"1\"></section></div>";
        var subject = ar ? index switch { 1 => "عاجل – طلب عرض أسعار", 2 => "طلب أسعار تقديرية", 3 => "متابعة طلب عرض أسعار", 4 => "طلب عرض أسعار معدل", _ => "طلب عرض أسعار" } : index switch { 1 => "Urgent RFQ", 2 => "Budgetary Price Request", 3 => "Follow-up on RFQ", 4 => "Revised RFQ", _ => "Request for Quotation" };
        // The subject is plain text, so it uses the cleaned project directly rather than a marker.
        if (project.Length > 0) subject += (ar ? " – مشروع " : " – ") + project;
        return new RfqEmailTemplateContent(subject, RfqGeneratedContent.Plain(html), html);

        string Paragraph(string text)
        {
            // Split with a capturing group keeps each marker as an odd-indexed part, so "Dear
            // ‹0›," becomes ["Dear ", "‹0›", ","]. Even parts are fixed wording, with standalone
            // RFQ and MEP wrapped left-to-right. Odd parts drop both delimiter characters, parse
            // the position and emit the stored value in a span whose direction
            // RfqScheduleHtml.Direction chooses.
            var body = string.Concat(Regex.Split(text, @"(\uE000[0-9]+\uE001)").Select((part, i) => i % 2 == 0
                ? Regex.Replace(RfqScheduleHtml.Text(part), @"\b(RFQ|MEP)\b", "<span dir=\"ltr\">$1</span>")
                : (fields[int.Parse(part[1..^1], CultureInfo.InvariantCulture)] is var value
                    ? $"<span dir=\"{RfqScheduleHtml.Direction(value)}\" style=\"unicode-bidi:isolate\">{RfqScheduleHtml.Text(value)}</span>"
                    : "")));
            return $"<p dir=\"{(ar ? "rtl" : "ltr")}\" align=\"{(ar ? "right" : "left")}\" style=\"margin:0 0 8px 0\">" + body + "</p>";
        }
    }

    static string Clean(string text)
    {
        // Removes {{...}} placeholders and bracketed placeholder labels in either language,
        // including empty brackets like "[ ]", and turns line breaks into spaces. Other bracketed
        // text stays.
        var value = Regex.Replace(text ?? "", @"\{\{.*?\}\}|\[\s*(?:Engineer(?: Full)? Name|Company Name|Project Name|Supplier Name|اسم\s+(?:المهندس|الشركة|المشروع|المورد))?\s*\]", "", RegexOptions.IgnoreCase).Replace("\r", " ").Replace("\n", " ").Trim();
        // A literal "null" or "undefined", in any case, counts as no value.
        return value.Equals("null", StringComparison.OrdinalIgnoreCase) || value.Equals("undefined", StringComparison.OrdinalIgnoreCase) ? "" : value;
    }

    /// <summary>Replaces the generated schedule with an empty container.</summary>
    public static string OutsideSchedule(string html)
    {
        try
        {
            // The synthetic root lets fragments with several top-level nodes parse, and preserving
            // whitespace keeps the serialised result comparable with other outputs of this method.
            var root = XElement.Parse("<root>" + html + "</root>", LoadOptions.PreserveWhitespace);
            RfqGeneratedContent.Find(root)?.ReplaceWith(new XElement("section"));
            // Only the root's children are serialised, so the synthetic wrapper never reaches the
            // result.
            return string.Concat(root.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException) { return html; }
    }

    /// <summary>
    /// Without a baseline, only the ManuallyEdited flag counts. Otherwise a subject change, or a
    /// body change outside the generated section, counts as manual, while schedule-only changes do
    /// not.
    /// </summary>
    public static bool HasManualComposition(RfqEmailDraft draft) => draft.TemplateHtmlBaseline.Length == 0 ? draft.ManuallyEdited
        : draft.Subject != draft.TemplateSubjectBaseline || OutsideSchedule(draft.BodyHtml) != OutsideSchedule(draft.TemplateHtmlBaseline);

    internal static XElement ParseSignatureRoot(string html) => XElement.Parse("<root>" + html + "</root>", LoadOptions.PreserveWhitespace);

    /// <summary>
    /// Returns the last paragraph outside any section whose text ends with either closing phrase,
    /// or null when the draft has none.
    /// </summary>
    internal static XElement? FindClosing(XElement root) => root.Descendants("p").LastOrDefault(p => p.Ancestors("section").Any() == false && (p.Value.TrimEnd().EndsWith("Best regards,", StringComparison.Ordinal) || p.Value.TrimEnd().EndsWith("وتفضلوا بقبول فائق الاحترام،", StringComparison.Ordinal)));

    /// <summary>
    /// Gives the closing's following siblings, such as signer and company lines, excluding the
    /// generated slot. A null closing gives an empty array.
    /// </summary>
    internal static XElement[] TrailingElements(XElement? closing) => closing?.ElementsAfterSelf().Where(e => (string?)e.Attribute("data-rfq-engineering") != "1").ToArray() ?? [];

    public static string PreserveSignature(string current, string baseline, string next)
    {
        try
        {
            var draft = ParseSignatureRoot(current); var old = ParseSignatureRoot(baseline); var incoming = ParseSignatureRoot(next);
            // The baseline's trailing elements are what the old template generated, so anything
            // else after the draft's closing was added by the user.
            var expected = TrailingElements(FindClosing(old));
            // Only extra non-generated nodes are user-added content worth carrying forward.
            var added = TrailingElements(FindClosing(draft)).Where(e => !expected.Any(b => XNode.DeepEquals(e, b))).ToArray();
            // Nothing is carried over when the user added nothing, or when the incoming template
            // has no recognisable closing.
            if (added.Length == 0 || FindClosing(incoming) is not { } closing) return next;
            // The new template's own signature is kept and the user's additions follow it.
            var last = TrailingElements(closing).LastOrDefault() ?? closing;
            // Copies are inserted. Because the generated slot is never a trailing element, the
            // additions land before it in Compose output.
            last.AddAfterSelf(added.Select(e => new XElement(e)));
            return string.Concat(incoming.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException) { return next; }
    }

    /// <summary>Removes the generated schedule while preserving a valid empty generated slot.</summary>
    public static bool KeepItemsInAttachment(RfqEmailDraft draft)
    {
        // Only a draft from a known template, without a content conflict and with generated
        // content, qualifies.
        if (Find(draft.TemplateId) == null || draft.GeneratedContentConflict || !draft.HasGeneratedEngineering) return false;
        var section = RfqGeneratedContent.Extract(draft.BodyHtml);
        // The section in the body must be non-empty, identical to the recorded
        // GeneratedSectionHtml (so not hand-edited) and contain visible text.
        if (section.Length == 0 || section != draft.GeneratedSectionHtml || RfqGeneratedContent.Plain(section).Length == 0) return false;
        // Reviewed is saved before Replace and restored after it, so this change leaves the
        // draft's review state as it was.
        var reviewed = draft.Reviewed;
        if (!RfqGeneratedContent.Replace(draft, "<section data-rfq-engineering=\"1\"></section>")) return false;
        draft.Reviewed = reviewed;
        if (draft.TemplateHtmlBaseline.Length > 0) try
        {
            // The baseline's generated section is set to the draft's GeneratedSectionHtml as it
            // stands after Replace, and the plain baseline is recomputed from it. A parse failure
            // leaves the baselines untouched, yet true is still returned because the body was
            // already changed.
            var root = XElement.Parse("<root>" + draft.TemplateHtmlBaseline + "</root>", LoadOptions.PreserveWhitespace);
            RfqGeneratedContent.Find(root)?.ReplaceWith(XElement.Parse(draft.GeneratedSectionHtml));
            draft.TemplateHtmlBaseline = string.Concat(root.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
            draft.TemplateBodyBaseline = RfqGeneratedContent.Plain(draft.TemplateHtmlBaseline);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException)
        {
        }
        return true;
    }

    /// <summary>Replaces each unedited paragraph with its counterpart from the new template.</summary>
    public static string RefreshUneditedParagraphs(string current, string baseline, string next)
    {
        try
        {
            var draft = ParseParagraphRoot(current); var old = ParseParagraphRoot(baseline); var incoming = ParseParagraphRoot(next);
            var oldParagraphs = old.Descendants("p").Where(p => !p.Ancestors("section").Any()).ToArray();
            var newParagraphs = incoming.Descendants("p").Where(p => !p.Ancestors("section").Any()).ToArray();
            // Old and new paragraphs are paired by position, so when their counts differ nothing
            // is refreshed.
            if (oldParagraphs.Length != newParagraphs.Length) return current;
            for (var i = 0; i < oldParagraphs.Length; ++i)
            {
                // A paragraph is refreshed only when exactly one draft paragraph equals its
                // baseline. With no signer and no company, the two identical empty paragraphs give
                // two matches each, so neither is replaced.
                var matches = draft.Descendants("p")
                    .Where(p => !p.Ancestors("section").Any() && XNode.DeepEquals(p, oldParagraphs[i])).ToArray();
                if (matches.Length == 1) matches[0].ReplaceWith(new XElement(newParagraphs[i]));
            }
            return string.Concat(draft.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException) { return current; }
    }

    internal static XElement ParseParagraphRoot(string html) => XElement.Parse("<root>" + html + "</root>", LoadOptions.PreserveWhitespace);

    /// <summary>Re-renders the heading, column headers and scope labels in the active language.</summary>
    public static string TranslateSchedule(string sectionHtml, string language)
    {
        if (sectionHtml.Length == 0) return sectionHtml;
        try
        {
            // Parsed without a wrapper, so sectionHtml must be a single element.
            var root = XElement.Parse(sectionHtml, LoadOptions.PreserveWhitespace);
            var ar = language == "ar";
            var dir = ar ? "rtl" : "ltr"; var align = ar ? "right" : "left";
            var map = new[]
            {
                ("Schedule of Requested Items", "البنود المطلوب تسعيرها"), ("Description", "الوصف"),
                ("Quantity", "الكمية"), ("Unit", "الوحدة"), ("Requested Scope", "نطاق الأعمال المطلوب"), (RfqGeneratedContent.AttachmentSentence("en"), RfqGeneratedContent.AttachmentSentence("ar")),
                ("Supply only", "توريد فقط"), ("Supply & install", "توريد وتركيب"),
                ("Installation only", "تركيب فقط"), ("Owner supplied", "توريد المالك"), ("By others", "بمعرفة الغير")
            };
            // Text inside tbody, meaning the item rows, is never translated. A label matches after
            // trimming and dropping trailing dots or colons, and only the label itself is
            // replaced, so "Quantity:" becomes "الكمية:".
            foreach (var text in root.DescendantNodes().OfType<XText>().Where(t => !t.Ancestors("tbody").Any()))
                foreach (var (en, arabic) in map)
                    if (text.Value.Trim().TrimEnd('.', ':') == (ar ? en : arabic))
                        text.Value = text.Value.Replace(ar ? en : arabic, ar ? arabic : en, StringComparison.Ordinal);
            // Direction is reset outside tbody only, while align below is reset everywhere,
            // including the item rows.
            foreach (var element in root.Descendants().Where(e => e.Attribute("dir") != null && !e.Ancestors("tbody").Any()))
                element.SetAttributeValue("dir", dir);
            foreach (var element in root.Descendants().Where(e =>
                     (string?)e.Attribute("align") is "left" or "right"))
                element.SetAttributeValue("align", align);
            return root.ToString(SaveOptions.DisableFormatting);
        }
        catch (System.Xml.XmlException) { return sectionHtml; }
    }
}
