/*
 * Passes source-partition interpretation straight through to a wrapped analyzer, while whole-item
 * analysis is always refused.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.Core.Abstractions;

namespace RenriRio.Infrastructure.Import;

public sealed class SourcePartitionOnlySemanticAnalyzer : IBoqSemanticAnalyzer
{
    private readonly IBoqSemanticAnalyzer _transport;

    public SourcePartitionOnlySemanticAnalyzer(IBoqSemanticAnalyzer transport)
    {
        _transport = transport;
    }

    public Task<IReadOnlyList<SourcePartitionSemanticResult>> InterpretSourcePartitionsAsync(
        IReadOnlyList<SourcePartitionSemanticInput> items,
        CancellationToken token)
    {
        // Items and token are forwarded unchanged, so results and cancellation come entirely from
        // the wrapped analyzer.
        return _transport.InterpretSourcePartitionsAsync(items, token);
    }

    public Task<IReadOnlyList<BoqSemanticItem>> AnalyzeAsync(
        IReadOnlyList<BoqSemanticInput> items,
        CancellationToken cancellationToken)
    {
        // The task is returned already faulted rather than thrown, so callers see the
        // InvalidDataException only on await, and the wrapped analyzer is never called.
        return Task.FromException<IReadOnlyList<BoqSemanticItem>>(
            new System.IO.InvalidDataException(
                "Only source-partition metadata is enabled in this test build."));
    }
}
