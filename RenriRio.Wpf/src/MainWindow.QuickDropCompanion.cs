/*
 * Handles three jobs for the main window: renaming the project shown in the header, keyboard
 * navigation in the quantity-survey worksheet grids, and driving the separate Quick Drop companion
 * process over local pipes. InitializeQuickDropBridge starts the pipe listeners.
 * WarmQuickDropCompanionAsync makes sure the companion is running and answering.
 * ActivateQuickDropAsync or ShowQuickDropDirectAsync then asks it to reveal itself and hides or
 * animates the main window away. RestoreIfCompanionEndsAsync watches the companion's process id
 * and brings the window back if that process exits. Shared fields keep this consistent:
 * quickDropTransition blocks overlapping entries, quickDropCompanionWarm caches the warm-up task,
 * watchedCompanionPid names the watched process, and restoreTask merges restore requests.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using RenriRio.Core.Abstractions;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;
using System.Threading.Channels;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using RenriRio.LocalBridge;
using RenriRio.Core.Domain;
using WpfClipboard = System.Windows.Clipboard;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// The message is copied into the tooltip as well, so a message too long for the header can
    /// still be read in full.
    /// </summary>
    private void ShowProjectNameError(string text)
    {
        HeaderProjectEditError.Text = text;
        HeaderProjectEditError.ToolTip = text;
        HeaderProjectEditError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The registry is renamed first and the view model second. If the view-model rename throws,
    /// the registry is renamed back and the exception is rethrown. A project missing from the
    /// registry is renamed only in the view model.
    /// </summary>
    private async Task RenameCurrentProjectAsync(string name)
    {
        var projectId = _viewModel.State.ProjectId;
        var document = await _projectRegistry.LoadAsync();
        var registered = document.Projects.FirstOrDefault(p => p.ProjectId == projectId);
        string? previous = registered?.DisplayName;
        if (registered is not null)
        {
            await _projectRegistry.RenameAsync(projectId, name);
        }

        try
        {
            await _viewModel.RenameProjectAsync(name, projectId);
        }
        catch
        {
            // previous is non-null only when a registry entry was found and had a name, so only
            // that case is rolled back.
            if (previous is not null)
            {
                await _projectRegistry.RenameAsync(projectId, previous);
            }

            throw;
        }

        if (registered is not null)
        {
            // The loaded entry object is updated and re-activated only after both renames succeed,
            // so the project context sees the new name without reloading the registry.
            registered.DisplayName = name;
            _projectContext.Activate(registered);
        }
    }

    /// <summary>
    /// The Save and Cancel buttons get automation names that differ from their tooltips, so screen
    /// readers announce what is being saved or cancelled rather than just the key hint.
    /// </summary>
    private void LocalizeProjectNameEditor()
    {
        HeaderProjectEditor.FlowDirection = _localization.FlowDirection;
        HeaderProjectEditor.TextAlignment = TextAlignment.Left;
        HeaderProjectNameDisplay.ToolTip = IsArabic ? "تعديل اسم المشروع" : "Edit project name";
        HeaderProjectSaveButton.ToolTip = IsArabic ? "حفظ (Enter)" : "Save (Enter)";
        HeaderProjectCancelButton.ToolTip = IsArabic ? "إلغاء (Esc)" : "Cancel (Esc)";
        AutomationProperties.SetName(HeaderProjectEditor, IsArabic ? "اسم المشروع" : "Project name");
        AutomationProperties.SetName(HeaderProjectNameDisplay, IsArabic ? "تعديل اسم المشروع" : "Edit project name");
        AutomationProperties.SetName(HeaderProjectSaveButton, IsArabic ? "حفظ اسم المشروع" : "Save project name");
        AutomationProperties.SetName(HeaderProjectCancelButton, IsArabic ? "إلغاء تعديل الاسم" : "Cancel project name edit");
    }
    /// <summary>
    /// Rows may have to be loaded on demand before they can be selected, so selection waits for
    /// EnsureItemAsync. It then applies only if the grid is still bound to this same view. This
    /// method is async void, so errors are reported here because nothing else would observe them.
    /// Cancellation is ignored.
    /// </summary>
    private async void SelectQsItem(
        DataGrid grid,
        Controls.QsWorksheetView view,
        BoqItem item,
        DataGridColumn? column)
    {
        try
        {
            var loaded = await view.EnsureItemAsync(item.Id);
            if (loaded is not null && ReferenceEquals(grid.ItemsSource, view))
                SelectBreakdownCell(grid, loaded, column);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _viewModel.ReportBreakdownInputIssue(ex.Message);
        }
    }

    /// <summary>
    /// Moves the selection by delta rows, or to the absolute index when one is given, skipping rows
    /// that are not BOQ rows. Each call bumps a per-grid version number, so an earlier call still
    /// awaiting a row gives up once a newer navigation starts.
    /// </summary>
    private async void MoveQsRows(
        DataGrid grid,
        Controls.QsWorksheetView view,
        int delta,
        DataGridColumn? requestedColumn = null,
        int? absolute = null)
    {
        if (view.Count == 0) return;
        // GetValueOrDefault yields 0 for a grid that has not navigated yet, so its first version
        // is 1.
        int version = qsNavigationVersions.GetValueOrDefault(grid) + 1;
        qsNavigationVersions[grid] = version;
        // The column is chosen in this order: the column that was asked for, then the current
        // column, then the first useful breakdown column. With none of these, nothing moves.
        var column = requestedColumn
            ?? grid.CurrentCell.Column
            ?? UsefulBreakdownColumns(grid).FirstOrDefault();
        if (column is null) return;
        BoqItem? currentItem = grid.CurrentCell.Item is BoqItem item ? item : null;
        int current = currentItem is null ? -1 : view.IndexOf(currentItem);
        // A delta of zero counts as forward, so MoveQsTab's same-row moves re-select the current
        // row if it is a BOQ row.
        int direction = delta < 0 ? -1 : 1;
        // With no current row, a forward move starts at row 0 and a backward move starts at the
        // last row. Otherwise the target is clamped to the grid. For example, with 10 rows and the
        // current row at 9, a delta of +1 gives 9.
        int position = absolute ?? Math.Clamp(
            current < 0 ? (direction > 0 ? 0 : view.Count - 1) : current + delta,
            0,
            view.Count - 1);
        try
        {
            while (position >= 0 && position < view.Count)
            {
                var candidate = await view.ItemAtAsync(position);
                // Checked after every await, because the user may navigate again or rebind the
                // grid while a row is loading.
                if (qsNavigationVersions.GetValueOrDefault(grid) != version
                    || !ReferenceEquals(grid.ItemsSource, view))
                    return;
                if (candidate is { QsViewportKind: QsViewportKind.Boq })
                {
                    SelectBreakdownCell(grid, candidate, column);
                    return;
                }
                // Non-BOQ rows are stepped over in the direction of travel. For example, moving up
                // from row 3 when rows 2 to 0 are all non-BOQ leaves the selection where it was.
                position += direction;
            }
        }
        catch (Exception ex)
        {
            _viewModel.ReportBreakdownInputIssue(ex.Message);
        }
    }

    /// <summary>
    /// Tab moves wrap across rows. For example, with 4 editable columns and the cursor in column 3,
    /// Tab gives target 4, so the row moves by +1 and the column becomes 0. Shift+Tab from column 0
    /// goes to the previous row's column 3. A current column that is not editable has IndexOf -1,
    /// so Tab goes to column 0 on the same row.
    /// </summary>
    private void MoveQsTab(DataGrid grid, Controls.QsWorksheetView view, bool backwards)
    {
        var columns = EditableBreakdownColumns(grid);
        if (columns.Count == 0) return;
        int target = columns.IndexOf(grid.CurrentCell.Column) + (backwards ? -1 : 1);
        int rowDelta = target < 0 ? -1 : target >= columns.Count ? 1 : 0;
        target = target < 0 ? columns.Count - 1 : target >= columns.Count ? 0 : target;
        MoveQsRows(grid, view, rowDelta, columns[target]);
    }

    /// <summary>
    /// Opens Quick Drop when X is pressed twice within 500 ms with no modifiers. For example,
    /// presses at tick 1000 and tick 1300 are 300 ms apart, so Quick Drop opens. A second press at
    /// 1700 is too late and becomes a new first press instead.
    /// </summary>
    private bool HandleQuickDropKeys(KeyEventArgs e, DependencyObject focus)
    {
        if (e.Key != Key.X || Keyboard.Modifiers != ModifierKeys.None
            || UsesNativeTextEditing(focus) || IsWithin(focus, MechanicalBreakdownGrid)
            || IsWithin(focus, ElectricalBreakdownGrid)
            || _currentPage == AppPage.QuantitySurvey)
        {
            // Anywhere X is ordinary input, the stored first press is cleared, so it cannot pair
            // with a later X somewhere else.
            lastQuickDropX = 0;
            return false;
        }

        // A held-down key also clears the first press, so auto-repeat never counts as a double
        // press.
        if (e.IsRepeat)
        {
            lastQuickDropX = 0;
            return false;
        }

        long now = Environment.TickCount64;
        bool second = lastQuickDropX != 0 && now - lastQuickDropX <= 500;
        // A value of 0 means no first press is waiting. A successful pair resets it, so a third
        // press starts a new pair.
        lastQuickDropX = second ? 0 : now;
        if (!second) return false;
        _ = ShowQuickDropDirectAsync();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Elapsed times in milliseconds, measured from the start of ActivateQuickDropAsync, at which
    /// the companion was ready, the reveal was answered, and the entry motion finished. A stage
    /// that was never reached stays 0.
    /// </summary>
    internal Tuple<double, double, double>? LastQuickDropEntryStages { get; private set; }
    internal double LastQuickDropEntryRequestMs { get; private set; }
    internal double LastQuickDropRestoreRequestMs { get; private set; }

    private void InitializeQuickDropBridge()
    {
        // The main pipe is listened on for every user from the first call, so a second launch's
        // restore is always answered; HandleQuickDropMessageAsync keeps Quick Drop behind its licence.
        if (!mainPipeListening)
        {
            mainPipeListening = true;
            AppActivation.Attach(this, false);
            // Incoming messages are handed to the UI dispatcher because handling them touches the
            // window. Unwrap turns the nested task into one the listener can await.
            _ = LocalPipe.ListenAsync(mainBridgePipe, message =>
                Dispatcher.InvokeAsync(() => HandleQuickDropMessageAsync(message)).Task.Unwrap(),
                quickDropLifetime.Token,
                (message, reply) =>
                {
                    // This callback sees each message together with its reply. The exit is
                    // completed only when an exit command succeeded, and it is queued on the
                    // dispatcher rather than run inside the pipe callback.
                    if (message.Command == "exit" && reply.Ok)
                        Dispatcher.BeginInvoke(CompleteQuickDropExit, DispatcherPriority.Normal);
                });
            // Closing the window cancels the shared lifetime token, which stops the listeners and
            // any pending waits, and asks the companion to drop its warm state.
            Closed += (_, _) =>
            {
                quickDropLifetime.Cancel();
                _ = ReleaseWarmCompanionAsync();
            };
        }

        // This part is skipped until the licence allows Quick Drop. Because of that, a later call
        // made after the licence changes can still finish setting it up.
        if (quickDropInitialized || !_commercialAccess.Allows(CommercialFeature.QuickDropBox))
        {
            return;
        }

        // premiumQuickDropMotion is created only here. The later uses that mark it with ! rely on
        // this having run first.
        quickDropInitialized = true; premiumQuickDropMotion = new(this);
        // Warm-up waits until the window has loaded, so it does not compete with the first layout.
        if (IsLoaded) _ = PrewarmQuickDropAsync();
        else Loaded += (_, _) => _ = PrewarmQuickDropAsync();
        // A second pipe, whose name is derived from the main pipe name, answers the companion's
        // authorization requests through AuthorizeQuickDrop.
        _ = Task.Run(() => LocalPipe.ListenAsync(
            QuickDropLaunchPolicy.AuthorizationPipe(mainBridgePipe),
            message => Dispatcher.InvokeAsync(() => AuthorizeQuickDrop(message)).Task,
            quickDropLifetime.Token));
        _ = Task.Run(MainSessionDiscovery.Register);
        Loaded += async (_, _) =>
        {
            var args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "--quickdrop-job");
            // A launch argument "--quickdrop-job" followed by a valid GUID opens that job once the
            // window has loaded. The GUID is re-formatted with ToString before it is passed on.
            if (index >= 0 && index + 1 < args.Length && Guid.TryParse(args[index + 1], out var job))
            {
                await HandleQuickDropMessageAsync(new("open-job", job.ToString()));
            }
        };
    }

    private async Task PrewarmQuickDropAsync()
    {
        // Yielding at Background priority lets pending rendering and input go first.
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (quickDropLifetime.IsCancellationRequested) return;
        try
        {
            await Task.WhenAll(WarmQuickDropCompanionAsync(), premiumQuickDropMotion!.WarmAsync());
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
                                   or TimeoutException or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Authorization is granted only if the command name matches, the licence allows Quick Drop,
    /// and the supplied value equals the release key for this application folder under an ordinal
    /// comparison.
    /// </summary>
    private BridgeReply AuthorizeQuickDrop(BridgeMessage message)
    {
        string expected = BridgePaths.CompanionReleaseKey(
            ReleaseLayout.ApplicationDirectory());
        bool allowed = message.Command == "authorize-quickdrop-companion"
            && _commercialAccess.Allows(CommercialFeature.QuickDropBox)
            && string.Equals(message.Value, expected, StringComparison.Ordinal);
        return new(
            allowed,
            allowed
                ? "quickdrop-authorized"
                : "quickdrop-pro-required",
            0,
            0);
    }

    private async void QuickDropLogo_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click activates Quick Drop. A single click is left unhandled and goes on
        // to other handlers.
        if (e.ClickCount != 2)
        {
            return;
        }

        e.Handled = true;
        await ActivateQuickDropAsync();
    }

    private async void QuickDropLogo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Space))
        {
            return;
        }

        e.Handled = true;
        await ActivateQuickDropAsync();
    }

    /// <summary>
    /// All callers share one warm-up task. A task that succeeded or is still running is returned as
    /// it is. Only a missing, faulted or cancelled task is replaced by a fresh attempt.
    /// </summary>
    private Task WarmQuickDropCompanionAsync()
    {
        var current = quickDropCompanionWarm;
        if (current is not null && current.IsCompletedSuccessfully) return quickDropCompanionWarm!;
        current = quickDropCompanionWarm;
        if (current is not null && !current.IsCompleted) return quickDropCompanionWarm!;
        return quickDropCompanionWarm = WarmQuickDropCompanionCoreAsync();
    }

    /// <summary>
    /// Checks the companion with a 100 ms "warm" probe. A refusal other than "Starting" means an
    /// incompatible companion. No reply at all starts the companion hidden with --background. A
    /// "Starting" refusal, or an OK reply without the expected prefix, skips the launch and waits
    /// up to 6250 ms for readiness.
    /// </summary>
    private async Task WarmQuickDropCompanionCoreAsync()
    {
        string releaseDirectory = ReleaseLayout.ApplicationDirectory();
        string companion = ReleaseLayout.SiblingExecutable("RalviNo.QuickDrop.exe");
        if (!File.Exists(companion))
        {
            throw new FileNotFoundException("Quick Drop companion is missing. Use the complete release folder.", companion);
        }

        BridgeReply? reply = null;
        try
        {
            reply = await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("warm"), 100);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException)
        {
        }

        if (AcceptWarmCompanion(reply)) return;
        if (reply is { Ok: false } refused && refused.Detail != "Starting")
            throw new IOException("The Quick Drop companion in this release folder is incompatible. Keep the main app and its companion from the same candidate together. The current project remains available.");
        if (reply is null)
        {
            var start = new System.Diagnostics.ProcessStartInfo(companion)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                WorkingDirectory = releaseDirectory
            };
            start.ArgumentList.Add("--background");
            // Process.Start runs on the thread pool so launching the companion does not block the
            // UI thread.
            await Task.Run(() => System.Diagnostics.Process.Start(start));
        }
        try
        {
            reply = await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("wait-ready"), 6250);
            if (AcceptWarmCompanion(reply)) return;
        }
        catch (OperationCanceledException) when (!quickDropLifetime.IsCancellationRequested)
        {
        }
        throw new IOException("Quick Drop did not become ready. The main window remains available.");
    }

    private bool AcceptWarmCompanion(BridgeReply? reply)
    {
        // A reply counts as ready only if it is OK and its detail starts with "premium-v1:". Any
        // other reply makes WarmQuickDropCompanionCoreAsync keep going.
        if (reply?.Ok != true || reply.Detail?.StartsWith("premium-v1:", StringComparison.Ordinal) is not true) return false;
        // The number after the prefix is the companion's process id. For example, a detail of
        // "premium-v1:4242" starts a watch on pid 4242 unless that pid is already watched. A reply
        // with an unparsable number is still accepted, but no watch is started.
        if (int.TryParse(reply.Detail.AsSpan("premium-v1:".Length), out int companionPid) && watchedCompanionPid != companionPid)
        {
            watchedCompanionPid = companionPid;
            _ = RestoreIfCompanionEndsAsync(companionPid);
        }
        return true;
    }

    /// <summary>
    /// A short blink as click feedback: opacity goes from 1 down to 0.72 at 25 ms and back to 1 at
    /// 80 ms.
    /// </summary>
    private void PulseQuickDropLogo()
    {
        var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(80) };
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(.72, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(25))));
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
        SidebarQuickDropLogo.BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>
    /// The animated entry. It is ignored while another transition runs or while the window is
    /// hidden. It warms the companion, sends "reveal-premium" with the screen centre of the logo,
    /// plays the entry motion from the point the companion returns, then sends "transition-ready".
    /// The reply detail is parsed as the companion pid to watch.
    /// </summary>
    private async Task ActivateQuickDropAsync()
    {
        if (!TryUseCommercialFeature(CommercialFeature.QuickDropBox)) return;
        InitializeQuickDropBridge();
        if (quickDropTransition || !IsVisible) return;
        double readyMs = 0;
        double revealMs = 0;
        double motionMs = 0;
        var requestClock = System.Diagnostics.Stopwatch.StartNew();
        quickDropTransition = true;
        quickDropWindowState = WindowState;
        quickDropMediaResumePending = true;
        // Bumping the revision makes any pending ResumeQuickDropHomeAsync from an earlier entry
        // give up, so home media does not resume mid-transition.
        quickDropMediaRevision++;
        PulseQuickDropLogo();
        try
        {
            RefreshHomeHeroPreview();
            await WarmQuickDropCompanionAsync();
            readyMs = requestClock.Elapsed.TotalMilliseconds;
            var anchor = SidebarQuickDropLogo.PointToScreen(new(SidebarQuickDropLogo.ActualWidth / 2, SidebarQuickDropLogo.ActualHeight / 2));
            var request = new BridgeMessage("reveal-premium", _viewModel.Status, anchor.X, anchor.Y, _localization.Language == AppLanguage.Arabic, mainBridgePipe, "", _viewModel.State.RootFolder);
            var reply = await LocalPipe.SendAsync(BridgePaths.CompanionPipe, request, 700);
            if (!reply.Ok)
                throw new IOException(reply.Detail ?? "Quick Drop is unavailable.");
            quickDropOpening = new Point(reply.X, reply.Y);
            CloseMotionNavigation();
            revealMs = requestClock.Elapsed.TotalMilliseconds;
            // The settle callback sends "transition-settle" to the companion while the motion
            // plays. This lets the companion react before the motion's await completes.
            await premiumQuickDropMotion!.EnterAsync(quickDropOpening.Value, () => _ = SettleQuickDropBoxAsync(), quickDropLifetime.Token);
            motionMs = requestClock.Elapsed.TotalMilliseconds;
            await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("transition-ready"), 500);
            if (int.TryParse(reply.Detail, out int companionPid) && watchedCompanionPid != companionPid)
            {
                watchedCompanionPid = companionPid;
                _ = RestoreIfCompanionEndsAsync(companionPid);
            }
        }
        catch (Exception ex)
        {
            // After the window has started closing, no recovery UI is shown.
            if (quickDropLifetime.IsCancellationRequested) return;
            // The window is shown again and the companion is sent "transition-ready" anyway, so it
            // is not left waiting on a transition that failed.
            premiumQuickDropMotion?.RestoreLive();
            Show();
            _ = ReleaseQuickDropInteractionAsync();
            _interaction.Info(ex.Message, "MEP RalviNo — Quick Drop");
        }
        finally
        {
            LastQuickDropEntryStages = new(readyMs, revealMs, motionMs);
            LastQuickDropEntryRequestMs = requestClock.Elapsed.TotalMilliseconds;
            quickDropTransition = false;
            if (!quickDropLifetime.IsCancellationRequested)
            {
                // If the window is still visible, media resumes after a short delay. If it is
                // hidden, the pending flag is cleared immediately and the preview refreshed.
                if (IsVisible) _ = ResumeQuickDropHomeAsync();
                else
                {
                    quickDropMediaResumePending = false;
                    RefreshHomeHeroPreview();
                }
            }
        }
    }

    /// <summary>
    /// The path without motion, used by the double-X shortcut. Without a licence it just makes the
    /// window visible and fully opaque. Unlike ActivateQuickDropAsync, it waits in 15 ms steps for
    /// a running transition instead of dropping the request. That wait throws
    /// OperationCanceledException to the caller once the window closes.
    /// </summary>
    internal async Task ShowQuickDropDirectAsync()
    {
        if (!TryUseCommercialFeature(CommercialFeature.QuickDropBox))
        {
            Opacity = 1;
            Show();
            return;
        }

        InitializeQuickDropBridge();
        while (quickDropTransition)
        {
            await Task.Delay(15, quickDropLifetime.Token);
        }

        quickDropTransition = true;
        try
        {
            await WarmQuickDropCompanionAsync();
            // The logo is anchored at the point (70, 70) inside it. If the logo is not loaded, the
            // fixed screen point (200, 200) is used instead.
            Point anchor = SidebarQuickDropLogo.IsLoaded ? SidebarQuickDropLogo.PointToScreen(new(70, 70)) : new(200, 200);
            var request = new BridgeMessage("reveal", null, anchor.X, anchor.Y, _localization.Language == AppLanguage.Arabic, mainBridgePipe, null, _viewModel.State.RootFolder);
            var reply = await LocalPipe.SendAsync(BridgePaths.CompanionPipe, request, 1500);
            if (!reply.Ok)
            {
                throw new IOException(reply.Detail ?? "Quick Drop is unavailable.");
            }

            quickDropWindowState = WindowState;
            quickDropOpening = new Point(reply.X, reply.Y);
            // On success the main window hides. Opacity is reset to 1 so it reappears fully
            // visible when it is restored later.
            Hide();
            Opacity = 1;
            RefreshHomeHeroPreview();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException)
        {
            Opacity = 1;
            Show();
            _interaction.Info(ex.Message, "MEP RalviNo — Quick Drop");
        }
        finally
        {
            quickDropTransition = false;
        }
    }

    /// <summary>
    /// A best-effort one-off command: pipe failures and timeouts are swallowed because the window
    /// is closing anyway.
    /// </summary>
    private static async Task ReleaseWarmCompanionAsync()
    {
        try
        {
            await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("release-warm"), 300);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException)
        {
        }
    }

    private static async Task SettleQuickDropBoxAsync()
    {
        try
        {
            await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("transition-settle"), 500);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException)
        {
        }
    }

    /// <summary>
    /// Sends the same "transition-ready" the success path sends, so a failed entry still releases
    /// the companion's interaction.
    /// </summary>
    private static async Task ReleaseQuickDropInteractionAsync()
    {
        try { await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("transition-ready"), 500); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException) { }
    }

    /// <summary>
    /// Waits 150 ms and then resumes home media, but only if no newer entry or resume has changed
    /// the revision, no transition is running, and the window is visible. On an early exit the
    /// pending flag stays set for whoever bumped the revision.
    /// </summary>
    private async Task ResumeQuickDropHomeAsync()
    {
        int revision = ++quickDropMediaRevision;
        quickDropMediaResumePending = true;
        await Task.Delay(150);
        if (revision != quickDropMediaRevision || quickDropTransition || !IsVisible) return;
        quickDropMediaResumePending = false;
        RefreshHomeHeroPreview();
        if (_nativeHomePreview is not null) await _nativeHomePreview.ReleaseMotionPosterAsync();
    }

    private async Task RevokeQuickDropWorkspaceAsync()
    {
        // The exchange lets only one revocation run at a time. A call made while another is
        // running returns at once. Nothing happens if Quick Drop was never set up.
        if (!quickDropInitialized || Interlocked.Exchange(ref quickDropRevocationInFlight, 1) != 0) return;
        try
        {
            // While the companion is in front the main window is hidden, so it is restored before
            // the companion is told that access was revoked.
            if (!IsVisible)
                await RestoreQuickDropWindowAsync(ActivationReason.SynchronizedRevocation);
            try { await LocalPipe.SendAsync(BridgePaths.CompanionPipe, new("commercial-access-revoked"), 1000); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException) { }
            // Clearing the cached warm task forces a full check of the companion the next time it
            // is warmed.
            quickDropCompanionWarm = null;
        }
        catch (OperationCanceledException) when (quickDropLifetime.IsCancellationRequested)
        {
        }
        finally
        {
            Interlocked.Exchange(ref quickDropRevocationInFlight, 0);
        }
    }

    /// <summary>
    /// Restores the main window if the watched companion process exits while the window is hidden.
    /// GetProcessById throws ArgumentException when no such process exists, and that is treated as
    /// already exited. Cancellation on shutdown ends the watch silently.
    /// </summary>
    private async Task RestoreIfCompanionEndsAsync(int pid)
    {
        try
        {
            bool missing = false;
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(pid);
                await process.WaitForExitAsync(quickDropLifetime.Token);
                if (!IsVisible) await RestoreQuickDropWindowAsync(ActivationReason.UnexpectedExitRecovery);
            }
            catch (ArgumentException)
            {
                missing = true;
            }
            catch (OperationCanceledException)
            {
            }

            if (missing && !IsVisible)
                await RestoreQuickDropWindowAsync(ActivationReason.UnexpectedExitRecovery);
        }
        finally
        {
            // State is cleared only if this pid is still the watched one, so a watch on a newer
            // companion keeps its pid and warm task.
            if (watchedCompanionPid == pid)
            {
                watchedCompanionPid = 0;
                quickDropCompanionWarm = null;
            }
        }
    }

    internal Task ShowHomeFromShortcutAsync() =>
        RestoreQuickDropWindowAsync(ActivationReason.ShortcutRestore);

    /// <summary>
    /// Restores are merged into one. While a restore is running, later calls get the same task, and
    /// their reason and coordinates are ignored. A new restore starts only after the previous one
    /// has completed.
    /// </summary>
    private Task RestoreQuickDropWindowAsync(
        ActivationReason reason = ActivationReason.WindowSameProcess,
        double? x = null,
        double? y = null)
    {
        var current = restoreTask;
        return current is null || current.IsCompleted
            ? restoreTask = RestoreCoreAsync(reason, x, y)
            : restoreTask;
    }
}
