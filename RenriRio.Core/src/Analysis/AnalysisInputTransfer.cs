/*
 * Carries a user's answers from a source override onto a target override when both template
 * versions share a template id. The result is a new override, and the target's own collections are
 * left untouched. Drivers are matched by label and unit, so a value can follow a driver whose cell
 * moved. Components are matched by id, unit and bucket. Anything unmatched keeps the target's
 * value.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

// A reused engineering run may reuse only the answers for unchanged inputs.
// Keys are fingerprint-bound to the parser-owned driver cell and quantity/rate
// id; the destination template still supplies its own units and ranges.
public static class AnalysisInputTransfer
{
    public static ProjectAnalysisOverride Merge(
        AnalysisTemplateVersion previous,
        ProjectAnalysisOverride source,
        AnalysisTemplateVersion next,
        ProjectAnalysisOverride target)
    {
        // Different templates share no input identity, so the target itself is returned rather
        // than a copy.
        if (previous.TemplateId != next.TemplateId) return target;
        var result = target with
        {
            Drivers = new Dictionary<string, decimal>(target.Drivers),
            Rates = new Dictionary<string, decimal>(target.Rates),
            Quantities = new Dictionary<string, decimal>(target.Quantities),
            NumericInputs = new Dictionary<string, ManualNumericInput>(target.NumericInputs),
            RateEvidence = new Dictionary<string, AnalysisRateEvidence>(target.RateEvidence),
            ZeroCostReasons = new Dictionary<string, string>(target.ZeroCostReasons),
            ConfirmedDrivers = target.ConfirmedDrivers.ToList(),
            IncludedRecommendations = target.IncludedRecommendations.ToList(),
        };

        foreach (var driver in next.Drivers)
        {
            var matches = previous.Drivers.Where(
                d => d.Label == driver.Label && d.Unit == driver.Unit).ToArray();
            // A label and unit found on zero or several previous drivers is skipped, as is one the
            // source never answered; e.g. previous "Length" m in B4 and next "Length" m in C6
            // moves the source's B4 value to C6.
            if (matches.Length != 1
                || !source.Drivers.TryGetValue(matches[0].Cell, out var value))
                continue;
            var previousCell = matches[0];
            result.Drivers[driver.Cell] = value;
            // Removing first prevents duplicates and drops a target confirmation that the source
            // did not also give.
            result.ConfirmedDrivers.Remove(driver.Cell);
            if (source.ConfirmedDrivers.Contains(previousCell.Cell))
                result.ConfirmedDrivers.Add(driver.Cell);
            MoveNumeric("driver:" + previousCell.Cell, "driver:" + driver.Cell);
        }

        foreach (var component in next.Components)
        {
            if (!previous.Components.Any(
                c => c.Id == component.Id && c.Unit == component.Unit
                    && c.Bucket == component.Bucket))
                continue;
            var id = component.Id;
            // Clearing before copying makes the source authoritative for a matched component, so
            // an entry missing from the source also removes the target's entry.
            result.Rates.Remove(id);
            result.Quantities.Remove(id);
            result.RateEvidence.Remove(id);
            result.ZeroCostReasons.Remove(id);
            if (source.Rates.TryGetValue(id, out var rate))
                result.Rates[id] = rate;
            if (source.Quantities.TryGetValue(id, out var quantity))
                result.Quantities[id] = quantity;
            if (source.RateEvidence.TryGetValue(id, out var evidence))
                result.RateEvidence[id] = evidence;
            if (source.ZeroCostReasons.TryGetValue(id, out var reason))
                result.ZeroCostReasons[id] = reason;
            MoveNumeric("rate:" + id, "rate:" + id);
            MoveNumeric("quantity:" + id, "quantity:" + id);
        }
        return result;

        void MoveNumeric(string from, string to)
        {
            // The target's entry is dropped even when the source has none to replace it.
            result.NumericInputs.Remove(to);
            if (source.NumericInputs.TryGetValue(from, out var numeric))
                result.NumericInputs[to] = numeric;
        }
    }
}
