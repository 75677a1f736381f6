/*
 * Assesses how a BOQ item prices testing and commissioning, separating actual cost from a
 * percentage-based commercial factor, and records engineer approval of that factor. Assess derives
 * both amounts, fingerprints its inputs with SHA-256 and lists review notes. Approve briefly
 * installs a candidate configuration on the item and calls Assess to get the fingerprint. It then
 * restores the item's original configuration and returns the candidate carrying a signed approval.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;
namespace RenriRio.Core.PricingIntelligence;
/// <summary>
/// A non-empty Review list marks the assessment as needing engineer attention; the amounts are
/// reported as computed, not repriced.
/// </summary>
public sealed record TestingCommercialAssessment(decimal ActualDirectCost,decimal CommercialAllowance,decimal AdditionalRisk,decimal Rate,string Source,string Purpose,string Basis,string Scope,string Country,Guid? ProjectId,bool ExplicitCostExists,bool SeparatelyIntended,bool Approved,string Fingerprint,IReadOnlyList<string> Review)
{public bool RequiresReview=>Review.Count>0;}
public static class TestingCommercialReview
{public const string Version="TC-1";
 public static TestingCommercialAssessment Assess(RenriRio.Core.Domain.BoqItem item,string country,string scope,Applicability testing,Guid?expectedProjectId=null){
  var cfg=item.CommercialTcConfiguration;
  // Keeps testing and commissioning components that either add cost or replace the base rate, and
  // drops any the QS has superseded.
  var costs=(item.EngineeringAnalysis?.Components??Array.Empty<EngineeringCostComponent>()).Where(c=>(c.Kind==EngineeringCostKind.Testing||c.Kind==EngineeringCostKind.Commissioning)&&(c.Participation==EngineeringCostParticipation.Additional||(c.Participation==EngineeringCostParticipation.IncludedInBoq&&c.ReplacesBaseRate))&&(item.QsAppliedCosts?.SupersededComponents?.Contains(c.Id)!=true)).ToArray();
  // Converts component totals to a per-unit value: with item quantity 10, a component of quantity
  // 20 at rate 5 gives 100/10 = 10. A zero or negative quantity yields 0 instead of dividing.
  decimal explicitValue=item.Quantity<=0?0:costs.Sum(c=>(RenriRio.Core.UseCases.EngineeringPriceAnalysisService.ComponentQuantity(item,c)??0)*c.UnitRate/item.Quantity);
  decimal actual=(item.QsAppliedCosts?.TestingCost??0)+explicitValue;
  bool explicitExists=item.QsAppliedCosts?.TestingCost is not null||costs.Length>0;
  // This is the part of the priced T&C amount not covered by the QS cost; a priced 8 with a QS
  // cost of 3 leaves a factor of 5.
  decimal factor=item.Pricing.TestingAndCommissioningCost-(item.QsAppliedCosts?.TestingCost??0);
  string source=cfg?.Source??"Saved item/project factor; legacy default when unchanged";
  string purpose=cfg?.Purpose??"Commercial allowance — not an actual testing quotation";
  string basis=cfg?.CalculationBasis??"Total direct cost";
  // Any change to these inputs changes the hash and so invalidates a stored approval.
  string hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{Version,item.Id,country,scope,Responsibility=testing,item.TestingRate,Actual=actual,Factor=factor,item.Quantity,Components=costs.Select(c=>new{c.Id,c.UnitRate,c.FixedQuantity,c.QuantityFactor,c.QuantityBasis,c.PriceEvidence}),Source=cfg?.Source,Purpose=cfg?.Purpose,Basis=cfg?.CalculationBasis,ApplicableScope=cfg?.ApplicableScope,ConfiguredCountry=cfg?.Country,cfg?.ProjectId,cfg?.SeparateRisk,cfg?.DistinctScopeReason}))));
  // An approval counts only when it is complete, made for the current version and current
  // fingerprint, and, if a project is expected, made for that project.
  var approval=cfg?.Approval;bool approved=approval is not null&&!string.IsNullOrEmpty(approval.Engineer)&&!string.IsNullOrEmpty(approval.Reason)&&approval.AtUtc!=default&&approval.Version==Version&&approval.Fingerprint==hash&&(expectedProjectId is null||cfg?.ProjectId==expectedProjectId);
  var review=new List<string>();
  if(item.TestingRate>0&&cfg is null)review.Add("T&C factor has historical/default provenance; confirm source, purpose and calculation basis. Existing mathematics retained.");
  if(explicitExists&&factor>0&&(!approved||cfg is null||string.IsNullOrEmpty(cfg.Source)||string.IsNullOrEmpty(cfg.Purpose)||string.IsNullOrEmpty(cfg.DistinctScopeReason)))review.Add("Actual T&C cost plus a percentage requires an explicit distinct commercial reason and current engineer approval. Draft mathematics retained; not tender-ready.");
  if(testing is Applicability.ByClient or Applicability.ByOthers or Applicability.NotApplicable or Applicability.Unspecified or Applicability.IncludedElsewhere&&(actual>0||factor>0))review.Add("T&C cost conflicts with excluded/by-others/separately-measured scope. Review without automatic repricing.");
  if(cfg is not null&&((cfg.Country.Length>0&&cfg.Country!=country)||(cfg.ApplicableScope.Length>0&&cfg.ApplicableScope!=scope)))review.Add("T&C factor applicability differs from the current country/scope.");
  if(approval is not null&&!approved)review.Add("T&C approval is stale or incomplete for this item/context/version.");
  if(expectedProjectId is not null&&cfg?.ProjectId is{} configuredProjectId&&configuredProjectId!=expectedProjectId.Value)review.Add("T&C provenance/approval belongs to another project; engineer review required. Prices retained.");
  // When an explicit cost exists, the factor is reported as additional risk rather than as
  // commercial allowance, never as both.
  return new(actual,explicitExists?0:factor,explicitExists?factor:0,item.TestingRate,source,purpose,basis,scope,country,cfg?.ProjectId,explicitExists,cfg?.SeparateRisk??false,approved,hash,review);}
 public static CommercialTcConfiguration Approve(RenriRio.Core.Domain.BoqItem item,ResolvedItemPricingContext context,Guid projectId,string source,string purpose,string reason,string engineer){
  if((new[]{source,purpose,reason,engineer}).Any(string.IsNullOrWhiteSpace))throw new ArgumentException("Source, purpose, distinct commercial reason and engineer are required.");
  // Approval is cleared, so the candidate stays unapproved until the signed approval is attached
  // below.
  var config=(item.CommercialTcConfiguration??new(source,purpose,false,""))with{Source=source.Trim(),Purpose=purpose.Trim(),DistinctScopeReason=reason.Trim(),ApplicableScope=context.CommercialScope,Country=context.Country,ProjectId=projectId,Approval=null};
  var original=item.CommercialTcConfiguration;bool separate=item.HasSeparateCommercialTcRisk;
  // The item is swapped only for the fingerprint calculation, and finally restores the original
  // whether this returns or throws.
  try{item.CommercialTcConfiguration=config;if(item.HasSeparateCommercialTcRisk!=separate)throw new InvalidOperationException("Completing this legacy risk configuration would change the formula result. Separate pricing-method approval is required; no value was changed.");
   // The fingerprint depends on the Testing state passed here, so later assessments must see the
   // same state for the approval to hold.
   var assessment=Assess(item,context.Country,context.CommercialScope,context.Responsibilities["Testing"].State);
   return config with{Approval=new(engineer.Trim(),reason.Trim(),DateTimeOffset.UtcNow,Version,assessment.Fingerprint)};}
  finally{item.CommercialTcConfiguration=original;}}
}
