using System.Text.Json;

namespace RenriRio.Infrastructure.Intelligence;

public sealed partial class SharedLocalIntelligenceClient
{
    /// <summary>
    /// Asks the local runtime which models it holds (GET api/tags). A runtime that does not answer
    /// is started once from the installed copy and asked again. The answer is kept for two minutes
    /// when the model is there and for one minute when it is not, so callers do not probe per item.
    /// </summary>
    private async Task<bool> ModelIsInstalledAsync(CancellationToken cancellationToken)
    {
        if (DateTimeOffset.UtcNow < availableUntil) return true;
        if (DateTimeOffset.UtcNow < unavailableUntil) return false;
        await availabilityGate.WaitAsync(cancellationToken);
        try
        {
            if (DateTimeOffset.UtcNow < availableUntil) return true;
            if (DateTimeOffset.UtcNow < unavailableUntil) return false;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using var response = await client.GetAsync("api/tags", cancellationToken);
                    if (!response.IsSuccessStatusCode) break;
                    using var tags = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                    var installed = tags.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array
                        && models.EnumerateArray().Any(item => item.TryGetProperty("name", out var name) && string.Equals(name.GetString(), model, StringComparison.OrdinalIgnoreCase));
                    if (!installed) break;
                    availableUntil = DateTimeOffset.UtcNow.AddMinutes(2);
                    return true;
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
                {
                    // Not answering at all: start the installed runtime once and give it time to
                    // listen before the second attempt.
                    if (attempt > 0 || !TryStartInstalledRuntime()) break;
                    await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
                }
            }
            unavailableUntil = DateTimeOffset.UtcNow.AddMinutes(1);
            return false;
        }
        finally { availabilityGate.Release(); }
    }
}
