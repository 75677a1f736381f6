using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// The shared helpers the MainViewModel pieces use: text in the user's language, change
/// notification, command re-query and the summary totals.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>The English or Arabic text, following the language the user chose.</summary>
    private string L(string english, string arabic) => _ui.Language == AppLanguage.Arabic ? arabic : english;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Stores the value and raises the change; false when the value was already there.</summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private static void RaiseCommandStates() => CommandManager.InvalidateRequerySuggested();

    /// <summary>The RFQ selection the Quotation Center works on.</summary>
    public RfqWorkspaceContext? ActiveRfqSelection => State.Procurement.CurrentRfq;

    /// <summary>
    /// Rebuilds both discipline totals from the rows that are part of the export; rows left out of
    /// the export package do not count.
    /// </summary>
    private void RecalculateBreakdownTotals()
    {
        _mechanicalTotal = MechanicalItems.Where(item => item.ScopePackageIncludedInExport).Sum(item => item.FinalAmount);
        _electricalTotal = ElectricalItems.Where(item => item.ScopePackageIncludedInExport).Sum(item => item.FinalAmount);
    }

    /// <summary>Recomputes the totals, brings the Import page's session up to the project's workbooks and tells the views that every summary figure may have moved.</summary>
    private void RaiseSummary()
    {
        RecalculateBreakdownTotals();
        RefreshImportSession();
        foreach (var name in SummaryProperties) OnPropertyChanged(name);
        RaiseCommandStates();
    }

    private static readonly string[] SummaryProperties =
    [
        nameof(ProjectName), nameof(ProjectCurrency), nameof(RootFolder), nameof(ProjectFolderDisplay),
        nameof(MechanicalCount), nameof(ElectricalCount), nameof(MechanicalLinkedCount), nameof(ElectricalLinkedCount),
        nameof(MechanicalMissingRateCount), nameof(ElectricalMissingRateCount), nameof(MechanicalReviewedCount), nameof(ElectricalReviewedCount),
        nameof(PricedItemCount), nameof(MissingRateCount), nameof(RfqSelectedCount), nameof(MechanicalRfqSelectedCount), nameof(ElectricalRfqSelectedCount),
        nameof(SupplierResponseCount), nameof(ReviewCount), nameof(KnowledgeReadyCount), nameof(KnowledgeReviewCount),
        nameof(MechanicalTotal), nameof(ElectricalTotal), nameof(GrandTotal), nameof(AcceptedWorkbookCount),
        nameof(LastProjectActivity), nameof(ProjectProgress), nameof(ProjectProgressText), nameof(LastImportSummary), nameof(ImportedFiles),
        nameof(MechanicalLocationSummary), nameof(ElectricalLocationSummary), nameof(MechanicalBuildingTypeSummary), nameof(ElectricalBuildingTypeSummary),
        nameof(MechanicalFilterOptions), nameof(ElectricalFilterOptions)
    ];

    /// <summary>How the breakdown is priced: the authority of the project's breakdown template selection.</summary>
    public BreakdownPricingAuthority BreakdownAuthority
    {
        get => State.CustomBreakdownTemplate.Authority;
        set
        {
            if (State.CustomBreakdownTemplate.Authority == value) return;
            State.CustomBreakdownTemplate.Authority = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The company template the project's selection points at, when it is in the library.</summary>
    public CustomBreakdownTemplateDefinition? SelectedCustomBreakdownTemplate =>
        State.CustomBreakdownTemplate.TemplateId is Guid id ? CustomBreakdownTemplates.FirstOrDefault(template => template.Id == id) : null;

    /// <summary>Reloads the company template library from the template service.</summary>
    public async Task RefreshCustomBreakdownTemplatesAsync(CancellationToken cancellationToken = default)
    {
        var templates = await _customTemplates.ListAsync(cancellationToken);
        CustomBreakdownTemplates.Clear();
        foreach (var template in templates) CustomBreakdownTemplates.Add(template);
        OnPropertyChanged(nameof(SelectedCustomBreakdownTemplate));
    }

    /// <summary>The single distinct value, the fallback when there are several, and empty when there are none.</summary>
    private static string ContextSummary(IEnumerable<string> values, string mixed)
    {
        var distinct = values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        return distinct.Length switch { 0 => string.Empty, 1 => distinct[0], _ => mixed };
    }

    /// <summary>A name usable as a file name: characters Windows refuses become underscores.</summary>
    private static string SafeName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var safe = new string((name ?? string.Empty).Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "MEP Project" : safe;
    }
}
