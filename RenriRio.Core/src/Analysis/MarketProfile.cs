/*
 * Record pairing a currency with named rate and factor lookups.
 */
namespace RenriRio.Core.Analysis;

public sealed record MarketProfile(
    string Id,
    string Currency,
    Dictionary<string,decimal> Rates,
    Dictionary<string,decimal> Factors);
