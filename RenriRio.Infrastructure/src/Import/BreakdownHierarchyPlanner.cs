/*
 * Assigns a breakdown hierarchy path to each BoqItem. Every item is resolved locally first, and
 * items left with a Local or Fallback status are grouped by shared traits. When an analyzer is
 * supplied, those groups are sent to it in size-capped batches under a 100-second budget. Answers
 * with confidence of at least 0.95 replace the path for every item in their group, and accepted
 * paths are fed back into the catalog for later batches. LastRun keeps the run's counts and
 * elapsed time.
 */
using System.Text;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
namespace RenriRio.Infrastructure.Import;
public sealed class BreakdownHierarchyPlanner {
 private IBoqSemanticAnalyzer? semanticAnalyzer;
 public BreakdownHierarchyPlanner(IBoqSemanticAnalyzer? analyzer) { semanticAnalyzer=analyzer; LastRun=new(0,0,0,0,0,0);}
 public Metrics LastRun { get; private set; }
 public async Task PrepareAsync(IReadOnlyList<BoqItem> items,CancellationToken token) {
  var clock=System.Diagnostics.Stopwatch.StartNew();int requests=0,accepted=0;var ids=new HashSet<Guid>(items.Count);
  var classified=new (BoqItem Item,BreakdownHierarchyAssignment A)[items.Count];bool needsAssist=false;
  // Duplicate IDs throw before any item is changed, because the later assignment dictionary is
  // keyed by item ID.
  for(int i=0;i<items.Count;i++){token.ThrowIfCancellationRequested();var it=items[i];if(!ids.Add(it.Id))throw new InvalidDataException("Duplicate item IDs before hierarchy planning.");var a=BreakdownHierarchy.Resolve(it);classified[i]=(it,a);needsAssist |= a.Status is "Local" or "Fallback";}
  if(!needsAssist){token.ThrowIfCancellationRequested();foreach(var (it,a) in classified)it.BreakdownHierarchy=a;LastRun=new(items.Count,0,0,0,0,clock.Elapsed.TotalMilliseconds);return;}
  // Only items whose stored fingerprint differs, or Local items when an analyzer exists, are
  // grouped; the JSON array gives equal trait values an equal string key.
  var groups=classified.Where(x=>x.A is {Status:"Fallback" or "Local"} && (x.Item.BreakdownHierarchy?.Fingerprint!=x.A.Fingerprint || (x.A.Status=="Local" && semanticAnalyzer is not null))).GroupBy(x=>JsonSerializer.Serialize(new object[]{x.Item.Discipline,x.A.Package,x.A.System,x.A.Family,BreakdownHierarchy.Key(BreakdownHierarchy.General(x.Item)),BreakdownHierarchy.Key(BreakdownHierarchy.Specification(x.Item)),EngineeringItemUnderstanding.UnitKey(x.Item.Unit),x.Item.WorkStage})).ToArray();
  // Without an analyzer, Fallback becomes Local; with one, Local becomes Fallback until an
  // accepted answer replaces it with "Luna".
  var assignments=classified.ToDictionary(x=>x.Item.Id,x=>x.A.Status is "Fallback" or "Local"?x.A with{Status=semanticAnalyzer is null?"Local":"Fallback"}:x.A);
  string sourceCatalog="Unverified legacy headings (context, not prescribed taxonomy):\n"+string.Join("\n",classified.Select(x=>$"{x.Item.Discipline}: {x.A.Package} > {x.A.System} > {x.A.Family}").Distinct().Order());
  string catalog=Bounded(sourceCatalog,6000);var chosenPaths=new HashSet<string>(StringComparer.Ordinal);
  // Each group becomes one input whose SourceId is its first item's ID, listing all member IDs and
  // at most three distinct descriptions.
  var inputs=groups.Select(g=>{var it=g.First().Item;return new HierarchyInput(it.Id.ToString("N"),g.Select(x=>x.Item.Id.ToString("N")).ToArray(),it.Discipline.ToString(),Bounded(string.Join(" | ",g.Select(x=>x.Item.Description).Distinct().Take(3)),600),Bounded(it.Unit,40),Bounded(BreakdownHierarchy.General(it),1400),Bounded(string.Join(" > ",it.SourceOccurrences.SelectMany(s=>s.OriginalHierarchy??[]).Distinct()),400),Bounded(g.First().A.Family,120),Bounded(BreakdownHierarchy.Specification(it),400),it.WorkStage.ToString());}).ToArray();
  var bySource=groups.ToDictionary(g=>g.First().Item.Id.ToString("N"),g=>g);
  using var budget=CancellationTokenSource.CreateLinkedTokenSource(token);budget.CancelAfter(TimeSpan.FromSeconds(100));
  // Batches are enumerated lazily and read the catalog through the closure, so each size check
  // uses the latest catalog. One bad or duplicated row rejects the whole batch. Caller
  // cancellation rethrows, budget expiry stops batching, and any other failure moves on to the
  // next batch. Validated paths are placed first, so the 6000 cap trims source headings first.
  if(semanticAnalyzer is not null)foreach(var batch in Batches(inputs,()=>catalog)) {try{requests++;var rows=await semanticAnalyzer.PlanHierarchyAsync(batch,catalog,budget.Token).ConfigureAwait(false);var known=batch.ToDictionary(x=>x.SourceId,StringComparer.Ordinal);if(rows.Any(r=>r is null||!known.TryGetValue(r.SourceId,out var input)||r.Discipline!=input.Discipline||!Valid(r))||rows.GroupBy(r=>r.SourceId).Any(g=>g.Count()!=1))throw new InvalidDataException("Invalid hierarchy assignment.");foreach(var r in rows.Where(r=>r.Confidence>=.95)){chosenPaths.Add($"{r.Discipline}: {r.Package} > {r.System} > {r.Family}");foreach(var old in bySource[r.SourceId])assignments[old.Item.Id]=new(old.A.Fingerprint,old.Item.Discipline,r.Package.Trim(),r.System.Trim(),r.Family.Trim(),r.Variant.Trim(),r.PackageOrder,r.SystemOrder,r.FamilyOrder,r.VariantOrder,"Luna");accepted++;}catalog=Bounded("Validated paths from preceding batches; reuse for equivalent scopes:\n"+string.Join("\n",chosenPaths.Order())+"\n"+sourceCatalog,6000);}catch(Exception e) when(e is not OutOfMemoryException and not StackOverflowException){token.ThrowIfCancellationRequested();if(budget.IsCancellationRequested)break;}}
  // Assignments are applied only after batching, so caller cancellation leaves every item
  // untouched.
  token.ThrowIfCancellationRequested();foreach(var it in items)it.BreakdownHierarchy=assignments[it.Id];
  // FallbackGroups counts every group not accepted, including those in skipped or failed batches.
  LastRun=new(items.Count,inputs.Length,requests,accepted,inputs.Length-accepted,clock.Elapsed.TotalMilliseconds);
 }
 /// <summary>
 /// System and Variant may be empty but not null, while Package and Family must hold text.
 /// </summary>
 public static bool Valid(HierarchyResult row)=>new[]{row.Package,row.System,row.Family,row.Variant}.All(s=>s!=null && s.Length<=120 && !s.Any(char.IsControl)) && !string.IsNullOrWhiteSpace(row.Package) && !string.IsNullOrWhiteSpace(row.Family) && new[]{row.PackageOrder,row.SystemOrder,row.FamilyOrder,row.VariantOrder}.All(n=>n>=0 && n<=10000) && double.IsFinite(row.Confidence) && row.Confidence>=0 && row.Confidence<=1;
 /// <summary>
 /// An input over 30000 bytes on its own is dropped. A batch is emitted at 24 entries or when
 /// adding the next input would pass 30000 bytes, so 50 small inputs yield batches of 24, 24 and 2.
 /// </summary>
 static IEnumerable<HierarchyInput[]> Batches(IEnumerable<HierarchyInput> inputs,Func<string> catalog){var batch=new List<HierarchyInput>();foreach(var x in inputs){if(Measure([x],catalog)>30000)continue;if(batch.Count>0 && (batch.Count>=24 || Measure(batch.Append(x),catalog)>30000)){yield return batch.ToArray();batch.Clear();}batch.Add(x);}if(batch.Count>0)yield return batch.ToArray();}
 /// <summary>
 /// Cuts by UTF-16 char count, not bytes.
 /// </summary>
 internal static string Bounded(string s,int max)=>s.Length>max?s[..max]:s;
 /// <summary>
 /// Counts UTF-8 bytes of the rows serialized with web defaults together with the current catalog
 /// text.
 /// </summary>
 static int Measure(IEnumerable<HierarchyInput> rows,Func<string> catalog)=>Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(new{schema="breakdown-hierarchy-v1",rows,catalog=catalog()},new JsonSerializerOptions(JsonSerializerDefaults.Web)));
 public sealed record Metrics(int Items,int Groups,int Requests,int SemanticGroups,int FallbackGroups,double Milliseconds);
}
