/*
 * Applies a batch of spreadsheet-style edits to the numeric input cells of BOQ items and
 * recomputes every cell that holds a formula. Prepare loads the stored formulas, turns each edit
 * into either a literal or a formula whose A1 references are resolved to item-and-property
 * bindings, and then evaluates everything through a memoised recursive walk that detects cycles.
 * Any failure throws before results are returned, so a batch is accepted whole or not at all.
 * ValidateCurrent reruns the evaluation with no edits to catch stale stored values, and Display
 * rewrites bound references to the cells' current addresses.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>
/// One evaluated cell; Input carries the recomputed formula, or is null when the cell holds a plain
/// literal or its stored value.
/// </summary>
public sealed record BreakdownCellResult(
    BoqItem    Item,
    string     Property,
    decimal    Value,
    ManualNumericInput? Input);

public static class BreakdownSpreadsheet
{
    /// <summary>
    /// The only cells that may be edited or referenced; any other property is treated as a
    /// protected output.
    /// </summary>
    public static readonly string[] InputProperties =
    [
        nameof(BoqItem.Quantity), nameof(BoqItem.MaterialSupplyRate), nameof(BoqItem.InstallationLabour),
        nameof(BoqItem.PlantAndEquipment), nameof(BoqItem.Accessories), nameof(BoqItem.TargetProfitMarginRate),
        nameof(BoqItem.EditableFinalUnitRate)
    ];

    /// <summary>
    /// Reads the stored value of an input cell; a margin comes back as the stored fraction, not as
    /// a percentage.
    /// </summary>
    public static decimal Read(BoqItem item, string property) => property switch
    {
        nameof(BoqItem.Quantity) => item.Quantity,
        nameof(BoqItem.MaterialSupplyRate) => item.MaterialSupplyRate,
        nameof(BoqItem.InstallationLabour) => item.InstallationLabour,
        nameof(BoqItem.PlantAndEquipment) => item.PlantAndEquipment,
        nameof(BoqItem.Accessories) => item.Accessories,
        nameof(BoqItem.TargetProfitMarginRate) => item.TargetProfitMarginRate,
        nameof(BoqItem.EditableFinalUnitRate) => item.EditableFinalUnitRate,
        _ => throw new ArgumentException("References must target numeric input cells, not protected pricing outputs or text.")
    };

    /// <summary>
    /// Margins are typed as percentages and stored as fractions, so 25 becomes 0.25; every other
    /// input is stored as typed.
    /// </summary>
    private static decimal Scale(string property) => property == nameof(BoqItem.TargetProfitMarginRate)
        ? .01m : 1;

    /// <summary>
    /// Matches A1-style references with optional $ anchors, one to three letters and a row that
    /// cannot start with 0; the lookarounds stop it from matching the tail of a longer name, as in
    /// X_A1.
    /// </summary>
    private static readonly Regex RefToken = new(
        @"(?<![A-Z0-9_])\$?[A-Z]{1,3}\$?[1-9][0-9]*(?![A-Z0-9_])",
        RegexOptions.CultureInvariant);
    private static readonly Regex RangeToken = new(
        @"(\$?[A-Z]{1,3}\$?[1-9][0-9]*)\s*:\s*(\$?[A-Z]{1,3}\$?[1-9][0-9]*)",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<BreakdownCellResult> Prepare(
        IReadOnlyList<BoqItem> items, IReadOnlyList<BreakdownCellEdit> edits)
    {
        if (edits.Count > 10_000)
            throw new ArgumentException("Paste/fill is limited to 10,000 cells per transaction.");
        // ToDictionary throws if two items share an Id.
        var index = items.ToDictionary(i => i.Id);
        var formulas = new Dictionary<BreakdownCellBinding, ManualNumericInput>();
        // Stored formulas are loaded first so that cells which depend on an edited cell are
        // recomputed in the same pass.
        foreach (var item in items)
            foreach (var pair in item.ManualNumericInputs)
                if (pair.Value.CellBindings is { Count: > 0 } &&
                    InputProperties.Contains(pair.Key, StringComparer.Ordinal))
                    formulas.Add(new BreakdownCellBinding(item.Id, pair.Key), pair.Value);
        var literals = new Dictionary<BreakdownCellBinding, decimal>();
        var edited = new HashSet<BreakdownCellBinding>();
        foreach (var edit in edits)
        {
            // The edit must carry the same instance that is in items, so an edit made against an
            // older copy of an item is rejected.
            if (!index.TryGetValue(edit.Item.Id, out var current) || !ReferenceEquals(current, edit.Item) ||
                !InputProperties.Contains(edit.Property, StringComparer.Ordinal))
                throw new ArgumentException("Only current Breakdown numeric inputs can be edited.");
            var key = new BreakdownCellBinding(edit.Item.Id, edit.Property);
            if (!edited.Add(key))
                throw new ArgumentException("A cell may be edited only once per transaction.");
            if (edit.Text.Length > 4096) throw new ArgumentException("Formula is limited to 4,096 characters.");
            // Upper-casing lets references be matched case-insensitively, and semicolon argument
            // separators become commas.
            var normalized = edit.Text.Trim().ToUpperInvariant().Replace(';', ',');
            // Text with no cell reference is parsed as a plain number or expression from the raw
            // input.
            if (!RefToken.IsMatch(normalized))
            {
                var parsed = NumericInputExpression.Evaluate(edit.Text, null);
                var parsedValue = parsed.Value * Scale(edit.Property);
                Validate(edit.Property, parsedValue);
                // A literal replaces any formula the cell held before.
                formulas.Remove(key);
                literals[key] = parsedValue;
                if (parsed.ExcelFormula is { } parsedFormula)
                    formulas[key] = new ManualNumericInput(
                        parsed.OriginalText, parsedValue, parsedFormula, Scale(edit.Property));
                continue;
            }
            // Ranges are expanded first so that each cell they cover is resolved to its own
            // binding below.
            normalized = ExpandRanges(normalized);
            QsFormula.Compile(normalized); // syntax only; bindings are resolved below and atomically
            var bindings = new Dictionary<string, BreakdownCellBinding>(StringComparer.Ordinal);
            foreach (Match match in RefToken.Matches(normalized))
            {
                var address = match.Value.Replace("$", "");
                // Addresses map what the user typed to the item and property shown at that grid
                // position; the source must be a numeric input in the same discipline.
                if (!edit.Addresses.TryGetValue(address, out var binding) ||
                    !index.TryGetValue(binding.ItemId, out var source) ||
                    source.Discipline != edit.Item.Discipline ||
                    !InputProperties.Contains(binding.Property))
                    throw new ArgumentException($"Invalid reference {match.Value}. Use a numeric input in this Breakdown; calculated outputs stay protected.");
                // A final rate is an input only when it was entered; otherwise the engine
                // calculates it.
                if (binding.Property == nameof(BoqItem.EditableFinalUnitRate) && !source.HasEnteredRate)
                    throw new ArgumentException("A calculated final rate cannot be used as an input reference.");
                bindings[address] = binding;
            }
            // Only the expression, bindings and scale are recorded here; Eval computes the model
            // value and the Excel text.
            formulas[key] = new ManualNumericInput(normalized, 0m, "", Scale(edit.Property)) { CellBindings = bindings };
        }
        var memo = new Dictionary<BreakdownCellBinding, decimal>();
        var active = new HashSet<BreakdownCellBinding>();
        var updated = new Dictionary<BreakdownCellBinding, ManualNumericInput>();
        // Returns a cell's final value, recursing into its sources; memo makes a cell shared by
        // several formulas be evaluated once.
        decimal Eval(BreakdownCellBinding key)
        {
            if (memo.TryGetValue(key, out var value)) return value;
            if (!index.TryGetValue(key.ItemId, out var item))
                throw new ArgumentException("A formula's source item is no longer present. Repair the formula before saving/exporting.");
            // active holds the cells on the current recursion chain, so revisiting one of them
            // means a cycle.
            if (!active.Add(key)) throw new ArgumentException("Circular cell reference. No cells were changed.");
            if (active.Count > 128) throw new ArgumentException("Formula dependency depth exceeds 128 cells.");
            try
            {
                if (formulas.TryGetValue(key, out var formula))
                {
                    var bound = formula.CellBindings;
                    // Resolves an address inside a stored formula again, because the source may
                    // have been removed or changed since the formula was saved.
                    decimal Source(string address)
                    {
                        if (bound is null || !bound.TryGetValue(address, out var b) ||
                            !index.TryGetValue(b.ItemId, out var source) ||
                            source.Discipline != item.Discipline ||
                            !InputProperties.Contains(b.Property))
                            throw new ArgumentException("A saved formula contains an unavailable or invalid source reference.");
                        // An unentered final rate stays usable when this batch gives it a formula
                        // or a literal.
                        if (b.Property == nameof(BoqItem.EditableFinalUnitRate) && !source.HasEnteredRate &&
                            !formulas.ContainsKey(b) && !literals.ContainsKey(b))
                            throw new ArgumentException("A formula source rate is now engine-calculated. Review the reference.");
                        // A margin read by a margin formula is given back as a percentage, since the
                        // formula result is scaled to a fraction again below.
                        var sourceValue = Eval(b);
                        return b.Property == key.Property ? sourceValue / Scale(b.Property) : sourceValue;
                    }
                    // Example: a margin formula =A1 whose A1 is a margin of 0.25 reads 25 through
                    // Source, then 25 × 0.01 gives back 0.25.
                    var evaluated = QsFormula.Compile(formula.Expression.TrimStart('=').ToUpperInvariant().Replace(';', ','))
                        .Evaluate(Source) * formula.InputScale;
                    Validate(key.Property, evaluated);
                    // The Excel text inlines each source value, so A1*B1 with A1 = 10 and B1 = 2.5
                    // becomes (10)*(2.5).
                    var excel = bound is { Count: > 0 } ? RefToken.Replace(
                        formula.Expression.TrimStart('='),
                        m => "(" + Source(m.Value.Replace("$", "")).ToString(CultureInfo.InvariantCulture) + ")")
                        : formula.ExcelFormula;
                    updated[key] = formula with { ModelValue = evaluated, ExcelFormula = excel };
                    value = evaluated;
                }
                else if (literals.TryGetValue(key, out var literal))
                {
                    value = literal;
                }
                else
                {
                    // An unresolved quantity throws here, so it is never read as zero.
                    if (key.Property == nameof(BoqItem.Quantity) && item.HasUnresolvedSourceQuantity)
                        throw new ArgumentException("Referenced quantity is missing or unresolved; no zero was inferred.");
                    value = Read(item, key.Property);
                }
                memo[key] = value;
                return value;
            }
            finally { active.Remove(key); }
        }
        try
        {
            // Each formula cell and each edited cell is evaluated before anything is returned, so
            // one bad cell rejects the whole batch.
            foreach (var key in formulas.Keys.Concat(edited).Distinct()) Eval(key);
        }
        catch (Exception ex) when (ex is InvalidDataException or DivideByZeroException or OverflowException or InvalidOperationException)
        {
            throw new ArgumentException($"Formula rejected: {ex.Message}", ex);
        }
        // memo holds every one of these keys, because the loop above evaluated each of them.
        return formulas.Keys.Concat(edited).Distinct().Select(key => new BreakdownCellResult(
            index[key.ItemId], key.Property, memo[key],
            updated.GetValueOrDefault(key))).ToArray();
    }

    /// <summary>
    /// Expands A1:B2 into A1,B1,A2,B2, row by row and left to right within each row.
    /// </summary>
    private static string ExpandRanges(string expression) => RangeToken.Replace(expression, match =>
    {
        var (c1, r1) = QsFormula.ParseAddress(match.Groups[1].Value);
        var (c2, r2) = QsFormula.ParseAddress(match.Groups[2].Value);
        // The long cast keeps the cell count from overflowing int before it is compared with the
        // 10,000 limit.
        if (c2 < c1 || r2 < r1 || (long)(c2 - c1 + 1) * (r2 - r1 + 1) > 10_000)
            throw new ArgumentException("Invalid or oversized formula range.");
        var colFixed = match.Groups[1].Value.StartsWith('$');
        // The row counts as anchored when a $ comes right before its digits.
        var rowFixed = Regex.IsMatch(match.Groups[1].Value, @"\$[0-9]+$");
        if (colFixed != match.Groups[2].Value.StartsWith('$') ||
            rowFixed != Regex.IsMatch(match.Groups[2].Value, @"\$[0-9]+$"))
            throw new ArgumentException("Mixed endpoint anchoring in a range is not supported; enter individual cell references.");
        return string.Join(",",
            from r in Enumerable.Range(r1, r2 - r1 + 1)
            from c in Enumerable.Range(c1, c2 - c1 + 1)
            select (colFixed ? "$" : "") + QsFormula.ColumnName(c) + (rowFixed ? "$" : "") + r);
    });

    public static void ValidateCurrent(IReadOnlyList<BoqItem> items)
    {
        // Reevaluating with no edits returns only the stored formulas, and any whose stored value
        // differs from its fresh result is stale.
        foreach (var outcome in Prepare(items, []))
            if (Read(outcome.Item, outcome.Property) != outcome.Value)
                throw new ArgumentException("A Breakdown formula needs recalculation. Open its worksheet before exporting.");
    }

    public static string Display(ManualNumericInput input,
        IReadOnlyDictionary<BreakdownCellBinding, string> current)
    {
        // With no bindings there is nothing to relocate, so the expression is shown as stored.
        if (input.CellBindings is not { Count: > 0 }) return input.Expression;
        return RefToken.Replace(input.Expression, m =>
        {
            // A reference whose binding or target cell is missing shows as #REF!; otherwise it
            // moves to the target's current address and keeps its own $ anchors.
            if (!input.CellBindings.TryGetValue(m.Value.Replace("$", ""), out var target) ||
                !current.TryGetValue(target, out var currentAddress)) return "#REF!";
            var (targetColumn, targetRow) = QsFormula.ParseAddress(currentAddress);
            var original = m.Value;
            var columnAbsolute = original.StartsWith('$');
            var rowAbsolute = Regex.IsMatch(original, @"\$[0-9]+$");
            return (columnAbsolute ? "$" : "") + QsFormula.ColumnName(targetColumn) +
                (rowAbsolute ? "$" : "") + targetRow;
        });
    }

    private static void Validate(string property, decimal value)
    {
        // Runs on the already scaled value, so a margin typed as 100 arrives as 1 and is rejected.
        if (value < 0) throw new ArgumentException("The final input must be non-negative.");
        if (property == nameof(BoqItem.TargetProfitMarginRate) && value >= 1)
            throw new ArgumentException("Margin must be less than 100 percent.");
    }
}
