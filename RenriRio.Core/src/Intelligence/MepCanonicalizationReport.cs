/*
 * Immutable records carrying MEP canonicalization results: a report holds summary counts, the
 * canonical items and the prevented duplicates, and each item carries its quantity, unit, source
 * provenance and RFQ gate.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Intelligence;

/// <summary>
/// Per-item RFQ check results, with reasons for any block.
/// </summary>
public sealed record MepRfqValidationGate(
    bool DisciplineValidated,
    bool PrimaryObjectValidated,
    bool CanonicalIdentityValidated,
    bool DuplicateCheckPassed,
    bool FamilyValidated,
    bool RfqCompatible,
    bool IsReleased,
    IReadOnlyList<string> BlockingReasons);

public sealed record MepCanonicalItem(
    MepCanonicalIdentity Identity,
    decimal Quantity,
    string Unit,
    IReadOnlyList<MepSourceProvenance> Provenance,
    MepRfqValidationGate RfqGate);

public sealed record MepCanonicalizationReport(
    int SourceRows,
    int DuplicatesPrevented,
    int CanonicalItems,
    int Aggregations,
    int ProvenanceOccurrences,
    int RfqBlockedItems,
    IReadOnlyList<MepCanonicalItem> Items,
    IReadOnlyList<MepDuplicatePrevention> Duplicates);
