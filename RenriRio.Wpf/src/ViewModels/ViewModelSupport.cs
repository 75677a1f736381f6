global using BreakdownRowViewModel = RenriRio.Core.Domain.BoqItem;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// A command over an async delegate. It refuses to start again while its own run is in progress,
/// and WPF asks CanExecute again whenever it re-queries commands.
/// </summary>
public sealed class AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _running = true;
        try { await ExecuteAsync(); }
        finally { _running = false; CommandManager.InvalidateRequerySuggested(); }
    }

    public Task ExecuteAsync() => execute();
}

/// <summary>
/// An observable collection whose contents can be replaced or extended with one Reset
/// notification instead of one per item.
/// </summary>
public sealed class BatchObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceWith(IEnumerable<T> items)
    {
        var next = items.ToList();
        Items.Clear();
        foreach (var item in next) Items.Add(item);
        RaiseReset();
    }

    public void AddRange(IEnumerable<T> items)
    {
        var added = false;
        foreach (var item in items) { Items.Add(item); added = true; }
        if (added) RaiseReset();
    }

    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>
/// One cost-factor percentage changed in a discipline's pricing editor; rates are fractions.
/// </summary>
public sealed class BreakdownPricingChangedEventArgs(BreakdownCostFactor factor, decimal previousRate, decimal newRate, ManualNumericInput? numericInput) : EventArgs
{
    public BreakdownCostFactor Factor { get; } = factor;
    public decimal PreviousRate { get; } = previousRate;
    public decimal NewRate { get; } = newRate;
    public ManualNumericInput? NumericInput { get; } = numericInput;
}

/// <summary>
/// The percentage view of one discipline's pricing defaults. Each factor is shown in percent and
/// stored in the model as a fraction; a changed factor raises Changed so the items can follow.
/// VAT is not one of the scoped factors and raises no Changed.
/// </summary>
public sealed class BreakdownPercentageEditor(MepDiscipline discipline, DisciplinePricingDefaults model) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<BreakdownPricingChangedEventArgs>? Changed;

    public MepDiscipline Discipline { get; } = discipline;
    public string DisciplineName => Discipline.ToString();
    public DisciplinePricingDefaults Model { get; } = model;
    public CostFactorApplyScope ApplyScope { get; set; } = CostFactorApplyScope.All;
    /// <summary>True once a percentage changed since the project was last saved.</summary>
    public bool IsDirty { get; private set; }
    public void MarkSaved() => IsDirty = false;

    public decimal VatPercent { get => Percent(Model.VatRate); set => Set(Model.VatRate, rate => Model.VatRate = rate, value, null); }
    public decimal FreightDeliveryPercent { get => Percent(Model.TransportationRate); set => Set(Model.TransportationRate, rate => Model.TransportationRate = rate, value, BreakdownCostFactor.FreightDelivery); }
    public decimal StorageHandlingPercent { get => Percent(Model.StorageHandlingRate); set => Set(Model.StorageHandlingRate, rate => Model.StorageHandlingRate = rate, value, BreakdownCostFactor.StorageHandling); }
    public decimal WastagePercent { get => Percent(Model.WastageRate); set => Set(Model.WastageRate, rate => Model.WastageRate = rate, value, BreakdownCostFactor.Wastage); }
    public decimal SmallToolsPercent { get => Percent(Model.ToolsRate); set => Set(Model.ToolsRate, rate => Model.ToolsRate = rate, value, BreakdownCostFactor.SmallTools); }
    public decimal PlantEquipmentPercent { get => Percent(Model.PlantEquipmentRate); set => Set(Model.PlantEquipmentRate, rate => Model.PlantEquipmentRate = rate, value, BreakdownCostFactor.PlantEquipment); }
    public decimal TestingCommissioningPercent { get => Percent(Model.TestingRate); set => Set(Model.TestingRate, rate => Model.TestingRate = rate, value, BreakdownCostFactor.TestingCommissioning); }
    public decimal SiteIndirectsPercent { get => Percent(Model.HseQaQcBimRate); set => Set(Model.HseQaQcBimRate, rate => Model.HseQaQcBimRate = rate, value, BreakdownCostFactor.SiteIndirectsPreliminaries); }
    public decimal RiskContingencyPercent { get => Percent(Model.RiskContingencyRate); set => Set(Model.RiskContingencyRate, rate => Model.RiskContingencyRate = rate, value, BreakdownCostFactor.RiskContingency); }
    public decimal CorporateOverheadPercent { get => Percent(Model.OverheadsRate); set => Set(Model.OverheadsRate, rate => Model.OverheadsRate = rate, value, BreakdownCostFactor.CorporateOverhead); }
    public decimal TargetProfitMarginPercent { get => Percent(Model.TargetProfitMarginRate); set => Set(Model.TargetProfitMarginRate, rate => Model.TargetProfitMarginRate = rate, value, BreakdownCostFactor.TargetProfitMargin); }

    /// <summary>Keeps the typed expression behind a percentage so it can be shown and exported again.</summary>
    public void RememberExpression(string property, NumericExpressionResult result) =>
        Model.NumericInputs[property] = new ManualNumericInput(result.OriginalText, result.Value, result.ExcelFormula ?? result.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    private static decimal Percent(decimal rate) => Math.Round(rate * 100m, 4, MidpointRounding.AwayFromZero);

    private void Set(decimal previousRate, Action<decimal> store, decimal percent, BreakdownCostFactor? factor, [System.Runtime.CompilerServices.CallerMemberName] string property = "")
    {
        var rate = Math.Round(percent / 100m, 6, MidpointRounding.AwayFromZero);
        if (rate == previousRate) return;
        store(rate);
        IsDirty = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        if (factor is { } changed)
            Changed?.Invoke(this, new BreakdownPricingChangedEventArgs(changed, previousRate, rate, Model.ExpressionForRate(property, rate)));
    }
}

/// <summary>
/// A QS analysis edit: the item's analyses before and after, and every occurrence it touched.
/// </summary>
internal sealed record QsAnalysisEditChange(
    Guid ItemId,
    IReadOnlyList<ProjectAnalysisInstance> Before,
    IReadOnlyList<ProjectAnalysisInstance> After,
    IReadOnlyList<Guid>? ItemIds = null);

/// <summary>
/// The cost-factor inputs of the pricing editor that accept a typed expression (VAT is checked apart).
/// </summary>
internal static class CostFactorExpression
{
    private static readonly HashSet<string> FactorInputs = new(StringComparer.Ordinal)
    {
        nameof(BreakdownPercentageEditor.FreightDeliveryPercent), nameof(BreakdownPercentageEditor.StorageHandlingPercent),
        nameof(BreakdownPercentageEditor.WastagePercent), nameof(BreakdownPercentageEditor.SmallToolsPercent),
        nameof(BreakdownPercentageEditor.PlantEquipmentPercent), nameof(BreakdownPercentageEditor.TestingCommissioningPercent),
        nameof(BreakdownPercentageEditor.SiteIndirectsPercent), nameof(BreakdownPercentageEditor.RiskContingencyPercent),
        nameof(BreakdownPercentageEditor.CorporateOverheadPercent), nameof(BreakdownPercentageEditor.TargetProfitMarginPercent)
    };

    public static bool IsScientificInputName(string name) => FactorInputs.Contains(name);
}
