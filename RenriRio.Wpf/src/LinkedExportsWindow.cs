/*
 * A window for reviewing and synchronizing the linked export packages of the current project.
 * Packages load from a LinkedExportStore into a selector, and LinkedExportEngine builds a plan for
 * the selected one. The grid shows that plan, and Confirm Sync commits it after a second check
 * that the project has not changed since the review. Relink, Restore and Review all run through
 * RunAsync, which allows one cancellable operation at a time. The shared _plan field links Review
 * to Confirm Sync and is cleared whenever the selection changes or an operation fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;

namespace RenriRio.Wpf
{
    internal sealed partial class LinkedExportsWindow : Window
    {
        private readonly MainViewModel _vm;
        private readonly bool _arabic;
        private readonly LinkedExportStore _store = LinkedExportStore.CreateDefault();
        private readonly LinkedExportEngine _engine;
        private readonly ComboBox _packages = new() { Height = 38, DisplayMemberPath = nameof(LinkedExportPackage.Destination), FlowDirection = FlowDirection.LeftToRight };
        private readonly DataGrid _files = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, RowHeaderWidth = 0, EnableRowVirtualization = true, SelectionMode = DataGridSelectionMode.Extended, Background = Brushes.White, RowHeight = 38, AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(247, 250, 254)), GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
        private readonly Button _refresh, _update, _relink, _history, _restore, _cancel;
        /// <summary>
        /// Non-null only while RunAsync is running an operation; the Cancel button and window
        /// closing both read it to decide whether to cancel or close.
        /// </summary>
        private CancellationTokenSource? _operation;
        /// <summary>
        /// The plan from the last review. It is the only input to UpdateAsync and gates the Confirm
        /// Sync button.
        /// </summary>
        private LinkedExportPlan? _plan;

        /// <summary>
        /// Raised from SetBusy with true while an operation runs and false afterwards.
        /// </summary>
        internal event Action<bool>? ActivityChanged;
        private string T(string key) => LocalizationService.ExportText(key, _arabic);

        public LinkedExportsWindow(MainViewModel vm, bool arabic)
        {
            _vm = vm; _arabic = arabic;
            _engine = new LinkedExportEngine(_store);
            Title = T("SyncExports"); Width = 1050; Height = 700; MinWidth = 760; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Background = Brushes.White; FontFamily = new FontFamily("Segoe UI"); Foreground = new SolidColorBrush(Color.FromRgb(18, 42, 75));
            FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            var root = new Grid { Margin = new Thickness(24) };
            // Rows hold the title, the package selector, the status text, the file grid (the only
            // row that takes the remaining height) and the action buttons.
            foreach (var h in new[] { new GridLength(0, GridUnitType.Auto), new GridLength(0, GridUnitType.Auto), new GridLength(0, GridUnitType.Auto), new GridLength(1, GridUnitType.Star), new GridLength(0, GridUnitType.Auto) })
                root.RowDefinitions.Add(new RowDefinition { Height = h });
            root.Children.Add(new TextBlock { Text = T("SyncExports"), FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 15) });
            Grid.SetRow(_packages, 1); root.Children.Add(_packages);
            Grid.SetRow(_status, 2); root.Children.Add(_status);
            // Path cells trim with an ellipsis and show the full path as a tooltip. They keep
            // left-to-right flow even in the Arabic layout.
            var ellipsis = new Style(typeof(TextBlock));
            ellipsis.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            ellipsis.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding("Path")));
            ellipsis.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
            _files.Columns.Add(new DataGridTextColumn { Header = T("Filename"), Binding = new System.Windows.Data.Binding("Path"), Width = new DataGridLength(2, DataGridLengthUnitType.Star), ElementStyle = ellipsis });
            _files.Columns.Add(new DataGridTextColumn { Header = T("PlannedAction"), Binding = new System.Windows.Data.Binding("Action"), Width = 155 });
            _files.Columns.Add(new DataGridTextColumn { Header = T("Details"), Binding = new System.Windows.Data.Binding("Detail"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
            Grid.SetRow(_files, 3); root.Children.Add(_files);
            var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) }; Grid.SetRow(actions, 4); root.Children.Add(actions);
            _refresh = PackageDialog.Button(T("ReviewChanges"), false); _relink = PackageDialog.Button(T("Relink"), false); _history = PackageDialog.Button(T("History"), false);
            _restore = PackageDialog.Button(T("RestorePrevious"), false); _cancel = PackageDialog.Button(T("Cancel"), false); _update = PackageDialog.Button(T("ConfirmSync"), true);
            foreach (var b in new[] { _refresh, _relink, _history, _restore, _cancel, _update }) actions.Children.Add(b);
            Content = root;
            if (TryFindResource("CompanySelector") is Style selectorStyle) _packages.Style = selectorStyle;
            _refresh.Click += async (_, _) => await ReviewAsync();
            _update.Click += async (_, _) => await UpdateAsync();
            _relink.Click += async (_, _) => await RelinkAsync();
            _history.Click += (_, _) => ShowHistory();
            _restore.Click += async (_, _) => await RestoreAsync();
            // Cancel does two jobs: it requests cancellation of the running operation, or closes
            // the window when nothing is running.
            _cancel.Click += (_, _) => { if (_operation is not null) _operation.Cancel(); else Close(); };
            // Changing package discards the reviewed plan and the grid, so a plan can never be
            // confirmed against a package other than the one it was built for.
            _packages.SelectionChanged += (_, _) => { _plan = null; _files.ItemsSource = null; _status.Text = T("ChooseReview"); SetBusy(false); };
            // Closing is refused while an operation runs. The operation is cancelled instead and
            // the window stays open.
            Closing += (_, e) => { if (_operation is not null) { _operation.Cancel(); e.Cancel = true; _status.Text = T("CancellingSafely"); } };
            Loaded += async (_, _) => await LoadAsync();
        }

        private LinkedExportPackage? Selected => _packages.SelectedItem as LinkedExportPackage;

        /// <summary>
        /// While an operation runs only Cancel stays live; otherwise the package actions need a
        /// package, Confirm Sync a reviewed plan and Restore a recorded transaction.
        /// </summary>
        private void SetBusy(bool busy)
        {
            var package = Selected;
            _packages.IsEnabled = !busy;
            // For example, with a package selected and no operation running, Review, Relink and
            // History are enabled, but Confirm Sync stays disabled until a review yields no
            // conflicts and at least one update.
            _refresh.IsEnabled = _relink.IsEnabled = _history.IsEnabled = !busy && package is not null;
            _restore.IsEnabled = !busy && package?.LastTransaction is not null;
            _update.IsEnabled = !busy && _plan is { HasConflicts: false, Updates: > 0 };
            ActivityChanged?.Invoke(busy);
        }
        private async Task LoadAsync()
        {
            try
            {
                // Listing runs off the UI thread. A single package is selected automatically,
                // which fires SelectionChanged and sets the review prompt.
                var packages = await Task.Run(() => _store.List(_vm.State.ProjectId));
                _packages.ItemsSource = packages; if (packages.Count == 1) _packages.SelectedIndex = 0;
                _status.Text = packages.Count == 0 ? T("NoLinkedExports") : T("ChooseReview");
            }
            catch (Exception ex) { _status.Text = ex.Message; }
            // Runs after success or failure so the buttons reflect whatever did load.
            SetBusy(false);
        }

        private async Task RunAsync(Func<CancellationToken, Task> action)
        {
            // A second operation is ignored while one is active, so only one token source exists
            // at a time.
            if (_operation is not null) return;
            using var source = new CancellationTokenSource();
            _operation = source;
            SetBusy(true);
            // The lambda's own early returns simply end the operation; finally still clears
            // _operation and restores the buttons.
            try { await action(source.Token); }
            catch (OperationCanceledException) { _status.Text = T("SyncCancelled"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { _status.Text = ex.Message; _plan = null; }
            finally { _operation = null; SetBusy(false); }
        }

        private Task ReviewAsync() => RunAsync(async token =>
        {
            var package = Selected; if (package is null) return;
            // Stops silently if the commercial feature request is refused.
            if (!_vm.RequestCommercialFeature(CommercialFeature.BasicExport)) return;
            var snapshot = _vm.CaptureLinkedExportState();
            _status.Text = T("PreparingSync");
            // PrepareAsync receives the captured state and the view model's output preparer. The
            // async lambda inside Task.Run is unwrapped, so the awaited value is the plan itself.
            var plan = await Task.Run(() => _engine.PrepareAsync(snapshot, package.Id, _vm.PrepareLinkedOutputAsync, token), token);
            _plan = plan;
            // Action labels are looked up by removing spaces from the action name, so "Restore
            // missing" uses the key "SyncRestoremissing". Details show the conflict text for
            // conflicts, else a non-empty relinked path, else a "Group" key from the dependency.
            _files.ItemsSource = plan.Changes.Select(c => new
            {
                Path = c.RelativePath,
                Action = T("Sync" + c.Action.Replace(" ", "")),
                Detail = c.Action == "Conflict" ? T("ExternalConflict")
                    : plan.Package.Files.FirstOrDefault(f => f.Id == c.FileId)?.RelinkedPath is { Length: > 0 } relink ? relink : T("Group" + c.Dependency)
            }).ToArray();
            // Conflicts take precedence over everything else. Otherwise the summary fills in the
            // update count and the counts of unchanged and removed entries.
            _status.Text = plan.HasConflicts ? T("ConflictsBlocked")
                : plan.Updates == 0 ? T("AlreadyUpToDate")
                : string.Format(T("SyncSummary"), plan.Updates, plan.Changes.Count(c => c.Action == "Unchanged"), plan.Changes.Count(c => c.Action == "Remove"));
            // Falls back to the export time when the package has never been synchronized.
            _status.Text += Environment.NewLine + T("LastSync") + ": " + (package.LastSynchronized ?? package.ExportedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        });

        private Task UpdateAsync() => RunAsync(async token =>
        {
            // Repeats the button conditions, since the plan is read from the field at click time.
            var plan = _plan; if (plan is null || plan.HasConflicts || plan.Updates == 0) return;
            // The confirmation lists only the entries that change files. The extra flag passed is
            // true when any removal is planned.
            if (!ModernDialogWindow.ShowConfirmation(this, T("SyncConfirmDetail") + Environment.NewLine + string.Join(Environment.NewLine, plan.Changes.Where(c => c.Action is "Update" or "Add" or "Remove" or "Restore missing").Select(c => T("Sync" + c.Action.Replace(" ", "")) + " · " + c.RelativePath)), T("ConfirmSync"), _arabic ? AppLanguage.Arabic : AppLanguage.English, plan.Changes.Any(c => c.Action == "Remove"), null)) return;
            var current = _vm.CaptureLinkedExportState();
            // Recomputes the input digest from the current project state over the package's source
            // files. If it differs from the digest stored with the plan, the throw is caught by
            // RunAsync, which clears the plan and forces a fresh review.
            if (await Task.Run(() => LinkedExportStore.Digest(LinkedExportEngine.Inputs(current, token, plan.Package.Files.Select(f => f.SourcePath))) != LinkedExportStore.Digest(plan.Inputs), token))
                throw new InvalidOperationException(T("ProjectChangedReview"));
            _status.Text = T("Synchronizing");
            var updated = await Task.Run(() => _engine.CommitAsync(plan, token, null), token);
            _status.Text = T("SyncCompleted") + " · " + updated.Destination;
            _plan = null;
            // The list is reloaded so the selector holds the package as updated by the commit.
            // First throws InvalidOperationException if its id is absent, and RunAsync reports
            // that.
            var packages = await Task.Run(() => _store.List(_vm.State.ProjectId), token);
            _packages.ItemsSource = packages;
            _packages.SelectedItem = packages.First(p => p.Id == updated.Id);
            // Replacing the list and reselecting fires SelectionChanged, which overwrites the
            // status with the review prompt. The completion text is therefore set again here.
            _status.Text = T("SyncCompleted");
        });

        private Task RelinkAsync() => RunAsync(async token =>
        {
            var package = Selected; if (package is null) return;
            // The chosen mode is compared against the same localized strings that were offered.
            var mode = PackageDialog.Choose(this, T("Relink"), new[] { T("RelinkPackage"), T("RelinkFile") }, _arabic); if (mode is null) return;
            if (mode == T("RelinkFile"))
            {
                var current = await Task.Run(() => _store.Load(package.ProjectId, package.Id), token);
                // Missing means the file's target path inside the package destination does not
                // exist on disk; only those files can be relinked one by one.
                var missing = current.Files.Where(f => !File.Exists(LinkedExportStore.Target(current, f.RelativePath))).ToArray();
                if (missing.Length == 0) throw new InvalidOperationException(T("NoMissingOutputs"));
                var name = PackageDialog.Choose(this, T("RelinkFile"), missing.Select(f => f.RelativePath).ToArray(), _arabic); if (name is null) return;
                // The name came from this same array, so exactly one file should match; a
                // duplicate relative path would make Single throw.
                var file = missing.Single(f => f.RelativePath == name);
                var picker = new OpenFileDialog { Title = T("RelinkFile"), CheckFileExists = true };
                if (picker.ShowDialog(this) != true) return;
                await Task.Run(() => _engine.RelinkFile(package.ProjectId, package.Id, file.Id, picker.FileName), token);
            }
            else
            {
                var picker = new OpenFolderDialog { Title = T("RelinkPackage") };
                if (picker.ShowDialog(this) != true) return;
                await Task.Run(() => _engine.Relink(package.ProjectId, package.Id, picker.FolderName), token);
            }
            // Reloaded and reselected for the same reason as after a commit; the status is set
            // last so it survives SelectionChanged.
            var packages = await Task.Run(() => _store.List(package.ProjectId), token);
            _packages.ItemsSource = packages;
            _packages.SelectedItem = packages.First(p => p.Id == package.Id);
            _status.Text = T("Relinked");
        });

        /// <summary>
        /// Runs synchronously on the UI thread and outside RunAsync. Only IOException is turned
        /// into a status message.
        /// </summary>
        private void ShowHistory()
        {
            var package = Selected; if (package is null) return;
            try
            {
                var current = _store.Load(package.ProjectId, package.Id);
                // Entries are separated by a blank line. Each entry shows its local time and
                // outcome, then the detail, then one file per line.
                PackageDialog.ShowText(this, T("History"),
                    string.Join(Environment.NewLine + Environment.NewLine, current.History.Select(h => h.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " · " + h.Outcome + Environment.NewLine + h.Detail + Environment.NewLine + string.Join(Environment.NewLine, h.Files))), _arabic);
            }
            catch (IOException ex) { _status.Text = ex.Message; }
        }

        private Task RestoreAsync() => RunAsync(async token =>
        {
            var package = Selected;
            // Uses the transaction recorded on the selected package. Without one there is nothing
            // to restore, matching the disabled Restore button.
            if (package?.LastTransaction is not { } transaction) return;
            if (!ModernDialogWindow.ShowConfirmation(this, T("RestoreConfirm"), T("RestorePrevious"), _arabic ? AppLanguage.Arabic : AppLanguage.English, true, null)) return;
            await Task.Run(() => _engine.Restore(package.ProjectId, package.Id, transaction), token);
            // The restore changes the files on disk, so any reviewed plan is dropped and Confirm
            // Sync is disabled until the next review.
            _plan = null;
            _status.Text = T("Restored");
        });
    }
}
