/*
 * Immutable record pairing a knowledge item with its match score, confidence level and reason.
 */
namespace RenriRio.Core.Domain;

public sealed record KnowledgeMatchCandidate(
    KnowledgeItem Item,
    decimal Score,
    KnowledgeMatchConfidence Confidence,
    string Reason);
