/*
 * Seeds a template collection with five default RFQ email templates, but only when it is
 * completely empty. Each subject and body is written in terms of double-brace placeholders. Four
 * of the bodies share the standard request text, each with its own optional notice, while the
 * follow-up template has its own short body.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

public static class RfqEmailTemplateDefaults
{
    public static void Ensure(ICollection<RfqEmailTemplate> templates)
    {
        // A single existing template, user-made or not, stops all seeding, so defaults are never
        // mixed with or added to custom templates.
        if (templates.Any())
        {
            return;
        }

        templates.Add(new() { Name = "Standard RFQ", Subject = "RFQ | {{ProjectName}} | {{Package}} | {{RFQReference}}", Body = Standard("") });
        templates.Add(new() { Name = "Urgent RFQ", Subject = "URGENT RFQ | {{ProjectName}} | {{RFQReference}}", Body = Standard("Kindly submit your quotation by {{SubmissionDeadline}}.\n\n") });
        templates.Add(new() { Name = "Budgetary Price Request", Subject = "Budgetary Price Request | {{ProjectName}} | {{Package}}", Body = Standard("This request is for budgetary pricing at this stage.\n\n") });
        templates.Add(new() { Name = "Follow-up", Subject = "Follow-up | {{RFQReference}} | {{ProjectName}}", Body = "Dear {{SupplierName}},\n\nThis is a follow-up regarding {{RFQReference}} for {{ProjectName}}. Kindly confirm receipt and expected quotation date.\n\nBest regards,\n{{EngineerName}}\n{{CompanyName}}" });
        templates.Add(new() { Name = "Revised RFQ", Subject = "Revised RFQ | {{RFQReference}} | {{ProjectName}}", Body = Standard("Please note that the attached RFQ is a revised issue. Kindly use this revision for your quotation.\n\n") });
    }

    /// <summary>
    /// The notice goes between the greeting and the standard request. It must end with its own
    /// blank line, as the callers' "\n\n" shows; an empty notice gives the plain standard body.
    /// </summary>
    private static string Standard(string notice) =>
        "Dear {{SupplierName}},\n\n" + notice + "Kindly provide your best technical and commercial quotation for the attached RFQ related to {{ProjectName}}.\n\nPlease include, where applicable:\n• Unit prices\n• Total prices\n• Brand / manufacturer\n• Country of origin\n• Delivery period\n• Payment terms\n• Quotation validity\n• Applicable taxes\n• Technical compliance / deviations\n\nPlease reference {{RFQReference}} in your quotation.\n\nBest regards,\n{{EngineerName}}\n{{JobTitle}}\n{{CompanyName}}\n{{Phone}}\n{{Email}}";
}
