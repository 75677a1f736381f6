using System.Windows.Controls;

namespace RenriRio.Wpf;

/// <summary>The product logo: the MEP cube mark, scaled to the size it is given.</summary>
public sealed class RalviNoBrandLogo : Viewbox
{
    public RalviNoBrandLogo()
    {
        Child = new MepCubeMark();
    }
}
