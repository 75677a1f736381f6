using System.Globalization;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.ViewModels;

// Members the breakdown workspace's rate rail calls.
public sealed partial class MainViewModel
{
    /// <summary>Runs the action once the user confirms the question; a null question runs it at once.</summary>
    internal void RequestConfirmed(string? question, Action action)
    {
        if (question is null || _ui.Confirm(question)) action();
    }

    /// <summary>
    /// Manual mode keeps the shown final rate as an entered rate; calculated mode drops the entered
    /// rate so the build-up sets the final rate again.
    /// </summary>
    internal Task SetWorksheetRateModeAsync(MepDiscipline discipline, Guid itemId, bool manual)
    {
        var item = (discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems).Single(candidate => candidate.Id == itemId);
        if (manual == item.HasEnteredRate) return Task.CompletedTask;
        ApplyTenderValues([new TenderValueEdit(item, nameof(BoqItem.EnteredRate),
            manual ? new TenderRateOverride(item.FinalUnitRate, Environment.UserName, DateTimeOffset.UtcNow, "Final unit rate unlocked from the calculated build-up") : null!)],
            manual ? "Manual final unit rate" : "Calculated final unit rate");
        return SaveStateAsync();
    }

    /// <summary>An explicit final unit rate typed in the rate rail; it needs a non-negative number and a reason.</summary>
    internal Task DirectFinalRateFromWorksheetAsync(BoqItem item, string value, string reason)
    {
        if (!decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var rate) || rate < 0)
            throw new ArgumentException(L("Enter a valid non-negative unit rate.", "أدخل سعرًا صحيحًا غير سالب."));
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException(L("Record the reason for the manual final rate.", "سجل سبب السعر النهائي اليدوي."));
        ApplyTenderValues([new TenderValueEdit(item, nameof(BoqItem.EnteredRate),
            new TenderRateOverride(rate, Environment.UserName, DateTimeOffset.UtcNow, reason.Trim()))], "Manual final unit rate");
        return SaveStateAsync();
    }

    /// <summary>Includes or excludes a source package's items from the active breakdown and exports; saved with the project.</summary>
    internal Task SetPackageItemsIncludedAsync(IEnumerable<BoqItem> items, bool included)
    {
        foreach (var item in items) item.ScopePackageIncludedInExport = included;
        return SaveStateAsync();
    }
}
