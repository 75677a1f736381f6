/*
 * Immutable record pairing the validated and review items with a canonicalization report and the
 * mechanical, electrical and rejected row counts.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;

namespace RenriRio.Core.UseCases;

public sealed record MepProductionIntegrationResult(
    IReadOnlyList<BoqItem> ValidatedItems,
    IReadOnlyList<UnclassifiedSourceItem> ReviewItems,
    MepCanonicalizationReport Canonicalization,
    int MechanicalSourceRows,
    int ElectricalSourceRows,
    int RejectedSourceRows);
