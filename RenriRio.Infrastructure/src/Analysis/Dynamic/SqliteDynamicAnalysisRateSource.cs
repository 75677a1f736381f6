/*
 * Reads the dynamic component rates for a country, currency and pricing date from a local SQLite
 * cost database. ReadBatchAsync runs the synchronous Read on a thread-pool task, and a SQLite
 * failure becomes an empty snapshot that carries one warning. NormalizeCountry maps codes and
 * English or Arabic country names onto the profile keys of DynamicCountryResolver.
 */
using Microsoft.Data.Sqlite;
using RenriRio.Core.Analysis.Dynamic;

namespace RenriRio.Infrastructure.Analysis.Dynamic;

public sealed partial class SqliteDynamicAnalysisRateSource(string databasePath) : IDynamicAnalysisRateSource
{
    private readonly string _path = databasePath;
    public Task<DynamicRateSnapshot> ReadBatchAsync(string country, string currency, DateOnly pricingDate, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // A SqliteException becomes an empty snapshot only while cancellation has not been
        // requested; after cancellation it propagates to the caller.
        try { return Read(country, currency, pricingDate, cancellationToken); }
        catch (SqliteException ex) when (!cancellationToken.IsCancellationRequested)
        { return new DynamicRateSnapshot([], ["Local Cost Database could not be read (SQLite " + ex.SqliteErrorCode + "). Existing project prices are retained; missing component rates remain editable."]); }
    }, cancellationToken);

    private static string NormalizeCountry(string source)
    {
        // Trimming and upper-casing let a lower-case code such as " eg " match the profile key
        // "EG" directly.
        var key = source.Trim().ToUpperInvariant();
        if (DynamicCountryResolver.Profiles.ContainsKey(key)) return key;
        // Any name that is not listed maps to an empty string, for example "France" gives "".
        return key switch { "EGYPT" or "مصر" => "EG", "KSA" or "SAUDI ARABIA" or "السعودية" => "SA", "KUWAIT" or "الكويت" => "KW", "UAE" or "الإمارات" or "UNITED ARAB EMIRATES" => "AE", "QATAR" or "قطر" => "QA", "BAHRAIN" or "البحرين" => "BH", "OMAN" or "عمان" => "OM", "GENERIC INTERNATIONAL" => "INT", _ => "" };
    }
}
