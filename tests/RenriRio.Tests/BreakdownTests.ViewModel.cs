/*
 * Builds a MainViewModel over a fresh temporary storage root and checks that the rate rail's
 * manual final rate rejects bad input. CreateViewModelAsync wires the repository, workbook probe,
 * localisation, exporters and embedded reference catalogues. Commercial access gets an unavailable
 * API client, so no network service is reached. Each test instance gets its own folder, which
 * Dispose deletes.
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

public sealed partial class BreakdownTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "renririo-breakdown-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The folder must exist before the preferences store and repository write under it.
    /// </summary>
    public BreakdownTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// WindowsFact is used because the view model is built with WPF interaction services.
    /// </summary>
    [WindowsFact]
    public async Task Manual_final_rate_from_the_rate_rail_needs_a_number_and_a_reason()
    {
        var viewModel = await CreateViewModelAsync();
        var item = new BoqItem { Description = "Pipe 50 mm", Unit = "m", Quantity = 12m };

        // Three cases are rejected in turn: a rate that does not parse, a negative rate, and a
        // reason that is only whitespace.
        await Assert.ThrowsAsync<ArgumentException>(() => viewModel.DirectFinalRateFromWorksheetAsync(item, "abc", "Supplier quote"));
        await Assert.ThrowsAsync<ArgumentException>(() => viewModel.DirectFinalRateFromWorksheetAsync(item, "-5", "Supplier quote"));
        await Assert.ThrowsAsync<ArgumentException>(() => viewModel.DirectFinalRateFromWorksheetAsync(item, "85.50", " "));
        // None of the rejected calls may write a rate onto the item.
        Assert.Null(item.EnteredRate);
    }

    private async Task<MainViewModel> CreateViewModelAsync()
    {
        // Built as App.OnStartup builds it, over a temporary storage root.
        var storage = new AppStorageOptions(_root, Path.Combine(_root, "Data", "mep-ralvino.db"),
            Path.Combine(_root, "Seed"), Path.Combine(_root, "Templates"));
        var repository = new SqliteProjectRepository(storage);
        // A null project id opens the repository without a registered project.
        repository.UseProject(null);
        await repository.InitializeAsync();
        var workbookProbe = new OpenXmlWorkbookProbeService();
        var interaction = new WpfUserInteraction(new LocalizationService(new UserPreferencesStore(Path.Combine(_root, "user-preferences.json"))));
        var reportExporter = new WorkbookReportExporter();
        var quotationExporter = new QuotationTemplateExporter();
        return new MainViewModel(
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
            commercialAccess: new CommercialAccessRuntime(new UnavailableCommercialAccessApiClient()));
    }
}
