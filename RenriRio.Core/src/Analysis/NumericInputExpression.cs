/*
 * Turns typed text into a decimal, first as a plain number and otherwise as a formula compiled and
 * evaluated by QsFormula. Plain numbers return a null ExcelFormula; evaluated expressions keep the
 * normalized formula beside the trimmed original text. Input failures surface as
 * ArgumentException, which TryEvaluate turns into a false return.
 */
using RenriRio.Core.Domain;
using System.Globalization;

namespace RenriRio.Core.Analysis;

public sealed record NumericExpressionResult(decimal Value, string OriginalText, string? ExcelFormula)
{
    public ManualNumericInput? WorksheetInput { get; init; }
}

/// <summary>Bounded typed calculation input. Constants render as formulas, while cell references are rejected without a worksheet context.</summary>
public static class NumericInputExpression
{
    public static NumericExpressionResult Evaluate(string text, CultureInfo? culture = null)
    {
        if (text.Length > 4096) throw new ArgumentException("Numeric input must be at most 4,096 characters.");
        var original = text.Trim();
        if (original.Length == 0) throw new ArgumentException("A blank input is not zero.");
        var normalized = new System.Text.StringBuilder(original.Length);
        // Arabic-Indic and extended Arabic-Indic digits become ASCII digits, and the Arabic
        // decimal and thousands separators become '.' and ','; for example "١٢٫٥" becomes "12.5".
        foreach (var character in original) normalized.Append(character is >= '\u0660' and <= '\u0669' ? (char)('0' + (character - '\u0660')) : character is >= '\u06f0' and <= '\u06f9' ? (char)('0' + (character - '\u06f0')) : character is '\u066b' ? '.' : character is '\u066c' ? ',' : character);
        var numeric = normalized.ToString();
        const NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
        // The given or current culture is tried first, then invariant culture, so invariant-format
        // text is still accepted. These styles allow no exponent, currency symbol or surrounding
        // spaces.
        if (decimal.TryParse(numeric, styles, culture ?? CultureInfo.CurrentCulture, out var value) || decimal.TryParse(numeric, styles, CultureInfo.InvariantCulture, out value)) return new(value, original, null);
        // For example "=1;2" reaches the compiler as "1,2", upper-cased with its leading '='
        // removed.
        var formula = numeric.ToUpperInvariant().Replace(';', ',').TrimStart('=');
        if (QsFormula.References(formula).Any()) throw new ArgumentException("Cell references need an explicit worksheet context; enter a self-contained expression.");
        // The resolver throws if reached. The listed exception types are rewrapped so callers see
        // only ArgumentException.
        try { return new(QsFormula.Compile(formula).Evaluate(_ => throw new InvalidDataException("Unresolved cell reference.")), original, formula); }
        catch (Exception exception) when (exception is InvalidDataException or DivideByZeroException or OverflowException or InvalidOperationException) { throw new ArgumentException("Invalid numeric expression: " + exception.Message, exception); }
    }
    public static bool TryEvaluate(string text, CultureInfo culture, out NumericExpressionResult? result)
    {
        try { result = Evaluate(text, culture); return true; }
        catch (ArgumentException) { result = null; return false; }
    }
}
