/*
 * Immutable record bundling five read-only string lists, one for each breakdown filter dimension.
 */
using System.Collections.Generic;

namespace RenriRio.Wpf.ViewModels;

public sealed record BreakdownFilterLists(
    IReadOnlyList<string> Systems,
    IReadOnlyList<string> Locations,
    IReadOnlyList<string> BuildingTypes,
    IReadOnlyList<string> Units,
    IReadOnlyList<string> RfqStatuses);
