/*
 * Immutable outcome of a match: the chosen item or null, its score, confidence and reason, the
 * candidates considered and optional extracted attributes.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

public sealed record KnowledgeMatchResult(
    KnowledgeItem? Item,
    decimal Score,
    KnowledgeMatchConfidence Confidence,
    string Reason,
    IReadOnlyList<KnowledgeMatchCandidate> Candidates,
    IReadOnlyList<KnowledgeAttribute>? ExtractedAttributes = null)
{
    /// <summary>
    /// Review is required when no item was chosen, or when confidence is Ambiguous, WeakFallback or
    /// NoMatch even if an item is set.
    /// </summary>
    public bool RequiresReview => Item is null || Confidence is KnowledgeMatchConfidence.Ambiguous or KnowledgeMatchConfidence.WeakFallback or KnowledgeMatchConfidence.NoMatch;
}
