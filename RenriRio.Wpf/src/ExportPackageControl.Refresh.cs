/*
 * Keeps the export package view in step with the loaded project. View-model events, file-system
 * changes and visibility changes all feed a debounced refresh. That refresh re-reads the project
 * inventory off the UI thread, then redraws the folder tiles, file rows and validation state. Each
 * refresh cancels the previous scan and waits for its read to finish first, so reads run one at a
 * time. A result is applied only while the same view model, project state and cancellation source
 * are still current. Hiding or unloading stops the timer, cancels the scan and drops the file
 * watcher; showing or re-binding reattaches and queues a fresh read.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Controls;
using CommercialAccess = RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

public partial class ExportPackageControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Debounce window: each ScheduleRefresh restarts the timer, so a read begins only 450 ms after
    /// the last change notification in a burst.
    /// </summary>
    readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    MainViewModel? _vm;
    RenriRio.Wpf.Services.LocalizationService? _localization;
    /// <summary>
    /// One tile per package category, created in order 0 to 5; UpdatePresentation walks this list
    /// to redraw every tile.
    /// </summary>
    readonly List<RenriRio.Wpf.Controls.PackageFolderButton> _folders = [];

    public ExportPackageControl()
    {
        InitializeLayout();
        for (int category = 0; category < 6; category++)
        {
            // A for-loop variable is shared across iterations, so it is copied here. Without the
            // copy every Click lambda would see the final value 6, which SelectCategory clamps to
            // 5, so every button would open the last folder.
            int selectedCategory = category;
            var folder = new RenriRio.Wpf.Controls.PackageFolderButton
            { Category = selectedCategory };
            folder.Click += (_, _) => SelectCategory(selectedCategory);
            _folders.Add(folder);
            FolderRow.Children.Add(folder);
        }
        _refreshTimer.Tick += async (_, _) =>
        {
            // Stopping before the await makes the timer fire once per schedule instead of ticking
            // again while the async read is still running.
            _refreshTimer.Stop();
            await RefreshFromProjectAsync();
        };
        // Set only after InitializeLayout and the folder buttons exist. Handlers that touch
        // named elements check this flag first.
        _initialized = true;
        InitializePackageTools();
        // Attach must run before ScheduleRefresh because it sets _vm, and ScheduleRefresh does
        // nothing while _vm is null.
        Loaded += (_, _) => { Attach(); ApplyLocalization(); ResizeWorkspace(); ScheduleRefresh(); };
        // Unloading detaches from the view model so it no longer holds handlers pointing at this
        // control, and drops the scan and watcher.
        Unloaded += (_, _) =>
        {
            _hideExportSuccess = true;
            _refreshTimer.Stop();
            CancelInventory();
            _watcher?.Dispose();
            _watcher = null;
            DetachProjectEvents();
        };
        // A new DataContext may carry a different view model, so the cached inventory and export
        // error are discarded before reattaching; the flag check skips events raised during
        // construction.
        DataContextChanged += (_, _) =>
        {
            if (_initialized)
            {
                CancelInventory();
                _inventory = null;
                _exportIssue = null;
                Attach();
                ScheduleRefresh();
            }
        };
        SizeChanged += (_, _) => ResizeWorkspace();
        // While hidden, no scan or watcher runs, so file changes go unseen; becoming visible again
        // queues a full refresh to catch up.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                Attach();
                ScheduleRefresh();
            }
            else
            {
                _refreshTimer.Stop();
                CancelInventory();
                _watcher?.Dispose();
                _watcher = null;
            }
        };
        ApplyLocalization();
    }

    /// <summary>
    /// Passing the same service again does nothing; swapping services unsubscribes the old one, so
    /// only one LanguageChanged handler stays active.
    /// </summary>
    public void ConfigureLocalization(RenriRio.Wpf.Services.LocalizationService localization)
    {
        if (ReferenceEquals(_localization, localization)) return;
        if (_localization is not null) _localization.LanguageChanged -= LanguageChanged;
        _localization = localization;
        _localization.LanguageChanged += LanguageChanged;
        ApplyLocalization();
    }

    /// <summary>
    /// Without the company-template feature, the template UI is forced back to a built-in layout:
    /// "option2" maps to index 1 and anything else to 0. The updating flag is raised during these
    /// changes and cleared in finally even if a step throws. With the feature on, templates load
    /// without awaiting, but only if the control is visible and none are loaded yet.
    /// </summary>
    public void ApplyCommercialAccess()
    {
        if (!_initialized) return;
        if (!(_vm?.AllowsCommercialFeature(CommercialAccess.CommercialFeature.CompanyTemplate) ?? false))
        {
            _templateUiUpdating = true;
            try
            {
                BreakdownFormat.SelectedIndex = _vm?.State.CustomBreakdownTemplate.BuiltInLayout == "option2" ? 1 : 0;
                CompanyTemplate.SelectedItem = null;
                CompanyTemplate.ItemsSource = null;
                CustomTemplatePanel.Visibility = Visibility.Collapsed;
                ResetInlineTemplate();
            }
            finally
            {
                _templateUiUpdating = false;
            }
        }
        else if (IsVisible && CompanyTemplate.ItemsSource is null)
        {
            _ = RefreshTemplateUiAsync();
        }
        UpdateActions();
    }

    void LanguageChanged(object? sender, EventArgs e) => ApplyLocalization();

    /// <summary>
    /// Unsubscribes first, so the repeated calls from Loaded, DataContextChanged and
    /// IsVisibleChanged never stack duplicate handlers on one view model.
    /// </summary>
    void Attach()
    {
        DetachProjectEvents();
        _vm = DataContext as MainViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += ProjectChanged;
            _vm.QuantitySurveyChanged += QuantityChanged;
            _vm.QsItemsChanged += ItemsChanged;
            if (_vm.AllowsCommercialFeature(CommercialAccess.CommercialFeature.CompanyTemplate))
            {
                _ = RefreshTemplateUiAsync();
            }
            else
            {
                _templateUiUpdating = true;
                BreakdownFormat.SelectedIndex = _vm?.State.CustomBreakdownTemplate.BuiltInLayout == "option2" ? 1 : 0;
                CompanyTemplate.ItemsSource = null;
                CustomTemplatePanel.Visibility = Visibility.Collapsed;
                _templateUiUpdating = false;
            }
        }
        UpdatePackageActions();
    }

    void DetachProjectEvents()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= ProjectChanged;
        _vm.QuantitySurveyChanged -= QuantityChanged;
        _vm.QsItemsChanged -= ItemsChanged;
    }

    void QuantityChanged(object? sender, EventArgs e) => ScheduleRefresh();
    void ItemsChanged(IReadOnlyList<BoqItem> items) => ScheduleRefresh();

    /// <summary>
    /// Package edit flags refresh only the edit actions. IsBusy cancels the scan when it turns true
    /// and queues a read once it turns false. Name, file and count changes queue a read.
    /// </summary>
    void ProjectChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "CanUndoPackageEdit" or "CanRedoPackageEdit" or "PackageEditActive")
            UpdatePackageActions();
        if (e.PropertyName == nameof(MainViewModel.IsExportOperationActive))
            UpdateActions();
        if (e.PropertyName == nameof(MainViewModel.IsBusy))
        {
            if (_vm?.IsBusy == true) CancelInventory();
            UpdateActions();
            if (_vm?.IsBusy == false) ScheduleRefresh();
        }
        else if (e.PropertyName == nameof(MainViewModel.ProjectName)
            || e.PropertyName is nameof(MainViewModel.ImportedFiles)
                or nameof(MainViewModel.MechanicalCount)
                or nameof(MainViewModel.ElectricalCount)) ScheduleRefresh();
    }

    /// <summary>
    /// Stop followed by Start restarts the 450 ms countdown, so repeated calls keep pushing the
    /// read back until the changes settle.
    /// </summary>
    void ScheduleRefresh()
    {
        if (!_initialized || !IsVisible || _vm is null || _vm.IsBusy) return;
        CancelInventory();
        // Any queued change invalidates an earlier validation until the control checks again.
        _validated = false;
        _refreshTimer.Stop();
        _refreshTimer.Start();
    }

    /// <summary>
    /// _scan is cleared before Cancel, so the ReferenceEquals(scan, _scan) checks in a running scan
    /// treat it as stale and skip both applying results and retrying.
    /// </summary>
    void CancelInventory()
    {
        var scan = _scan;
        _scan = null;
        scan?.Cancel();
        _checking = false;
    }

    // Inventory file reads cross a network project's latency; run them off the
    // dispatcher and marshal the immutable result back under a project sequence.
    // The chain is serialized and every step funnels through CancelInventory, so
    // a newer scan can only ever cancel-and-replace, never overlap.
    public async Task RefreshFromProjectAsync()
    {
        if (_vm is null || !IsVisible || _vm.IsBusy) return;
        _refreshTimer.Stop();
        CancelInventory();
        var scan = new CancellationTokenSource();
        _scan = scan;
        var token = scan.Token;
        var vm = _vm;
        var project = vm.State;
        // A different project state object invalidates everything cached for the old one,
        // including the watcher, which may point at another root.
        if (!ReferenceEquals(_inventoryProject, project))
        {
            _inventoryProject = project;
            _inventory = null;
            _exportIssue = null;
            _validated = false;
            _showIssues = false;
            _watcher?.Dispose();
            _watcher = null;
        }
        _checking = true;
        UpdatePresentation();
        // Each scan publishes a task that completes in its finally, and the next scan awaits the
        // previous one's task. A cancelled read therefore finishes before a new one starts.
        // RunContinuationsAsynchronously keeps the waiting scan from running inline inside the
        // earlier scan's finally.
        var previousRead = _lastInventoryRead;
        var readCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _lastInventoryRead = readCompleted.Task;
        try
        {
            await previousRead;
            token.ThrowIfCancellationRequested();
            // Yielding at background priority lets the "checking" state just drawn render before
            // the capture begins.
            await Dispatcher.Yield(DispatcherPriority.Background);
            token.ThrowIfCancellationRequested();
            var snapshot = await vm.CaptureInventoryAsync(token);
            // Progress is created on the dispatcher thread, so partial batches are posted back to
            // it. Each batch is shown only if this scan is still the current one for the same view
            // model and project.
            var batches = new Progress<ExportWorkspaceInventoryResult>(partial =>
            {
                if (token.IsCancellationRequested || !ReferenceEquals(vm, _vm)
                    || !ReferenceEquals(vm.State, project) || !ReferenceEquals(scan, _scan))
                {
                    return;
                }
                _inventory = partial;
                UpdatePresentation();
            });
            // If the token is already cancelled before the delegate starts, Task.Run ends
            // cancelled and the OperationCanceledException handler below takes over.
            var value = await Task.Run(
                () => ExportWorkspaceInventory.ReadAsync(snapshot, token, batches), token);
            // A newer scan or a project switch may have happened during the read; the stale result
            // is dropped and the newer scan's result wins.
            if (scan.IsCancellationRequested || !ReferenceEquals(vm, _vm)
                || !ReferenceEquals(vm.State, project) || !ReferenceEquals(scan, _scan))
            {
                return;
            }
            _inventory = value;
            _checking = false;
            // The watcher targets the original project root when that folder exists, otherwise the
            // package root folder.
            WatchProject(snapshot.OriginalProjectRoot, snapshot.RootFolder);
            UpdatePresentation();
        }
        catch (OperationCanceledException)
        {
            // The newer scan that cancelled this one now owns the chain, so it must
            // also own the retry: re-entering here could start a second concurrent
            // scan of the same project.
            if (!token.IsCancellationRequested && ReferenceEquals(scan, _scan))
                ScheduleRefresh();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or ArgumentException)
        {
            if (ReferenceEquals(scan, _scan))
            {
                // The exception message becomes the inventory's content so the failure shows in
                // the view. TopStateText is set after UpdatePresentation because
                // UpdatePresentation rewrites that text.
                _inventory = new ExportWorkspaceInventoryResult([], [ex.Message], 0, 0, false);
                _checking = false;
                UpdatePresentation();
                TopStateText.Text = T("CheckFailed");
            }
        }
        finally
        {
            // Only the scan that still owns _scan resets the shared state. Every scan disposes its
            // own source and completes its read task, on success, cancellation or error, so the
            // next scan in the chain can proceed.
            if (ReferenceEquals(scan, _scan))
            {
                _scan = null;
                _checking = false;
                if (IsVisible)
                    UpdatePresentation();
            }
            scan.Dispose();
            readCompleted.TrySetResult();
        }
    }

    /// <summary>
    /// Uses the first root that exists. With no existing root the watcher is dropped; a watcher
    /// already on the same path, compared case-insensitively, is kept as is.
    /// </summary>
    void WatchProject(params string?[] roots)
    {
        var root = roots.FirstOrDefault(Directory.Exists);
        if (root is null) { _watcher?.Dispose(); _watcher = null; return; }
        if (_watcher is not null && _watcher.Path.Equals(root, StringComparison.OrdinalIgnoreCase)) return;
        _watcher?.Dispose();
        try
        {
            _watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
            };
            _watcher.Changed += FileChanged;
            _watcher.Created += FileChanged;
            _watcher.Deleted += FileChanged;
            _watcher.Renamed += FileChanged;
            // Error events arrive off the UI thread and may mean changes were lost, so a full
            // refresh is queued on the dispatcher.
            _watcher.Error += (_, _) => Dispatcher.BeginInvoke(ScheduleRefresh);
            _watcher.EnableRaisingEvents = true;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // Exports and generation writes pulse the watcher in bursts; coalesce them
    // to one re-check of the window after it drains.
    int _watchPulse;

    /// <summary>
    /// Watcher events come from background threads. The interlocked flag lets only the first event
    /// of a burst post work: 50 writes in a row give one dispatcher post and one timer start.
    /// Resetting the flag on the dispatcher before scheduling lets later bursts post again.
    /// </summary>
    void FileChanged(object? sender, FileSystemEventArgs e)
    {
        if (Interlocked.Exchange(ref _watchPulse, 1) != 0)
            return;
        Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _watchPulse, 0);
            ScheduleRefresh();
        });
    }

    public void SelectCategory(int category)
    {
        _packageParent = null;
        // Out-of-range categories are pinned to the six folders: 7 becomes 5 and -1 becomes 0.
        _selected = Math.Clamp(category, 0, 5);
        _showIssues = false;
        _collapsed = false;
        UpdatePresentation();
    }

    void ApplyLocalization()
    {
        if (!_initialized) return;
        // Arabic switches the whole control to right-to-left. Some captions are inline literals
        // and the rest go through T.
        FlowDirection = Arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        Set(PageTitle, "Title"); Set(PageSubtitle, "Subtitle"); Set(AssembleCaption, "Assemble");
        Set(IssueCaption, "Issue"); Set(DockTitle, "Dock"); Set(DockSubtitle, "DockSubtitle"); Set(ExportTypeLabel, "Type");
        Set(FullTitle, "Full"); Set(FullDescription, "FullDetail"); Set(BreakdownTitle, "BreakdownOnly");
        Set(BreakdownDescription, "BreakdownDetail"); Set(PricedTitle, "PricedOnly"); Set(PricedDescription, "PricedDetail");
        Set(BreakdownFormatLabel, "BreakdownFormat"); StandardFormatItem.Content = Arabic ? "القالب الافتراضي" : "Default Template";
        Option2FormatItem.Content = Arabic ? "القالب رقم 2" : "Template #2";
        CustomFormatItem.Content = T("CustomTemplate"); Set(CompanyTemplateLabel, "CompanyTemplate");
        ImportTemplateButton.Content = T("ImportNewTemplate"); ReplaceTemplateButton.Content = Arabic ? "استبدال القالب" : "Replace Template"; RemoveTemplateButton.Content = Arabic ? "إزالة القالب" : "Remove Template"; PreviewTemplateButton.Content = Arabic ? "تحديث المعاينة الداخلية" : "Refresh inline preview";
        SetupTemplateButton.Content = T("SetupTemplate"); MyTemplatesButton.Content = T("MyTemplates"); PreviewUnitColumn.Header = LocalizationService.Ui("Unit"); PreviewQuantityColumn.Header = LocalizationService.Ui("Quantity");
        Set(OptionsLabel, "Options"); PreserveNames.Content = T("PreserveNames"); PreserveHierarchy.Content = T("PreserveHierarchy"); PreserveSources.Content = T("PreserveSources");
        foreach (var option in new[]{PreserveNames,PreserveHierarchy,PreserveSources}) option.ToolTip = T("ProtectionHint");
        LocalizePackageTools(); ValidationDetailsButton.Content = T("Details")
        ; BackToFilesLabel.Text = T("BackFiles"); OpenExportFolderLabel.Text = T("OpenExportedFolder"); UpdatePresentation();
    }

    /// <summary>
    /// Per tile: counts non-folder entries of its category and warns if any are missing. A tile is
    /// marked validated only when it has files, all exist and none is generated. For example, three
    /// existing files with one generated gives neither a warning nor validated.
    /// </summary>
    void UpdatePresentation()
    {
        if (!_initialized) return;
        var packageFiles = PackageFiles();
        foreach (var folder in _folders)
        {
            var files = packageFiles.Where(f => f.Category == folder.Category && !f.Folder).ToArray();
            folder.FolderTitle = T("Folder" + folder.Category);
            folder.FileCount = files.Length;
            folder.CountLabel = Count(files.Length);
            folder.Selected = folder.Category == _selected;
            folder.Arabic = Arabic;
            folder.Warning = files.Any(f => !f.Exists);
            folder.Validated = files.Length > 0 && files.All(f => f.Exists) && files.All(f => !f.Generated);
            folder.Refresh();
        }
        var displayFiles = FilterPackageFiles(packageFiles).ToArray();
        // The "00" format pads the one-based index, so category 0 is titled "01. …".
        SelectedTitle.Text = $"{_selected + 1:00}. {T("Folder" + _selected)}";
        SelectedTitle.ToolTip = SelectedTitle.Text;
        SelectedDescription.Text = T("Description" + _selected);
        SelectedDescription.ToolTip = SelectedDescription.Text;
        SelectedCount.Text = Count(displayFiles.Length);
        // Precedence: empty first, then any missing file gives Review, all generated gives
        // Planned, otherwise Included.
        SelectedState.Text = displayFiles.Length == 0 ? T("Empty") : displayFiles.Any(f => !f.Exists) ? T("Review")
            : displayFiles.All(f => f.Generated) ? T("Planned") : T("Included");
        // Search text overrides the title. Otherwise, inside a package folder, the description
        // becomes that folder's relative path.
        if (_packageSearch.Text.Trim().Length > 0) SelectedTitle.Text = T("SearchResults");
        else if (_packageParent is Guid folderId && PackagePlan().Entries.FirstOrDefault(e => e.Id == folderId) is { } folder)
            SelectedDescription.Text = ExportPackageEditing.RelativePath(PackagePlan(), folder);
        SelectedState.Foreground = displayFiles.Any(f => !f.Exists) ? System.Windows.Media.Brushes.DarkGoldenrod
            : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0,137,88));
        SelectedIcon.Kind = _selected switch
        {
            0 => EngineeringIconKind.Projects,
            1 => EngineeringIconKind.Breakdown,
            2 => EngineeringIconKind.Drawings,
            3 => EngineeringIconKind.Rfq,
            4 => EngineeringIconKind.PriceList,
            _ => EngineeringIconKind.Report
        };
        BackToFilesButton.Visibility = _showIssues ? Visibility.Visible : Visibility.Collapsed;
        // Rows are numbered from 1 and rebuilt only while the file list, not the issue list, is
        // shown.
        if (!_showIssues) PresentPackageRows(displayFiles.Select((file, index) => new ExportFileRow(index + 1, file, Arabic)).ToArray());
        EmptyTitle.Text = _checking ? T("Checking")
            : T("NoFiles");
        EmptyDetail.Text = T("NoFilesDetail")
        ;
        EmptyMessage.Visibility = !_showIssues && displayFiles.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        FilesGrid.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        CollapseIcon.Kind = _collapsed ? EngineeringIconKind.Expand : EngineeringIconKind.Collapse;
        CollapseFiles.ToolTip = T(_collapsed ? "Expand" : "Collapse");
        var issues = CurrentIssues();
        // A null inventory does not count as failed integrity; only an explicit false does.
        bool issueState = issues.Count > 0 || _inventory?.ProjectIntegrityPassed == false;
        // Precedence: checking, export failure, validated, issues, empty project, then sources
        // checked.
        TopStateText.Text = _checking ? T("Checking") : !string.IsNullOrWhiteSpace(_exportIssue) ? T("ExportFailed")
            : _validated ? T("Validated") : issueState ? T("Review") : packageFiles.Count == 0 ? T("EmptyProject") : T("SourcesChecked");
        TopStateIcon.Kind = issueState ? EngineeringIconKind.Report : _validated ? EngineeringIconKind.Confirm : EngineeringIconKind.Download;
        ValidationFeedback.Text = _checking ? T("Checking")
            : issueState ? $"{T("Review")} · {issues.Count}" : T(_validated ? "NoIssues" : "ReadySources")
        ;
        ValidationFeedback.ToolTip = issueState ? string.Join(Environment.NewLine, issues) : T("ReadySources");
        // The feedback text and the details button never show together: with issues, only the
        // button shows, carrying the issue count.
        ValidationFeedback.Visibility = issueState ? Visibility.Collapsed : Visibility.Visible;
        ValidationDetailsButton.Content = T("Details") + " · " + issues.Count;
        ValidationDetailsButton.Visibility = issueState ? Visibility.Visible : Visibility.Collapsed; UpdateActions(); }
}
