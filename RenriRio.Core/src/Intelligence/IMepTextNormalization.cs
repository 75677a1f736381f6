/*
 * Turns possibly null raw strings into normalized MEP text, with one shortcut per source kind, and
 * offers tokenizing and phrase checks on text that is already normalized.
 */
namespace RenriRio.Core.Intelligence;

public interface IMepTextNormalization
{
    MepNormalizedText Normalize(string? value, MepTextSourceKind sourceKind = MepTextSourceKind.Text);
    MepNormalizedText NormalizePath(string? value);
    MepNormalizedText NormalizeFileName(string? value);
    MepNormalizedText NormalizeSheetName(string? value);
    MepNormalizedText NormalizeSection(string? value);
    MepNormalizedText NormalizeDescription(string? value);
    IReadOnlyList<MepToken> Tokenize(string? value);
    bool ContainsPhrase(MepNormalizedText text, string phrase);
}
