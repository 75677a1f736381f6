using RenriRio.Core.UseCases;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace RenriRio.Infrastructure.Import;
/// <summary>
/// Bounded best-effort AI interpretation. Deterministic fallbacks are left intact
/// when AI is unreachable, times out, or returns ambiguous data.
/// </summary>
public sealed class SourcePartitionEnricher(IBoqSemanticAnalyzer analyzer)
{
    public async Task EnrichAsync(ProjectState state, CancellationToken token)
    {
        SourcePartitionRegistry.Reconcile(state);
        var selected = state.SourcePartitions.Select(partition =>
        {
            var input = new SourcePartitionSemanticInput(
                partition.Id,
                Bounded(Path.GetFileName(partition.SourceFile), 160),
                Bounded(partition.Worksheet, 160),
                Bounded(partition.Section, 300),
                partition.HeadingHierarchy.Take(8).Select(h => Bounded(h, 160)).ToArray(),
                Bounded(string.Join("\n",
                    partition.MergedCellContext,
                    partition.InheritedDescriptionContext), 900));
            // Semantic inputs intentionally exclude tenant/project identifiers so a
            // shared model answer can be reused safely.
            var json = JsonSerializer.Serialize(input);
            // Because the fingerprint hashes the serialized bounded input, any change to a field
            // or to its truncation limit changes the hash and causes the partition to be
            // interpreted again.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
            return (partition, input, hash);
        }).Where(p => p.partition.SemanticFingerprint != p.hash &&
                      (analyzer is not LocalBoqSemanticAnalyzer and not FallbackBoqSemanticAnalyzer and not RemoteBoqSemanticAnalyzer ||
                       LocalBoqSemanticAnalyzer.NeedsScopeInterpretation(p.input)))
            .ToArray();
        // If the enricher hangs, keep user data responsive and retain deterministic
        // partition/role facts.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // This check runs before any partition is cleared, so a request that is already cancelled
        // leaves the earlier semantic text in place.
        token.ThrowIfCancellationRequested();
        // Semantic state is derived: every pass must deterministically clear the
        // previous AI envelope first, so old text is never left attached to a
        // changed partition.
        foreach (var (partition, _, _) in selected) { partition.SemanticTitle = ""; partition.Interpretation = ""; partition.Evidence = ""; partition.SemanticFingerprint = ""; }
        // Small batches keep the AI connector within its bounded response budget and
        // degrade to deterministic fallbacks.
        foreach (var batch in selected.Chunk(6))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // WaitAsync stops waiting after 20 seconds even when the analyzer ignores its
                // token, so one stuck call cannot hold up the import.
                var results = await analyzer.InterpretSourcePartitionsAsync(batch.Select(p => p.input).ToArray(), timeout.Token).WaitAsync(timeout.Token);
                foreach (var result in SourcePartitionSemanticValidation
                    .Parse(JsonSerializer.Serialize(new { rows = results }, new JsonSerializerOptions(JsonSerializerDefaults.Web)), batch.Select(p => p.input).ToArray())
                    .Where(r => r.Confidence >= .8))
                {
                    // Parse gets the inputs of this batch alongside the rows, and Single throws
                    // when a SourceId matches no input or more than one. That exception is one of
                    // the caught types, so it ends enrichment.
                    var p = batch.Single(x => x.input.SourceId == result.SourceId);
                    p.partition.SemanticTitle = result.Title;
                    p.partition.Interpretation = result.Interpretation;
                    p.partition.Evidence = string.Join("; ", result.Evidence);
                    // The fingerprint is set only with a kept answer. Rows that fail or fall below
                    // 0.8 stay blank with an empty fingerprint and are selected again on the next
                    // pass.
                    p.partition.SemanticFingerprint = p.hash;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or JsonException or InvalidOperationException or KeyNotFoundException or NotSupportedException or ArgumentException)
            {
                // Cancellation by the caller is rethrown here. Only the internal timeout or a
                // service fault ends the loop quietly, and later batches are skipped.
                token.ThrowIfCancellationRequested();
                // Remote enrichment is optional everywhere. Any service/DNS/TLS/
                // timeout/schema problem must retain deterministic partition facts.
                break;
            }
        }
    }

    /// <summary>
    /// This cuts by UTF-16 code units, so a surrogate pair at the limit can be split.
    /// </summary>
    internal static string Bounded(string value, int size)
        => value.Length <= size ? value : value[..size];
}
