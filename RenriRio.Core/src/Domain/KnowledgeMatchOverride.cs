/*
 * Links one BoqItemId to a KnowledgeItemId, stamped with an update time.
 */
namespace RenriRio.Core.Domain;

public sealed record KnowledgeMatchOverride(
    Guid BoqItemId,
    string KnowledgeItemId,
    DateTimeOffset UpdatedAtUtc);
