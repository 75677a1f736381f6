/*
 * Code-behind for a WPF user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace RenriRio.Wpf;

public partial class MepCubeMark : UserControl
{
    /// <summary>
    /// InitializeComponent must run first, or named XAML elements stay null.
    /// </summary>
    public MepCubeMark() => InitializeComponent();
}
