/*
 * Keeps quantity-survey analysis data in a SQLite file. Each public method runs on a background
 * task, opens its own connection and, when it writes, does all its writes inside one transaction
 * through the Execute helper. InitializeAsync has to run before the other methods because it
 * creates the tables and seeds the country and export profiles. ImportLibraryAsync stores template
 * versions with their drivers, components and formulas, and SaveProjectIndexAsync replaces one
 * project's analysis rows. Most tables keep the whole record as JSON next to a few key columns,
 * and the load methods deserialize that JSON.
 */
using RenriRio.Core.Analysis;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Persistence;

public sealed class QsAnalysisDatabase
{
    /// <summary>
    /// Path to the database file, which may be relative; its parent folder is created on each open.
    /// </summary>
    private readonly string _path;
    public QsAnalysisDatabase(string path) => _path = path;

    /// <summary>
    /// The caller owns and disposes the returned connection. ForeignKeys=true makes SQLite enforce
    /// the REFERENCES clauses for this connection, so child rows must point at existing parents.
    /// </summary>
    private SqliteConnection Open()
    {
        var fullPath = Path.GetFullPath(_path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, ForeignKeys = true }.ToString());
        connection.Open();
        return connection;
    }

    public Task InitializeAsync(CancellationToken token=default) => Task.Run(() =>
    {
        using var connection = Open();
        using var check = connection.CreateCommand();
        check.CommandText = "PRAGMA user_version";
        // A new file reports user_version 0 and an initialized one reports 1. A higher value means
        // a newer schema wrote the file, so it is rejected before anything is changed.
        if (Convert.ToInt32(check.ExecuteScalar(), CultureInfo.InvariantCulture) > 1) throw new InvalidDataException("This analysis database requires a newer MEP RalviNo version.");
        using var tx = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Every CREATE uses IF NOT EXISTS, so running this again on an existing file is harmless.
        // The CHECK clauses reject an alias with an empty approved_by and a country rule stored as
        // approved (1) with an empty source.
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS qs_canonical(id TEXT PRIMARY KEY, discipline INTEGER NOT NULL, section TEXT NOT NULL, family TEXT NOT NULL, json TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_qs_canonical_family ON qs_canonical(discipline,family);
CREATE TABLE IF NOT EXISTS qs_alias(discipline INTEGER NOT NULL, normalized_alias TEXT NOT NULL, canonical_id TEXT NOT NULL REFERENCES qs_canonical(id), approved_by TEXT NOT NULL CHECK(length(approved_by)>0), json TEXT NOT NULL, PRIMARY KEY(discipline,normalized_alias));
CREATE TABLE IF NOT EXISTS qs_variant(variant_key TEXT PRIMARY KEY, canonical_id TEXT NOT NULL REFERENCES qs_canonical(id), json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS qs_template(id TEXT NOT NULL, version TEXT NOT NULL, source_hash TEXT NOT NULL, canonical_id TEXT NOT NULL REFERENCES qs_canonical(id), json TEXT NOT NULL, PRIMARY KEY(id,version));
CREATE TABLE IF NOT EXISTS qs_driver(template_id TEXT NOT NULL, version TEXT NOT NULL, cell TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY(template_id,version,cell), FOREIGN KEY(template_id,version) REFERENCES qs_template(id,version));
CREATE TABLE IF NOT EXISTS qs_component(template_id TEXT NOT NULL, version TEXT NOT NULL, component_id TEXT NOT NULL, bucket INTEGER NOT NULL, json TEXT NOT NULL, PRIMARY KEY(template_id,version,component_id), FOREIGN KEY(template_id,version) REFERENCES qs_template(id,version));
CREATE TABLE IF NOT EXISTS qs_formula(template_id TEXT NOT NULL, version TEXT NOT NULL, cell TEXT NOT NULL, expression TEXT NOT NULL, PRIMARY KEY(template_id,version,cell), FOREIGN KEY(template_id,version) REFERENCES qs_template(id,version));
CREATE TABLE IF NOT EXISTS qs_country(country TEXT NOT NULL, version TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY(country,version));
CREATE TABLE IF NOT EXISTS qs_country_rule(country TEXT NOT NULL, rule_key TEXT NOT NULL, version TEXT NOT NULL, approved INTEGER NOT NULL, source TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY(country,rule_key,version), CHECK(approved<>1 OR length(source)>0));
CREATE TABLE IF NOT EXISTS qs_market(id TEXT PRIMARY KEY, currency TEXT NOT NULL, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS qs_instance(id TEXT PRIMARY KEY, project_id TEXT NOT NULL, canonical_id TEXT NOT NULL, variant_key TEXT NOT NULL, revision INTEGER NOT NULL, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS qs_boq_analysis(project_id TEXT NOT NULL, boq_id TEXT NOT NULL, instance_id TEXT NOT NULL REFERENCES qs_instance(id), PRIMARY KEY(project_id,boq_id));
CREATE TABLE IF NOT EXISTS qs_override(instance_id TEXT PRIMARY KEY REFERENCES qs_instance(id), json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS qs_match(project_id TEXT NOT NULL, boq_id TEXT NOT NULL, state INTEGER NOT NULL, json TEXT NOT NULL, PRIMARY KEY(project_id,boq_id));
CREATE TABLE IF NOT EXISTS qs_export_profile(language TEXT PRIMARY KEY, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS qs_audit(id TEXT PRIMARY KEY, project_id TEXT NOT NULL, instance_id TEXT, at_utc TEXT NOT NULL, json TEXT NOT NULL);
PRAGMA user_version=1;";
        // Cancellation is checked once before the schema script. After that the seeding runs
        // through to the commit.
        token.ThrowIfCancellationRequested();
        command.ExecuteNonQuery();
        foreach (var country in QsProfileResolver.Countries)
        {
            // Countries are seeded with version "unverified" and no rules. DO NOTHING keeps any
            // existing row with the same country and version.
            var profile = new CountryProfile(country.Code, "unverified", new BilingualText(country.En, country.Ar), []);
            Execute(connection, tx, "INSERT INTO qs_country VALUES($a,$b,$c) ON CONFLICT DO NOTHING", country.Code, profile.Version, JsonSerializer.Serialize(profile));
        }
        foreach (var language in new[] { "en", "ar" })
        {
            var profile = new ExportProfile(language, "IndustrialQs." + language + ".xlsx", "1");
            // Export profiles are upserted, so their JSON is rewritten on every initialization,
            // for example "en" maps to "IndustrialQs.en.xlsx".
            Execute(connection, tx, "INSERT INTO qs_export_profile VALUES($a,$b) ON CONFLICT(language) DO UPDATE SET json=excluded.json", language, JsonSerializer.Serialize(profile));
        }
        // Nothing is visible until this commit. An exception before it leaves the transaction
        // uncommitted when it is disposed.
        tx.Commit();
    }, token);

    public Task ImportLibraryAsync(IReadOnlyList<AnalysisTemplateVersion> templates, CancellationToken token=default) => Task.Run(() =>
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        foreach (var t in templates)
        {
            token.ThrowIfCancellationRequested();
            // The canonical item goes in first because qs_template references it. An existing
            // canonical row with the same id is left unchanged.
            Execute(c, tx, "INSERT INTO qs_canonical VALUES($a,$b,$c,$d,$e) ON CONFLICT(id) DO NOTHING", t.Item.Id, (int)t.Item.Discipline, t.Item.Section, t.Item.Family, JsonSerializer.Serialize(t.Item));
            using var existing = c.CreateCommand(); existing.Transaction=tx; existing.CommandText="SELECT source_hash FROM qs_template WHERE id=$id AND version=$version"; existing.Parameters.AddWithValue("$id", t.TemplateId); existing.Parameters.AddWithValue("$version", t.Version);
            // A stored (id, version) counts as immutable. The same source hash skips the template
            // and its children, while a different hash throws and rolls back the whole import,
            // including templates written earlier in this call.
            if (existing.ExecuteScalar() is string hash) { if (hash!=t.SourceHash) throw new InvalidDataException("An immutable analysis version has different source content."); continue; }
            // Child rows use plain INSERT. Duplicate cells or component ids within one template
            // break a primary key and abort the import.
            Execute(c, tx, "INSERT INTO qs_template VALUES($a,$b,$c,$d,$e)", t.TemplateId, t.Version, t.SourceHash, t.Item.Id, JsonSerializer.Serialize(t));
            foreach (var driver in t.Drivers) Execute(c, tx, "INSERT INTO qs_driver VALUES($a,$b,$c,$d)", t.TemplateId, t.Version, driver.Cell, JsonSerializer.Serialize(driver));
            foreach (var component in t.Components) Execute(c, tx, "INSERT INTO qs_component VALUES($a,$b,$c,$d,$e)", t.TemplateId, t.Version, component.Id, (int)component.Bucket, JsonSerializer.Serialize(component));
            foreach (var formula in t.Formulas) Execute(c, tx, "INSERT INTO qs_formula VALUES($a,$b,$c,$d)", t.TemplateId, t.Version, formula.Cell, formula.Expression);
        }
        tx.Commit();
    }, token);

    /// <summary>
    /// Returns null when no row has that id and version. The read runs without a transaction.
    /// </summary>
    public Task<AnalysisTemplateVersion?> LoadTemplateAsync(string id, string version, CancellationToken token=default) => Task.Run(() => { token.ThrowIfCancellationRequested(); using var c=Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT json FROM qs_template WHERE id=$id AND version=$version"; cmd.Parameters.AddWithValue("$id",id); cmd.Parameters.AddWithValue("$version",version); return cmd.ExecuteScalar() is string j?JsonSerializer.Deserialize<AnalysisTemplateVersion>(j):null; }, token);

    public Task SaveAliasAsync(CanonicalItemAlias alias, CancellationToken token=default) => Task.Run(() =>
    {
        // This is stricter than the table's CHECK, which only needs a non-empty string: here a
        // whitespace-only approver is rejected too.
        if (string.IsNullOrWhiteSpace(alias.ApprovedBy)) throw new InvalidDataException("An analysis alias requires engineer approval.");
        token.ThrowIfCancellationRequested();
        using var c=Open();
        using var tx=c.BeginTransaction();
        // Plain INSERT, so saving a second alias with the same discipline and normalized alias
        // throws. The canonical id must already exist because foreign keys are enforced.
        Execute(c,tx,"INSERT INTO qs_alias VALUES($a,$b,$c,$d,$e)",(int)alias.Discipline,alias.NormalizedAlias,alias.CanonicalItemId,alias.ApprovedBy,JsonSerializer.Serialize(alias));
        tx.Commit();
    }, token);

    public Task<List<CanonicalItemAlias>> LoadAliasesAsync(CancellationToken token=default) => Task.Run(() =>
    {
        using var c=Open(); using var cmd=c.CreateCommand(); cmd.CommandText="SELECT json FROM qs_alias"; using var r=cmd.ExecuteReader(); var result=new List<CanonicalItemAlias>();
        // Cancellation is checked per row. A JSON null would be added as null despite the
        // suppression.
        while(r.Read()){ token.ThrowIfCancellationRequested(); result.Add(JsonSerializer.Deserialize<CanonicalItemAlias>(r.GetString(0))!); }
        return result;
    }, token);

    /// <summary>
    /// The project's collections are copied on the calling thread before Task.Run, so the
    /// background write sees a fixed snapshot. ToDictionary throws if a mechanical and an
    /// electrical item share an Id.
    /// </summary>
    public Task SaveProjectIndexAsync(ProjectState project, CancellationToken token=default)
    {
        var profile = project.QsProfile;
        var sourceItems = project.MechanicalItems.Concat(project.ElectricalItems).ToDictionary(i=>i.Id);
        var projectId = project.ProjectId.ToString();
        var instances = project.QsAnalyses.ToArray();
        var matches = project.QsAnalysisMatches.ToArray();
        var audit = project.QsAnalysisAudit.ToArray();
        return Task.Run(() =>
    {
        using var c=Open();using var tx=c.BeginTransaction();
        // Rows that reference qs_instance are deleted before the instances. With foreign keys
        // enforced, the reverse order would fail.
        Execute(c,tx,"DELETE FROM qs_boq_analysis WHERE project_id=$a",projectId);
        Execute(c,tx,"DELETE FROM qs_override WHERE instance_id IN (SELECT id FROM qs_instance WHERE project_id=$a)",projectId);
        Execute(c,tx,"DELETE FROM qs_instance WHERE project_id=$a",projectId);
        Execute(c,tx,"DELETE FROM qs_match WHERE project_id=$a",projectId);
        // The market is upserted only when the profile has one.
        if(profile.Market is {} market)Execute(c,tx,"INSERT INTO qs_market VALUES($a,$b,$c) ON CONFLICT(id) DO UPDATE SET currency=excluded.currency,json=excluded.json",market.Id,market.Currency,JsonSerializer.Serialize(market));
        // An approved rule must carry source, edition and approver. A throw here rolls back the
        // deletes above as well. Rule rows are never overwritten once a country, key and version
        // exists.
        foreach(var rule in profile.CountryRules){if(rule.Approval==RuleApprovalState.Approved&&(rule.SourceReference.Length==0||rule.ApprovedBy.Length==0||rule.CodeEdition.Length==0))throw new InvalidDataException("Approved country rules require source, edition and engineer metadata.");Execute(c,tx,"INSERT INTO qs_country_rule VALUES($a,$b,$c,$d,$e,$f) ON CONFLICT(country,rule_key,version) DO NOTHING",rule.CountryCode,rule.RuleKey,rule.Version,rule.Approval==RuleApprovalState.Approved?1:0,rule.SourceReference,JsonSerializer.Serialize(rule));}
        // Each instance and its overrides are upserted. Because this project's instances were just
        // deleted, conflicts come only from ids already stored under another project.
        foreach(var instance in instances){token.ThrowIfCancellationRequested();Execute(c,tx,"INSERT INTO qs_instance VALUES($a,$b,$c,$d,$e,$f) ON CONFLICT(id) DO UPDATE SET revision=excluded.revision,json=excluded.json",instance.Id.ToString(),projectId,instance.CanonicalItemId,instance.VariantKey,instance.Revision,JsonSerializer.Serialize(instance));Execute(c,tx,"INSERT INTO qs_override VALUES($a,$b) ON CONFLICT(instance_id) DO UPDATE SET json=excluded.json",instance.Id.ToString(),JsonSerializer.Serialize(instance.Overrides));
            // A canonical item and variant are derived only when the first source BOQ id is among
            // the project's items. With an empty list, the default value is looked up instead. The
            // derived item uses the family and source description with empty second-language text
            // and never replaces an existing row.
            var sourceId=instance.SourceBoqIds.FirstOrDefault();if(sourceItems.TryGetValue(sourceId,out var source)){var canonical=new CanonicalItem(instance.CanonicalItemId,instance.Discipline,instance.Section,instance.Family,new BilingualText(instance.Family,""),new BilingualText(source.Description,""),source.Unit);Execute(c,tx,"INSERT INTO qs_canonical VALUES($a,$b,$c,$d,$e) ON CONFLICT(id) DO NOTHING",canonical.Id,(int)canonical.Discipline,canonical.Section,canonical.Family,JsonSerializer.Serialize(canonical));
            // The variant takes its attributes, unit and stage from the source item. When the item
            // has no Engineering data, its scope falls back to DirectInstallation.
            var v=new ItemVariant(instance.VariantKey,instance.CanonicalItemId,QsAnalysisMatcher.Attributes(source),source.Unit,source.WorkStage,source.Engineering?.CommercialScope??CommercialScope.DirectInstallation);Execute(c,tx,"INSERT INTO qs_variant VALUES($a,$b,$c) ON CONFLICT(variant_key) DO NOTHING",v.Key,v.CanonicalItemId,JsonSerializer.Serialize(v));}
            // qs_boq_analysis is keyed by project and BOQ id. A BOQ id listed under two instances
            // violates that key and aborts the save.
            foreach(var boqId in instance.SourceBoqIds)Execute(c,tx,"INSERT INTO qs_boq_analysis VALUES($a,$b,$c)",projectId,boqId.ToString(),instance.Id.ToString());
        }
        // Matches were cleared above, so this upsert rewrites state and JSON for each current
        // match.
        foreach(var item in matches)Execute(c,tx,"INSERT INTO qs_match VALUES($a,$b,$c,$d) ON CONFLICT(project_id,boq_id) DO UPDATE SET state=excluded.state,json=excluded.json",projectId,item.BoqId.ToString(),(int)item.State,JsonSerializer.Serialize(item));
        // Audit rows are append-only: an id already stored is skipped. A null instance id is
        // stored as an empty string, and the time uses the round-trip "O" format.
        foreach(var a in audit)Execute(c,tx,"INSERT INTO qs_audit VALUES($a,$b,$c,$d,$e) ON CONFLICT(id) DO NOTHING",a.Id.ToString(),projectId,a.InstanceId?.ToString()??"",a.AtUtc.ToString("O",CultureInfo.InvariantCulture),JsonSerializer.Serialize(a));
        // This last check before the commit means a cancelled save leaves the previously stored
        // project rows intact.
        token.ThrowIfCancellationRequested();{
        tx.Commit();}
    },token);}

    /// <summary>
    /// Binds values by position to $a, $b, $c and so on, which is why every SQL string above names
    /// its parameters in that order. The command joins the caller's transaction and is disposed
    /// after it runs.
    /// </summary>
    internal static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql, params object[] values)
    {
        using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=sql;
        for(var i=0;i<values.Length;i++)command.Parameters.AddWithValue("$"+(char)('a'+i),values[i]);command.ExecuteNonQuery();
    }
}
