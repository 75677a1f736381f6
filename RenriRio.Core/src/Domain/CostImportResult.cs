/*
 * Summarises one batch: counts imported, duplicate and needing review, plus warnings and optional
 * evidence ids.
 */
namespace RenriRio.Core.Domain;

public sealed record CostImportResult(
    string BatchId,
    int Imported,
    int Duplicates,
    int NeedsReview,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string>? ImportedEvidenceIds = null);
