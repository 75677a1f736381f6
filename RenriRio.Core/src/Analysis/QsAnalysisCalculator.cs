/*
 * Recomputes a template's cost sheet under project overrides. Override keys unknown to the
 * template are rejected. A cell map is then seeded from constants, driver values, component rates
 * and quantities, and any overridden cell is dropped from the formula table. Each component's
 * quantity and rate is read through the local resolver V, which evaluates remaining formulas on
 * demand and caches the results, so formula order in the template does not matter. Included costs
 * are summed per bucket, and the grand total is written to the total cell.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>Recalculates a pinned engineering assumption set.</summary>
public static class QsAnalysisCalculator
{
    public static AnalysisCalculation Calculate(AnalysisTemplateVersion template, ProjectAnalysisOverride inputs, CancellationToken token = default)
    {
        // Route-network electrical quantities are derived, so overrides keyed "el-route:" are
        // refused.
        if (template.ElectricalLength?.Measurement == ElectricalMeasurement.RouteNetwork && inputs.Quantities.Keys.Any(k => k.StartsWith("el-route:"))) throw new InvalidDataException("Edit the route take-off to change derived Electrical quantities.");
        var driverIds = template.Drivers.Select(d => d.Cell).ToHashSet(StringComparer.Ordinal);
        var componentIds = template.Components.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        if (inputs.Drivers.Keys.Any(k => !driverIds.Contains(k)) || inputs.Rates.Keys.Any(k => !componentIds.Contains(k)) || inputs.Quantities.Keys.Any(k => !componentIds.Contains(k))) throw new InvalidDataException("An override refers to a driver or component outside the pinned analysis version.");
        var cells = new Dictionary<string, decimal>(template.Constants, StringComparer.Ordinal);
        var formulas = template.Formulas.ToDictionary(f => f.Cell, f => f.Expression, StringComparer.Ordinal);
        foreach (var driver in template.Drivers)
        {
            // A driver without an override takes its DefaultValue; the minimum check applies
            // either way, and removing its formula fixes the cell at this value.
            var value = inputs.Drivers.GetValueOrDefault(driver.Cell, driver.DefaultValue);
            if (value < driver.Minimum) throw new InvalidDataException(driver.Label.En + " is below its minimum.");
            cells[driver.Cell] = value;
            formulas.Remove(driver.Cell);
        }
        foreach (var component in template.Components)
        {
            // A component quantity formula overrides the saved sheet constant; a plain quantity constant remains overwriteable.
            if (!formulas.ContainsKey(component.QuantityCell) && component.QuantityFormula.Length > 0) formulas[component.QuantityCell] = component.QuantityFormula;
            else if (component.QuantityKind == AnalysisQuantityKind.Fixed) cells.TryAdd(component.QuantityCell, component.FixedQuantity);
            // A missing override and missing constant seed 0. While a rate formula remains, V
            // later replaces this seeded value with the formula's result.
            cells[component.RateCell] = inputs.Rates.GetValueOrDefault(component.Id, template.Constants.GetValueOrDefault(component.RateCell));
            if (inputs.Rates.ContainsKey(component.Id)) formulas.Remove(component.RateCell);
            if (cells[component.RateCell] < 0) throw new InvalidDataException("Component unit rates cannot be negative.");
            if (inputs.Quantities.TryGetValue(component.Id, out var quantity))
            {
                if (quantity < 0) throw new InvalidDataException("Component quantities cannot be negative.");
                cells[component.QuantityCell] = quantity;
                // An explicit quantity input overwrites the workbook's formula instead of being
                // contradicted by a stale cached value.
                formulas.Remove(component.QuantityCell);
            }
        }
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        // Every bucket starts at 0, so empty buckets still appear in the result.
        var buckets = Enum.GetValues<ComponentCostBucket>().ToDictionary(b => b, _ => 0m);
        var results = new List<AnalysisComponentResult>();
        // Ids must be unique because overrides and scope decisions are keyed by component id.
        if (template.Components.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() != template.Components.Count) throw new InvalidDataException("Duplicate cost component owner.");
        foreach (var component in template.Components)
        {
            var quantity = V(component.QuantityCell); var rate = V(component.RateCell);
            if (quantity < 0) throw new InvalidDataException("Calculated component quantity is negative: " + component.Label.En);
            // A component counts only if it is not an unselected recommendation and both
            // mechanical and electrical scope admit it.
            var included = (!component.IsRecommendation || inputs.IncludedRecommendations.Contains(component.Id)) && MechanicalScope.Included(component, inputs) && ElectricalScope.Included(component, inputs);
            // Excluded components still report quantity and rate but cost 0; an included quantity
            // 12 at rate 3.5 costs 42.
            var cost = included ? quantity * rate : 0m;
            // The cost becomes a fixed cell, so a formula reading it sees this value.
            cells[component.CostCell] = cost; formulas.Remove(component.CostCell); buckets[component.Bucket] += cost;
            results.Add(new(component, quantity, rate, cost, included));
        }
        // The total is the sum of bucket totals, and excluded components add nothing to it.
        var total = buckets.Values.Sum();
        cells[template.TotalCell] = total;
        return new(results, buckets, total, cells, DateTimeOffset.UtcNow);
        // Resolves one address, evaluating its formula recursively if one remains.
        decimal V(string address)
        {
            // Checked on every lookup, including nested ones, so long formula chains can be
            // cancelled.
            token.ThrowIfCancellationRequested();
            if (formulas.TryGetValue(address, out var formula))
            {
                // Excel-compatible dependency handling: cells are resolved independently of template row order,
                // while a genuine cycle remains a clear error instead of the workbook's stale cached number.
                if (!visiting.Add(address)) throw new InvalidDataException("Circular analysis formula at " + address);
                // Referenced cells resolve through V itself; for a cycle A to B to A, the second
                // visit to A fails the Add above and throws.
                cells[address] = QsFormula.Compile(formula).Evaluate(V);
                visiting.Remove(address);
                // Dropping the formula caches the result, so each formula is evaluated at most
                // once.
                formulas.Remove(address);
            }
            // Addresses with neither a value nor a formula read as 0.
            return cells.GetValueOrDefault(address);
        }
    }
}
