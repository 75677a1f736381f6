/*
 * Immutable record of seven counts; two summaries are equal only when every count matches.
 */
namespace RenriRio.Core.Domain;

public sealed record KnowledgeCoverageSummary(
    int Families,
    int Aliases,
    int Facts,
    int Corrections,
    int ReadyLinks,
    int ReviewLinks,
    int LimitedLinks);
