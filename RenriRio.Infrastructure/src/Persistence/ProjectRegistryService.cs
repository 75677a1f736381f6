/*
 * Stores the project roots, registered projects, current project and discovery settings in
 * Projects/project-registry.json under the app root folder. Every public operation takes a
 * one-slot semaphore, loads the whole document, changes it and writes it back through a temporary
 * file, so changes made through one service instance are serialized. Loading fills in missing
 * collections, drops projects with an empty id or blank path and keeps the first project per
 * normalized path. Paths are compared after NormalizePath, ignoring case and trailing separators.
 */
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Persistence;

public sealed class ProjectRegistryService : IProjectRegistryService
{
    /// <summary>
    /// Held across load, change and save so that concurrent calls on this instance cannot lose each
    /// other's updates.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public ProjectRegistryService(AppStorageOptions options) =>
        RegistryPath = Path.Combine(options.RootFolder, "Projects", "project-registry.json");

    public string RegistryPath { get; }

    public async Task<ProjectRegistryDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return await LoadUnsafeAsync(cancellationToken); }
        finally { _gate.Release(); }
    }

    public async Task<ProjectRootRegistration> ConnectRootAsync(
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        // Checked before waiting on the gate, so a missing folder throws
        // DirectoryNotFoundException without touching the registry.
        var normalized = NormalizeExistingDirectory(rootPath);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var registry = await LoadUnsafeAsync(cancellationToken);
            // Reconnecting an already known root returns the stored entry and skips the save.
            var existing = registry.Roots.FirstOrDefault(value => SamePath(value.RootPath, normalized));
            if (existing is not null) return existing;
            var root = new ProjectRootRegistration { RootPath = normalized };
            registry.Roots.Add(root);
            await SaveUnsafeAsync(registry, cancellationToken);
            return root;
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<RegisteredProject>> RegisterAsync(
        IEnumerable<ProjectDiscoveryCandidate> candidates,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var registry = await LoadUnsafeAsync(cancellationToken);
            var added = new List<RegisteredProject>();
            foreach (var candidate in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var normalized = NormalizePath(candidate.RootPath);
                // A candidate matches an existing project by path, or by a non-blank fingerprint
                // ignoring case, so a project found in a new folder keeps its ProjectId and gets
                // its path updated.
                var existing = registry.Projects.FirstOrDefault(project =>
                    SamePath(project.RootPath, normalized) ||
                    (!string.IsNullOrWhiteSpace(candidate.Fingerprint) &&
                     project.Fingerprint.Equals(candidate.Fingerprint, StringComparison.OrdinalIgnoreCase)));
                if (existing is not null)
                {
                    existing.RootPath = normalized;
                    existing.ParentRootPath = NormalizePath(candidate.ParentRootPath);
                    ApplyMetadata(existing, candidate);
                    // Matched projects are returned too, so the result holds an entry for each
                    // candidate, not only the newly added ones.
                    added.Add(existing);
                    continue;
                }
                var project = new RegisteredProject
                {
                    ProjectId = Guid.NewGuid(),
                    DisplayName = candidate.DisplayName,
                    RootPath = normalized,
                    ParentRootPath = NormalizePath(candidate.ParentRootPath),
                    Fingerprint = candidate.Fingerprint
                };
                ApplyMetadata(project, candidate);
                registry.Projects.Add(project);
                added.Add(project);
            }
            // Saved once after the loop; cancellation during the loop throws first and leaves the
            // file unchanged.
            await SaveUnsafeAsync(registry, cancellationToken);
            return added;
        }
        finally { _gate.Release(); }
    }

    public Task SetCurrentProjectAsync(
        Guid? projectId,
        CancellationToken cancellationToken = default) =>
        MutateAsync(registry =>
        {
            // A null id clears the selection; a non-null id must already be registered.
            if (projectId is not null && registry.Projects.All(project => project.ProjectId != projectId))
                throw new InvalidOperationException("The selected project is not registered.");
            registry.CurrentProjectId = projectId;
            // With a null id no project matches, so no timestamp changes.
            var selected = registry.Projects.FirstOrDefault(value => value.ProjectId == projectId);
            if (selected is not null) selected.LastOpenedAtUtc = DateTimeOffset.UtcNow;
        }, cancellationToken);

    public Task RenameAsync(
        Guid projectId,
        string displayName,
        CancellationToken cancellationToken = default) =>
        MutateAsync(registry =>
        {
            var project = Require(registry, projectId);
            // A blank name throws inside the mutation, before anything is saved.
            project.DisplayName = !string.IsNullOrWhiteSpace(displayName)
                ? displayName.Trim()
                : throw new ArgumentException("A project display name is required.", nameof(displayName));
        }, cancellationToken);

    public Task LocateAsync(
        Guid projectId,
        string rootPath,
        CancellationToken cancellationToken = default) =>
        MutateAsync(registry =>
        {
            // Runs under the gate and rejects a folder already used by a different project;
            // relocating a project to its own current path is allowed.
            var normalized = NormalizeExistingDirectory(rootPath);
            if (registry.Projects.Any(project =>
                project.ProjectId != projectId && SamePath(project.RootPath, normalized)))
                throw new InvalidOperationException("That folder is already registered as another project.");
            var project = Require(registry, projectId);
            project.RootPath = normalized;
            // For a drive root such as C:\ GetDirectoryName returns null, so the root itself is
            // used as the parent.
            project.ParentRootPath = Path.GetDirectoryName(normalized) ?? normalized;
            project.Availability = ProjectAvailability.Available;
            project.LastSeenAtUtc = DateTimeOffset.UtcNow;
        }, cancellationToken);

    public Task RemoveRegistrationAsync(
        Guid projectId,
        CancellationToken cancellationToken = default) =>
        MutateAsync(registry =>
        {
            // Only the registry entry is removed; nothing on disk is touched.
            registry.Projects.RemoveAll(project => project.ProjectId == projectId);
            if (registry.CurrentProjectId == projectId) registry.CurrentProjectId = null;
        }, cancellationToken);

    public Task SaveSettingsAsync(
        ProjectDiscoverySettings settings,
        CancellationToken cancellationToken = default) =>
        MutateAsync(registry => registry.Settings = settings, cancellationToken);

    public async Task UpdateFromDiscoveryAsync(
        ProjectDiscoveryResult result,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var registry = await LoadUnsafeAsync(cancellationToken);
            foreach (var project in registry.Projects)
            {
                // Projects are matched to scan results by path only; a project the scan did not
                // report is marked Missing only if its folder is gone, otherwise its stored
                // metadata stays.
                var candidate = result.Candidates.FirstOrDefault(value =>
                    SamePath(value.RootPath, project.RootPath));
                if (candidate is not null) ApplyMetadata(project, candidate);
                else if (!Directory.Exists(project.RootPath))
                    project.Availability = ProjectAvailability.Missing;
            }
            // A root's scan time is updated only when at least one candidate had it as parent, so
            // roots that yielded no candidates keep their previous time.
            foreach (var root in registry.Roots.Where(root =>
                result.Candidates.Any(candidate => SamePath(candidate.ParentRootPath, root.RootPath))))
                root.LastScannedAtUtc = result.CompletedAtUtc;
            await SaveUnsafeAsync(registry, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    private async Task MutateAsync(
        Action<ProjectRegistryDocument> mutation,
        CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var registry = await LoadUnsafeAsync(token);
            // If the mutation throws, the save is skipped and the file stays as it was.
            mutation(registry);
            await SaveUnsafeAsync(registry, token);
        }
        finally { _gate.Release(); }
    }

    private async Task<ProjectRegistryDocument> LoadUnsafeAsync(CancellationToken token)
    {
        // A missing file yields an empty document, so the first save creates it.
        if (!File.Exists(RegistryPath)) return new ProjectRegistryDocument();
        await using var stream = new FileStream(
            RegistryPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var registry = await JsonSerializer.DeserializeAsync<ProjectRegistryDocument>(
                stream,
                _json,
                token) ?? new ProjectRegistryDocument();
            // Fields absent from the JSON, or set to null, deserialize as null and are replaced
            // with empty values here.
            registry.Roots ??= [];
            registry.Projects ??= [];
            registry.Settings ??= new ProjectDiscoverySettings();
            registry.Settings.IgnoredFolderNames ??= [];
            // Example: entries for C:\Jobs\A and c:\jobs\a\ normalize to the same key, so only the
            // first is kept; the cleaned list is written back on the next save.
            registry.Projects = registry.Projects
                .Where(project =>
                    project.ProjectId != Guid.Empty &&
                    !string.IsNullOrWhiteSpace(project.RootPath))
                .DistinctBy(project => NormalizePath(project.RootPath), StringComparer.OrdinalIgnoreCase)
                .ToList();
            return registry;
        }
        catch (JsonException)
        {
            // The unreadable file is copied aside first, so the save after this empty document
            // does not wipe the registered projects, roots and settings for good.
            File.Copy(RegistryPath, RegistryPath + ".corrupt", true);
            return new ProjectRegistryDocument();
        }
    }

    private async Task SaveUnsafeAsync(ProjectRegistryDocument registry, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath)!);
        // The full JSON is written and flushed to a sibling .tmp file, then moved over the
        // registry, so a failed write leaves the previous file in place.
        var temporary = RegistryPath + ".tmp";
        await using (var stream = new FileStream(
            temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, registry, _json, token);
            await stream.FlushAsync(token);
        }
        File.Move(temporary, RegistryPath, overwrite: true);
    }

    /// <summary>
    /// Shared by rename and locate; an unknown id throws, so the mutation aborts and nothing is
    /// saved.
    /// </summary>
    private static RegisteredProject Require(
        ProjectRegistryDocument registry,
        Guid id) =>
        registry.Projects.FirstOrDefault(project => project.ProjectId == id) ??
        throw new InvalidOperationException("The selected project is not registered.");

    private static void ApplyMetadata(
        RegisteredProject project,
        ProjectDiscoveryCandidate candidate)
    {
        // LastSeenAtUtc comes from the clock, while every other field, including Fingerprint and
        // Availability, is copied from the candidate.
        project.LastSeenAtUtc = DateTimeOffset.UtcNow;
        project.LastModifiedUtc = candidate.LastModifiedUtc;
        project.ApproximateSizeBytes = candidate.ApproximateSizeBytes;
        project.ImmediateFileCount = candidate.ImmediateFileCount;
        project.ImmediateSubfolderCount = candidate.ImmediateSubfolderCount;
        project.Fingerprint = candidate.Fingerprint;
        project.Availability = candidate.Availability;
    }

    /// <summary>
    /// Trailing separators are trimmed except on a root, so "C:\Jobs\A\" and "C:\Jobs\A" compare equal; relative
    /// paths resolve against the current directory.
    /// </summary>
    internal static string NormalizePath(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        // Trimming a root such as "/" would leave an empty string, so roots are returned
        // unchanged.
        if (full.Length <= (Path.GetPathRoot(full)?.Length ?? 0)) return full;
        return full.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
    }

    private static string NormalizeExistingDirectory(string path)
    {
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException(path);
        return NormalizePath(path);
    }

    /// <summary>
    /// Both sides go through NormalizePath on each call, so relative paths resolve against the
    /// current directory before the case-insensitive comparison.
    /// </summary>
    internal static bool SamePath(string left, string right) =>
        string.Equals(
            NormalizePath(left),
            NormalizePath(right),
            StringComparison.OrdinalIgnoreCase);
}
