/*
 * Drives the package workspace view of the export control. It localizes and enables the toolbar,
 * projects the view model's package plan against the file inventory into grid rows, and filters
 * and selects those rows. It also maps keys to package actions and previews entries. Selected
 * entry ids live in _packageSelectionIds across grid rebuilds, and _restoringPackageSelection
 * mutes the grid's SelectionChanged handler while code changes the selection itself.
 * UpdatePackageActions runs after each selection or state change so the buttons follow busy state,
 * undo history and what the current selection permits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Workbooks;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class ExportPackageControl
{
    void LocalizePackageTools()
    {
        // A button's label is the second child of its StackPanel, so icon-only buttons with a
        // single child get only a tooltip.
        foreach (var (key,button) in _packageButtons)
        {
            if (((StackPanel)button.Content).Children.Count>1)
                ((TextBlock)((StackPanel)button.Content).Children[1]).Text=T(key);
            button.ToolTip=T(key);
        }
        _packageSearch.ToolTip=T("SearchPackage"); _packageSearchHint.Text=T("SearchPackageShort");
        // Replacing ItemsSource resets the selection, so the index is captured first (clamped from
        // -1 to 0) and restored afterwards.
        var index=Math.Max(0,_packageFilter.SelectedIndex);
        _packageFilter.ItemsSource=new[]{T("AllFiles"),T("GeneratedFiles"),T("SourceFiles"),T("Missing"),T("Folders")};
        _packageFilter.SelectedIndex=index;FitPackageToolbar();
        // The toolbar is fitted now and again once the dispatcher reaches Loaded priority, when
        // pending layout of the new label text has run.
        Dispatcher.BeginInvoke(new Action(FitPackageToolbar),DispatcherPriority.Loaded);UpdatePackageActions();
    }
    void SetSyncWorking(bool working){_syncWorking=working;UpdatePackageActions();}
    void UpdatePackageActions()
    {
        // The "Undo" key serves as a sign that the toolbar buttons have been built; before that
        // there is nothing to update.
        if (!_packageButtons.ContainsKey("Undo"))return;
        var enabled = _vm is not null && !_vm.IsBusy && !_vm.IsExportOperationActive && !_vm.PackageEditActive && !_packageManaging;
        foreach(var (key, button) in _packageButtons) button.IsEnabled = enabled && PackageSelectionAllows(key);
        // Undo and Redo replace the selection rule with history availability; when _vm is null,
        // enabled is false and short-circuits before _vm is read.
        _packageButtons["Undo"].IsEnabled=enabled && _vm!.CanUndoPackageEdit;
        _packageButtons["Redo"].IsEnabled=enabled && _vm.CanRedoPackageEdit;
        _packageButtons["SyncExports"].IsEnabled=enabled && !_syncWorking;
        ((TextBlock)((StackPanel)_packageButtons["SyncExports"].Content).Children[1]).Text=T(_syncWorking?"SyncWorking":"SyncExports");
        _packageButtons["SyncExports"].ToolTip=T(_syncWorking?"Synchronizing":"SyncExports");
    }
    ExportPackageWorkspace PackagePlan()=>PackageStagingService.Project(_vm?.State.ExportPackage??new(),_inventory?.Files??[]);
    /// <summary>
    /// The presented list is cached and rebuilt only when the workspace or inventory reference
    /// changes or the workspace revision differs; a missing workspace counts as revision -1.
    /// </summary>
    IReadOnlyList<ExportWorkspaceFile> PackageFiles(){if(_inventory is null)return [];var workspace=_vm?.State.ExportPackage;if(!ReferenceEquals(_presentedWorkspace,workspace)||!ReferenceEquals(_presentedInventory,_inventory)||_presentedRevision!=workspace?.Revision)
    {_presentedFiles=PackageStagingService.Present(PackagePlan(),_inventory.Files);_presentedWorkspace=workspace;_presentedInventory=_inventory;_presentedRevision=workspace?.Revision??-1;}return _presentedFiles;}
    /// <summary>
    /// With an empty query, only the current category and folder level is shown; with a query,
    /// every level is searched across name, paths, kind and the localized status word. Filter index
    /// 1 keeps generated entries, 2 plain source files, 3 missing ones and 4 folders. For example,
    /// query "xlsx" with filter 3 lists missing files anywhere whose joined text contains "xlsx".
    /// </summary>
    IEnumerable<ExportWorkspaceFile> FilterPackageFiles(IReadOnlyList<ExportWorkspaceFile> files){var query=_packageSearch.Text.Trim();return files.Where(f=>query.Length==0?f.Category==_selected&&f.ParentId==_packageParent:true).Where(f=>query.Length==0||(f.FileName+" "+f.RelativePath+" "+f.SourcePath+" "+f.Kind+" "+(f.Generated?T("Planned"):T("Included"))).Contains(query,StringComparison.CurrentCultureIgnoreCase)).Where(f=>_packageFilter.SelectedIndex switch{1=>f.Generated,2=>!f.Generated&&!f.Folder,3=>!f.Exists,4=>f.Folder,_=>true});}
    /// <summary>
    /// Only rows currently visible and selected in the grid count, with duplicate entry ids
    /// removed.
    /// </summary>
    Guid[] PackageSelection()=>FilesGrid.SelectedItems.OfType<ExportFileRow>().Select(r=>r.File.EntryId).Distinct().ToArray();
    static T? Ancestor<T>(DependencyObject? item)where T:DependencyObject
    {while(item is not null){if(item is T typed)return typed;item=VisualTreeHelper.GetParent(item);}return null;}
    /// <summary>
    /// Yields "Undo" for Ctrl+Z and "Redo" for Ctrl+Y unless Alt is held or the source sits inside
    /// a text box or combo box, which keep their own editing history; Shift is not checked.
    /// </summary>
    internal static string PackageHistoryShortcut(Key key,ModifierKeys modifiers,DependencyObject? source)=>modifiers.HasFlag(ModifierKeys.Control)&&!modifiers.HasFlag(ModifierKeys.Alt)&&Ancestor<TextBoxBase>(source)is null&&Ancestor<ComboBox>(source)is null?key switch{Key.Y=>"Redo",Key.Z=>"Undo",_=>""}:"";
    async void PackageKey(object sender,KeyEventArgs e)
    {
        if(e.Handled)return;
        // Typing in text boxes and combo boxes must keep its own Delete, Back, Enter and clipboard
        // keys.
        if(e.OriginalSource is DependencyObject source&&(Ancestor<TextBoxBase>(source)is not null||Ancestor<ComboBox>(source)is not null))return;
        if(e.Key==Key.Escape&&_packageOperation is not null){_packageOperation.Cancel();e.Handled=true;return;}
        // With Ctrl held, only C, X, V, Z and Y map to actions; any other key yields an empty
        // action and is left unhandled.
        var action=Keyboard.Modifiers.HasFlag(ModifierKeys.Control)?e.Key switch{Key.C=>"Copy",Key.X=>"Cut",Key.V=>"Paste",Key.Z=>"Undo",Key.Y=>"Redo",_=>""}:e.Key switch{Key.Delete=>"Remove",Key.F2=>"Rename",Key.Enter=>"Preview",Key.Back=>"Up",_=>""};
        if(action.Length==0)return;e.Handled=true;await PackageActionAsync(action);
    }
    void RequireSelection(Guid[] ids){if(ids.Length==0)throw new InvalidOperationException(T("SelectPackageItems"));}
    void PackageMessage(string message){_packageFeedback.Text=message;_packageFeedback.ToolTip=message;}
    PackageDestination? ChoosePackageDestination(ExportPackageWorkspace plan,bool foldersOnly=false)
    {
        // Unless foldersOnly is set, the six category roots (0 to 5) come first, followed by each
        // non-excluded folder entry labelled as category / relative path.
        var options=Enumerable.Range(0,6).Select(c=>new PackageDestination(c,null,T("Folder"+c))).Where(_=>!foldersOnly).
            Concat(plan.Entries.Where(e=>e.Folder&&!e.Excluded).Select(e=>new PackageDestination(e.Category,e.Id,T("Folder"+e.Category)+" / "+ExportPackageEditing.RelativePath(plan,e)))).ToArray();
        return PackageDialog.Choose(Window.GetWindow(this),T("Destination"),options,Arabic);
    }
    static void IncludeDirectory(ExportPackageWorkspace plan,string path,int category,Guid? parent,CancellationToken token)
    {
        // Cancellation is checked and links are rejected before each directory and each file.
        // Entries already added stay in the plan, because this method does not undo them.
        token.ThrowIfCancellationRequested();BridgePaths.RejectLinks(path);
        // The folder name is made unique within its parent; files keep their own names and record
        // their full path as source.
        var folder=ExportPackageEditing.Add(plan,category,parent,ExportPackageEditing.UniqueName(plan,category,parent,Path.GetFileName(path),true),true,"");
        foreach(var file in Directory.EnumerateFiles(path)){token.ThrowIfCancellationRequested();BridgePaths.RejectLinks(file);ExportPackageEditing.Add(plan,category,folder.Id,Path.GetFileName(file),false,file);}
        foreach(var child in Directory.EnumerateDirectories(path))IncludeDirectory(plan,child,category,folder.Id,token);
    }
    async Task PreviewPackageAsync(PackageContentEntry entry)
    {
        // The search is cleared because a non-empty query ignores the folder level and would hide
        // the navigation.
        if(entry.Folder){_packageParent=entry.Id;_packageSearch.Clear();UpdatePresentation();return;}
        if(entry.Generated)
        {
            if(_vm is null)return;
            // A planned file is not written yet: its inventory entry tells what the export will produce.
            var planned=_inventory?.Files.FirstOrDefault(file=>PackageStagingService.Origin(file)==entry.OriginKey);
            // Shows the non-blank file name, kind, discipline and evidence lines of the matching
            // inventory file, or just the entry name when no inventory file has the same origin.
            var content=planned is null?entry.Name:string.Join(Environment.NewLine,new[]{planned.FileName,planned.Kind,planned.Discipline,planned.Evidence}.Where(text=>!string.IsNullOrWhiteSpace(text)));
            PackageDialog.ShowText(Window.GetWindow(this),entry.Name,T("PlannedPreview")+Environment.NewLine+Environment.NewLine+content,Arabic);return;
        }
        var extension=Path.GetExtension(entry.SourcePath).ToLowerInvariant();
        if(extension is ".xlsx" or ".xlsm" or ".xls" or ".xlsb")
        {
            var workbook=await new OpenXmlWorkbookProbeService().ReadAsync(entry.SourcePath,null,200,24);
            // A failed probe becomes an IOException carrying the probe's reason, which the caller
            // receives from this task.
            if(!workbook.Succeeded)throw new IOException(workbook.FailureReason);
            // Each sheet prints its name and then one line per row, with cells ordered by key,
            // joined by "  |  ", and any formula appended as [=formula].
            var text=string.Join(Environment.NewLine+Environment.NewLine,workbook.Sheets.Select(sheet=>sheet.Name+Environment.NewLine+string.Join(Environment.NewLine,sheet.Rows.Select(row=>string.Join("  |  ",row.Cells.OrderBy(c=>c.Key).Select(c=>c.Value.Value+(c.Value.Formula is{Length:>0}?"  [="+c.Value.Formula+"]":"")))))));
            PackageDialog.ShowText(Window.GetWindow(this),entry.Name+" · "+T("ReadOnlyPreview"),text,Arabic);return;
        }
        // The read runs off the UI thread. When the file is over 256,000 bytes, at most 262,144
        // characters are kept and a truncation note is appended: a 300,000-byte ASCII file shows
        // 262,144 characters plus the note, while a 256,000-byte file is shown whole.
        var source=await Task.Run(()=>{var info=new FileInfo(entry.SourcePath);var content=File.ReadAllText(entry.SourcePath);return info.Length>256_000?content[..Math.Min(content.Length,262_144)]+Environment.NewLine+(Arabic?"…تم اقتطاع المعاينة.":"…preview truncated."):content;});
        PackageDialog.ShowText(Window.GetWindow(this),entry.Name,source,Arabic);
    }
    void InitializePackageSelection()
    {
        ((Panel)BackToFilesButton.Parent).Children.Add(_packageSelectionSummary);
        FilesGrid.SelectionChanged += (_,e)=>
        {
            // Mirrors user selection changes into the retained id set, except while code restores
            // the selection or the issues view owns the grid.
            if(_restoringPackageSelection||_showIssues)return;
            foreach(var row in e.RemovedItems.OfType<ExportFileRow>())_packageSelectionIds.Remove(row.File.EntryId);
            foreach(var row in e.AddedItems.OfType<ExportFileRow>())_packageSelectionIds.Add(row.File.EntryId);
            UpdatePackageSelectionSummary();UpdatePackageActions();
        };
        // Range toggles from the selection checkboxes update both the id set and the grid under
        // the restoring flag, so the SelectionChanged handler does not process the same rows
        // again; errors go to the feedback line.
        _ = new CheckboxRangeSelection(FilesGrid,box=>box.Tag as string=="PackageSelect",(_,indexes,selected)=>
        {
            _restoringPackageSelection=true;
            try
            {
                foreach(var row in indexes.Select(i=>FilesGrid.Items[i]).OfType<ExportFileRow>())
                {
                    if(selected)
                    {
                        _packageSelectionIds.Add(row.File.EntryId);
                        if(!FilesGrid.SelectedItems.Contains(row))FilesGrid.SelectedItems.Add(row);
                    }
                    else
                    {
                        _packageSelectionIds.Remove(row.File.EntryId);
                        FilesGrid.SelectedItems.Remove(row);
                    }
                }
            }
            finally{_restoringPackageSelection=false;}
            UpdatePackageSelectionSummary();UpdatePackageActions();return Task.CompletedTask;
        },error=>PackageMessage(error.Message));
    }
    void PresentPackageRows(ExportFileRow[] rows)
    {
        // Switching projects discards retained ids, because they belong to the previous project's
        // entries.
        if(_selectionProject!=_vm?.State.ProjectId)
        {
            _packageSelectionIds.Clear();
            _selectionProject=_vm?.State.ProjectId??Guid.Empty;
        }
        // Ids of entries that no longer exist in the presented files are dropped.
        _packageSelectionIds.IntersectWith(PackageFiles().Select(f=>f.EntryId));
        _restoringPackageSelection=true;
        try
        {
            // ItemsSource is cleared before the columns are rebuilt, and the retained selection is
            // then re-applied to the new rows.
            FilesGrid.ItemsSource=null;BuildFileColumns();
            FilesGrid.ItemsSource=rows;
            foreach(var row in rows)if(_packageSelectionIds.Contains(row.File.EntryId))FilesGrid.SelectedItems.Add(row);
        }finally{_restoringPackageSelection=false;}
        UpdatePackageSelectionSummary();UpdatePackageActions();
    }
    void UpdatePackageSelectionSummary()
    {
        // Hidden counts retained ids not currently selected in view; for example, 5 retained with
        // 2 visible gives "Selected: 2 · Hidden: 3".
        var visible=PackageSelection().Length;var hidden=_packageSelectionIds.Count-visible;
        _packageSelectionSummary.Text=Arabic?$"المحدد: {visible} · غير ظاهر: {hidden}":$"Selected: {visible} · Hidden: {hidden}";
        _packageSelectionSummary.ToolTip=Arabic?"تطبق الإجراءات على التحديد الظاهر فقط. تُحفظ التحديدات المخفية للعودة إليها.":"Actions apply to visible selection only. Hidden selections are retained when you return.";
    }
    void AddPackageSelectionColumn()
    {
        var control=new FrameworkElementFactory(typeof(CheckBox));
        // The "PackageSelect" tag is what the range-selection predicate matches to find these
        // checkboxes.
        control.SetValue(FrameworkElement.TagProperty,"PackageSelect");
        control.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
        control.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
        control.SetBinding(AutomationProperties.NameProperty,new Binding(nameof(ExportFileRow.FileName)));
        // The checkbox binds two-way to its DataGridRow's IsSelected, so ticking a box selects the
        // row and the reverse.
        control.SetBinding(ToggleButton.IsCheckedProperty,new Binding(nameof(DataGridRow.IsSelected)){RelativeSource=new RelativeSource(RelativeSourceMode.FindAncestor,typeof(DataGridRow),1),Mode=BindingMode.TwoWay});
        FilesGrid.Columns.Add(new DataGridTemplateColumn{Width=32,CanUserSort=false,CanUserReorder=false,CellTemplate=new DataTemplate{VisualTree=control}});
    }
    bool PackageSelectionAllows(string action)
    {
        var selected=FilesGrid.SelectedItems.OfType<ExportFileRow>().ToArray();
        // Editing actions need a non-empty selection containing no generated (planned) entries.
        var editable=selected.Length>0 && selected.All(row=>!row.File.Generated);
        return action switch
        {
            "Remove" or "Duplicate" or "Move" or "Cut" => editable,
            "Rename" => editable && selected.Length==1,
            "Copy" => selected.Length>0,
            "Paste" => _packageClipboard.Length>0 && _packageClipboardProject==_vm?.State.ProjectId,
            "Preview" => selected.Length==1,
            "Merge" => editable && selected.All(row=>row.File.Folder),
            "Up" => _packageParent is not null,
            _ => true
        };
    }
    bool ConfirmPackageRemoval(Guid[] ids)
    {
        // Confirmation is asked only when at least one selected id is a folder, since its
        // descendants go with it.
        if(!PackagePlan().Entries.Any(e=>ids.Contains(e.Id)&&e.Folder))return true;
        return ModernDialogWindow.ShowYesNoConfirmation(Window.GetWindow(this),Arabic
            ?"ستتم إزالة المجلدات المحددة وكل محتوياتها من الحزمة، بما فيها العناصر غير الظاهرة. تبقى الملفات الأصلية محفوظة. هل تريد المتابعة؟"
            :"Remove the selected folders and all their contents from the package, including hidden descendants? Original source files remain unchanged.",
            T("Remove"),Arabic?AppLanguage.Arabic:AppLanguage.English,true);
    }
    /// <summary>
    /// True only when the control is visible, no refresh is pending, no scan, watcher pulse or
    /// check is running, and an inventory exists.
    /// </summary>
    public bool InventoryReady => IsVisible && !_refreshTimer.IsEnabled&&_scan is null && Volatile.Read(ref _watchPulse)==0 && !_checking && _inventory is not null;
    /// <summary>
    /// Counts non-folder entries in each of the six categories, in category order.
    /// </summary>
    public IReadOnlyList<int> CategoryCounts => Enumerable.Range(0,6).Select(c=>PackageFiles().Count(f=>f.Category==c&&!f.Folder)).ToArray();
    public int SelectedCategory => _selected;
    /// <summary>
    /// Follows the localization service when present; otherwise it falls back to the UI culture's
    /// language code.
    /// </summary>
    bool Arabic => _localization?.Language==AppLanguage.Arabic||(_localization is null&&System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ar");
    string T(string key)=>LocalizationService.ExportText(key,Arabic);
    /// <summary>
    /// One uses the singular text; any other count is formatted into the plural template with the
    /// current culture.
    /// </summary>
    string Count(int n)=>n==1?T("File"):string.Format(CultureInfo.CurrentCulture,T("Files"),n);
}
