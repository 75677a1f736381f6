/*
 * Writes the cost store's SQLite data. It opens configured connections, inserts source items
 * together with their evidence and full-text entries, upserts column mappings, records import
 * batches and saves engineer-approved technical requirements. The item, mapping, batch and
 * reading-detail writers run on a connection and transaction supplied by the caller, so their rows
 * commit or roll back together. RecordFailedBatchAsync and ImportTechnicalRequirementsAsync open
 * their own. Small helpers turn nulls into DBNull, dates into UTC round-trip strings, search text
 * into FTS MATCH expressions and preview cells into trimmed strings. Two schema methods create the
 * reading-detail and source tables when they are missing.
 */
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace RenriRio.Infrastructure.Persistence;

public sealed partial class SqliteCostDatabase : ICostDatabase
{
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Returns the evidence id written for a new item, the evidence id of an archived row that was
    /// reactivated, or null for a live duplicate. The caller supplies both the evidence id and the
    /// duplicate key.
    /// </summary>
    private async Task<string?> InsertItemAsync(SqliteConnection c, System.Data.Common.DbTransaction t, CostSourceItem i, string evidenceId, string duplicateKey, string originalJson, CancellationToken token)
    {
        var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction)t;
        // INSERT OR IGNORE makes a constraint conflict affect zero rows instead of throwing, so a
        // repeat does not abort the caller's transaction.
        cmd.CommandText="INSERT OR IGNORE INTO cost_source_items(id,source_type,parent_id,original_description,original_unit,original_rate,original_currency,original_date,original_json,duplicate_key,status)\r\nVALUES($id,$type,$parent,$description,$unit,$rate,$currency,$date,$json,$duplicate,$status);";
        // DbDate stores a missing price date as an empty string, not as SQL NULL.
        Add(cmd,"$id",i.Id);Add(cmd,"$type",(int)i.SourceType);Add(cmd,"$parent",i.ParentId);Add(cmd,"$description",i.OriginalDescription);Add(cmd,"$unit",i.OriginalUnit);Add(cmd,"$rate",i.OriginalRate);Add(cmd,"$currency",i.OriginalCurrency);Add(cmd,"$date",DbDate(i.PriceDate));Add(cmd,"$json",originalJson);Add(cmd,"$duplicate",duplicateKey);Add(cmd,"$status",(int)i.Status);
        // Zero rows affected means the INSERT OR IGNORE hit an existing key. A soft-deleted
        // (Archived) row under that key is reactivated into this import and its evidence id
        // returned; otherwise the item is a duplicate (null), and the evidence row and the
        // full-text index entry are skipped.
        if(await cmd.ExecuteNonQueryAsync(token)==0){cmd.CommandText="UPDATE cost_source_items SET status=$status,parent_id=$parent WHERE duplicate_key=$duplicate AND status=$archived; UPDATE cost_evidence SET status=$status,parent_id=$parent WHERE status=$archived AND source_record_id=(SELECT id FROM cost_source_items WHERE duplicate_key=$duplicate) RETURNING evidence_id;";Add(cmd,"$archived",(int)CostDataStatus.Archived);return await cmd.ExecuteScalarAsync(token) as string;}
        // This point is reached only when the item row was actually inserted, so each new item
        // gets exactly one evidence row.
        var ev=c.CreateCommand();ev.Transaction=(SqliteTransaction)t;
        ev.CommandText="INSERT INTO cost_evidence(evidence_id,source_type,source_record_id,parent_id,canonical_family_id,knowledge_item_id,original_description,normalized_description,material,size,capacity,rating,voltage,power,brand,model,product_code,original_unit,unit,rate,original_currency,currency,price_date,project,supplier,location,specification,source_file,source_location,match_confidence,status)\r\nVALUES($evidence,$type,$source,$parent,$family,$knowledge,$description,$normalized,$material,$size,$capacity,$rating,$voltage,$power,$brand,$model,$code,$originalUnit,$unit,$rate,$originalCurrency,$currency,$date,$project,$supplier,$location,$specification,$file,$sourceLocation,$confidence,$status);";
        // The evidence rate is NetRate when present, else OriginalRate. The unit column holds
        // NormalizedUnit, and the raw unit is kept in original_unit.
        Add(ev,"$evidence",evidenceId);Add(ev,"$type",(int)i.SourceType);Add(ev,"$source",i.Id);Add(ev,"$parent",i.ParentId);Add(ev,"$family",i.CanonicalFamilyId);Add(ev,"$knowledge",i.KnowledgeItemId);Add(ev,"$description",i.OriginalDescription);Add(ev,"$normalized",i.NormalizedDescription);Add(ev,"$material",i.Material);Add(ev,"$size",i.Size);Add(ev,"$capacity",i.Capacity);Add(ev,"$rating",i.Rating);Add(ev,"$voltage",i.Voltage);Add(ev,"$power",i.Power);Add(ev,"$brand",i.Brand);Add(ev,"$model",i.Model);Add(ev,"$code",i.ProductCode);Add(ev,"$originalUnit",i.OriginalUnit);Add(ev,"$unit",i.NormalizedUnit);Add(ev,"$rate",i.NetRate ?? i.OriginalRate);Add(ev,"$originalCurrency",i.OriginalCurrency);Add(ev,"$currency",i.Currency);Add(ev,"$date",DbDate(i.PriceDate));Add(ev,"$project",i.Project);Add(ev,"$supplier",i.Supplier);Add(ev,"$location",i.Location);Add(ev,"$specification",i.Specification);Add(ev,"$file",i.SourceFile);Add(ev,"$sourceLocation",i.SourceLocation);Add(ev,"$confidence",(int)i.MatchConfidence);Add(ev,"$status",(int)i.Status);
        await ev.ExecuteNonQueryAsync(token);
        // Index text is the description followed by the technical attributes, joined by spaces.
        // Null attributes interpolate as empty, so a missing Material leaves a double space, which
        // does not affect tokenising.
        await IndexEvidenceAsync(c,(SqliteTransaction)t,evidenceId,$"{i.OriginalDescription} {i.Material} {i.Size} {i.Capacity} {i.Rating} {i.Voltage} {i.Power}",i.NormalizedUnit,i.Brand,token);
        return evidenceId;
    }

    /// <summary>
    /// Upserts one row per mapping, keyed on source type, column signature and field. The last
    /// source column saved for a field replaces the earlier one. Each row gets its own UTC
    /// timestamp, and an empty list writes nothing.
    /// </summary>
    private async Task SaveMappingsAsync(SqliteConnection c, System.Data.Common.DbTransaction t, CostSourceType type, string signature, IReadOnlyList<CostColumnMapping> mappings, CancellationToken token)
    {
        foreach(var m in mappings)
        {
            var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction)t;
            cmd.CommandText="INSERT INTO cost_column_mappings(source_type,column_signature,field,source_column,updated_at) VALUES($type,$signature,$field,$column,$now) ON CONFLICT(source_type,column_signature,field) DO UPDATE SET source_column=excluded.source_column,updated_at=excluded.updated_at;";
            Add(cmd,"$type",(int)type);Add(cmd,"$signature",signature);Add(cmd,"$field",m.Field);Add(cmd,"$column",m.SourceColumn);Add(cmd,"$now",DbDate(DateTimeOffset.UtcNow));await cmd.ExecuteNonQueryAsync(token);
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction. The parameter names in this SQL must match those that
    /// BindBatch adds.
    /// </summary>
    private async Task InsertBatchAsync(SqliteConnection c, System.Data.Common.DbTransaction t, CostImportBatch b, CancellationToken token)
    {
        var cmd=c.CreateCommand();cmd.Transaction=(SqliteTransaction)t;
        cmd.CommandText="INSERT INTO cost_import_batches(id,source_type,source_file,imported_at,records_detected,records_imported,duplicates_skipped,needs_review,status,error_message) VALUES($id,$type,$file,$date,$detected,$imported,$duplicates,$review,$status,$error);";
        BindBatch(cmd,b);await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Opens its own connection and transaction and passes CancellationToken.None. The failure
    /// record is therefore written separately from the import's transaction and is not stopped by
    /// the import's token.
    /// </summary>
    private async Task RecordFailedBatchAsync(CostImportBatch b){using var c=await OpenAsync(CancellationToken.None);using var t=await c.BeginTransactionAsync();await InsertBatchAsync(c,t,b,CancellationToken.None);await t.CommitAsync();}

    private static void BindBatch(SqliteCommand cmd, CostImportBatch b)
    {
        // Status is bound as given, while SourceType is cast to its integer value.
        Add(cmd,"$id",b.Id);Add(cmd,"$type",(int)b.SourceType);Add(cmd,"$file",b.SourceFile);Add(cmd,"$date",DbDate(b.ImportedAtUtc));Add(cmd,"$detected",b.RecordsDetected);Add(cmd,"$imported",b.RecordsImported);Add(cmd,"$duplicates",b.DuplicatesSkipped);Add(cmd,"$review",b.NeedsReview);Add(cmd,"$status",b.Status);Add(cmd,"$error",b.ErrorMessage);
    }

    /// <summary>
    /// Maps a row purely by column position, so the SELECT must return 58 columns (0–57) in exactly
    /// this order. GetString throws on NULL, so only columns 32, 50–52 and 54 may be NULL. Column
    /// 29 is read twice: once as the knowledge match enum, once as a score capped at 1 (2 gives
    /// 0.5, and 4 or more gives 1). Several arguments are fixed values rather than columns. An
    /// empty date in column 22 becomes null.
    /// </summary>
    private static CostEvidence ReadEvidence(SqliteDataReader r)
    {
        var id=r.GetString(0);var rate=r.GetDecimal(19);
        return new(id,(CostSourceType)r.GetInt32(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7),r.GetString(8),r.GetString(9),r.GetString(10),r.GetString(11),r.GetString(12),r.GetString(13),r.GetString(14),r.GetString(15),r.GetString(16),r.GetString(17),r.GetString(18),rate,r.GetString(20),r.GetString(21),ParseDbDate(r.GetString(22)),r.GetString(23),r.GetString(24),r.GetString(25),r.GetString(26),r.GetString(27),r.GetString(28),(KnowledgeMatchConfidence)r.GetInt32(29),(CostDataStatus)r.GetInt32(30),Math.Min(1,r.GetInt32(29)/4m),"","","",(CostMatchConfidence)1,"",MepDiscipline.Unknown,r.GetString(31),r.IsDBNull(32)?null:r.GetInt32(32),r.GetString(33),r.GetString(34),r.GetString(35),(CostItemRole)r.GetInt32(36),r.GetString(37),(CostRelationshipType)r.GetInt32(38),r.GetString(39),r.GetString(40),r.GetString(41),r.GetString(42),r.GetString(43),r.GetString(44),r.GetString(45),r.GetString(46),r.GetString(47),r.GetString(48),r.GetDecimal(49),r.IsDBNull(50)?null:r.GetDecimal(50),r.IsDBNull(51)?null:r.GetDecimal(51),r.IsDBNull(52)?null:r.GetDecimal(52),(CostVatStatus)r.GetInt32(53),r.IsDBNull(54)?null:r.GetDecimal(54),r.GetString(55),(CommercialDocumentType)r.GetInt32(56),r.GetString(57));
    }

    private static void BindSearch(SqliteCommand c, CostSearchQuery q, bool useFts)
    {
        Add(c,"$rejected",(int)CostDataStatus.Rejected);Add(c,"$archived",(int)CostDataStatus.Archived);
        // The `if` governs only the $search binding; every other parameter is always bound, so the
        // SQL may reference any of them. A null SourceType binds 0, and currency, unit and size go
        // through CostTechnicalNormalizer before binding.
        if(useFts)Add(c,"$search",FtsQuery(q.Text));Add(c,"$sourceType",q.SourceType is null?0:(int)q.SourceType);Add(c,"$family",q.CanonicalFamilyId);Add(c,"$supplier",q.Supplier);Add(c,"$project",q.Project);Add(c,"$location",q.Location);Add(c,"$currency",CostTechnicalNormalizer.NormalizeCurrency(q.Currency));Add(c,"$unit",CostTechnicalNormalizer.NormalizeUnit(q.Unit));Add(c,"$material",q.Material);Add(c,"$size",CostTechnicalNormalizer.NormalizeSize(q.Size));Add(c,"$capacity",q.Capacity);Add(c,"$rating",q.Rating);Add(c,"$brand",q.Brand);Add(c,"$model",q.Model);Add(c,"$dateFrom",DbDate(q.DateFrom));Add(c,"$dateTo",DbDate(q.DateTo));
    }

    /// <summary>
    /// AddFilter appends a SQL fragment only when its condition holds. FtsQuery, which follows on
    /// this line, builds the MATCH expression for text search.
    /// </summary>
    private static void AddFilter(List<string> list,string sql,bool include){if(include)list.Add(sql);}    private static string FtsQuery(string value)
    {
        // Normalises the text, splits it on spaces, drops one-character terms and duplicates,
        // keeps the first 16, doubles inner quotes and quotes each term with a trailing * for
        // prefix matching. For example, normalised "copper pipe 15 mm copper" yields "copper"* AND
        // "pipe"* AND "15"* AND "mm"*.
        var terms=TextNormalizer.Normalize(value).Split(' ',StringSplitOptions.RemoveEmptyEntries).Where(x=>x.Length>1).Distinct(StringComparer.Ordinal).Take(16).Select(x=>"\""+x.Replace("\"","\"\"",StringComparison.Ordinal)+"\"*").ToArray();
        // When no term survives, a single quoted token replaces the join, so MATCH never receives
        // an empty expression.
        return terms.Length==0?"\"__no_match__\"":string.Join(" AND ",terms);
    }
    /// <summary>
    /// Maps a logical field to its source column through the map, then reads that column's cell. A
    /// missing mapping or cell gives an empty string, and values are trimmed.
    /// </summary>
    private static string Value(CostImportPreviewRow row,IReadOnlyDictionary<string,string> map,string field){return map.TryGetValue(field,out var c)&&row.Values.TryGetValue(c,out var v)?v.Trim():string.Empty;}
    /// <summary>
    /// Reads a cell by its own name, without a column map.
    /// </summary>
    private static string Raw(CostImportPreviewRow row,string field){return row.Values.TryGetValue(field,out var v)?v.Trim():string.Empty;}
    private static string First(string a,string b){return string.IsNullOrWhiteSpace(a)?b:a;}
    /// <summary>
    /// Missing metadata keys read as empty, and present values are trimmed.
    /// </summary>
    private static string Meta(CostImportRequest request,string key)
    {
        if(!request.Metadata.TryGetValue(key, out var value)) return string.Empty;
        // ParseDiscipline, declared after this method, returns Electrical when the text contains
        // "elect" in any case or the Arabic text it checks, Unknown only for zero-length text, and
        // Mechanical otherwise, so a lone space counts as Mechanical. Add binds null as
        // DBNull.Value, which ADO.NET uses for SQL NULL.
        return value.Trim();
    }    private static MepDiscipline ParseDiscipline(string value){return value.Contains("elect",StringComparison.OrdinalIgnoreCase)||value.Contains("كهرب",StringComparison.Ordinal)?MepDiscipline.Electrical:value.Length==0?MepDiscipline.Unknown:MepDiscipline.Mechanical;}    private static void Add(SqliteCommand c,string name,object? value)
    {
        c.Parameters.AddWithValue(name,value ?? DBNull.Value);
    }
    private static string DbDate(DateTimeOffset? value)
    {
        // Produces round-trip ISO 8601 strings in UTC with a fixed format, so stored dates sort as
        // text in time order, which range comparisons against $dateFrom and $dateTo depend on.
        // Null becomes an empty string.
        return value is { } date ?
            date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : string.Empty;
    }
    private static DateTimeOffset? ParseDbDate(string value)
    {
        // Empty or unparsable text gives null rather than throwing.
        return DateTimeOffset.TryParse(value, out var date)
            ? date : null;
    }
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static async Task EnsureReadingSchemaAsync(SqliteConnection connection, CancellationToken token)
    {
        var c = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS makes this safe to run on every start. Each JSON column
        // defaults to an empty object or array.
        c.CommandText = "CREATE TABLE IF NOT EXISTS cost_reading_details(\r\n evidence_id TEXT PRIMARY KEY, original_description TEXT NOT NULL DEFAULT '', clean_description TEXT NOT NULL DEFAULT '',\r\n original_material TEXT NOT NULL DEFAULT '', pressure TEXT NOT NULL DEFAULT '', working_pressure TEXT NOT NULL DEFAULT '', test_pressure TEXT NOT NULL DEFAULT '',\r\n structured_values_json TEXT NOT NULL DEFAULT '{}', field_confidence_json TEXT NOT NULL DEFAULT '{}', original_values_json TEXT NOT NULL DEFAULT '{}', edits_json TEXT NOT NULL DEFAULT '[]');";
        await c.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// evidence_id is the primary key, so a second insert for the same evidence throws. A field
    /// that Raw cannot find is written as an empty string, which overrides the column's JSON
    /// default.
    /// </summary>
    private static async Task InsertReadingDetailsAsync(SqliteConnection connection, SqliteTransaction transaction, string evidence, CostImportPreviewRow row, CancellationToken token)
    {
        var c = connection.CreateCommand(); c.Transaction = transaction;
        c.CommandText = "INSERT INTO cost_reading_details(evidence_id,original_description,clean_description,original_material,pressure,working_pressure,test_pressure,structured_values_json,field_confidence_json,original_values_json,edits_json)\r\nVALUES($id,$description,$clean,$material,$pressure,$working,$test,$values,$confidence,$original,$edits);";
        Add(c,"$id",evidence);Add(c,"$description",Raw(row,"OriginalDescription"));Add(c,"$clean",Raw(row,"CleanDescription"));Add(c,"$material",Raw(row,"OriginalMaterial"));Add(c,"$pressure",Raw(row,"Pressure"));Add(c,"$working",Raw(row,"WorkingPressure"));Add(c,"$test",Raw(row,"TestPressure"));
        // The whole Values dictionary is serialised, including the double-underscore keys that are
        // also stored in their own columns.
        Add(c,"$values",JsonSerializer.Serialize(row.Values));Add(c,"$confidence",Raw(row,"__FieldConfidence"));Add(c,"$original",Raw(row,"__OriginalExtractedValues"));Add(c,"$edits",Raw(row,"__EditedFields"));
        await c.ExecuteNonQueryAsync(token);
    }

    private static CostReadingValidation ValidateReadingRequest(CostImportPreviewRow row, CostSourceType type)
    {
        var editPayload = Raw(row, "__EditedFields");
        // An empty edit payload is read as "[]". A literal null falls back to an empty set, and
        // malformed JSON throws.
        var edits = JsonSerializer.Deserialize<HashSet<string>>(editPayload.Length == 0 ? "[]" : editPayload) ?? [];
        return CostReadingRules.Validate(row.Values, type, edits);
    }

    private static async Task EnsureSourceSchemaAsync(SqliteConnection connection, CancellationToken token)
    {
        var c=connection.CreateCommand();
        // Several statements run from one command text. Each uses IF NOT EXISTS, so repeated calls
        // leave existing tables and data unchanged.
        c.CommandText="CREATE TABLE IF NOT EXISTS cost_technical_requirements(id TEXT PRIMARY KEY,source_file TEXT NOT NULL,source_hash TEXT NOT NULL,source_page INTEGER NOT NULL,requirement_type TEXT NOT NULL,original_text TEXT NOT NULL,product_family TEXT NOT NULL,parser_version TEXT NOT NULL,imported_at TEXT NOT NULL,reviewed_by TEXT NOT NULL);\r\nCREATE INDEX IF NOT EXISTS ix_cost_requirement_source ON cost_technical_requirements(source_hash,source_page);\r\nCREATE TABLE IF NOT EXISTS cost_source_registry(source_file TEXT PRIMARY KEY,source_hash TEXT NOT NULL,parser_version TEXT NOT NULL,source_type INTEGER NOT NULL,document_name TEXT NOT NULL,registered_at TEXT NOT NULL);\r\nCREATE TABLE IF NOT EXISTS cost_intake_roots(path TEXT PRIMARY KEY);\r\nCREATE TABLE IF NOT EXISTS cost_source_documents(id TEXT PRIMARY KEY,name TEXT NOT NULL,source_type INTEGER NOT NULL,source_file TEXT NOT NULL,source_hash TEXT NOT NULL,parser_version TEXT NOT NULL,imported_at TEXT NOT NULL);";
        await c.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Throws unless the engineer approved the request. All requirements and the source
    /// registration share one transaction, so a failure or cancellation before the commit saves
    /// none of them.
    /// </summary>
    private async Task<CostImportResult> ImportTechnicalRequirementsAsync(CostImportRequest request,CancellationToken token)
    {
        if(!request.EngineerApproved)throw new InvalidDataException("Technical requirements must be reviewed by the engineer before saving.");
        using var connection=await OpenAsync(token);
        using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(token);
        int count=0,duplicates=0;
        foreach(var r in request.Preview.Requirements??[]){token.ThrowIfCancellationRequested();
            // The positional VALUES list must follow the column order declared in
            // EnsureSourceSchemaAsync.
            var c=connection.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT OR IGNORE INTO cost_technical_requirements VALUES($id,$file,$hash,$page,$type,$text,$family,$version,$now,$actor);";
            // The id hashes the source hash, page, type and text joined by "|", for example
            // "h|3|type|text". Re-importing the same requirement from the same source therefore
            // hits the primary key and is counted as a duplicate.
            var id=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{r.SourceHash}|{r.Page}|{r.RequirementType}|{r.OriginalText}")));
            // reviewed_by records the operating-system account name of the running process.
            Add(c,"$id",id);Add(c,"$file",r.SourceFile);Add(c,"$hash",r.SourceHash);Add(c,"$page",r.Page);Add(c,"$type",r.RequirementType);Add(c,"$text",r.OriginalText);Add(c,"$family",r.ProductFamily);Add(c,"$version",r.ParserVersion);Add(c,"$now",DbDate(DateTimeOffset.UtcNow));Add(c,"$actor",Environment.UserName);
            if(await c.ExecuteNonQueryAsync(token)>0)count++;else duplicates++;
        }
        await RegisterSourceAsync(connection,transaction,request,token);
        await transaction.CommitAsync(token);
        // The result carries a fresh id, the duplicate count and a message stating how many
        // requirements were saved and that no cost rates were created.
        return new(Guid.NewGuid().ToString("N"),0,duplicates,0,[$"Saved {count} technical requirements separately. No cost rates were created."],null);
    }

}
