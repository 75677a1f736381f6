using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Persistence;

/// <summary>
/// Project-state store: each registered project keeps its state in its own SQLite file,
/// Projects/{id:N}.mepx.json under the storage root (Projects/workspace.mepx.json while no project
/// is selected), beside the scans saved for it. A snapshot is the same state as a plain JSON file;
/// ReadSnapshotAsync reads either form, so a copied project file is a valid snapshot too.
/// </summary>
public sealed class SqliteProjectRepository : IProjectStateStore, IProjectRepository
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS project_state(id INTEGER PRIMARY KEY CHECK(id=1),project_id TEXT NOT NULL,project_name TEXT NOT NULL,state_json TEXT NOT NULL,saved_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS package_scans(scan_id TEXT PRIMARY KEY,root_folder TEXT NOT NULL,candidates INTEGER NOT NULL,accepted INTEGER NOT NULL,was_cancelled INTEGER NOT NULL,completed_utc TEXT NOT NULL,result_json TEXT NOT NULL);
        """;
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");
    private static readonly JsonSerializerOptions Json = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    private readonly AppStorageOptions _storage;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SqliteProjectRepository(AppStorageOptions storage) => _storage = storage;

    public Guid? ActiveProjectId { get; private set; }

    public string CurrentStatePath => Path.Combine(_storage.RootFolder, "Projects",
        ActiveProjectId is { } id ? id.ToString("N") + ".mepx.json" : "workspace.mepx.json");

    public void UseProject(Guid? projectId) => ActiveProjectId = projectId;

    /// <summary>
    /// Creates the projects folder and brings an existing project file to the current schema; the
    /// file itself is created by the first save, so its presence means a state was saved.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var path = CurrentStatePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
            await using (await OpenAsync(path, cancellationToken)) { }
    }

    public async Task<ProjectState> LoadAsync(CancellationToken cancellationToken = default)
    {
        var path = CurrentStatePath;
        var state = File.Exists(path) ? await ReadAnyAsync(path, cancellationToken) : null;
        state ??= ActiveProjectId is { } id ? new ProjectState { ProjectId = id } : new ProjectState();
        NormalizeLegacyState(state);
        return state;
    }

    public async Task SaveAsync(ProjectState state, CancellationToken cancellationToken = default)
    {
        // The copy is taken on the caller's thread, so serializing never races later edits.
        var copy = ProjectSaveSnapshot.CaptureForSave(state);
        var path = CurrentStatePath;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var json = await Task.Run(() => JsonSerializer.Serialize(copy, Json), cancellationToken);
            await using var connection = await OpenAsync(path, cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO project_state(id,project_id,project_name,state_json,saved_utc) VALUES(1,$project,$name,$json,$saved)
                ON CONFLICT(id) DO UPDATE SET project_id=excluded.project_id,project_name=excluded.project_name,
                  state_json=excluded.state_json,saved_utc=excluded.saved_utc;
                """;
            command.Parameters.AddWithValue("$project", copy.ProjectId.ToString("D"));
            command.Parameters.AddWithValue("$name", copy.ProjectName);
            command.Parameters.AddWithValue("$json", json);
            command.Parameters.AddWithValue("$saved", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Changes only the stored name; a project with no stored state yet is saved whole.
    /// </summary>
    public async Task SaveProjectDisplayNameAsync(ProjectState state, CancellationToken cancellationToken = default)
    {
        var path = CurrentStatePath;
        var updated = 0;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(path, cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE project_state SET project_name=$name,saved_utc=$saved,
                  state_json=json_set(state_json,'$.ProjectName',$name,'$.ProjectNameIsUserDefined',json($userDefined));
                """;
            command.Parameters.AddWithValue("$name", state.ProjectName);
            command.Parameters.AddWithValue("$userDefined", state.ProjectNameIsUserDefined ? "true" : "false");
            command.Parameters.AddWithValue("$saved", DateTimeOffset.UtcNow.ToString("O"));
            updated = await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { _gate.Release(); }
        if (updated == 0) await SaveAsync(state, cancellationToken);
    }

    public async Task SaveScanAsync(PackageScanResult result, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(result, Json);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(CurrentStatePath, cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT OR REPLACE INTO package_scans(scan_id,root_folder,candidates,accepted,was_cancelled,completed_utc,result_json)
                VALUES($scan,$root,$candidates,$accepted,$cancelled,$completed,$json);
                """;
            command.Parameters.AddWithValue("$scan", result.ScanId.ToString("D"));
            command.Parameters.AddWithValue("$root", result.RootFolder);
            command.Parameters.AddWithValue("$candidates", result.Candidates.Count);
            command.Parameters.AddWithValue("$accepted", result.AcceptedCount);
            command.Parameters.AddWithValue("$cancelled", result.WasCancelled ? 1 : 0);
            command.Parameters.AddWithValue("$completed", result.CompletedAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$json", json);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reads a JSON snapshot or a project database file; the state comes back with legacy gaps
    /// filled.
    /// </summary>
    public static async Task<ProjectState> ReadSnapshotAsync(string path, CancellationToken cancellationToken = default)
    {
        var state = await ReadAnyAsync(path, cancellationToken)
            ?? throw new InvalidDataException("The project snapshot holds no project state: " + path);
        NormalizeLegacyState(state);
        return state;
    }

    private static async Task<ProjectState?> ReadAnyAsync(string path, CancellationToken cancellationToken)
    {
        if (await IsDatabaseAsync(path, cancellationToken))
            return await ReadDatabaseAsync(path, cancellationToken);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return await JsonSerializer.DeserializeAsync<ProjectState>(stream, Json, cancellationToken);
    }

    /// <summary>
    /// Writes the state as JSON beside the target and swaps it in, so a reader sees the old or the
    /// new snapshot, never a half-written one.
    /// </summary>
    public static async Task WriteSnapshotAsync(ProjectState state, string path, CancellationToken cancellationToken = default)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await JsonSerializer.SerializeAsync(stream, state, Json, cancellationToken);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// States saved by older versions may lack members added since, or carry them as JSON null:
    /// every such member gets the value a new project starts with.
    /// </summary>
    public static void NormalizeLegacyState(ProjectState state)
    {
        var fresh = new ProjectState();
        foreach (var property in StateProperties)
            if (property.GetValue(state) is null && property.GetValue(fresh) is { } initial)
                property.SetValue(state, initial);
    }

    private static readonly PropertyInfo[] StateProperties = typeof(ProjectState)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
            && !property.IsDefined(typeof(JsonIgnoreAttribute)))
        .ToArray();

    private static async Task<bool> IsDatabaseAsync(string path, CancellationToken cancellationToken)
    {
        var header = new byte[SqliteHeader.Length];
        await using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return await probe.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken) == header.Length
            && header.AsSpan().SequenceEqual(SqliteHeader);
    }

    private static async Task<ProjectState?> ReadDatabaseAsync(string path, CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT state_json FROM project_state WHERE id=1";
        // A file created by InitializeAsync alone has the table but no row yet.
        return await command.ExecuteScalarAsync(cancellationToken) is string json
            ? JsonSerializer.Deserialize<ProjectState>(json, Json)
            : null;
    }

    /// <summary>
    /// A project file written by an earlier version is plain JSON: it is kept beside as
    /// .legacy.json and its state becomes the stored state of the new database.
    /// </summary>
    private static async Task<SqliteConnection> OpenAsync(string path, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string? legacy = null;
        if (File.Exists(path) && new FileInfo(path).Length > 0 && !await IsDatabaseAsync(path, cancellationToken))
        {
            legacy = await File.ReadAllTextAsync(path, cancellationToken);
            File.Move(path, path + ".legacy.json", true);
        }
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = Schema;
            await command.ExecuteNonQueryAsync(cancellationToken);
            if (legacy is not null)
            {
                command.CommandText = """
                    INSERT OR IGNORE INTO project_state(id,project_id,project_name,state_json,saved_utc)
                    VALUES(1,COALESCE(json_extract($json,'$.ProjectId'),''),COALESCE(json_extract($json,'$.ProjectName'),''),$json,$saved);
                    """;
                command.Parameters.AddWithValue("$json", legacy);
                command.Parameters.AddWithValue("$saved", DateTimeOffset.UtcNow.ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}
