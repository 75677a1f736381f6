/*
 * Classifies a tender row as Excluded, Review or Active from its cell texts, its scope and any
 * status-column values. English and Arabic patterns are used. An exclusion match wins at once;
 * ambiguous wording or a non-active status only flags the row for review.
 */
using System.Text.RegularExpressions;
namespace RenriRio.Core.UseCases;

public sealed record TenderRowDecision(TenderRowDisposition Disposition,string Reason);

public static class TenderRowEligibility
{
 /// <summary>
 /// The pattern is anchored at the start and allows a prefix such as "status:". Each keyword must
 /// end the text or be followed by a separator. So "Status: obsolete items" matches, but "cancelled
 /// by client" does not.
 /// </summary>
 static readonly Regex Excluded=new(@"^(?:(?:item|row|scope|status|revision)\s*[:\-]\s*)?(?:(?:cancelled|canceled|obsolete|superseded|historical|excluded|omitted|deleted)(?:\s+(?:items?|boq|scope|rates?|revision))?(?=\s*$|\s*[:\-–—])|(?:reference[\s-]+only|for\s+reference\s+only|do\s+not\s+price|excluded\s+from\s+(?:tender|scope|pricing)|not\s+(?:in|part\s+of)\s+(?:the\s+)?(?:tender|scope))\b)|^(?:ملغى|ملغي|ملغاة|مستبعد|للمرجع\s+فقط|مرجع\s+فقط|خارج\s+نطاق\s+(?:المناقصة|الاعمال|الأعمال))(?=\s*$|\s*[:\-])",RegexOptions.Compiled|RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 /// <summary>
 /// Must match the whole trimmed text: "old items" matches, but "old pipe" does not.
 /// </summary>
 static readonly Regex Ambiguous=new(@"^(?:old|previous|archived?|inactive|scope\s+unclear|unconfirmed)(?:\s+(?:items?|boq|revision|scope|rates?))?\s*$|^(?:قديم|سابقة|غير\s+مؤكد)\s*$",RegexOptions.Compiled|RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 static readonly HashSet<string>StatusHeaders=new(StringComparer.OrdinalIgnoreCase){"status","item status","tender status","scope status","inclusion status","الحالة","حالة","حالة البند","حالة النطاق"};
 static readonly HashSet<string>ActiveStatuses=new(StringComparer.OrdinalIgnoreCase){"active","current","included","in scope","for pricing","issued for tender","approved","new","مشمول","ساري","معتمد"};
 /// <summary>
 /// Strips a trailing ASCII or full-width colon, so "Status:" counts as a header.
 /// </summary>
 public static bool IsStatusHeader(string value)=>StatusHeaders.Contains(value.Trim().TrimEnd(':','：'));
 public static TenderRowDecision Evaluate(IEnumerable<string>values,string scope="",IEnumerable<string>?explicitStatuses=null)
 {var review=false;foreach(var value in values.Append(scope)){var text=value.Trim();if(text.Length==0)continue;if(Excluded.IsMatch(text))return new(TenderRowDisposition.Excluded,$"Explicit cancelled/obsolete/reference-only tender status: {text}");review|=Ambiguous.IsMatch(text);}
 // Any non-blank status outside the active set forces review. A null or empty list adds nothing.
 review|=explicitStatuses is not null&&explicitStatuses.Any(value=>!string.IsNullOrWhiteSpace(value)&&!ActiveStatuses.Contains(value.Trim()));
 return review?new(TenderRowDisposition.Review,"Tender applicability is ambiguous; engineer review is required."):new(TenderRowDisposition.Active,"");}
}
