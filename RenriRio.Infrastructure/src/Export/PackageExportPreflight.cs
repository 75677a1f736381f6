/*
 * Checks, before any export work, that a project and destination can produce a package, stopping
 * at the first problem with a PackagePreflightException that carries a detail and a recovery hint.
 * Validate checks identity, destination, package editing rules and source paths, then opens every
 * source workbook and linked file and rejects output path collisions. Last, it probes the
 * destination for write access and for free space, measured against the bytes summed while opening
 * files.
 */
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Derives from IOException, so callers catching IOException also see preflight failures; the
/// detail becomes Message and the recovery hint is kept separately.
/// </summary>
public sealed class PackagePreflightException : IOException
{
    public PackagePreflightException(string detail, string recovery) : base(detail) => Recovery = recovery;
    public string Recovery { get; }
    /// <summary>
    /// With arabic set, returns a fixed Arabic text around Message and leaves out Recovery;
    /// otherwise returns Message, Recovery and a note that original files were not modified.
    /// </summary>
    public string Description(bool arabic) => arabic
        ? "تعذر تجهيز حزمة التصدير بأمان. راجع الملف أو المسار الموضح أدناه، ثم أعد المحاولة.\n" + Message + "\nلم يتم تعديل أي من ملفات المشروع الأصلية."
        : Message + "\n" + Recovery + "\nNo original project files have been modified.";
}

public static class PackageExportPreflight
{
    public static void Validate(ProjectState state, string destination, CancellationToken token = default, Func<string, long?>? availableBytes = null)
    {
        token.ThrowIfCancellationRequested();
        ProjectExportIdentity.Validate(state);
        if (!Path.IsPathFullyQualified(destination) || !Directory.Exists(destination))
            throw new PackagePreflightException("Export destination is unavailable: " + destination, "Choose an existing writable destination.");
        try { ExportPackageEditing.Validate(state.ExportPackage); }
        catch (InvalidOperationException ex) { throw new PackagePreflightException(ex.Message, "Review duplicate names and source folders in Export Package, then retry."); }
        string[] sources;
        try { sources = ExportSourceInventory.Paths(state); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        { throw new PackagePreflightException("Invalid source path: " + ex.Message, "Review source associations and relink the affected workbook, then retry."); }
        IEnumerable<SourceOccurrence> classifiedBoqSources = state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(item => item.SourceOccurrences);
        IEnumerable<SourceOccurrence> qsBoqSources = state.QuantitySurvey?.Packages.SelectMany(
            package => package.Rows).SelectMany(row => row.Sources) ?? Array.Empty<SourceOccurrence>();
        // Worksheet references from classified mechanical and electrical items and from
        // quantity-survey rows are grouped by full path, ignoring occurrences without a source
        // file.
        var boqSourcesByPath = classifiedBoqSources.Concat(qsBoqSources).Where(source => !string.IsNullOrWhiteSpace(source.SourceFile))
            .ToLookup(source => Path.GetFullPath(source.SourceFile), StringComparer.OrdinalIgnoreCase);
        // Workbooks to open are the inventory paths plus every path referenced by an occurrence,
        // deduplicated case-insensitively.
        string[] expectedBoqPaths = sources.Concat(boqSourcesByPath.Select(group => group.Key)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var candidateByPath = state.Candidates.GroupBy(c => c.File.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var boqOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Uses the first existing folder among the original root, the current root and the latest
        // import batch that is not undone; if none exists, the original root is still used.
        string projectRoot = new[]
            { state.OriginalProjectRoot, state.RootFolder, state.ImportBatches.LastOrDefault(batch => !batch.Undone)?.RootFolder }
            .FirstOrDefault(Directory.Exists) ?? state.OriginalProjectRoot;
        long requiredBytes = 0;
        foreach (string path in expectedBoqPaths)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Checked addition throws OverflowException instead of wrapping to a negative
                    // total.
                    requiredBytes = checked(requiredBytes + stream.Length);
                    if (stream.Length == 0) throw new InvalidDataException("Empty workbook.");
                    string extension = Path.GetExtension(path);
                    if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xlsm", StringComparison.OrdinalIgnoreCase))
                    {
                        // leaveOpen is true because the outer using owns and disposes the file
                        // stream.
                        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
                        using var workbookDocument = archive.GetEntry("xl/workbook.xml")?.Open() ?? throw new InvalidDataException("Workbook structure is missing.");
                        var workbook = System.Xml.Linq.XDocument.Load(workbookDocument);
                        var sheets = workbook.Descendants().Where(element => element.Name.LocalName == "sheet")
                            .Select(element => (string?)element.Attribute("name"))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Indexing the lookup with a path that has no occurrences yields an empty
                        // sequence, so such workbooks pass without sheet checks; blank sheet names
                        // are skipped too.
                        foreach (SourceOccurrence source in boqSourcesByPath[path])
                            if (!string.IsNullOrWhiteSpace(source.SourceSheet) && !sheets.Contains(source.SourceSheet))
                                throw new InvalidDataException("Referenced worksheet is missing: " + source.SourceSheet);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
            { throw new PackagePreflightException("Source workbook is missing, locked, unreadable or damaged: " + path + " — " + ex.Message, "Restore or relink the original source, or close the application locking it, then retry."); }
        }
        // Only linked files count here: excluded, generated and folder entries, and entries
        // without a source path, are skipped.
        foreach (var entry in state.ExportPackage.Entries.Where(entry => !entry.Excluded && !entry.Generated && !entry.Folder && !string.IsNullOrWhiteSpace(entry.SourcePath)))
        {
            token.ThrowIfCancellationRequested();
            try { using var stream = new FileStream(entry.SourcePath!, FileMode.Open, FileAccess.Read, FileShare.Read); requiredBytes = checked(requiredBytes + stream.Length); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { throw new PackagePreflightException("Linked package file is unavailable: " + entry.SourcePath + " — " + ex.Message, "Restore the linked file or remove its package entry, then retry."); }
        }
        foreach (string path in sources)
        {
            token.ThrowIfCancellationRequested();
            // Each source maps to an output relative path, using the matching candidate's relative
            // path when one exists and an empty string otherwise.
            string relative = SourcePreservingBoqLinker.ResolveBoqRelativePath(path, candidateByPath.GetValueOrDefault(path)?.File.RelativePath ?? "", projectRoot, true);
            if (!boqOutputPaths.Add(relative))
                throw new PackagePreflightException("Two source workbooks resolve to the same output path: " + relative, "Review source associations and output paths; no file has been overwritten.");
        }
        // Space failures thrown inside pass through unchanged, while IO and access errors from the
        // probe are rewrapped as a write failure.
        try
        {
            // The random name keeps the probe from clashing with existing files, since CreateNew
            // fails if the file is present.
            string proof = Path.Combine(destination, ".mepx-preflight-" + Guid.NewGuid().ToString("N"));
            // Writing and flushing one byte proves write access; DeleteOnClose removes the probe
            // on dispose, and the space check runs while it is still open.
            using (var _ = new FileStream(proof, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { _.WriteByte(0); _.Flush();
            long? available = (availableBytes ?? Available)(destination);
            // Requires twice the source bytes plus 8 MiB; for 100,000,000 bytes of sources,
            // 208,388,608 bytes must be free.
            if (available is { } bytes && bytes < checked(requiredBytes * 2 + 8 * 1024 * 1024))
                throw new PackagePreflightException("Insufficient free space for source copies and export staging: " + destination, "Choose a destination with more free space, then retry."); }
        }
        catch (PackagePreflightException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new PackagePreflightException("Cannot write to export destination: " + destination + " — " + ex.Message, "Choose a writable destination or restore access, then retry."); }
    }
    /// <summary>
    /// Reads the free space of the destination's drive root, returning null when the drive cannot
    /// be queried, so that the space check is skipped.
    /// </summary>
    private static long? Available(string destination)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return null; }
    }
}
