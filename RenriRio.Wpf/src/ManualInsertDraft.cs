/*
 * An immutable draft of a manual item: its placement, its text fields and its source keys.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public sealed record ManualInsertDraft(
    ManualItemPlacement Placement,
    string Description,
    string Unit,
    string Quantity,
    IReadOnlyList<string> SourceKeys);
