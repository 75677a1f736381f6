namespace RenriRio.Wpf.ViewModels;

/// <summary>Members the main window calls that the other view-model pieces do not hold.</summary>
public sealed partial class MainViewModel
{
    /// <summary>A discovery step that has finished: the status and detail are shown and the progress bar is cleared.</summary>
    public void ReportProjectDiscovery(string status, string detail) => ReportProjectDiscovery(status, detail, 0);
}
