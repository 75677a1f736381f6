using System.IO;
using System.Windows;
using RenriRio.LocalBridge;

namespace RenriRio.Wpf;

/// <summary>
/// Single running session per user session. The first process owns a named mutex and registers
/// itself for discovery; a later launch hands its request to the owner over the main pipe and
/// exits. Until the shell listens on that pipe, requests are answered here and remembered.
/// </summary>
internal static class AppActivation
{
    private static readonly object Gate = new();
    private static Mutex? _session;
    private static CancellationTokenSource? _startupListener;
    private static Task? _startupListening;
    private static bool _restoreRequested;

    /// <summary>The reason of the last restore the shell performed.</summary>
    internal static ActivationReason? LastActivation { get; private set; }

    /// <summary>Returns false when another process already owns the running session.</summary>
    public static async Task<bool> OwnSessionAsync(string[] args)
    {
        var mutex = new Mutex(false, @"Local\" + MainSessionDiscovery.MainPipe);
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned)
        {
            mutex.Dispose();
            await ActivateRunningSessionAsync(args.Contains("--quickdrop", StringComparer.OrdinalIgnoreCase));
            return false;
        }
        lock (Gate)
        {
            _session = mutex;
            _startupListener = new CancellationTokenSource();
        }
        MainSessionDiscovery.Register();
        var token = _startupListener.Token;
        _startupListening = Task.Run(() => LocalPipe.ListenAsync(MainSessionDiscovery.MainPipe, message =>
        {
            if (message.Command is "restore" or "show-quickdrop")
                lock (Gate) _restoreRequested |= message.Command == "restore";
            return Task.FromResult(new BridgeReply(message.Command is "restore" or "show-quickdrop" or "status",
                "MainStarting"));
        }, token));
        return true;
    }

    /// <summary>
    /// Hands the pipe to the shell. A restore asked for while starting wins over a quick-drop start,
    /// so the returned value is the quick-drop mode to use.
    /// </summary>
    public static bool Attach(Window window, bool quickDrop)
    {
        ArgumentNullException.ThrowIfNull(window);
        Task? listening;
        lock (Gate)
        {
            _startupListener?.Cancel();
            _startupListener?.Dispose();
            _startupListener = null;
            (listening, _startupListening) = (_startupListening, null);
        }
        // The pipe takes one server instance: the shell can listen only once this listener ended.
        if (listening is not null) Task.WaitAny(listening);
        lock (Gate) return quickDrop && !_restoreRequested;
    }

    public static void Restored(ActivationReason reason)
    {
        lock (Gate)
        {
            LastActivation = reason;
            _restoreRequested = false;
        }
    }

    /// <summary>Gives up ownership, so a restarted process can take the session.</summary>
    public static void Release()
    {
        lock (Gate)
        {
            _startupListener?.Cancel();
            _startupListener?.Dispose();
            _startupListener = null;
            if (_session is null) return;
            try { _session.ReleaseMutex(); }
            catch (ApplicationException) { }
            _session.Dispose();
            _session = null;
        }
    }

    private static async Task ActivateRunningSessionAsync(bool quickDrop)
    {
        // The owner may still be starting; a few short attempts cover that without blocking long.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (MainSessionDiscovery.Find() is { } running)
            {
                try
                {
                    await LocalPipe.SendAsync(running.Pipe, quickDrop
                        ? new BridgeMessage("show-quickdrop")
                        : new BridgeMessage("restore", Activation: ActivationReason.ExternalActivation));
                    return;
                }
                catch (Exception error) when (error is IOException or TimeoutException or OperationCanceledException
                    or UnauthorizedAccessException) { }
            }
            await Task.Delay(200);
        }
    }
}
