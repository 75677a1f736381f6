/*
 * Handles three window-level events for the main window: clicking an application notice, the
 * one-time Loaded step that restores the saved workspace and starts reply polling, and a preview
 * key handler that routes shortcuts. A notice click closes the notification popup, restores and
 * activates the window, marks the notice, then sends it to exactly one destination chosen by its
 * kind. Loading unsubscribes itself, restores a bookmarked page only when preferences, the
 * bookmark and commercial access all allow it, then awaits supplier-reply polling until the
 * settings lifetime token is cancelled. The key handler tests its cases in a fixed order and
 * returns at the first match, so earlier cases take priority over later shortcuts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order, so these structs can be marshalled to
    /// native calls that expect this field layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public uint Flags; }

    /// <summary>
    /// Saved bookmarks store the page as text and are read back with Enum.TryParse, so renaming a
    /// member stops older bookmarks from restoring. The Ctrl+digit shortcuts cover every page
    /// except CostDatabase.
    /// </summary>
    private enum AppPage
    {
        Home,
        Import,
        Mechanical,
        Electrical,
        QuantitySurvey,
        CostDatabase,
        Pricing,
        VariationOrders,
        Export
    }

    /// <summary>
    /// The key handler treats only Closed and Closing as "not open". Every other state, including
    /// Pinned, makes F10 or Ctrl+M close the navigation.
    /// </summary>
    private enum NavigationMotionState
    {
        Closed,
        Opening,
        Open,
        ItemHover,
        Navigating,
        Closing,
        Pinned
    }

    /// <summary>
    /// This is an async void event handler, so every failure is caught here and shown as a message
    /// instead of escaping to the dispatcher. An id that no longer matches a visible notice is
    /// ignored silently.
    /// </summary>
    private async void ApplicationNotice_Click(string id)
    {
        try
        {
            var notice = VisibleNotices().FirstOrDefault(item => item.Id == id);
            if (notice is null) return;
            // SetCurrentValue closes the popup without replacing any binding on IsOpen.
            notificationPanel?.SetCurrentValue(System.Windows.Controls.Primitives.Popup.IsOpenProperty, false);
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            MarkNotice(id, false);
            // Legacy notices are shown as their stored title and body and are never rendered or
            // routed by kind.
            if (Wpf.Services.NoticeLocalization.Describe(notice).Key == "legacy.original")
            {
                ModernDialogWindow.ShowMessage(this, notice.Title + "\n" + notice.Body,
                    SettingsText("Original notification", "نص الإشعار الأصلي"), MepDialogTone.Information,
                    _localization.Language);
                return;
            }
            // Rendering happens only after the legacy check, so the kind tests below see the
            // localized notice.
            notice = Wpf.Services.NoticeLocalization.Render(notice, SettingsArabic);
            // The update kinds, plus a rejected-update key, all open the customer update window
            // instead of a page.
            var customerUpdate = notice.Kind is "update" or "update-error" or "update-status" ||
                Wpf.Services.NoticeLocalization.Describe(notice).Key == "update.rejected";
            if (customerUpdate)
            {
                (System.Windows.Application.Current as App)?.CustomerUpdates?.Show(this);
            }
            else if (notice.Kind == "export")
            {
                NavigateTo(AppPage.Export, recordHistory: true);
            }
            else if (notice.Kind == "reply" && Infrastructure.Email.OutlookMessageLink.Trusted(notice.MessageUrl))
            {
                // A reply link is opened through the shell only when the mail link check accepts
                // it. Otherwise the reply falls through to the project or message branches below.
                Process.Start(new ProcessStartInfo(notice.MessageUrl) { UseShellExecute = true });
            }
            else if (notice.ProjectId == _viewModel.State.ProjectId &&
                     notice.Kind is "reply" or "email" or "email-error" && notice.RfqId != Guid.Empty)
            {
                // The RFQ is opened only when the notice belongs to the open project, the view
                // model is idle, and navigation to Pricing succeeds.
                if (!_viewModel.IsBusy && NavigateTo(AppPage.Pricing, recordHistory: true))
                    await EnsureQuotationCenterControl().OpenNotificationRfqAsync(notice.RfqId);
            }
            else ModernDialogWindow.ShowMessage(this, notice.Body, notice.Title,
                MepDialogTone.Information, _localization.Language);
        }
        catch (Exception)
        {
            // Any failure while routing ends in this generic message, so a bad notice cannot close
            // the window.
            ModernDialogWindow.ShowMessage(this, SettingsText(
                "This notification could not be opened. Your current project is unchanged.",
                "تعذر فتح الإشعار. راجع المشروع الحالي."), SettingsText("Notifications", "الإشعارات"),
                MepDialogTone.Information, _localization.Language);
        }
    }

    /// <summary>
    /// Runs once at load and awaits long-running reply polling, so all of its failures are caught
    /// locally.
    /// </summary>
    private async void SettingsLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first stops a later Loaded event from restoring the workspace again or
        // starting a second poll.
        Loaded -= SettingsLoaded;
        try
        {
        // Restoring needs all of these: the remember-workspace preference, a bookmark the store
        // accepts for the current project, a parsable page name, and commercial access for Pricing
        // or VariationOrders.
        var bookmark = applicationSettings?.Bookmark();
        if (preferences.RememberWorkspace &&
            Infrastructure.Persistence.ApplicationSettingsStore.CanRestore(bookmark, _viewModel.State.ProjectId) &&
            Enum.TryParse(bookmark.Page, out AppPage savedPage) &&
            (savedPage != AppPage.Pricing || _commercialAccess.Allows(
                CommercialAccess.CommercialFeature.RfqMailCenter)) &&
            (savedPage != AppPage.VariationOrders || _commercialAccess.Allows(
                CommercialAccess.CommercialFeature.MepTools)))
        {
            // Tab indexes come from a saved bookmark, so they are range-checked against the
            // current tab count before selection.
            if (bookmark.MechanicalTab >= 0 && bookmark.MechanicalTab < MechanicalWorkspaceTabs.Items.Count)
                MechanicalWorkspaceTabs.SelectedIndex = bookmark.MechanicalTab;
            if (bookmark.ElectricalTab >= 0 && bookmark.ElectricalTab < ElectricalWorkspaceTabs.Items.Count)
                ElectricalWorkspaceTabs.SelectedIndex = bookmark.ElectricalTab;
            NavigateTo(savedPage, false, false);
        }
        // Desktop notifications are optional. If they cannot be created, the reason is recorded
        // and loading continues.
        try { desktopNotifications = new Wpf.Services.DesktopNotifications(ActivateDesktopNotice); }
        catch (Exception) { replyConnectionState = "windows-unavailable"; }
        // Set only after the restore step, so code checking this flag sees the restored page.
        settingsReady = true;
        RefreshNoticeLanguage();
        // An update that was already available before the window loaded still produces a notice
        // here.
        if ((System.Windows.Application.Current as App)?.CustomerUpdates is { } updates &&
            updates.Phase == Wpf.Updates.UpdatePhase.Available && updates.Version is { } available)
            NotifyVerifiedUpdate(available);
        // Polling continues until the token is cancelled. That cancellation is expected and
        // swallowed, and any other failure only marks replies unavailable.
        await PollSupplierRepliesAsync(settingsLifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { replyConnectionState = "unavailable"; }
    }

    /// <summary>
    /// Cases are checked top to bottom and each returns when it applies, so moving a case changes
    /// which shortcut wins.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the project name editor is open, Escape inside its row and Enter inside the editor
        // go to its own handler first.
        if (HeaderProjectEditRow.Visibility == Visibility.Visible &&
            ((e.Key == Key.Escape && HeaderProjectEditRow.IsKeyboardFocusWithin) ||
             (e.Key == Key.Enter && HeaderProjectEditor.IsKeyboardFocusWithin)))
        {
            ProjectNameEditor_KeyDown(sender, e);
            return;
        }
        // An open workspace popup handles its own keys, so nothing here runs.
        if (ModernWorkspacePopup.IsOpen(this)) return;
        if (_currentPage == AppPage.QuantitySurvey && QuantitySurveyWorkspace.HandleSelectionKey(e)) return;
        if (e.Key == Key.Escape)
        {
            // Escape closes the innermost open surface first: scope drawer, quantity focus mode,
            // native controls, expanded import workbooks, then the expanded quotation workspace.
            if (_scopeDrawerSurface?.Visibility == Visibility.Visible) { CloseScopeDrawer(); e.Handled = true; return; }
            if (_currentPage == AppPage.QuantitySurvey && QuantitySurveyWorkspace.RestoreFocusMode()) { e.Handled = true; return; }
            if (UsesNativeEscapeHandling(e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject)) return;
            if (_currentPage == AppPage.Import && ImportBoqsView.RestoreWorkbooksIfExpanded()) { e.Handled = true; return; }
            if (_currentPage == AppPage.Pricing && (_quotationCenterControl?.RestoreExpandedWorkspace() ?? false)) { e.Handled = true; return; }
            // On breakdown pages Escape is always consumed. If the drawer is open it closes.
            // Otherwise full screen is left only when neither workspace used the key. When
            // _complexReady is true, the tender rate handler is not asked at all.
            if (_tenderReady && _currentPage is AppPage.Mechanical or AppPage.Electrical)
            {
                if (ContextDrawer.Visibility == Visibility.Visible) CloseDrawer();
                else if (!(ActiveComplexWorkspace?.HandleEscape() ?? false) &&
                         (_complexReady || !(ActiveTenderRate?.HandleEscape() ?? false)))
                    if (_isBreakdownFullScreen) ExitBreakdownFullScreen();
                e.Handled = true;
                return;
            }
            // Auto-repeat is ignored so that holding Escape cannot raise the exit prompt again and
            // again. The window first tries to return to small size, and asks to exit only if that
            // fails.
            e.Handled = true;
            if (e.IsRepeat) return;
            if (ReturnToSmallWindowFromEscape()) return;
            ConfirmExitFromEscape();
            return;
        }
        // F11 toggles the quotation workspace on Pricing and breakdown full screen on the
        // breakdown pages.
        if (e.Key == Key.F11 && _currentPage == AppPage.Pricing)
        {
            EnsureQuotationCenterControl().ToggleWorkspaceExpansion();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F11 && _currentPage is AppPage.Mechanical or AppPage.Electrical)
        {
            if (_isBreakdownFullScreen) ExitBreakdownFullScreen();
            else EnterBreakdownFullScreen(_currentPage!.Value);
            e.Handled = true;
            return;
        }
        // F10 and Ctrl+M toggle the motion navigation, using the open and closed grouping of
        // NavigationMotionState.
        if ((e.Key == Key.F10 || ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.M)) &&
            _navigationState is NavigationMotionState.Closed or NavigationMotionState.Closing)
        {
            OpenMotionNavigation();
            e.Handled = true;
            return;
        }
        if ((e.Key == Key.F10 || ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.M)) &&
            _navigationState is not (NavigationMotionState.Closed or NavigationMotionState.Closing))
        {
            CloseMotionNavigation();
            e.Handled = true;
            return;
        }
        // Later checks use the event's original source, or the focused element when that is not a
        // DependencyObject.
        var itemSource = e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject;
        var hasCommandModifier = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var hasAdjust = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        // Quick-drop keys are handled before the editing shortcuts.
        if (HandleQuickDropKeys(e, itemSource))
            return;
        // Ctrl+S first commits pending worksheet edits. If the commit returns false, the save is
        // skipped so half-entered values are not saved.
        if (hasCommandModifier && e.Key == Key.S)
        {
            e.Handled = true;
            if (_currentPage is AppPage.Mechanical or AppPage.Electrical && ActiveComplexWorkspace is { } workspace &&
                !await workspace.CommitForSaveAsync())
                return;
            if (_viewModel.SaveProjectCommand.CanExecute(null)) _viewModel.SaveProjectCommand.Execute(null);
            return;
        }
        // Ctrl+C copies worksheet cells only inside a breakdown grid and outside text editing, so
        // text boxes keep their normal copy.
        if (hasCommandModifier && e.Key == Key.C && !UsesNativeTextEditing(itemSource) &&
            ActiveComplexWorkspace is { } complexCopySource &&
            (IsWithin(itemSource, MechanicalBreakdownGrid) || IsWithin(itemSource, ElectricalBreakdownGrid)))
        {
            complexCopySource.CopyCurrentWorksheetCells();
            e.Handled = true;
            return;
        }
        if (hasCommandModifier && e.Key == Key.F && _currentPage is AppPage.Mechanical or AppPage.Electrical)
        {
            var search = _currentPage == AppPage.Mechanical ? MechanicalSearchBox : ElectricalSearchBox;
            search.Focus();
            search.SelectAll();
            e.Handled = true;
            return;
        }
        // Inside text editors, Ctrl+Shift+Z is sent to the standard Redo command on the focused
        // element.
        if (hasCommandModifier && hasAdjust && e.Key == Key.Z && UsesNativeTextEditing(itemSource))
        {
            if (ApplicationCommands.Redo.CanExecute(null, Keyboard.FocusedElement))
                ApplicationCommands.Redo.Execute(null, Keyboard.FocusedElement);
            e.Handled = true;
            return;
        }
        // Outside text editing on breakdown pages, Ctrl+Z undoes and Ctrl+Shift+Z redoes breakdown
        // edits.
        if (hasCommandModifier && !UsesNativeTextEditing(itemSource) && e.Key == Key.Z &&
            _currentPage is AppPage.Mechanical or AppPage.Electrical)
        {
            var command = hasAdjust ? _viewModel.RedoBreakdownEditCommand : _viewModel.UndoBreakdownEditCommand;
            if (command.CanExecute(null)) command.Execute(null);
            e.Handled = true;
            return;
        }
        if (hasCommandModifier && !UsesNativeTextEditing(itemSource) && e.Key == Key.Y &&
            _currentPage is AppPage.Mechanical or AppPage.Electrical)
        {
            if (_viewModel.RedoBreakdownEditCommand.CanExecute(null))
                _viewModel.RedoBreakdownEditCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // With no modifiers in a breakdown grid, both Back and Delete are consumed, but only
        // Delete removes the selection, and only when the workspace allows it.
        if (Keyboard.Modifiers == ModifierKeys.None &&
            (e.Key is Key.Back or Key.Delete) &&
            !UsesNativeTextEditing(itemSource) &&
            (IsWithin(itemSource, MechanicalBreakdownGrid) || IsWithin(itemSource, ElectricalBreakdownGrid)))
        {
            e.Handled = true;
            if (e.Key == Key.Delete && ActiveComplexWorkspace is { CanDeleteWorksheetSelection: true } deleting)
                await deleting.DeleteWorksheetSelectionAsync();
            return;
        }
        if (TryHandleGlobalArrowNavigation(e))
            return;
        // Alt+Left and Alt+Right reuse the back and forward button handlers.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt && e.Key == Key.Left) { NavigateBack_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt && e.Key == Key.Right) { NavigateForward_Click(this, new RoutedEventArgs()); e.Handled = true; return; }
        // Every remaining shortcut needs Ctrl.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;
        if (e.Key is Key.D1 or Key.NumPad1) NavigateTo(AppPage.Home, recordHistory: true);
        else if (e.Key is Key.D2 or Key.NumPad2) NavigateTo(AppPage.Import, recordHistory: true);
        else if (e.Key is Key.D3 or Key.NumPad3) NavigateTo(AppPage.Mechanical, recordHistory: true);
        else if (e.Key is Key.D4 or Key.NumPad4) NavigateTo(AppPage.Electrical, recordHistory: true);
        else if (e.Key is Key.D5 or Key.NumPad5) NavigateTo(AppPage.QuantitySurvey, recordHistory: true);
        else if (e.Key is Key.D6 or Key.NumPad6) NavigateTo(AppPage.Pricing, recordHistory: true);
        else if (e.Key is Key.D7 or Key.NumPad7) NavigateTo(AppPage.VariationOrders, recordHistory: true);
        else if (e.Key is Key.D8 or Key.NumPad8) NavigateTo(AppPage.Export, recordHistory: true);
        else return;
        // Reached only when a digit matched a page.
        e.Handled = true;
    }
}
