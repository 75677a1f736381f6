/*
 * Builds the marked HTML schedule section for an RFQ letter, places it between the opening and
 * closing paragraphs of a draft body, and later finds it again by parsing the body wrapped in a
 * synthetic root element. Initialize records the exact section markup and subject as baselines.
 * Reconcile carries the previous draft's user content forward and hands the new section to
 * SynchronizeSelection. SynchronizeSelection tries Replace, which succeeds only when the body
 * still holds the recorded markup unchanged, and otherwise inserts or overwrites under stricter
 * rules; if both fail, the draft is flagged as a conflict. Plain flattens markup to the text used
 * for Body and for comparisons, and Validate blocks sending on a conflict or on a section that no
 * longer matches.
 */
using System.Globalization;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// Generates, extracts and validates the locked RFQ engineering section.
/// </summary>
public static class RfqGeneratedContent
{
    /// <summary>
    /// Find uses SingleOrDefault, so a body holding two marked sections throws
    /// InvalidOperationException; every caller that parses a body catches that and treats it as a
    /// failure.
    /// </summary>
    public const string Marker = "data-rfq-engineering";
    /// <summary>
    /// Initialize stamps drafts with this value, and UpgradeLegacyPresentation rewrites only drafts
    /// stamped lower.
    /// </summary>
    public const int PresentationVersion = 4;

    /// <summary>
    /// Any language code other than this one gets English wording and left-to-right layout.
    /// </summary>
    private const string ArLanguage = "ar";

    // Letter body copy. Deliberately not read from a template file:
    // the wording and its layout belong to this product and must be
    // identical wherever a letter is drafted.

    /// <summary>Opening paragraph. Ends where the built schedule begins.</summary>
    public static string Prefix(string language) => language == ArLanguage
        ? "السادة / المحترمون،\n\nتحية طيبة وبعد،\n\nيرجى التكرم بموافاتنا بعرضكم الفني والمالي للبنود الموضحة أدناه."
        : "Dear Sir/Madam,\n\nWe kindly request your technical and commercial quotation for the items detailed below.";

    /// <summary>Closing paragraph. Begins after the built schedule.</summary>
    public static string Suffix(string language) => language == ArLanguage
        ? "يرجى أن يتضمن عرضكم أسعار الوحدات وبيانات الشركة المصنعة أو العلامة التجارية ومدة التوريد وشروط الدفع وصلاحية العرض، مع توضيح أي اختلافات فنية أو تجارية إن وجدت، حسب طبيعة البنود المطلوبة.\n\nوتفضلوا بقبول فائق الاحترام والتقدير،"
        : "Kindly submit your competitive offer, including applicable unit rates, manufacturer/brand details, delivery lead time, payment terms, quotation validity, and any technical or commercial deviations, where applicable.\n\nWe look forward to receiving your quotation.\n\nBest regards,";

    /// <summary>Trailing sender block: the creator, then the company, skipping blank parts.</summary>
    public static string Signature(RfqRecord record) =>
        string.Join("\n", new[] { record.CreatedBy, record.Company }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// SetAttachmentNotice matches the sentence in both languages, so switching language removes
    /// the old sentence instead of leaving a second one.
    /// </summary>
    public static string AttachmentSentence(string language) => language == "ar"
        ? "يرجى الرجوع إلى ملف طلب عرض السعر المرفق للاطلاع على التفاصيل."
        : "Please refer to the attached RFQ document for further details.";

    /// <summary>Display name for a procurement line. An edited scope name wins over the catalogue.</summary>
    public static string FamilyName(ProcurementScope scope, string language)
    {
        // The localized catalogue name is used only when the scope name still equals the English
        // catalogue name exactly. Any rename, or an id missing from the catalogue, returns
        // scope.Name unchanged.
        var family = DynamicFamilyCatalog.Default.ById(scope.FamilyId);
        return family is not null && scope.Name == family.Name.En ? family.Name.Display(language) : scope.Name;
    }

    /// <summary>
    /// Each item becomes one three-cell row: description, quantity and unit. With no items the
    /// result is a bare marked section with no heading, table or scope line.
    /// </summary>
    public static string Section(RfqRecord record, ProcurementScope scope, string language)
    {
        bool ar = language == ArLanguage;
        string html = ar ? "<p dir=\"rtl\" align=\"right\">" : "<p dir=\"ltr\" align=\"left\">";
        var parts = new List<string>();
        var rows = new List<string>();
        foreach (var item in record.Items)
        {
            // The precedence is the override, then the original description, then the export
            // description, and whitespace-only values are skipped. Unlike
            // RfqItemContent.Description, no other technical fields are appended here.
            string description = string.IsNullOrWhiteSpace(item.RfqDescriptionOverride)
                ? (string.IsNullOrWhiteSpace(item.OriginalDescription) ? item.ExportDescription : item.OriginalDescription)
                : item.RfqDescriptionOverride;
            var spec = item.Specification.Trim();
            // A non-empty specification is added on a second line only when the description
            // doesn't already contain it, compared case-insensitively. For example, "Gate valve
            // DN100" with spec "dn100" stays a single line.
            string cell = T(description) + (spec.Length > 0 && !description.Contains(spec, StringComparison.OrdinalIgnoreCase) ? "<br />" + T(spec) : "");
            // The invariant format has no grouping and drops trailing zeros, so 2.50 renders as
            // "2.5" and 1000 as "1000", whatever the machine culture.
            rows.Add("<tr>" + RfqScheduleHtml.Cell(cell, RfqScheduleHtml.Direction(description), ar ? "right" : "left")
                + RfqScheduleHtml.Cell(T(item.EffectiveRfqQuantity.ToString("0.################", CultureInfo.InvariantCulture)), "ltr", "center")
                + RfqScheduleHtml.Cell(T(item.Unit), RfqScheduleHtml.Direction(item.Unit), "center") + "</tr>");
        }
        if (record.Items.Count > 0)
        {
            parts.Add($"{html}<strong>{(ar ? "البنود المطلوب تسعيرها" : "Schedule of Requested Items")}</strong></p>");
            parts.Add(RfqScheduleHtml.OpenTable(ar) + "<thead><tr>" + string.Concat((ar ? new[] { "الوصف", "الكمية", "الوحدة" } : new[] { "Description", "Quantity", "Unit" })
                .Select((s, i) => RfqScheduleHtml.Cell(T(s), ar ? "rtl" : "ltr", i == 0 ? (ar ? "right" : "left") : "center", true))) + "</tr></thead><tbody>" + string.Concat(rows) + "</tbody></table>");
            // Arabic letters map the known English scope values to Arabic labels, and unknown
            // values pass through. TrimEnd then appending "." leaves exactly one final period:
            // "Supply only." and "Supply only" both render as "Supply only.".
            parts.Add($"{html}<strong>{T(ar ? "نطاق الأعمال المطلوب" : "Requested Scope")}:</strong> {T(ar ? SupplyScopeLabel(scope.SupplyScope) : scope.SupplyScope).TrimEnd('.')}.</p>");
        }
        return $"<section {Marker}=\"1\">" + string.Concat(parts) + "</section>";
    }

    private static string SupplyScopeLabel(string supplyScope) => supplyScope switch
    {
        "Supply only" => "توريد فقط",
        "Supply & install" => "توريد وتركيب",
        "Installation only" => "تركيب فقط",
        "Owner supplied" => "توريد المالك",
        "By others" => "بمعرفة الغير",
        _ => supplyScope
    };

    /// <summary>Finds the single generated section anywhere in the body.</summary>
    public static XElement? Find(XElement root) => root.Descendants("section").SingleOrDefault(e => (string?)e.Attribute(Marker) == "1");

    /// <summary>
    /// Returns "" when the HTML is not well-formed or holds more than one marked section, as well
    /// as when it holds none.
    /// </summary>
    public static string Extract(string html)
    {
        try { return Find(XElement.Parse("<root>" + html + "</root>"))?.ToString(SaveOptions.DisableFormatting) ?? ""; }
        catch (XmlException) { return ""; } catch (InvalidOperationException) { return ""; }
    }

    /// <summary>
    /// Text nodes are copied verbatim, br becomes a newline, cells end with a tab, rows with a
    /// newline, and paragraphs, tables, list items and headings with a blank line. Only trailing
    /// whitespace is trimmed. For example, "&lt;p&gt;A&lt;br /&gt;B&lt;/p&gt;" becomes "A\nB".
    /// Parse errors are not caught here.
    /// </summary>
    public static string Plain(string html)
    {
        string Read(XNode node)
        {
            if (node is XText text) return text.Value; if (node is not XElement e) return "";
            if (e.Name.LocalName == "br") return "\n"; string content = string.Concat(e.Nodes().Select(Read));
            return (e.Name.LocalName switch { "td" or "th" => content.TrimEnd() + "\t", "tr" => content.TrimEnd() + "\n",
                "li" or "h1" or "h2" or "p" or "table" => content + "\n\n", _ => content });
        }
        return string.Concat(XElement.Parse("<root>" + html + "</root>").Nodes().Select(Read)).TrimEnd();
    }

    /// <summary>
    /// The stored GeneratedSectionHtml is the exact string Replace later compares against the body.
    /// The body is rebuilt from the prefix, the section and the suffix, in that order, inside one
    /// direction div.
    /// </summary>
    public static void Initialize(RfqEmailDraft draft, string section, string prefix, string suffix)
    {
        string P(string text) => (draft.Language == ArLanguage ? "<p dir=\"rtl\" align=\"right\">" : "<p dir=\"ltr\" align=\"left\">") + RfqScheduleHtml.Text(text) + "</p>";
        draft.HasGeneratedEngineering = true; draft.GeneratedPresentationVersion = PresentationVersion;
        // The subject is snapshotted so Reconcile can tell whether the user changed it afterwards.
        draft.WorkspaceSourceItemIds = draft.GeneratedSourceItemIds.ToList(); draft.GeneratedSubjectBaseline = draft.Subject;
        draft.GeneratedSectionHtml = section; draft.GeneratedSectionText = Plain(section);
        // SynchronizeSelection appends a missing section to this top-level div, so the wrapper
        // keeps an inserted section inside the letter.
        draft.BodyHtml = "<div dir=\"" + (draft.Language == ArLanguage ? "rtl" : "ltr") + "\">" + P(prefix) + section + P(suffix) + "</div>";
        draft.Body = Plain(draft.BodyHtml);
    }

    public static void Reconcile(RfqEmailDraft next, RfqEmailDraft previous)
    {
        // The user's subject survives only when it differs from the generated baseline and there
        // is evidence of user or template involvement.
        if (previous.Subject != previous.GeneratedSubjectBaseline && (previous.GeneratedSubjectBaseline.Length > 0 || previous.ManuallyEdited || previous.TemplateId.HasValue)) next.Subject = previous.Subject;
        next.TemplateId = previous.TemplateId; next.TemplateSubjectBaseline = previous.TemplateSubjectBaseline; next.TemplateBodyBaseline = previous.TemplateBodyBaseline; next.TemplateHtmlBaseline = previous.TemplateHtmlBaseline;
        next.ManuallyEdited = previous.ManuallyEdited; next.EditedAtUtc = previous.EditedAtUtc;
        string nextSection = next.GeneratedSectionHtml;
        // When the previous draft had no generated section, no manual edits and no template, the
        // freshly initialized body of next is kept as-is.
        if (previous.GeneratedSectionHtml.Length == 0 && !previous.ManuallyEdited && !previous.TemplateId.HasValue) return;
        next.Body = previous.Body; next.BodyHtml = previous.BodyHtml; next.GeneratedSectionHtml = previous.GeneratedSectionHtml; next.GeneratedSectionText = previous.GeneratedSectionText;
        // The order of item ids is ignored. Markup-only differences don't count as a change
        // because both sections are compared as Plain text.
        bool sourceChanged = !next.GeneratedSourceItemIds.Order().SequenceEqual(previous.GeneratedSourceItemIds.Order()) || Plain(nextSection) != Plain(previous.GeneratedSectionHtml);
        if (SynchronizeSelection(next, nextSection, sourceChanged)) return;
        // The previous body stays in place, and the new section waits in
        // PendingGeneratedSectionHtml for the user to review.
        next.GeneratedContentConflict = true; next.PendingGeneratedSectionHtml = nextSection;
        next.Audit.Add(new QuotationAuditEntry { Action = "GENERATED_CONTENT_CONFLICT", Details = "User content retained. Review the updated engineering section before sending." });
    }

    public static bool Replace(RfqEmailDraft draft, string section)
    {
        // With no recorded section there is nothing to match, so the caller's fallback decides.
        if (draft.GeneratedSectionHtml.Length == 0) return false;
        try
        {
            // PreserveWhitespace keeps text around the section unchanged when the body is
            // serialized again.
            XElement root = XElement.Parse("<root>" + draft.BodyHtml + "</root>", LoadOptions.PreserveWhitespace);
            XElement? current = Find(root);
            // Any edit inside the section changes its serialization, so user changes are never
            // silently overwritten here.
            if (current is null || current.ToString(SaveOptions.DisableFormatting) != draft.GeneratedSectionHtml) return false;
            current.ReplaceWith(XElement.Parse(section));
            draft.BodyHtml = string.Concat(root.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
            // The recorded section is re-extracted from the newly serialized body, so the next
            // exact comparison matches the body's own serialization. Reviewed is cleared because
            // the letter content changed.
            draft.Body = Plain(draft.BodyHtml); draft.GeneratedSectionHtml = Extract(draft.BodyHtml); draft.GeneratedSectionText = Plain(section); draft.GeneratedContentConflict = false; draft.PendingGeneratedSectionHtml = "";
            draft.Reviewed = false; return true;
        }
        catch (XmlException) { return false; } catch (InvalidOperationException) { return false; }
    }

    public static bool SynchronizeSelection(RfqEmailDraft draft, string section, bool sourceChanged = true)
    {
        // When Replace fails, or a conflict is already flagged, the body is inspected directly.
        if (!draft.GeneratedContentConflict && Replace(draft, section)) return true;
        try
        {
            XElement root = XElement.Parse("<root>" + draft.BodyHtml + "</root>", LoadOptions.PreserveWhitespace);
            XElement? current = Find(root);
            if (current is null)
            {
                // A missing section whose recorded text was non-empty means the user deleted it,
                // so this returns false and the caller records a conflict.
                if (Plain(draft.GeneratedSectionHtml).Length != 0) return false;
                var insert = root.Element("div") ?? root;
                insert.Add(XElement.Parse(section));
            }
            else
            {
                // An edited section is overwritten only when its source changed, and the user's
                // version is kept in the audit log first.
                if (!sourceChanged) return false;
                draft.Audit.Add(new() { Action = "GENERATED_SECTION_PREVIOUS_REVISION", Details = current.ToString(SaveOptions.DisableFormatting) });
                current.ReplaceWith(XElement.Parse(section));
            }
            draft.BodyHtml = string.Concat(root.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
            draft.Body = Plain(draft.BodyHtml); draft.GeneratedSectionHtml = Extract(draft.BodyHtml); draft.GeneratedSectionText = Plain(section); draft.GeneratedContentConflict = false; draft.PendingGeneratedSectionHtml = "";
            draft.Reviewed = false; return true;
        }
        catch (Exception e) when (e is XmlException or InvalidOperationException) { return false; }
    }

    public static void UpgradeLegacyPresentation(RfqEmailDraft next, RfqEmailDraft previous, RfqRecord record)
    {
        // Upgrades run only for generated, non-template drafts stamped below the current version.
        if (previous.GeneratedPresentationVersion >= PresentationVersion || !previous.HasGeneratedEngineering || previous.TemplateId.HasValue) return;
        bool ar = previous.Language == ArLanguage;
        string recipient = string.IsNullOrWhiteSpace(previous.Recipient.VendorName) ? (ar ? "السادة / السيدات" : "Sir/Madam") : previous.Recipient.VendorName.Trim();
        string prefix = ar ? $"{recipient}،\n\nبرجاء تقديم عرض أسعار للبنود التالية لمشروع {record.Project}." : $"Dear {recipient},\n\nPlease provide your quotation for the following items for {record.Project}.";
        var requirements = SelectedItemsRFQEmailComposer.Requirements(record.ProcurementFamilyId, previous.Language);
        string suffix = ar ? $"يرجى تأكيد: {string.Join("، ", requirements)}.\nمرفق ملف طلب الأسعار الذي يحتوي على البنود المحددة. يرجى بيان أي استثناءات فنية أو تجارية.\n\nمع التحية،\n{record.CreatedBy}\n{record.Company}" : $"Please confirm: {string.Join(", ", requirements)}.\nPlease find attached the RFQ workbook containing the selected items. Please identify any technical or commercial deviations.\n\nBest regards,\n{record.CreatedBy}\n{record.Company}";
        // Versions 2 and 3 used fixed wording; older versions used the recipient and project form
        // built above. The old text is rebuilt here so it can be matched exactly.
        if (previous.GeneratedPresentationVersion is 2 or 3) { prefix = ar ? "السادة / السيدات،\n\nيرجى تقديم عرض أسعار للبنود التالية:" : "Dear Sir/Madam,\n\nPlease provide your quotation for the following items:"; suffix = ar ? "يرجى تضمين أسعار الوحدات ومدة التوريد وصلاحية العرض.\n\nمع التحية،" : "Please include unit prices, delivery time and quotation validity.\n\nBest regards,"; }
        try
        {
            XElement root = XElement.Parse("<root>" + next.BodyHtml + "</root>", LoadOptions.PreserveWhitespace);
            var replacements = new[] { (prefix, Prefix(next.Language)), (suffix, Suffix(next.Language) + (Signature(record).Length > 0 ? "\n" + Signature(record) : "")) };
            for (int i = 0; i < replacements.Length; i++)
            {
                var pair = replacements[i];
                // A paragraph qualifies only if it lies outside the section, contains nothing but
                // br elements, and its plain text equals the old wording.
                XElement[] paragraphs = root.Descendants("p").Where(p => !p.Ancestors("section").Any() && p.Descendants().All(e => e.Name.LocalName == "br") && Plain(p.ToString()) == pair.Item1.TrimEnd()).ToArray();
                // Zero or several matches leave the body untouched for that pair.
                if (paragraphs.Length != 1) continue;
                // Encoding before turning newlines into br tags keeps characters such as & or < in
                // names as text rather than markup.
                XElement replacement = XElement.Parse("<p>" + WebUtility.HtmlEncode(pair.Item2).Replace("\n", "<br />") + "</p>");
                paragraphs[0].ReplaceNodes(replacement.Nodes()); paragraphs[0].SetAttributeValue("dir", next.Language == ArLanguage ? "rtl" : "ltr"); paragraphs[0].SetAttributeValue("align", next.Language == ArLanguage ? "right" : "left");
            }
            // The version is stamped even when no paragraph matched. On a parse error nothing
            // changes and the draft keeps its old version.
            next.BodyHtml = string.Concat(root.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting))); next.Body = Plain(next.BodyHtml); next.GeneratedPresentationVersion = PresentationVersion;
        }
        catch (XmlException) { }
    }

    /// <summary>
    /// Returns the same placeholder markup, a marked section holding one empty paragraph, for every
    /// language.
    /// </summary>
    public static string Empty(string language) => $"<section {Marker}=\"1\"><p></p></section>";

    public static bool SetAttachmentNotice(RfqEmailDraft draft, bool attached)
    {
        // Works only on an unconflicted draft with a recorded generated section.
        if (!draft.HasGeneratedEngineering || draft.GeneratedContentConflict || draft.GeneratedSectionHtml.Length == 0) return false;
        try
        {
            var section = XElement.Parse(draft.GeneratedSectionHtml);
            var sentences = section.Elements("p").Where(p => Plain(p.ToString()) is var value && (value == AttachmentSentence("en") || value == AttachmentSentence(ArLanguage))).ToArray();
            // Returns false when the state already matches: exactly one sentence in the draft
            // language when attached, or none when not attached.
            if ((attached && sentences.Length == 1 && Plain(sentences[0].ToString()) == AttachmentSentence(draft.Language)) || (!attached && sentences.Length == 0)) return false;
            foreach (var sentence in sentences) sentence.Remove();
            // The sentence is added only when the section has a schedule table, that is, when
            // there were items.
            if (attached && section.Descendants("table").Any()) section.Add(new XElement("p", new XAttribute("dir", draft.Language == ArLanguage ? "rtl" : "ltr"), new XAttribute("align", draft.Language == ArLanguage ? "right" : "left"), AttachmentSentence(draft.Language)));
            string next = section.ToString(SaveOptions.DisableFormatting);
            // Replace clears Reviewed, and the flag is restored afterwards, so toggling the notice
            // doesn't demand a new review.
            bool reviewed = draft.Reviewed;
            bool changed = next != draft.GeneratedSectionHtml && Replace(draft, next);
            draft.Reviewed = reviewed;
            return changed;
        }
        catch (XmlException) { return false; }
    }

    public static void Validate(RfqEmailDraft draft)
    {
        if (draft.GeneratedContentConflict) throw new InvalidOperationException("Review the edited engineering section before sending. Manual content has been preserved.");
        if (!draft.HasGeneratedEngineering) return;
        // Sending needs at least one source item id and an exact string match between the body's
        // section and the recorded section.
        if (draft.GeneratedSourceItemIds.Count == 0 || Extract(draft.BodyHtml) != draft.GeneratedSectionHtml) throw new InvalidOperationException("The RFQ engineering section is empty or has changed. Review the current included items before sending.");
    }

    internal static string T(string value) => RfqScheduleHtml.Text(value);
}
