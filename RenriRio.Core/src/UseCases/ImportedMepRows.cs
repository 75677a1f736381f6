/*
 * Immutable record carrying an MEP import's accepted BoqItem rows, the rows held for review, and
 * integer counts for each stage.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed record ImportedMepRows(
    IReadOnlyList<BoqItem> ValidatedItems,
    IReadOnlyList<UnclassifiedSourceItem> ReviewItems,
    int MechanicalSourceRows,
    int ElectricalSourceRows,
    int RejectedSourceRows,
    int SourceRows,
    int DuplicatesPrevented,
    int CanonicalItems,
    int Aggregations,
    int RfqBlockedItems);
