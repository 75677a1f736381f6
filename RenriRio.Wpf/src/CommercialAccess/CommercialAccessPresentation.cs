/*
 * Describes one commercial or account screen as immutable records that carry its display text,
 * prices, toned highlight and detail rows, tool names, optional action buttons and state flags,
 * plus a helper that picks English or Arabic text for the app language.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

public sealed record CommercialAccessHighlight(string Text, CommercialHighlightTone Tone = CommercialHighlightTone.Standard);

/// <summary>
/// One label and value row, using the same tone default as highlights.
/// </summary>
public sealed record CommercialAccessDetail(
    string Label,
    string Value,
    CommercialHighlightTone Tone = CommercialHighlightTone.Standard);

/// <summary>
/// Immutable presentation data for a commercial/account screen.
/// </summary>
public sealed record CommercialAccessPresentation
{
    public required CommercialAccessScreen Screen { get; init; }
    public required string IconGlyph { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// Optional text defaults to an empty string rather than null, so only Screen, IconGlyph and
    /// Title must be set when building an instance.
    /// </summary>
    public string Subtitle { get; init; } = string.Empty;
    public string StatusBadge { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string Information { get; init; } = string.Empty;
    public string ReferencePrice { get; init; } = string.Empty;
    public string CurrentPrice { get; init; } = string.Empty;
    public string PriceSuffix { get; init; } = string.Empty;
    public string OfferLabel { get; init; } = string.Empty;
    public IReadOnlyList<CommercialAccessHighlight> Highlights { get; init; } = [];
    public IReadOnlyList<CommercialAccessDetail> Details { get; init; } = [];
    public IReadOnlyList<string> ToolNames { get; init; } = [];
    public CommercialAccessButton? PrimaryAction { get; init; }
    public CommercialAccessButton? SecondaryAction { get; init; }
    public CommercialAccessButton? TertiaryAction { get; init; }
    public CommercialAccessButton? BillingAction { get; init; }
    /// <summary>
    /// Null means no usage figure, which stays distinct from a real 0.
    /// </summary>
    public int? UsagePercent { get; init; }
    public string UsageValue { get; init; } = string.Empty;
    /// <summary>
    /// These flags are independent, so nothing here stops more than one from being true.
    /// </summary>
    public bool IsSuccess { get; init; }
    public bool IsError { get; init; }
    public bool IsWarning { get; init; }
    public bool IsProviderHandoff { get; init; }
    public bool IsMepToolsGrid { get; init; }
}

internal static class CommercialAccessLanguage
{
    internal static bool IsArabic(AppLanguage language)
    {
        return language == AppLanguage.Arabic;
    }

    /// <summary>
    /// Only Arabic selects the Arabic text, and every other language gets English; Pick(English,
    /// "Save", "حفظ") returns "Save".
    /// </summary>
    internal static string Pick(AppLanguage language, string english, string arabic)
    {
        return IsArabic(language) ? arabic : english;
    }
}
