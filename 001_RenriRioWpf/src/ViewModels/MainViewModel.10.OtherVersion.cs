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
// Kept out of the build; MainViewModel.10.cs joins the dock to this program's export paths.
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
    }}
