/*
 * Coordinates one installation across processes. A receipt in an environment variable names an
 * event that the started process can open. A lock file beside the install root gives one process
 * exclusive access. A marker file inside the root reports an installation that has not finished.
 */
using System.IO;
using System.Linq;
using System.Threading;

namespace RenriRio.Updates;

public static class UpdateRecovery
{
    public const string PendingFileName = "MEP RalviNo.update-pending.json";
    public const string StartupProbeVariable = "MEPX_UPDATE_LAUNCH_RECEIPT";
    public static string StartupEvent(Guid probe) => $"Local\\MEP-RalviNo-UpdateReady-{probe:N}";

    /// <summary>Reads a per-process receipt and removes it from the environment.</summary>
    public static EventWaitHandle? TakeStartupReceipt()
    {
        var text = Environment.GetEnvironmentVariable(StartupProbeVariable);
        // The variable is cleared before parsing, even when it is missing or malformed, so
        // processes started later do not inherit the receipt.
        Environment.SetEnvironmentVariable(StartupProbeVariable, null);
        // Returns null when the text is not 32 hex digits in "N" format or when no event with that
        // name exists.
        return Guid.TryParseExact(text, "N", out var probe) && EventWaitHandle.TryOpenExisting(StartupEvent(probe), out var wait) ? wait : null;
    }

    /// <summary>Cross-process exclusive lock for one installation.</summary>
    public static FileStream AcquireInstallationLock(string installRoot)
    {
        // The trailing separator is trimmed, so "C:\App\" and "C:\App" both map to
        // "C:\App.install-lock", a sibling of the root rather than a file inside it.
        var normalized = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
        var path = normalized + ".install-lock";
        UpdateFiles.NoReparse(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes any second open of this file fail while the stream is held; the
        // caller owns the stream and releases the lock by disposing it.
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static bool InstallationPending(string installRoot)
    {
        var path = Path.Combine(installRoot, PendingFileName);
        UpdateFiles.NoReparse(path);
        return File.Exists(path);
    }
}
