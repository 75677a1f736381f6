/*
 * Declares one asynchronous probe of a package file candidate, and its cancellation token has no
 * default.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IWorkbookProbeService
{
    Task<WorkbookProbeResult> ProbeAsync(PackageFileCandidate file, PackageScanOptions options, CancellationToken cancellationToken);
}
