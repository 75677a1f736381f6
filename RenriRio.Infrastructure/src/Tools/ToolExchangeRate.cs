/*
 * Immutable record of one dated base-to-quote rate with its retrieval time.
 */
namespace RenriRio.Infrastructure.Tools;
public sealed record ToolExchangeRate(string Base,string Quote,decimal Rate,DateOnly Date,DateTimeOffset RetrievedUtc);
