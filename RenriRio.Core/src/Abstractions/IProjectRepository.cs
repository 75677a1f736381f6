/*
 * Declares an asynchronous initialization step and a save of one PackageScanResult, both
 * cancellable.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IProjectRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task SaveScanAsync(PackageScanResult result, CancellationToken cancellationToken = default);
}
