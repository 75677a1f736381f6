/*
 * Resolves where a bill-of-quantities item sits: each source row's location falls back to its
 * sheet name, and Matches compares a location case-insensitively against the item's display
 * location and any source row's location. FilterLocations offers the distinct source locations, or
 * only the display location when there are none. For delegates per-location quantities to
 * EngineeringDuplicateEvaluator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases
{
    public static class EngineeringLocationBreakdown
    {
        public static string SourceLocation(SourceOccurrence source) =>
            source.Location.Length > 0
                ? source.Location
                : source.SourceSheet;

        public static bool Matches(BoqItem item, string location) =>
            item.DisplayLocation.Equals(location, StringComparison.OrdinalIgnoreCase)
            || item.SourceOccurrences.Any(source => SourceLocation(source)
                .Equals(location, StringComparison.OrdinalIgnoreCase));

        public static IEnumerable<string> FilterLocations(BoqItem item)
        {
            var fromRows = item.SourceOccurrences
                .Select(SourceLocation)
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (fromRows.Length == 0)
            {
                return [item.DisplayLocation];
            }

            var preferred = string.Join(" / ", fromRows);
            // With sources "L1" and "L2" the joined form is "L1 / L2"; an item Location that
            // differs from it, compared case-sensitively, is offered as an extra filter.
            if (item.Location.Length > 0 && item.Location != preferred)
            {
                return fromRows.Append(item.Location);
            }

            return fromRows;
        }

        public static IReadOnlyList<EngineeringLocationQuantity> For(BoqItem item) =>
            EngineeringDuplicateEvaluator.Locations(item);
    }
}
