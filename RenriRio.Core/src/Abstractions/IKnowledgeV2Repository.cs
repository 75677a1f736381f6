/*
 * Extends the knowledge repository contract with an initialization step, correction lookup and
 * saving, link upserts, bulk fact import returning an int, and a coverage summary. Every member
 * except the synchronous FindCorrection is asynchronous and cancellable.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IKnowledgeV2Repository : IKnowledgeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    KnowledgeCorrection? FindCorrection(BoqItem item);
    Task SaveCorrectionAsync(KnowledgeCorrection correction, CancellationToken cancellationToken = default);
    Task UpsertLinkAsync(KnowledgeLink link, CancellationToken cancellationToken = default);
    Task<int> ImportFactsAsync(IEnumerable<KnowledgeFactRecord> facts, CancellationToken cancellationToken = default);
    Task<KnowledgeCoverageSummary> GetCoverageAsync(CancellationToken cancellationToken = default);
}
