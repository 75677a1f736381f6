using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

/// <summary>
/// Loads and saves per-project state; the active project selects which state the parameterless
/// calls touch.
/// </summary>
public interface IProjectStateStore
{
    string CurrentStatePath { get; }

    /// <summary>
    /// Project that the local synchronous interface selects for the next load/save. Async calls
    /// should prefer their explicit projectId parameter, but this keeps the existing interface
    /// callable without silently reintroducing one global open-tender state.
    /// </summary>
    Guid? ActiveProjectId { get; }

    /// <summary>
    /// Null clears the selection, so later loads and saves are not tied to any particular project.
    /// </summary>
    void UseProject(Guid? projectId);

    /// <summary>
    /// Reads state for the active project selected by UseProject.
    /// </summary>
    Task<ProjectState> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the whole state, including BOQ, file index, trace and edits, for the active project.
    /// </summary>
    Task SaveAsync(ProjectState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists a user-owned project rename without rewriting the BOQ, file index, trace, or edits.
    /// Deployment implementations override this with an atomic name-only update; the default keeps
    /// older doubles source-compatible while still using the normal save path.
    /// </summary>
    Task SaveProjectDisplayNameAsync(ProjectState state, CancellationToken cancellationToken = default)
        => SaveAsync(state, cancellationToken);
}
