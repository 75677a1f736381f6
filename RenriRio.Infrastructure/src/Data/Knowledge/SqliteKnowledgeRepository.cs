/*
 * Keeps an engineering knowledge catalog in a SQLite file and mirrors its items, aliases and
 * corrections in memory for fast lookups. InitializeAsync creates the schema, upserts the built-in
 * seed items with their facts and aliases, then reads the catalog back into the _items, _aliases
 * and _corrections fields that Search, FindById and FindCorrection read. Writes for corrections,
 * links and imported facts each open a fresh connection through OpenAsync, and only saved
 * corrections also update the in-memory state. InitializeAsync must finish before searching or
 * importing facts, because both depend on the loaded item list.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using Microsoft.Data.Sqlite;

namespace RenriRio.Infrastructure.Data.Knowledge;

public sealed class SqliteKnowledgeRepository : IKnowledgeV2Repository
{
    /// <summary>
    /// Path of the SQLite file. Each public operation opens its own short-lived connection to it
    /// through OpenAsync instead of holding one open.
    /// </summary>
    private readonly string _databasePath;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options serialize
    /// payloads here and deserialize them in LoadCatalogAsync, so property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the whole script runs on each InitializeAsync without
    /// failing on an existing file. The UNIQUE constraints on aliases and facts are what let the
    /// INSERT OR IGNORE statements below skip rows already stored.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS knowledge_items(id TEXT PRIMARY KEY,discipline TEXT NOT NULL,system TEXT NOT NULL,item_type TEXT NOT NULL,normalized_name TEXT NOT NULL,payload_json TEXT NOT NULL,source_level TEXT NOT NULL,verification_status TEXT NOT NULL,updated_utc TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_knowledge_items_discipline_system ON knowledge_items(discipline,system,item_type);
        CREATE TABLE IF NOT EXISTS knowledge_aliases(id INTEGER PRIMARY KEY AUTOINCREMENT,knowledge_item_id TEXT NOT NULL,text TEXT NOT NULL,normalized_text TEXT NOT NULL,language TEXT NOT NULL,weight INTEGER NOT NULL,UNIQUE(knowledge_item_id,normalized_text,language));
        CREATE INDEX IF NOT EXISTS ix_knowledge_aliases_normalized ON knowledge_aliases(normalized_text,knowledge_item_id);
        CREATE TABLE IF NOT EXISTS knowledge_facts(id INTEGER PRIMARY KEY AUTOINCREMENT,knowledge_item_id TEXT NOT NULL,fact_type TEXT NOT NULL,payload_json TEXT NOT NULL,source_level TEXT NOT NULL,verification_status TEXT NOT NULL,source_reference TEXT NOT NULL DEFAULT '',updated_utc TEXT NOT NULL DEFAULT '',UNIQUE(knowledge_item_id,fact_type,payload_json));
        CREATE INDEX IF NOT EXISTS ix_knowledge_facts_item_type ON knowledge_facts(knowledge_item_id,fact_type);
        CREATE TABLE IF NOT EXISTS knowledge_attributes(id INTEGER PRIMARY KEY AUTOINCREMENT,knowledge_item_id TEXT NOT NULL,name TEXT NOT NULL,value TEXT NOT NULL,normalized_value TEXT NOT NULL,source_level TEXT NOT NULL,verification_status TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_knowledge_attributes_lookup ON knowledge_attributes(name,normalized_value,knowledge_item_id);
        CREATE TABLE IF NOT EXISTS knowledge_images(id TEXT PRIMARY KEY,knowledge_item_id TEXT NOT NULL,asset_type TEXT NOT NULL,uri TEXT NOT NULL,caption_json TEXT NOT NULL,source_reference TEXT NOT NULL,verification_status TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS manufacturers(id TEXT PRIMARY KEY,name TEXT NOT NULL,country TEXT NOT NULL DEFAULT '',website TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS manufacturer_products(id TEXT PRIMARY KEY,manufacturer_id TEXT NOT NULL,knowledge_item_id TEXT NOT NULL,model TEXT NOT NULL,attributes_json TEXT NOT NULL,source_reference TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS project_observations(id INTEGER PRIMARY KEY AUTOINCREMENT,project_id TEXT NOT NULL,knowledge_item_id TEXT NOT NULL,observation_type TEXT NOT NULL,payload_json TEXT NOT NULL,updated_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS knowledge_sources(id INTEGER PRIMARY KEY AUTOINCREMENT,source_reference TEXT NOT NULL UNIQUE,source_level TEXT NOT NULL,title TEXT NOT NULL DEFAULT '',version TEXT NOT NULL DEFAULT '',published_utc TEXT NOT NULL DEFAULT '',ingested_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS match_history(id INTEGER PRIMARY KEY AUTOINCREMENT,project_id TEXT NOT NULL,boq_item_id TEXT NOT NULL,signature TEXT NOT NULL,knowledge_item_id TEXT NOT NULL,score REAL NOT NULL,confidence TEXT NOT NULL,reason TEXT NOT NULL,created_utc TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_match_history_signature ON match_history(signature,created_utc);
        CREATE TABLE IF NOT EXISTS ingestion_batches(id TEXT PRIMARY KEY,source_file TEXT NOT NULL,format TEXT NOT NULL,accepted INTEGER NOT NULL,rejected INTEGER NOT NULL,errors_json TEXT NOT NULL,created_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS corrections(signature TEXT PRIMARY KEY,discipline TEXT NOT NULL,knowledge_item_id TEXT NOT NULL,original_description TEXT NOT NULL,updated_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS knowledge_links(project_id TEXT NOT NULL,boq_item_id TEXT NOT NULL,knowledge_item_id TEXT NOT NULL,score REAL NOT NULL,confidence TEXT NOT NULL,status TEXT NOT NULL,reason TEXT NOT NULL,attributes_json TEXT NOT NULL,updated_utc TEXT NOT NULL,PRIMARY KEY(project_id,boq_item_id));
        CREATE INDEX IF NOT EXISTS ix_knowledge_links_status ON knowledge_links(project_id,status);
        CREATE TABLE IF NOT EXISTS enrichment_queue(project_id TEXT NOT NULL,boq_item_id TEXT NOT NULL,status TEXT NOT NULL,attempts INTEGER NOT NULL DEFAULT 0,last_error TEXT NOT NULL DEFAULT '',updated_utc TEXT NOT NULL,PRIMARY KEY(project_id,boq_item_id));
        """;
    /// <summary>
    /// Built-in catalog written into the database by SeedAsync at each initialization.
    /// </summary>
    private readonly SeedKnowledgeRepository _seed = new();
    /// <summary>
    /// Ordinal keys, so keys differing only in case are distinct. It is a concurrent map because
    /// SaveCorrectionAsync updates it from a thread-pool task while lookups may read it.
    /// </summary>
    private readonly ConcurrentDictionary<string, KnowledgeCorrection> _corrections = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty until InitializeAsync runs, then replaced as a whole list by LoadCatalogAsync. Readers
    /// therefore see either the old list or the new one, never a half-built list.
    /// </summary>
    private IReadOnlyList<KnowledgeItem> _items = Array.Empty<KnowledgeItem>();
    private IReadOnlyList<KnowledgeAlias> _aliases = Array.Empty<KnowledgeAlias>();

    public SqliteKnowledgeRepository(string databasePath) => _databasePath = databasePath;
    public IReadOnlyList<KnowledgeItem> Items => _items;
    public IReadOnlyList<KnowledgeAlias> Aliases => _aliases;

    /// <summary>
    /// Order matters: the schema must exist before seeding, and the load comes last so the
    /// in-memory lists include the rows just seeded.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // SQLite creates a missing database file in ReadWriteCreate mode but not missing folders,
        // so the parent directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        await using var connection = await OpenAsync(cancellationToken);
        await ExecuteAsync(connection, Schema, cancellationToken);
        await SeedAsync(connection, cancellationToken);
        await LoadCatalogAsync(connection, cancellationToken);
    }

    /// <summary>
    /// Linear scan with a case-insensitive comparison. Because LoadCatalogAsync reads items ordered
    /// by id, the first match in that order is returned, or null when nothing matches.
    /// </summary>
    public KnowledgeItem? FindById(string id) => _items.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns at most limit items. A blank query lists items by system, while a real query ranks
    /// them by SearchScore.
    /// </summary>
    public IReadOnlyList<KnowledgeItem> Search(string query, AppLanguage language, int limit = 12)
    {
        var normalized = KnowledgeMatcher.Normalize(query);
        // A query that normalizes to nothing (empty or only characters Normalize drops) lists the
        // catalog alphabetically by system, then by the name in the requested language, instead of
        // scoring every item at zero.
        if (normalized.Length == 0)
        {
            return _items.OrderBy(item => item.System)
                .ThenBy(item => item.Name.Get(language))
                .Take(limit)
                .ToArray();
        }

        // Items scoring zero are dropped. Equal scores are ordered by id ordinally so results stay
        // stable between calls. Example: scores A=120, B=100, C=100 with limit 2 give A, then
        // whichever of B and C has the smaller id.
        return _items
            .Select(item => new { Item = item, Score = SearchScore(item, normalized, language) })
            .Where(row => row.Score > 0)
            .OrderByDescending(row => row.Score)
            .ThenBy(row => row.Item.Id, StringComparer.Ordinal)
            .Take(limit)
            .Select(row => row.Item)
            .ToArray();
    }

    /// <summary>
    /// Reads only the in-memory map, keyed by KnowledgeMatcher.Signature of the item, and returns
    /// null when no entry has that key. The database is not queried.
    /// </summary>
    public KnowledgeCorrection? FindCorrection(BoqItem item) => _corrections.GetValueOrDefault(KnowledgeMatcher.Signature(item));

    private void IndexCorrection(KnowledgeCorrection correction)
    {
        // Key is discipline, normalized original description and the last '|'-separated segment of
        // the signature, joined by '|'. For a signature "a|b|c" the last part is "c"; a signature
        // without '|' is used whole.
        var descriptionKey = $"{correction.Discipline}|{KnowledgeMatcher.Normalize(correction.OriginalDescription)}|{correction.Signature.Split('|').LastOrDefault()}";
        // On a key collision the later UpdatedAtUtc wins. With equal timestamps the comparison is
        // false, so the incoming correction replaces the stored one.
        _corrections.AddOrUpdate(descriptionKey, correction, (_, prior) => prior.UpdatedAtUtc > correction.UpdatedAtUtc
            ? prior
            : correction);
    }

    /// <summary>
    /// Runs the write on a thread-pool task. Cancellation can stop it before it starts or inside
    /// the awaited SQLite calls.
    /// </summary>
    public Task SaveCorrectionAsync(KnowledgeCorrection correction, CancellationToken cancellationToken = default)
        => Task.Run(() => SaveCorrectionCoreAsync(correction, cancellationToken), cancellationToken);

    private async Task SaveCorrectionCoreAsync(KnowledgeCorrection correction, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Upsert keyed on signature. On conflict the item, description and timestamp are replaced,
        // but the stored discipline is kept.
        command.CommandText = """
            INSERT INTO corrections(signature, discipline, knowledge_item_id, original_description, updated_utc)
            VALUES($signature,$discipline,$knowledge,$description,$updated)
            ON CONFLICT(signature) DO UPDATE SET knowledge_item_id=excluded.knowledge_item_id,
              original_description=excluded.original_description, updated_utc=excluded.updated_utc;
            """;
        command.Parameters.AddWithValue("$signature", correction.Signature);
        command.Parameters.AddWithValue("$discipline", correction.Discipline.ToString());
        command.Parameters.AddWithValue("$knowledge", correction.KnowledgeItemId);
        command.Parameters.AddWithValue("$description", correction.OriginalDescription);
        // Round-trip "O" format, which LoadCatalogAsync parses back with the invariant culture.
        command.Parameters.AddWithValue("$updated", correction.UpdatedAtUtc.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The map is updated only after the write returns. A failed write throws first, so memory
        // never holds a correction the database lacks.
        IndexCorrection(correction);
    }

    public Task UpsertLinkAsync(KnowledgeLink link, CancellationToken cancellationToken = default)
        => Task.Run(() => UpsertLinkCoreAsync(link, cancellationToken), cancellationToken);

    /// <summary>
    /// Two statements on one connection with no transaction. The link row for a project and BOQ
    /// item pair is replaced, then a match_history row is appended. Calling this three times for
    /// the same pair leaves one link row and three history rows.
    /// </summary>
    private async Task UpsertLinkCoreAsync(KnowledgeLink link, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO knowledge_links(project_id,boq_item_id,knowledge_item_id,score,confidence,status,reason,attributes_json,updated_utc)
            VALUES($project,$boq,$knowledge,$score,$confidence,$status,$reason,$attributes,$updated)
            ON CONFLICT(project_id,boq_item_id) DO UPDATE SET knowledge_item_id=excluded.knowledge_item_id,
              score=excluded.score,confidence=excluded.confidence,status=excluded.status,reason=excluded.reason,
              attributes_json=excluded.attributes_json,updated_utc=excluded.updated_utc;
            """;
        command.Parameters.AddWithValue("$project", link.ProjectId.ToString("D"));
        command.Parameters.AddWithValue("$boq", link.BoqItemId.ToString("D"));
        command.Parameters.AddWithValue("$knowledge", link.KnowledgeItemId);
        // Score is cast to double to bind it to the REAL columns.
        command.Parameters.AddWithValue("$score", (double)link.Score);
        command.Parameters.AddWithValue("$confidence", link.Confidence.ToString());
        command.Parameters.AddWithValue("$status", link.Status.ToString());
        command.Parameters.AddWithValue("$reason", link.Reason);
        // Attributes are stored as JSON text using the shared options.
        command.Parameters.AddWithValue("$attributes", JsonSerializer.Serialize(link.Attributes, JsonOptions));
        command.Parameters.AddWithValue("$updated", link.UpdatedAtUtc.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);

        await using var history = connection.CreateCommand();
        history.CommandText = "INSERT INTO match_history(project_id,boq_item_id,signature,knowledge_item_id,score,confidence,reason,created_utc) VALUES($project,$boq,'',$knowledge,$score,$confidence,$reason,$updated);";
        history.Parameters.AddWithValue("$project", link.ProjectId.ToString("D"));
        history.Parameters.AddWithValue("$boq", link.BoqItemId.ToString("D"));
        history.Parameters.AddWithValue("$knowledge", link.KnowledgeItemId);
        history.Parameters.AddWithValue("$score", (double)link.Score);
        history.Parameters.AddWithValue("$confidence", link.Confidence.ToString());
        history.Parameters.AddWithValue("$reason", link.Reason);
        history.Parameters.AddWithValue("$updated", link.UpdatedAtUtc.ToString("O"));
        await history.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Opens one connection and runs seven separate COUNT queries.
    /// </summary>
    public async Task<KnowledgeCoverageSummary> GetCoverageAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var items = await CountAsync(connection, "SELECT COUNT(*) FROM knowledge_items", cancellationToken);
        var aliases = await CountAsync(connection, "SELECT COUNT(*) FROM knowledge_aliases", cancellationToken);
        var facts = await CountAsync(connection, "SELECT COUNT(*) FROM knowledge_facts", cancellationToken);
        var corrections = await CountAsync(connection, "SELECT COUNT(*) FROM corrections", cancellationToken);
        // The status texts are the enum names the knowledge linking writes through UpsertLinkAsync
        // (ToString): Linked counts as ready, NeedsReview as review and NoMatch as limited.
        var ready = await CountAsync(connection, "SELECT COUNT(*) FROM knowledge_links WHERE status='Linked'", cancellationToken);
        var review = await CountAsync(connection, "SELECT COUNT(*) FROM knowledge_links WHERE status='NeedsReview'", cancellationToken);
        var limited = await CountAsync(connection, "SELECT COUNT(*) FROM knowledge_links WHERE status='NoMatch'", cancellationToken);
        return new KnowledgeCoverageSummary(items, aliases, facts, corrections, ready, review, limited);
    }

    /// <summary>
    /// Facts are inserted inside one transaction, and the return value is the number of rows
    /// actually inserted. It needs the catalog loaded by InitializeAsync, because facts are checked
    /// against the in-memory items.
    /// </summary>
    public async Task<int> ImportFactsAsync(IEnumerable<KnowledgeFactRecord> facts, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var accepted = 0;
        foreach (var fact in facts)
        {
            // Facts whose item id is not in the loaded catalog (matched case-insensitively) or
            // whose type is blank are skipped silently.
            if (FindById(fact.KnowledgeItemId) is null || string.IsNullOrWhiteSpace(fact.FactType)) continue;
            await using var command = connection.CreateCommand();
            // BeginTransactionAsync returns a DbTransaction, so it is cast to attach it to the
            // SQLite command.
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = """
                INSERT OR IGNORE INTO knowledge_facts(knowledge_item_id,fact_type,payload_json,source_level,verification_status,source_reference,updated_utc)
                VALUES($id,$type,$payload,$source,$verification,$reference,$updated);
                """;
            command.Parameters.AddWithValue("$id", fact.KnowledgeItemId);
            command.Parameters.AddWithValue("$type", fact.FactType);
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(fact.Content, JsonOptions));
            command.Parameters.AddWithValue("$source", fact.SourceLevel.ToString());
            command.Parameters.AddWithValue("$verification", fact.VerificationStatus.ToString());
            command.Parameters.AddWithValue("$reference", fact.SourceReference);
            command.Parameters.AddWithValue("$updated", fact.UpdatedAtUtc.ToString("O"));
            // ExecuteNonQuery returns 1 for an inserted row and 0 when the unique (item, type,
            // payload) key already exists. Example: five facts, one for an unknown item and one
            // duplicate, return 3.
            accepted += await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // If an exception occurs before this commit, disposing the uncommitted transaction rolls
        // back every insert from this call.
        await transaction.CommitAsync(cancellationToken);
        return accepted;
    }

    /// <summary>
    /// Writes all seed items, their facts and their aliases in one transaction, so a failure
    /// part-way leaves none of this run's changes.
    /// </summary>
    private async Task SeedAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        foreach (var item in _seed.Items)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // New ids are inserted. An existing row is overwritten only while it is still
            // CuratedEngineering and not Verified, so rows from other source levels or already
            // verified keep their content. Discipline and updated_utc are never changed by the
            // update branch.
            command.CommandText = """
                INSERT INTO knowledge_items(id,discipline,system,item_type,normalized_name,payload_json,source_level,verification_status,updated_utc)
                VALUES($id,$discipline,$system,$type,$name,$payload,$source,$verification,$updated)
                ON CONFLICT(id) DO UPDATE SET payload_json=excluded.payload_json, normalized_name=excluded.normalized_name,
                  source_level=excluded.source_level, verification_status=excluded.verification_status,
                  system=excluded.system, item_type=excluded.item_type
                WHERE knowledge_items.source_level='CuratedEngineering' AND knowledge_items.verification_status<>'Verified';
                """;
            command.Parameters.AddWithValue("$id", item.Id);
            command.Parameters.AddWithValue("$discipline", item.Discipline.ToString());
            command.Parameters.AddWithValue("$system", item.System);
            command.Parameters.AddWithValue("$type", item.ItemType);
            // The stored name combines English and Arabic text so one normalized column covers
            // both languages.
            command.Parameters.AddWithValue("$name", KnowledgeMatcher.Normalize(item.Name.English + " " + item.Name.Arabic));
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(item, JsonOptions));
            command.Parameters.AddWithValue("$source", item.SourceLevel.ToString());
            command.Parameters.AddWithValue("$verification", item.VerificationStatus.ToString());
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
            // Facts share the item's transaction, so they commit or roll back together with it.
            await SeedFactsAsync(connection, (SqliteTransaction)transaction, item, cancellationToken);
        }

        foreach (var alias in _seed.Aliases)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            // The unique (item, normalized text, language) key makes re-seeding skip aliases
            // already present rather than duplicating them.
            command.CommandText = "INSERT OR IGNORE INTO knowledge_aliases(knowledge_item_id,text,normalized_text,language,weight) VALUES($id,$text,$normalized,$language,$weight);";
            command.Parameters.AddWithValue("$id", alias.KnowledgeItemId);
            command.Parameters.AddWithValue("$text", alias.Text);
            command.Parameters.AddWithValue("$normalized", KnowledgeMatcher.Normalize(alias.Text));
            command.Parameters.AddWithValue("$language", alias.Language);
            command.Parameters.AddWithValue("$weight", alias.Weight);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Flattens eight per-item lists into (fact type, JSON payload) pairs and inserts each one as
    /// its own row.
    /// </summary>
    private static async Task SeedFactsAsync(SqliteConnection connection, SqliteTransaction transaction, KnowledgeItem item, CancellationToken token)
    {
        var facts = new List<(string Type, string Payload)>();
        facts.AddRange(item.Steps.Select(value => ("installation_step", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.Crew.Select(value => ("crew", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.Risks.Select(value => ("risk", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.Checks.Select(value => ("check", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.Loadings.Select(value => ("loading", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.Tests.Select(value => ("test", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.References.Select(value => ("reference", JsonSerializer.Serialize(value, JsonOptions))));
        facts.AddRange(item.EstimationChecks.Select(value => ("estimation_check", JsonSerializer.Serialize(value, JsonOptions))));
        foreach (var (type, payload) in facts)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Duplicates are ignored on (item, type, payload). A seed entry whose content changes
            // produces a different payload and is added as a new row, while the older row remains.
            command.CommandText = "INSERT OR IGNORE INTO knowledge_facts(knowledge_item_id,fact_type,payload_json,source_level,verification_status,source_reference,updated_utc) VALUES($id,$type,$payload,$source,$verification,'seed://v2',$updated);";
            command.Parameters.AddWithValue("$id", item.Id);
            command.Parameters.AddWithValue("$type", type);
            command.Parameters.AddWithValue("$payload", payload);
            command.Parameters.AddWithValue("$source", item.SourceLevel.ToString());
            command.Parameters.AddWithValue("$verification", item.VerificationStatus.ToString());
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
        }
    }

    /// <summary>
    /// Rebuilds the in-memory catalog from the database. All three reads must succeed before the
    /// fields are replaced; if one throws, the previous lists stay in place.
    /// </summary>
    private async Task LoadCatalogAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var items = new List<KnowledgeItem>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT payload_json FROM knowledge_items ORDER BY id;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Rows whose JSON deserializes to null are skipped rather than added as null
                // entries.
                var item = JsonSerializer.Deserialize<KnowledgeItem>(reader.GetString(0), JsonOptions);
                if (item is not null) items.Add(item);
            }
        }

        var aliases = new List<KnowledgeAlias>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT knowledge_item_id,text,language,weight FROM knowledge_aliases ORDER BY knowledge_item_id;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                aliases.Add(new KnowledgeAlias(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
        }

        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT signature,discipline,knowledge_item_id,original_description,updated_utc FROM corrections;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Enum.Parse throws on a discipline name that does not match a MepDiscipline
                // member, which aborts the whole load.
                var correction = new KnowledgeCorrection(
                    reader.GetString(0),
                    Enum.Parse<MepDiscipline>(reader.GetString(1)),
                    reader.GetString(2),
                    reader.GetString(3),
                    DateTimeOffset.Parse(reader.GetString(4), System.Globalization.CultureInfo.InvariantCulture));
                IndexCorrection(correction);
            }
        }

        // Assigned only after all rows are read, so readers switch from the old lists to the
        // complete new ones at once.
        _items = items;
        _aliases = aliases;
    }

    /// <summary>
    /// Scores 100 when the normalized name in the requested language contains the query, plus 20
    /// for each of the item's aliases whose normalized text contains it. Example: a name match and
    /// two alias matches give 100 + 2 × 20 = 140, and no match gives 0.
    /// </summary>
    private int SearchScore(KnowledgeItem item, string query, AppLanguage language)
    {
        var score = KnowledgeMatcher.Normalize(item.Name.Get(language)).Contains(query, StringComparison.Ordinal) ? 100 : 0;
        // Scans every alias for every item and normalizes the alias text on each call, so search
        // cost grows with items times aliases. The query arrives already normalized by Search.
        score += _aliases.Count(alias => alias.KnowledgeItemId == item.Id && KnowledgeMatcher.Normalize(alias.Text).Contains(query, StringComparison.Ordinal)) * 20;
        return score;
    }

    /// <summary>
    /// Each call returns a new open connection that the caller owns and must dispose.
    /// ReadWriteCreate creates the file if it is missing.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken token)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = _databasePath, Mode = SqliteOpenMode.ReadWriteCreate };
        var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(token);
        // foreign_keys and busy_timeout apply per connection, so they are set on every open. The
        // busy timeout makes a locked database wait up to 5000 ms before failing, and WAL mode
        // lets readers proceed while one writer is active.
        await ExecuteAsync(connection, "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;", token);
        return connection;
    }

    /// <summary>
    /// Runs SQL that returns no rows. Multi-statement text such as the schema script is executed in
    /// a single call.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Expects a single-value query such as COUNT(*). The result, returned by SQLite as a 64-bit
    /// integer, is converted to int, and Convert.ToInt32 throws OverflowException if it is above
    /// int.MaxValue.
    /// </summary>
    internal static async Task<int> CountAsync(SqliteConnection connection, string sql, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(token);
        return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
