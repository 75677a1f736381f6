/*
 * Immutable records pairing a scope key with its label, export and collapse flags, and
 * classification confidence and evidence.
 */
namespace RenriRio.Core.Domain;

public sealed record BreakdownScopeGroupKey(string Key, string DisplayName, bool IncludeInExport, bool IsExpanded);

public sealed record BreakdownScope(
    string Key,
    string Label,
    double Confidence,
    string Evidence,
    bool IncludedInExport = true,
    bool Collapsed = false);
