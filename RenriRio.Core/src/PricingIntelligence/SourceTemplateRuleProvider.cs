/*
 * Builds a driver-and-rate override for one analysis template from the profile's country rules and
 * market rates. Any rule or rate that fails a check throws InvalidDataException instead of being
 * skipped.
 */
namespace RenriRio.Core.PricingIntelligence;
using Analysis;

// Resolves template driver and rate inputs from approved country rules and market rates.
internal static class SourceTemplateRuleProvider
{
 internal static ProjectAnalysisOverride ResolveSourceInputs(AnalysisTemplateVersion template,QsProjectProfile profile,string? currency=null)
 {
  // constants holds the template constants plus every driver default and feeds the rule formulas;
  // drivers receives only values set by rules.
  var drivers=new Dictionary<string,decimal>();var constants=new Dictionary<string,decimal>(template.Constants);foreach(var d in template.Drivers)constants[d.Cell]=d.DefaultValue;
  foreach(var rule in profile.CountryRules.Where(r=>r.CountryCode==profile.Country && r.Approval==RuleApprovalState.Approved && r.RuleKey.StartsWith(template.TemplateId+"/",StringComparison.Ordinal)))
  {
   // One incomplete or not-yet-effective approved rule fails the whole resolution.
   if(rule.SourceReference.Length==0||rule.ApprovedBy.Length==0||rule.CodeEdition.Length==0||rule.Version.Length==0||rule.EffectiveDate>profile.PricingDate)throw new InvalidDataException("Country rule has incomplete approval/source metadata or is not effective on the pricing date.");
   if(rule.CodeEdition!=profile.CodeEdition)throw new InvalidDataException("Country rule edition does not match the selected project edition.");
   // The cell is the key after "TemplateId/": for template "T1", the key "T1/B4" gives B4.
   string cell=rule.RuleKey[(template.TemplateId.Length+1)..];var driver=template.Drivers.SingleOrDefault(d=>d.Cell==cell)??throw new InvalidDataException("Country rule refers to an unknown engineering driver.");
   if(driver.Unit!=rule.Unit)throw new InvalidDataException("Country rule unit differs from the source engineering driver.");
   // Formulas read constants and defaults, not values from earlier rules, because constants is not
   // updated here.
   decimal value=rule.Formula.Length>0?QsFormula.Compile(rule.Formula).Evaluate(r=>constants.TryGetValue(r,out var x)?x:throw new InvalidDataException("Unknown country formula input.")):rule.Value;
   // Only the minimum is checked, and a later rule for the same cell overwrites the earlier value.
   if(value<driver.Minimum)throw new InvalidDataException("Country driver violates its valid range.");drivers[cell]=value;
  }
  var rates=new Dictionary<string,decimal>();
  if(profile.Market is {} m)
  {
   // When market rates exist, the currency argument must equal their currency, ignoring case.
   if(currency is null||!string.Equals(m.Currency,currency,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Market rates require their original currency; no implicit conversion is allowed.");
   // Components without a market rate are left out, and zero is accepted.
   foreach(var c in template.Components){string key=template.TemplateId+"/"+c.Id;if(m.Rates.TryGetValue(key,out var r)){if(r<0)throw new InvalidDataException("Market unit rates cannot be negative.");rates[c.Id]=r;}}
  }
  return new ProjectAnalysisOverride{Drivers=drivers,Rates=rates};
 }
}
