/*
 * Defines the canonical scope-package keys and turns arbitrary text into one of those keys and a
 * readable label. Normalize canonicalizes the input, and DisplayName normalizes it again before
 * mapping known keys to fixed labels, falling back to Humanize for any other key.
 */
using System.Text.RegularExpressions;

namespace RenriRio.Core.Domain;

public static class BreakdownScopeCatalog
{
    public const string Unclassified = "UNCLASSIFIED";
    public const string CoreAndShell = "CORE_AND_SHELL";
    public const string FullyFinished = "FULLY_FINISHED";
    public const string FirstFix = "FIRST_FIX";
    public const string SecondFix = "SECOND_FIX";
    public const string FinalFix = "FINAL_FIX";
    public const string Mixed = "MIXED";
    public const string FullBoq = "FULL_BOQ";
    public const string MepOnly = "MEP_ONLY";
    public const string MechanicalOnly = "MECHANICAL_ONLY";
    public const string ElectricalOnly = "ELECTRICAL_ONLY";
    public const string Variation = "VARIATION";
    public const string Additional = "ADDITIONAL";
    public const string Optional = "OPTIONAL";
    public const string Alternative = "ALTERNATIVE";
    public const string Custom = "CUSTOM";

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unclassified;
        }
        // Uppercases the text, turns each run of characters outside A-Z and 0-9 into one
        // underscore, then strips underscores at the ends; for example " core & shell " becomes
        // CORE_SHELL, not CORE_AND_SHELL.
        string normalized = Regex.Replace(value.Trim().ToUpperInvariant(), "[^A-Z0-9]+", "_").Trim('_');
        // Input made only of punctuation, such as "--", reduces to empty and is reported as
        // Unclassified.
        return normalized.Length == 0 ? Unclassified : normalized;
    }

    public static string DisplayName(string key)
    {
        string normalized = Normalize(key);
        // Because the key is normalized first, "first fix" and "FIRST_FIX" both yield "First Fix".
        return normalized switch
        {
            CoreAndShell => "Core & Shell",
            FullyFinished => "Fully Finished",
            FirstFix => "First Fix",
            SecondFix => "Second Fix",
            FinalFix => "Final Fix",
            Mixed => "Mixed Scope",
            FullBoq => "Full BOQ",
            MepOnly => "MEP Only",
            MechanicalOnly => "Mechanical Only",
            ElectricalOnly => "Electrical Only",
            Variation => "Variation",
            Additional => "Additional Works",
            Optional => "Optional",
            Alternative => "Alternative",
            Custom => "Custom Scope",
            Unclassified => "Unclassified Scope",
            _ => Humanize(normalized)
        };
    }

    private static string Humanize(string key)
    {
        // Words of three characters or fewer keep their uppercase form, so an unknown key
        // PUMP_ROOM_AHU becomes "Pump Room AHU".
        IEnumerable<string> words = key
            .Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length <= 3 ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant());
        return string.Join(' ', words);
    }
}
