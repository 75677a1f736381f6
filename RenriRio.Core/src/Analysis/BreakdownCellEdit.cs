using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

// Built only from parser-owned cell bindings; textual search is display-only.
public sealed record BreakdownCellEdit(
    BoqItem Item, string Property, string Text,
    IReadOnlyDictionary<string, BreakdownCellBinding> Addresses);
