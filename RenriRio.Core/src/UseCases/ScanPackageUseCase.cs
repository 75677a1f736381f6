/*
 * Scans a package folder: each enumerated file is probed as a workbook, added to a tender summary,
 * classified by MEP discipline and recorded as a candidate. Progress is reported three times per
 * file using the enumerator's running folder and Excel counts. After the loop, the result reads
 * the enumerator's counts, warnings and context files, so those reflect the enumeration that just
 * ran. A cancelled scan still produces and saves a partial result flagged as cancelled. Any other
 * failure propagates before anything is saved.
 */
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Coordinates enumeration, workbook probing, discipline classification, and
/// durable inspection-result persistence. It never mutates user files.</summary>
public sealed class ScanPackageUseCase
{
    private readonly IPackageFileEnumerator _fileEnumerator;
    private readonly IWorkbookProbeService _workbookProbe;
    private readonly IProjectRepository _projectRepository;
    private readonly BoqClassificationEngine _classificationEngine;
    private readonly ProjectNameDetector _projectNameDetector;

    public ScanPackageUseCase(IPackageFileEnumerator fileEnumerator,
        IWorkbookProbeService workbookProbe, IProjectRepository projectRepository,
        BoqClassificationEngine classificationEngine, ProjectNameDetector projectNameDetector)
    {
        _fileEnumerator = fileEnumerator;
        _workbookProbe = workbookProbe;
        _projectRepository = projectRepository;
        _classificationEngine = classificationEngine;
        _projectNameDetector = projectNameDetector;
    }

    public async Task<PackageScanResult> ExecuteAsync(PackageScanRequest request,
        IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The folder is validated before any enumeration or project-name detection starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.RootFolder);
        if (!Directory.Exists(request.RootFolder)) throw new DirectoryNotFoundException("Package folder was not found: " + request.RootFolder);
        // These are the fallback limits, used only when the request supplies no options.
        var options = request.Options ?? new PackageScanOptions(20_000, 50_000, 250L * 1024 * 1024, 120, 55, 60_000);
        // This single scan id is stamped on every candidate and on the result, which ties them
        // together in the repository.
        var scanId = Guid.NewGuid();
        var started = DateTimeOffset.UtcNow;
        var projectName = _projectNameDetector.Detect(request.RootFolder);
        var candidates = new List<ScannedBoqCandidate>();
        var filesProbed = 0; var accepted = 0; var review = 0; var cancelled = false;
        var tenderSummary = new TenderSummaryBuilder();
        // Only cancellation caused by the caller's token is swallowed. Any other
        // OperationCanceledException or exception skips the save below.
        try
        {
            await foreach (var file in _fileEnumerator.EnumerateAsync(request.RootFolder, options, progress, cancellationToken))
            {
                // Checks cancellation between files, so a file already being probed finishes or
                // fails on its own.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new ScanProgress("Workbook inspection", file.RelativePath, _fileEnumerator.LastFoldersScanned, _fileEnumerator.LastExcelFilesFound, filesProbed, accepted, review, "Inspecting " + file.FileName, DisciplineTheme.Neutral));
                var probe = await _workbookProbe.ProbeAsync(file, options, cancellationToken);
                tenderSummary.Add(file, probe);
                filesProbed++;
                progress?.Report(new ScanProgress("Discipline classification", file.RelativePath, _fileEnumerator.LastFoldersScanned, _fileEnumerator.LastExcelFilesFound, filesProbed, accepted, review, "Classifying MEP discipline for " + file.FileName, DisciplineTheme.Neutral));
                BoqClassificationResult classification;
                using (PipelineTiming.Measure("Mechanical/Electrical classification")) classification = _classificationEngine.Classify(file, probe, request.PackageMode);
                // Accepted counts as accepted; NeedsReview and Unsupported count as review. Any
                // other decision is counted in neither tally.
                if (classification.Decision == CandidateDecision.Accepted) accepted++; else if (classification.Decision is CandidateDecision.NeedsReview or CandidateDecision.Unsupported) review++;
                candidates.Add(new ScannedBoqCandidate(Guid.NewGuid(), scanId, file, classification, DateTimeOffset.UtcNow));
                progress?.Report(new ScanProgress("Classification", file.RelativePath, _fileEnumerator.LastFoldersScanned, _fileEnumerator.LastExcelFilesFound, filesProbed, accepted, review, $"{file.FileName}: {classification.Discipline} — {classification.Decision}", classification.VisualTheme));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { cancelled = true; }
        // The end time is taken here, after the loop, and the root folder is stored as a full
        // path.
        var result = new PackageScanResult(scanId, projectName, Path.GetFullPath(request.RootFolder), request.PackageMode, started, DateTimeOffset.UtcNow, _fileEnumerator.LastFoldersScanned, _fileEnumerator.LastExcelFilesFound, cancelled, candidates)
        {
            DiscoveryWarnings = _fileEnumerator.Warnings.ToArray(),
            ContextFiles = _fileEnumerator.ContextFiles.ToArray(),
            ContextFilesOmitted = _fileEnumerator.ContextFilesOmitted,
            TenderSummary = tenderSummary.Build()
        };
        // Uses CancellationToken.None so that a scan stopped by cancellation is still persisted
        // rather than aborted by the same cancelled token.
        await _projectRepository.SaveScanAsync(result, CancellationToken.None);
        return result;
    }
}
