/*
 * Runs the five text fields of one input through normalization, then through terminology matching,
 * and returns both results. The normalizer is set first because the default catalog is built with
 * it, so both share one normalizer unless callers supply their own.
 */
namespace RenriRio.Core.Intelligence;

public sealed class MepIntelligenceFoundation : IMepIntelligenceFoundation
{
    public MepIntelligenceFoundation(
        IMepTextNormalization? normalization = null,
        IMepTerminologyCatalog? terminology = null)
    {
        Normalization = normalization ?? new MepTextNormalization();
        Terminology = terminology ?? new MepTerminologyCatalog(Normalization);
    }

    public static MepIntelligenceFoundation Default { get; } = new();

    public IMepTextNormalization Normalization { get; }

    public IMepTerminologyCatalog Terminology { get; }

    public MepFoundationResult Analyze(MepIntelligenceText text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Every source kind gets an entry, even when its text is empty, so callers can index all
        // five keys.
        var normalized = new Dictionary<MepTextSourceKind, MepNormalizedText>
        {
            [MepTextSourceKind.Path] = Normalization.NormalizePath(text.Path),
            [MepTextSourceKind.FileName] = Normalization.NormalizeFileName(text.FileName),
            [MepTextSourceKind.SheetName] = Normalization.NormalizeSheetName(text.SheetName),
            [MepTextSourceKind.Section] = Normalization.NormalizeSection(text.Section),
            [MepTextSourceKind.Description] = Normalization.NormalizeDescription(text.Description)
        };

        // Matches from all five sources go into one flat array, and duplicates across sources are
        // not merged here.
        var contributions = normalized.Values
            .SelectMany(value => Terminology.Match(value).Contributions)
            .ToArray();

        return new MepFoundationResult(normalized, new MepEvidenceSet(Terminology.Version, contributions));
    }
}
