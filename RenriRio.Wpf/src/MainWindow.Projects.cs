/*
 * Runs the main window's slide-in navigation overlay, its external website and support links, the
 * project registry commands, and the periodic commercial-access checks. The overlay's open, close
 * and immediate-close methods share one state field with four values (Closed, Opening, Open,
 * Closing). Each animation's Completed handler changes that state only if it is still the state
 * the animation began in, so if the user reverses direction part-way, the newer request wins.
 * Project commands pair a registry, which persists projects, connected roots and settings, with a
 * discovery service that scans folders. After a scan the registry is updated and reloaded, and
 * only candidates whose paths match no registered project are offered to the user. Commercial
 * access is refreshed on a timer and when the window is activated, one refresh at a time, and
 * monitoring stops when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RenriRio.Core;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Slides the overlay in from the side rail: it starts 10 units off its resting position and
    /// reaches X = 0 in 115 ms, while the overlay fades from 0.96 to 1 and its boundary shadow
    /// grows from 0.02 to 0.24.
    /// </summary>
    private void OpenMotionNavigation()
    {
        // This runs before the early return, so a pending delayed close is cancelled even when the
        // overlay is already open or opening.
        _navigationCloseTimer.Stop();

        // Repeated requests while the overlay is opening or open do nothing, so hover or click
        // storms cannot restart the slide.
        if (_navigationState is NavigationMotionState.Opening or NavigationMotionState.Open)
        {
            return;
        }

        AnimateHomePreviewSidebar(true);
        // Passing null removes any animation still holding its final value from an earlier open or
        // close; otherwise that held value would override the start values assigned just below.
        NavigationTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        MotionNavigation.BeginAnimation(UIElement.OpacityProperty, null);
        NavigationBoundaryShadow.BeginAnimation(DropShadowEffect.OpacityProperty, null);

        // In Arabic the layout is right-to-left, so the shadow points the other way (180 degrees)
        // and the slide starts at +10 instead of -10.
        NavigationBoundaryShadow.Direction = _localization.Language == AppLanguage.Arabic ? 180 : 0;
        NavigationBoundaryShadow.Opacity = .02;
        double start = _localization.Language == AppLanguage.Arabic ? 10 : -10;
        NavigationTranslate.X = start;
        MotionNavigation.Opacity = .96;
        // The rail is hidden and ignores input while the overlay covers it, so only one of the two
        // takes clicks.
        SidebarRail.IsHitTestVisible = false;
        SidebarRail.Opacity = 0;
        MotionNavigation.Visibility = Visibility.Visible;
        MotionNavigation.IsHitTestVisible = true;
        SidebarJoinMask.Visibility = Visibility.Collapsed;
        _navigationState = NavigationMotionState.Opening;

        var easing = new CubicEase
        {
            EasingMode = EasingMode.EaseOut
        };
        var translateAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(115))
        {
            EasingFunction = easing
        };
        // Moves to Open only if nothing has changed the state since this open began; if a close
        // started during the 115 ms slide, the state is already Closing and is left alone.
        translateAnimation.Completed += (_, _) =>
        {
            if (_navigationState == NavigationMotionState.Opening)
            {
                _navigationState = NavigationMotionState.Open;
            }
        };

        NavigationTranslate.BeginAnimation(TranslateTransform.XProperty, translateAnimation);
        MotionNavigation.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(90))
            {
                EasingFunction = easing
            });
        NavigationBoundaryShadow.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation(.24, TimeSpan.FromMilliseconds(115))
            {
                EasingFunction = easing
            });
    }

    /// <summary>
    /// Reverses the open animation. The overlay moves 8 units back toward the rail in 90 ms while
    /// the shadow fades to 0.02, and the overlay's final cleanup runs when the 80 ms opacity
    /// animation completes.
    /// </summary>
    private void CloseMotionNavigation()
    {
        // A close request while already closing or closed is ignored, so the Completed cleanup
        // runs once per close.
        if (_navigationState is NavigationMotionState.Closed or NavigationMotionState.Closing)
        {
            return;
        }

        AnimateHomePreviewSidebar(false);
        _navigationCloseTimer.Stop();
        NavigationTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        MotionNavigation.BeginAnimation(UIElement.OpacityProperty, null);
        NavigationBoundaryShadow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        // Input is disabled at the start of the close rather than at the end, so clicks during the
        // 90 ms slide-out do not reach the overlay.
        MotionNavigation.IsHitTestVisible = false;
        _navigationState = NavigationMotionState.Closing;

        // This mirrors the open direction: Arabic slides to +8, other languages to -8.
        double end = _localization.Language == AppLanguage.Arabic ? 8 : -8;
        var easing = new CubicEase
        {
            EasingMode = EasingMode.EaseIn
        };
        var translateAnimation = new DoubleAnimation(end, TimeSpan.FromMilliseconds(90))
        {
            EasingFunction = easing
        };
        var opacityAnimation = new DoubleAnimation(.96, TimeSpan.FromMilliseconds(80))
        {
            EasingFunction = easing
        };
        // If an open began before this animation finished, the state is Opening, and collapsing
        // here would hide the overlay that is now opening.
        opacityAnimation.Completed += (_, _) =>
        {
            if (_navigationState != NavigationMotionState.Closing)
            {
                return;
            }

            // The position and opacity are reset to their resting values so the overlay starts
            // clean next time; the next open also clears any held animations before setting its
            // own start values.
            MotionNavigation.Visibility = Visibility.Collapsed;
            MotionNavigation.Opacity = 1;
            NavigationTranslate.X = 0;
            SidebarRail.Opacity = 1;
            SidebarRail.IsHitTestVisible = true;
            // The shadow animation is removed before its opacity is set to 0; while the animation
            // held its 0.02 end value, the plain assignment would not show.
            NavigationBoundaryShadow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
            NavigationBoundaryShadow.Opacity = 0;
            _navigationState = NavigationMotionState.Closed;
        };

        NavigationTranslate.BeginAnimation(TranslateTransform.XProperty, translateAnimation);
        MotionNavigation.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        NavigationBoundaryShadow.BeginAnimation(DropShadowEffect.OpacityProperty,
            new DoubleAnimation(.02, TimeSpan.FromMilliseconds(90))
            {
                EasingFunction = easing
            });
    }

    /// <summary>
    /// Resets the overlay to the final closed layout at once, with no animation. It clears held
    /// animations, restores the rail and sets the state straight to Closed, so later open and close
    /// calls see a consistent state.
    /// </summary>
    private void SetNavigationClosedImmediately()
    {
        _navigationCloseTimer.Stop();
        NavigationTranslate.BeginAnimation(TranslateTransform.XProperty, null);
        MotionNavigation.BeginAnimation(UIElement.OpacityProperty, null);
        NavigationBoundaryShadow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        NavigationBoundaryShadow.Opacity = 0;
        NavigationTranslate.X = 0;
        MotionNavigation.Opacity = 1;
        MotionNavigation.Visibility = Visibility.Collapsed;
        MotionNavigation.IsHitTestVisible = false;
        SidebarRail.Opacity = 1;
        SidebarRail.IsHitTestVisible = true;
        SidebarJoinMask.Visibility = Visibility.Collapsed;
        _navigationState = NavigationMotionState.Closed;
    }

    private void NavigateImport_Click(object sender, RoutedEventArgs e) =>
        NavigateTo(AppPage.Import);

    /// <summary>
    /// Opens the product website with the shell; if that fails, the user sees a localized message.
    /// </summary>
    private void HomeWebsiteLink_Click(object sender, RoutedEventArgs e) =>
        OpenExternalContact("https://www.product-site.example",
            _localization.Language == AppLanguage.Arabic
                ? "تعذر فتح موقع MEP RalviNo في المتصفح الافتراضي."
                : "MEP RalviNo could not open the website in the default browser.");

    /// <summary>
    /// Tries the default mail application first. If no handler opens the address, it copies the
    /// support address to the clipboard and tells the user, and if both fail it shows a combined
    /// failure message.
    /// </summary>
    private void HomeSupportLink_Click(object sender, RoutedEventArgs e)
    {
        // Passing null for the failure message suppresses OpenExternalContact's own notice, so the
        // user sees only the fallback messages below.
        if (OpenExternalContact("mailto:support@product-site.example?subject=MEP%20Estimate-X%20Support", null))
        {
            return;
        }

        // The clipboard can throw ExternalException when another process holds it open, so this
        // fallback is guarded as well.
        try
        {
            Clipboard.SetText("support@product-site.example");
            _interaction.Info(_localization.Language == AppLanguage.Arabic
                ? "لا يتوفر تطبيق بريد افتراضي. تم نسخ عنوان الدعم."
                : "No default mail application is available. The support address was copied.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
        {
            _interaction.Info(_localization.Language == AppLanguage.Arabic
                ? "تعذر فتح تطبيق البريد أو نسخ عنوان الدعم."
                : "The mail application could not be opened and the support address could not be copied.");
        }
    }

    /// <summary>
    /// Hands the target to the operating system shell, which resolves web addresses and mailto
    /// links to the default handler. It returns true when the launch call does not throw, and false
    /// for the three exception types caught. A message is shown only when a non-blank failure
    /// message is supplied.
    /// </summary>
    private bool OpenExternalContact(string target, string? failureMessage)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            if (!string.IsNullOrWhiteSpace(failureMessage))
            {
                _interaction.Info(failureMessage);
            }

            return false;
        }
    }

    /// <summary>
    /// These async void handlers only forward to Task-returning methods, so the same workflows can
    /// also be awaited from other code in this window.
    /// </summary>
    private async void ConnectProjectsFolder_Click(object sender, RoutedEventArgs e) =>
        await ConnectProjectsFolderAsync();

    private async void OpenIndividualProject_Click(object sender, RoutedEventArgs e) =>
        await OpenIndividualProjectAsync();

    private async void OpenProjects_Click(object sender, RoutedEventArgs e) =>
        await ShowRegisteredProjectsAsync();

    private async void ManageProjects_Click(object sender, RoutedEventArgs e) =>
        await ShowManageProjectsAsync();

    private async void RescanProjects_Click(object sender, RoutedEventArgs e) =>
        await RescanConnectedRootsAsync(offerNewProjects: true);

    /// <summary>
    /// The registry is loaded first so the settings dialog opens with the currently saved values;
    /// nothing is saved unless the dialog returns true.
    /// </summary>
    private async void ProjectDiscoverySettings_Click(object sender, RoutedEventArgs e)
    {
        if (!TryUseProjectRegistry()) return;
        var registry = await _projectRegistry!.LoadAsync();
        var settings = new ProjectDiscoverySettingsWindow(registry.Settings, _localization)
        {
            Owner = this
        };
        if (settings.ShowDialog() == true)
        {
            await _projectRegistry.SaveSettingsAsync(settings.Result!);
            _viewModel.ReportProjectDiscovery("Discovery settings saved",
                "Project folder discovery preferences were updated.");
        }
    }

    /// <summary>
    /// The root is saved to the registry before scanning, so it stays connected even if the scan is
    /// later cancelled or fails. A blank or cancelled folder choice ends the command with no
    /// change.
    /// </summary>
    private async Task ConnectProjectsFolderAsync()
    {
        if (!TryUseProjectRegistry()) return;
        var folder = _interaction.SelectFolder("Connect Projects Folder");
        if (string.IsNullOrWhiteSpace(folder)) return;
        await _projectRegistry!.ConnectRootAsync(folder);
        await ScanAndOfferRegistrationAsync(folder);
    }

    private async Task OpenIndividualProjectAsync()
    {
        if (!TryUseProjectRegistry()) return;
        var folder = _interaction.SelectFolder("Open Individual Project");
        if (string.IsNullOrWhiteSpace(folder)) return;
        // The selected folder's parent is passed as the parent root; for a drive root, which has
        // no parent, the folder itself is used.
        var candidate = await _projectDiscovery!.InspectProjectAsync(folder, Path.GetDirectoryName(folder) ?? folder);
        // A single inspected folder goes through the same detected-projects dialog as a full scan,
        // so registration follows one path.
        await ShowDetectedProjectsAsync(
        [
            candidate
        ]);
    }

    /// <summary>
    /// Scans one root with progress reporting, then writes the results to the registry, reloads it,
    /// and offers only the unregistered candidates. A cancelled scan reports its status but offers
    /// nothing.
    /// </summary>
    private async Task ScanAndOfferRegistrationAsync(string rootPath)
    {
        if (!TryUseProjectRegistry()) return;
        // Starting a new scan cancels any scan still running through the shared token source, so
        // only the latest scan reports progress and offers results.
        _projectDiscoveryCts?.Cancel();
        _projectDiscoveryCts = new CancellationTokenSource();
        try
        {
            var registry = await _projectRegistry!.LoadAsync(_projectDiscoveryCts.Token);
            // Progress<T> captures the UI context when it is created, so these callbacks update
            // the view model on the UI thread.
            var progress = new Progress<ProjectDiscoveryProgress>(value =>
            {
                // This avoids division by zero before the total is known. For example, 3 of 12
                // folders processed gives 25 percent.
                var percent = value.Total == 0 ? 0 : value.Processed * 100d / value.Total;
                _viewModel.ReportProjectDiscovery("Scanning projects",
                    $"{value.Message}: {Path.GetFileName(value.CurrentFolder)}", percent);
            });
            var result = await _projectDiscovery!.ScanRootAsync(
                rootPath, registry.Settings, progress, _projectDiscoveryCts.Token);
            await _projectRegistry.UpdateFromDiscoveryAsync(result, _projectDiscoveryCts.Token);
            var refreshed = await _projectRegistry.LoadAsync(_projectDiscoveryCts.Token);
            // Candidates are compared against the registry as reloaded after the update, using
            // SameProjectPath. For example, "C:\Jobs\A\" and "c:\jobs\a" count as the same project
            // and are not offered again.
            var candidates = result.Candidates
                .Where(candidate => refreshed.Projects.All(project =>
                    !SameProjectPath(project.RootPath, candidate.RootPath)))
                .ToArray();
            _viewModel.ReportProjectDiscovery(
                result.WasCancelled ? "Project scan cancelled" : "Project scan complete",
                $"Detected {result.Candidates.Count:N0} project folder(s); {candidates.Length:N0} are not registered.");

            // Cancellation can arrive in two ways: as a result flag (checked here) or as an
            // exception (caught below). Neither one opens the registration dialog.
            if (!result.WasCancelled)
            {
                await ShowDetectedProjectsAsync(candidates);
            }
        }
        catch (OperationCanceledException)
        {
            _viewModel.ReportProjectDiscovery("Project scan cancelled", "No source folder was changed.");
        }
        catch (Exception ex)
        {
            ModernDialogWindow.ShowMessage(this, ex.Message,
                "MEP RalviNo — Project discovery", MepDialogTone.Error, _localization.Language);
        }
    }

    /// <summary>
    /// An empty list only shows an information message. Otherwise the user picks candidates in a
    /// Detected-mode dialog, and registration happens only if the dialog is accepted with the Add
    /// action.
    /// </summary>
    private async Task ShowDetectedProjectsAsync(
        IReadOnlyList<ProjectDiscoveryCandidate> candidates)
    {
        if (!TryUseProjectRegistry()) return;
        if (candidates.Count == 0)
        {
            ModernDialogWindow.ShowMessage(this,
                "No new project folders were found. Registered projects were refreshed safely.",
                "MEP RalviNo — Project discovery", MepDialogTone.Information, _localization.Language);
            return;
        }

        var window = new ProjectWorkspaceWindow(
            ProjectWorkspaceMode.Detected, candidates, Array.Empty<RegisteredProject>(), _localization)
        {
            Owner = this
        };
        if (window.ShowDialog() != true || window.RequestedAction != ProjectWorkspaceAction.Add)
        {
            return;
        }

        var registered = await _projectRegistry!.RegisterAsync(window.SelectedCandidates);
        _viewModel.ReportProjectDiscovery("Projects registered",
            $"Added {registered.Count:N0} project(s). Source folders remain unchanged.");
    }

    /// <summary>
    /// Shows registered projects for browsing and dispatches the chosen action. Open needs a
    /// selected row that carries a project; with no selection, nothing happens.
    /// </summary>
    private async Task ShowRegisteredProjectsAsync()
    {
        if (!TryUseProjectRegistry()) return;
        var registry = await _projectRegistry!.LoadAsync();
        var window = new ProjectWorkspaceWindow(
            ProjectWorkspaceMode.Browse, Array.Empty<ProjectDiscoveryCandidate>(), registry.Projects, _localization)
        {
            Owner = this
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        if (window.RequestedAction == ProjectWorkspaceAction.Connect)
        {
            await ConnectProjectsFolderAsync();
            return;
        }

        if (window.RequestedAction == ProjectWorkspaceAction.OpenIndividual)
        {
            await OpenIndividualProjectAsync();
            return;
        }
        if (window.RequestedAction == ProjectWorkspaceAction.Open && window.SelectedRow?.Project is { } project)
        {
            await ActivateProjectAsync(project);
        }
    }

    /// <summary>
    /// The order is: persist the current project, load it into the view model, activate the project
    /// context, refresh the header, then go Home. If a step throws, the later steps are skipped and
    /// the earlier ones are not undone; the error is shown in a dialog.
    /// </summary>
    private async Task ActivateProjectAsync(RegisteredProject project)
    {
        if (!TryUseProjectRegistry()) return;
        try
        {
            await _projectRegistry!.SetCurrentProjectAsync(project.ProjectId);
            await _viewModel.OpenRegisteredProjectAsync(project);
            _projectContext!.Activate(project);
            UpdateHeaderProjectStatus();
            NavigateTo(AppPage.Home);
        }
        catch (Exception ex)
        {
            ModernDialogWindow.ShowMessage(this, ex.Message,
                "MEP RalviNo — Open project", MepDialogTone.Error, _localization.Language);
        }
    }

    /// <summary>
    /// Reopens the Manage dialog after every action, reloading the registry each time so the list
    /// reflects the change. The loop ends when the dialog is dismissed or no project row is
    /// selected.
    /// </summary>
    private async Task ShowManageProjectsAsync()
    {
        if (!TryUseProjectRegistry()) return;
        while (true)
        {
            var registry = await _projectRegistry!.LoadAsync();
            var dialog = new ProjectWorkspaceWindow(
                ProjectWorkspaceMode.Manage, Array.Empty<ProjectDiscoveryCandidate>(), registry.Projects, _localization)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true || dialog.SelectedRow?.Project is not { } project)
            {
                break;
            }

            try
            {
                switch (dialog.RequestedAction)
                {
                    case ProjectWorkspaceAction.Rename:
                        // Renaming the open project goes through RenameCurrentProjectAsync with a
                        // trimmed name, so the active state is renamed as well; other projects are
                        // renamed in the registry only.
                        if (_viewModel.State.ProjectId == project.ProjectId)
                        {
                            await RenameCurrentProjectAsync(dialog.RequestedDisplayName!.Trim());
                        }
                        else
                        {
                            await _projectRegistry.RenameAsync(project.ProjectId, dialog.RequestedDisplayName!);
                        }
                        break;
                    case ProjectWorkspaceAction.OpenFolder:
                        if (Directory.Exists(project.RootPath))
                        {
                            _interaction.OpenFolder(project.RootPath);
                        }
                        else
                        {
                            ModernDialogWindow.ShowMessage(this,
                                "The source folder is currently missing. Use Locate Missing to reconnect it.",
                                "MEP RalviNo — Missing project", MepDialogTone.Information, _localization.Language);
                        }
                        break;
                    case ProjectWorkspaceAction.Locate:
                        // The folder picker starts at the project's last known path to help
                        // reconnect a moved folder.
                        var folder = _interaction.SelectFolder("Locate Project Folder", project.RootPath);
                        if (!string.IsNullOrWhiteSpace(folder))
                        {
                            await _projectRegistry.LocateAsync(project.ProjectId, folder);
                        }
                        break;
                    case ProjectWorkspaceAction.Refresh:
                        // Refresh re-inspects one project and wraps the result in a discovery
                        // result that has one candidate and is not cancelled, so the same update
                        // path used by full scans applies to it.
                        var refreshed = await _projectDiscovery!.InspectProjectAsync(
                            project.RootPath, project.ParentRootPath);
                        await _projectRegistry.UpdateFromDiscoveryAsync(
                            new ProjectDiscoveryResult([refreshed], Array.Empty<string>(), false,
                                DateTimeOffset.UtcNow));
                        break;
                    case ProjectWorkspaceAction.Remove:
                        if (_interaction.Confirm(
                            $"Remove the registration for '{project.DisplayName}'?\n\nThe source folder and every file inside it will remain untouched.",
                            "Remove project registration"))
                        {
                            await _projectRegistry.RemoveRegistrationAsync(project.ProjectId);
                            // If the removed project is the active one, the context is cleared so
                            // nothing keeps pointing at a registration that no longer exists.
                            if (_projectContext?.Current?.ProjectId == project.ProjectId)
                            {
                                _projectContext.Clear();
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are caught per action, so a failure shows a message and the loop reopens
                // the dialog instead of ending the session.
                ModernDialogWindow.ShowMessage(this, ex.Message,
                    "MEP RalviNo — Manage projects", MepDialogTone.Error, _localization.Language);
            }
        }
    }

    /// <summary>
    /// Rescans every connected root. With no roots, it starts the connect flow only when new
    /// projects may be offered. With offerNewProjects false, it never opens the detected-projects
    /// dialog, although scan errors are still shown.
    /// </summary>
    private async Task RescanConnectedRootsAsync(bool offerNewProjects)
    {
        if (!TryUseProjectRegistry()) return;
        var registry = await _projectRegistry!.LoadAsync();
        if (registry.Roots.Count == 0)
        {
            if (offerNewProjects)
            {
                await ConnectProjectsFolderAsync();
            }
            return;
        }

        var allCandidates = new List<ProjectDiscoveryCandidate>();
        foreach (var root in registry.Roots)
        {
            // The existence check runs on the thread pool so a slow or unreachable path does not
            // block the UI thread; roots that are missing are skipped without a message.
            var exists = await Task.Run(() => Directory.Exists(root.RootPath));
            if (!exists)
            {
                continue;
            }

            // Each root is scanned and saved on its own, so one failing root shows an error and
            // the remaining roots are still scanned.
            try
            {
                var result = await _projectDiscovery!.ScanRootAsync(root.RootPath, registry.Settings);
                allCandidates.AddRange(result.Candidates);
                await _projectRegistry.UpdateFromDiscoveryAsync(result);
            }
            catch (Exception ex)
            {
                ModernDialogWindow.ShowMessage(this, ex.Message,
                    "MEP RalviNo — Project discovery", MepDialogTone.Error, _localization.Language);
            }
        }

        // Reloading after all updates means candidates registered by any root's update are
        // filtered out. The first count in the report below includes folders that were already
        // registered.
        var refreshed = await _projectRegistry.LoadAsync();
        var candidates = allCandidates
            .Where(candidate => refreshed.Projects.All(project =>
                !SameProjectPath(project.RootPath, candidate.RootPath)))
            .ToArray();
        _viewModel.ReportProjectDiscovery("Projects refreshed",
            $"Checked {allCandidates.Count:N0} folder(s); {candidates.Length:N0} new project(s) detected.");
        if (offerNewProjects && candidates.Length > 0)
        {
            await ShowDetectedProjectsAsync(candidates);
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators of both kinds. Any
    /// exception from path resolution, such as an invalid path, makes the paths count as different.
    /// </summary>
    private static bool SameProjectPath(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void NavigateReview_Click(object sender, RoutedEventArgs e)
    {
        // With no unclassified items there is nothing to review, so the user is sent to Import
        // instead of seeing an empty dialog.
        if (_viewModel.State.UnclassifiedItems.Count == 0)
        {
            NavigateTo(AppPage.Import);
            return;
        }

        new DisciplineReviewWindow(_viewModel, _localization) { Owner = this }.ShowDialog();
    }

    private void DisciplineFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button) return;
        // The clicked element's string Tag is the filter value; a missing or non-string Tag
        // becomes an empty string. The filter applies only on the Mechanical or Electrical page,
        // and other pages ignore the click.
        var value = button.Tag as string ?? string.Empty;
        if (_currentPage == AppPage.Mechanical)
        {
            _viewModel.SetSystemFilter(MepDiscipline.Mechanical, value);
        }
        else if (_currentPage == AppPage.Electrical)
        {
            _viewModel.SetSystemFilter(MepDiscipline.Electrical, value);
        }
    }


    /// <summary>
    /// Applies the current availability right away, then subscribes to the timer, window activation
    /// and window close; all three subscriptions are removed again in the Closed handler.
    /// </summary>
    private void InitializeCommercialAccessMonitoring()
    {
        ApplyCommercialWorkspaceAvailability();
        _commercialAccessRefreshTimer.Tick += CommercialAccessRefreshTimer_Tick;
        Activated += MainWindow_CommercialAccessActivated;
        Closed += MainWindow_CommercialAccessClosed;
        _commercialAccessRefreshTimer.Start();
    }

    private void MainWindow_CommercialAccessActivated(object? sender, EventArgs e)
    {
        if (_firstCommercialActivation)
        {
            // The flag is cleared on the first activation whether or not the refresh is skipped,
            // so every later activation refreshes.
            _firstCommercialActivation = false;

            // Reuse the startup verification result instead of starting a second refresh.
            if (_commercialAccess is CommercialAccessRuntime runtime && runtime.JustVerifiedForStartup)
            {
                return;
            }
        }

        // Fire-and-forget is acceptable here because RefreshCommercialAccessAsync catches every
        // exception itself.
        _ = RefreshCommercialAccessAsync();
    }

    private void CommercialAccessRefreshTimer_Tick(object? sender, EventArgs e)
    {
        _ = RefreshCommercialAccessAsync();
    }

    /// <summary>
    /// The disposed flag is set first, so a refresh still running sees it and skips updating the
    /// window. The token source is cancelled before it is disposed, which ends that refresh's wait.
    /// </summary>
    private void MainWindow_CommercialAccessClosed(object? sender, EventArgs e)
    {
        _commercialAccessMonitoringDisposed = true;
        _commercialAccessRefreshTimer.Stop();
        _commercialAccessRefreshTimer.Tick -= CommercialAccessRefreshTimer_Tick;
        Activated -= MainWindow_CommercialAccessActivated;
        Closed -= MainWindow_CommercialAccessClosed;
        _commercialAccessMonitorLifetime.Cancel();
        _commercialAccessMonitorLifetime.Dispose();
    }

    private async Task RefreshCommercialAccessAsync()
    {
        if (_commercialAccessMonitoringDisposed)
        {
            return;
        }

        // Timer ticks and activation events can overlap; never stack refreshes.
        if (Interlocked.Exchange(ref _commercialAccessRefreshInFlight, 1) != 0)
        {
            return;
        }

        // The exchange above sets the flag to 1 and returns its previous value; a previous value
        // of 1 means another refresh is running, so this call leaves without doing anything.
        try
        {
            await _commercialAccess.RefreshAsync(_commercialAccessMonitorLifetime.Token);
        }
        catch (OperationCanceledException) when (_commercialAccessMonitorLifetime.IsCancellationRequested)
        {
            // Closing the window cancelled the availability check.
        }
        catch (ObjectDisposedException) when (_commercialAccessMonitoringDisposed)
        {
            // The cancellation source is disposed only after the window has
            // stopped observing its activation and timer events.
        }
        catch (Exception)
        {
            // Keep the last known availability if the refresh fails.
        }
        finally
        {
            // Availability is applied after both successful and failed refreshes, but not once the
            // window has closed.
            if (!_commercialAccessMonitoringDisposed)
            {
                ApplyCommercialWorkspaceAvailability();
            }

            // Clearing the flag in the finally block lets the next tick or activation refresh,
            // even after an exception.
            Interlocked.Exchange(ref _commercialAccessRefreshInFlight, 0);
        }
    }
}
