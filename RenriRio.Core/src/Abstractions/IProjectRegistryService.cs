/*
 * Declares an asynchronous registry with a RegistryPath string: loading the registry document,
 * connecting roots, registering discovery candidates, per-project rename, relocation and removal,
 * choosing the current project, applying discovery results and saving settings.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IProjectRegistryService
{
    string RegistryPath { get; }

    Task<ProjectRegistryDocument> LoadAsync(CancellationToken cancellationToken = default);

    Task<ProjectRootRegistration> ConnectRootAsync(string rootPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the registered projects as a read-only list.
    /// </summary>
    Task<IReadOnlyList<RegisteredProject>> RegisterAsync(
        IEnumerable<ProjectDiscoveryCandidate> candidates,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The id is nullable, so null is a permitted argument alongside an actual project id.
    /// </summary>
    Task SetCurrentProjectAsync(Guid? projectId, CancellationToken cancellationToken = default);

    Task RenameAsync(Guid projectId, string displayName, CancellationToken cancellationToken = default);

    Task LocateAsync(Guid projectId, string rootPath, CancellationToken cancellationToken = default);

    Task RemoveRegistrationAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task UpdateFromDiscoveryAsync(ProjectDiscoveryResult result, CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(ProjectDiscoverySettings settings, CancellationToken cancellationToken = default);
}
