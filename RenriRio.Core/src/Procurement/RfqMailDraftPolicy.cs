using System.Net.Mail;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// The policy for the letter itself: who it is addressed to, what
/// it may say, and which words are the exchange language.
/// </summary>
public static class RfqMailDraftPolicy
{
    /// <summary>
    /// A recipient without a vendor id counts as manual even in vendor mode.
    /// </summary>
    public static bool IsManual(RfqEmailDraft draft) => draft.RecipientMode == RfqRecipientEntryMode.Manual || draft.Recipient.VendorId == Guid.Empty;

    public static string[] CompetingRecipients(RfqEmailDraft draft, RfqBatch batch, IEnumerable<VendorRecord> vendors)
    {
        var values = new[] { draft.Recipient.Email, draft.Cc, draft.Bcc };
        var recipients = values.Where(ValidRecipients).SelectMany(Addresses).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A single address cannot reach two competing suppliers.
        if (recipients.Count < 2) return [];

        var owners = new HashSet<Guid>();
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Match(Guid owner, string value)
        {
            // Fields holding any invalid address are ignored rather than partly matched.
            if (owner == Guid.Empty || !ValidRecipients(value)) return;
            foreach (var email in Addresses(value).Where(recipients.Contains)) { owners.Add(owner); matched.Add(email); }
        }
        foreach (var vendor in vendors)
            foreach (var contact in vendor.Contacts) Match(vendor.Id, contact.Email);
        // Addresses already used for other vendors in this batch also identify their owners.
        foreach (var email in batch.Emails.Where(e => !e.IsDeleted && !IsManual(e))) Match(email.Recipient.VendorId, email.Recipient.Email);
        // Flagged only when addresses belong to at least two different vendors.
        return owners.Count > 1 && matched.Count > 1 ? [.. matched] : [];
    }

    public static bool ValidRecipients(string value)
    {
        try { var addresses = Addresses(value); return addresses.Count > 0 && addresses.All(CountryAwareManufacturerVendorEngine.UsableEmail); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Appends a supplier address to a To/Cc/Bcc field unless it is already there.</summary>
    public static string AppendRecipient(string existing, string email)
    {
        if (!CountryAwareManufacturerVendorEngine.UsableEmail(email)) throw new InvalidOperationException("Invalid supplier email.");
        // The duplicate check compares the raw text of each entry, ignoring case.
        return existing.Split([',', ';', '\n'], StringSplitOptions.TrimEntries).Contains(email, StringComparer.OrdinalIgnoreCase)
            ? existing : existing.TrimEnd().Length == 0 ? email : existing.TrimEnd() + "; " + email;
    }

    public static IReadOnlyList<string> Addresses(string value)
    {
        var list = new List<string>();
        // Any unparsable entry fails the whole field; duplicates are dropped ignoring case.
        foreach (string piece in (value ?? string.Empty).Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            try { list.Add(new MailAddress(piece).Address); } catch (FormatException) { throw new InvalidOperationException("An email address in To, CC or BCC is invalid."); }
        return [.. list.Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    // ---- Template variants -----------------------------------------------

    /// <summary>
    /// The wording for one exchange language of a template.
    /// Reads the variants map first; a template saved before bilingual
    /// support carries its content in the top-level fields, which for the
    /// language there counts as the variant it was written in.
    /// </summary>
    public static RfqEmailTemplateContent? Content(RfqEmailTemplate template, string language)
    {
        if (template.Variants.TryGetValue(language, out var variant)) return variant;
        // A template saved before variants counts only for its own language; any other language
        // gets null.
        return string.Equals(template.Language, language, StringComparison.OrdinalIgnoreCase)
            ? new RfqEmailTemplateContent(template.Subject, template.Body, "") : null;
    }

    /// <summary>Fill the letter from a template, in the given language.</summary>
    public static void ApplyTemplate(RfqEmailDraft draft, Guid id, string language, RfqEmailTemplateContent content)
    {
        draft.TemplateId = id;
        draft.Language = language;
        draft.Subject = draft.TemplateSubjectBaseline = content.Subject;
        draft.Body = draft.TemplateBodyBaseline = content.Body;
        draft.BodyHtml = draft.TemplateHtmlBaseline = content.BodyHtml;
        draft.ManuallyEdited = false;
        if (draft.HasGeneratedEngineering && draft.GeneratedSectionHtml.Length > 0)
        {
            // With a generated section, the template body is cleaned and the section appended if
            // the template had none, and the baselines take the merged body so UntouchedTemplate
            // stays true.
            draft.BodyHtml = RfqSafeHtml.Clean(content.BodyHtml, content.Body, language);
            if (RfqGeneratedContent.Extract(draft.BodyHtml).Length == 0) draft.BodyHtml += draft.GeneratedSectionHtml;
            draft.Body = RfqGeneratedContent.Plain(draft.BodyHtml);
            draft.TemplateHtmlBaseline = draft.BodyHtml;
            draft.TemplateBodyBaseline = draft.Body;
        }
    }

    /// <summary>Store one language's wording on a template, on save.</summary>
    public static void SaveVariant(RfqEmailTemplate template, string language, RfqEmailTemplateContent content)
    {
        template.Variants[language] = content;
        // The top-level fields follow the last saved language so Content still works for that
        // language.
        template.Language = language;
        template.Subject = content.Subject;
        template.Body = content.Body;
    }

    public static bool UntouchedTemplate(RfqEmailDraft draft) => draft.TemplateId.HasValue && !draft.ManuallyEdited
        && draft.Subject == draft.TemplateSubjectBaseline && draft.Body == draft.TemplateBodyBaseline && draft.BodyHtml == draft.TemplateHtmlBaseline;
}
