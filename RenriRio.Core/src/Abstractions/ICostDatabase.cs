using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

/// <summary>
/// Historical cost-evidence store; evidence rows keep their identity, and deletions are soft and
/// batch-reversible.
/// </summary>
public interface ICostDatabase
{
    Task<IReadOnlyList<CostSourceRegistration>> GetKnownSourcesAsync(CancellationToken token = default);
    /// <summary>
    /// Records folders to treat as intake roots; GetIntakeRootsAsync returns what was registered.
    /// </summary>
    Task RegisterIntakeRootsAsync(IReadOnlyList<string> paths, CancellationToken token = default);
    Task<IReadOnlyList<string>> GetIntakeRootsAsync(CancellationToken token = default);

    string DatabasePath { get; }

    /// <summary>
    /// Counts are longs keyed by source type; a type with no rows may be absent rather than zero.
    /// </summary>
    Task<IReadOnlyDictionary<CostSourceType, long>> GetSourceCountsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TechnicalRequirement>> GetTechnicalRequirementsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The boolean reports whether a matching evidence row was found and renamed.
    /// </summary>
    Task<bool> RenameEvidenceAsync(string evidenceId, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Call before other operations so the schema exists.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task<CostDatabaseSummary> GetSummaryAsync(CancellationToken cancellationToken = default);

    Task<CostSearchPage> SearchAsync(CostSearchQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Limit defaults to 100 batches.
    /// </summary>
    Task<IReadOnlyList<CostImportBatch>> GetImportBatchesAsync(int limit = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Imports evidence through the identity de-duplication path, which also reactivates previously
    /// soft-deleted rows.
    /// </summary>
    Task<CostImportResult> ImportAsync(CostImportRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when no evidence row matches the id.
    /// </summary>
    Task<bool> SetStatusAsync(string evidenceId, CostDataStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a user correction to one evidence row; false means nothing matched.
    /// </summary>
    Task<bool> CorrectEvidenceAsync(CostEvidenceCorrection correction, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rebuilds normalized/fuzzy search terms for every active evidence row using the current
    /// deterministic normalization pipeline. This preserves immutable evidence identity while
    /// repairing historic Arabic/English search recall.
    /// </summary>
    Task<CostReindexResult> ReindexAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores only query/result/quantity feedback. It never changes quantities, prices, or
    /// recommendation status.
    /// </summary>
    Task RecordSearchFeedbackAsync(CostSearchFeedback feedback, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists completed tender studies from the evidence-import ledger without requiring callers
    /// to open or mutate the commercial database schema directly.
    /// </summary>
    Task<IReadOnlyList<TenderStudySummary>> GetTenderStudiesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Renames a historical pricing study and every immutable evidence row created from it.
    /// The source identity remains stable; only display metadata changes.
    /// </summary>
    Task<bool> RenameTenderStudyAsync(string studyId, string newDisplayName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes one immutable import ledger row and its evidence rows. This is intended for
    /// correcting accidental duplicate/wrong pricing imports and never runs automatically.
    /// </summary>
    Task<bool> DeleteTenderStudyAsync(string studyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null means no source metadata exists for the evidence id.
    /// </summary>
    Task<CostEvidenceSourceMetadata?> GetEvidenceSourceMetadataAsync(
        string evidenceId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CostPriceListSummary>> GetPriceListsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reversibly hides exact database evidence rows from default production search. Re-importing
    /// the same batch through the normal identity de-duplication path restores its soft-deleted rows.
    /// Removing files, importer fallback heuristics, caches, or local project assets is deliberately
    /// outside this method's responsibility.
    /// </summary>
    Task<CostDeleteResult> DeleteEvidenceAsync(
        IReadOnlyCollection<string> evidenceIds,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Soft-deletes one reconciled historical pricing study/list selected by its batch identity.
    /// </summary>
    Task<CostDeleteResult> DeletePriceListAsync(
        string priceListId,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores rows hidden by <see cref="DeleteEvidenceAsync"/> or <see cref="DeletePriceListAsync"/>.
    /// Previously soft-deleted import rows are reactivated in place when re-imported.
    /// </summary>
    Task<bool> UndoDeleteAsync(string batchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Limit defaults to 20 batches; each returned batch identity can be passed to UndoDeleteAsync.
    /// </summary>
    Task<IReadOnlyList<CostDeletionBatch>> GetRecentDeletionBatchesAsync(
        int limit = 20,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears imported commercial evidence/material identity data only. Projects, assets,
    /// approval/user rules, import history, vector/search cache and reference knowledge are kept.
    /// </summary>
    Task<CostDatabaseResetResult> ResetCommercialDataAsync(CancellationToken cancellationToken = default);
}
