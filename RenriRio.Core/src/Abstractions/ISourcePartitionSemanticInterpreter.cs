namespace RenriRio.Core.Abstractions;

/// <summary>
/// Optional semantic classifier for observed spreadsheet comparison areas.
/// Implementations must not invent source labels or information not present
/// in the supplied bounded facts.
/// </summary>
public interface ISourcePartitionSemanticInterpreter
{
    /// <summary>
    /// Results are keyed by SourceId; a caller should match them back by that id, not by list
    /// position.
    /// </summary>
    Task<IReadOnlyList<SourcePartitionSemanticResult>> InterpretAsync(
        IReadOnlyList<SourcePartitionSemanticInput> partitions,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Headings and Context are the only facts an interpreter may draw labels from.
/// </summary>
public sealed record SourcePartitionSemanticInput(
    string SourceId,
    string SourceName,
    string Worksheet,
    string Section,
    IReadOnlyList<string> Headings,
    string Context);

/// <summary>
/// Confidence is a double score reported by the interpreter alongside the evidence it cites.
/// </summary>
public sealed record SourcePartitionSemanticResult(
    string SourceId,
    string Title,
    string Interpretation,
    IReadOnlyList<string> Evidence,
    double Confidence);
