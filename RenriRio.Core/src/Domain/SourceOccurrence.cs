/*
 * Holds one quantity row read from a source workbook, with its original texts, formulas, column
 * positions, location and MEP scope and duplicate markers. Nearly every field is optional and
 * defaults to empty, zero, false or Unknown, so a caller fills in only what it captured.
 * ItemDescription is computed from the stored name and description rather than stored itself.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace RenriRio.Core.Domain;

/// <summary>
/// As a positional record it compares by value, but the list-typed members (OriginalHierarchy,
/// CapturedSourceRowIds, SourceNotes) compare by reference, so two occurrences with equal list
/// contents in different list instances are not equal.
/// </summary>
public sealed record SourceOccurrence(
    string SourceFile,
    string SourceRelativePath,
    string SourceSheet,
    int SourceRow,
    decimal Quantity,
    string ItemNumber,
    Guid ImportBatchId = default,
    string SourceIdentity = "",
    string ContentFingerprint = "",
    string SourceFileFingerprint = "",
    string OriginalDescription = "",
    string OriginalUnit = "",
    decimal OriginalUnitRate = 0m,
    decimal OriginalAmount = 0m,
    string SourceSection = "",
    MepDiscipline SourceDiscipline = MepDiscipline.Unknown,
    WorkStage SourceWorkStage = WorkStage.Unclassified,
    int SourceDescriptionColumn = 0,
    int SourceQuantityColumn = 0,
    int SourceUnitColumn = 0,
    int SourceRateColumn = 0,
    bool SourceEvidenceCaptured = false,
    string OriginalQuantityText = "",
    string OriginalRateText = "",
    string OriginalAmountText = "",
    string OriginalDescriptionFormula = "",
    string OriginalQuantityFormula = "",
    string OriginalRateFormula = "",
    string OriginalAmountFormula = "",
    IReadOnlyList<string>? OriginalHierarchy = null,
    string OriginalMergedCellContext = "",
    string InheritedDescriptionContext = "",
    int OriginalIndent = 0,
    string Building = "",
    string Zone = "",
    string Floor = "",
    string Area = "",
    string Package = "",
    string Location = "",
    MepDiscipline OriginalClassifiedDiscipline = MepDiscipline.Unknown,
    bool MepQuantityCounted = true,
    string MepSourceFingerprint = "",
    string MepDuplicateKind = "",
    string MepDuplicateOfSourceFingerprint = "",
    MepDiscipline MepScopeDiscipline = MepDiscipline.Unknown,
    bool IsConfirmedMepScope = false,
    string MepScopeEvidence = "",
    int ParentSourceRow = 0,
    string CoverageCapture = "Existing detector",
    string CapturedItemId = "",
    IReadOnlyList<string>? CapturedSourceRowIds = null,
    string SourcePartitionId = "",
    int SourceSectionStartRow = 0,
    int SourceSectionEndRow = 0,
    Guid SourceBoqItemId = default,
    IReadOnlyList<SourceItemNote>? SourceNotes = null,
    int SourceSheetOrder = 0,
    string SourceLogicalPackageId = "",
    string SourceLogicalPackageName = "",
    bool SourceOriginallyHidden = false,
    bool QuantityUnresolved = false,
    int SourceItemNameColumn = 0,
    string OriginalItemName = "",
    bool OriginalDescriptionFirst = false,
    int SourceAmountColumn = 0
)
{
    // Sits outside the positional parameters, so it is not a constructor argument and is not
    // deconstructed; set it with an object initializer or `with`.
    public Guid? ManualAdditionId { get; init; }

    // JsonIgnore keeps this out of serialized JSON. With description-first, name "Pump" and
    // description "Booster set" give "Booster set — Pump", since the name appears nowhere in the
    // description. Otherwise only a leading match counts: "Pump 5kW" stays as is, while "Booster"
    // becomes "Pump — Booster".
    [System.Text.Json.Serialization.JsonIgnore]
    public string ItemDescription => OriginalDescriptionFirst && !string.IsNullOrWhiteSpace(OriginalItemName) && !string.IsNullOrWhiteSpace(OriginalDescription)
        ? (!OriginalDescription.Contains(OriginalItemName.Trim(), StringComparison.OrdinalIgnoreCase) ? $"{OriginalDescription} — {OriginalItemName.Trim()}" : OriginalDescription)
        : (!string.IsNullOrWhiteSpace(OriginalItemName) && !OriginalDescription.Trim().StartsWith(OriginalItemName.Trim(), StringComparison.OrdinalIgnoreCase)
            ? $"{OriginalItemName.Trim()} — {OriginalDescription}"
            : OriginalDescription);
}
