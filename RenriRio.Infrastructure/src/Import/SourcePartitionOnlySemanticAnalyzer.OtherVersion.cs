namespace RenriRio.Infrastructure.Import;

/// <summary>
/// Forwards source-partition interpretation to transport unchanged and refuses full item analysis.
/// </summary>
public sealed class SourcePartitionOnlySemanticAnalyzer(RenriRio.Core.Abstractions.IBoqSemanticAnalyzer transport) : RenriRio.Core.Abstractions.IBoqSemanticAnalyzer
{
    /// <summary>
    /// Items and token pass straight through; empty input and cancellation are whatever transport
    /// does with them.
    /// </summary>
    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RenriRio.Core.Abstractions.SourcePartitionSemanticResult>>
    InterpretSourcePartitionsAsync(
        System.Collections.Generic.IReadOnlyList<RenriRio.Core.Abstractions.SourcePartitionSemanticInput> items,
        System.Threading.CancellationToken token)
        => transport.InterpretSourcePartitionsAsync(items, token);

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<RenriRio.Core.Abstractions.BoqSemanticItem>>
    AnalyzeAsync(
        System.Collections.Generic.IReadOnlyList<RenriRio.Core.Abstractions.BoqSemanticInput> items,
        System.Threading.CancellationToken cancellationToken)
    {
        // Fails through the returned task rather than throwing, so callers see the
        // InvalidDataException only when they await; no item is ever analyzed.
        return System.Threading.Tasks.Task.FromException<System.Collections.Generic.IReadOnlyList<RenriRio.Core.Abstractions.BoqSemanticItem>>(new System.IO.InvalidDataException("Only source-partition metadata is enabled in this test build."));
    }
}
