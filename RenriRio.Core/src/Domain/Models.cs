/*
 * Declares immutable records with value equality that carry cost deletion batches and their undo
 * deadlines, counts from a database reset, extracted technical requirements, and a row-column cell
 * position.
 */
namespace RenriRio.Core.Domain;

public sealed record CostDeletionBatch(
    string Id,
    string Scope,
    int RecordCount,
    string Description,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    bool Undone);

public sealed record CostDeleteResult(
    string BatchId,
    int Deleted,
    DateTimeOffset UndoUntilUtc,
    string Description);

/// <summary>
/// Counts are long, and PreservedProjectTables maps string keys to long counts.
/// </summary>
public sealed record CostDatabaseResetResult(
    long CostRecords,
    long LegacyPriceReferences,
    long ParentDocuments,
    long ImportBatches,
    long SearchFeedback,
    IReadOnlyDictionary<string, long> PreservedProjectTables);

public sealed record TechnicalRequirement(
    string Id,
    string SourceFile,
    string SourceHash,
    int Page,
    string RequirementType,
    string OriginalText,
    string? ProductFamily,
    string ParserVersion);

/// <summary>
/// Two cells with the same Row and Column compare equal, so a cell can serve as a dictionary or set
/// key.
/// </summary>
public sealed record CompanyCell(int Row, int Column);
