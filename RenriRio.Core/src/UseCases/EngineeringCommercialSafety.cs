/*
 * Sorts BOQ items commercially: whether an item is an allowance, by provisional status or by
 * English or Arabic allowance wording, and whether it counts toward the base tender.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class EngineeringCommercialSafety
{
    private static readonly Regex Allowance = ScopeAddOnRuleCatalog.Rx(@"\bprovisional sum\b|\bprime cost\b|\bPC sum\b|مبلغ احتياطي|مبلغ تقديري");
    /// <summary>
    /// Description and general description are joined with a space, so the phrases are looked for
    /// in either field.
    /// </summary>
    public static bool IsAllowance(BoqItem item) => item.Engineering?.CommercialStatus == CommercialStatus.Provisional || Allowance.IsMatch(ScopeAddOnRuleCatalog.Text(item.Description + " " + item.GeneralDescription));
    /// <summary>
    /// An item with no engineering data has a null status, which matches none of the excluded
    /// statuses, so it takes part.
    /// </summary>
    public static bool ParticipatesInBaseTender(BoqItem item) => item.Engineering?.CommercialStatus is not (CommercialStatus.Excluded or CommercialStatus.Alternative or CommercialStatus.ClientSupply or CommercialStatus.ForInformationOnly);
}
