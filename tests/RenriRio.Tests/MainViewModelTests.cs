/*
 * Builds MainViewModel over real storage in a fresh temporary root, with commercial access backed
 * by the unavailable API client, and checks that an instant drop of a workbook is refused. The
 * view model must raise one access request for NewProcessing and leave both item lists, the import
 * batches and the busy flag as before. The constructor creates the root and Dispose deletes it
 * recursively, so the database, preferences and workbook a test writes go with it.
 */
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Data;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Scanning;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Xunit;

namespace RenriRio.Tests;

public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
    /// folder name.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renririo-main-vm-" + Guid.NewGuid().ToString("N"));

    public MainViewModelTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    [WindowsFact]
    public async Task Unavailable_commercial_access_refuses_a_dropped_import_and_adds_no_item()
    {
        // Built as App.OnStartup builds it, over a temporary storage root and the access runtime
        // that stands when the licensing service is not configured.
        var storage = new AppStorageOptions(_root, Path.Combine(_root, "Data", "mep-ralvino.db"),
            Path.Combine(_root, "Seed"), Path.Combine(_root, "Templates"));
        var repository = new SqliteProjectRepository(storage);
        repository.UseProject(null);
        // The repository gets UseProject(null) and then InitializeAsync before the view model is
        // built over it.
        await repository.InitializeAsync();
        var workbookProbe = new OpenXmlWorkbookProbeService();
        var interaction = new WpfUserInteraction(new LocalizationService(new UserPreferencesStore(Path.Combine(_root, "user-preferences.json"))));
        var reportExporter = new WorkbookReportExporter();
        var quotationExporter = new QuotationTemplateExporter();
        var commercialAccess = new CommercialAccessRuntime(new UnavailableCommercialAccessApiClient());
        var viewModel = new MainViewModel(
            interaction,
            repository,
            workbookProbe,
            new FileSystemPackageFileEnumerator(),
            EmbeddedReferenceCatalog.LoadTaxonomy(),
            EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Mechanical),
            EmbeddedReferenceCatalog.LoadPrices(MepDiscipline.Electrical),
            reportExporter,
            quotationExporter,
            new BuildingBoqExporter(workbookProbe),
            new FullTenderPackageExporter(reportExporter, quotationExporter, workbookProbe, null),
            commercialAccess: commercialAccess);
        // Every feature the view model raises is collected, so the assert below fails on a second
        // request as well as on a missing one.
        var requested = new List<CommercialFeature>();
        viewModel.CommercialAccessRequested += requested.Add;
        var workbook = Path.Combine(_root, "Tender", "Mechanical BOQ.xlsx");
        // File.WriteAllBytes does not create folders, so the Tender folder is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(workbook)!);
        File.WriteAllBytes(workbook, [0x50, 0x4B, 0x03, 0x04]);

        await viewModel.RunInstantDropAsync([workbook], ImportWorkflowMode.BreakdownOnly, arabic: false);

        Assert.Equal([CommercialFeature.NewProcessing], requested);
        Assert.Empty(viewModel.MechanicalItems);
        Assert.Empty(viewModel.ElectricalItems);
        Assert.Empty(viewModel.State.ImportBatches);
        Assert.False(viewModel.IsBusy);
    }
}
