using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>
/// The cost-factor strip of one discipline's breakdown: a BreakdownPercentageBar bound to that
/// discipline's pricing editor, which the view model replaces when a project opens, and the
/// button that applies the shown percentages to every item of the discipline.
/// </summary>
internal sealed class BreakdownFactorBar : ContentControl
{
    private readonly Button _applyDefaults;
    private readonly MepDiscipline _discipline;

    public BreakdownFactorBar(MainViewModel viewModel, MepDiscipline discipline, bool arabic)
    {
        var bar = new BreakdownPercentageBar();
        bar.SetBinding(DataContextProperty, new Binding(discipline == MepDiscipline.Electrical
            ? nameof(MainViewModel.ElectricalPricing) : nameof(MainViewModel.MechanicalPricing)) { Source = viewModel });
        _discipline = discipline;
        _applyDefaults = new Button { Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            Command = discipline == MepDiscipline.Electrical ? viewModel.ApplyElectricalDefaultsCommand : viewModel.ApplyMechanicalDefaultsCommand };
        Content = new StackPanel { Children = { bar, _applyDefaults } };
        SetLanguage(arabic);
    }

    public void SetLanguage(bool arabic)
    {
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _applyDefaults.Content = arabic ? "تطبيق النسب على كل البنود" : $"Apply {_discipline} defaults";
    }
}
