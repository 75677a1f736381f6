/*
 * Immutable record of one localized fact tied to a knowledge item, with its source level and
 * verification status.
 */
using System;

namespace RenriRio.Core.Domain;

public sealed record KnowledgeFactRecord(
    string KnowledgeItemId,
    string FactType,
    LocalizedText Content,
    KnowledgeSourceLevel SourceLevel,
    KnowledgeVerificationStatus VerificationStatus,
    string? SourceReference,
    DateTimeOffset UpdatedAtUtc);
