using System.Windows;

namespace RenriRio.Wpf;

/// <summary>
/// Keys of the calendar styles that date pickers use; the styles live in Themes/AppResources.xaml.
/// </summary>
public static class ModernCalendarResources
{
    public static ComponentResourceKey InteractiveEngineeringCalendarStyleKey { get; } =
        new(typeof(ModernCalendarResources), "InteractiveEngineeringCalendarStyle");
}
