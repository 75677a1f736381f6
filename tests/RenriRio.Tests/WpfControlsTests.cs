using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Services;
using Xunit;

namespace RenriRio.Tests;

public sealed class WpfControlsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "renririo-wpf-controls-" + Guid.NewGuid().ToString("N"));
    private string PreferencesFile => Path.Combine(_folder, "user-preferences.json");

    public WpfControlsTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Undo_send_delay_accepts_only_its_three_choices()
    {
        var store = new UserPreferencesStore(PreferencesFile);
        Assert.Equal(20, store.LoadUndoSendSeconds());

        store.SaveUndoSendSeconds(10);
        store.Save(AppLanguage.Arabic);
        Assert.Equal(10, store.LoadUndoSendSeconds());
        Assert.Equal(AppLanguage.Arabic, store.Load());
        Assert.Throws<ArgumentOutOfRangeException>(() => store.SaveUndoSendSeconds(15));

        // A hand-edited value outside the choices reads back as the default.
        File.WriteAllText(PreferencesFile, """{"Language":0,"UndoSendSeconds":45}""");
        Assert.Equal(20, store.LoadUndoSendSeconds());
    }

    [Fact]
    public void Quantity_sources_group_by_location_and_leave_duplicates_out()
    {
        var first = new SourceOccurrence(@"C:\boq\Tower A.xlsx", "Tower A.xlsx", "HVAC", 12, 10m, "1.1") { Location = "Level 1" };
        var sameLevel = first with { SourceRow = 14, Quantity = 5m };
        var untitled = new SourceOccurrence(@"C:\boq\Tower A.xlsx", "Tower A.xlsx", "HVAC", 20, 4m, "1.2") { Building = "Tower A", Floor = "Roof" };
        var duplicate = first with { SourceRow = 30, Quantity = 7m, MepQuantityCounted = false };
        var item = new QuantitySurveyRow(Guid.NewGuid(), "p", "Package", "1.1", "Duct", "m2", 20m, [first, sameLevel, untitled, duplicate]);

        var trace = QuantitySurveyLocations.Create(item);

        Assert.Equal([("Level 1", 15m, 2), ("Tower A / Roof", 4m, 1)], trace.Entries.Select(e => (e.Location, e.Quantity, e.Occurrences)));
        Assert.Equal(19m, trace.SourceQuantity);
        Assert.Equal(1m, trace.Difference);
        Assert.Equal("Level 1; Tower A / Roof", QuantitySurveyLocations.Summary(item));
    }
}
