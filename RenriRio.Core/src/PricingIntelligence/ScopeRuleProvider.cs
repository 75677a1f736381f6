/*
 * Turns free contract text into field/value scope requirements such as Supply, Installation,
 * Testing and WorkStage. Extract splits the text into clauses, normalizes each one, and tests it
 * against patterns through Has. Has compiles each distinct pattern once and reuses it across
 * calls. Clause findings come first, followed by concept results for testing and commissioning
 * fields no clause set. FromScope maps a named scope into the same vocabulary.
 */
namespace RenriRio.Core.PricingIntelligence;
using System.Collections.Concurrent;

public static class ScopeRuleProvider
{
 static bool Has(string t,string p)=>Patterns.GetOrAdd(p,pattern=>new System.Text.RegularExpressions.Regex(pattern,System.Text.RegularExpressions.RegexOptions.Compiled|System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))).IsMatch(t);
 static readonly ConcurrentDictionary<string,System.Text.RegularExpressions.Regex> Patterns=new(StringComparer.Ordinal);
 /// <summary>
 /// An unknown scope name gives an empty map; client-supplied scopes set only Supply and leave
 /// Installation open.
 /// </summary>
 public static IReadOnlyDictionary<string,string> FromScope(string scope)=>scope switch
 {
  "SupplyOnly" or "MaterialOnly" or "EquipmentOnly"=>new Dictionary<string,string>{["Supply"]="Applicable",["Installation"]="NotApplicable"},
  "LabourOnly" or "InstallationOnly"=>new Dictionary<string,string>{["Supply"]="NotApplicable",["Installation"]="Applicable"},
  "ClientSuppliedMaterial" or "FreeIssueMaterial"=>new Dictionary<string,string>{["Supply"]="ByClient"},
  "ContractorSuppliedMaterial"=>new Dictionary<string,string>{["Supply"]="Applicable"},
  "SupplyAndInstall"=>new Dictionary<string,string>{["Supply"]="Applicable",["Installation"]="Applicable"},
  "TestingOnly"=>new Dictionary<string,string>{["Supply"]="NotApplicable",["Installation"]="NotApplicable",["Testing"]="Applicable"},
  "TestingAndCommissioning"=>new Dictionary<string,string>{["Supply"]="NotApplicable",["Installation"]="NotApplicable",["Testing"]="Applicable",["Commissioning"]="Applicable"},
  "CompleteScope"=>new Dictionary<string,string>{["Supply"]="Applicable",["Installation"]="Applicable",["Testing"]="Applicable",["Commissioning"]="Applicable"},
  _=>new Dictionary<string,string>()};
 /// <summary>
 /// Folding ة into ه lets the Arabic patterns below, which are written with ه, match either
 /// spelling.
 /// </summary>
 public static string Normalize(string t)=>Classification.TextNormalizer.Normalize(t).Trim().Replace('ة','ه');
 public static IReadOnlyList<ContextRequirement> Extract(string original,ContextTarget target,PricingEvidence evidence)
 {
  var results=new List<ContextRequirement>();
  // Each finding quotes the raw clause, keeps the caller's rule text when it is non-empty, and is
  // marked Explicit.
  void add(string field,string value,string clause)=>results.Add(new ContextRequirement(field,value,target,evidence with{OriginalText=clause,Rule=evidence.Rule.Length>0?evidence.Rule:$"Clause-scoped {field} = {value}",Confidence=EvidenceConfidence.Explicit}));
  // Clauses break at semicolons, line breaks and the Arabic comma, so each finding is tied to one
  // clause.
  foreach(var raw in System.Text.RegularExpressions.Regex.Split(original,"[;\\n\\r،]"))
  {
   string t=Normalize(raw); if(t.Length==0)continue;
   bool clientSupply=Has(t,"(?:client|owner|employer)\\s+(?:supplied|supply)|(?:supplied|provided)\\s+by\\s+(?:the\\s+)?(?:client|owner|employer)|free\\s+issue|(?:مورده|توريد|مورد)\\s*(?:من\\s*)?(?:المالك|العميل)");
   bool installOnly=Has(t,"(?:installation|install|labou?r)\\s+only|only\\s+(?:installation|install)|تركيب\\s+فقط|عماله\\s+فقط");
   bool supplyOnly=Has(t,"(?:supply|material|equipment)\\s+only|only\\s+supply|توريد\\s+فقط");
   bool install=Has(t,"(?:supply|provide|furnish).{0,24}(?:and\\s+)?install|توريد\\s+و?تركيب");
   // Client supply sets Supply to ByClient ahead of the other flags. For example, "installation
   // only, supplied by the client" gives Supply ByClient, Installation Applicable and Scope
   // InstallationOnly, with no ClientSuppliedMaterial.
   if(clientSupply){add("Supply","ByClient",raw); if(!installOnly)add("Scope","ClientSuppliedMaterial",raw);}
   if(installOnly){if(!clientSupply)add("Supply","NotApplicable",raw);add("Installation","Applicable",raw);add("Scope","InstallationOnly",raw);}
   // Dismantling or relocation is checked whatever the flags above say, so one clause may carry
   // more than one Supply entry.
   if(Has(t,"dismantl|relocat|فك|نقل")){add("Supply","NotApplicable",raw);add("Installation","Applicable",raw);}
   if(supplyOnly){add("Supply","Applicable",raw);add("Installation","NotApplicable",raw);add("Scope","SupplyOnly",raw);}
   // Supply-and-install applies only when the clause has no narrower scope phrase.
   if(install&&!installOnly&&!supplyOnly&&!clientSupply){add("Supply","Applicable",raw);add("Installation","Applicable",raw);add("Scope","SupplyAndInstall",raw);}
   if(clientSupply&&Has(t,"تركيب|install"))add("Installation","Applicable",raw);
   foreach(var (field,pattern) in new[]{("Testing","\\btest(?:ing)?\\b|اختبار|اختبارات|واختبار"),("Commissioning","\\bcommission(?:ing)?\\b|تشغيل|وتشغيل"),("Civil","civil\\s+works?|excavation|backfill|اعمال\\s+مدنيه|حفر|ردم"),("Architectural","architectural\\s+works?|اعمال\\s+معماريه")})
    if(Has(t,pattern))
    {
     // Named testing concepts are left to TestingConceptProvider at the end rather than given a
     // plain Testing entry.
     if(field=="Testing"&&TestingConceptProvider.HasNamedConcept(t))continue;
     // Ownership is checked in order: included elsewhere, then by others, then an exclusion word
     // before the term. For example, "excluding testing" gives Testing NotApplicable. Doubled
     // braces are literal braces in these patterns.
     string ownership=Has(t,$"(?:{pattern})\\s*(?:is|are|shall be)?\\s*(?:included\\s+(?:in|with)\\s+.{{0,45}}(?:quotation|package)|included elsewhere|ضمن\\s+عرض)")?"IncludedElsewhere":Has(t,$"(?:{pattern})\\s*(?:is|are|shall be)?\\s*(?:by others|بواسطه الغير)")?"ByOthers":Has(t,$"(?:excluding|exclude|without|بدون|باستثناء)\\s*(?:{pattern})")?"NotApplicable":"";
     // With no ownership phrase, a bare mention makes Testing or Commissioning Applicable, while
     // Civil and Architectural need an including word within 20 characters before the term.
     if(ownership.Length>0)add(field,ownership,raw);else if((field=="Testing"||field=="Commissioning")&&Has(t,"(?:test|commission|اختبار|تشغيل)"))add(field,"Applicable",raw);
     else if(Has(t,$"(?:including|include|شامل|يشمل).{{0,20}}(?:{pattern})"))add(field,"Applicable",raw);
    }
   // A clause can name several stages and gets one WorkStage entry for each.
   foreach(var (value,pattern) in new[]{("FirstFix","first\\s+fix|rough\\s+in|تاسيس"),("SecondFix","second\\s+fix"),("FinalFix","final\\s+fix"),("Mixed","mixed\\s+(?:stage|fix)")})
    if(Has(t,pattern))add("WorkStage",value,raw);
   }
  // Operations already set by a clause are not overridden by concept extraction.
  var owned=results.Where(r=>r.Field is "Testing" or "Commissioning").Select(r=>r.Field).ToHashSet(StringComparer.Ordinal);
  // A single clause entry for a field blocks every concept entry for that field across the whole
  // text.
  results.AddRange(TestingConceptProvider.Extract(original,target,evidence).Where(r=>!owned.Contains(r.Field)));
  return results;
 }
}
