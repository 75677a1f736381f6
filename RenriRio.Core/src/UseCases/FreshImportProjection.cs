/*
 * Collects the validated rows of one fresh import in batches and turns them into per-discipline
 * owner lists plus one audit report. Each Add call can feed the pricing summary, splits the batch
 * into mechanical and electrical rows, runs a cross-discipline audit whose counts are summed, and
 * reconciles the rows into owners. An owner whose source key repeats earlier in the same
 * discipline stops the import with an error. String fields of kept owners are routed through a
 * pool so that repeated values can share one instance. Complete is called after the last Add: it
 * orders both lists, clears the key sets and builds the report from the summed counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;
/// <summary>
/// Owns the finite result of one fresh-import transaction without retaining discarded review rows.
/// </summary>
public sealed class FreshImportProjection
{
 /// <summary>
 /// Each discipline has its own case-insensitive key set, so the same key under mechanical and
 /// electrical does not count as a duplicate.
 /// </summary>
 private Guid session; private bool pricing; private readonly HashSet<string> mechanicalKeys; private readonly HashSet<string> electricalKeys;
 private readonly SourceTextPool text; private int mechanicalSources, electricalSources, corrected, conflicts;
 public FreshImportProjection(Guid session, bool pricing)
 { this.session=session; this.pricing=pricing; Mechanical=new List<BoqItem>(); Electrical=new List<BoqItem>();Pricing=new TenderPricingMethodDetector.Summary(new TenderPricingMethodDetector());
 mechanicalKeys=new HashSet<string>(StringComparer.OrdinalIgnoreCase); electricalKeys=new HashSet<string>(StringComparer.OrdinalIgnoreCase);text=new SourceTextPool(); }
 public List<BoqItem> Mechanical { get; private set; } public List<BoqItem> Electrical { get; private set; } public int ValidatedCount { get; private set; }
 public TenderPricingMethodDetector.Summary Pricing { get; }
 public void Add(IReadOnlyList<BoqItem> validated)
 {
  // The checked addition throws OverflowException instead of wrapping the running total; pricing
  // rows are only summarised when the constructor flag is set.
  ValidatedCount=checked(ValidatedCount+validated.Count); if(pricing)Pricing.Add(validated);
  BreakdownScopeClassifier.Assign(validated,true);
  var mech=validated.Where(i=>i.Discipline==MepDiscipline.Mechanical).ToList(); var elec=validated.Where(i=>i.Discipline==MepDiscipline.Electrical).ToList();
  // The audit gets an empty unclassified list, and the next line adds its counts to the totals
  // kept across batches.
  var audit=CrossDisciplineAudit.Run(mech,elec,Array.Empty<UnclassifiedSourceItem>(),session);
  mechanicalSources+=audit.MechanicalCandidates;electricalSources+=audit.ElectricalCandidates;corrected+=audit.AutoCorrected;conflicts+=audit.UnsafeCommits;
  Append(MepDiscipline.Mechanical,mech,Mechanical,mechanicalKeys); Append(MepDiscipline.Electrical,elec,Electrical,electricalKeys);
 }
 private void Append(MepDiscipline discipline,List<BoqItem> incoming,List<BoqItem> owners,HashSet<string> keys)
 {
  // An empty batch leaves the list and key set unchanged and skips reconciliation.
  if(incoming.Count==0)return;
  foreach(var owner in CanonicalItemConsolidator.ReconcileSourceRows(discipline,Array.Empty<BoqItem>(),incoming,activeSessionId:session))
  {
   // Single throws unless the reconciled owner carries exactly one source occurrence.
   string key=CanonicalItemConsolidator.SourceKey(owner.SourceOccurrences.Single());
   if(!keys.Add(key))throw new InvalidDataException("Duplicate source row in the import transaction: "+key);
   // Text is pooled before the owner is stored, so the kept item holds the shared strings.
   text.ShareOwnerText(owner);owners.Add(owner);
  }
 }
 public CrossDisciplineAuditReport Complete(int review)
 {
  Mechanical=CanonicalItemConsolidator.OrderSourceRows(Mechanical);Electrical=CanonicalItemConsolidator.OrderSourceRows(Electrical);
  // Only the key sets are released here; the ordered owner lists stay available to the caller.
  mechanicalKeys.Clear();electricalKeys.Clear();
  // The third argument adds corrected and conflict counts, and the seventh adds the review count
  // to both candidate totals, for example 10 mechanical, 5 electrical and 2 review give 17.
  return new CrossDisciplineAuditReport(mechanicalSources,electricalSources,corrected+conflicts,corrected,review,conflicts,mechanicalSources+electricalSources+review,"4.2.1-source-context-safe");
 }
 // Text from one workbook repeats across thousands of kept rows from different sheets. The pool is
 // exact-value canonicalization only: it preserves every string and one independent provenance record
 // per source row, while avoiding a heap string for each repeated workbook/sheet/header value.
 private sealed class SourceTextPool
 {
  /// <summary>
  /// The length is 16384, a power of two, so masking the hash with length minus one always yields a
  /// valid slot.
  /// </summary>
  private readonly string?[] slots=new string?[4096 * 4]; // large enough for one source workbook's metadata and headers without retaining every key
  /// <summary>
  /// Null, empty and over-1024-character values pass through unchanged. A hash of 0x12345 masked
  /// with 0x3FFF picks slot 0x2345. An equal string already in that slot is returned; otherwise the
  /// new value replaces whatever was there.
  /// </summary>
  public string? Share(string? value) { if(value is null or {Length:0} or {Length:>1024})return value;int slot=StringComparer.Ordinal.GetHashCode(value)&(slots.Length-1);string? existing=slots[slot]; if(string.Equals(existing,value,StringComparison.Ordinal))return existing!;return slots[slot]=value;}
  // String fields are discovered here, so adding audit metadata to BoqItem can never bypass interning.
  private static readonly Action<BoqItem,SourceTextPool> ShareFields=BuildFieldPlan();
  private static Action<BoqItem,SourceTextPool> BuildFieldPlan()
  {
   var row=System.Linq.Expressions.Expression.Parameter(typeof(BoqItem)); var pool=System.Linq.Expressions.Expression.Parameter(typeof(SourceTextPool));
   var share=typeof(SourceTextPool).GetMethod(nameof(Share))!;
   // Non-public instance fields are included so compiler-generated backing fields of
   // auto-properties are also covered.
   var body=typeof(BoqItem).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)
    .Where(field=>field.FieldType==typeof(string) && !field.IsInitOnly) // immutable strings only; readonly collections retain their row-specific contents.
    .Select(field=>System.Linq.Expressions.Expression.Field(row,field))
    .Select(field=>(System.Linq.Expressions.Expression)System.Linq.Expressions.Expression.Assign(field,System.Linq.Expressions.Expression.Call(pool,share,field)))
    .Append(System.Linq.Expressions.Expression.Empty()); // must stay last: no string fields is still valid after future BoqItem changes.
   // The block assigns each selected field the value that Share returns for it, and the delegate
   // is compiled once for all pools.
   return System.Linq.Expressions.Expression.Lambda<Action<BoqItem,SourceTextPool>>(System.Linq.Expressions.Expression.Block(body),row,pool).Compile();
  }
  public void ShareOwnerText(BoqItem owner)
  {
   ShareFields(owner,this);
   // Each occurrence is rebuilt with a record copy whose listed strings are replaced by pooled
   // values, then written back in place.
   for(int r=0;r<owner.SourceOccurrences.Count;r++){var o=owner.SourceOccurrences[r];owner.SourceOccurrences[r]=o with{SourceFile=Share(o.SourceFile),SourceRelativePath=Share(o.SourceRelativePath),SourceSheet=Share(o.SourceSheet),OriginalDescription=Share(o.OriginalDescription),OriginalUnit=Share(o.OriginalUnit),ItemNumber=Share(o.ItemNumber),SourceIdentity=Share(o.SourceIdentity),ContentFingerprint=Share(o.ContentFingerprint),MepSourceFingerprint=Share(o.MepSourceFingerprint),SourcePartitionId=Share(o.SourcePartitionId),CapturedItemId=Share(o.CapturedItemId),OriginalQuantityText=Share(o.OriginalQuantityText),SourceFileFingerprint=Share(o.SourceFileFingerprint),SourceSection=Share(o.SourceSection),InheritedDescriptionContext=Share(o.InheritedDescriptionContext),MepScopeEvidence=Share(o.MepScopeEvidence),Building=Share(o.Building),SourceLogicalPackageId=Share(o.SourceLogicalPackageId),SourceLogicalPackageName=Share(o.SourceLogicalPackageName)};}
   // Provenance records get the same in-place copy and write-back for their own string members.
   for(int r=0;r<owner.MepProvenance.Count;r++){var p=owner.MepProvenance[r];owner.MepProvenance[r]=p with{OriginalProjectRoot=Share(p.OriginalProjectRoot),RelativePath=Share(p.RelativePath),SourceFingerprint=Share(p.SourceFingerprint),ItemCode=Share(p.ItemCode),Unit=Share(p.Unit),Building=Share(p.Building),Workbook=Share(p.Workbook),Sheet=Share(p.Sheet),NormalizedDescription=Share(p.NormalizedDescription),ParentSection=Share(p.ParentSection),ParentSubsection=Share(p.ParentSubsection),ScopeEvidence=Share(p.ScopeEvidence)};}
  }
 }
}
