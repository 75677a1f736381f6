/*
 * Exposes the current ProjectContext, a change event carrying one, and Activate and Clear
 * operations.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IProjectContextService
{
    ProjectContext Current { get; }

    event EventHandler<ProjectContext>? CurrentChanged;

    void Activate(RegisteredProject project);

    void Clear();
}
