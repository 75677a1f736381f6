using System.Windows;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    /// <summary>The hidden-sections menu, opened from the breakdown workspace's toolbar.</summary>
    internal void OpenHiddenSourcePartitions(object sender) => OpenHiddenSourcePartitions_Click(sender, new RoutedEventArgs());
}
