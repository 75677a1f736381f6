/*
 * Wraps an amber EngineeringIcon of the Warning kind, drawn at 24 × 24 in colour RGB 217, 119, 6,
 * in a Viewbox so it scales to the space its host gives it.
 */
using System.Windows.Controls;

namespace RenriRio.Wpf.Controls;

/// <summary>The amber warning triangle shown beside cost-evidence warnings.</summary>
public sealed class EngineeringWarningIcon : Viewbox
{
    public EngineeringWarningIcon()
    {
        Child = new EngineeringIcon
        {
            Kind = EngineeringIconKind.Warning,
            Width = 24,
            Height = 24,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6))
        };
    }
}
