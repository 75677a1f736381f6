using System.IO;
using System.Text.Json;

namespace RenriRio.Wpf.Authentication;

/// <summary>
/// Appends one line per startup stage to the sandbox log, holding only the stage, an HTTP status
/// and a public reason code. A failing log write never affects the caller.
/// </summary>
public static class SandboxStartupDiagnostics
{
    private static readonly object Gate = new();

    public static void Record(string stage, int? status = null, string? reasonCode = null)
    {
        try
        {
            var logs = Path.Combine(SandboxDesktopConfiguration.RuntimeRoot, "Logs");
            lock (Gate)
            {
                Directory.CreateDirectory(logs);
                File.AppendAllText(Path.Combine(logs, "startup-diagnostics.v1.jsonl"),
                    JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, stage, status, reasonCode }) + Environment.NewLine);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
