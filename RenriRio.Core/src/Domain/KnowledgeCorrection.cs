/*
 * Immutable record tying a signature and discipline to a knowledge item id, with timestamp.
 */
using System;

namespace RenriRio.Core.Domain;

public sealed record KnowledgeCorrection(
    string Signature,
    MepDiscipline Discipline,
    string KnowledgeItemId,
    string OriginalDescription,
    DateTimeOffset UpdatedAtUtc);
