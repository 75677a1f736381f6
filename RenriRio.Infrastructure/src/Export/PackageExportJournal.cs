/*
 * Mutable state for one package export job, starting with a fresh job id and "Preparing" status,
 * and holding staging and final folders, breakdown results, per-file receipts, BOQ results and
 * pending items.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal sealed class PackageExportJournal
{
    public Guid JobId { get; set; } = Guid.NewGuid();
    public string SourceSignature { get; set; } = "";
    public string StagingFolder { get; set; } = "";
    public string FinalFolder { get; set; } = "";
    public string Status { get; set; } = "Preparing";
    public string Failure { get; set; } = "";
    public BreakdownExportResult? Breakdown { get; set; }
    /// <summary>
    /// Scope keys, and the file and BOQ keys below, match case-insensitively, so names that differ
    /// only in letter case share one entry.
    /// </summary>
    public Dictionary<string, BreakdownExportResult> ScopeBreakdowns { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public ProjectDocumentResolution? Resolution { get; set; }
    public Guid BoqGeneration { get; set; }
    public Dictionary<string, ExportFileReceipt> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ExternalBoqExportResult> Boqs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int StandardVolumeCapacity { get; set; }
    public List<string> Pending { get; set; } = new();
    public FullTenderPackageResult? Result { get; set; }
}
