using System.Runtime.InteropServices;
using System.Text;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Paths handed to spreadsheet automation. The automation opens files by path and stores linked
/// workbooks by the path it was given, so a path longer than it accepts, or with characters outside
/// ASCII, is handed over as the Windows short (8.3) alias of the same file. Map returns the path to
/// use; the alias names the very same file, so saving through it updates the original.
/// </summary>
internal sealed class ExcelComPathScope : IDisposable
{
    const int AutomationPathLimit = 218;
    readonly Dictionary<string, string> mapped = new(StringComparer.OrdinalIgnoreCase);

    public static ExcelComPathScope Create(IEnumerable<string> paths, CancellationToken token)
    {
        var scope = new ExcelComPathScope();
        foreach (string path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(path)) throw new FileNotFoundException("A workbook for spreadsheet automation is missing.", path);
            string usable = path.Length < AutomationPathLimit && path.All(char.IsAscii) ? path : ShortPath(path);
            if (usable.Length >= AutomationPathLimit || !usable.All(char.IsAscii))
                throw new IOException("Spreadsheet automation cannot open this path; move the project to a shorter folder path: " + path);
            scope.mapped[path] = usable;
        }
        return scope;
    }

    public string Map(string path) => mapped.TryGetValue(Path.GetFullPath(path), out var usable)
        ? usable : throw new InvalidOperationException("The path was not prepared for spreadsheet automation: " + path);

    static string ShortPath(string path)
    {
        if (!OperatingSystem.IsWindows()) return path;
        var buffer = new StringBuilder(1024);
        uint length = GetShortPathNameW(path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : @"\\?\" + path, buffer, (uint)buffer.Capacity);
        string result = length == 0 || length >= buffer.Capacity ? path : buffer.ToString();
        return result.StartsWith(@"\\?\", StringComparison.Ordinal) ? result[4..] : result;
    }

    public void Dispose() => mapped.Clear();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint bufferLength);
}
