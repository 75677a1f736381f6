/*
 * Declares two asynchronous discovery operations: a settings-driven root scan that can report
 * progress, and a single-folder inspection.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IProjectDiscoveryService
{
    Task<ProjectDiscoveryResult> ScanRootAsync(
        string rootPath,
        ProjectDiscoverySettings settings,
        IProgress<ProjectDiscoveryProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result lets an inspection yield no candidate, and parentRootPath may be null.
    /// </summary>
    Task<ProjectDiscoveryCandidate?> InspectProjectAsync(
        string projectPath,
        string? parentRootPath,
        CancellationToken cancellationToken = default);
}
