namespace RenriRio.Core.Domain;

/// <summary>A note found beside a source row: its text, the cell it came from, and what kind of note it is.</summary>
public sealed record SourceItemNote(string Text, string CellReference, string Kind);
