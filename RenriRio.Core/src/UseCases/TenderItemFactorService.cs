/*
 * Validates a rate and writes it to the matching BoqItem rate property, chosen by property name.
 * Set first checks that the name is a factor and the rate is in range. It then refuses to switch
 * testing on when the engineering analysis already prices testing as a component, and only then
 * assigns.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

public static class TenderItemFactorService
{
/// <summary>
/// Matching is exact and case-sensitive against eleven property names, and the switch in Set has
/// one case for each.
/// </summary>
public static bool IsFactor(string property)=> property is nameof(BoqItem.VatRate)
 or nameof(BoqItem.TransportationRate) or nameof(BoqItem.PlantEquipmentRate) or nameof(BoqItem.StorageHandlingRate)
 or nameof(BoqItem.RiskContingencyRate) or nameof(BoqItem.WastageRate) or nameof(BoqItem.TestingRate) or nameof(BoqItem.ToolsRate)
 or nameof(BoqItem.HseQaQcBimRate) or nameof(BoqItem.OverheadsRate) or nameof(BoqItem.TargetProfitMarginRate);
public static void Set(BoqItem item,string property,decimal rate)
{
 // Rates are fractions, so 0.15 means 15%. The bounds 0 and 1 are inclusive, except for the profit
 // margin: 1 is accepted for VatRate but rejected for TargetProfitMarginRate.
 if(!IsFactor(property)||rate<0||rate>1|| property==nameof(BoqItem.TargetProfitMarginRate)&&rate>=1)
  throw new ArgumentException("Enter a percentage from 0 to 100; profit margin must be below 100%.");
 // The check applies only when the rate is above zero, so setting 0 always passes it. A null
 // EngineeringAnalysis also skips it. Otherwise it blocks when a Testing, Commissioning or
 // HseQaQcBimSurvey component is Additional, or is IncludedInBoq with ReplacesBaseRate.
 if(property==nameof(BoqItem.TestingRate)&&rate>0&&item.EngineeringAnalysis is {} engineering
  &&engineering.Components.Any(component=>component.Kind is EngineeringCostKind.Testing or EngineeringCostKind.Commissioning or EngineeringCostKind.HseQaQcBimSurvey&&(component.Participation==EngineeringCostParticipation.Additional||component.Participation==EngineeringCostParticipation.IncludedInBoq&&component.ReplacesBaseRate)))
  throw new InvalidOperationException("Testing is already priced as a component. Resolve the overlap before enabling its cost factor.");
 // Every name that reaches here has passed IsFactor, so each one has a case.
 switch(property)
 {
 case nameof(BoqItem.VatRate):item.VatRate=rate;break;case nameof(BoqItem.TransportationRate):item.TransportationRate=rate;break;
 case nameof(BoqItem.StorageHandlingRate):item.StorageHandlingRate=rate;break;case nameof(BoqItem.WastageRate):item.WastageRate=rate;break;
 case nameof(BoqItem.ToolsRate):item.ToolsRate=rate;break;case nameof(BoqItem.PlantEquipmentRate):item.PlantEquipmentRate=rate;break;
 case nameof(BoqItem.TestingRate):item.TestingRate=rate;break;case nameof(BoqItem.HseQaQcBimRate):item.HseQaQcBimRate=rate;break;
 case nameof(BoqItem.RiskContingencyRate):item.RiskContingencyRate=rate;break;case nameof(BoqItem.OverheadsRate):item.OverheadsRate=rate;break;
 case nameof(BoqItem.TargetProfitMarginRate):item.TargetProfitMarginRate=rate;break;
 }
}
}
