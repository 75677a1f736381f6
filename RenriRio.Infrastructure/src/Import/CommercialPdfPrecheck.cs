/*
 * Decides whether a discovered PDF should be skipped as not being a price source, using English
 * and Arabic keyword patterns. The file name is checked first, and the first page's text is read
 * only when the name is inconclusive; an explicitly selected file needs stronger evidence before
 * it is skipped.
 */
using UglyToad.PdfPig;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Import;

/// <summary>Purpose gate for chosen PDF candidates, judged from the file name and the first page.</summary>
public static class CommercialPdfPrecheck
{
    public const string SkipReason = "SKIPPED_NOT_COMMERCIAL_PRICE_SOURCE";
    /// <summary>
    /// The short p.l form needs a separator or the start before it, and a separator, digit or end
    /// after it, so "PL_1" matches but "apple" does not.
    /// </summary>
    public static bool HasCommercialPurpose(string value) => Regex.IsMatch(value, @"price[\s_-]*list|quotation|commercial[\s_-]*offer|financial[\s_-]*offer|purchase[\s_-]*order|payment[\s_-]*order|invoice|(?:^|[\s_.-])p\.?l\.?(?:[\s_.-]|\d|$)|قائمة\s*أسعار|قائمه\s*اسعار|قائمة\s*اسعار|عرض\s*(?:سعر|أسعار|اسعار)|فاتورة|فاتوره|أمر\s*شراء", RegexOptions.IgnoreCase);
    public static bool StrongNonCommercialPurpose(string filename, string sample = "")
    {
        // A commercial word in the name outweighs technical words, so "catalog price list" is not
        // rejected.
        if (HasCommercialPurpose(filename)) return false;
        var technical = @"catalog(?:ue)?|brochure|data[\s_-]*sheet|technical[\s_-]*(?:data|document)|specification|installation[\s_-]*(?:manual|guide)|engineering[\s_-]*(?:manual|handbook)|handbook|(?:product|products|selection)[\s_-]*guide|كتالوج|مواصفات|دليل\s*(?:تركيب|فني)";
        if (Regex.IsMatch(filename, technical, RegexOptions.IgnoreCase)) return true;
        return !HasCommercialPurpose(sample) && Regex.IsMatch(sample, technical, RegexOptions.IgnoreCase);
    }
    public static Task<bool> SkipAsync(CommercialDiscoveredFile source, CancellationToken token) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        if (StrongNonCommercialPurpose(source.FileName)) return true;
        if (HasCommercialPurpose(source.FileName)) return false;
        string text;
        try
        {
            using var document = PdfDocument.Open(source.SourceFile);
            text = document.NumberOfPages > 0 ? document.GetPage(1).Text : "";
            // Only the first 12000 characters are matched.
            if (text.Length > 12000) text = text[..12000];
        }
        catch (OperationCanceledException) { throw; }
        // A user-selected PDF may be unreadable but still commercial; let the
        // later importer return its ordinary typed failure rather than skipping.
        catch { return !source.ExplicitlySelected; }
        token.ThrowIfCancellationRequested();
        // Unselected files are also skipped when page one has no commercial keyword.
        return StrongNonCommercialPurpose(source.FileName, text)
            || (!source.ExplicitlySelected && !HasCommercialPurpose(text));
    }, token);
}
