/*
 * Holds one discipline transfer as an immutable record: its changes, with mechanical and
 * electrical item lists and presentation state from before and after.
 */
using RenriRio.Core.Domain;
using System.Collections.Generic;

namespace RenriRio.Core.UseCases;

public sealed record DisciplineTransferTransaction(
    IReadOnlyList<DisciplineTransferChange> Changes,
    IReadOnlyList<BoqItem> MechanicalBefore,
    IReadOnlyList<BoqItem> ElectricalBefore,
    IReadOnlyList<BoqItem> MechanicalAfter,
    IReadOnlyList<BoqItem> ElectricalAfter,
    BreakdownPresentationState PresentationBefore,
    BreakdownPresentationState PresentationAfter)
{
    /// <summary>
    /// Counts the changes only, not the item lists.
    /// </summary>
    public int Count => Changes.Count;
}
