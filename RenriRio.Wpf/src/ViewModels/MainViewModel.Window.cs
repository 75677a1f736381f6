using RenriRio.Core.Domain;

namespace RenriRio.Wpf.ViewModels;

/// <summary>Members the main window calls that the other view-model pieces do not hold.</summary>
public sealed partial class MainViewModel
{
    /// <summary>A discovery step that has finished: the status and detail are shown and the progress bar is cleared.</summary>
    public void ReportProjectDiscovery(string status, string detail) => ReportProjectDiscovery(status, detail, 0);

    /// <summary>Takes a scope package of one discipline into the export (or out of it); the totals follow and the project is saved.</summary>
    public async Task SetScopePackageIncludedAsync(MepDiscipline discipline, string key, bool included)
    {
        var items = ScopePackageItems(discipline, key).Where(item => item.ScopePackageIncludedInExport != included).ToArray();
        if (items.Length == 0) return;
        foreach (var item in items) item.ScopePackageIncludedInExport = included;
        RaiseSummary();
        await SaveStateAsync();
    }

    /// <summary>Remembers whether a scope package group is folded in the breakdown grid.</summary>
    public async Task SetScopePackageCollapsedAsync(MepDiscipline discipline, string key, bool collapsed)
    {
        var items = ScopePackageItems(discipline, key).Where(item => item.ScopePackageCollapsed != collapsed).ToArray();
        if (items.Length == 0) return;
        foreach (var item in items) item.ScopePackageCollapsed = collapsed;
        await SaveStateAsync();
    }

    private IEnumerable<BoqItem> ScopePackageItems(MepDiscipline discipline, string key) =>
        (discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems)
            .Where(item => string.Equals(item.ScopePackageKey, key, StringComparison.OrdinalIgnoreCase));
}
