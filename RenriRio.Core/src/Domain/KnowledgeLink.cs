/*
 * Immutable record linking a project's Boq item to a knowledge item id, with score, confidence,
 * status, reason and attributes.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>
/// Record equality compares Attributes by list reference, not by list contents.
/// </summary>
public sealed record KnowledgeLink(
    Guid ProjectId,
    Guid BoqItemId,
    string KnowledgeItemId,
    decimal Score,
    KnowledgeMatchConfidence Confidence,
    KnowledgeLinkStatus Status,
    string Reason,
    IReadOnlyList<KnowledgeAttribute> Attributes,
    DateTimeOffset UpdatedAtUtc);
