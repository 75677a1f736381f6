/*
 * Provides cost-evidence search and the search index behind it, stored in SQLite. SearchAsync
 * parses the query text into a technical identity, collects candidates from a full-text stage and
 * an attribute stage (falling back to a broader load when both are empty), and ranks each one with
 * the technical ranker. It caps the score when the commercial identity check fails, then sorts and
 * pages the results. Indexing writes one normalized row and one full-text row per evidence at
 * schema version 3, inside a transaction. Recorded search feedback adds learned aliases, which
 * later query parses use.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Persistence;

public sealed partial class SqliteCostDatabase : ICostDatabase
{
    /// <summary>
    /// Returns at most 500 requirements, most recently imported first. Columns are read by
    /// position, so the SELECT order must match the TechnicalRequirement constructor order.
    /// </summary>
    public async Task<IReadOnlyList<TechnicalRequirement>> GetTechnicalRequirementsAsync(CancellationToken token = default)
    {
        await using var connection = await OpenAsync(token);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT id,source_file,source_hash,source_page,requirement_type,original_text,product_family,parser_version FROM cost_technical_requirements ORDER BY imported_at DESC LIMIT 500;";
        var result = new List<TechnicalRequirement>();
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            result.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7)));
        return result;
    }

    /// <summary>
    /// Blank or whitespace-only text skips ranking entirely and goes to the text-less search path.
    /// </summary>
    public async Task<CostSearchPage> SearchAsync(CostSearchQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(query.Text))
            return await SearchWithoutTextAsync(connection, query, cancellationToken);

        // The learned aliases from recorded feedback are passed here, so past selections influence
        // how new queries are parsed.
        var queryIdentity = _entityExtractor.Parse(query.Text, query.Unit, query.Brand, _learnedAliases);
        // Only the query text is analysed commercially; the other fields are empty and VAT is
        // treated as not stated.
        var queryCommercial = CommercialPriceIntelligenceEngine.AnalyzeItem(query.Text, string.Empty, string.Empty, string.Empty, CostVatStatus.NotStated);
        // Keying by evidence id with ordinal comparison removes duplicates. A later stage
        // overwrites an earlier entry for the same id, so attribute-stage results replace
        // full-text ones.
        var candidates = new Dictionary<string, IndexedEvidence>(StringComparer.Ordinal);
        var ftsQuery = BuildFtsQuery(queryIdentity);
        // The full-text stage runs only when the built FTS query is non-empty. Both stages are
        // capped at 2000 rows each.
        if (ftsQuery.Length > 0)
            foreach (var item in await LoadCandidatesAsync(connection, query, queryIdentity, true, ftsQuery, 2000, cancellationToken))
                candidates[item.Evidence.EvidenceId] = item;
        foreach (var item in await LoadCandidatesAsync(connection, query, queryIdentity, false, string.Empty, 2000, cancellationToken))
            candidates[item.Evidence.EvidenceId] = item;
        // The fallback load (at most 1000 rows) runs only when neither stage returned anything.
        if (candidates.Count == 0)
            foreach (var item in await LoadFallbackCandidatesAsync(connection, query, 1000, cancellationToken))
                candidates[item.Evidence.EvidenceId] = item;

        var ranked = candidates.Values.Select(item =>
        {
            var match = MepTechnicalMatchRanker.Rank(queryIdentity, item.Identity);
            // The candidate's commercial identity is rebuilt from the attributes stored on the
            // evidence, not re-parsed from its text.
            var candidateCommercial = new CostCommercialIdentity
            {
                ProductFamily = item.Evidence.ProductFamily,
                ItemRole = item.Evidence.ItemRole,
                MainSize = item.Evidence.MainSize,
                BranchSize = item.Evidence.BranchSize,
                Pn = item.Evidence.Pn,
                Sdr = item.Evidence.Sdr,
                TechnicalClass = item.Evidence.TechnicalClass
            };
            // A failed commercial check caps the score at 44, so 80 becomes 44 while 30 stays 30.
            // It marks the result as no meaningful match and appends the reason to both the
            // conflicts and the explanation. The candidate stays in the list unless its score is
            // zero.
            if (!CommercialPriceIntelligenceEngine.CanBeExactMatch(queryCommercial, candidateCommercial, out var commercialReason))
                match = match with
                {
                    Score = Math.Min(match.Score, 44),
                    Confidence = CostMatchConfidence.NoMeaningfulMatch,
                    ConflictingAttributes = [.. match.ConflictingAttributes, commercialReason],
                    Explanation = match.Explanation + " Commercial identity guard: " + commercialReason,
                    ResultGroup = "Invalid Exact Match"
                };
            var formatted = FormatIdentity(item.Identity);
            // The score is divided by 100, so a ranker score of 87 becomes 0.87. Candidates whose
            // resulting score is not above zero are dropped.
            return item.Evidence with
            {
                MatchScore = match.Score / 100m,
                NormalizedItem = formatted,
                MatchedAttributes = string.Join(" • ", match.MatchedAttributes),
                MatchExplanation = match.Explanation,
                SearchConfidence = match.Confidence,
                ResultGroup = match.ResultGroup
            };
        }).Where(item => item.MatchScore > 0).ToList();
        // In Newest, evidence without a price date sorts last, because null is the lowest value in
        // a descending order. Oldest maps null to the maximum date for the same effect. The
        // default order is relevance, then confidence, then newest date.
        IReadOnlyList<CostEvidence> ordered = query.Sort switch
        {
            CostSortOrder.Newest => ranked.OrderByDescending(item => item.PriceDate).ThenByDescending(item => item.MatchScore).ToList(),
            CostSortOrder.Oldest => ranked.OrderBy(item => item.PriceDate ?? DateTimeOffset.MaxValue).ThenByDescending(item => item.MatchScore).ToList(),
            CostSortOrder.LowestRate => ranked.OrderBy(item => item.Rate).ThenByDescending(item => item.MatchScore).ToList(),
            CostSortOrder.HighestRate => ranked.OrderByDescending(item => item.Rate).ThenByDescending(item => item.MatchScore).ToList(),
            _ => ranked.OrderByDescending(item => item.MatchScore).ThenByDescending(item => item.SearchConfidence).ThenByDescending(item => item.PriceDate).ToList()
        };
        // A page below 1 becomes 1, and the size is clamped to 1..500. For example, page 3 with
        // size 50 skips 100 items. The total count covers every ranked item, not just this page.
        var page = Math.Max(1, query.Page);
        var size = Math.Clamp(query.PageSize, 1, 500);
        return new CostSearchPage(ordered.Skip((page - 1) * size).Take(size).ToArray(), ordered.Count, page, size);
    }

    /// <summary>
    /// A migration backup is made, if one is required, before the connection is opened and
    /// reindexing starts.
    /// </summary>
    public async Task<CostReindexResult> ReindexAsync(CancellationToken cancellationToken = default)
    {
        CreateMigrationBackupIfRequired();
        await using var connection = await OpenAsync(cancellationToken);
        return await ReindexCoreAsync(connection, cancellationToken);
    }

    public async Task RecordSearchFeedbackAsync(CostSearchFeedback feedback, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var normalized = MepDescriptionNormalizer.Normalize(feedback.QueryText);
        var family = feedback.SelectedFamily;
        // When no family was supplied, the family of the chosen evidence is read from its
        // normalized row. A missing row gives a null scalar, which Convert.ToString turns into an
        // empty string.
        if (family.Length == 0)
        {
            var lookup = connection.CreateCommand();
            lookup.CommandText = "SELECT family FROM cost_evidence_normalized WHERE evidence_id=$id;";
            Add(lookup, "$id", feedback.SelectedEvidenceId);
            var scalar = await lookup.ExecuteScalarAsync(cancellationToken);
            family = Convert.ToString(scalar) ?? string.Empty;
        }

        var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO cost_search_feedback(id,query_text,query_normalized,selected_evidence_id,selected_family,selected_at,selected_by) VALUES($id,$query,$normalized,$evidence,$family,$date,$actor);";
        // The id is a new GUID in "N" format: 32 hex digits with no hyphens.
        Add(command, "$id", Guid.NewGuid().ToString("N"));
        Add(command, "$query", feedback.QueryText);
        Add(command, "$normalized", normalized);
        Add(command, "$evidence", feedback.SelectedEvidenceId);
        Add(command, "$family", family);
        Add(command, "$date", DbDate(feedback.SelectedAtUtc));
        Add(command, "$actor", feedback.SelectedBy);
        await command.ExecuteNonQueryAsync(cancellationToken);
        // An alias is learned in memory only when both the normalized query and the family are
        // non-empty. It maps the normalized query to that family.
        if (normalized.Length > 0 && family.Length > 0)
            _learnedAliases[normalized] = family;
        // The extractor cache is cleared on every call, even when no alias was learned.
        _entityExtractor.ClearCache();
    }

    /// <summary>
    /// Reindexes when the total evidence count differs from the number of rows normalized at schema
    /// version 3, then loads the learned aliases.
    /// </summary>
    private async Task EnsureSearchIndexAsync(SqliteConnection connection, CancellationToken token)
    {
        var counts = connection.CreateCommand();
        counts.CommandText = "SELECT (SELECT COUNT(*) FROM cost_evidence),(SELECT COUNT(*) FROM cost_evidence_normalized WHERE schema_version=$version);";
        Add(counts, "$version", 3);
        await using var reader = await counts.ExecuteReaderAsync(token);
        await reader.ReadAsync(token);
        var evidence = reader.GetInt32(0);
        var indexed = reader.GetInt32(1);
        // The reader is closed before any reindex issues further commands and a transaction on the
        // same connection.
        await reader.DisposeAsync();
        if (evidence != indexed)
            await ReindexCoreAsync(connection, token);
        await LoadLearnedAliasesAsync(connection, token);
    }

    /// <summary>
    /// Selects evidence with no normalized row, an outdated schema version, or no full-text row.
    /// All rows are read into memory before the write transaction begins.
    /// </summary>
    private async Task<CostReindexResult> ReindexCoreAsync(SqliteConnection connection, CancellationToken token)
    {
        var sources = new List<IndexSource>();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT e.evidence_id,e.original_description,e.unit,e.brand,e.material,e.size,e.capacity,e.rating,e.voltage,e.power FROM cost_evidence e LEFT JOIN cost_evidence_normalized n ON n.evidence_id=e.evidence_id WHERE n.evidence_id IS NULL OR n.schema_version<>$version OR NOT EXISTS(SELECT 1 FROM cost_evidence_fts f WHERE f.evidence_id=e.evidence_id);";
        Add(command, "$version", 3);
        await using (var reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token))
                sources.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8), reader.GetString(9)));

        // Failed is returned as zero. An exception on any row rolls back the whole batch instead
        // of being counted.
        var indexed = 0;
        var failed = 0;
        await using var transaction = await connection.BeginTransactionAsync(token);
        try
        {
            // Deletes full-text and normalized rows whose evidence no longer exists, inside the
            // same transaction as the reindex.
            var cleanup = connection.CreateCommand();
            cleanup.Transaction = (SqliteTransaction)transaction;
            cleanup.CommandText = "DELETE FROM cost_evidence_fts WHERE evidence_id NOT IN(SELECT evidence_id FROM cost_evidence); DELETE FROM cost_evidence_normalized WHERE evidence_id NOT IN(SELECT evidence_id FROM cost_evidence);";
            await cleanup.ExecuteNonQueryAsync(token);
            foreach (var source in sources)
            {
                token.ThrowIfCancellationRequested();
                // The technical text is the description followed by material, size, capacity,
                // rating, voltage and power, separated by spaces. Unit and brand are passed
                // separately.
                await IndexEvidenceAsync(connection, (SqliteTransaction)transaction, source.EvidenceId, $"{source.Description} {source.Material} {source.Size} {source.Capacity} {source.Rating} {source.Voltage} {source.Power}", source.Unit, source.Brand, token);
                indexed++;
            }
            await transaction.CommitAsync(token);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled token does not stop the
            // rollback. The original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }

        // The total is counted after commit across all version-3 rows, not only those indexed in
        // this run. The number indexed in this run is returned separately, as the last value.
        var total = connection.CreateCommand();
        total.CommandText = "SELECT COUNT(*) FROM cost_evidence_normalized WHERE schema_version=$version;";
        Add(total, "$version", 3);
        var totalIndexed = Convert.ToInt32(await total.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
        return new(totalIndexed, totalIndexed, failed, MigrationBackupPath(), indexed);
    }

    /// <summary>
    /// Must run inside the caller's transaction. Parsing passes null for aliases, so stored
    /// identities do not depend on learned aliases. The method upserts the normalized row and then
    /// replaces the full-text row.
    /// </summary>
    private async Task IndexEvidenceAsync(SqliteConnection connection, SqliteTransaction transaction, string evidenceId, string technicalDescription, string unit, string brand, CancellationToken token)
    {
        var identity = _entityExtractor.Parse(technicalDescription, unit, brand, null);
        // The full identity is also stored as JSON in attributes_json, alongside the individual
        // columns.
        var json = JsonSerializer.Serialize(identity, _json);
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The upsert keyed on evidence_id keeps one normalized row per evidence. The version 3
        // written here must match the value checked in EnsureSearchIndexAsync and
        // ReindexCoreAsync, or rows will be reindexed repeatedly.
        command.CommandText = """
INSERT INTO cost_evidence_normalized(evidence_id,schema_version,discipline,system,category,family,item_type,material,service,normalized_size,size_mm,nominal_dn,rating,capacity_value,capacity_unit,airflow_cfm,power_kw,voltage_value,phases,poles,cores,cross_section_mm2,dimensions,unit,normalized_en,normalized_ar,aliases,search_tokens,attributes_json,indexed_at)
VALUES($id,$version,$discipline,$system,$category,$family,$itemType,$material,$service,$size,$sizeMm,$dn,$rating,$capacity,$capacityUnit,$airflow,$power,$voltage,$phases,$poles,$cores,$cross,$dimensions,$unit,$en,$ar,$aliases,$tokens,$json,$date)
ON CONFLICT(evidence_id) DO UPDATE SET schema_version=excluded.schema_version,discipline=excluded.discipline,system=excluded.system,category=excluded.category,family=excluded.family,item_type=excluded.item_type,material=excluded.material,service=excluded.service,normalized_size=excluded.normalized_size,size_mm=excluded.size_mm,nominal_dn=excluded.nominal_dn,rating=excluded.rating,capacity_value=excluded.capacity_value,capacity_unit=excluded.capacity_unit,airflow_cfm=excluded.airflow_cfm,power_kw=excluded.power_kw,voltage_value=excluded.voltage_value,phases=excluded.phases,poles=excluded.poles,cores=excluded.cores,cross_section_mm2=excluded.cross_section_mm2,dimensions=excluded.dimensions,unit=excluded.unit,normalized_en=excluded.normalized_en,normalized_ar=excluded.normalized_ar,aliases=excluded.aliases,search_tokens=excluded.search_tokens,attributes_json=excluded.attributes_json,indexed_at=excluded.indexed_at;
""";
        Add(command, "$id", evidenceId);
        Add(command, "$version", 3);
        // Discipline is stored as the enum's integer value.
        Add(command, "$discipline", (int)identity.Discipline);
        Add(command, "$system", identity.System);
        Add(command, "$category", identity.Category);
        Add(command, "$family", identity.Family);
        Add(command, "$itemType", identity.ItemType);
        Add(command, "$material", identity.Material);
        Add(command, "$service", identity.Service);
        Add(command, "$size", identity.NormalizedSize);
        Add(command, "$sizeMm", identity.SizeMm);
        Add(command, "$dn", identity.NominalDn);
        Add(command, "$rating", identity.Rating);
        Add(command, "$capacity", identity.CapacityValue);
        Add(command, "$capacityUnit", identity.CapacityUnit);
        Add(command, "$airflow", identity.AirflowCfm);
        Add(command, "$power", identity.PowerKw);
        Add(command, "$voltage", identity.VoltageValue);
        Add(command, "$phases", identity.Phases);
        Add(command, "$poles", identity.Poles);
        Add(command, "$cores", identity.Cores);
        Add(command, "$cross", identity.CrossSectionMm2);
        Add(command, "$dimensions", identity.Dimensions);
        Add(command, "$unit", identity.Unit);
        Add(command, "$en", identity.NormalizedDescriptionEn);
        Add(command, "$ar", identity.NormalizedDescriptionAr);
        // Aliases and search tokens are each stored as a single space-separated string.
        Add(command, "$aliases", string.Join(' ', identity.Aliases));
        Add(command, "$tokens", string.Join(' ', identity.SearchTokens));
        Add(command, "$json", json);
        Add(command, "$date", DbDate(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(token);

        // The existing full-text row is deleted before inserting, so repeated indexing leaves one
        // row per evidence id.
        var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM cost_evidence_fts WHERE evidence_id=$id;";
        Add(delete, "$id", evidenceId);
        await delete.ExecuteNonQueryAsync(token);
        var fts = connection.CreateCommand();
        fts.Transaction = transaction;
        fts.CommandText = "INSERT INTO cost_evidence_fts(evidence_id,search_text) VALUES($id,$text);";
        Add(fts, "$id", evidenceId);
        // The searchable text combines the raw technical text, both normalized descriptions, the
        // aliases and the tokens.
        Add(fts, "$text", $"{technicalDescription} {identity.NormalizedDescriptionEn} {identity.NormalizedDescriptionAr} {string.Join(' ', identity.Aliases)} {string.Join(' ', identity.SearchTokens)}");
        await fts.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Reindexes one evidence row within the caller's transaction. An unknown id does nothing.
    /// </summary>
    private async Task ReindexEvidenceByIdAsync(SqliteConnection connection, SqliteTransaction transaction, string evidenceId, CancellationToken token)
    {
        var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT original_description,unit,brand,material,size,capacity,rating,voltage,power FROM cost_evidence WHERE evidence_id=$id;";
        Add(select, "$id", evidenceId);
        await using var reader = await select.ExecuteReaderAsync(token);
        if (await reader.ReadAsync(token))
        {
            // The attribute order matches the text built in ReindexCoreAsync, so both paths
            // produce the same identity for the same row.
            var description = $"{reader.GetString(0)} {reader.GetString(3)} {reader.GetString(4)} {reader.GetString(5)} {reader.GetString(6)} {reader.GetString(7)} {reader.GetString(8)}";
            var unit = reader.GetString(1);
            var brand = reader.GetString(2);
            // The reader is closed before indexing, so the writes are not issued while it is still
            // open.
            await reader.DisposeAsync();
            await IndexEvidenceAsync(connection, transaction, evidenceId, description, unit, brand, token);
        }
    }
}
