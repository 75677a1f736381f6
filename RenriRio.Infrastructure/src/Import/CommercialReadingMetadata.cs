/*
 * Pulls commercial metadata out of page text with regular expressions. TextFor rebuilds a page's
 * rows from word positions and appends the raw text, giving one string that the other methods can
 * search. PurchaseOrderFields maps labelled lines to named fields and turns amounts into invariant
 * decimals. Enrich fills only the empty brand, supplier, currency and issue-date slots of a
 * profile.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

public static class CommercialReadingMetadata
{
    internal static string TextFor(DocumentPageLayout page)
    {
        // Words whose CenterY divided by 5 rounds to the same key share a row. For example, 11 and
        // 12 both give key 2. Rows run in ascending key order, and words within a row run from
        // left to right.
        var lines = page.Words.GroupBy(w => Math.Round(w.Bounds.CenterY / 5)).OrderBy(g => g.Key).Select(g => string.Join(" ", g.OrderBy(w => w.Bounds.Left).Select(w => w.Text)));
        // The raw text is appended, so a pattern can match either the rebuilt rows or the original
        // extraction.
        return string.Join("\n", lines) + "\n" + page.RawText;
    }

    public static IReadOnlyDictionary<string, string> PurchaseOrderFields(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Add("PoNumber", "PO(?:\\s*(?:No\\.?|Number))?|Purchase Order(?:\\s*(?:No\\.?|Number))?|رقم أمر الشراء");
        Add("Project", "Project(?:\\s*(?:Name|Reference))?|Reference|المشروع|مرجع المشروع");
        Add("Subtotal", "Sub\\s*total|Net Total|الإجمالي قبل الضريبة", true);
        Add("VatValue", "VAT(?:\\s*(?:Amount|Value))?|Tax Amount|قيمة الضريبة", true);
        Add("TotalValue", "Grand Total|Total(?:\\s*(?:Amount|Value))?|الإجمالي شامل الضريبة", true);
        return result;
        void Add(string key,string label,bool numeric=false)
        {
            // The label must start a line and be followed by a colon, a fullwidth colon or '#'.
            // Because of this, a "Subtotal:" line never fills TotalValue.
            var match=Regex.Match(text,"(?im)^\\s*(?:"+label+")\\s*[:：#]\\s*([^\\r\\n]{1,100})$");
            if(!match.Success)return;var value=match.Groups[1].Value.Trim();
            // An amount that fails to parse leaves the key absent instead of storing the raw text.
            if(numeric){var n=CostTechnicalNormalizer.ParseDecimal(value);if(!n.HasValue)return;value=n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);}
            result[key]=value;
        }
    }

    internal static CommercialDocumentProfile Enrich(CommercialDocumentProfile profile, string file, string text)
    {
        var vendors=new[]{"Geberit","Schell","Duravit","Carrier","Midea","Raktherm","KGI","HERZ","Schneider","Bavaria"};
        // The file name is searched first. The text is searched only when the file name names no
        // vendor.
        var fileMatches=vendors.Where(b=>Regex.IsMatch(file,"\\b"+Regex.Escape(b)+"\\b",RegexOptions.IgnoreCase)).ToArray();
        if(fileMatches.Length==0) fileMatches=vendors.Where(b=>Regex.IsMatch(text,"\\b"+Regex.Escape(b)+"\\b",RegexOptions.IgnoreCase)).ToArray();
        // An ambiguous match of two or more vendors leaves Brand empty.
        if(profile.Brand.Length==0&&fileMatches.Length==1)profile=profile with{Brand=fileMatches[0]};
        // The precedence is an explicit Supplier/Vendor label, then NOOR in the file name or text,
        // then Duravit Egypt in the text.
        if(profile.Supplier.Length==0){var explicitSupplier=Regex.Match(text,@"(?im)(?:Supplier|Vendor)\s*[:：]\s*([^\r\n]{4,90})");if(explicitSupplier.Success)profile=profile with{Supplier=explicitSupplier.Groups[1].Value.Trim()};else if(Regex.IsMatch(file+" "+text,"(?i)NOOR\\s+Electromechanical"))profile=profile with{Supplier="NOOR Electromechanical"};else if(Regex.IsMatch(text,"(?i)Duravit\\s+Egypt|Egypt\\s+Duravit"))profile=profile with{Supplier="Duravit Egypt"};}
        if(profile.Currency.Length==0&&Regex.IsMatch(text,"(?i)\\bEGP\\b|Egyptian\\s+Pounds|\\bL\\.?E\\.?(?:\\s|$)|جنيه\\s+مصري|مصري\\s+جنيه"))profile=profile with{Currency="EGP"};
        // Only the first date-like match is tried. If it fails to parse, IssueDate stays null.
        if(profile.IssueDate==null){var date=Regex.Match(text,@"(?im)(?:PO Date|Order Date|Invoice Date|Issue Date|Date)\s*[:：]?\s*(\d{1,4}[/.-]\d{1,2}[/.-]\d{1,4})");if(date.Success){var parsed=CostTechnicalNormalizer.ParseDate(date.Groups[1].Value);if(parsed.HasValue)profile=profile with{IssueDate=parsed.Value};}}
        return profile;
    }
}
