/*
 * Handles commands that the Quick Drop companion sends over the local bridge: bringing the main
 * window back, answering status and snapshot queries, importing dropped paths, and queuing
 * exports. HandleQuickDropMessageAsync dispatches on the command string and turns any exception
 * into a failed reply. Authorization, restore, export status or cancel, and exit are handled
 * before the commercial-access gate; everything after it requires Quick Drop access. Exports pass
 * through EnqueueQuickDrop into an in-memory queue and a results dictionary keyed by job id.
 * DrainQuickDropQueueAsync then runs them one at a time and saves each JobRecord through
 * BridgePaths. SetQuotationWorkspaceExpanded separately hides the shell chrome and records how to
 * put it back.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using RenriRio.Infrastructure.Services;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using SysPath = System.IO.Path;
using SwWin = System.Windows;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only one restore runs at a time: a caller polls every 15 ms while quickDropTransition is
    /// set, then takes the flag itself, and the finally block clears it. If quickDropLifetime is
    /// cancelled during the wait, Task.Delay throws before the flag is taken, so no restore starts.
    /// </summary>
    async Task RestoreCoreAsync(RenriRio.LocalBridge.ActivationReason reason, double? x, double? y)
    {
        while (quickDropTransition) await Task.Delay(15, quickDropLifetime.Token);
        // The clock starts after the wait, so time spent queued behind another restore is not
        // counted in LastQuickDropRestoreRequestMs.
        var requestClock = Stopwatch.StartNew();
        quickDropTransition = true;
        quickDropMediaResumePending = true;
        quickDropMediaRevision++;
        try
        {
            AppActivation.Restored(reason);
            _nativeHomePreview?.HoldMotionPoster();
            RefreshHomeHeroPreview();
            CloseMotionNavigation();
            if (_isBreakdownFullScreen) ExitBreakdownFullScreen();
            if (_currentPage != AppPage.Home) NavigateTo(AppPage.Home, false);
            // Only a remembered Maximized state is restored as maximized; any other remembered
            // state comes back as Normal.
            if (WindowState == WindowState.Minimized) WindowState = quickDropWindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            // Explicit coordinates are used only when both are given; for example, x = 100 with y
            // = null falls back to quickDropOpening, which may itself be null.
            var anchor = x.HasValue && y.HasValue ? new Point(x.Value, y.Value) : quickDropOpening;
            // The animated restore runs only when the request is not a plain focus, the window is
            // hidden, and an anchor point exists; every other case shows the window directly.
            if (reason != RenriRio.LocalBridge.ActivationReason.Focus && !IsVisible && anchor is { } showPoint) await premiumQuickDropMotion.RestoreAsync(showPoint, quickDropLifetime.Token);
            else { premiumQuickDropMotion?.RestoreLive(); Show(); }
            Opacity = 1;
            var activated = Activate();
            // Keep keyboard focus with the revealed window. Focusing a
            // MediaElement here would let its resource decode/playback race
            // the restore animation and can produce a black rounded surface.
            Focus();
            // For a focus request while a companion process is watched, the companion is asked to
            // hide with a 450 ms limit. IO, cancellation and timeout failures are ignored so that
            // the restore still completes.
            if (reason == RenriRio.LocalBridge.ActivationReason.Focus && watchedCompanionPid != 0)
                try { await RenriRio.LocalBridge.LocalPipe.SendAsync(RenriRio.LocalBridge.BridgePaths.CompanionPipe, new RenriRio.LocalBridge.BridgeMessage("hide-for-home"), 450); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException) { }
            RenriRio.LocalBridge.QuickDropCommandTrace.Write("main-restored", 0, activated ? "activated" : "visible-not-foreground");
            // Yielding at Render priority lets the window render once before the finally block
            // ends the transition.
            await Dispatcher.Yield(DispatcherPriority.Render);
        }
        finally
        {
            // These run even if a step above threw, so the window is never left hidden,
            // transparent or locked in a transition.
            premiumQuickDropMotion?.RestoreLive();
            Opacity = 1;
            quickDropTransition = false;
            // Only the user-visible restore is measured. Resuming motion and
            // the Home assets continue after this timer.
            LastQuickDropRestoreRequestMs = requestClock.Elapsed.TotalMilliseconds;
            // Called without awaiting, so this method returns once the window is visible while the
            // Home resume carries on.
            ResumeQuickDropHomeAsync();
        }
    }

    async Task<RenriRio.LocalBridge.BridgeReply> HandleQuickDropMessageAsync(RenriRio.LocalBridge.BridgeMessage message)
    {
        try
        {
            // These first commands, through exit, are handled before the commercial-access check,
            // so they work without Quick Drop access.
            if (message.Command == "authorize-quickdrop-companion")
                return AuthorizeQuickDrop(message);
            if (message.Command == "restore")
            {
                await RestoreQuickDropWindowAsync(message.Activation, message.X, message.Y);
                // The reply carries this process id so the sender can tell which main process
                // answered.
                return new(true, $"MainWindowReady:{Environment.ProcessId}");
            }
            if (message.Command is "quickdrop-export-status" or "quickdrop-export-cancel")
            {
                // An unparseable id and an unknown job give the same failure reply.
                if (!Guid.TryParse(message.Value, out var statusId) || ReadQueuedQuickDropJob(statusId) is not { } statusRecord) return new(false, "The processing session is unavailable.");
                if (message.Command == "quickdrop-export-cancel") { CancelQueuedQuickDropJob(statusId); return new(true); }
                return new(true, JsonSerializer.Serialize(statusRecord));
            }
            if (message.Command == "exit")
            {
                // The window is restored before the busy check, so a refused exit still leaves the
                // app in front. The state is saved before "Exit prepared" is reported; the actual
                // close happens later in CompleteQuickDropExit.
                await RestoreQuickDropWindowAsync(RenriRio.LocalBridge.ActivationReason.QuickDrop);
                if (_viewModel.IsBusy) return new(false, "Work is still running. Finish or cancel it safely before exiting.");
                await _viewModel.SaveStateAsync();
                RenriRio.LocalBridge.QuickDropCommandTrace.Write("main-exit-prepared");
                return new(true, "Exit prepared");
            }
            // When access is missing, a hidden window is shown first, then TryUseCommercialFeature
            // is called. The reply is a failure whatever that call returns.
            if (!_commercialAccess.Allows(CommercialFeature.QuickDropBox))
            {
                if (!IsVisible) await RestoreQuickDropWindowAsync(RenriRio.LocalBridge.ActivationReason.ExportReady);
                TryUseCommercialFeature(CommercialFeature.QuickDropBox);
                return new(false, "Quick Drop requires an active Pro subscription with available runs.");
            }
            if (message.Command == "snapshot")
            {
                // A snapshot is returned only when the requested root is the open project. The
                // full paths are compared ignoring case, so "C:\Work\A" matches "c:\work\a". A
                // mismatch or a blank path gets a success reply with an empty string rather than
                // an error.
                if (string.IsNullOrWhiteSpace(message.ProjectRoot) || string.IsNullOrWhiteSpace(_viewModel.State.RootFolder) || !string.Equals(Path.GetFullPath(message.ProjectRoot), Path.GetFullPath(_viewModel.State.RootFolder), StringComparison.OrdinalIgnoreCase)) return new(true, "");
                if (_viewModel.IsBusy) return new(false, "The current project is busy. Wait for it to finish before exporting its latest prices.");
                return new(true, await _viewModel.CreateQuickDropSnapshotAsync());
            }
            if (message.Command == "status") return new(true, _viewModel.IsBusy ? "Busy" : "Ready");
            if (message.Command == "show-quickdrop")
            {
                await ShowQuickDropDirectAsync();
                return new(true);
            }
            if (message.Command == "quickdrop-export")
            {
                // A missing value becomes the JSON literal null, which deserializes to null and
                // throws. The outer catch returns that message as a failed reply.
                var request = JsonSerializer.Deserialize<RenriRio.LocalBridge.QuickDropRequest>(message.Value ?? "null") ?? throw new InvalidDataException("Missing drop request.");
                request.Validate();
                return EnqueueQuickDrop(request);
            }
            if (message.Command == "open-full-package-export")
            {
                await RestoreQuickDropWindowAsync(RenriRio.LocalBridge.ActivationReason.ExportReady);
                if (!TryUseCommercialFeature(CommercialFeature.FullPackageExport)) return new(false, "Full MEP Package export is not available for the current commercial access state.");
                NavigateTo(AppPage.Export, true);
                return new(true, "Choose the destination in MEP RalviNo to begin the server-authorized export.");
            }
            if (message.Command is "import-qs" or "import-breakdown")
            {
                var paths = JsonSerializer.Deserialize<string[]>(message.Value ?? "[]") ?? [];
                // Between 1 and 256 paths are accepted; an empty array is rejected here.
                if (paths.Length is > 256 or 0) return new(false, "Choose between 1 and 256 input paths.");
                // Each path must be an existing folder, or an existing file whose extension is in
                // the list. The extension check ignores case, so "A.XLSX" passes, while an
                // existing "a.csv" fails the whole request.
                if (paths.Any(p => !Directory.Exists(p) && (!File.Exists(p) || !new[] { ".xlsx", ".xlsm", ".xls", ".xlsb", ".zip", ".rar", ".7z" }.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase)))) return new(false, "Choose existing BOQ workbooks, folders or supported project archives.");
                if (_viewModel.IsBusy) return new(false, "Wait for the current operation to finish before processing BOQs.");
                // The generation is captured before the awaited restore. A change during the
                // restore means the import session ended meanwhile, and busy is checked again
                // because another operation may have started during that await.
                var generation = _viewModel.ImportGeneration;
                await RestoreQuickDropWindowAsync(RenriRio.LocalBridge.ActivationReason.ExportReady);
                if (generation != _viewModel.ImportGeneration) return new(false, "This import session has ended.");
                if (_viewModel.IsBusy) return new(false, "The current project is busy.");
                bool quantitySurvey = message.Command == "import-qs";
                // Started without awaiting, so the reply goes back as soon as ingestion begins.
                _ = _viewModel.RunInstantDropAsync(paths, quantitySurvey ? ImportWorkflowMode.QuantitySurveyOnly : ImportWorkflowMode.BreakdownOnly, message.Arabic, quickDrop: true);
                return new(true, quantitySurvey
                    ? "QS ingestion started in the current project. No workbook is generated until Generate Quantity Survey."
                    : "Breakdown ingestion started in the authenticated main app.");
            }
            if (message.Command == "import-active-boqs")
            {
                var paths = JsonSerializer.Deserialize<string[]>(message.Value ?? "[]") ?? [];
                // Unlike the import commands above, an empty path list is not rejected here; only
                // the upper limit of 256 is checked.
                if (paths.Length > 256) return new(false, "Too many dropped paths.");
                if (paths.Any(path => !Directory.Exists(path) && (!File.Exists(path) || !new[] { ".xlsx", ".xlsm", ".xls", ".xlsb", ".zip", ".rar", ".7z" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)))) return new(false, "Only existing BOQ workbooks or folders can be imported into the active project.");
                var imported = await _viewModel.ImportActiveBoqDropAsync(paths, quickDrop: true);
                return imported ? new(true, "BOQs imported into the active project; existing Undo Import remains available.") : new(false, "Active project BOQ import did not commit. Open the project to review its status.");
            }
            if (message.Command == "cancel-active-boqs") { _viewModel.CancelActiveBoqDrop(); return new(true); }
            // Past this point only "open-job" and "job-updated" remain, and both need a job id and
            // an export job record.
            if (message.Command is not ("open-job" or "job-updated")) return new(false, "Unsupported command.");
            if (!Guid.TryParse(message.Value, out var id)) return new(false, "Invalid job identifier.");
            // The job record is read on a worker thread.
            var job = await Task.Run(() => RenriRio.LocalBridge.BridgePaths.Read<RenriRio.LocalBridge.JobRecord>(RenriRio.LocalBridge.BridgePaths.JobPath(id)));
            if (job is null) return new(false, "Job record is unavailable.");
            if (job.Action != "export") return new(false, "Unsupported Quick Drop job type.");
            // "job-updated" is only acknowledged after the record is validated; it does not touch
            // the window.
            if (message.Command == "job-updated") return new(true);
            await RestoreQuickDropWindowAsync(RenriRio.LocalBridge.ActivationReason.ExportReady);
            if (_viewModel.IsBusy) return new(false, "Wait for the current operation to finish, then open the package project.");
            // This check runs before ProjectPath is used. Anything it throws becomes a failed
            // reply through the outer catch.
            RenriRio.LocalBridge.BridgePaths.RequireChild(RenriRio.LocalBridge.BridgePaths.JobFolder(id), job.ProjectPath);
            if (!File.Exists(job.ProjectPath)) return new(false, "No prepared project is available yet.");
            // The prepared root is preferred, with the output path as a fallback.
            var projectFolder = Directory.Exists(job.PreparedRoot) ? job.PreparedRoot : job.OutputPath;
            if (!Directory.Exists(projectFolder)) return new(false, "Project source folder is unavailable.");
            // The parent folder is passed as the second argument; for a path with no parent, such
            // as a drive root, the folder itself is passed.
            var discovered = await _projectDiscovery.InspectProjectAsync(projectFolder, Path.GetDirectoryName(projectFolder) ?? projectFolder);
            // Single throws unless registration returns exactly one project, and that exception
            // becomes a failed reply.
            var registered = (await _projectRegistry.RegisterAsync(new[] { discovered })).Single();
            await _projectRegistry.LoadAsync();
            AppStorageOptions.CreateDefault();
            // The file name is the registered project id in "N" format, meaning 32 hex digits with
            // no hyphens.
            var targetPath = Path.Combine(RenriRio.LocalBridge.BridgePaths.DataRoot, "Projects", $"{registered.ProjectId:N}.mepx.json");
            // The snapshot is copied only when no store exists yet, so an existing project file is
            // never overwritten. The copy's ProjectId is changed to the registered id.
            if (!File.Exists(targetPath))
            {
                var state = await Task.Run(() => SqliteProjectRepository.ReadSnapshotAsync(job.ProjectPath));
                state.ProjectId = registered.ProjectId;
                await Task.Run(() => SqliteProjectRepository.WriteSnapshotAsync(state, targetPath));
            }
            await ActivateProjectAsync(registered);
            // A job with status "ExportComplete" opens the Export page; any other status opens
            // Import.
            NavigateTo(job.Status == "ExportComplete" ? AppPage.Export : AppPage.Import, true);
            return new(true);
        }
        catch (Exception ex) { return new(false, ex.Message); }
    }

    /// <summary>
    /// Does nothing after the Quick Drop lifetime is cancelled. It defers, with a trace entry,
    /// while work is busy. A close failure is traced and reported to the user instead of being
    /// thrown.
    /// </summary>
    void CompleteQuickDropExit()
    {
        try
        {
            if (quickDropLifetime.IsCancellationRequested) return;
            if (_viewModel.IsBusy) { RenriRio.LocalBridge.QuickDropCommandTrace.Write("main-exit-deferred", 0, "busy"); return; }
            RenriRio.LocalBridge.QuickDropCommandTrace.Write("main-close-requested");
            Close();
        }
        catch (Exception ex) { RenriRio.LocalBridge.QuickDropCommandTrace.Write("main-close-error", 0, ex.GetType().Name); _interaction.Info("The application could not close safely. Your workspace remains available.", "MEP RalviNo"); }
    }

    /// <summary>
    /// Lookup order: the view model's live job, then this session's results, then the saved file. A
    /// saved record still marked Processing or Queued that neither in-memory source knows about is
    /// rewritten as Interrupted before it is returned.
    /// </summary>
    RenriRio.LocalBridge.JobRecord? ReadQueuedQuickDropJob(Guid id)
    {
        var active = _viewModel.ReadQuickDropExportJob(id) ?? quickDropResults.GetValueOrDefault(id);
        if (active is not null) return active;
        var record = RenriRio.LocalBridge.BridgePaths.Read<RenriRio.LocalBridge.JobRecord>(RenriRio.LocalBridge.BridgePaths.JobPath(id));
        if (record?.Status is "Processing" or "Queued")
        {
            record.Status = "Interrupted";
            record.Stage = "Interrupted";
            record.Detail = "The previous application session ended. Start a fresh drop; retained staging is not a completed export.";
            RenriRio.LocalBridge.BridgePaths.Save(record);
        }
        return record;
    }

    /// <summary>
    /// Only a job still queued in this session is cancelled here; the drain loop skips it later.
    /// Any other id is passed to the view model's export cancellation.
    /// </summary>
    void CancelQueuedQuickDropJob(Guid id)
    {
        var queued = quickDropResults.GetValueOrDefault(id);
        if (queued is { Status: "Queued" })
        {
            queued.Status = "Cancelled"; queued.Stage = "Cancelled"; queued.Detail = "Cancelled before processing.";
            RenriRio.LocalBridge.BridgePaths.Save(queued);
        }
        else _viewModel.CancelQuickDropExport(id);
    }

    RenriRio.LocalBridge.BridgeReply EnqueueQuickDrop(RenriRio.LocalBridge.QuickDropRequest request)
    {
        // A repeated id returns success with the same id and is not enqueued a second time.
        if (ReadQueuedQuickDropJob(request.Id) is not null) return new(true, request.Id.ToString());
        // At most 64 requests may wait in the queue.
        if (quickDropQueue.Count >= 64) return new(false, "The export queue is full. Retry when an operation finishes.");
        var record = new RenriRio.LocalBridge.JobRecord { Id = request.Id, Source = request.Sources[0], Sources = request.Sources.ToList(), Command = "quickdrop-export", Action = request.QuantitySurvey ? "quantity-survey" : "breakdown", Status = "Queued", Stage = "Queued", OutputParent = request.Destination, Detail = "Waiting for the current operation to release its resources." };
        RenriRio.LocalBridge.BridgePaths.Save(record);
        // At 128 results, up to 64 finished entries are evicted, while Processing and Queued ones
        // are kept. For example, 128 entries with 10 finished drop to 118 before this job is
        // added.
        if (quickDropResults.Count >= 128) foreach (var oldId in quickDropResults.Where(p => p.Value.Status is not ("Processing" or "Queued")).Select(p => p.Key).Take(64).ToArray()) quickDropResults.Remove(oldId);
        quickDropResults.Add(request.Id, record);
        quickDropQueue.Enqueue(request);
        // Started without awaiting; while a drain is already running, this call returns at once
        // and the running loop picks the new request up.
        _ = DrainQuickDropQueueAsync();
        return new(true, request.Id.ToString());
    }

    async Task DrainQuickDropQueueAsync()
    {
        // The flag is checked and set with no await in between, so only one drain loop runs at a
        // time.
        if (drainingQuickDropQueue) return;
        drainingQuickDropQueue = true;
        try
        {
            // Yielding first lets EnqueueQuickDrop send its reply before any export work begins.
            await Task.Yield();
            while (quickDropQueue.Count > 0)
            {
                quickDropLifetime.Token.ThrowIfCancellationRequested();
                while (_viewModel.IsBusy) await Task.Delay(100, quickDropLifetime.Token);
                var request = quickDropQueue.Dequeue();
                var record = quickDropResults[request.Id];
                // Jobs cancelled while queued are dropped without running.
                if (record.Status == "Cancelled") continue;
                // The view model's final record replaces the queued one when it exists.
                try { await _viewModel.RunQuickDropExportAsync(request); quickDropResults[request.Id] = _viewModel.ReadQuickDropExportJob(request.Id) ?? record; }
                catch (Exception ex) { record.Status = "Failed"; record.Stage = "Failed"; record.Detail = ex.Message; quickDropResults[request.Id] = record; }
                finally
                {
                    // Every dequeued job ends with a non-active status: a record still Processing
                    // or Queued becomes Interrupted. IO and access failures while saving are
                    // ignored so the loop can continue.
                    var latest = quickDropResults[request.Id];
                    if (latest.Status is "Processing" or "Queued")
                    {
                        latest.Status = "Interrupted";
                        latest.Detail = "Operation ended without a completion record. Start a fresh drop.";
                    }
                    try { RenriRio.LocalBridge.BridgePaths.Save(latest); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch (OperationCanceledException) when (quickDropLifetime.IsCancellationRequested) { }
        finally { drainingQuickDropQueue = false; }
    }

    /// <summary>
    /// Expanding hides the header, footer, sidebars and activation zone and zeroes their rows,
    /// columns and margin. Set records an undo action for each change before applying it, and
    /// collapsing replays those actions.
    /// </summary>
    void SetQuotationWorkspaceExpanded(bool expanded)
    {
        void Set(DependencyObject target, DependencyProperty property, object value)
        {
            var original = target.ReadLocalValue(property);
            var binding = BindingOperations.GetBindingBase(target, property);
            _quotationChromeRestore.Add(() =>
            {
                // A binding that was present is restored in preference to any local value. A
                // property with no local value is cleared rather than set, so styles and
                // inheritance apply again.
                if (binding is not null) BindingOperations.SetBinding(target, property, binding);
                else if (original == DependencyProperty.UnsetValue) target.ClearValue(property);
                else target.SetValue(property, original);
            });
            target.SetValue(property, value);
        }
        if (!expanded)
        {
            // The actions are replayed newest first, so a property changed twice ends at its first
            // recorded original.
            for (var i = _quotationChromeRestore.Count - 1; i >= 0; i--) _quotationChromeRestore[i]();
            _quotationChromeRestore.Clear();
            ApplySidebarLayout();
            UpdateShellHeaderLayout();
            return;
        }
        // A second expand while already expanded does nothing, so the collapsed values are never
        // recorded as originals.
        if (_quotationChromeRestore.Count != 0) return;
        SetNavigationClosedImmediately();
        foreach (UIElement element in new UIElement[] { ShellHeader, ShellFooter, SidebarRail, NavigationActivationZone })
            Set(element, VisibilityProperty, Visibility.Collapsed);
        Set(ShellHeaderRow, RowDefinition.HeightProperty, new System.Windows.GridLength(0));
        Set(ShellFooterRow, RowDefinition.HeightProperty, new System.Windows.GridLength(0));
        Set(LeftSidebarColumn, ColumnDefinition.WidthProperty, new System.Windows.GridLength(0));
        Set(RightSidebarColumn, ColumnDefinition.WidthProperty, new System.Windows.GridLength(0));
        Set(QuotationCenterHost, FrameworkElement.MarginProperty, new Thickness(0));
    }
}
