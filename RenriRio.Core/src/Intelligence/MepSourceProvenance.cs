/*
 * Two immutable records carry a line item's source details and a duplicate suppression pairing,
 * both identified by source fingerprint strings.
 */
namespace RenriRio.Core.Intelligence;

/// <summary>
/// ValidatedDiscipline is the only optional parameter, so a caller that omits it gets Uncertain;
/// DuplicateKind may be null.
/// </summary>
public sealed record MepSourceProvenance(
    string SourceFingerprint,
    string OriginalProjectRoot,
    string RelativePath,
    string Building,
    string Workbook,
    string Sheet,
    int SourceRow,
    string ItemCode,
    string NormalizedDescription,
    string Unit,
    decimal Quantity,
    MepSourceFormat SourceFormat,
    bool IsStructuredSource,
    string ParentSection,
    string ParentSubsection,
    GeneralMepDiscipline ScopeDiscipline,
    bool IsConfirmedMepScope,
    string ScopeEvidence,
    bool CountedInQuantity,
    MepDuplicateKind? DuplicateKind,
    string DuplicateOfSourceFingerprint,
    GeneralMepDiscipline ValidatedDiscipline = GeneralMepDiscipline.Uncertain);

/// <summary>
/// Unlike DuplicateKind above, Kind here cannot be null.
/// </summary>
public sealed record MepDuplicatePrevention(
    string SuppressedSourceFingerprint,
    string RetainedSourceFingerprint,
    MepDuplicateKind Kind,
    string Reason);
