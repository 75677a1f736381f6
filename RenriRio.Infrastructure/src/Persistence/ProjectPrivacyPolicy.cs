/*
 * Keeps one policy per full root path, matched case-insensitively, and decides from a JSON boolean
 * in Settings/local-mode.json whether the project is in local mode. Any storage or parse failure
 * is treated as local mode, which blocks the network paths. SetLocalMode swaps the epoch source
 * and cancels the old one, so every source made by BeginTemplateRequest ends whenever the setting
 * is written.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace RenriRio.Infrastructure.Persistence;

public sealed class ProjectPrivacyPolicy
{
    private static readonly ConcurrentDictionary<string, ProjectPrivacyPolicy> Policies =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string path;
    private readonly object gate = new();
    private bool storageFault;
    /// <summary>
    /// Replaced on every SetLocalMode call; its token is linked into each template request source.
    /// </summary>
    private CancellationTokenSource epoch = new();
    public static ProjectPrivacyPolicy ForRoot(string root) =>
        Policies.GetOrAdd(Path.GetFullPath(root), folder => new(folder));
    private ProjectPrivacyPolicy(string root)
    {
        path = Path.Combine(root, "Settings", "local-mode.json");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try { Read(); }
            catch (FileNotFoundException)
            {
                // A leftover .bak file with no main file counts as a storage fault, so no fresh
                // default is written over it.
                if (File.Exists(path + ".bak")) { storageFault = true; return; }
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporary, "false");
                    // The move fails if another instance created the file first; that file's value
                    // is then read instead.
                    try { File.Move(temporary, path); }
                    catch (IOException) when (File.Exists(path)) { Read(); }
                }
                finally { File.Delete(temporary); }
            }
        }
        catch (Exception ex) when (IsStorageError(ex)) { storageFault = true; }
    }
    private static bool IsStorageError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or JsonException;
    private bool Read() => JsonSerializer.Deserialize<bool>(File.ReadAllText(path));
    private bool IsLocal()
    {
        // A fault stays set until SetLocalMode writes successfully, so later reads keep reporting
        // local mode.
        if (storageFault) return true;
        try { return Read(); }
        catch (Exception ex) when (IsStorageError(ex)) { storageFault = true; return true; }
    }
    public bool LocalMode { get { lock (gate) return IsLocal(); } }
    public void SetLocalMode(bool enabled)
    {
        lock (gate)
        {
            // The old source is cancelled in finally even if the write throws, so in-flight
            // requests stop either way.
            var replaced = epoch;
            epoch = new();
            try
            {
                ApplicationSettingsStore.Write(path, enabled);
                storageFault = false;
            }
            catch (Exception ex) when (IsStorageError(ex))
            {
                storageFault = true;
                throw;
            }
            finally { replaced.Cancel(); replaced.Dispose(); }
        }
    }
    internal CancellationTokenSource BeginTemplateRequest(CancellationToken caller)
    {
        lock (gate)
        {
            if (IsLocal()) throw new InvalidOperationException("Local processing is enabled.");
            return CancellationTokenSource.CreateLinkedTokenSource(caller, epoch.Token);
        }
    }
    internal Task<HttpResponseMessage> Send(
        HttpClient client,
        HttpRequestMessage request,
        CancellationToken token)
    {
        lock (gate)
        {
            // The check and the start of SendAsync share the lock with SetLocalMode, so no send
            // starts once a switch to local mode has been written.
            token.ThrowIfCancellationRequested();
            if (IsLocal()) throw new InvalidOperationException("Local processing is enabled.");
            return client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        }
    }
}
