/*
 * Traces which driver cells a component's quantity depends on by following formula cells and other
 * components' quantity formulas recursively. The constructor indexes formulas, components by
 * quantity cell and drivers by cell, all case-insensitively. Every public query runs Walk with a
 * callback invoked for each driver reached. DriversFor lists those drivers, ActiveDrivers gathers
 * them across components still lacking a quantity, and Known turns the callback into a readiness
 * test.
 */
using System.IO;
using System.Text.RegularExpressions;
using RenriRio.Core;

namespace RenriRio.Core.Analysis;

public sealed class AnalysisQuantityDependencies
{
    /// <summary>
    /// The lookbehind stops a letter run inside a longer identifier, or one after a dot, from being
    /// read as an address.
    /// </summary>
    public static readonly Regex CellReference = new(
        @"(?<![A-Z0-9_.])\$?[A-Z]{1,3}\$?[0-9]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Range = new(
        @"(?<![A-Z0-9_.])(\$?[A-Z]{1,3}\$?[0-9]+)\s*:\s*(\$?[A-Z]{1,3}\$?[0-9]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private const string Address = @"\$?[A-Z]{1,3}\$?[0-9]+";
    private readonly Dictionary<string, string> equations;
    private readonly Dictionary<string, AnalysisComponent> quantities;
    private readonly Dictionary<string, AnalysisDriver> drivers;
    private AnalysisTemplateVersion template;

    public AnalysisQuantityDependencies(AnalysisTemplateVersion template)
    {
        this.template = template;
        equations = this.template.Formulas.ToDictionary(
            f => f.Cell,
            f => f.Expression,
            StringComparer.OrdinalIgnoreCase);
        quantities = this.template.Components
            .GroupBy(c => c.QuantityCell, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First(),
                StringComparer.OrdinalIgnoreCase);
        drivers = this.template.Drivers.ToDictionary(
            d => d.Cell, StringComparer.OrdinalIgnoreCase);
    }

    public string Expression(AnalysisComponent component) =>
        equations.GetValueOrDefault(
            component.QuantityCell, component.QuantityFormula);

    // Range substitution is deliberately identical in the planner and in the
    // Ceiling grid, so dependency analysis reasons about the exact refs used.
    public static string ExpandRanges(string expression)
    {
        if (!expression.Contains(':')) return expression;
        return Range.Replace(expression, m =>
        {
            (int c1, int r1) = QsFormula.ParseAddress(m.Groups[1].Value);
            (int c2, int r2) = QsFormula.ParseAddress(m.Groups[2].Value);
            // Reversed ranges and ranges over 10,000 cells are rejected, with the product taken in
            // long; e.g. A1:Z1000 is 26 × 1000 = 26,000 cells and throws.
            if (c2 < c1 || r2 < r1
                || ((long)c2 - c1 + 1) * ((long)r2 - r1 + 1) > 10_000)
                throw new InvalidDataException(
                    "Invalid analysis formula range.");
            // Cells are listed row by row with any $ signs dropped, so A1:B2 becomes A1,B1,A2,B2.
            return string.Join(",", Enumerable.Range(r1, r2 - r1 + 1)
                .SelectMany(row => Enumerable.Range(c1, c2 - c1 + 1)
                    .Select(col => QsFormula.ColumnName(col)
                        + row.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        });
    }

    public IReadOnlyList<AnalysisDriver> DriversFor(
        AnalysisComponent component, ProjectAnalysisOverride inputs)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Walk(Expression(component), inputs, new(),
            (cell, _) => { found.Add(cell); return true; });
        // Results follow template driver order, not the order of reference.
        return template.Drivers.Where(d => found.Contains(d.Cell)).ToArray();
    }

    /// <summary>
    /// True only when every driver reached is confirmed and at or above its minimum, and strictly
    /// positive when it directly follows a '/', and the walk met no cycle or unresolved cell.
    /// </summary>
    public bool Known(string expression, ProjectAnalysisOverride inputs) =>
        Walk(expression, inputs, new(), (cell, divisor) =>
            inputs.ConfirmedDrivers.Contains(cell)
            && inputs.Drivers.TryGetValue(cell, out var value)
            && value >= drivers[cell].Minimum
            && (!divisor || value > 0));

    // Missing ready inputs reveal hidden paths, so prompt again until every
    // referenced path either has a confirmed value or no longer needs input.
    public IReadOnlyList<AnalysisDriver> ActiveDrivers(ProjectAnalysisOverride inputs)
    {
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walk also prunes overridden quantities, so drivers reachable only through them drop out
        // of the prompt.
        foreach (var component in template.Components
            .Where(c => !c.RequiresPerBoqQuantityOverride
                && !inputs.Quantities.ContainsKey(c.Id)))
            Walk(Expression(component), inputs, new(),
                (cell, _) => { active.Add(cell); return true; });
        return template.Drivers.Where(d => active.Contains(d.Cell)).ToArray();
    }

    private bool Walk(string expression, ProjectAnalysisOverride inputs,
        HashSet<string> visiting, Func<string, bool, bool> driver)
    {
        expression = ExpandRanges(expression);
        bool ok = true;
        foreach (Match match in CellReference.Matches(expression))
        {
            var cell = match.Value.Replace("$", "");
            if (drivers.ContainsKey(cell))
            {
                // Compound &= still calls the callback after ok turns false, so collecting
                // callbacks see every driver.
                ok &= driver(
                    cell,
                    expression.AsSpan(0, match.Index).TrimEnd().EndsWith("/"));
                continue;
            }
            if (quantities.TryGetValue(cell, out var component)
                && inputs.Quantities.ContainsKey(component.Id))
                continue;
            string? child = equations.TryGetValue(cell, out var e)
                ? e : component?.QuantityFormula;
            if (!string.IsNullOrEmpty(child))
            {
                // A cell already on the current path is a cycle. Removing it afterwards lets the
                // same cell be reached through separate branches.
                if (!visiting.Add(cell))
                    ok = false;
                else
                {
                    ok &= Walk(child, inputs, visiting, driver);
                    visiting.Remove(cell);
                }
            }
            else if (!template.Constants.ContainsKey(cell)
                && component is not { QuantityKind: AnalysisQuantityKind.NetPlan })
                ok = false;
        }
        return ok;
    }
}
