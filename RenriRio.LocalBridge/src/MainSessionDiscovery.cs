/*
 * Records the running main process in a JSON file under the bridge root and later locates a live
 * main session for the bridge to talk to. Register writes the current process's id, start time,
 * pipe name and executable path. Find tries that record first, then the pid at the end of a
 * previously used pipe name, then, outside isolated sessions, a scan for another process with the
 * main name in the same Windows session. IsAlive guards the record against pid reuse by checking
 * both name and start time.
 */
using System.Diagnostics;
using System.Text.Json;

namespace RenriRio.LocalBridge;

public sealed record MainSession(
    int Pid,
    DateTime StartedUtc,
    string Pipe,
    string Executable);

public static class MainSessionDiscovery
{
    public const string MainProcessName = "MEP RalviNo";

    public static string MainPipe => "MEPX.Main." + BridgePaths.SessionKey;

    private static string RecordPath => Path.Combine(BridgePaths.Root, "main-session.json");

    public static void Register()
    {
        using Process process = Process.GetCurrentProcess();
        BridgePaths.Write(RecordPath, new MainSession(
            process.Id,
            process.StartTime.ToUniversalTime(),
            MainPipe,
            Environment.ProcessPath ?? ""));
    }

    /// <summary>
    /// These exception types mean the process is gone or cannot be inspected; any other exception
    /// still propagates.
    /// </summary>
    private static bool UnavailableProcess(Exception error)
    {
        return error is ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception;
    }

    public static bool IsAlive(MainSession session)
    {
        try
        {
            using Process process = Process.GetProcessById(session.Pid);
            // Start times must agree within one second, so a reused pid now held by a newer
            // process with the same name is rejected.
            return process.ProcessName == MainProcessName &&
                !process.HasExited &&
                Math.Abs(process.StartTime.ToUniversalTime().Subtract(session.StartedUtc).TotalSeconds) < 1;
        }
        catch (Exception error) when (UnavailableProcess(error))
        {
            return false;
        }
    }

    public static MainSession? Find(string? previousPipe = null)
    {
        MainSession? recorded = null;
        // An IO or JSON failure while reading the record is swallowed, so the search falls through
        // to the next strategy.
        try { recorded = BridgePaths.Read<MainSession>(RecordPath); }
        catch (Exception error) when (error is IOException or JsonException) { }
        // The recorded pipe must be the plain session pipe or that pipe suffixed with the recorded
        // pid, e.g. MainPipe + ".4120" for pid 4120.
        if (recorded is not null &&
            (recorded.Pipe == MainPipe || recorded.Pipe == MainPipe + "." + recorded.Pid) &&
            IsAlive(recorded))
            return recorded;

        // For a pipe ending ".4120" the last dot segment gives pid 4120; unlike IsAlive, no
        // start-time check is made here.
        if (previousPipe is not null &&
            int.TryParse(previousPipe.Split('.').LastOrDefault(), out int previousPid))
        {
            try
            {
                using Process process = Process.GetProcessById(previousPid);
                if (process.ProcessName == MainProcessName && !process.HasExited)
                    return new MainSession(process.Id, process.StartTime.ToUniversalTime(),
                        previousPipe, process.MainModule?.FileName ?? "");
            }
            catch (Exception error) when (UnavailableProcess(error)) { }
        }

        // Isolated sessions rely only on the record or the previous pipe and never scan processes
        // by name.
        if (BridgePaths.IsIsolatedSession)
            return null;

        foreach (Process process in Process.GetProcessesByName(MainProcessName))
        {
            using (process)
            {
                try
                {
                    // Skipping this process's own id keeps a main instance from finding itself.
                    if (process.Id != Environment.ProcessId &&
                        process.SessionId == Process.GetCurrentProcess().SessionId &&
                        !process.HasExited)
                        return new MainSession(
                            process.Id,
                            process.StartTime.ToUniversalTime(),
                            "MEPX.Main." + BridgePaths.SessionKey + "." + process.Id,
                            process.MainModule?.FileName ?? "");
                }
                catch (Exception error) when (UnavailableProcess(error)) { }
            }
        }
        return null;
    }
}
