// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From MepProductionImportBridge.cs:
// another version of ImportedMepRows (CanonicalRows, BlockedRows). ImportedMepRows.cs declares the one the
// program builds (CanonicalItems, RfqBlockedItems). The MepProductionIntegrationResult record that stood beside it
// is the same as MepProductionIntegrationResult.cs, so it is not kept here.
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
    int CanonicalRows,
    int Aggregations,
    int BlockedRows);
