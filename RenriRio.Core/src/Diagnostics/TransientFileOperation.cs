/*
 * Retries file operations that fail with selected IOException codes and reports recovery progress
 * between tries.
 */
namespace RenriRio.Core.Diagnostics;

public static class TransientFileOperation
{
    public static bool IsTemporary(Exception error) => error is IOException && ((error.HResult & 0xFFFF) is 32 or 33 or 54 or 59 or 64 or 121 or 1231);
    public static async Task RetryAsync(Func<Task> action, CancellationToken token)
    { int attempt = 0; while (true) { token.ThrowIfCancellationRequested(); try { await action().ConfigureAwait(false); break; } catch (IOException error) when (attempt < 6 && IsTemporary(error)) { OperationExecution.ReportRecovery(); await Task.Delay(100 << attempt, token).ConfigureAwait(false); } attempt++; } }
    public static Task PublishAsync(string temporary, string destination, CancellationToken token) => RetryAsync(() => { File.Move(temporary, destination, true); return Task.CompletedTask; }, token);
}
