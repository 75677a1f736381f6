/*
 * Defines the records and mutable classes that carry extraction results, export package contents,
 * import checkpoints and a captured quantity-survey workspace. QuantitySurveyWorkspace.Capture
 * copies a ProjectState's references into a workspace and computes its packages, while SourceState
 * rebuilds a ProjectState from a workspace. List properties are assigned by reference in both
 * directions, so the workspace and the project state share the same list instances rather than
 * copies.
 */
namespace RenriRio.Core.Domain;

public sealed record MepCoverageAudit(IReadOnlyList<MepCoverageRowAudit> Rows)
{
    /// <summary>
    /// Each count enumerates Rows again; for rows with dispositions ExistingDetector,
    /// ExistingDetector and Rejected, ExistingDetectorCount is 2, RejectedCount is 1 and the other
    /// two are 0.
    /// </summary>
    public int ExistingDetectorCount => Rows.Count(row => row.Disposition == MepCoverageDisposition.ExistingDetector);
    public int RecoveredByFallbackCount => Rows.Count(row => row.Disposition == MepCoverageDisposition.RecoveredByFallback);
    public int RejectedCount => Rows.Count(row => row.Disposition == MepCoverageDisposition.Rejected);
    public int HiddenExcludedCount => Rows.Count(row => row.Disposition == MepCoverageDisposition.HiddenExcluded);
}
/// <summary>
/// The trailing parameters default to zero or null, so callers that only know items, headers,
/// skipped rows and warnings can leave the audit and review data unset.
/// </summary>
public sealed record ExtractionResult(
    IReadOnlyList<BoqItem> Items,
    int HeadersDetected,
    int SkippedRows,
    IReadOnlyList<string> Warnings,
    int ProcessedCandidateRows = 0,
    int SourceItemsDetected = 0,
    int RejectedNonItems = 0,
    IReadOnlyList<UnclassifiedSourceItem>? NeedsReviewItems = null,
    MepCoverageAudit? CoverageAudit = null,
    BoqCompleteCaptureAudit? CompleteCapture = null);

public sealed class ExportPackageWorkspace
{
    public long Revision { get; set; }
    public List<PackageContentEntry> Entries { get; set; } = [];
}

public sealed class PackageContentEntry
{
    /// <summary>
    /// A new Guid is generated for each constructed entry unless an assigned value replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = "";
    public int Category { get; set; }
    public bool Folder { get; set; }
    public bool Generated { get; set; }
    public string SourcePath { get; set; } = "";
    public bool Excluded { get; set; }
    public bool Customized { get; set; }
    public string OriginKey { get; set; } = "";
    public string OriginalRelativePath { get; set; } = "";
}

public sealed class ImportContributionCheckpoint
{
    public Guid BatchId { get; set; }
    public List<string> Sources { get; set; } = [];
    public List<BoqItem> Items { get; set; } = [];
    public List<UnclassifiedSourceItem> Review { get; set; } = [];
    public List<UnclassifiedSourceItem> EligibilityReview { get; set; } = [];
    public List<ScannedBoqCandidate> Candidates { get; set; } = [];
    public UseCases.ConfirmedTenderContext? PreviousTenderContext { get; set; }
    public UseCases.ImportUnderstandingMetrics? PreviousUnderstanding { get; set; }
    public List<string>? CatalogPaths { get; set; }
    public List<UseCases.SourceImportSemanticEvidence>? PreviousEvidence { get; set; }
}

public sealed class QuantitySurveyWorkspace
{
    public Guid? SourceProjectId { get; set; }
    public Guid GenerationId { get; set; }
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public ImportWorkflowMode Mode { get; set; }
    public bool LegacySharedSnapshot { get; set; }
    public string ProjectName { get; set; } = "";
    public string RootFolder { get; set; } = "";
    public string RelevancePolicyVersion { get; set; } = "";
    public List<MepRelevanceReviewSnapshot> MepRelevanceReview { get; set; } = [];
    public List<BoqItem> MechanicalSources { get; set; } = [];
    public List<BoqItem> ElectricalSources { get; set; } = [];
    public List<ScannedBoqCandidate> Candidates { get; set; } = [];
    public List<SourcePartition> SourcePartitions { get; set; } = [];
    public List<UnclassifiedSourceItem> ReviewItems { get; set; } = [];
    public List<UseCases.SourceImportSemanticEvidence> SemanticEvidence { get; set; } = [];
    public List<ImportAuditReport> ImportAudits { get; set; } = [];
    public List<ImportContributionCheckpoint> ContributionCheckpoints { get; set; } = [];
    public List<ImportBatch> ImportBatches { get; set; } = [];
    public List<UseCases.QuantitySurveyPackage> Packages { get; set; } = [];

    /// <summary>
    /// The owner supplies only the pricing currency; every other value comes from this workspace.
    /// OriginalProjectRoot is set to the same RootFolder. Packages, GenerationId, Mode and
    /// RelevancePolicyVersion are not carried into the returned state.
    /// </summary>
    public ProjectState SourceState(ProjectState owner)
    {
        return new ProjectState
        {
            ProjectId = SourceProjectId ?? Guid.Empty,
            ProjectName = ProjectName,
            RootFolder = RootFolder,
            OriginalProjectRoot = RootFolder,
            PricingCurrency = owner.PricingCurrency,
            MechanicalItems = MechanicalSources,
            ElectricalItems = ElectricalSources,
            Candidates = Candidates,
            SourcePartitions = SourcePartitions,
            UnclassifiedItems = ReviewItems,
            ImportContextEvidence = SemanticEvidence,
            ImportAudits = ImportAudits,
            ImportBatches = ImportBatches,
            ImportContributionCheckpoints = ContributionCheckpoints,
            MepRelevanceReview = MepRelevanceReview
        };
    }

    /// <summary>
    /// The returned workspace references the source's lists directly, so later edits to those lists
    /// in either object are seen by both; only Packages is a new list.
    /// </summary>
    public static QuantitySurveyWorkspace Capture(ProjectState source, ImportWorkflowMode mode, Guid jobId)
    {
        // The using declaration keeps this measurement open until Capture returns, so it covers
        // the package projection as well as the assignments.
        using var timing = Diagnostics.PipelineTiming.Measure("QS generation");
        var result = new QuantitySurveyWorkspace
        {
            SourceProjectId = source.ProjectId == Guid.Empty ? null : source.ProjectId,
            GenerationId = jobId,
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            Mode = mode,
            RelevancePolicyVersion = "priced-subject-relevance-9|arabic-recognition-1",
            MepRelevanceReview = source.MepRelevanceReview,
            ProjectName = source.ProjectName,
            RootFolder = source.RootFolder,
            MechanicalSources = source.MechanicalItems,
            ElectricalSources = source.ElectricalItems,
            Candidates = source.Candidates,
            SourcePartitions = source.SourcePartitions,
            ContributionCheckpoints = source.ImportContributionCheckpoints,
            ReviewItems = source.UnclassifiedItems,
            SemanticEvidence = source.ImportContextEvidence,
            ImportAudits = source.ImportAudits,
            ImportBatches = source.ImportBatches,
            Packages = UseCases.QuantitySurveyProjection.Create(source).ToList()
        };
        return result;
    }
}
