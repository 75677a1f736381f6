/*
 * Pauses and resumes awaiting workers. A pending completion source marks the pause; Pause installs
 * one only if none exists, and Resume clears and completes it, releasing every WaitAsync caller.
 */
namespace RenriRio.Infrastructure.Import;

public sealed class CommercialImportControl
{
    private TaskCompletionSource<bool>? paused;
    public bool IsPaused => Volatile.Read(ref paused) is not null;
    public void Pause() => Interlocked.CompareExchange(ref paused, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);
    public void Resume() => Interlocked.Exchange(ref paused, null)?.TrySetResult(true);
    public Task WaitAsync(CancellationToken token) => Volatile.Read(ref paused)?.Task.WaitAsync(token) ?? Task.CompletedTask;
}
