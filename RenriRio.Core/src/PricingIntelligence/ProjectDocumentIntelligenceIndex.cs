/*
 * Builds and caches a parsed evidence record for a project document, and guesses a document's kind
 * from its title and opening text. Index turns the source, fingerprint, kind, target and Version
 * into one hash key, so each key is parsed once and later calls get the same record. Parse uses
 * the kind to decide whether scope rules and standards are extracted. Attach places a record into
 * a profile's document list.
 */
namespace RenriRio.Core.PricingIntelligence;
using System.Collections.Concurrent;

public sealed class ProjectDocumentIntelligenceIndex
{
 public const string Version = "A3";
 /// <summary>
 /// There is one Lazy per key, so concurrent callers with the same key share a single Parse run.
 /// </summary>
 private readonly ConcurrentDictionary<string, Lazy<IndexedProjectDocument>> cache=new(StringComparer.Ordinal);
 public static ProjectDocumentIntelligenceIndex Shared { get; } = new();
 public int CachedCount => cache.Count;
 public IndexedProjectDocument Index(string source,string fingerprint,string text,ProjectDocumentKind kind,ContextTarget target=null,CancellationToken token=default)
 {
  token.ThrowIfCancellationRequested();
  target ??= new ContextTarget(Domain.MepDiscipline.Unknown);
  // Version is part of the key, so changing it makes earlier entries unreachable instead of
  // reused.
  string key=GlobalMepPricingContextEngine.Hash((source,fingerprint,kind,target,Version));
  var lazy=cache.GetOrAdd(key,_=>new Lazy<IndexedProjectDocument>(()=>Parse(source,fingerprint,text,kind,target),LazyThreadSafetyMode.ExecutionAndPublication));
  IndexedProjectDocument result;
  try{result=lazy.Value;}
  catch{cache.TryRemove(KeyValuePair.Create(key,lazy));throw;}
  // Holds the cache near 2048 entries by dropping the first key in dictionary enumeration order,
  // which need not be the oldest entry.
  if(cache.Count>2048)cache.TryRemove(cache.Keys.First(),out _);
  // Parse does not take the token, so cancellation is seen only before the lookup and after the
  // result exists.
  token.ThrowIfCancellationRequested();
  return result;
 }
 private static IndexedProjectDocument Parse(string source,string hash,string text,ProjectDocumentKind kind,ContextTarget target)
 {
  // Unknown, Drawing, PriceList and Catalogue give no requirements or standards; Boq counts as
  // executable but is also skipped below.
  bool executable=kind is not (ProjectDocumentKind.Unknown or ProjectDocumentKind.Drawing or ProjectDocumentKind.PriceList or ProjectDocumentKind.Catalogue);
  var priority=kind switch{ProjectDocumentKind.ScopeMatrix=>EvidencePriority.ScopeMatrix,ProjectDocumentKind.Contract or ProjectDocumentKind.Subcontract=>EvidencePriority.Contract,ProjectDocumentKind.Clarification or ProjectDocumentKind.Addendum or ProjectDocumentKind.Instruction=>EvidencePriority.Instruction,ProjectDocumentKind.Boq=>EvidencePriority.GeneralNotes,_=>EvidencePriority.Specification};
  var evidence=new PricingEvidence(source,text,"",null,null,"","Indexed "+kind,priority,EvidenceConfidence.Explicit,KnowledgeStatus.ProjectSpecified,"1");
  // Clause rules found for the default unknown-discipline target drop from Explicit to Medium
  // confidence; terminology results keep their own.
  var contextual=executable&&kind!=ProjectDocumentKind.Boq?ScopeRuleProvider.Extract(text,target,evidence).Select(r=>target==new ContextTarget(Domain.MepDiscipline.Unknown)?r with{Evidence=r.Evidence with{Confidence=EvidenceConfidence.Medium}}:r).Concat(PricingTerminologyProvider.Detect(text,target,evidence)).ToArray():Array.Empty<ContextRequirement>();
  var standards=executable&&kind!=ProjectDocumentKind.Boq?MepStandardRegistry.Default.Detect(text,evidence,target):(IReadOnlyList<ProjectStandardSelection>)Array.Empty<ProjectStandardSelection>();
  return new IndexedProjectDocument(GlobalMepPricingContextEngine.Hash(source),hash,Version,kind,executable,contextual,standards,source,"Bounded source evidence; not a complete document review");
 }
 public static ProjectDocumentKind DetectKind(string title,string text)
 {
  // Only the title plus the first 1200 characters of text are examined.
  string t=ScopeRuleProvider.Normalize(title+" "+text[..Math.Min(text.Length,1200)]);
  // The first match wins, so order breaks ties: "Subcontract agreement" also matches the contract
  // pattern, but Subcontract is tested first.
  var patterns=new[]{(ProjectDocumentKind.ScopeMatrix,"scope\\s+(matrix|responsibilit)|مصفوفه\\s+نطاق"),(ProjectDocumentKind.Subcontract,"subcontract"),(ProjectDocumentKind.Contract,"contract\\s+(agreement|conditions)|شروط\\s+العقد"),(ProjectDocumentKind.Clarification,"tender\\s+clarification|استفسارات"),(ProjectDocumentKind.Addendum,"addendum|ملحق\\s+العقد"),(ProjectDocumentKind.DesignCriteria,"design\\s+criteria|اسس\\s+التصميم"),(ProjectDocumentKind.Specification,"specification|مواصفات"),(ProjectDocumentKind.Boq,"bill\\s+of\\s+quantit|\\bboq\\b|جدول\\s+كميات|مقايسه"),(ProjectDocumentKind.ManufacturerList,"approved\\s+manufacturer"),(ProjectDocumentKind.VendorList,"vendor\\s+list"),(ProjectDocumentKind.PriceList,"price\\s+list|قائمه\\s+اسعار"),(ProjectDocumentKind.Quotation,"quotation|عرض\\s+سعر"),(ProjectDocumentKind.PurchaseOrder,"purchase\\s+order"),(ProjectDocumentKind.TechnicalSubmittal,"technical\\s+submittal"),(ProjectDocumentKind.CommercialOffer,"commercial\\s+offer"),(ProjectDocumentKind.Instruction,"instruction"),(ProjectDocumentKind.Variation,"variation\\s+order"),(ProjectDocumentKind.Schedule,"schedule"),(ProjectDocumentKind.Drawing,"drawing"),(ProjectDocumentKind.Catalogue,"catalog")};
  // Each match has a 100 ms limit; going over it throws instead of returning Unknown.
  foreach(var(kind,pattern)in patterns)if(System.Text.RegularExpressions.Regex.IsMatch(t,pattern,System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))return kind;
  return ProjectDocumentKind.Unknown;
 }
 // Attaches an indexed document, replacing any earlier copy with the same id or source path.
 public static Analysis.QsProjectProfile Attach(Analysis.QsProjectProfile profile,IndexedProjectDocument document)=>
  profile with{PricingBasis=profile.PricingBasis with{Documents=profile.PricingBasis.Documents.Where(d=>d.Id!=document.Id&&!d.SourcePath.Equals(document.SourcePath,StringComparison.OrdinalIgnoreCase)).Append(document).ToList()}};
}
