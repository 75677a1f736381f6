namespace RenriRio.Core.UseCases;

/// <summary>
/// A group of partitions sharing an exported breakdown name.
/// </summary>
public sealed record ExportBreakdownGroup(
    string Id, string Name, IReadOnlyList<string> SourcePartitionIds);
