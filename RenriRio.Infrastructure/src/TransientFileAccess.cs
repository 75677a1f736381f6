using RenriRio.Core.Diagnostics;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Retries a file-system step that fails while another process (an indexer, a virus scanner,
/// Excel) briefly holds the file or folder, with a growing pause, ten attempts in all.
/// </summary>
internal static class TransientFileAccess
{
    private const int Attempts = 10;

    public static bool IsTransient(Exception error) =>
        TransientFileOperation.IsTemporary(error) || error is UnauthorizedAccessException;

    /// <summary>
    /// 50 ms doubled per attempt, at most two seconds.
    /// </summary>
    public static TimeSpan RetryDelay(int attempt) => TimeSpan.FromMilliseconds(Math.Min(2000, 50 << Math.Min(attempt, 6)));

    public static T Open<T>(Func<T> open)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return open(); }
            catch (Exception error) when (attempt < Attempts - 1 && IsTransient(error)) { Thread.Sleep(RetryDelay(attempt)); }
        }
    }

    public static void Execute(Action action) => Open(() => { action(); return true; });

    public static async Task ExecuteAsync(Action action, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { action(); return; }
            catch (Exception error) when (attempt < Attempts - 1 && IsTransient(error)) { await Task.Delay(RetryDelay(attempt), token).ConfigureAwait(false); }
        }
    }
}
