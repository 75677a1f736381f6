using System.IO;
using System.Security.Cryptography;

namespace RenriRio.Updates;

public static class UpdateFiles
{
    /// <summary>Refuses a path when it or any existing folder above it is a link or junction.</summary>
    public static void NoReparse(string path)
    {
        try
        {
            for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                // Missing parts are skipped: the file or its folder may not exist yet.
                try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new UpdateRejectedException("path_link_rejected"); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }
        catch (UnauthorizedAccessException) { throw new UpdateRejectedException("localappdata_access_denied"); }
    }

    /// <summary>Writes a file beside the target, flushes it and moves it over the target.</summary>
    public static async Task SaveAtomicAsync(string path, byte[] bytes, CancellationToken token)
    {
        NoReparse(path);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, token).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            NoReparse(path);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Opens the installer so that nobody can write to it, and checks its size, its SHA-256 and,
    /// for pinned-authenticode trust, its publisher. The caller holds the open stream while it
    /// uses the file.
    /// </summary>
    public static async Task<FileStream> OpenVerifiedAsync(string path, VerifiedRelease release, UpdateTrust trust, IInstallerAuthenticity authenticity, CancellationToken token = default)
    {
        NoReparse(path);
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous); }
        catch (UnauthorizedAccessException) { throw new UpdateRejectedException("installer_access_locked"); }
        catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException) { throw new UpdateRejectedException("installer_access_locked"); }
        try
        {
            if (stream.Length != release.Release.Bytes) throw new UpdateRejectedException("installer_size_invalid");
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
            if (stream.Length != release.Release.Bytes) throw new UpdateRejectedException("file_changed_while_reading");
            if (!hash.Equals(release.Release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateRejectedException("installer_hash_invalid");
            if (trust.InstallerTrust == "pinned-authenticode") authenticity.Verify(path, trust.InstallerCertificateSha256);
            stream.Position = 0;
            return stream;
        }
        catch { await stream.DisposeAsync().ConfigureAwait(false); throw; }
    }
}

public static class UpdateHistory
{
    private const string HighestName = "highest-accepted.json";

    /// <summary>The per-user cache of one channel: downloads, staged metadata and the accepted history.</summary>
    public static string CacheRoot(string channel) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Contoso Engineering", "MEP RalviNo Updates", channel);

    /// <summary>Cross-process exclusive lock on the cache; waits up to 30 seconds.</summary>
    public static async Task<FileStream> AcquireAsync(string root, CancellationToken token = default)
    {
        var path = Path.Combine(root, ".history-lock");
        UpdateFiles.NoReparse(path);
        try { Directory.CreateDirectory(root); }
        catch (UnauthorizedAccessException) { throw new UpdateRejectedException("localappdata_access_denied"); }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (UnauthorizedAccessException) { throw new UpdateRejectedException("localappdata_access_denied"); }
            catch (IOException)
            {
                token.ThrowIfCancellationRequested();
                if (timeout.IsCancellationRequested) throw new UpdateRejectedException("history_locked");
                try { await Task.Delay(100, timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            }
        }
    }

    /// <summary>
    /// Reads the highest release accepted so far (null when none was) and refuses a release that
    /// reuses its version for another installer. Call it while holding the lock.
    /// </summary>
    public static async Task<VerifiedRelease?> ReadAndCheckAsync(string root, VerifiedRelease release, UpdateTrust trust, DateTimeOffset now, CancellationToken token = default)
    {
        var path = Path.Combine(root, HighestName);
        UpdateFiles.NoReparse(path);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > UpdateProtocol.MaximumMetadataBytes) throw new UpdateRejectedException("metadata_size");
        // The stored envelope may have expired since it was accepted, so only its signature and
        // content are checked, not its validity window.
        var highest = UpdateProtocol.Verify(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false), trust, now, historical: true);
        var (a, b) = (highest.Release, release.Release);
        if (a.Version == b.Version && (a.Sha256 != b.Sha256 || a.Url != b.Url || a.Bytes != b.Bytes))
            throw new UpdateRejectedException("release_version_reused");
        return highest;
    }
}

/// <summary>A verified installer kept open, with the cache lock held, until it is disposed.</summary>
public sealed class VerifiedInstallerLease(FileStream installer, FileStream historyLock) : IDisposable
{
    public FileStream Installer => installer;

    public void Dispose()
    {
        installer.Dispose();
        historyLock.Dispose();
    }
}
