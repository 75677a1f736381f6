/*
 * Exports the full tender package for the open project into a chosen folder, and writes a
 * request-for-quotation file. The package export first waits until scope preparation settles on a
 * single task for the same project object. It then snapshots the project, its edit revision and
 * the quantity survey, and asks for a lease that may refuse the export. A prepared copy is
 * adjusted and checked again against the snapshot, and the exporter runs on a worker thread while
 * it reports progress. On success the lease is completed, logs are added and the project is saved;
 * otherwise the lease is aborted if completion has not been reached.
 */
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Intelligence;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.CommercialAccess;
using System.Windows;
using System.Windows.Controls;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The full MEP tender package into the chosen folder, run inside RunExportAsync, which shows
    /// the progress and takes the cancellation.
    /// </summary>
    private async Task AllFullTenderPackageAsync(string destination, CancellationToken token)
    {
        try
        {
            // The project object is kept so that, after each wait, a replaced project can be
            // detected by reference.
            var scopeState = State;
            Task scopeTask;
            // The loop repeats until EnsureScopeReadyAsync hands back the task that was just
            // awaited, which shows that no newer scope work started during the wait.
            do
            {
                scopeTask = EnsureScopeReadyAsync();
                // Progress is shown only while the scope work is still pending, so an already
                // finished task adds no visible step.
                if (!scopeTask.IsCompleted)
                    ReportOperationProgress(L("Preparing item analyses", "جارٍ تحضير تحليلات البنود"), L("Finishing the current project’s scope and pricing inputs", "جارٍ إكمال نطاق العمل ومدخلات التسعير للمشروع الحالي"), 0);
                await scopeTask.WaitAsync(token);
                // Awaiting with the export token stops the wait when the export is cancelled, but it
                // does not stop the scope work itself. After each wait, the project must still be
                // the same object or the export is abandoned.
                if (!ReferenceEquals(State, scopeState))
                    throw new InvalidOperationException("The project changed while preparing the export.");
            }
            while (!ReferenceEquals(scopeTask, EnsureScopeReadyAsync()));
            SyncState(true, false);
            var projectSnapshot = State;
            // The revision is captured with the project reference, so the check before exporting
            // can detect edits made while the package was being prepared.
            long revisionSnapshot = qsEditRevision;
            var qsSnapshot = CaptureQuantitySurveyExport();
            // Only the id, name and quantity-survey snapshot are validated, before any lease is
            // requested.
            ProjectExportIdentity.Validate(new ProjectState { ProjectId = projectSnapshot.ProjectId, ProjectName = projectSnapshot.ProjectName, QuantitySurvey = qsSnapshot });
            var (allowed, packageLease) = await TryBeginFullPackageExportAsync(token);
            // A refused export returns here, before the try block, so no lease abort runs.
            if (!allowed) return;
            // Once this is true, the catch blocks below no longer abort the lease.
            var authorizationCompleted = false;
            try
            {
                // Snapshot before entering the QS worker so a concurrent user
                // edit cannot mutate rows, evidence, or mappings while we read.
                var prepared = await QsExportPlan.PrepareTenderAsync(State, token);
                var projectForQs = prepared.Project;
                if (Template2WorkbookExporter.Selected(projectForQs))
                    projectForQs.QsProfile = projectForQs.QsProfile with { Language = _ui.Language == AppLanguage.Arabic ? "ar" : "en" };
                // The prepared project takes the quantity survey captured earlier, so the exported
                // data is the data that was validated.
                projectForQs.QuantitySurvey = qsSnapshot;
                // Without the company-template feature, the custom template on the prepared
                // project is changed in place. Its authority is set, and its id and placement plan
                // are cleared.
                if (!AllowsCommercialFeature(CommercialFeature.CompanyTemplate) && projectForQs.CustomBreakdownTemplate is { } companyTemplate)
                {
                    companyTemplate.Authority = BreakdownPricingAuthority.RalviNoStandard;
                    companyTemplate.TemplateId = null;
                    companyTemplate.PlacementPlan = null;
                }
                if (!ReferenceEquals(projectSnapshot, State) || revisionSnapshot != qsEditRevision)
                    throw new InvalidOperationException("Project changed while export was being prepared.");
                // Progress<T> captures the current synchronization context when it is created, so
                // updates from the worker are raised on the context of this method.
                var progress = new Progress<TenderPackageProgress>(update => ReportOperationProgress(update.Stage, update.Detail, update.Percent));
                if (packageLease is not null)
                    await packageLease.ArmExportCompletionAsync(projectForQs, destination, token);
                FullTenderPackageResult result;
                try
                {
                    // The export runs on the thread pool so the interface stays responsive, and
                    // the token goes both to Task.Run and to the exporter.
                    result = await Task.Run(() => _fullPackageExporter.ExportPreparedAsync(prepared, destination, progress, token), token);
                }
                catch (PackageExportIncompleteException incomplete)
                {
                    Status = "Export could not be completed";
                    // Memory failures and regex timeouts are mapped to fixed messages, and any
                    // other inner error uses the exception's own message.
                    var reason = incomplete.InnerException switch
                    {
                        var storage when IsExportMemoryFailure(storage) => ExportMemoryMessage,
                        System.Text.RegularExpressions.RegexMatchTimeoutException => ExportRuleTimeoutMessage,
                        _ => incomplete.Message
                    };
                    // The result looks like "reason · Retained checkpoint: path", which points the
                    // user to the kept checkpoint.
                    ProgressDetail = $"{reason} · {L("Retained checkpoint", "نقطة الاستئناف المحفوظة")}: {incomplete.CheckpointPath}";
                    ExportWorkspaceWarnings = [reason];
                    ExportWorkspaceOperationCompleted = false;
                    if (packageLease is not null)
                        await packageLease.AbortAsync(false, CancellationToken.None);
                    return;
                }
                // The flag is set before CompleteAsync runs, so a failure during completion or
                // saving does not abort the lease.
                authorizationCompleted = true;
                if (packageLease is not null)
                    await packageLease.CompleteAsync(CancellationToken.None);
                // Keep this operation alive until the audit and project record
                // have been saved. The final bytes are immutable by then.
                ReportOperationProgress(L("Saving export results", "جارٍ حفظ نتائج التصدير"), L("Recording source validation and saving the project", "تسجيل التحقق من المصادر وحفظ المشروع"), 99);
                // The validation context is serialized on a worker thread before it is stored as
                // the review log entry.
                var validationJson = await Task.Run(() => JsonSerializer.Serialize(result.ValidationContext));
                State.LastExportFolder = destination;
                State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "EXPORT_FULL_MEP_TENDER_PACKAGE", "COMPLETED", result.PackageFolder));
                State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "EXPORT_VALIDATION", "REVIEW", validationJson));
                await SaveStateAsync(false);
                ExportWorkspaceCompletedFolder = result.PackageFolder;
                ExportWorkspaceWarnings = result.Warnings;
                ExportWorkspaceOperationCompleted = true;
                Status = "Full MEP Tender Package exported successfully";
                // With no warnings this is empty. With 3 warnings it reads " · 3 validation
                // warning(s) · " followed by the context description.
                var warningSummary = result.Warnings.Count == 0 ? string.Empty : $" · {result.Warnings.Count:N0} validation warning(s) · {ExportValidationContext.Describe(result.ValidationContext)}";
                var exportSummary = _ui.Language == AppLanguage.Arabic
                    ? $"{result.CopiedSourceFiles:N0} ملفات مصدر · {result.BreakdownWorkbooks.Count:N0} ملفات تحليل أسعار · {result.LinkedBoqRows:N0} صفوف مرتبطة"
                    : $"{result.CopiedSourceFiles:N0} source files · {result.BreakdownWorkbooks.Count:N0} price workbooks · {result.LinkedBoqRows:N0} linked BOQ rows";
                // The refresh instructions are appended only when at least one BOQ row was linked.
                ProgressDetail = exportSummary + warningSummary + (result.LinkedBoqRows > 0 ? " · " + WpsRefreshInstructions : "");
            }
            catch (OperationCanceledException) { if (!authorizationCompleted && packageLease is not null) await packageLease.AbortAsync(true, CancellationToken.None); throw; }
            catch (Exception) { if (!authorizationCompleted && packageLease is not null) await packageLease.AbortAsync(false, CancellationToken.None); throw; }
        }
        finally { }
    }

    /// <summary>
    /// Writes the RFQ through the quotation templates on a worker thread. If that call throws, the
    /// exception reaches the caller and the final status is not set.
    /// </summary>
    private async Task GenerateRfqAsync(RfqRecord rfq, string path)
    {
        Status = "Generating RFQ...";
        await Task.Run(() => _quotationTemplates.ExportRfq(rfq, null, path, false));
        Status = "RFQ exported";
    }
}
