/*
 * Polls a background processing job over a named pipe until it finishes, then stores it and shows
 * the result. Each round sends a status request, deserializes the reply into a JobRecord and
 * replaces the shared job field, redrawing progress every 500 ms while the status is Processing or
 * Queued. The loop stops on shutdown, on any other status, or when a different job has taken over.
 * The busy and cancelling flags are cleared only while this job is still current, and a failure
 * marks the job Interrupted.
 */
using System.IO;
using RenriRio.LocalBridge;
using Window = System.Windows.Window;

namespace RenriRio.QuickDrop;

public sealed partial class BoxWindow : Window
{
    /// <summary>
    /// Field order mirrors the Win32 MONITORINFO layout, so it must not be reordered.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate void WinEventCallback(IntPtr hook, uint eventType, IntPtr hwnd, int objectId, int childId, uint threadId, uint time);
    private async Task PollBrokerJobAsync(string pipe, Guid id)
    {
        busy = true;
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var reply = await SendExportMessageAsync(pipe, new BridgeMessage("quickdrop-export-status", id.ToString()), 5000);
                if (!reply.Ok || string.IsNullOrEmpty(reply.Detail)) throw new IOException(reply.Detail ?? "The processing session is unavailable.");
                // A newer job may have replaced this one during the await, so this stale poll
                // stops without touching it.
                if (job is null || job.Id != id) return;
                var updated = System.Text.Json.JsonSerializer.Deserialize<JobRecord>(reply.Detail);
                if (updated is null || updated.Id != id) throw new InvalidDataException("The processing status does not match this job.");
                job = updated;
                if (job.Status is not ("Processing" or "Queued")) break;
                // Progress redraws are skipped while the window is being dragged.
                if (!movingBoxWindow) UpdateProgress();
                await Task.Delay(500, lifetime.Token);
            }
            if (job?.Id != id) return;
            busy = cancelling = false;
            if (job is null) return;
            saved = saved with { ActiveJob = job.Id };
            Persist();
            ShowJob();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception failure)
        {
            if (job?.Id != id) return;
            busy = cancelling = false;
            job.Status = "Interrupted"; job.Detail = failure.Message; ShowError(failure.Message);
        }
    }
}
