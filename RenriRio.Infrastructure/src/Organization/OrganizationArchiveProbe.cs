/*
 * Lists entry names in an archive without extracting anything, by running tar.exe from the system
 * directory with -tf, and returns up to 160 names joined by newlines. The child process is bound
 * to the caller's token plus an eight-second limit. It is killed once enough names are read or
 * when the method leaves early.
 */
using System.Diagnostics;

namespace RenriRio.Infrastructure.Organization;

internal static class OrganizationArchiveProbe
{
    /// <summary>Reads only archive names using the local operating system and no archive extraction.</summary>
    public static async Task<string> ListAsync(string path, CancellationToken token)
    {
        string tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
        if (!File.Exists(tar)) throw new NotSupportedException("Local archive listing is unavailable.");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        using Process process = new()
        {
            StartInfo = new ProcessStartInfo(tar)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
        };
        process.StartInfo.ArgumentList.Add("-tf");
        process.StartInfo.ArgumentList.Add(path);
        process.Start();
        Task<string> errors = process.StandardError.ReadToEndAsync(timeout.Token);
        List<string> lines = [];
        try
        {
            // Reads at most 160 lines and cuts each to 500 characters, so a huge listing cannot
            // make the result grow without bound.
            while (lines.Count < 160 && await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                lines.Add(line.Length > 500 ? line[..500] : line);
            if (!process.HasExited && lines.Count == 160) process.Kill();
            await process.WaitForExitAsync(timeout.Token);
            // Killing the process at the cap gives a nonzero exit code, so failure is reported
            // only when the listing ended short of 160 names.
            if (process.ExitCode != 0 && lines.Count < 160) throw new InvalidDataException("Archive could not be listed locally: " + await errors);
            return string.Join('\n', lines);
        }
        finally
        {
            if (!process.HasExited) process.Kill();
        }
    }
}
