using RenriRio.Core.Abstractions;
using System.Net.Http;
using System.Text.Json;

namespace RenriRio.Infrastructure.Import;

/// <summary>Isolates provider outages and malformed/shape-invalid/cancelled responses at the page boundary.</summary>
public static class BoqSemanticFallback
{
    /// <summary>Preserves the deterministic result when the semantic provider or its response is unusable.</summary>
    public static async Task<T> AnalyzeOrKeepAsync<T>(IBoqSemanticAnalyzer analyzer, IReadOnlyList<BoqSemanticInput> items, T existingResult, Func<IReadOnlyList<BoqSemanticItem>, T> accept, CancellationToken cancellationToken)
    {
        // The page either gets the accepted semantic result or keeps existingResult unchanged.
        try
        {
            var interpretations = await analyzer.AnalyzeAsync(items, cancellationToken);
            // Exceptions thrown by accept, such as a missing key or wrong shape, are handled like
            // provider failures.
            return accept(interpretations);
        }
        // One per-page semantic provider failure must not leak raw file names, bid codes, or transport details into a
        // user-visible exception while the deterministic result remains usable for review.
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException)
        {
            // Only the caller's cancellation is rethrown; a provider-side timeout falls back to
            // the existing result.
            if (cancellationToken.IsCancellationRequested) throw;
            return existingResult;
        }
    }
}
