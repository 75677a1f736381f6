/*
 * Immutable positional records that only carry data; the record feature supplies their value
 * equality, with-expressions and deconstruction.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Date is nullable and may be absent.
/// </summary>
public sealed record PriceReference(
    MepDiscipline Discipline,
    string Description,
    string Section,
    string FamilyKey,
    decimal Price,
    string Unit,
    string Supplier,
    string PoNumber,
    DateTimeOffset? Date,
    string SourceType,
    string StrictFamilyId,
    string StrictVariantId);

/// <summary>
/// The trailing parameters are optional, so callers may omit them. Record equality compares the
/// list members by reference, so two batches listing the same files or stages in separate list
/// instances are not equal.
/// </summary>
public sealed record ImportBatch(
    Guid Id,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string RootFolder,
    PackageMode PackageMode,
    TenderMode TenderMode,
    IReadOnlyList<string> ImportedFiles,
    bool Undone = false,
    MepDiscipline RequestedDiscipline = MepDiscipline.Unknown,
    string ClassifierVersion = "",
    IReadOnlyList<WorkStage>? SelectedWorkStages = null);

public sealed record DisciplineCorrectionPattern(
    string NormalizedPattern,
    MepDiscipline Discipline,
    string Subdiscipline,
    string Family,
    DateTimeOffset UpdatedAtUtc);

public sealed record OperationLog(DateTimeOffset TimestampUtc, string Operation, string Status, string Message);
