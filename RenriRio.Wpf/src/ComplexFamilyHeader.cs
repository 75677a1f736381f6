/*
 * A header control for one group of a grouped collection view. It asks its owner workspace to
 * build the header content, and rebuilds when its data context changes or when it loads. A
 * companion converter derives a usable width from an available width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RenriRio.Wpf;

public sealed class ComplexFamilyHeader : ContentControl
{
    /// <summary>
    /// The workspace that builds the header content; while this is unset, Refresh leaves the
    /// content unchanged.
    /// </summary>
    public static readonly DependencyProperty OwnerProperty =
        DependencyProperty.Register(nameof(Owner), typeof(ComplexBreakdownWorkspaceControl), typeof(ComplexFamilyHeader));

    public static readonly DependencyProperty IsFamilyProperty =
        DependencyProperty.Register(nameof(IsFamily), typeof(bool), typeof(ComplexFamilyHeader));

    public ComplexBreakdownWorkspaceControl? Owner
    {
        get => (ComplexBreakdownWorkspaceControl?)GetValue(OwnerProperty);
        set => SetValue(OwnerProperty, value);
    }

    public bool IsFamily
    {
        get => (bool)GetValue(IsFamilyProperty);
        set => SetValue(IsFamilyProperty, value);
    }

    public ComplexFamilyHeader()
    {
        DataContextChanged += (_, _) => Refresh();
        Loaded += (_, _) => Refresh();
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    public void Refresh()
    {
        // Skips the rebuild while keyboard focus is inside the header, so content the user is
        // editing is not swapped out.
        if (IsKeyboardFocusWithin) return;
        if (DataContext is CollectionViewGroup group && Owner is not null)
            Content = Owner.BuildFamilyHeader(group, IsFamily);
    }
}

internal sealed class FamilyWidthConverter : IValueConverter
{
    /// <summary>
    /// Subtracts 38 from the incoming width with a floor of 160, so 180 gives 160 and 300 gives
    /// 262. A value that is not a double is treated as 270 and gives 232.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Math.Max(160d, (value is double width ? width : 270d) - 38d);

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
