/*
 * A modal WPF dialog lists project rows in one of three modes and returns the user's choice
 * through RequestedAction and a true DialogResult. In Detected mode the rows wrap discovery
 * candidates and carry checkboxes. In the other modes they wrap registered projects, with the
 * newest first. Each button handler checks the selection and either writes a status message and
 * returns early, or sets RequestedAction and closes the dialog. After the dialog closes, the
 * caller reads SelectedCandidates, SelectedRow or RequestedDisplayName. UpdateSummary reruns when
 * a row or the grid selection changes, so the counts and the primary button stay current.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public partial class ProjectWorkspaceWindow : Window
{
    private readonly RenriRio.Wpf.Services.LocalizationService? _localization;
    public ProjectWorkspaceWindow(
        ProjectWorkspaceMode mode,
        IEnumerable<ProjectDiscoveryCandidate> detected,
        IEnumerable<RegisteredProject> registered,
        RenriRio.Wpf.Services.LocalizationService? localization = null)
    {
        InitializeComponent();
        _localization = localization;
        Mode = mode;
        // Each mode reads only one source: detected in Detected mode and registered otherwise. A
        // project that was never opened sorts by its registration time. So a project registered
        // today but never opened sorts above one last opened yesterday.
        Rows = new ObservableCollection<ProjectWorkspaceRow>(mode == ProjectWorkspaceMode.Detected
            ? detected.Select(candidate => ProjectWorkspaceRow.FromCandidate(candidate, localization))
            : registered.OrderByDescending(project => project.LastOpenedAtUtc ?? project.RegisteredAtUtc)
                .Select(project => ProjectWorkspaceRow.FromProject(project, localization)));
        // XAML bindings resolve against this window, so they can reach Rows and the other public
        // properties.
        DataContext = this;
        SelectionColumn.Visibility = mode == ProjectWorkspaceMode.Detected ? Visibility.Visible : Visibility.Collapsed;
        ManagePanel.Visibility = mode == ProjectWorkspaceMode.Manage ? Visibility.Visible : Visibility.Collapsed;
        // These English texts are translated later, in the Loaded handler, but only when a
        // localization service was supplied.
        TitleText.Text = mode switch
        {
            ProjectWorkspaceMode.Detected => "Projects Detected",
            ProjectWorkspaceMode.Manage => "Manage Projects",
            _ => "Open Project"
        };
        SubtitleText.Text = mode switch
        {
            ProjectWorkspaceMode.Detected => "Select the folders you want to add to MEP RalviNo. Nothing is registered automatically.",
            ProjectWorkspaceMode.Manage => "Manage registrations only. Source folders and their contents remain untouched.",
            _ => "Open a registered project and restore its complete isolated workspace."
        };
        PrimaryButton.Content = mode == ProjectWorkspaceMode.Detected ? "Add Selected Projects" : "Open Project";
        // Manage mode hides the primary button, so its actions come only from the ManagePanel
        // buttons through ManageAction_Click.
        if (mode == ProjectWorkspaceMode.Manage) PrimaryButton.Visibility = Visibility.Collapsed;
        // An empty Browse list turns the primary button into a connect button. Primary_Click maps
        // an empty Rows to the Connect action.
        if (mode == ProjectWorkspaceMode.Browse && Rows.Count == 0)
        {
            StatusText.Text = "No projects connected yet. Connect a projects folder or open one individual project.";
            PrimaryButton.Content = "Connect Projects Folder";
            PrimaryButton.IsEnabled = true;
            EmptyIndividualButton.Visibility = Visibility.Visible;
        }
        UpdateSummary();
        // Handlers attach to the rows that exist now. Ticking a checkbox raises IsSelected, which
        // refreshes the counts and the button.
        foreach (var row in Rows) row.PropertyChanged += (_, _) => UpdateSummary();
        if (localization is not null)
        {
            // Translation waits until Loaded. ApplyTo runs first, then the texts set in code are
            // translated one by one. UpdateSummary reruns so the Arabic summary format can take
            // effect.
            Loaded += (_, _) =>
            {
                localization.ApplyTo(this);
                RenriRio.Wpf.Services.ArabicHeaderTypography.Apply(TitleText, localization.Language == AppLanguage.Arabic);
                TitleText.Text = localization.TranslateVisible(TitleText.Text);
                SubtitleText.Text = localization.TranslateVisible(SubtitleText.Text);
                StatusText.Text = localization.TranslateVisible(StatusText.Text);
                foreach (var column in ProjectsGrid.Columns)
                    if (column.Header is string header) column.Header = localization.TranslateVisible(header);
                UpdateSummary();
            };
        }
    }

    public ProjectWorkspaceMode Mode { get; }
    public ObservableCollection<ProjectWorkspaceRow> Rows { get; }
    public ProjectWorkspaceAction RequestedAction { get; private set; }
    public ProjectWorkspaceRow? SelectedRow => ProjectsGrid.SelectedItem as ProjectWorkspaceRow;
    /// <summary>
    /// Only rows that carry a candidate are counted, so this list is empty outside Detected mode.
    /// Each read builds a new array.
    /// </summary>
    public IReadOnlyList<ProjectDiscoveryCandidate> SelectedCandidates =>
        Rows.Where(row => row.IsSelected && row.Candidate is not null).Select(row => row.Candidate!).ToArray();
    public string RequestedDisplayName => RenameTextBox.Text.Trim();

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Detected mode needs at least one ticked candidate before Add is returned.
        if (Mode == ProjectWorkspaceMode.Detected)
        {
            if (SelectedCandidates.Count == 0)
            {
                StatusText.Text = _localization?.TranslateVisible("Select at least one detected project first.") ?? "Select at least one detected project first.";
                return;
            }
            RequestedAction = ProjectWorkspaceAction.Add;
        }
        else
        {
            // This branch is reachable only through the empty Browse state, where the button reads
            // as connect.
            if (Rows.Count == 0) { RequestedAction = ProjectWorkspaceAction.Connect; DialogResult = true; return; }
            // Opening needs a selected row that wraps a registered project, not just any selected
            // row.
            if (SelectedRow?.Project is null)
            {
                StatusText.Text = _localization?.TranslateVisible("Select a registered project first.") ?? "Select a registered project first.";
                return;
            }
            RequestedAction = ProjectWorkspaceAction.Open;
        }
        DialogResult = true;
    }

    private void OpenIndividual_Click(object sender, RoutedEventArgs e)
    {
        RequestedAction = ProjectWorkspaceAction.OpenIndividual;
        DialogResult = true;
    }

    private void ManageAction_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow?.Project is null)
        {
            StatusText.Text = _localization?.TranslateVisible("Select a project first.") ?? "Select a project first.";
            return;
        }
        // The clicked element's Tag is parsed as an action name. A missing or unparseable Tag
        // gives Cancel, which still closes the dialog with a true result.
        RequestedAction = Enum.TryParse<ProjectWorkspaceAction>((sender as FrameworkElement)?.Tag?.ToString(), out var action)
            ? action
            : ProjectWorkspaceAction.Cancel;
        // Rename needs a display name that is not blank once trimmed. Otherwise the dialog stays
        // open.
        if (RequestedAction == ProjectWorkspaceAction.Rename && string.IsNullOrWhiteSpace(RequestedDisplayName))
        {
            StatusText.Text = _localization?.TranslateVisible("Enter a display name first.") ?? "Enter a display name first.";
            return;
        }
        DialogResult = true;
    }

    private void ProjectsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selecting a row fills the rename box with its current name, so a rename starts from that
        // name.
        if (SelectedRow is not null) RenameTextBox.Text = SelectedRow.DisplayName;
        UpdateSummary();
    }
    private void ProjectsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double-click opens a project only in Browse mode. It goes through Primary_Click, so
        // the same checks apply.
        if (Mode == ProjectWorkspaceMode.Browse && SelectedRow?.Project is not null) Primary_Click(sender, e);
    }
    private void UpdateSummary()
    {
        // The Arabic format is used only when a localization service is present and set to Arabic.
        // With a null service the English text is shown.
        SelectionSummary.Text = _localization?.Language == AppLanguage.Arabic
            ? (Mode == ProjectWorkspaceMode.Detected ? $"تم تحديد {Rows.Count(row => row.IsSelected):N0} · تم اكتشاف {Rows.Count:N0}" : $"{Rows.Count:N0} مشروع مسجل")
            : (Mode == ProjectWorkspaceMode.Detected ? $"{Rows.Count(row => row.IsSelected):N0} selected · {Rows.Count:N0} detected" : $"{Rows.Count:N0} registered project(s)");
        // In Detected mode at least one row must be ticked. In the other modes the list must be
        // empty (connect), or the selected row's project must be Available. For example, selecting
        // a Missing project disables the button.
        PrimaryButton.IsEnabled = Mode == ProjectWorkspaceMode.Detected ? Rows.Any(row => row.IsSelected)
            : Rows.Count == 0 || SelectedRow?.Project?.Availability == ProjectAvailability.Available;
    }
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling closes with a false result and leaves RequestedAction unchanged.
        DialogResult = false;
    }
}

/// <summary>
/// A grid row that wraps either a discovery candidate or a registered project. IsSelected is the
/// only property that raises PropertyChanged. The other properties are fixed when the row is built.
/// </summary>
public sealed class ProjectWorkspaceRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// The factory methods set this. It is used only to translate the availability text.
    /// </summary>
    private RenriRio.Wpf.Services.LocalizationService? Localization { get; init; }
    public bool IsSelected { get => _isSelected; set { if (_isSelected != value) { _isSelected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected))); } } }
    public string DisplayName { get; init; } = string.Empty;
    public string RootPath { get; init; } = string.Empty;
    public DateTimeOffset LastModifiedUtc { get; init; }
    public long ApproximateSizeBytes { get; init; }
    public ProjectAvailability Availability { get; init; }
    public ProjectDiscoveryCandidate? Candidate { get; init; }
    public RegisteredProject? Project { get; init; }
    /// <summary>
    /// DateTimeOffset.MinValue counts as unknown and shows a dash. Other values are shown in local
    /// time.
    /// </summary>
    public string LastModifiedDisplay => LastModifiedUtc == DateTimeOffset.MinValue ? "—" : LastModifiedUtc.ToLocalTime().ToString("dd MMM yyyy, HH:mm");
    /// <summary>
    /// Units are binary, and the first size at or below the value wins. For example, 1572864 bytes
    /// is 1.5 × 1048576, so it shows "1.5 MB". A value of 2048 shows "2 KB", and zero or less shows
    /// a dash.
    /// </summary>
    public string SizeDisplay => ApproximateSizeBytes <= 0 ? "—"
        : ApproximateSizeBytes >= 1073741824 ? $"{ApproximateSizeBytes / 1073741824d:N1} GB"
        : ApproximateSizeBytes >= 1048576 ? $"{ApproximateSizeBytes / 1048576d:N1} MB" : $"{ApproximateSizeBytes / 1024d:N0} KB";
    public string AvailabilityDisplay
    {
        get
        {
            // Only Missing and Inaccessible get their own messages. Any other availability value
            // shows as Available.
            var value = Availability switch
            {
                ProjectAvailability.Missing => "Source folder unavailable",
                ProjectAvailability.Inaccessible => "Source folder inaccessible",
                _ => "Available"
            };
            return Localization?.TranslateVisible(value) ?? value;
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Only Candidate is set here, which is how SelectedCandidates picks out the detected rows.
    /// </summary>
    public static ProjectWorkspaceRow FromCandidate(ProjectDiscoveryCandidate candidate, RenriRio.Wpf.Services.LocalizationService? localization = null) =>
        new() { DisplayName = candidate.DisplayName, RootPath = candidate.RootPath,
            LastModifiedUtc = candidate.LastModifiedUtc, ApproximateSizeBytes = candidate.ApproximateSizeBytes,
            Availability = candidate.Availability, Candidate = candidate, Localization = localization };
    /// <summary>
    /// Only Project is set here, which the open and manage handlers check through
    /// SelectedRow.Project.
    /// </summary>
    public static ProjectWorkspaceRow FromProject(RegisteredProject project, RenriRio.Wpf.Services.LocalizationService? localization = null) =>
        new() { DisplayName = project.DisplayName, RootPath = project.RootPath,
            LastModifiedUtc = project.LastModifiedUtc, ApproximateSizeBytes = project.ApproximateSizeBytes,
            Availability = project.Availability, Project = project, Localization = localization };
}
