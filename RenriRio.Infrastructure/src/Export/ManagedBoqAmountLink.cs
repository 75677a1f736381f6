/*
 * Pairs a cell with its formula, optional cached value and added headers.
 */
namespace RenriRio.Infrastructure.Export;

internal sealed record ManagedBoqAmountLink(
    string Cell,
    string Formula,
    decimal? CachedValue,
    IReadOnlyList<string> AddedHeaders);
