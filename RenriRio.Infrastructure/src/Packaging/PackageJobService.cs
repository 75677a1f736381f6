/*
 * Runs bridge jobs for a dropped source along one of two paths. The first is a direct Breakdown
 * workbook or quantity-survey export. The second is an export pipeline of metadata review, deep
 * scan and packaged export. ExecuteAsync picks the path from job.Action and job.Command. The
 * JobRecord is the shared state: each stage writes counts, rows, warnings and file paths into it
 * and persists it through BridgePaths. Later stages depend on those paths, such as ManifestPath
 * from the quick review and ProjectPath, PreparedRoot and SourceHash from the scan. Progress flows
 * through Report, which throttles updates that are not forced.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Classification;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Data;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Scanning;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.LocalBridge;
using System.Security.Cryptography;
using System.Text;

namespace RenriRio.Infrastructure.Packaging;

public sealed class PackageJobService
{
    /// <summary>
    /// Optional callback that receives the stage and detail of every report that gets past the
    /// throttle.
    /// </summary>
    private Action<string,string>? observer;
    /// <summary>
    /// Tick count of the last accepted report. It is shared by every job this instance runs, so
    /// reports from one job can throttle another.
    /// </summary>
    private long lastReport;
    public PackageJobService(Action<string,string>? progressObserver=null){observer=progressObserver;}
    /// <summary>
    /// Drops a report that is not forced when it arrives within 160 ms of the last accepted one;
    /// the job is then neither updated nor saved. For example, with an accepted report at tick
    /// 1000, a report at 1100 is dropped and one at 1170 goes through. Forced reports always apply
    /// and restart the window. The percent is clamped, so -5 becomes 0.
    /// </summary>
    private void Report(JobRecord job,string stage,string detail,int percent,bool force=false)
    {
        long now=Environment.TickCount64; if(!force&&now-lastReport<160)return;lastReport=now;
        job.Stage=stage;job.Detail=detail;job.Percent=Math.Clamp(percent,0,100);BridgePaths.Save(job);observer?.Invoke(stage,detail);
    }
    /// <summary>
    /// Dispatch rule: the breakdown-direct command with a quick-breakdown or quantity-survey action
    /// bypasses the export pipeline. Any other action that is not export throws.
    /// </summary>
    public async Task ExecuteAsync(JobRecord job,CancellationToken token)
    {
        if((job.Action is "quick-breakdown" or "quantity-survey")&&job.Command=="breakdown-direct"){await QuickBreakdownAsync(job,token);return;}
        if(job.Action!="export")throw new InvalidOperationException("Unsupported Quick Drop job type.");
        // An undo-preview command is handled as repair-export, and the rewritten command stays on
        // the job.
        if(job.Action=="export"&&job.Command=="undo-preview")job.Command="repair-export";
        // export-direct runs all three stages in one call. The destination is checked first, so a
        // missing folder fails before any source is read.
        if(job.Action=="export"&&job.Command=="export-direct")
        {
            if(!Path.IsPathFullyQualified(job.OutputParent)||!Directory.Exists(job.OutputParent))throw new DirectoryNotFoundException("Choose an available export destination first.");
            // QuickReviewAsync clears DeepReviewCompleted, so ScanAsync here always does a full
            // scan rather than its cached shortcut. Export continues only if the scan left the job
            // in Preview with the deep review marked complete.
            await QuickReviewAsync(job,token);await ScanAsync(job,token);if(job.Status!="Preview"||!job.DeepReviewCompleted)return;
            // Confirms the review automatically, because ExportAsync refuses to run without
            // ReviewConfirmed.
            token.ThrowIfCancellationRequested();job.ReviewConfirmed=true;await ExportAsync(job,token);return;
        }
        // Staged commands run one stage per call. discard removes checkpoint files through the
        // export transaction and then the extraction staging, adds their warnings, and marks the
        // job Cancelled without touching the source.
        if(job.Command=="scan")await QuickReviewAsync(job,token);
        else if(job.Command=="deep-review")await ScanAsync(job,token);
        else if(job.Command is "export" or "repair-export")await ExportAsync(job,token);
        else if(job.Command=="discard"){if(File.Exists(job.ExportCheckpoint))job.Warnings.AddRange(PackageExportTransaction.Cleanup(job.ExportCheckpoint));CleanupStaging(job);job.Status="Cancelled";job.Detail="Verified temporary files removed. Source and transaction audit retained.";}
        else throw new InvalidOperationException("Unknown package action.");
    }
    /// <summary>
    /// Builds output straight from the source workbooks without the review stages. The output must
    /// be a fully qualified .xlsx path in an existing folder and must not be one of the discovered
    /// workbooks. A quantity-survey job writes a QS export beside that path and returns early.
    /// Other jobs write a Breakdown workbook to OutputPath itself.
    /// </summary>
    private async Task QuickBreakdownAsync(JobRecord job,CancellationToken token)
    {
        // Falls back to the single Source when the Sources list is empty.
        var sources=job.Sources.Count>0?job.Sources:[job.Source];
        if(!Path.IsPathFullyQualified(job.OutputPath)||!string.Equals(Path.GetExtension(job.OutputPath),".xlsx",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Choose a complete .xlsx output path before processing.");
        var outputParent=Path.GetDirectoryName(job.OutputPath)??"";
        if(!Directory.Exists(outputParent))throw new DirectoryNotFoundException("The selected Breakdown destination is unavailable.");
        Report(job,"Reading BOQ workbooks","Inspecting the selected workbooks in a temporary session",2,true);
        var reader=new OpenXmlWorkbookProbeService();
        using(var range=OperationExecution.Range(0,75))
        {
        var discovered=await DropSourceDiscovery.ScanAsync(sources,token);
        job.Warnings.AddRange(discovered.DiscoveryWarnings);
        var root=discovered.RootFolder;var candidates=discovered.Candidates;
        // Paths are compared fully resolved and case-insensitively, so a differently cased
        // spelling of a source workbook still counts as a match.
        if(candidates.Any(candidate=>string.Equals(Path.GetFullPath(candidate.File.FullPath),Path.GetFullPath(job.OutputPath),StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("The generated output must not replace an original BOQ workbook.");
        var state=new ProjectState{RootFolder=root,OriginalProjectRoot=root,ProjectName=discovered.ProjectName};
        // The QS profile language follows the job's Arabic flag: "ar" when set, otherwise "en".
        state.QsProfile=state.QsProfile with{Language=job.Arabic?"ar":"en"};
        Report(job,"Building temporary Breakdown","Applying the production BOQ extraction and MEP discipline firewall",45,true);
        // Extraction progress maps to 45 plus at most 25. For example, 10 files probed reports 55,
        // and 40 files caps at 70. The workflow mode switches to quantity-survey-only for that
        // action.
        await new PackageImportService(reader,EmbeddedReferenceCatalog.LoadTaxonomy()).ExtractAsync(state,discovered,root,PackageMode.Batch,TenderMode.BreakdownOnly,null,true,token,progress:new DirectProgress<ScanProgress>(p=>Report(job,p.Phase,p.Message,45+Math.Min(25,p.FilesProbed),false)),workflowMode:job.Action=="quantity-survey"?ImportWorkflowMode.QuantitySurveyOnly:ImportWorkflowMode.BreakdownOnly);
        range.Dispose();
        var qsWorkspace=state.QuantitySurvey;
        if(job.Action=="quantity-survey")
        {
            // For a QS job the state is replaced by the workspace's source state. A missing
            // workspace or a null result throws, so qsWorkspace is known to be non-null from here
            // on.
            state=qsWorkspace?.SourceState(state)
                ?? throw new InvalidDataException("QS generation did not complete.");
        }
        // Journals the unclassified items, the import audits and a per-occurrence trace of file,
        // sheet, row and quantity for the final mechanical and electrical items.
        BridgePaths.Write(Path.Combine(BridgePaths.JobFolder(job.Id),"source-review.json"),new
        {
            importCacheVersion="priced-subject-relevance-9|arabic-recognition-1",
            job.Action,
            state.UnclassifiedItems,
            state.ImportAudits,
            trace=state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(i=>i.SourceOccurrences).Select(s=>new{s.SourceFile,s.SourceSheet,s.SourceRow,s.Quantity})
        });
        // Uncertain counts unclassified source rows, not files, and any such rows add a warning.
        job.Uncertain=state.UnclassifiedItems.Count;
        if(job.Uncertain>0)job.Warnings.Add($"{job.Uncertain:N0} source row(s) need review; original evidence retained in the internal job journal and excluded from confirmed export.");
        var itemCount=state.MechanicalItems.Count+state.ElectricalItems.Count;
        // With no items the job fails and names up to five rejected candidate workbooks. If no
        // candidate was rejected, the message simply ends with a full stop.
        if(itemCount==0){string skipped=string.Join(", ",candidates.Where(candidate=>!candidate.Classification.IsAccepted).Select(candidate=>Path.GetFileName(candidate.File.FullPath)).Take(5));throw new InvalidDataException("No confirmed Mechanical or Electrical BOQ items were found"+(skipped.Length>0?". Review: "+skipped:"."));}

        if(job.Action=="quantity-survey")
        {
            var packages=qsWorkspace.Packages;
            var qsExport=QuantitySurveyExportService.Export(state,packages,outputParent,job.Arabic,token);
            // OutputPath is overwritten with the export folder. TotalRows here holds the number of
            // candidate workbooks, not rows.
            job.OutputPath=qsExport.Folder;job.TotalRows=candidates.Count;job.Mechanical=state.MechanicalItems.Count;job.Electrical=state.ElectricalItems.Count;
            job.Status="BreakdownComplete";job.Stage="QS ready";job.Percent=100;
            // Any warning, discovery warnings included, prefixes the detail with PARTIAL.
            job.Detail=(job.Warnings.Count>0?"PARTIAL — review required. ":"")+$"{packages.Count} package(s) · {packages.Sum(p=>p.Rows.Count)} quantity rows · complete source trace";
            BridgePaths.Save(job);return;
        }
        // Scope assignment and canonical organization run on the live state before it is
        // snapshotted for the export plan.
        BreakdownScopeClassifier.Assign(state.MechanicalItems.Concat(state.ElectricalItems),true);
        CanonicalBreakdownOrganization.Prepare(state,token);
        Report(job,"Writing Breakdown workbook","Preserving scope sections and consolidated item variants",78,true);
        // The plan is built from a snapshot of the state, and DynamicRateSnapshot.Empty is passed
        // as its rates.
        var plan=QsExportPlan.CreateWithRates(await QsExportPlan.SnapshotAsync(state,token),DynamicRateSnapshot.Empty,token:token);
        new WorkbookReportExporter().ExportQsBreakdown(plan,job.OutputPath,token:token);
        job.TotalRows=candidates.Count;job.Mechanical=state.MechanicalItems.Count;job.Electrical=state.ElectricalItems.Count;job.Uncertain=state.UnclassifiedItems.Count;
        job.Status="BreakdownComplete";job.Stage="Breakdown ready";job.Percent=100;
        // Counts distinct scope sections case-insensitively, so "HVAC" and "hvac" are one section.
        int scopeCount=state.MechanicalItems.Concat(state.ElectricalItems).Select(item=>item.ScopePackageDisplay).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        job.Detail=(job.Warnings.Count>0?"PARTIAL — review required. ":"")+$"{itemCount:N0} item(s) · {scopeCount:N0} scope section(s) · {candidates.Count:N0} source workbook(s)";
        BridgePaths.Save(job);
        }
    }
    /// <summary>
    /// Reads file metadata only. It captures a manifest of the source, stores it under the job
    /// folder and builds placeholder review rows. Every entry starts as uncertain, with mechanical
    /// and electrical counts reset to zero. The work is synchronous and returns a completed task.
    /// </summary>
    private Task QuickReviewAsync(JobRecord job,CancellationToken token)
    {
        Report(job,"Quick metadata review","Reading file names, sizes and dates only",0,true);
        var manifest=PackageManifest.Capture(job.Source,token);
        // Quick review replaces the rows and counts, so it invalidates the earlier deep
        // review and ScanAsync cannot take its cached shortcut on stale results.
        job.DeepReviewCompleted=false;
        // The manifest file name carries the manifest id. A file that already exists for that id
        // is not rewritten.
        job.ManifestPath=Path.Combine(BridgePaths.JobFolder(job.Id),$"manifest-{manifest.Id}.json");job.ManifestId=manifest.Id;
        if(!File.Exists(job.ManifestPath))BridgePaths.Write(job.ManifestPath,manifest);
        job.TotalRows=manifest.Entries.Length;
        // job.Rows keeps at most the first 500 entries, while review-rows.json receives every
        // entry.
        job.Rows=manifest.Entries.Take(500).Select(e=>new ReviewRow(e.Fingerprint,e.RelativePath,"Pending detailed review","Unconfirmed",e.WorkbookCandidate?"Workbook candidate":e.Extension,false,true,false,"Metadata only; no engineering or commercial decision confirmed.")).ToList();
        BridgePaths.Write(Path.Combine(BridgePaths.JobFolder(job.Id),"review-rows.json"),manifest.Entries.Select(e=>new ReviewRow(e.Fingerprint,e.RelativePath,"Pending detailed review","Unconfirmed",e.WorkbookCandidate?"Workbook candidate":e.Extension,false,true,false,"Metadata only")).ToArray());
        job.Mechanical=job.Electrical=0;job.Uncertain=manifest.Entries.Length;job.Percent=100;job.Status="QuickReview";job.Stage="Quick review ready";
        // The size is total bytes divided by 1,048,576, so 5,242,880 bytes shows as 5.0 MB.
        job.Detail=$"{manifest.Entries.Length:N0} files · {manifest.Entries.Count(e=>e.WorkbookCandidate):N0} workbook candidates · {manifest.Entries.Sum(e=>e.Length)/1_048_576d:N1} MB. No source contents read.";
        return Task.CompletedTask;
    }
    /// <summary>
    /// Deep review. It needs the manifest written by QuickReviewAsync and checks that the source
    /// still matches it. It expands archives, reuses a saved project snapshot for the same root
    /// when one exists, and otherwise scans and extracts afresh. Export jobs also get a
    /// document-resolution cache that ExportAsync reuses only if it still matches. It always writes
    /// project.mepx.json before building review rows and counts.
    /// </summary>
    private async Task ScanAsync(JobRecord job,CancellationToken token)
    {
        var source=BridgePaths.ValidateDrop(job.Source);
        var folder=BridgePaths.JobFolder(job.Id);
        // A missing manifest file throws; the source must be rescanned.
        var manifest=BridgePaths.Read<PackageManifest>(job.ManifestPath)?? throw new InvalidDataException("Manifest missing. Rescan the source.");
        manifest.VerifyUnchanged(token);
        // The shortcut applies only when a previous deep review finished and its project file
        // still exists. The earlier rows and warnings are kept as they are.
        if(job.DeepReviewCompleted&&File.Exists(job.ProjectPath)){job.Status="Preview";job.Stage="Cached review ready";return;}
        // Clears ReviewConfirmed so that any export after a new scan needs fresh confirmation.
        job.Rows.Clear();job.Warnings.Clear();job.ReviewConfirmed=false;
        if(manifest.Archive)
        {
            Report(job,"Preparing archive","Retaining unchanged original workbooks in managed source storage",0,true);
            // SourceHash is set only for archives. ExportAsync later uses a non-empty hash to
            // detect archive changes and to relocate the staging folder.
            job.SourceHash=Hash(source);
            job.PreparedRoot=await DurableArchiveSources.ExpandAsync(source,token);
            BridgePaths.Save(job);
        }
        else job.PreparedRoot=source;
        var root=job.PreparedRoot;
        var reader=new OpenXmlWorkbookProbeService();
        // Looks up a saved project only when no snapshot is set and the source is a folder. It
        // matches the registry by root path, and the file name is the project id in "N" format.
        if(!File.Exists(job.SnapshotPath)&&Directory.Exists(source))
        {
            var recent=await new ProjectRegistryService(new AppStorageOptions(BridgePaths.DataRoot,"","","")).LoadAsync(token);
            var sameProject=recent.Projects.FirstOrDefault(p=>SamePath(p.RootPath,source));
            var cached=sameProject is null?"":Path.Combine(BridgePaths.DataRoot,"Projects",sameProject.ProjectId.ToString("N")+".mepx.json");
            if(File.Exists(cached)){job.SnapshotPath=cached;job.SnapshotRoot=source;}
        }
        ProjectState state;
        // A snapshot is used only when its recorded root matches the source. The loaded state's
        // own root must also match, or the job throws.
        if(File.Exists(job.SnapshotPath)&&SamePath(job.SnapshotRoot,source))
        {
            Report(job,"Reading project snapshot","Preserving saved prices, quantities and engineer decisions",5,true);
            state=await SqliteProjectRepository.ReadSnapshotAsync(job.SnapshotPath,token);
            if(!SamePath(state.RootFolder,source))throw new InvalidDataException("The active project changed. Drop the source again to refresh context.");
        }
        else
        {
            Report(job,"Scanning project documents","Using the approved BOQ scanner and discipline classifier",5,true);
            var journal=new ScanJournal(Path.Combine(folder,"scan.json"));
            // Scan progress reports the files probed, capped at 50.
            var scan=await new ScanPackageUseCase(new FileSystemPackageFileEnumerator(),reader,journal,new BoqClassificationEngine(),new ProjectNameDetector()).ExecuteAsync(new PackageScanRequest(root,PackageMode.SingleProject,new PackageScanOptions(20_000,50_000,250*1024*1024,250,128,60_000)),new DirectProgress<ScanProgress>(p=>Report(job,p.Phase,p.Message,Math.Min(50,p.FilesProbed),false)),token);
            // For archives, relative paths are prefixed with the archive's file name, so rows read
            // as paths inside the archive.
            if(manifest.Archive)scan=scan with{Candidates=scan.Candidates.Select(c=>c with{File=c.File with{RelativePath=Path.Combine(Path.GetFileName(source),c.File.RelativePath)}}).ToArray()};
            job.Warnings.AddRange(scan.DiscoveryWarnings);
            token.ThrowIfCancellationRequested();state=new ProjectState();
            // Extraction progress is fixed at 55.
            await new PackageImportService(reader,EmbeddedReferenceCatalog.LoadTaxonomy()).ExtractAsync(state,scan,root,PackageMode.SingleProject,TenderMode.BreakdownOnly,null,true,token,progress:new DirectProgress<ScanProgress>(p=>Report(job,p.Phase,p.Message,55,false)));
            // The project name is the folder name, replaced by the file name without its extension
            // when the source is an archive file.
            state.OriginalProjectRoot=state.RootFolder=root;state.ProjectName=new DirectoryInfo(source).Name;
            if(File.Exists(source))state.ProjectName=Path.GetFileNameWithoutExtension(source);
        }
        if(job.Action=="export")
        {
            Report(job,"Validating relevant documents","Reusing manifest paths; inspecting ambiguous sources only",60,true);
            // Relevant documents are the source files behind item occurrences plus every accepted
            // candidate, deduplicated case-insensitively.
            var relevant=state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(i=>i.SourceOccurrences).Select(o=>o.SourceFile).Concat(state.Candidates.Where(c=>c.Classification.IsAccepted).Select(c=>c.File.FullPath)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Maps resolution progress onto 60 to 69, so 5 of 10 reports 64. Math.Max keeps a
            // total of zero from dividing by zero.
            var resolution=await new ProjectDocumentResolver(reader).ResolveAsync(state,relevant,token,manifest,job.ForceRescan,new DirectProgress<(int Done,int Total,string Document)>(p=>Report(job,"Validating relevant documents",$"{p.Done:N0} / {p.Total:N0} · {p.Document}",60+(int)(9.0*p.Done/Math.Max(1,p.Total)),false)));
            // The cache records the manifest id and a project signature; ExportAsync compares both
            // before trusting it.
            BridgePaths.Write(Path.Combine(folder,"document-resolution.json"),new DocumentResolutionCache(manifest.Id,PackageExportTransaction.Signature(state,manifest.Id,token),resolution));
        }
        job.ProjectPath=Path.Combine(folder,"project.mepx.json");
        await SqliteProjectRepository.WriteSnapshotAsync(state,job.ProjectPath,token);
        Report(job,"Preparing read-only review","Summarizing BOQ discovery without changing source files",70,true);
        // Candidates are keyed by full path, and the first one wins when paths repeat.
        var candidates=state.Candidates.GroupBy(candidate=>Path.GetFullPath(candidate.File.FullPath),StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key,group=>group.First(),StringComparer.OrdinalIgnoreCase);
        var rows=manifest.Entries.Select(entry=>
        {
            var full=Path.GetFullPath(Path.Combine(root,entry.RelativePath));
            candidates.TryGetValue(full,out var candidate);
            bool accepted=candidate?.Classification.IsAccepted??false;
            var discipline=candidate?.Classification.Discipline.ToString()??"Unconfirmed";
            var type=entry.WorkbookCandidate?"BOQ workbook candidate":entry.Extension.TrimStart('.').ToUpperInvariant();
            // Gives the reason as up to three non-blank evidence messages, or a fixed note when no
            // candidate matches the entry.
            var why=candidate is null?"Source retained; not identified as an accepted BOQ workbook.":string.Join("; ",candidate.Classification.Evidence.Select(e=>e.Message).Where(value=>!string.IsNullOrWhiteSpace(value)).Take(3));
            return new ReviewRow(entry.Fingerprint,entry.RelativePath,accepted?"Included in BOQ review":"Source retained",discipline,type,accepted,!accepted,false,why);
        }).ToList();
        // Candidates whose paths are not in the manifest get extra "Nested BOQ workbook" rows.
        // Their id is the SHA-256 hex of the upper-cased full path, so spellings that differ only
        // in case share one id.
        var represented=manifest.Entries.Select(e=>Path.GetFullPath(Path.Combine(root,e.RelativePath))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(var candidate in candidates.Values.Where(c=>!represented.Contains(Path.GetFullPath(c.File.FullPath))))
        {
            bool accepted=candidate.Classification.IsAccepted;
            var relative=candidate.File.RelativePath;
            var id=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(candidate.File.FullPath.ToUpperInvariant())));
            rows.Add(new ReviewRow(id,relative,accepted?"Included in BOQ review":"Source retained",candidate.Classification.Discipline.ToString(),"Nested BOQ workbook",accepted,!accepted,false,
                string.Join("; ",candidate.Classification.Evidence.Select(e=>e.Message).Take(3))));
        }
        job.TotalRows=rows.Count;
        // These counts are of accepted candidate workbooks per discipline, not of BOQ items.
        job.Mechanical=state.Candidates.Count(candidate=>candidate.Classification.IsAccepted&&candidate.Classification.Discipline==MepDiscipline.Mechanical);
        job.Electrical=state.Candidates.Count(candidate=>candidate.Classification.IsAccepted&&candidate.Classification.Discipline==MepDiscipline.Electrical);
        job.Shared=state.Candidates.Count(candidate=>candidate.Classification.IsAccepted&&candidate.Classification.Discipline==MepDiscipline.Shared);
        job.Uncertain=rows.Count(row=>row.RequiresReview);job.Conflicts=0;job.Unchanged=rows.Count(row=>!row.Selected);
        // Only the first 500 rows stay on the job; the full list is written to review-rows.json.
        job.Rows=rows.Take(500).ToList();
        BridgePaths.Write(Path.Combine(folder,"review-rows.json"),rows);
        job.SelectedIds=rows.Where(row=>row.Selected).Select(row=>row.Id).ToList();
        if(state.UnclassifiedItems.Count>0)job.Warnings.Add($"{state.UnclassifiedItems.Count:N0} source rows need discipline review; retained in project review, excluded from confirmed Breakdown cost.");
        if(job.Action=="export"&&state.MechanicalItems.Count+state.ElectricalItems.Count==0)job.Warnings.Add("No accepted BOQ items were found. Review the source in the full app before exporting.");
        // Preview together with DeepReviewCompleted is the state that export-direct checks before
        // exporting.
        job.DeepReviewCompleted=true;job.Status="Preview";job.Stage="Package Review";job.Percent=100;
        job.Detail=job.Warnings.Count>0?"Partial/review-required analysis; inspect the reported unread sources. No source file has been moved or changed.":"Source analysis complete. No source file has been moved or changed.";
    }
    /// <summary>
    /// Writes the tender package from the reviewed project snapshot. It requires ReviewConfirmed
    /// and at least one mechanical or electrical item. When the source folder is still present, the
    /// manifest is recaptured if its file is gone. For archive sources it then checks the archive
    /// hash and moves the staging folder into retained project storage.
    /// </summary>
    private async Task ExportAsync(JobRecord job,CancellationToken token)
    {
        if(!job.ReviewConfirmed)throw new InvalidOperationException("Review the package before export.");
        var state=await SqliteProjectRepository.ReadSnapshotAsync(job.ProjectPath,token);
        if(state.MechanicalItems.Count+state.ElectricalItems.Count==0)throw new InvalidDataException("No accepted Breakdown items. Open the full app to resolve source classification first.");
        var exporter=new FullTenderPackageExporter(new WorkbookReportExporter(),new QuotationTemplateExporter(),new OpenXmlWorkbookProbeService());
        PackageManifest? manifest=File.Exists(job.ManifestPath)?BridgePaths.Read<PackageManifest>(job.ManifestPath):null;
        // A manifest is recaptured only if the source is still a directory; otherwise the export
        // runs without one.
        if(manifest is null&&Directory.Exists(job.Source)){manifest=PackageManifest.Capture(job.Source,token);job.ManifestId=manifest.Id;job.ManifestPath=Path.Combine(BridgePaths.JobFolder(job.Id),$"manifest-{manifest.Id}.json");BridgePaths.Write(job.ManifestPath,manifest);}
        // An existing checkpoint path is kept, so repeated exports for one job share a checkpoint
        // file. The job is saved before exporting so that path is persisted.
        job.ExportCheckpoint=job.ExportCheckpoint.Length>0?job.ExportCheckpoint:Path.Combine(BridgePaths.JobFolder(job.Id),"export","checkpoint.json");BridgePaths.Save(job);
        var resolutionCache=BridgePaths.Read<DocumentResolutionCache>(Path.Combine(BridgePaths.JobFolder(job.Id),"document-resolution.json"));
        // The cached resolution is used only when both the manifest id and the recomputed project
        // signature match; otherwise null is passed.
        var resolution=resolutionCache is not null&&manifest is not null&&resolutionCache.ManifestId==manifest.Id&&resolutionCache.ProjectSignature==PackageExportTransaction.Signature(state,manifest.Id,token)?resolutionCache.Resolution:null;
        var result=await exporter.ExportAsync(state,job.OutputParent,new DirectProgress<TenderPackageProgress>(p=>Report(job,p.Stage,p.Detail,p.Percent,false)),token,new PackageExportContext(job.ExportCheckpoint,manifest,resolution,job.AllowSignatureInvalidation));
        job.OutputPath=result.PackageFolder;job.Warnings.AddRange(result.Warnings);job.Status="ExportComplete";job.Stage="Export Complete";job.Percent=100;
        job.Detail=$"{result.CopiedSourceFiles:N0} source files · {result.LinkedBoqRows:N0} linked BOQ rows · {result.Warnings.Count:N0} validation warnings";
        await SqliteProjectRepository.WriteSnapshotAsync(state,job.ProjectPath,token);
        if(job.SourceHash.Length>0)
        {
            // The hash check runs after the package and snapshot are written. A changed archive
            // throws an IOException at this point.
            if(Hash(job.Source)!=job.SourceHash)throw new IOException("Original archive changed during export; review source evidence.");
            var staging=job.PreparedRoot;
            var retained=Path.Combine(BridgePaths.Root,"ProjectSources",job.Id.ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(retained)!);
            // The folder moves first, then RelocateAsync rewrites paths in the project snapshot
            // from staging to retained, and PreparedRoot is updated last.
            Directory.Move(staging,retained);
            await PackageSourceRelocator.RelocateAsync(job.ProjectPath,staging,retained,null,token);
            job.PreparedRoot=retained;
        }
    }
    /// <summary>
    /// Acts only on an existing folder whose name starts with ".mepx-extract-", so a plain source
    /// folder used as PreparedRoot is left alone. Cleanup warnings are added to the job.
    /// </summary>
    public static void CleanupStaging(JobRecord job)
    {
        if(!Directory.Exists(job.PreparedRoot)||!Path.GetFileName(job.PreparedRoot).StartsWith(".mepx-extract-",StringComparison.Ordinal))return;
        job.Warnings.AddRange(PackageStagingCleanup.Clean(Path.Combine(BridgePaths.JobFolder(job.Id),"extraction.jsonl"),job.PreparedRoot,default));
    }
    /// <summary>
    /// Returns false if either path is empty. Trailing backslashes are trimmed and case is ignored,
    /// so "C:\Jobs\" equals "c:\jobs".
    /// </summary>
    private static bool SamePath(string a,string b)=>a.Length>0&&b.Length>0&&string.Equals(Path.GetFullPath(a).TrimEnd('\\'),Path.GetFullPath(b).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Uppercase hex SHA-256 of the file's contents. The path must name a file.
    /// </summary>
    private static string Hash(string path){using var h=SHA256.Create();using var s=File.OpenRead(path);return Convert.ToHexString(h.ComputeHash(s));}
    /// <summary>
    /// Appends " (2)", " (3)" and so on until no folder or file has the name. For example, with
    /// "Pkg" and "Pkg (2)" taken it returns "Pkg (3)".
    /// </summary>
    private static string UniqueFolder(string parent,string name)
    {var candidate=Path.Combine(parent,name);int i=2;while(Directory.Exists(candidate)||File.Exists(candidate))candidate=Path.Combine(parent,$"{name} ({i++})");return candidate;}
    /// <summary>
    /// Repository adapter for the scan use case. Saving writes the scan result as JSON to the given
    /// path, and initializing does nothing.
    /// </summary>
    private sealed class ScanJournal(string path):IProjectRepository
    {public Task InitializeAsync(CancellationToken cancellationToken=default)=>Task.CompletedTask;public Task SaveScanAsync(PackageScanResult result,CancellationToken cancellationToken=default){BridgePaths.Write(path,result);return Task.CompletedTask;}}
    /// <summary>
    /// Runs the callback synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured context.
    /// </summary>
    private sealed class DirectProgress<T>(Action<T> action):IProgress<T>{public void Report(T value)=>action(value);}
}
