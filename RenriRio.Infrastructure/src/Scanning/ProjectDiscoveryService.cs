/*
 * Scans the immediate subfolders of a root directory and describes each one as a project
 * candidate, with its size, file and folder counts, latest modification time and a content
 * fingerprint. ScanRootAsync filters and sorts the subfolders, then inspects them one at a time on
 * the thread pool. It reports progress before each folder and once at the end. Unreadable folders
 * become Inaccessible candidates with a warning instead of failing the scan. Cancellation stops
 * the loop but still returns what was gathered.
 */
using System.Security.Cryptography;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Scanning;

public sealed class ProjectDiscoveryService : IProjectDiscoveryService
{
    public Task<ProjectDiscoveryResult> ScanRootAsync(string rootPath, ProjectDiscoverySettings settings,
        IProgress<ProjectDiscoveryProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => ScanRootCoreAsync(rootPath, settings, progress, cancellationToken));

    private async Task<ProjectDiscoveryResult> ScanRootCoreAsync(string rootPath, ProjectDiscoverySettings settings,
        IProgress<ProjectDiscoveryProgress>? progress, CancellationToken cancellationToken)
    {
        var root = ProjectRegistryService.NormalizePath(rootPath);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        // A token that is already cancelled yields an empty result flagged as cancelled, rather
        // than an exception.
        if (cancellationToken.IsCancellationRequested)
        {
            progress?.Report(new ProjectDiscoveryProgress(0, 0, root, "Scan cancelled"));
            return new ProjectDiscoveryResult([], [], true, DateTimeOffset.UtcNow);
        }
        var warnings = new List<string>();
        // Only top-level folders are considered, and an unreadable root adds one warning and gives
        // an empty list. Sorting makes the progress indices and the candidate order stable across
        // scans.
        var folders = SafeDirectories(root, warnings)
            .Where(path => settings.IncludeHiddenFolders || !IsHidden(path))
            .Where(path => !settings.IgnoredFolderNames.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var candidates = new List<ProjectDiscoveryCandidate>(folders.Length);
        var cancelled = false;
        for (var i = 0; i < folders.Length; i++)
        {
            try
            {
                // Cancellation may surface here or from Task.Run refusing to start the inspection.
                // Either way the catch below keeps the candidates gathered so far.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new ProjectDiscoveryProgress(i, folders.Length, folders[i], "Reading project metadata"));
                candidates.Add(await InspectProjectAsync(folders[i], root, cancellationToken));
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                break;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                warnings.Add($"{folders[i]}: {ex.Message}");
                // Times and counts are zeroed for a folder that failed inspection, but it still
                // gets a fingerprint, which falls back to the path hash if the folder cannot be
                // listed.
                candidates.Add(new ProjectDiscoveryCandidate(Path.GetFileName(folders[i]), folders[i], root, DateTimeOffset.MinValue,
                    0, 0, 0, Fingerprint(folders[i]), ProjectAvailability.Inaccessible, ex.Message));
            }
        }
        // After a cancel the first number is below the folder total. For example, it reads 3 of 10
        // when the fourth folder was interrupted.
        progress?.Report(new ProjectDiscoveryProgress(candidates.Count, folders.Length, root, cancelled ? "Scan cancelled" : "Scan complete"));
        return new ProjectDiscoveryResult(candidates, warnings, cancelled, DateTimeOffset.UtcNow);
    }

    public Task<ProjectDiscoveryCandidate> InspectProjectAsync(string projectPath, string parentRootPath,
        CancellationToken cancellationToken = default)
        => Task.Run(() => InspectProjectCoreAsync(projectPath, parentRootPath, cancellationToken), cancellationToken);

    private static Task<ProjectDiscoveryCandidate> InspectProjectCoreAsync(string projectPath, string parentRootPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = ProjectRegistryService.NormalizePath(projectPath);
        // A folder that has vanished is reported as Missing with zeroed data, rather than thrown
        // as an error.
        if (!Directory.Exists(path))
            return Task.FromResult(new ProjectDiscoveryCandidate(Path.GetFileName(path), path, parentRootPath, DateTimeOffset.MinValue,
                0, 0, 0, Fingerprint(path), ProjectAvailability.Missing, null));
        var info = new DirectoryInfo(path);
        var files = SafeFiles(path);
        var directories = SafeDirectories(path, null);
        // The counts and the size cover only files directly in the folder, not nested ones. Files
        // whose length cannot be read contribute zero bytes.
        var size = files.Sum(file => SafeLength(file));
        // Appending the folder's own write time keeps Max from failing on an empty folder and
        // gives such a folder a real timestamp.
        var modified = files.Select(file => SafeModified(file)).Append(new DateTimeOffset(info.LastWriteTimeUtc)).Max();
        return Task.FromResult(new ProjectDiscoveryCandidate(info.Name, path, ProjectRegistryService.NormalizePath(parentRootPath),
            modified, size, files.Count, directories.Count, Fingerprint(path), ProjectAvailability.Available, null));
    }

    private static List<string> SafeDirectories(string path, List<string>? warnings)
    {
        try { return Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly).ToList(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { warnings?.Add($"{path}: {ex.Message}"); return []; }
    }
    private static List<string> SafeFiles(string path)
    {
        try { return Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly).ToList(); }
        catch (Exception) { return []; }
    }
    private static long SafeLength(string path) { try { return new FileInfo(path).Length; } catch { return 0; } }
    private static DateTimeOffset SafeModified(string path) { try { return File.GetLastWriteTimeUtc(path); } catch { return DateTimeOffset.MinValue; } }
    private static bool IsHidden(string path) { try { return ((File.GetAttributes(path) & FileAttributes.Hidden) != 0); } catch { return false; } }
    /// <summary>
    /// The hash covers the upper-cased folder name and its creation time, plus the name, length and
    /// creation time of at most 16 files in case-insensitive name order. A folder with 20 files is
    /// therefore fingerprinted by its first 16 names only. If listing fails, the upper-cased
    /// normalised path is hashed instead, so renaming or moving the folder changes that
    /// fingerprint.
    /// </summary>
    private static string Fingerprint(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            var names = string.Join("|", info.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase).Take(16)
                .Select(file => $"{file.Name.ToUpperInvariant()}:{file.Length}:{file.CreationTimeUtc.Ticks}"));
            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"DIRECTORY|{info.Name.ToUpperInvariant()}|{info.CreationTimeUtc.Ticks}|{names}")));
        }
        catch { return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("PATH|" + ProjectRegistryService.NormalizePath(path).ToUpperInvariant()))); }
    }
}
