/*
 * Picks a unit rate for each component of a compiled analysis template, preferring a stored
 * project market rate and otherwise the newest compatible verified evidence. The constructor
 * classifies all usable evidence once, so each lookup in Resolve is a dictionary hit keyed by
 * family, discipline, country, currency and unit. Resolve overwrites the default rates and
 * evidence and reports which components were applied and which are missing.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.Analysis.Dynamic;
public sealed class DynamicRateResolver
{
    /// <summary>
    /// Buckets are sorted newest date first, then by evidence id ordinally, so the first compatible
    /// entry is the most recent and ties resolve the same way.
    /// </summary>
    private readonly Dictionary<(string F,MepDiscipline D,string C,string Cur,string U),Entry[]> index;
    public DynamicRateResolver(DynamicRateSnapshot snapshot)
    {
        var engine=new DynamicAnalysisTemplatesEngine();
        // Each evidence row is classified as a quantity-one item in its own country. Unpriced or
        // Composed results are dropped. Currency is upper-cased and the unit normalised so the
        // keys match Resolve's lookup.
        index=snapshot.Evidence.Where(e=>e.Verified&&e.ExcludesVat&&e.Rate>=0&&!string.IsNullOrEmpty(e.Country)&&!string.IsNullOrEmpty(e.Currency)).Select(e=>new Entry(e,engine.Resolve(new BoqItem{Description=e.Description,Discipline=e.Discipline,Unit=e.Unit,Quantity=1},new QsProjectProfile{Country=e.Country}))).Where(e=>e.Resolved.IsPriced&&e.Resolved.Family.Family!="Composed").GroupBy(e=>(e.Resolved.Family.Id,e.Evidence.Discipline,e.Evidence.Country,e.Evidence.Currency.ToUpperInvariant(),DynamicLanguageNormalizer.Unit(e.Evidence.Unit))).ToDictionary(g=>g.Key,g=>g.OrderByDescending(e=>e.Evidence.Date).ThenBy(e=>e.Evidence.Id,StringComparer.Ordinal).ToArray());
    }
    public DynamicRateResult Resolve(DynamicResolvedItem item,DynamicCompiledTemplate compiled,QsProjectProfile profile,string currency,ProjectAnalysisOverride defaults)
    {
        // The dictionaries are copies, so the passed defaults stay unchanged. Components without a
        // new rate keep their default.
        var rates=new Dictionary<string,decimal>(defaults.Rates,StringComparer.Ordinal);var applied=new List<DynamicRateApplication>();var missing=new List<string>();
        var evidence=new Dictionary<string,AnalysisRateEvidence>(defaults.RateEvidence,StringComparer.Ordinal);
        foreach(var component in compiled.Template.Components){
            var market=profile.Market;var key=item.Identity.Fingerprint+"/"+component.Id;
            // Needs a matching currency, ignoring case, and a non-negative rate stored under
            // fingerprint/componentId. The evidence entry is left unchanged.
            if(market is not null&&string.Equals(market.Currency,currency,StringComparison.OrdinalIgnoreCase)&&market.Rates.TryGetValue(key,out var existing)&&existing>=0){rates[component.Id]=existing;applied.Add(new DynamicRateApplication(component.Id,"project-market:"+market.Id,existing,item.Identity.Country,currency,component.Unit,"Stored project market override"));continue;}
            // Some component ids borrow a fixed family. The discipline follows the family prefix,
            // so E-CONDUIT gives Electrical and M-VALVE gives Mechanical.
            string family=component.Id switch{"conduit"=>"E-CONDUIT","valves"=>"M-VALVE","wire"=>"E-LV-CABLE",_=>item.Family.Id};MepDiscipline d=family.StartsWith("E-",StringComparison.Ordinal)?MepDiscipline.Electrical:MepDiscipline.Mechanical;
            DynamicRateResolver.Entry found=index.GetValueOrDefault((family,d,item.Identity.Country,currency.ToUpperInvariant(),DynamicLanguageNormalizer.Unit(component.Unit)),Array.Empty<DynamicRateResolver.Entry>()).Where(e=>RoleCompatible(component.Id,e.Evidence)&&ParametersCompatible(item.Identity.Parameters,e.Resolved.Identity.Parameters,component.Id)).FirstOrDefault();
            // The component keeps its default rate but is still listed as missing.
            if(found is null){missing.Add(component.Id);continue;}rates[component.Id]=found.Evidence.Rate;applied.Add(new DynamicRateApplication(component.Id,found.Evidence.Id,found.Evidence.Rate,found.Evidence.Country,found.Evidence.Currency,found.Evidence.Unit,found.Evidence.Source));
            // A missing evidence date becomes the default DateTime.
            evidence[component.Id]=new AnalysisRateEvidence(found.Evidence.Source,"",found.Evidence.Date.GetValueOrDefault(),found.Evidence.Currency,component.Unit,found.Evidence.ExcludesVat,"");
        }
        return new DynamicRateResult(defaults with{Rates=rates,RateEvidence=evidence},applied,missing);
    }
    private static bool RoleCompatible(string primitive,DynamicRateEvidence evidence)=>primitive switch{"main-material"=>evidence.SupplyOnly&&evidence.Role is CostItemRole.CoreItem,"elec-main" or "mech-main" or "equipment" or "supplied-equipment"=>evidence.SupplyOnly&&evidence.Role is CostItemRole.CoreItem or CostItemRole.Equipment,"fittings"=>evidence.SupplyOnly&&evidence.Role is CostItemRole.Fitting,"installation"=>evidence.Role is CostItemRole.Installation or CostItemRole.LabourOnly,"commissioning" or "testing"=>evidence.Role is CostItemRole.Testing,_=>false};
    private static bool ParametersCompatible(SortedDictionary<string,string> requested,SortedDictionary<string,string> evidence,string primitive)
    {
        // Only the supply primitives listed here can pass.
        if(primitive is not ("main-material" or "mech-main" or "elec-main" or "equipment" or "supplied-equipment" or "fittings"))return false;
        bool Semantic(string key)=>key is not ("location" or "component.scope")&&(primitive!="mech-main"||!key.StartsWith("mechanical.",StringComparison.Ordinal));
        // Requested {size=20, location=roof} matches evidence {size=20}, but not {size=20,
        // material=pvc}, because the counts differ. An empty requested set never matches.
        var r=requested.Where(p=>Semantic(p.Key)).ToArray();var e=evidence.Where(p=>Semantic(p.Key)).ToArray();return r.Length>0&&r.Length==e.Length&&r.All(p=>evidence.TryGetValue(p.Key,out var value)&&value==p.Value);
    }
    private sealed record Entry(DynamicRateEvidence Evidence,DynamicResolvedItem Resolved);
}
