/*
 * Lists which components of each family are priced at which work stages. For a requested family
 * and stage, it turns that list into one decision per component.
 */
namespace RenriRio.Core.PricingIntelligence;
using Domain;

// Maps family components to the work stages in which they are priced.
public static class StageRuleProvider
{
 static readonly StageComponent[] Rules=
 {
  new("E-SOCKET","conduit",new[]{WorkStage.FirstFix}),new("E-SOCKET","back-box",new[]{WorkStage.FirstFix}),
  new("E-SOCKET","main-material",new[]{WorkStage.SecondFix,WorkStage.FinalFix}),new("E-SOCKET","faceplate",new[]{WorkStage.SecondFix,WorkStage.FinalFix}),
  new("E-SOCKET","terminations",new[]{WorkStage.SecondFix,WorkStage.FinalFix}),new("E-DATA-OUTLET","back-box",new[]{WorkStage.FirstFix}),
  new("E-DATA-OUTLET","equipment",new[]{WorkStage.SecondFix,WorkStage.FinalFix})
 };
 sealed record StageComponent(string Family,string Component,WorkStage[] Stages);
 /// <summary>
 /// True only for first, second or final fix and a family that has at least one rule.
 /// </summary>
 public static bool HasCoverage(string family,WorkStage stage)=>stage is WorkStage.FirstFix or WorkStage.SecondFix or WorkStage.FinalFix && Rules.Any(r=>r.Family==family);
 public static IReadOnlyList<ResolvedPricingDecision> Resolve(string family,WorkStage stage)
 {
  if(!HasCoverage(family,stage))return Array.Empty<ResolvedPricingDecision>();
  // Both applicability values follow stage membership: E-SOCKET at FirstFix gives conduit and
  // back-box Applicable and the other three components NotApplicable.
  return Rules.Where(r=>r.Family==family).Select(r=>{var scope=r.Component; string apply=r.Stages.Contains(stage)?"Applicable":"NotApplicable";string supply=r.Stages.Contains(stage)?"Applicable":"NotApplicable"; var evidence=new PricingEvidence("Family work-stage mapping","","",null,null,"",family+"/"+stage,EvidencePriority.ProjectDefault,EvidenceConfidence.Confirmed,KnowledgeStatus.GeneralDefault,"1");return new ResolvedPricingDecision("component."+scope,apply,supply,evidence,false);}).ToArray();
 }
}
