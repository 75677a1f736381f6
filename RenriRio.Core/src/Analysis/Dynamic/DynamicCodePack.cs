/*
 * Groups a list of DynamicCodeRule entries with the country, authority, code family, edition and
 * effective date they share.
 */
using System.Text.Json.Serialization;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Active defaults to true when the argument is omitted.
/// </summary>
public sealed record DynamicCodePack(
    string Id,
    string Version,
    string Country,
    string Authority,
    string CodeFamily,
    string Edition,
    DateOnly EffectiveDate,
    List<DynamicCodeRule> Rules,
    bool Active = true);
