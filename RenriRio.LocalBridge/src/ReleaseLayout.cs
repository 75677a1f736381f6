/*
 * Finds the folder of the running executable and builds paths to executables beside it.
 * SiblingExecutable relies on ApplicationDirectory and compares its result against the folder of
 * the path it builds.
 */
namespace RenriRio.LocalBridge;

/// <summary>
/// Resolves release companions beside the process that actually started.
/// </summary>
public static class ReleaseLayout
{
    public static string ApplicationDirectory(
        string? processPath = null,
        string? fallbackBaseDirectory = null)
    {
        // The processPath argument wins over Environment.ProcessPath. A relative path throws
        // rather than being resolved against the current directory.
        var path = string.IsNullOrWhiteSpace(processPath)
            ? Environment.ProcessPath
            : processPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            if (!Path.IsPathFullyQualified(path))
                throw new InvalidDataException(
                    "The application executable path must be absolute.");
            var fromProcess = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrWhiteSpace(fromProcess)) return fromProcess;
        }

        var fallback = string.IsNullOrWhiteSpace(fallbackBaseDirectory)
            ? AppContext.BaseDirectory
            : fallbackBaseDirectory;
        if (!Path.IsPathFullyQualified(fallback))
            throw new InvalidDataException(
                "The application base directory must be absolute.");
        // Trailing separators are trimmed so both branches return the same form: "C:\App\" becomes
        // "C:\App", matching what GetDirectoryName gives. SiblingExecutable depends on this match.
        return Path.GetFullPath(fallback)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public static string SiblingExecutable(
        string executableName,
        string? processPath = null,
        string? fallbackBaseDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableName);
        // Only a bare name such as "Tool.exe" passes. "..\Tool.exe" fails because GetFileName
        // returns just "Tool.exe".
        if (!string.Equals(
                Path.GetFileName(executableName),
                executableName,
                StringComparison.Ordinal)
            || !string.Equals(
                Path.GetExtension(executableName),
                ".exe",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "A sibling executable must be a simple .exe file name.");
        var directory = ApplicationDirectory(processPath, fallbackBaseDirectory);
        var executable = Path.GetFullPath(Path.Combine(directory, executableName));
        // Second guard: the resolved file's parent must equal the folder, ignoring case. For
        // example, "C:\App" with "Tool.exe" gives "C:\App\Tool.exe", whose parent is "C:\App".
        if (!string.Equals(
                Path.GetDirectoryName(executable),
                directory,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The companion executable must remain inside the release directory.");
        return executable;
    }
}
