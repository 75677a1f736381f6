/*
 * Supports a local companion process. It derives per-user, per-session and per-release names and
 * folders under local application data, and reads job JSON with shared access. It checks dropped
 * folders, archives and workbooks, and exchanges one length-prefixed JSON request and reply per
 * named-pipe connection restricted to the current user. It appends JSON-lines logs. JobRecord
 * objects are the shared job state: BridgePaths.Save stamps and writes them, Read loads them, and
 * the execution policy only marks them as needing authorization instead of running them.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenriRio.LocalBridge;

public static class PackageWorkerExecutionPolicy
{
    public const int DirectExecutionDeniedExitCode = 6;
    public const string DirectExecutionDeniedCode = "main_app_authorization_required";
    public const string DirectExecutionDeniedDetail =
        "Open MEP RalviNo to process BOQs or export a Full MEP Package. Direct companion worker execution is disabled because it has no authenticated commercial usage lease.";

    /// <summary>
    /// Returns false for every job; the argument is not consulted.
    /// </summary>
    public static bool AllowsDirectExecution(JobRecord job) => false;

    /// <summary>
    /// Clears progress and puts the code and message into Detail, but does not persist the change;
    /// a caller must save the job for it to reach job.json.
    /// </summary>
    public static void Reject(JobRecord job)
    {
        job.Status = "AuthorizationRequired";
        job.Stage = "Open MEP RalviNo";
        job.Percent = 0;
        job.Detail = DirectExecutionDeniedCode + ": " + DirectExecutionDeniedDetail;
    }
}

/// <summary>
/// Every member has a default, so an empty instance has no context, no active job and no
/// box-opening position.
/// </summary>
public sealed record CompanionState(
    BridgeMessage? Context = null,
    Guid? ActiveJob = null,
    string LastOutput = "",
    double? BoxOpeningX = null,
    double? BoxOpeningY = null);

public static partial class BridgePaths
{
    /// <summary>
    /// Recomputed on every access; Root, the job folders and the trace files all sit under it.
    /// </summary>
    public static string DataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Eng. Jordan Vale",
            "MEP RalviNo Customer Production");

    public static string Root => Path.Combine(DataRoot, "QuickDrop");
    /// <summary>
    /// True whenever DataRoot differs, ignoring case, from the plain "MEP RalviNo" folder under
    /// local application data.
    /// </summary>
    public static bool IsIsolatedSession =>
        !string.Equals(Path.GetFullPath(DataRoot).TrimEnd('\\'), Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Eng. Jordan Vale",
            "MEP RalviNo"), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive property matching on read.
    /// Job files and the pipe frames share these settings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    /// <summary>
    /// The key is the first 24 hex characters of a SHA-256 over the user SID (off Windows the user
    /// name) and session id; an isolated session also mixes in its upper-cased data root so two roots never share
    /// pipes.
    /// </summary>
    public static string SessionKey =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{UserId}:{Process.GetCurrentProcess().SessionId}" +
                                    (IsIsolatedSession ? $":{Path.GetFullPath(DataRoot).ToUpperInvariant()}" : "")))).Substring(0, 24);

    // The Windows user SID; elsewhere (the tests on Linux) the user name.
    private static string? UserId =>
        OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : Environment.UserName;

    // One companion belongs to one user, user-session and deployed release. An override session is
    // isolated and still has a per-release command pipe inside that isolated session.
    public static string CompanionSessionKey =>
        SessionKey + "." + CompanionReleaseKey(ReleaseLayout.ApplicationDirectory());

    /// <summary>
    /// Normalizes the directory to an upper-cased full path without trailing separators, so
    /// "C:\App\" and "c:\app" give the same key. It keeps the first 16 hex characters of the
    /// SHA-256 hash.
    /// </summary>
    public static string CompanionReleaseKey(string directory)
    {
        var full = Path.GetFullPath(directory).TrimEnd('\\', '/').ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full))).Substring(0, 16);
    }

    /// <summary>
    /// The fixed prefix is followed by the 24-character session key, a dot and the 16-character
    /// release key, 41 characters in all.
    /// </summary>
    public static string CompanionPipe => "MEPX.QuickDrop." + CompanionSessionKey;
    /// <summary>
    /// Format "N" writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    public static string JobFolder(Guid id) => Path.Combine(Root, "Jobs", id.ToString("N"));
    public static string JobPath(Guid id) => Path.Combine(JobFolder(id), "job.json");

    // File-sharing reads are intentional: the companion only displays the latest accepted job state.
    public static T? Read<T>(string path)
    {
        // A missing file yields default (null for JobRecord) instead of throwing; a present but
        // malformed file still throws JsonException.
        if (!File.Exists(path))
            return default;

        // The sharing flags let another process keep writing or deleting the file while it is
        // being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<T>(stream, Json);
    }

    /// <summary>
    /// Appending the separator before the prefix test stops a sibling such as "C:\Data2" passing
    /// for root "C:\Data". The root itself fails too, because it lacks that trailing separator.
    /// Case is ignored.
    /// </summary>
    public static string RequireChild(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/');
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Path escapes the selected folder.");
        RejectLinks(full);
        return full;
    }

    public static void RejectLinks(string path)
    {
        // Walks from the full path up through each parent until GetDirectoryName returns null at
        // the volume root. Any existing entry flagged as a reparse point fails the whole path;
        // entries that do not exist are skipped, so a missing leaf passes.
        for (var full = Path.GetFullPath(path); full is not null; full = Path.GetDirectoryName(full))
        {
            if ((File.Exists(full) || Directory.Exists(full)) &&
                (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Linked or redirected files require review in the full application.");
            }
        }
    }

    public static void Save(JobRecord job)
    {
        job.UpdatedAtUtc = DateTimeOffset.UtcNow;
        Write(JobPath(job.Id), job);
    }

    /// <summary>
    /// A folder returns its full path once the link check passes. A file must exist, end in .zip,
    /// .rar or .7z in any case, and be at least 4 bytes long.
    /// </summary>
    public static string ValidateDrop(string source)
    {
        var full = Path.GetFullPath(source);
        RejectLinks(full);
        if (Directory.Exists(full))
        {
            using var entries = Directory.EnumerateFileSystemEntries(full).GetEnumerator();
            entries.MoveNext();
            return full;
        }

        if (!File.Exists(full))
            throw new FileNotFoundException("The source is no longer available.");

        var ext = Path.GetExtension(full).ToLowerInvariant();
        if (ext is not (".zip" or ".rar" or ".7z"))
            throw new InvalidDataException("Drop a project folder or supported project archive.");

        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Only the length is checked here, so a 3-byte file fails while any 4-byte file with an
        // allowed extension passes.
        if (stream.Length < 4)
            throw new InvalidDataException("The archive is empty or incomplete.");
        return full;
    }

    /// <summary>
    /// Paths are made full and de-duplicated ignoring case, so "a.xlsx" and "A.XLSX" count once; 1
    /// to 256 distinct paths are accepted. Each must pass the link check, exist, have an allowed
    /// extension and be non-empty. The first failure throws.
    /// </summary>
    public static IReadOnlyList<string> ValidateBoqDrops(IEnumerable<string> sources)
    {
        var workbookExtensions = new HashSet<string>(
            new[] { ".xlsx", ".xlsm", ".xls", ".xlsb", ".zip", ".rar", ".7z" },
            StringComparer.OrdinalIgnoreCase);
        var checkedSources = sources.Select(Path.GetFullPath)
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToArray();
        if (checkedSources.Length is 0 or > 256)
            throw new InvalidDataException("Drop between 1 and 256 BOQ workbooks.");

        foreach (var source in checkedSources)
        {
            RejectLinks(source);
            if (!File.Exists(source))
                throw new FileNotFoundException("A dropped BOQ workbook is no longer available.", source);
            if (!workbookExtensions.Contains(Path.GetExtension(source)))
                throw new InvalidDataException("Quick Breakdown accepts Excel BOQ workbooks only.");
            using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length == 0)
                throw new InvalidDataException("The workbook '" + Path.GetFileName(source) + "' is empty.");
        }
        return checkedSources;
    }
}


public static class LocalPipe
{
    /// <summary>
    /// Caps each frame body at 65,536 bytes in both directions.
    /// </summary>
    private const int MaxBytes = 64 * 1024;

    /// <summary>
    /// Connecting, writing the request and reading the reply share one budget, 1.8 s by default.
    /// Running out surfaces as OperationCanceledException.
    /// </summary>
    public static async Task<BridgeReply> SendAsync(string name, BridgeMessage message, int timeoutMs = 1800)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        await WriteAsync(pipe, message, timeout.Token);
        return await ReadAsync<BridgeReply>(pipe, timeout.Token);
    }

    /// <summary>
    /// With at most one server instance, clients are served one at a time. Each loop creates a
    /// fresh pipe, handles one request and reply, then disposes it. The 45 s limit covers read,
    /// handler and write, but not the wait for a connection.
    /// </summary>
    public static async Task ListenAsync(string name, Func<BridgeMessage, Task<BridgeReply>> handler, CancellationToken token,
        Action<BridgeMessage, BridgeReply>? responseSent = null)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(45_000);
                var request = await ReadAsync<BridgeMessage>(pipe, timeout.Token);
                // WaitAsync only stops awaiting; after a timeout the handler's task keeps running
                // and its reply is never sent.
                var response = await handler(request).WaitAsync(timeout.Token);
                await WriteAsync(pipe, response, timeout.Token);
                // Runs only after the reply has been written, so it is skipped whenever any
                // earlier step throws.
                responseSent?.Invoke(request, response);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only the caller's token ends the loop. An expired 45 s timeout fails this
                // filter, is caught by the next clause, and the loop continues. Exceptions of any
                // other type escape and end ListenAsync.
                break;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or InvalidDataException or TimeoutException)
            {
                // One malformed or disconnected local client must not stop the companion.
            }
        }
    }

    /// <summary>
    /// A frame is a 4-byte length in machine byte order (little-endian on x86/x64) followed by that
    /// many UTF-8 JSON bytes; for example, header 00 01 00 00 reads as 256. Zero, negative or
    /// oversized lengths are rejected before the buffer is allocated. A JSON null body is rejected
    /// as empty.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var length = BitConverter.ToInt32(header);
        if (length <= 0 || length > MaxBytes)
            throw new InvalidDataException("Invalid local message length.");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, token);
        var result = JsonSerializer.Deserialize<T>(data, BridgePaths.Json);
        if (result is null)
            throw new InvalidDataException("Empty local message.");
        return result;
    }

    /// <summary>
    /// The size is checked before anything is written, so an oversized message sends no partial
    /// frame. The flush pushes the whole frame out before the caller reads the reply.
    /// </summary>
    private static async Task WriteAsync<T>(Stream stream, T message, CancellationToken token)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(message, BridgePaths.Json);
        if (data.Length > MaxBytes)
            throw new InvalidDataException("Local message is too large.");
        await stream.WriteAsync(BitConverter.GetBytes(data.Length), token);
        await stream.WriteAsync(data, token);
        await stream.FlushAsync(token);
    }
}

public static class QuickDropCommandTrace
{
    /// <summary>
    /// Serializes appends from threads of this process; it has no effect across processes.
    /// </summary>
    private static readonly object Gate = new();

    // One JSON line per companion or main-app command step, so a stalled hand-off can be traced.
    public static void Write(string evt, int pid = 0, string detail = "")
    {
        // Timestamps use round-trip format "O". IO and access failures are swallowed, so tracing
        // never interrupts the command being traced.
        var line = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["at_utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["event"] = evt,
            ["process"] = Environment.ProcessId,
            ["pid"] = pid,
            ["detail"] = detail
        }) + Environment.NewLine;
        try
        {
            Directory.CreateDirectory(BridgePaths.Root);
            lock (Gate)
                File.AppendAllText(Path.Combine(BridgePaths.Root, "command-trace.jsonl"), line);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Unlike Write, this method lets IO errors propagate to the caller. In an isolated session the
    /// log sits directly in DataRoot; otherwise it goes in a QuickBreakdown subfolder. Only the
    /// script's file name and directory are stored, as separate fields.
    /// </summary>
    public static void Record(string script, string project, string output, string root, string workbook)
    {
        var folder = BridgePaths.IsIsolatedSession ? BridgePaths.DataRoot : Path.Combine(BridgePaths.DataRoot, "QuickBreakdown");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "samples-that-worked.jsonl");
        var item = new Dictionary<string, string?> {
            ["result"] = "excel_opened",
            ["at_utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["script"] = Path.GetFileName(script),
            ["script_directory"] = Path.GetDirectoryName(Path.GetFullPath(script)),
            ["project"] = project,
            ["prepared_root"] = root,
            ["workbook"] = workbook,
            ["package_output"] = output
        };
        var line = JsonSerializer.Serialize(item) + Environment.NewLine;
        lock (Gate)
            File.AppendAllText(file, line);
    }
}
