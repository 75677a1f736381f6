/*
 * Converter snapshot whose Change and Percent compare the last two history days for one reference
 * currency.
 */
namespace RenriRio.Infrastructure.Tools;
public sealed record FxMarketState(
    string Country,
    string ManualCurrency,
    string Quote,
    FxHistory? History,
    string Status,
    bool Refreshing,
    bool LocationStale,
    bool CacheWritable)
{
    public IReadOnlyDictionary<string, ConverterQuote> CurrentQuotes { get; init; }
        = new Dictionary<string, ConverterQuote>();
    public string HistoryStatus { get; init; } = "unavailable";

    /// <summary>
    /// Null unless at least two days exist, including when History is null; 3.75 then 3.76 gives
    /// 0.01.
    /// </summary>
    public decimal? Change(string source) => !(History?.Days.Length >= 2)
        ? null
        : History!.Days[^1].Rate(source) - History.Days[^2].Rate(source);

    public decimal? Percent(string source)
    {
        var change = Change(source);

        // Continuing that example, 0.01 / 3.75 * 100 is about 0.267.
        return change is null || History is null
            ? null
            : change.Value / History.Days[^2].Rate(source) * 100;
    }
}
