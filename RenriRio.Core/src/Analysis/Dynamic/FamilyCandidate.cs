
/*
 * A family match candidate with match counts, reason and priority.
 */
namespace RenriRio.Core.Analysis.Dynamic;

public sealed record FamilyCandidate(string Id, BilingualText Name, int PrimaryMatches, int SupportingMatches, string Reason, int Priority);
