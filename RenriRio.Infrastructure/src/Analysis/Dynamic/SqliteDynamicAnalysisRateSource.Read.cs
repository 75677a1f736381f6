/*
 * Builds a snapshot of cost evidence for one country and currency from the local SQLite cost
 * database. Read turns the requested country into a key and returns an empty snapshot with a note
 * when the key is empty or the database file is missing. Otherwise it runs one joined query
 * filtered by status, currency and date, and rows come back newest first. The SQL does no country
 * matching: a row is kept only when its resolved country gives the same key. Each kept row becomes
 * one evidence record, and a closing note reports the count.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Analysis.Dynamic;

public sealed partial class SqliteDynamicAnalysisRateSource
{
    /// <summary>
    /// Reads the visible cost evidence of the Local Cost Database in the project currency and dated
    /// no later than the pricing date, newest first, and keeps the rows whose location (or the
    /// country of their price list or project) is the project country. The database is opened read
    /// only; a missing database gives an empty snapshot with a note.
    /// </summary>
    private DynamicRateSnapshot Read(string country, string currency, DateOnly pricingDate, CancellationToken cancellationToken)
    {
        // The requested country and each row's country both go through NormalizeCountry, and only
        // equal keys match; an empty key ends the read before the database is touched.
        var key = NormalizeCountry(country);
        if (key.Length == 0) return new DynamicRateSnapshot([], ["Project country is not recognised; no Local Cost Database rates were applied."]);
        if (!File.Exists(_path)) return new DynamicRateSnapshot([], ["No Local Cost Database exists yet; missing component rates remain editable."]);
        // The existence check above comes first, so a missing file gives its note rather than a
        // failed read-only open.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // A row's country is its own location, else the country of the price list or project that
        // its parent_id points to. An empty price date compares below any day, so undated rows
        // pass the date filter.
        command.CommandText = """
            SELECT e.evidence_id,COALESCE(e.original_description,''),COALESCE(n.discipline,0),COALESCE(NULLIF(e.location,''),NULLIF(p.country,''),NULLIF(j.country,''),''),
              COALESCE(e.currency,''),COALESCE(e.unit,''),e.rate,COALESCE(e.price_date,''),COALESCE(c.item_role,0),e.status,COALESCE(c.vat_status,0),e.source_type,COALESCE(e.source_file,'')
            FROM cost_evidence e
            LEFT JOIN cost_evidence_normalized n ON n.evidence_id=e.evidence_id
            LEFT JOIN cost_commercial_profiles c ON c.evidence_id=e.evidence_id
            LEFT JOIN material_price_lists p ON p.id=e.parent_id
            LEFT JOIN cost_projects j ON j.id=e.parent_id
            WHERE e.status NOT IN ($rejected,$archived) AND upper(e.currency)=upper($currency) AND COALESCE(e.price_date,'')<$nextDay
            ORDER BY e.price_date DESC,e.evidence_id;
            """;
        command.Parameters.AddWithValue("$rejected", (int)CostDataStatus.Rejected);
        command.Parameters.AddWithValue("$archived", (int)CostDataStatus.Archived);
        command.Parameters.AddWithValue("$currency", currency.Trim());
        // Dates are compared as text: the day after the pricing date, written yyyy-MM-dd, sorts
        // above any date or timestamp text on the pricing date itself, so that whole day is
        // included.
        command.Parameters.AddWithValue("$nextDay", pricingDate.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var evidence = new List<DynamicRateEvidence>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (NormalizeCountry(reader.GetString(3)) != key) continue;
            // Column indexes follow the SELECT list, with 9 status, 10 VAT status and 11 source
            // type. A price date that does not parse becomes null, and a row counts as excluding
            // VAT whenever its VAT status is anything but Included.
            evidence.Add(new DynamicRateEvidence(reader.GetString(0), reader.GetString(1), (MepDiscipline)reader.GetInt32(2), key, reader.GetString(4).ToUpperInvariant(),
                reader.GetString(5), reader.GetDecimal(6),
                DateTimeOffset.TryParse(reader.GetString(7), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null,
                (CostItemRole)reader.GetInt32(8), (CostSourceType)reader.GetInt32(11) == CostSourceType.MaterialPriceList,
                (CostDataStatus)reader.GetInt32(9) == CostDataStatus.Verified, (CostVatStatus)reader.GetInt32(10) != CostVatStatus.Included,
                "Local Cost Database: " + Path.GetFileName(reader.GetString(12))));
        }
        return new DynamicRateSnapshot(evidence, [$"{evidence.Count} Local Cost Database rate(s) read for {key} in {currency.Trim().ToUpperInvariant()} up to {pricingDate:yyyy-MM-dd}."]);
    }
}
