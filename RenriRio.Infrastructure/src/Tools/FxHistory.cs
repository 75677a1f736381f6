/*
 * Stores daily rates against three reference currencies, grouped into a history with a quote and
 * retrieval time.
 */
namespace RenriRio.Infrastructure.Tools;
public sealed record FxDay(DateOnly Date, decimal Usd, decimal Sar, decimal Aed)
{
    /// <summary>
    /// Codes match exactly, so lowercase codes throw.
    /// </summary>
    public decimal Rate(string source) => source switch
    {
        "USD" => Usd,
        "SAR" => Sar,
        "AED" => Aed,
        _ => throw new ArgumentException("Fixed reference currency required.")
    };
}

public sealed record FxHistory(
    string Quote,
    DateTimeOffset RetrievedUtc,
    FxDay[] Days);
