/*
 * Declares immutable records for folder locations, an allocation's quantity effect with its source
 * occurrences, and per-item issues that compare stored, counted and retained quantities with
 * supporting evidence.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed record SourceFolderLocation(string Id, string Name, string RelativePath);

public sealed record SourceFolderEffect(
    decimal Quantity, bool IsVisible, bool HasUntrackedQuantity, IReadOnlyList<SourceOccurrence> Sources);

public sealed record SourceFolderAllocationIssue(
    Guid ItemId,
    string ItemNumber,
    string Description,
    string Unit,
    decimal StoredQuantity,
    decimal CountedQuantity,
    decimal RetainedQuantity,
    string Reason,
    IReadOnlyList<SourceOccurrence> Evidence);
