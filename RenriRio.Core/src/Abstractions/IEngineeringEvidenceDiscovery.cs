/*
 * Defines an asynchronous, cancellable search for engineering evidence relevant to one BOQ item
 * within a project.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IEngineeringEvidenceDiscovery
{
    Task<EngineeringEvidenceDiscoveryResult> FindRelevantAsync(
        ProjectState project,
        BoqItem item,
        CancellationToken cancellationToken = default);
}
