/*
 * Reserves a pair of output paths, a Breakdown workbook and its Pricing Basis sibling, by holding
 * an exclusive lock file next to each one. Reserve walks through numbered candidate names and
 * locks the workbook name. It then locks either the default basis name or a basis name derived
 * from the workbook, and hands both locks to the returned instance. The caller keeps that instance
 * while writing and disposes it afterwards, which closes the lock streams and deletes their files.
 */
namespace RenriRio.Infrastructure.Export;

/// <summary>Reserves sibling names without exposing a temporary race window between checking and writing.</summary>
internal sealed class BreakdownExportDestination : IDisposable
{
    /// <summary>
    /// Stays open for the instance's lifetime, and DeleteOnClose removes the lock file when it is
    /// disposed.
    /// </summary>
    private readonly FileStream workbookLock;
    private readonly FileStream basisLock;

    public string Workbook { get; }
    public string Basis { get; }

    private BreakdownExportDestination(string workbook, string basis, FileStream workbookLock, FileStream basisLock)
    {
        Workbook = workbook;
        Basis = basis;
        this.workbookLock = workbookLock;
        this.basisLock = basisLock;
    }

    public static BreakdownExportDestination Reserve(string requested, string basisFileName = "Pricing Basis.xlsx")
    {
        // Resolving to a full path yields a directory even for a bare name such as "Out.xlsx".
        var path = Path.GetFullPath(requested);
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
        // A value such as "sub\Basis.xlsx" is rejected because GetFileName reduces it to
        // "Basis.xlsx".
        if (Path.GetFileName(basisFileName) != basisFileName)
            throw new ArgumentException("Pricing basis name must be a sibling filename.");
        if (Path.GetFileName(path).Equals(basisFileName, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a Breakdown name other than " + basisFileName + ".");
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var index = 0; index < 10000; index++)
        {
            // Index 0 tries the requested name, and later indexes try names such as "Report
            // (1).xlsx" and "Report (2).xlsx".
            var candidate = index == 0
                ? path
                : Path.Combine(directory, $"{stem} ({index}){extension}");
            if (File.Exists(candidate) || Directory.Exists(candidate)) continue;
            var lockedWorkbook = TryLock(candidate);
            if (lockedWorkbook is null) continue;
            FileStream? lockedBasis = null;
            try
            {
                // The check is repeated after locking because the file may have appeared between
                // the first check and the lock.
                if (File.Exists(candidate)) continue;

                var candidateBasis = Path.Combine(directory, basisFileName);
                if (!File.Exists(candidateBasis) && !Directory.Exists(candidateBasis))
                    lockedBasis = TryLock(candidateBasis);
                // The fallback ties the basis to this candidate, for example "Report (1) - Pricing
                // Basis.xlsx".
                if (lockedBasis is null)
                {
                    // A busy/inaccessible default must never let a workbook touch a user-owned basis.
                    candidateBasis = Path.Combine(directory,
                        Path.GetFileNameWithoutExtension(candidate) + " - Pricing Basis.xlsx");
                    if (File.Exists(candidateBasis) || Directory.Exists(candidateBasis)) continue;
                    lockedBasis = TryLock(candidateBasis);
                    if (lockedBasis is null) continue;
                }
                if (File.Exists(candidateBasis)) continue;

                var destination = new BreakdownExportDestination(candidate, candidateBasis, lockedWorkbook, lockedBasis);
                // Nulling the locals hands ownership to the instance, so the finally block leaves
                // these locks open.
                lockedWorkbook = null;
                lockedBasis = null;
                return destination;
            }
            finally { lockedWorkbook?.Dispose(); lockedBasis?.Dispose(); }
        }
        throw new IOException("No unused export filename is available within 10,000 suffixes.");
    }

    private static FileStream? TryLock(string path)
    {
        // The lock sits on a side file, so the target path itself stays free for the writer.
        var lockPath = path + ".mepx-export-lock";
        try
        {
            return new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) when (File.Exists(lockPath))
        {
            return null;
        }
    }

    public void Dispose()
    {
        basisLock.Dispose();
        workbookLock.Dispose();
    }
}
