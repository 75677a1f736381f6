/*
 * Builds the bilingual English or Arabic text shown for a resolved dynamic item. One line holds
 * the family, scope and parameters, and a note lists exclusions and civil-work responsibility.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

/// Presentation helpers only. Pricing identity, applicability and calculation remain resolved in the templates engine.
public static class DynamicAnalysisPresentation
{
 /// <summary>
 /// Maps parameter keys to English and Arabic labels. A parameter not listed here is shown only if
 /// it is one of the few uppercased fallback keys.
 /// </summary>
 private static readonly Dictionary<string,(string English,string Arabic)>Labels=new(){
  ["size.mm"]=("Diameter mm","القطر مم"),["size.in"]=("Diameter in","القطر بوصة"),["capacity.tr"]=("Capacity TR","السعة طن تبريد"),["capacity.l"]=("Capacity L","السعة لتر"),["power.kw"]=("Power kW","القدرة كيلووات"),["power.hp"]=("Power hp","القدرة حصان"),["flow.m3h"]=("Flow m³/h","التدفق م³/ساعة"),["flow.ls"]=("Flow L/s","التدفق لتر/ثانية"),["flow.cfm"]=("Flow CFM","التدفق CFM"),["head.m"]=("Head m","الرفع م"),["pressure.bar"]=("Pressure bar","الضغط بار"),["voltage.v"]=("Voltage V","الجهد فولت"),["current.a"]=("Current A","التيار أمبير"),["cores"]=("Cores","عدد القلوب"),["crosssection.mm2"]=("Section mm²","المقطع مم²"),["poles"]=("Poles","الأقطاب"),["phases"]=("Phases","الأوجه"),["circuits"]=("Circuits","الدوائر"),["ports"]=("Ports","المنافذ"),["devices"]=("Devices","الأجهزة"),["material"]=("Material","الخامة"),["material.conductor"]=("Conductor","الموصل"),["insulation.mm"]=("Insulation mm","سمك العزل مم"),["width.mm"]=("Width mm","العرض مم"),["height.mm"]=("Height mm","الارتفاع مم"),["fire.minutes"]=("Fire rating min","مقاومة الحريق دقيقة"),["class"]=("Class","الفئة"),["schedule"]=("Schedule","الجدول")};
 /// Parameter labels must be product-specific.
 public static string Scope(DynamicResolvedItem item,bool arabic)
 {
  // When the family lists technical parameter keys, only those are shown. Otherwise electrical
  // items hide flow, head and capacity keys, and other disciplines hide electrical keys such as
  // cores, poles and phases.
  static bool ApplicableParameter(DynamicResolvedItem item,string key)
   =>item.Family.TechnicalParameterKeys.Length>0
   ?item.Family.TechnicalParameterKeys.Contains(key)
    :item.Identity.Discipline==MepDiscipline.Electrical
    ?!key.StartsWith("flow.",StringComparison.Ordinal)&&key!="head.m"&&key!="capacity.tr"&&key!="capacity.l"
    :key is not ("cores" or "poles" or "ports" or "crosssection.mm2" or "material.conductor" or "phases" or "circuits" or "devices");
  // Scope words are always added in the order supply, installation, testing, commissioning.
  DynamicScope scope=item.Identity.Scope;var parts=new List<string>();if(scope.Supply)parts.Add(arabic?"توريد":"Supply");if(scope.Installation)parts.Add(arabic?"تركيب":"Installation");if(scope.Testing)parts.Add(arabic?"اختبار":"Testing");if(scope.Commissioning)parts.Add(arabic?"تشغيل وتسليم":"Commissioning");
  // Unlabelled keys pn, sdr, ip and ik are shown in upper case, so pn with value 16 appears as
  // "PN: 16".
  var parameters=item.Identity.Parameters.Where(p=>ApplicableParameter(item,p.Key)&&(Labels.ContainsKey(p.Key)||p.Key is "pn" or "sdr" or "ip" or "ik")).Select(p=>(Labels.TryGetValue(p.Key,out var l)?(arabic?l.Arabic:l.English):p.Key.ToUpperInvariant())+": "+p.Value);
  // Example output: "Family · Supply / Installation · Diameter mm: 110". When no scope flag is
  // set, an empty segment still sits between the separators.
  return string.Join(" · ",new[]{item.Family.Name.Display(arabic?"ar":"en"),string.Join(" / ",parts)}.Concat(parameters));
 }
 /// Exclusions fall back by primitive ID.
 public static string Note(DynamicResolvedItem item,bool arabic)
 {
  var notes=new List<string>();
  // An excluded primitive without a definition is shown by its raw key.
  string[] excluded=item.Responsibilities.Where(r=>r.Value==DynamicResponsibility.ExcludedMep).Select(r=>DynamicTemplateCompiler.Definitions.GetValueOrDefault(r.Key)?.Label.Display(arabic?"ar":"en")??r.Key).ToArray();
  if(excluded.Length>0)notes.Add((arabic?"مستثنى / مسعّر منفصلًا: ":"Excluded / measured separately: ")+string.Join(", ",excluded));
  if(item.Responsibilities.Values.Any(r=>r is DynamicResponsibility.ContractorIncluded or DynamicResponsibility.BuildersByThisPackage))notes.Add(arabic?"الأعمال المدنية / المعمارية مدرجة حسب نطاق العقد.":"Civil / architectural work included by contract scope.");
  // This note is added only when the item has a civil-interface primitive that is assigned to
  // others.
  if(item.Primitives.Contains("civil-interface")&&item.Responsibilities.GetValueOrDefault("civil-interface")==DynamicResponsibility.BuildersByOthers)notes.Add(arabic?"الأعمال المدنية غير محملة؛ راجع حدود النطاق.":"Civil work not costed; confirm scope boundary.");
  // Returns an empty string when no note applies.
  return string.Join(" ",notes);
 }
}
