/*
 * Runs one Quick Drop job from source scan to export and records each outcome on the shared job
 * record, which is saved at the start, on every export progress report and in the finally block.
 * Sources are scanned and imported, then either a Quantity Survey package, a single-workbook
 * breakdown or a complete tender package is exported. A commercial usage lease is begun before
 * import and armed before the project file is written. Once that file exists, the lease is
 * completed even when the job later fails; before that point it is aborted.
 */
using System.Diagnostics;
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Packaging;
using RenriRio.LocalBridge;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Sets job status and detail on every exit path and rethrows failures and cancellations after
    /// recording them.
    /// </summary>
    async Task RunQuickDropAsync(
        JobRecord job,
        QuickDropRequest request,
        Stopwatch clock,
        CancellationToken token)
    {
        // These three flags tell the finally block whether a lease exists and whether to complete
        // it or abort it.
        CommercialUsageLease? commercialLease = null;
        var projectSaved = false;
        var succeeded = false;
        try
        {
            // Saves the job before any scanning so its record exists on disk from the start.
            await Task.Run(() => BridgePaths.Save(job), token);
            using var firewall = RenriRio.Core.Classification.ItemDisciplineFirewall.BeginImportEvaluation();
            using var progress = CreateScanProgress(token, 55);
            using var timing = PipelineTiming.Start(Path.Combine(BridgePaths.JobFolder(job.Id), "pipeline-timing.json"));
            // The 0–55 range matches the 55 passed to the scan progress, so import reports fill
            // only that share.
            using var factScope = OperationExecution.Range(0, 55);
            PackageScanResult scan;
            using (PipelineTiming.Measure("Quick Drop discovery"))
            {
                scan = await (request.QuantitySurvey
                    ? QuantitySurveyInput.ScanAsync(request.Sources, token)
                    : DropSourceDiscovery.ScanAsync(request.Sources, token));
            }
            job.Warnings = scan.DiscoveryWarnings.ToList();
            // With no candidates the job fails here, and every discovery warning is joined into
            // the message.
            if (scan.Candidates.Count == 0)
            {
                throw new InvalidDataException("No readable BOQ workbooks were found. " +
                    string.Join("; ", scan.DiscoveryWarnings));
            }
            // Full paths are deduplicated and sorted ignoring case, then upper-cased and joined
            // with newlines. The same set of files gives the same digest in any order or casing,
            // so "C:\a.xlsx" and "c:\A.XLSX" count as one entry.
            var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(
                "\n",
                scan.Candidates.Select(candidate => Path.GetFullPath(candidate.File.FullPath))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .Select(path => path.ToUpperInvariant()))));
            // The project id is the first 16 bytes of the 32-byte SHA-256 digest.
            ProjectState staged = StampOutputIdentity(new ProjectState
            {
                ProjectId = new Guid(hash.AsSpan(0, 16)),
                ProjectName = QuickDropRequest.IsSingleWorkbook(request.Sources)
                    ? Path.GetFileNameWithoutExtension(request.Sources[0])
                    : scan.ProjectName,
                RootFolder = scan.RootFolder,
                OriginalProjectRoot = scan.RootFolder,
                PricingCurrency = State.PricingCurrency,
                AutomationConfiguration = State.AutomationConfiguration.Clone(),
                TenderMode = State.TenderMode,
                PackageMode = PackageMode.ConstructionConsultant
            });
            staged.QsProfile = State.QsProfile with { Language = request.Arabic ? "ar" : "en" };
            // This is a separate hash of the sources, used only to open the commercial lease.
            string projectHash = await Task.Run(
                () => ComputeHashForQuickDrop(request.Sources, token),
                token);
            commercialLease = await _commercialAccess.BeginProjectProcessingAsync(projectHash, staged.ProjectId,
                quickDrop: true, token);
            var imported = await Task.Run(() => PackageWorkflow.ImportFromListAsync(
                request.Sources, cancellationToken: token, progress: progress), token);
            // This throws before the project is saved, so the finally block aborts the lease
            // instead of completing it.
            if (imported.Workbooks == 0 || imported.SourceItems == 0)
            {
                throw new InvalidDataException("No qualifying BOQ items were imported.");
            }
            // The firewall receipt is written only outside Quantity Survey mode, and the
            // null-conditional skips it when no firewall was created.
            if (!request.QuantitySurvey) await Task.Run(() => firewall?.RecordFailClosedReceipt(
                    Path.Combine(BridgePaths.JobFolder(job.Id),
                        "item-discipline-firewall.json")), token);
            // Waits on the shared execution gate, then checks for a cancellation requested during
            // the wait.
            await _execution.WaitAsync();
            token.ThrowIfCancellationRequested();
            job.ProjectPath = Path.Combine(
                AppStorageOptions.CreateDefault().RootFolder, "Projects",
                $"quickdrop-{job.Id:N}.mepx.json");
            // The lease is armed before the save, and projectSaved is set just after it.
            await commercialLease.ArmProjectCompletionAsync(staged, token);
            await Task.Run(() => new RoundTripProjectSerializer().Save(staged, job.ProjectPath), token);
            projectSaved = true;
            job.Warnings.AddRange(imported.Partial
                ? new[] { "Some sources could not be read. Review the saved import log." }
                : Array.Empty<string>());
            // Ends the 0–55 import progress and its fact scope before the export stage begins.
            progress.Dispose();
            factScope.Dispose();
            job.Stage = "Exporting";
            if (request.QuantitySurvey)
            {
                // Quantity Survey mode needs packages on the staged project; without them the job
                // fails.
                var packages = staged.QuantitySurvey?.Packages
                    ?? throw new InvalidDataException("No independent Quantity Survey was produced.");
                job.OutputPath = await Task.Run(
                    () => WriteQuantitySurveyPackages(job.ProjectPath!, packages), token);
            }
            else if (QuickDropRequest.IsSingleWorkbook(request.Sources))
            {
                // only is set when exactly one distinct discipline appears across mechanical and
                // electrical items. If every item is electrical, only is electrical; mixed items
                // or no items give null.
                var disciplines = staged.MechanicalItems.Concat(staged.ElectricalItems)
                    .Select(item => item.Discipline).Distinct().ToArray();
                MepDiscipline? only = disciplines.Length == 1 ? disciplines[0] : null;
                ProjectState snapshot = await QsExportPlan.SnapshotAsync(staged, token);
                // When Template2 is selected, the UI language replaces the language taken from the
                // request.
                if (RenriRio.Infrastructure.Export.IndustrialQs.Template2WorkbookExporter.Selected(snapshot))
                    snapshot.QsProfile = snapshot.QsProfile with
                    { Language = _ui.Language == AppLanguage.Arabic ? "ar" : "en" };
                var plan = await Task.Run(
                    () => QuickDropExportPlanner.Create(snapshot, Path.GetDirectoryName(job.ProjectPath)!),
                    token);
                var breakdown = await Task.Run(
                    () => ExportQuickDropBreakdown(snapshot, plan, only),
                    token);
                job.OutputPath = breakdown.WorkbookPath;
            }
            else
            {
                job.ExportCheckpoint = Path.Combine(BridgePaths.JobFolder(job.Id), "export-checkpoint.json");
                if (RenriRio.Infrastructure.Export.IndustrialQs.Template2WorkbookExporter.Selected(staged))
                    staged.QsProfile = staged.QsProfile with
                    { Language = _ui.Language == AppLanguage.Arabic ? "ar" : "en" };
                // FormaliseDraft runs on a clone, so staged itself is not changed by it.
                var context = await Task.Run(() => PackageWorkflow.ResolvePackageContext(
                    ExportCoordinator.FormaliseDraft(staged.Clone(), out _, out _).ToList()), token);
                // With one source, the parent name is the folder name or the file name without its
                // extension. With several sources it is the staged project name.
                context = context with
                {
                    ParentProjectName = request.Sources.Length == 1
                        ? Directory.Exists(request.Sources[0])
                            ? new DirectoryInfo(request.Sources[0]).Name
                            : Path.GetFileNameWithoutExtension(request.Sources[0])
                        : staged.ProjectName
                };
                // Each report overwrites the job's percent, stage and detail and replaces its
                // warnings, then saves the job.
                var exportProgress = new Progress<TenderPackageProgress>(value =>
                {
                    job.Percent = value.Percent;
                    job.Stage = value.Workbook is null ? value.Stage
                        : $"{value.Stage} · {value.Workbook}";
                    job.Detail = value.Detail;
                    job.Warnings.Clear();
                    job.Warnings.AddRange(value.Warnings);
                    BridgePaths.Save(job);
                });
                var result = await Task.Run(() => PackageWorkflow.ExecuteCompletePackageAsync(
                    job.ProjectPath!, staged, job.ProjectPath!, context, exportProgress, token: token), token);
                job.OutputPath = result.PackageFolder;
                // Result warnings are appended after whatever the last progress report left.
                job.Warnings.AddRange(result.Warnings);
            }
            // Passes CancellationToken.None so a late cancellation cannot skip confirming usage.
            await commercialLease.CompleteAsync(CancellationToken.None);
            succeeded = true;
            job.Status = "BreakdownComplete";
            job.Stage = "Completed";
            job.Percent = 100;
            job.Detail = job.Warnings.Count > 0 ? "Completed with warnings — review details." : "Export completed.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded, and the exception propagates unchanged.
            job.Status = "Cancelled";
            job.Detail = L("Cancelled safely. Completed output and imported data are retained.",
                "تم الإلغاء مع الاحتفاظ بالمخرجات المكتملة والبيانات المستوردة.");
            throw;
        }
        catch (PackageExportIncompleteException ex) when (ex.InnerException is OperationCanceledException &&
            token.IsCancellationRequested)
        {
            job.Status = "Cancelled";
            job.Detail = L("Export cancelled. Retry in the same destination to resume.",
                "تم إلغاء التصدير. أعد المحاولة في نفس الوجهة للاستئناف.");
            // The new OperationCanceledException carries the detail text as its message and the
            // original exception as its inner exception.
            throw new OperationCanceledException(job.Detail, ex, token);
        }
        catch (Exception ex)
        {
            job.Status = "Failed";
            // Commercial-access, preflight and export memory failures get their own messages; any
            // other failure shows its own exception message.
            job.Detail = ex is CommercialAccessException
                ? L("Processing or export is unavailable for the current account or usage balance.",
                    "المعالجة أو التصدير غير متاحين للحساب أو الرصيد الحالي.")
                : ex is PackagePreflightException preflight ? preflight.Description(request.Arabic)
                : IsExportMemoryFailure(ex) ? ExportMemoryMessage
                : ex.Message;
            throw;
        }
        finally
        {
            try
            {
                // The lease is settled here only when the job did not succeed; success already
                // completed it.
                if (!succeeded && commercialLease is not null)
                {
                    if (projectSaved)
                        await commercialLease.CompleteAsync(CancellationToken.None);
                    else
                        await commercialLease.AbortAsync(cancelled: token.IsCancellationRequested, CancellationToken.None);
                }
            }
            catch (CommercialAccessException)
            {
                job.Status = "Failed";
                job.Detail = "Usage confirmation is pending. Open the main application to review before retrying.";
            }
            // A status still "Processing" here gets the stage "Needs attention".
            job.Stage = job.Status == "Processing" ? "Needs attention" : job.Stage;
            // Appends elapsed seconds, for example " (12.35s)".
            job.Detail += $" ({clock.Elapsed.TotalSeconds:F2}s)";
            // No token is passed, so the final save still runs after a cancellation.
            await Task.Run(() => BridgePaths.Save(job));
        }
    }
}
