using RenriRio.Core.Domain;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// The breakdown format the export dock and the template windows choose: a built-in layout or a
/// company template from the library, over the template service.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>Uses the built-in breakdown, the second layout when asked.</summary>
    internal async Task UseStandardBreakdownAsync(bool secondLayout)
    {
        State.CustomBreakdownTemplate.BuiltInLayout = secondLayout ? "option2" : "default";
        BreakdownAuthority = BreakdownPricingAuthority.RalviNoStandard;
        await SaveStateAsync();
    }
}
