/*
 * Holds the active project context and raises CurrentChanged after each Activate or Clear, passing
 * the new value, which is null after Clear.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Services;
public sealed class ProjectContextService : IProjectContextService
{
    public ProjectContext? Current { get; private set; }
    public event EventHandler<ProjectContext?>? CurrentChanged;
    public void Activate(RegisteredProject project)
    {
        Current = new(project.ProjectId, project.DisplayName, project.RootPath, project.Availability);
        CurrentChanged?.Invoke(this, Current);
    }
    public void Clear() { Current = null; CurrentChanged?.Invoke(this, null); }
}
