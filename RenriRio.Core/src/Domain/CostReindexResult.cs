/*
 * Carries a cost reindex run's record counts and its backup path.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Domain;

public sealed record CostReindexResult(
    int TotalRecords,
    int IndexedRecords,
    int FailedRecords,
    string BackupPath,
    int RebuiltRecords = 0);
