/*
 * Compares item pricing contexts resolved under a project's current QS profile and a proposed one,
 * and applies the proposed profile only if a fresh comparison still matches an earlier reviewed
 * one. Preview resolves each candidate item with two engines that share the project's pricing
 * currency. It keeps items whose context fingerprint differs and gathers the changed
 * responsibility keys and new component decisions. ApplyReviewedProfile reruns that comparison
 * before swapping the profile and auditing each reviewed item.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
namespace RenriRio.Core.PricingIntelligence;
public sealed record ResolvedEdition(string PackId,string Edition,EditionResolutionState State,bool CanExecute,string Source);
public sealed record AnalysisComposition(IReadOnlyList<string> Primitives,IReadOnlyDictionary<string,DynamicResponsibility> Responsibilities,IReadOnlyDictionary<string,decimal> Drivers,IReadOnlyList<string> Audit);
public sealed record CommercialTcConfiguration(string Source,string Purpose,bool SeparateRisk=false,string DistinctScopeReason=""){public string CalculationBasis{get;init;}="Total direct cost";public string ApplicableScope{get;init;}="";public string Country{get;init;}="";public Guid?ProjectId{get;init;}public EngineeringReviewApproval? Approval{get;init;}}
public static class PricingContextImpactService
{
 public static PricingChangeImpact Preview(ProjectState project,QsProjectProfile proposed,IEnumerable<BoqItem>? candidates=null,CancellationToken token=default)
 { var oldEngine=new GlobalMepPricingContextEngine(project.QsProfile,project.PricingCurrency,null,null);var newEngine=new GlobalMepPricingContextEngine(proposed,project.PricingCurrency,null,null);var affected=new Dictionary<Guid,ResolvedItemPricingContext>();var changed=new HashSet<string>();
   foreach(var i in candidates??project.MechanicalItems.Concat(project.ElectricalItems)){token.ThrowIfCancellationRequested();var oldC=oldEngine.Resolve(i,token);var newC=newEngine.Resolve(i,token);
     // Responsibilities are compared over the new context's keys. A component decision counts as
     // changed only when the old context lacks an equal decision.
     if(oldC.Fingerprint!=newC.Fingerprint){affected[i.Id]=newC;foreach(var r in newC.Responsibilities.Keys.Where(k=>oldC.Responsibilities[k]!=newC.Responsibilities[k]))changed.Add(r);foreach(var d in newC.Decisions.Where(d=>d.Field.StartsWith("component.",StringComparison.Ordinal))){if(!oldC.Decisions.Contains(d))changed.Add(d.Field);}}
   }
   // Items outside Mechanical and Electrical still count toward packages, families and contexts.
   // An analysis is listed if any of its source BOQ ids was affected.
   return new PricingChangeImpact(affected.Values.Where(c=>c.Semantic.Discipline==MepDiscipline.Mechanical).Select(c=>c.ItemId).ToArray(),affected.Values.Where(c=>c.Semantic.Discipline==MepDiscipline.Electrical).Select(c=>c.ItemId).ToArray(),affected.Values.Select(c=>c.Semantic.Package).Distinct().ToArray(),affected.Values.Select(c=>c.Semantic.Family).Distinct().ToArray(),project.QsAnalyses.Where(a=>a.SourceBoqIds.Any(affected.ContainsKey)).Select(a=>a.Id).ToArray(),[.. changed],affected);
 }
 public static void ApplyReviewedProfile(ProjectState project,QsProjectProfile proposed,PricingChangeImpact reviewed,string engineer)
 {
   if(string.IsNullOrWhiteSpace(engineer)) throw new InvalidOperationException("Engineer identity required.");
   // Pairs are sorted by item id so dictionary order cannot matter. This rerun uses every
   // mechanical and electrical item, so a review built from a narrower candidate list fails
   // whenever other items are affected.
   if(!Preview(project,proposed).UpdatedContexts.OrderBy(p=>p.Key).Select(p=>(p.Key,p.Value.Fingerprint)).SequenceEqual(reviewed.UpdatedContexts.OrderBy(p=>p.Key).Select(p=>(p.Key,p.Value.Fingerprint)))) throw new InvalidOperationException("Project changed after impact review.");
   project.QsProfile=proposed;
   // One audit record is written per reviewed item id, after the profile has already been
   // replaced.
   foreach(var c in reviewed.UpdatedContexts.Keys) project.QsAnalysisAudit.Add(new AnalysisAuditRecord(Guid.NewGuid(),project.ProjectId,null,"Pricing context changed; saved costs and overrides retained",engineer,c.ToString(),DateTimeOffset.UtcNow));
 }
}
