/*
 * Holds each source's normalized text together with the terminology evidence found in it.
 */
namespace RenriRio.Core.Intelligence;

public sealed record MepFoundationResult(
    IReadOnlyDictionary<MepTextSourceKind, MepNormalizedText> Normalized,
    MepEvidenceSet Evidence);
