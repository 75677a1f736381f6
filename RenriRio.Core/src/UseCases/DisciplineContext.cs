using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>User-selected discipline lock. It is authoritative context, not a fuzzy classification result.</summary>
public readonly record struct DisciplineContext(MepDiscipline Discipline, bool IsLocked, string Evidence)
{
    /// <summary>
    /// True only for a locked context whose discipline is outside MEP, including NotIdentified.
    /// </summary>
    public bool IsNonMepLock => IsLocked && Discipline is MepDiscipline.NotIdentified or MepDiscipline.Architectural or MepDiscipline.Civil or MepDiscipline.Other;
}
