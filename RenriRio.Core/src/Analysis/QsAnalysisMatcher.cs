/*
 * Matches a bill-of-quantities item to one catalogue item, trying in turn an explicit or embedded
 * item code, an approved alias, an exact normalized name in the same discipline, then same-family
 * entries whose engineering attributes agree. Each route ends in Resolve, which keeps only
 * compatible candidates in the item's discipline and returns Unmatched, Review or Suggested.
 * Attributes builds the same keyed attribute set for catalogue entries and for items. A SHA-256
 * fingerprint of the item's attributes lets an approved earlier match be reused only while those
 * inputs stay the same.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
namespace RenriRio.Core.Analysis;
public sealed class QsAnalysisMatcher
{
 readonly Dictionary<string,Entry> entries;
 readonly Dictionary<(MepDiscipline,string),string> aliases;
 readonly Dictionary<(MepDiscipline,string),Entry[]> families;
 static readonly RenriRio.Core.Classification.MEPItemSemanticNormalizer Normalizer=new();
 sealed record Entry(CanonicalItem Item, Dictionary<string,string> Attributes, string Name);
 public QsAnalysisMatcher(IEnumerable<CanonicalItem> items, IEnumerable<CanonicalItemAlias>? approvedAliases = null){
  // ToDictionary throws if two catalogue items share an Id; each entry keeps its attributes and
  // normalized English name so Match never recomputes them.
  entries=items.ToDictionary(i=>i.Id,i=>new Entry(i,Attributes(new(){Discipline=i.Discipline,Description=i.Name.En,GeneralDescription=i.Description.En,Unit=i.Unit}),NormalizeAlias(i.Name.En)),StringComparer.Ordinal);
  // Aliases with an empty ApprovedBy are dropped, and a repeated discipline-and-alias pair throws.
  aliases=(approvedAliases??[]).Where(a=>a.ApprovedBy.Length>0).ToDictionary(a=>(a.Discipline,a.NormalizedAlias),a=>a.CanonicalItemId);
  // Groups entries by discipline and extracted family, the pool for the attribute-based fallback.
  families=entries.Values.GroupBy(e=>(e.Item.Discipline,e.Attributes["family"])).ToDictionary(g=>g.Key,g=>g.ToArray());
 }
 public AnalysisMatch Match(BoqItem item,AnalysisMatch? previous=null,string exactCode=""){
  // Pairs are sorted by key before hashing, so the fingerprint does not depend on dictionary
  // order.
  var attributes=Attributes(item);var fingerprint=Hash(string.Join("|",attributes.OrderBy(p=>p.Key).Select(p=>p.Key+"="+p.Value)));
  // An approved match is returned unchanged while the fingerprint matches; otherwise it is demoted
  // to Review with its chosen item kept.
  if(previous is{State:AnalysisMatchState.Approved,ApprovedBy:{Length:>0}})return previous.InputFingerprint==fingerprint?previous:previous with{State=AnalysisMatchState.Review,Reason="Engineering inputs changed; confirm the previous approved match."};
  // A supplied code wins; otherwise the first token like M-PLB-001 in the number or description is
  // used.
  string code=exactCode.Length>0?exactCode:Regex.Match(item.ItemNumber+" "+item.Description,@"\b[ME]-[A-Z]{2,8}-\d{3}\b",RegexOptions.CultureInvariant).Value;
  if(code.Length>0&&entries.TryGetValue(code,out var exact))return Resolve([exact],true,"Canonical item code");
  var normalized=NormalizeAlias(item.WorkingDescription??item.Description);
  if(aliases.TryGetValue((item.Discipline,normalized),out var aliasId)&&entries.TryGetValue(aliasId,out var approved))return Resolve([approved],true,"Approved alias");
  var exactName=entries.Values.Where(e=>e.Item.Discipline==item.Discipline&&e.Name==normalized).ToArray();if(exactName.Length>0)return Resolve(exactName,true,"Exact normalized identity");
  // An empty or GENERIC family, or no catalogue group for it, ends in Unmatched.
  var family=attributes["family"];if(family.Length==0||family=="GENERIC"||!families.TryGetValue((item.Discipline,family),out var fam))return Result(AnalysisMatchState.Unmatched,"",[],"No compatible canonical engineering identity.");
  // Attribute matches also need a non-empty, equal material and a non-empty unit on the item.
  var candidates=fam.Where(e=>Compatible(e,attributes)&&attributes["material"].Length>0&&attributes["material"]==e.Attributes["material"]&&attributes["unit"].Length>0).ToArray();
  return Resolve(candidates,false,"Engineering attributes");
  AnalysisMatch Resolve(Entry[] candidates,bool explicitIdentity,string reason){
   // Explicit routes are filtered too, so a code from another discipline or with a clashing
   // attribute yields Unmatched.
   candidates=candidates.Where(e=>e.Item.Discipline==item.Discipline&&Compatible(e,attributes)).ToArray();if(candidates.Length==0)return Result(AnalysisMatchState.Unmatched,"",[],"Identity, discipline, scope or technical attributes conflict.");
   if(candidates.Length>1)return Result(AnalysisMatchState.Review,"",candidates.Select(e=>e.Item.Id).ToList(),"Multiple compatible analyses; select one.");
   // A required key is missing when the candidate has a value and the item has none, e.g.
   // candidate size DN50 and item size empty.
   var e=candidates[0];var missing=e.Attributes.Where(p=>Required(p.Key)&&p.Value.Length>0&&attributes[p.Key].Length==0).Select(p=>p.Key).ToArray();
   // Attribute-only matches also need a known scope before they can be Suggested.
   if(missing.Length>0||!explicitIdentity&&attributes["scope"].Length==0)return Result(AnalysisMatchState.Review,e.Item.Id,[e.Item.Id],"Confirm missing engineering attributes: "+string.Join(", ",missing.Length>0?missing:["scope"]));
   return Result(AnalysisMatchState.Suggested,e.Item.Id,[e.Item.Id],reason);
  }
  // The match hash joins the chosen id, possibly empty, with the fingerprint.
  AnalysisMatch Result(AnalysisMatchState state,string id,List<string> candidates,string reason)=>new(item.Id,state,id,Hash(id+"|"+fingerprint),fingerprint,reason,candidates,"","");
 }
 static bool Required(string key)=>key is "unit" or "size" or "conductor" or "insulation" or "material" or "pressure" or "cores" or "scope" or "stage" or "phase" or "armour" or "voltage" or "installation";
 /// <summary>
 /// Empty values on either side count as agreement; both dictionaries come from Attributes, so
 /// every key exists in actual.
 /// </summary>
 static bool Compatible(Entry candidate,Dictionary<string,string> actual)=>candidate.Attributes.All(pair=>pair.Key is "description" or "family" or "section"||pair.Value.Length==0||actual[pair.Key].Length==0||pair.Value==actual[pair.Key]);
 public static Dictionary<string,string> Attributes(BoqItem item){
  // Working overrides for description and family scope replace the originals before analysis.
  var corrected=new BoqItem{Discipline=item.Discipline,Description=item.WorkingDescription??item.Description,GeneralDescription=item.WorkingFamilyScope??item.GeneralDescription,Specification=item.Specification,Section=item.Section,Unit=item.Unit,WorkStage=item.WorkStage};
  var profile=Normalizer.Normalize(corrected);var text=string.Join(" ",corrected.Description,corrected.GeneralDescription,corrected.Specification);
  var engineering=CanonicalMepItemEngine.Analyze(item.Discipline,item.Section,corrected.GeneralDescription,text,item.Unit,item.WorkStage);
  // Unknown scope and unclassified stage become empty so they count as absent; phase text such as
  // 3 phase becomes 3PHASE.
  return new(StringComparer.Ordinal){
   ["discipline"]=item.Discipline.ToString(),["family"]=engineering.ItemType,["section"]=NormalizeAlias(item.Section),["unit"]=profile.Unit.Symbol,
   ["material"]=profile.Material.Length>0?profile.Material:engineering.Material,["pressure"]=engineering.PressureOrRating,["size"]=item.WorkingVariant??engineering.SizeOrCapacity,
   ["qualifiers"]=engineering.TechnicalQualifiers,["voltage"]=profile.VoltageClass,["cores"]=profile.CableCores?.ToString(CultureInfo.InvariantCulture)??"",
   ["conductor"]=profile.ConductorMaterial,["armour"]=profile.CableArmour,["insulation"]=profile.CableInsulation,
   ["phase"]=Regex.Match(text,@"(?:[123]\s*(?:phase|ph)\b|ثلاثي\s*الأوجه)",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).Value.ToUpperInvariant().Replace(" ",""),
   ["installation"]=Regex.Match(text,@"\b(?:buried|underground|surface mounted|concealed|embedded)\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).Value.ToUpperInvariant(),
   ["scope"]=profile.CommercialScope==CommercialScope.Unknown?"":profile.CommercialScope.ToString(),
   ["stage"]=item.WorkStage==WorkStage.Unclassified?"":item.WorkStage.ToString(),["description"]=NormalizeAlias(text)};
 }
 /// <summary>
 /// NFKC folding runs before TextNormalizer, so compatibility forms compare equal.
 /// </summary>
 public static string NormalizeAlias(string value)=>TextNormalizer.Normalize(value.Normalize(NormalizationForm.FormKC));
 /// <summary>
 /// Uppercase hex of the SHA-256 of the UTF-8 bytes.
 /// </summary>
 public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
