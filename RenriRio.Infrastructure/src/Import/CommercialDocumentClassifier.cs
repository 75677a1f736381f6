/*
 * Sorts an imported commercial file into one category by matching regular expressions against its
 * normalized file name, its normalized text, or both joined by a space. The rules run in a fixed
 * order and the first match wins, so a name with both "financial offer" and "quotation" becomes
 * FinancialOffer. Files that match no rule fall back on their extension.
 */
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;

namespace RenriRio.Infrastructure.Import;

public static class CommercialDocumentClassifier
{
    public static CommercialFileCategory Classify(string filename, string text, string extension)
    {
        string name = TextNormalizer.Normalize(filename.Normalize(NormalizationForm.FormC));
        string body = TextNormalizer.Normalize(text.Normalize(NormalizationForm.FormC));
        string all = name + " " + body;
        // Because && binds tighter than ||, a supplier or contractor database name is enough on
        // its own; the contact-person body pattern counts only when the body also lacks any
        // unit-price marker.
        if (Regex.IsMatch(name, "supplier.*(?:data\\s*base|database|directory)|contractor.*data\\s*base") || Regex.IsMatch(body, "contact person.*(?:telephone|email)") && !Regex.IsMatch(body, "unit price|u/p|سعر الوحده"))
        {
            return CommercialFileCategory.SupplierDatabase;
        }
        if (Regex.IsMatch(name, "handbook|engineering manual|دليل هندسي"))
        {
            return CommercialFileCategory.EngineeringHandbook;
        }
        if (Regex.IsMatch(all, "financial offer|عرض مالي"))
        {
            return CommercialFileCategory.FinancialOffer;
        }
        if (Regex.IsMatch(all, "quotation|عرض سعر|عرض اسعار|عرض أسعار"))
        {
            return CommercialFileCategory.SupplierQuotation;
        }
        if (Regex.IsMatch(name, "technical.*catalog|tds.*catalog"))
        {
            return CommercialFileCategory.TechnicalCatalogue;
        }
        // This is tested after quotation and technical catalogue, so those names win. The
        // standalone Arabic alternative matches anywhere in name or body.
        if (Regex.IsMatch(all, "price\\s*list|list\\s*price|قائمه.*اسعار|قائمة.*اسعار|اسعار.*قائمه|أسعار|\\bu/p\\b") || Regex.IsMatch(name, "\\bpl\\b|p[.]l"))
        {
            return CommercialFileCategory.PriceList;
        }
        if (Regex.IsMatch(name, "catalog|products guide|كتالوج"))
        {
            return CommercialFileCategory.ProductCatalogue;
        }
        if (Regex.IsMatch(all, "specification|technical submittal|مواصفات"))
        {
            return CommercialFileCategory.TechnicalDocument;
        }
        // The extension must equal one of these literal lowercase values, including the dot, to
        // count as an image.
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp" ? CommercialFileCategory.ImageAttachment : CommercialFileCategory.NeedsReview;
    }
}
