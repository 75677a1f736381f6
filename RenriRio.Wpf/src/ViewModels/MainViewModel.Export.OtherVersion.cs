using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Services;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Windows.Threading;

namespace RenriRio.Wpf.ViewModels;

// Another version's export-dock run (site BOQ / breakdown / matched pair through BoqExportService,
// ExportPlanBuilder and the _qsExports/_breakdownExports services, none of which exist in this program).
// Kept out of the build; MainViewModel.Export.cs joins the dock to this program's export paths.
public sealed partial class MainViewModel
{
    public async Task ExportFromWorkspaceAsync(int mode, string destination)
    {
        var path = string.Empty;
        if (mode == 0)
        {
            RequireCommercialFeature(CommercialAccess.CommercialFeature.QsExport);
            RequireQsScopeAccess();
            var exportRoot = CaptureExportWorkspace();
            path = Path.Combine(destination, BoqExportService.FileName(exportRoot));
            await RunExportAsync("Preparing site BOQ", async token =>
            {
                // Preview the same immutable project snapshot that is validated and exported.
                var exportProject = await QsExportPlan.SnapshotAsync(exportRoot, token);
                var rowTimer = PipelineTiming.Measure(
                    $"ExportRows QuantitySurveySheet items={exportProject.QuantitySurvey?.Items.Count ?? 0}");
                try
                {
                    exportProject.ExportSummaryRows =
                        ExportSummaryService.Rows(exportProject);
                }
                finally { rowTimer.Dispose(); }
                var plan = new ExportPlanBuilder().Build(exportProject);
                if (plan.Sheets.Count == 0)
                    throw new InvalidOperationException(
                        "No positive site BOQ rows were found to export.");
                var outputPath = await Task.Run(() =>
                {
                    // Filter the immutable snapshot without dropping included package
                    // rows that the grouped preview may currently hide.
                    var sheetNames = plan.Sheets.Select(
                        sheet => sheet.QsSheetName).ToHashSet(
                        StringComparer.OrdinalIgnoreCase);
                    QuantitySurveyWorkspace? filteredQs = null;
                    if (exportRoot.QuantitySurvey is { } sourceQs)
                    {
                        var includedIds = ResolveDeterministicItems(sourceQs)
                            .Select(item => item.Id).ToHashSet();
                        var indirectPackage = ResolveDisciplineIndirectPackage(
                            sourceQs, includedIds);
                        filteredQs = new QuantitySurveyWorkspace {
                            SourceFileName = ConstructionDisciplineParser
                                .FilterSheetName(sourceQs.SourceFileName, "QS_"),
                            SourceWorkbookHash = sourceQs.SourceWorkbookHash,
                            ImportBatches = CloneImportBatches(
                                sourceQs.ImportBatches),
                            ImportedSheets = ConstructionDisciplineParser
                                .GetSheetNames(sourceQs.SourceFileName)
                                .Intersect(sheetNames,
                                    StringComparer.OrdinalIgnoreCase).Select(
                                    name => ConstructionDisciplineParser
                                        .FilterSheetName(name, "QS_"))
                                .ToList(),
                            Summary = sourceQs.Summary,
                            ReadResult = sourceQs.ReadResult,
                            CurrencyNotice = sourceQs.CurrencyNotice,
                            Items = sourceQs.Items.Where(item =>
                                includedIds.Contains(item.Id) && item.Code !=
                                    SourcePartitionRegistry.DisciplineIndirectCode &&
                                    sheetNames.Contains(item.SourceSheet))
                                .Select(item => new BoqItem
                                {
                                    Id = item.Id, Code = item.Code,
                                    CodeColumn = item.CodeColumn,
                                    Description = item.Description,
                                    DescriptionColumn = item.DescriptionColumn,
                                    Unit = item.Unit, Quantity = item.Quantity,
                                    QuantityColumn = item.QuantityColumn,
                                    QuantityValueText = item.QuantityValueText,
                                    UnitKind = item.UnitKind,
                                    UnitColumn = item.UnitColumn,
                                    UnitRate = item.UnitRate,
                                    RateColumn = item.RateColumn,
                                    HasSourceUnitRate = item.HasSourceUnitRate,
                                    Product = item.Product, Category = item.Category,
                                    Material = item.Material,
                                    PreserveMaterialCase =
                                        item.PreserveMaterialCase,
                                    SystemType = item.SystemType,
                                    AreaPackage = item.AreaPackage,
                                    InstallationMethod = item.InstallationMethod,
                                    Diameter = item.Diameter,
                                    SizeReference = item.SizeReference,
                                    Watts = item.Watts,
                                    Unknown = item.Unknown, Source = item.Source,
                                    Sheet = item.Sheet,
                                    SourceDiscipline = item.SourceDiscipline,
                                    SourceSheet = item.SourceSheet,
                                    SourceRow = item.SourceRow,
                                    Confidence = item.Confidence,
                                    Audit = item.Audit, ImportBatchId = item.ImportBatchId
                                }).Concat(indirectPackage.Select(item => new BoqItem
                                {
                                    Id = item.Id, Code = item.Code,
                                    CodeColumn = item.CodeColumn,
                                    Description = item.Description,
                                    DescriptionColumn = item.DescriptionColumn,
                                    Unit = item.Unit, Quantity = item.Quantity,
                                    QuantityColumn = item.QuantityColumn,
                                    QuantityValueText = item.QuantityValueText,
                                    UnitKind = item.UnitKind,
                                    UnitColumn = item.UnitColumn,
                                    UnitRate = item.UnitRate,
                                    RateColumn = item.RateColumn,
                                    HasSourceUnitRate = item.HasSourceUnitRate,
                                    Product = item.Product, Category = item.Category,
                                    Material = item.Material,
                                    PreserveMaterialCase =
                                        item.PreserveMaterialCase,
                                    SystemType = item.SystemType,
                                    AreaPackage = item.AreaPackage,
                                    InstallationMethod = item.InstallationMethod,
                                    Diameter = item.Diameter,
                                    SizeReference = item.SizeReference,
                                    Watts = item.Watts,
                                    Unknown = item.Unknown, Source = item.Source,
                                    Sheet = item.Sheet,
                                    SourceDiscipline = item.SourceDiscipline,
                                    SourceSheet = item.SourceSheet,
                                    SourceRow = item.SourceRow,
                                    Confidence = item.Confidence,
                                    Audit = BoqParserService
                                        .CurrentProjectAuditVersion(),
                                    ImportBatchId = item.ImportBatchId
                                }))
                                .OrderBy(item => item.SourceRow)
                                .ThenBy(item => item.SourceSheet,
                                    StringComparer.OrdinalIgnoreCase)
                                .ToList()
                        };
                    }
                    return _qsExports.ExportSite(new ProjectState {
                        ProjectName = exportProject.ProjectName,
                        Scope = exportProject.Scope,
                        QuantitySurvey = filteredQs, ExportQsMode = true,
                        CustomBreakdownTemplate = exportProject.CustomBreakdownTemplate,
                        BreakdownPricingAuthority =
                            exportProject.BreakdownPricingAuthority,
                        MechanicalItems = exportProject.MechanicalItems,
                        ElectricalItems = exportProject.ElectricalItems,
                        ImportBatches = CloneImportBatches(
                            exportRoot.ImportBatches)
                    }, path);
                }, token);
                State.LastExportFolder = destination;
                await SaveStateAsync();
                ExportWorkspaceCompletedFolder = destination;
                ExportWorkspaceWarnings = _qsExports.LastExportWarnings;
                ExportWorkspaceOperationCompleted = true;
                Status = "Site BOQ export complete";
            });
        }
        else if (mode == 1)
        {
            RequireCommercialFeature(CommercialAccess.CommercialFeature.BreakdownExport);
            RequireBreakdownScopeAccess();
            var breakdownPath = ChooseBreakdownDestination();
            if (breakdownPath is null) return;
            var exportRoot = CaptureExportWorkspace();
            await RunExportAsync("Preparing Breakdown BOQ", async token =>
            {
                var exportProject = await QsExportPlan.SnapshotAsync(exportRoot, token);
                var mechanical = exportProject.MechanicalItems;
                var electrical = exportProject.ElectricalItems;
                if (mechanical.Count + electrical.Count == 0)
                    throw new InvalidOperationException(
                        "Include at least one Breakdown scope package before export.");
                var approvedPackageIds = exportProject
                    .PriceReview.ExportQuoteSelections
                    .Select(selection => selection.ItemId).ToHashSet();
                if (exportProject.BreakdownPricingAuthority ==
                        BreakdownPricingAuthority.CompanyWorkbook &&
                    mechanical.Concat(electrical).Any(item =>
                        item.CountsForProject && !approvedPackageIds.Contains(item.Id)))
                    throw new InvalidOperationException(
                        "Approve final prices for every included package before company-template export.");
                var format = Path.GetExtension(breakdownPath);
                // The WPF save dialog owns overwrite confirmation for the
                // user-selected path.
                var result = await Task.Run(() => _breakdownExports.ExportProject(
                    exportProject with { ProjectName = Path.GetFileNameWithoutExtension(breakdownPath) },
                    Path.GetDirectoryName(breakdownPath)!,
                    format, overwrite: true, token));
                State.LastExportFolder = Path.GetDirectoryName(breakdownPath);
                await SaveStateAsync();
                ExportWorkspaceCompletedFolder = State.LastExportFolder;
                ExportWorkspaceWarnings = result.Warnings;
                ExportWorkspaceOperationCompleted = true;
                Status = "Breakdown BOQ export complete";
            });
        }
        else if (mode == 2)
        {
            RequireCommercialFeature(CommercialAccess.CommercialFeature.FullExport);
            RequireQsScopeAccess();
            RequireBreakdownScopeAccess();
            var exportRoot = CaptureExportWorkspace();
            var summaryPath = Path.Combine(destination,
                BoqExportService.FileName(exportRoot));
            var breakdownPath = Path.Combine(destination,
                BoqExportService.FullBreakdownFileName(exportRoot));
            await RunExportAsync("Preparing matching BOQ package", async token =>
            {
                var result = await Task.Run(() =>
                {
                    var paths = _qsExports.ExportMatchedPair(
                        exportRoot, summaryPath, breakdownPath, token);
                    return paths;
                }, token);
                State.LastExportFolder = destination;
                await SaveStateAsync();
                ExportWorkspaceCompletedFolder = destination;
                ExportWorkspaceWarnings = _qsExports.LastExportWarnings;
                ExportWorkspaceOperationCompleted = true;
                Status = "Matching BOQ package export complete";
            });
        }
    }

    // From MainViewModel.Export.cs: that version's discipline transfer (DisciplineTransferService, NormalizePriceAuthority and
    // _importSourceStops exist nowhere). .Export moves the items through TransferBreakdownDisciplineAsync.
    public Task TransferBreakdownItemsAsync(MepDiscipline from,
        IReadOnlyList<BoqItem> selection)
    {
        var requested = selection.ToArray();
        return RunBreakdownEditAsync(
            L("Moving selected BOQ items…", "جارٍ نقل بنود المقايسة المحددة…"), async () =>
            {
                var result = await Task.Run(() => DisciplineTransferService
                    .Transfer(State, from, requested));
                result.SelectionAfter.NormalizePriceAuthority(State.PriceBook.ActiveProfile);
                RefreshDisciplineTransfer(result.SelectionAfter, undo: false);
                _importSourceStops.ForgetProject(State.ProjectId);
                await SaveStateAsync();
            });
    }

    // From MainViewModel.Export.cs DeliverEarnedOutputAsync: that version's delivery run, through ExportFromWorkspaceAsync
    // above. .Export writes the saved result through GenerateQsExportAsync, which settles the lease itself.
    private async Task DeliverEarnedOutputExportVersionAsync(string destination, CommercialAccess.CommercialEarnedOutput delivery)
    {
            await RunBusyAsync(L("Exporting authorized result", "جارٍ تصدير النتيجة المعتمدة"),
                async token =>
                {
                    try { await ExportFromWorkspaceAsync(0, destination); }
                    catch (OperationCanceledException) { throw; }
                    finally { await delivery.Lease.WaitCompletionAsync(token); }
                }, false, delivery.Lease, false);
    }

    // From MainViewModel.Export.cs: that version's instant drop (_modelGate, _importCoordinator, _performanceMonitor, _blockRead,
    // BuildLocalQueryCatalog, RecalculateChangedSheetPricing and RecalculateExportEligibility exist nowhere). .Export sends the
    // dropped sources through ImportSourcePathsAsync.
    public async Task RunInstantDropAsync(string[] paths, ImportWorkflowMode mode,
        bool arabic, bool quickDrop = false)
    {
        if (IsBusy || paths.Length == 0) return;
        if (!RequestCommercialFeature(CommercialAccess.CommercialFeature.NewProcessing)) return;
        var qs = mode != ImportWorkflowMode.Breakdown;
        var pricing = mode != ImportWorkflowMode.QuantitySurvey;
        var generation = _importGeneration;
        // A partially failed batch may already have changed state. Close it
        // without creating a duplicate quick-drop success notification.
        var completed = false;
        await RunBusyAsync(qs ? "Importing Quantity Survey BOQs" : "Importing Breakdown BOQs", async token =>
        {
            token.ThrowIfCancellationRequested();
            _modelGate.Reset();
            var owner = State;
            // Keep the workspace query path available during the heavy pass.
            StartImportPresentationSession();
            OnQueryCatalogAvailable(BuildLocalQueryCatalog(paths, owner.LastExportFolder));
            var result = await Task.Run(() =>
            {
                StopPerformanceMonitoring();
                StartPerformanceMonitoring();
                return _performanceMonitor.Measure(qs ? PerformanceWorkflow.QuantitySurvey : PerformanceWorkflow.Breakdown, () =>
                {
                var workingState = owner.Clone();
                workingState.ProjectId = owner.ProjectId;
                workingState.ProjectName = owner.ProjectName;
                workingState.ProjectCode = owner.ProjectCode;
                workingState.ClientName = owner.ClientName;
                workingState.Notes = owner.Notes;
                workingState.SelectedLanguage = owner.SelectedLanguage;
                workingState.Scope = owner.Scope;
                workingState.ExportQsMode = qs;
                var discipline = MapDiscipline(_mechanicalImportLane ?? DisciplineLane);
                return _importCoordinator.Import(workingState, qs, paths,
                    discipline, _importCoordinator.NextBatchId(owner),
                    auditFile: item => item with
                    { Sheet = DisplaySheetName(discipline ?? MepDiscipline.Mechanical, item.Sheet) });
                });
            }, token);
            _blockRead.ApplyImports(state => result);

            var preparedCollections = pricing
                ? await PrepareImportedCollectionsAsync(owner, token)
                : null;
            var preparedProject = State;
            await CommitImportAsync(owner, preparedProject, preparedCollections,
                lease: null, token);
            // Mark the handoff before publishing UI events.  A post-commit
            // navigation failure must not mislabel a completed, persisted import
            // as destroyed project data.
            _importHandoffCommitted = true;

            if (preparedCollections is not null)
                ReloadCollections(preparedCollections);
            if (pricing)
            {
                OnPropertyChanged(nameof(ImportedFiles));
                RecalculateChangedSheetPricing(result.PricingChangedSheets
                    .Select(name => DisplaySheetName(MepDiscipline.Mechanical, name))
                    .Concat(result.PricingChangedSheets
                        .Select(name => DisplaySheetName(MepDiscipline.Electrical, name))));
                RaiseSummary();
            }

            if (qs)
            {
                OnQueryCatalogAvailable(BuildLocalQueryCatalog(paths, owner.LastExportFolder));
                QuantitySurveyChanged?.Invoke(this, EventArgs.Empty);
                StartImportPresentationSession(true);
            }
            RecalculateExportEligibility();

            foreach (var warning in result.Warnings)
                Append(result.Warnings, warning);
            completed = true;
            Status = qs ? L("QS BOQ Ready for Report", "مقايسة الكميات جاهزة للتقرير") : L("Priced BOQ Ready", "المقايسة المسعرة جاهزة");
        }, false, null, true);
        // Attach deferred work only after the serialized import commit above.
        // A persistence failure must leave the previous verified edits untouched.
        if (qs && completed && generation == _importGeneration)
            QuantitySurveyReady?.Invoke(this, EventArgs.Empty);

    // From MainViewModel.Export.cs: that version's manual batch (ManualItemBatch.Items/ResidualItems, the residual source-price
    // approval, the manual source registry file and _partitionRegistries exist nowhere). .Export applies the batch through
    // ApplyManualBatchAsync.
    public async Task<bool> ApplyManualItemBatchAsync(
        ManualSourceIndex index, ManualItemBatch batch, CancellationToken token = default)
    {
        var applied = false;
        await RunBreakdownEditAsync(
            L("Applying reviewed BOQ items…", "جارٍ تطبيق بنود المقايسة المعتمدة…"),
            async () =>
            {
                token.ThrowIfCancellationRequested();
                if (batch.Items.Count == 0) return;
                var itemIds = new HashSet<Guid>();
                // Every selected item must use a supported pricing authority.
                // Checking them before staging prevents partial manual batches.
                foreach (var item in batch.Items.Concat(batch.ResidualItems))
                {
                    if (!itemIds.Add(item.Item.Id))
                        throw new InvalidOperationException(
                            L("A manual BOQ item cannot be added twice.",
                                "لا يمكن إضافة بند مقايسة يدوي أكثر من مرة."));
                    await RejectApprovedSourcePriceItemAsync(item.Item);
                }
                var existingIds = new HashSet<Guid>(
                    State.MechanicalItems.Concat(State.ElectricalItems)
                        .Select(item => item.Id));
                var conflictingIds = itemIds.Where(existingIds.Contains).ToList();
                if (conflictingIds.Count > 0)
                {
                    var result = await _mediator.Send(
                        new ApproveResidualSourcePriceProposalCommand(
                            State.ProjectId, conflictingIds));
                    if (result.Status != ResidualSourcePriceResolutionStatus.Approved)
                        throw new InvalidOperationException(
                            L("The price approval no longer matches the selected source items. No BOQ item was added.",
                                "لم تعد الموافقة السعرية متطابقة مع بنود المصدر المحددة. لم تتم إضافة أي بند من المقايسة."));
                }
                SyncState(true, true);
                var mechanicalBefore = State.MechanicalItems.Count;
                var electricalBefore = State.ElectricalItems.Count;
                foreach (var item in batch.Items)
                {
                    var destination = item.SourceFileName.StartsWith(
                        SourcePriceApprovalStore.MechanicalSourceFileName,
                        StringComparison.OrdinalIgnoreCase)
                        ? MepDiscipline.Mechanical : MepDiscipline.Electrical;
                    item.Item.Audit = string.Join(" ",
                        new[] { item.Item.Audit, "LocalManualAuthorized", "SourcePartitionReducedToEntryDiscriminators" }
                            .Where(value => !string.IsNullOrWhiteSpace(value)));
                    AddBreakdownItems(destination, [item.Item], "Manual");
                }
                foreach (var item in batch.ResidualItems)
                {
                    item.Item.Audit = string.Join(" ",
                        new[] { item.Item.Audit, "LocalManualAuthorized", "SourcePartitionReducedToEntryDiscriminators",
                            "ResidualSourcePriceApproved" }
                            .Where(value => !string.IsNullOrWhiteSpace(value)));
                    AddBreakdownItems(item.Discipline, [item.Item], "Manual");
                }
                State.ExportQsMode = false;
                // Commit the reviewed source visibility change in the same save
                // as the manual items: either the persisted batch and metadata appear
                // together, or the previous project remains unchanged.
                using var registry = new FileStream(index.RegistryPath,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var bytes = System.Text.Encoding.UTF8.GetBytes(batch.MetadataJson);
                await registry.WriteAsync(bytes, token);
                await registry.FlushAsync(token);
                registry.Close();
                try
                {
                    await SaveStateAsync();
                    var metadataHash = System.Security.Cryptography.SHA256.HashData(bytes);
                    var allowed = batch.ResidualItems.Select(item => item.SourceRowKey)
                        .OrderBy(value => value, StringComparer.Ordinal).ToArray();
                    if (State.ManualSourceRegistries.Any(registry
                        => registry.File.SequenceEqual(metadataHash)
                            && registry.AllowedRows.SequenceEqual(allowed)))
                        PublishManualSourceRevision(batch.File.Select(file => file.RelativePath ?? file.Path),
                            batch.CustomPartitionKeys);
                }
                catch (Exception ex)
                {
                    // Remove the rows added by this batch before reporting the failure.
                    State.MechanicalItems.RemoveRange(mechanicalBefore,
                        State.MechanicalItems.Count - mechanicalBefore);
                    State.ElectricalItems.RemoveRange(electricalBefore,
                        State.ElectricalItems.Count - electricalBefore);
                    State.ManualSourceRegistries.RemoveAll(record
                        => record.File.SequenceEqual(System.Security.Cryptography.SHA256.HashData(bytes))
                            && record.AllowedRows.SequenceEqual(batch.ResidualItems.Select(item => item.SourceRowKey)
                                .OrderBy(value => value, StringComparer.Ordinal)));
                    State.ImportAudits.RemoveAll(report => report.FileRecords.Any(record
                        => record.AccountingRole == SourceAccountingRole.ReviewedMepPartition.ToString()
                            && record.RelativePath == ManualSourceIndex.PartitionFile));
                    foreach (var file in batch.File) try { File.Delete(file.Path); } catch
                    { }
                    ReloadCollections();
                    _engineeringDependencyProject = Guid.Empty;
                    _costVersionKey = string.Empty;
                    RecalculateExportEligibility();
                    PriceReview.ItemsChanged();
                    throw new InvalidOperationException(
                        L("The reviewed source could not be saved. Manual items and source-partition metadata were not added.",
                            "تعذر حفظ المصدر المعتمد. لم تتم إضافة البنود اليدوية أو بيانات تقسيم المصدر."), ex);
                }
                TrimOperationLogs();
                ReloadCollections();
                _engineeringDependencyProject = Guid.Empty;
                _costVersionKey = string.Empty;
                RecalculateExportEligibility();
                PriceReview.ItemsChanged();
                await _partitions.DisposeAsync();
                _partitions = await _partitionRegistries.CloseAndClaimAsync(
                    State.ManualSourceRegistries);
                RefreshSourcePartitionPresentation();
                // Revalidate against an independent current snapshot, not the
                // registry-close validator itself.
                index.EnsureCurrent(CaptureSourcePartitionSnapshot());
                Status = L("Reviewed BOQ items added as a separate batch",
                    "تمت إضافة البنود المعتمدة من المقايسة كدُفعة منفصلة");
                ProgressDetail = $"{batch.Items.Count + batch.ResidualItems.Count} rows added · local registry saved";
                applied = true;
            });
        return applied;
    }
}
