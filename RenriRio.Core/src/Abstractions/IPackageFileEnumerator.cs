using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

/// <summary>
/// Streams package files under a root folder; the Last* counters and default members describe only
/// the most recent completed scan.
/// </summary>
public interface IPackageFileEnumerator
{
    IAsyncEnumerable<PackageFileCandidate> EnumerateAsync(
        string rootFolder,
        PackageScanOptions options,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// These counts are overwritten by each scan, so read them after enumeration finishes, not
    /// while it runs.
    /// </summary>
    int LastFoldersScanned { get; }
    int LastExcelFilesFound { get; }

    /// <summary>
    /// Non-Excel context files discovered during the most recent scan. The default keeps
    /// older tests doubles and implementations source-compatible.
    /// </summary>
    IReadOnlyList<PackageFileCandidate> ContextFiles => [];

    /// <summary>
    /// Data-quality warnings discovered during the most recent scan, for example invalid characters
    /// in folder names or durable cost material where a project vocabulary was expected.
    /// </summary>
    IReadOnlyList<string> Warnings => [];

    /// <summary>
    /// The number of additional repository files deliberately not persisted in this scan.
    /// </summary>
    int ContextFilesOmitted => 0;
}
