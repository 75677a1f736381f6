/*
 * Positional record tying one BoqId to a match state, canonical item, variant, reason and
 * candidates.
 */
namespace RenriRio.Core.Analysis;

public sealed record AnalysisMatch(
    Guid BoqId,
    AnalysisMatchState State,
    string CanonicalItemId,
    string VariantKey,
    string InputFingerprint,
    string Reason,
    List<string> Candidates,
    string ApprovedBy = "",
    string ProfileFingerprint = "");
