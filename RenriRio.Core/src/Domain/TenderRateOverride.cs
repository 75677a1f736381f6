/*
 * Records a manually set tender unit rate with the engineer, UTC time and reason.
 */
namespace RenriRio.Core.Domain;

public sealed record TenderRateOverride(
    decimal UnitRate,
    string Engineer,
    DateTimeOffset AtUtc,
    string Reason);
