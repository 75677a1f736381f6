/*
 * Immutable records holding cost-audit data: the source of an applied item rate, the counts from
 * one import run, column-to-field mappings, and preview rows.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Keeps the original rate and currency beside the applied rate; both disciplines default to
/// Unknown.
/// </summary>
public sealed record CostRateApplication(Guid BoqItemId, CostSourceType SourceType, string? SourceRecordId, string? SourceProjectOrSupplier, DateTimeOffset? SourceDate, decimal OriginalRate, string OriginalCurrency, decimal AppliedRate, DateTimeOffset AppliedAtUtc, string AppliedBy, string TargetComponent, MepDiscipline TargetDiscipline = MepDiscipline.Unknown, MepDiscipline SourceDiscipline = MepDiscipline.Unknown);

/// <summary>
/// Counts are stored as given, and no relation among them is enforced.
/// </summary>
public sealed record CostImportBatch(string Id, CostSourceType SourceType, string SourceFile, DateTimeOffset ImportedAtUtc, int RecordsDetected, int RecordsImported, int DuplicatesSkipped, int NeedsReview, string Status, string? ErrorMessage);

public sealed record CostColumnMapping(string Field, string SourceColumn);

public sealed record CostImportPreviewRow(
    int SourceRow,
    IReadOnlyDictionary<string, string> Values,
    CostCommercialIdentity? Intelligence = null);
