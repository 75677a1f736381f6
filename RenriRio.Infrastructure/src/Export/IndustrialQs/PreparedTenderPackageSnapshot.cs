using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

/// <summary>
/// Snapshot of the project state prepared for a tender package.
/// </summary>
public sealed class PreparedTenderPackageSnapshot
{
    /// <summary>
    /// Internal, so only this assembly can create snapshots.
    /// </summary>
    internal PreparedTenderPackageSnapshot(ProjectState project) => Project = project;
    public ProjectState Project { get; }
}
