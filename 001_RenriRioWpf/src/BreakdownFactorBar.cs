using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>
/// The cost-factor strip of one discipline's breakdown: a BreakdownPercentageBar bound to that
/// discipline's pricing editor, which the view model replaces when a project opens.
/// </summary>
internal sealed class BreakdownFactorBar : ContentControl
{
    public BreakdownFactorBar(MainViewModel viewModel, MepDiscipline discipline, bool arabic)
    {
        var bar = new BreakdownPercentageBar();
        bar.SetBinding(DataContextProperty, new Binding(discipline == MepDiscipline.Electrical
            ? nameof(MainViewModel.ElectricalPricing) : nameof(MainViewModel.MechanicalPricing)) { Source = viewModel });
        Content = bar;
        SetLanguage(arabic);
    }

    public void SetLanguage(bool arabic) =>
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}
