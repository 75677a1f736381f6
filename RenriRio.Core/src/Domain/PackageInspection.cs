/*
 * Records that describe a package scan: the limits a scan honours, the files it finds, and what
 * probing each workbook's sheets turned up. WorkbookProbeResult tells apart a file that cannot be
 * probed, a probe that failed, and a probe that succeeded with its sheets.
 */
namespace RenriRio.Core.Domain;

public sealed record MepRelevanceReviewSnapshot(BoqItem Item, string PolicyVersion, string Reason, DateTimeOffset ReviewedAtUtc);

/// <summary>
/// The byte default is 250 × 1024 × 1024, which is 250 MiB.
/// </summary>
public sealed record PackageScanOptions(
    int MaximumFolders = 20_000,
    int MaximumExcelFiles = 50_000,
    long MaximumFileBytes = 262_144_000L,
    int MaximumProbeRows = 120,
    int MaximumProbeColumns = 55,
    int MaximumProbeCharacters = 60_000);

public sealed record PackageFileCandidate(
    string FullPath,
    string RelativePath,
    string FileName,
    string Extension,
    long Length,
    DateTimeOffset LastWriteTimeUtc);

public sealed record WorkbookSheetProbe(
    string Name,
    bool IsVisible,
    int ApproximateRows,
    int ApproximateColumns,
    string SampleText)
{
    /// <summary>
    /// Defaults to an empty array, so a probe built without this property reads as having no
    /// evidence.
    /// </summary>
    public IReadOnlyList<string> TenderDescriptionEvidence { get; init; } = Array.Empty<string>();
}

public sealed record WorkbookProbeResult
{
    /// <summary>
    /// Every construction sets IsCompleteInspection to true; only a with-expression or initializer
    /// can lower it.
    /// </summary>
    public WorkbookProbeResult(
        bool IsSupported,
        bool Succeeded,
        IReadOnlyList<WorkbookSheetProbe> Sheets,
        string? FailureReason = null)
    {
        this.IsSupported = IsSupported;
        this.Succeeded = Succeeded;
        this.Sheets = Sheets;
        this.FailureReason = FailureReason;
        IsCompleteInspection = true;
    }

    public bool IsSupported { get; init; }
    public bool Succeeded { get; init; }
    public IReadOnlyList<WorkbookSheetProbe> Sheets { get; init; }

    public static WorkbookProbeResult Unsupported(string reason)
        => new(false, false, Array.Empty<WorkbookSheetProbe>(), reason);

    /// <summary>
    /// Unlike Unsupported, this keeps IsSupported true.
    /// </summary>
    public static WorkbookProbeResult Failed(string reason)
        => new(true, false, Array.Empty<WorkbookSheetProbe>(), reason);

    public string? FailureReason { get; init; }
    public bool IsCompleteInspection { get; init; }

    /// <summary>
    /// Yields the four constructor values but leaves out IsCompleteInspection.
    /// </summary>
    public void Deconstruct(
        out bool IsSupported,
        out bool Succeeded,
        out IReadOnlyList<WorkbookSheetProbe> Sheets,
        out string? FailureReason)
    {
        IsSupported = this.IsSupported;
        Succeeded = this.Succeeded;
        Sheets = this.Sheets;
        FailureReason = this.FailureReason;
    }
}
