using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

// Another version's Quick Drop export run (QuickDropExportPackage manifests, ArtifactService records,
// CurrentBridgeProtocol stages, RunSerializedWorkbookWriteAsync and JobRecord.Files/Current, none of which
// exist in this program). Kept out of the build; MainViewModel.12.cs runs the job through the program's
// import and export paths.
public sealed partial class MainViewModel
{
    internal async Task RunQuickDropExportAsync(RenriRio.LocalBridge.QuickDropRequest request, RenriRio.LocalBridge.JobRecord job, Stopwatch clock)
    {
        await RunBusyAsync("Processing BOQs", async ct =>
        {
            // Characters other than letters, digits, dot, underscore, space and hyphen become
            // underscores, so "A/B:1" becomes "A_B_1" and the output name is a safe file name.
            var safeName = System.Text.RegularExpressions.Regex.Replace(request.Output, @"[^A-Za-z0-9._ -]", "_");
            var packageRoot = QuickDropExportPackage.Destination(request.Destination, safeName);
            for (int i = 0; i < request.Sources.Count; i++)
            {
                var source = request.Sources[i];
                // The log count is taken before each source so the write step can drop log lines
                // left by a previous attempt on the same source.
                var logCount = State.Logs.Count;
                job.Current = i + 1;
                job.Stage = request.QuantitySurvey ? RenriRio.LocalBridge.CurrentBridgeProtocol.QuantitySurveyStage(i + 1, request.Sources.Count) : RenriRio.LocalBridge.CurrentBridgeProtocol.BreakdownStage(i + 1, request.Sources.Count);
                job.Detail = source;
                var sourceName = System.Text.RegularExpressions.Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(source), @"[^A-Za-z0-9._ -]", "_");
                // The first source is the base and every later one is an add-on; this role is
                // recorded on each artifact and drives manifest ordering.
                var role = i == 0 ? "base" : "add-on";
                // A single source writes straight into the package root; a batch gives each source
                // its own payload folder by index and name.
                var payload = request.Sources.Count == 1 ? packageRoot : QuickDropExportPackage.BatchItemPayloadPath(packageRoot, i, sourceName);
                await RunSerializedWorkbookWriteAsync(LiveWorkbookTargetPaths.ForEditableExport(payload), async operationToken =>
                {
                    ct.ThrowIfCancellationRequested(); State.Logs.RemoveRange(logCount, State.Logs.Count - logCount);
                    if (request.QuantitySurvey) await ImportQsAsync(source, operationToken); else await ImportAsync(source, operationToken);
                    ct.ThrowIfCancellationRequested();
                    var report = State.LastImportReport ?? throw new InvalidOperationException("Missing import report");
                    var basePath = job.OutputAware(System.IO.Path.Combine(payload, $"{safeName}.xlsx"));
                    if (request.ServicesMode == "separate") basePath = QuickDropExportPackage.FirstUniqueExportPath([basePath]);
                    string? addOnPath = null;
                    // In sheet mode an add-on workbook is written only when the import found
                    // add-on items; separate mode always gets a unique add-on path that clashes
                    // with neither the base nor the user destination.
                    if (request.ServicesMode == "sheet" && report.AddOnItems > 0) addOnPath = System.IO.Path.Combine(payload, $"{safeName}-Add-Ons.xlsx");
                    else if (request.ServicesMode == "separate") addOnPath = QuickDropExportPackage.FirstUniqueExportPath([basePath, QuickDropExportPackage.UserDestination(request.Destination, $"{safeName}-Add On.xlsx")]);
                    await ExportWorkbookAsync(basePath, ct: operationToken); await ExportMappingAsync(basePath + ".mapping.json", ct: operationToken);
                    if (addOnPath != null) { await ExportWorkbookAsync(addOnPath, addOnsOnly:true, ct:operationToken); await ExportMappingAsync(addOnPath + ".mapping.json", true, ct:operationToken); }
                    ct.ThrowIfCancellationRequested();
                    await QuickDropExportPackage.WriteManifestAsync(payload, request.Output, request.ServicesMode, [], operationToken);
                    var service = new RenriRio.LocalBridge.ArtifactService();
                    job.Files.Add(await service.RecordAsync(payload, status: QuickDropExportPackage.ExportPackageStatus, kind: QuickDropExportPackage.ExportPackageRole, role: "export-package", cancellationToken: operationToken));
                    foreach (var file in Directory.GetFiles(payload))
                    {
                        var name = Path.GetFileName(file); var exportRole = name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ? "export-manifest"
                            : name.EndsWith(RenriRio.LocalBridge.MepxBoqArtifact.FileSuffix, StringComparison.OrdinalIgnoreCase) ? RenriRio.LocalBridge.MepxBoqArtifact.FileKind : QuickDropExportPackage.ExportPackageRole;
                        job.Files.Add(await service.RecordAsync(file, status: QuickDropExportPackage.ExportPackageStatus, kind: exportRole, source: source, role: role, cancellationToken: operationToken));
                    }
                });
            }
            if (request.Sources.Count == 1) await QuickDropExportPackage.WriteManifestAsync(packageRoot, request.Output, request.ServicesMode, job.Files, ct);
            else
            {
                var batchDirectory = System.IO.Path.Combine(packageRoot, QuickDropExportPackage.BatchItemsDirectoryName);
                // The batch manifest lists deliverables base before add-on, then sidecars in the
                // same order, then QS files, then progress-of-works packages.
                await QuickDropExportPackage.WriteManifestAsync(batchDirectory, request.Output, request.ServicesMode, [
                    .. job.Files.Where(f => f.Kind == "deliverable" && f.Role.StartsWith("base", StringComparison.Ordinal)), .. job.Files.Where(f => f.Kind == "deliverable" && f.Role.StartsWith("add-on", StringComparison.Ordinal)),
                    .. job.Files.Where(f => f.Kind == "deliverable-sidecar" && f.Role.StartsWith("base", StringComparison.Ordinal)), .. job.Files.Where(f => f.Kind == "deliverable-sidecar" && f.Role.StartsWith("add-on", StringComparison.Ordinal)),
                    .. job.Files.Where(f => f.Kind is "qs-deliverable" or "qs-sidecar"), .. job.Files.Where(f => f.Kind == "progress-of-works-package")
                ], ct);
                var service = new RenriRio.LocalBridge.ArtifactService();
                job.Files.Add(await service.RecordAsync(batchDirectory, status: QuickDropExportPackage.ExportPackageStatus, kind: QuickDropExportPackage.BatchItemsDirectoryName, role: "export-package", cancellationToken: ct));
                job.Files.Add(await service.RecordAsync(System.IO.Path.Combine(batchDirectory, QuickDropExportPackage.ManifestFileName), role: "export-manifest", cancellationToken: ct));
                // For a batch, a root manifest is written one folder above the package root.
                string root = System.IO.Path.GetDirectoryName(packageRoot)!;
                await QuickDropExportPackage.WriteRootManifestAsync(root, safeName, request.Sources.Count, ct);
                job.Files.Add(await service.RecordAsync(root, status: QuickDropExportPackage.ExportPackageStatus, kind: QuickDropExportPackage.ExportPackageRole, role: "export-package", cancellationToken: ct));
                job.Files.Add(await service.RecordAsync(System.IO.Path.Combine(root, QuickDropExportPackage.ManifestFileName), role: "export-manifest", cancellationToken: ct));
            }
            ct.ThrowIfCancellationRequested();
            // Completion is set only after every source and manifest succeeded; any failure leaves
            // the status Processing.
            job.Current = request.Sources.Count; job.Percent = 100; job.Status = "Completed"; job.Stage = RenriRio.LocalBridge.CurrentBridgeProtocol.Completed; job.Detail = request.Destination;
            job.ElapsedMilliseconds = clock.ElapsedMilliseconds;
            RenriRio.LocalBridge.AppRuntimeActivity.RecordCompletedOnce(job);
        }, true);
        // A job still Processing after the busy run ended was cancelled or failed; the status text
        // tells which, and the result is persisted off the UI thread.
        if (job.Status == "Processing") { job.Status = Status == "Cancelled safely" ? "Cancelled" : "Failed"; job.Detail = ProgressDetail; await Task.Run(() => PersistStatus(job)); }
    }
    }

    // Scope decisions of the same version (ScopeAddOnService.ApplyEngineerDecision(s), BoqItem.ScopeFingerprint and
    // RunExclusiveWriteAsync exist nowhere); .12 sends them through ApplyScopeDecisionsAsync (.20).
    public Task ConfirmScopeDecisionsAsync(BoqItem item, IReadOnlyDictionary<string, ScopeEngineerDecision> decisions) =>
        RunExclusiveWriteAsync(async () =>
        {
            if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item))
                throw new InvalidOperationException("The selected project item changed.");
            await AssertSelectionSourcesAreCurrentAsync(item, String.Empty);
            ScopeAddOnService.ApplyEngineerDecisions(item, decisions);
            // The scope fingerprint is recomputed after decisions are applied, so it reflects the
            // confirmed state.
            item.ScopeFingerprint = Core.UseCases.ScopeFingerprint.Calculate(item);
            _engineeringDependencies.Register(item);
            await SaveStateAsync();
        });

    public Task ConfirmScopeDecisionAsync(BoqItem item, string id, ScopeEngineerDecision decision) =>
        RunExclusiveWriteAsync(async () =>
        {
            if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item))
                throw new InvalidOperationException("The selected project item changed.");
            await AssertSelectionSourcesAreCurrentAsync(item, id);
            ScopeAddOnService.ApplyEngineerDecision(item, id, decision);
            item.ScopeFingerprint = Core.UseCases.ScopeFingerprint.Calculate(item);
            _engineeringDependencies.Register(item);
            await SaveStateAsync();
        });
}
