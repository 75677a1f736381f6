/*
 * Declares an asynchronous batch read of a rate snapshot for one country, currency and pricing
 * date.
 */
using System.Text.Json;

namespace RenriRio.Core.Analysis.Dynamic;

public interface IDynamicAnalysisRateSource
{
    Task<DynamicRateSnapshot> ReadBatchAsync(string country, string currency, DateOnly pricingDate, CancellationToken cancellationToken = default);
}
