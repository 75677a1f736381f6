/*
 * Records one persisted source row with its location, item data, duplicate link and scope
 * classification, as an immutable record compared by value.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Omitted trailing fields default to empty text, Unknown discipline and unconfirmed scope.
/// </summary>
public sealed record PersistedMepSourceProvenance(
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
    bool CountedInQuantity,
    string DuplicateKind,
    string DuplicateOfSourceFingerprint,
    string ParentSection = "",
    string ParentSubsection = "",
    MepDiscipline ScopeDiscipline = MepDiscipline.Unknown,
    bool IsConfirmedMepScope = false,
    string ScopeEvidence = "",
    MepDiscipline ValidatedDiscipline = MepDiscipline.Unknown);
