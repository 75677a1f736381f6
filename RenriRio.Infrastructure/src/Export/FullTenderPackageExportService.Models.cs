namespace RenriRio.Infrastructure.Export;

/// <summary>Everything derived from <see cref="TenderPackageExportOptions"/> in one place.</summary>
public sealed record FullTenderPackageResult(
    string PackageFolder,
    string BreakdownWorkbook,
    string ProjectInformationWorkbook,
    int CopiedSourceFiles,
    int LinkedBoqRows,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Every Breakdown workbook written into <see cref="BreakdownFolder"/> —
    /// usually one, but a package with more than ~1,000 BOQ quantity lines
    /// spreads the BILLs across several workbooks (`Breakdown_NN.xlsx`), and
    /// defined-name validation must cover all of them.
    /// </summary>
    public IReadOnlyList<string> BreakdownWorkbooks { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Everything the numeric-chain validators need from the main package
    /// pass: which sheets exist with what headers, and what the content
    /// decided (auto-added Manhour Qty columns, ...). Threaded straight into
    /// <see cref="FullProjectTenderPackageService.Process"/>.
    /// </summary>
    public ExportValidationContext ValidationContext { get; init; }

    /// <summary>
    /// Canonical output workbook file name (`Breakdown.xlsx`,
    /// `ProjectInformation.xlsx`, the per-BILL `BILL_*.xlsx`,
    /// `aboveground-wastage-report.xlsx`, ...) → what actually fills it, for
    /// the tender chain validator's upstream-cycle evidence. Empty when the
    /// package couldn't be built.
    /// </summary>
    public IReadOnlyDictionary<string, string> OutputSources { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// File name → cells each LinkedExcel quantity formula actually links
    /// through, accumulated across every workbook this package pass wrote.
    /// Threaded into <see cref="FullProjectTenderPackageService.Process"/> so the
    /// chain validator can verify the formula targets instead of just mirroring
    /// the model's own graph.
    /// </summary>
    public IReadOnlyDictionary<string, List<LinkedExportCell>> OutputCells { get; init; }
        = new Dictionary<string, List<LinkedExportCell>>();
}
