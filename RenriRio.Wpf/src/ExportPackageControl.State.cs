using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;

namespace RenriRio.Wpf;

/// <summary>
/// The state the other pieces of the export package console share (inventory, scans, template
/// status, the package toolbar and its selection), and the package edit actions of the toolbar,
/// the context menu and the keyboard, each saved as one undoable package edit.
/// </summary>
public partial class ExportPackageControl
{
    FileSystemWatcher? _watcher;
    CancellationTokenSource? _scan;
    CancellationTokenSource? _packageOperation;
    ExportWorkspaceInventoryResult? _inventory;
    ProjectState? _inventoryProject;
    Task _lastInventoryRead = Task.CompletedTask;
    int _selected;
    bool _initialized, _checking, _exporting, _validated, _showIssues, _collapsed, _hideExportSuccess;
    bool _templateAnalyzing, _templateUiUpdating, _templateStatusError, _syncWorking, _packageManaging, _restoringPackageSelection;
    string? _exportIssue;
    string _templateStatusMessage = "";
    WorkbookData? _inlineTemplateWorkbook;
    Guid? _inlinePreviewTemplateId;
    int _inlinePreviewRevision;
    /// <summary>
    /// Column sets are kept per layout and language pair. fileColumnLayout holds the pair last
    /// applied, and showing issues sets it to null so it matches no key.
    /// </summary>
    readonly Dictionary<(int Layout, bool Arabic), DataGridColumn[]> fileColumns = [];
    (int Layout, bool Arabic)? fileColumnLayout;
    readonly Dictionary<string, Button> _packageButtons = [];
    readonly StackPanel _packageTools = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    readonly Border _packageSearchFrame = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(211, 224, 241)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Background = Brushes.White, Margin = new Thickness(0, 0, 6, 0), Height = 32 };
    readonly TextBox _packageSearch = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBlock _packageSearchHint = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(104, 133, 176)) };
    readonly ComboBox _packageFilter = new() { MinWidth = 120, Margin = new Thickness(6, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
    readonly TextBlock _packageFeedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock _packageSelectionSummary = new() { Margin = new Thickness(0, 6, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(91, 112, 138)) };
    readonly HashSet<Guid> _packageSelectionIds = [];
    Guid _selectionProject;
    Guid? _packageParent;
    Guid[] _packageClipboard = [];
    Guid _packageClipboardProject;
    bool _packageClipboardCut;
    ExportPackageWorkspace? _presentedWorkspace;
    ExportWorkspaceInventoryResult? _presentedInventory;
    /// <summary>
    /// Starts at -1 so it cannot equal any revision of zero or above on the first comparison.
    /// </summary>
    long _presentedRevision = -1;
    IReadOnlyList<ExportWorkspaceFile> _presentedFiles = [];

    string L(string english, string arabic) => Arabic ? arabic : english;

    /// <summary>
    /// Runs one package action. Edits work on a copy of the package plan, which is saved through the
    /// view model as one step of the package undo history; a failure leaves the package unchanged
    /// and is shown in the package feedback line.
    /// </summary>
    async Task PackageActionAsync(string action)
    {
        // _packageManaging blocks a second action while one is still awaiting, for example a
        // double click on a toolbar button.
        if (_vm is null || _packageManaging || !PackageSelectionAllows(action)) return;
        // The view model and the selection are read once, so every step below works on the same
        // ones even if _vm or the selection changes during an await.
        var vm = _vm;
        var ids = PackageSelection();
        // The flag is raised before the first await so UpdatePackageActions disables the toolbar
        // for the whole action. The finally block always lowers it again.
        _packageManaging = true;
        UpdatePackageActions();
        try
        {
            switch (action)
            {
                // Undo and Redo go through the same save call as edits and differ only in the step
                // argument.
                case "Undo": await vm.SavePackageEditAsync(PackagePlan(), -1); break;
                case "Redo": await vm.SavePackageEditAsync(PackagePlan(), 1); break;
                case "Preview":
                    RequireSelection(ids);
                    // Only the first selected entry is previewed.
                    await PreviewPackageAsync(PackagePlan().Entries.First(entry => entry.Id == ids[0]));
                    break;
                case "Up":
                    // Up moves to the parent of the current folder. At the top, or when the
                    // current folder is no longer in the plan, FirstOrDefault gives null and the
                    // result is null.
                    _packageParent = PackagePlan().Entries.FirstOrDefault(entry => entry.Id == _packageParent)?.ParentId;
                    UpdatePresentation();
                    break;
                case "Filter": _packageFilter.IsDropDownOpen = true; break;
                case "More": if (FilesGrid.ContextMenu is { } menu) { menu.PlacementTarget = FilesGrid; menu.IsOpen = true; } break;
                case "SyncExports":
                    // The sync flag is reset in finally, so it is cleared even if the dialog
                    // throws.
                    SetSyncWorking(true);
                    try { new LinkedExportsWindow(vm, Arabic) { Owner = Window.GetWindow(this) }.ShowDialog(); }
                    finally { SetSyncWorking(false); }
                    break;
                case "Copy" or "Cut":
                    RequireSelection(ids);
                    // Copy and Cut change and save nothing. They only record the ids, the project
                    // they came from, and whether the later paste should move.
                    _packageClipboard = ids;
                    _packageClipboardProject = vm.State.ProjectId;
                    _packageClipboardCut = action == "Cut";
                    PackageMessage(Count(ids.Length));
                    break;
                default:
                    // Edits work on a copy, so a cancelled or failing edit leaves the shown plan
                    // untouched. A cancel returns without a save or a message, and the finally
                    // block still runs.
                    var plan = ExportPackageEditing.Copy(PackagePlan());
                    if (!await EditAsync(action, plan, ids)) return;
                    await vm.SavePackageEditAsync(plan);
                    PackageMessage(L("Package updated.", "تم تحديث الحزمة."));
                    break;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Only the listed exception types become a feedback message. Any other exception
            // leaves the method after the finally block.
            PackageMessage(ex is OperationCanceledException ? L("Cancelled.", "تم الإلغاء.") : ex.Message);
        }
        finally
        {
            _packageManaging = false;
            UpdatePackageActions();
            UpdatePresentation();
        }
    }

    /// <summary>Applies one edit to the plan; false when the user cancels it.</summary>
    async Task<bool> EditAsync(string action, ExportPackageWorkspace plan, Guid[] ids)
    {
        var owner = Window.GetWindow(this);
        switch (action)
        {
            case "AddFile":
                var files = new OpenFileDialog { Multiselect = true, Title = T("AddFile") };
                if (files.ShowDialog(owner) != true) return false;
                // Each picked file is named after its file name, made unique within the current
                // folder, so two picked files with the same name are both kept.
                foreach (var file in files.FileNames)
                    ExportPackageEditing.Add(plan, _selected, _packageParent, ExportPackageEditing.UniqueName(plan, _selected, _packageParent, Path.GetFileName(file), false), false, file);
                return true;
            case "AddFolder":
                var name = PackageDialog.Ask(owner, T("AddFolder"), L("New folder", "مجلد جديد"), Arabic);
                if (name is null) return false;
                ExportPackageEditing.Add(plan, _selected, _packageParent, ExportPackageEditing.UniqueName(plan, _selected, _packageParent, name, true), true);
                return true;
            case "IncludeFolder":
                var folder = new OpenFolderDialog { Title = T("IncludeFolder") };
                if (folder.ShowDialog(owner) != true) return false;
                using (var operation = new CancellationTokenSource())
                {
                    // The token source is reachable through _packageOperation only while the walk
                    // runs, and it is cleared before disposal. A cancel surfaces as
                    // OperationCanceledException, which the caller reports as cancelled.
                    _packageOperation = operation;
                    // Task.Run keeps the folder walk off the UI thread.
                    try { await Task.Run(() => IncludeDirectory(plan, folder.FolderName, _selected, _packageParent, operation.Token), operation.Token); }
                    finally { _packageOperation = null; }
                }
                return true;
            case "Remove":
                RequireSelection(ids);
                // Declining the confirmation counts as a cancel, so nothing is saved.
                if (!ConfirmPackageRemoval(ids)) return false;
                ExportPackageEditing.Remove(plan, ids);
                return true;
            case "Rename":
                RequireSelection(ids);
                var entry = plan.Entries.First(e => e.Id == ids[0]);
                var renamed = PackageDialog.Ask(owner, T("Rename"), entry.Name, Arabic);
                // Cancelling or keeping the same name returns false, so no undo step is saved.
                if (renamed is null || renamed == entry.Name) return false;
                ExportPackageEditing.Rename(plan, entry.Id, renamed);
                return true;
            case "Duplicate":
                RequireSelection(ids);
                ExportPackageEditing.Duplicate(plan, ids);
                return true;
            case "Move":
                RequireSelection(ids);
                // Move accepts a destination without an Id. Merge below requires a folder Id and
                // returns false otherwise.
                if (ChoosePackageDestination(plan) is not { } destination) return false;
                ExportPackageEditing.Move(plan, ids, destination.Category, destination.Id);
                return true;
            case "Merge":
                RequireSelection(ids);
                if (ChoosePackageDestination(plan, foldersOnly: true) is not { Id: { } target }) return false;
                ExportPackageEditing.Merge(plan, ids, target);
                return true;
            case "Paste":
                // A cut paste moves the entries once and then empties the clipboard. A copy paste
                // duplicates and keeps the clipboard, so it can be pasted again.
                if (_packageClipboardCut) ExportPackageEditing.Move(plan, _packageClipboard, _selected, _packageParent);
                else ExportPackageEditing.Duplicate(plan, _packageClipboard, _selected, _packageParent);
                if (_packageClipboardCut) _packageClipboard = [];
                return true;
            default:
                // An unknown action edits nothing and saves nothing.
                return false;
        }
    }
}
