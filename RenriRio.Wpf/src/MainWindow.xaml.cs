/*
 * Drives the account menu, the application settings window, supplier-reply polling and in-app
 * notices for the main window. InitializeApplicationSettings has to run first: it creates the
 * settings store, the per-account notification history and reply sync, and wires the event
 * handlers that the Closed handler later removes. The settings editor, mail-send events and the
 * poll loop all share the preferences field and the replyWake semaphore, so a save or an accepted
 * send can cut the reply wait short. Notices from mail, export, update and save events all pass
 * through PublishNoticeAsync.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs each time the menu opens. It refreshes the text first, then caps the menu height to the
    /// work area of the monitor nearest this window, converted from device pixels to
    /// device-independent units. Example: a 1040 px tall work area at scale 1.25 gives 1040 / 1.25
    /// - 20 = 812.
    /// </summary>
    private void AccountMenu_Opened(object sender, RoutedEventArgs e)
    {
        RefreshAccountPresentation();
        // Uses the vertical scale of the menu's own composition target, and falls back to the
        // window's DPI when the menu has no presentation source yet.
        var dpi = PresentationSource.FromVisual(AccountMenu)?.CompositionTarget?.TransformToDevice.M22
            ?? System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY;
        var center = MonitorFromWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle,
            MonitorDefaultToNearest);
        var work = ReadMonitorWorkArea(center);
        // The floor of 120 keeps the menu usable on a very short or oddly reported work area.
        AccountMenu.MaxHeight = Math.Max(120, (work.Bottom - work.Top) / dpi - 20);
    }

    /// <summary>
    /// Rebuilds every label, the profile block and the placement on each opening, so a language
    /// switch or profile change since the last opening shows up. The user comes from the account
    /// profile first and from the session second.
    /// </summary>
    private void RefreshAccountPresentation()
    {
        if (ApplicationSettingsMenuItem is not null)
        {
            var arabic = _localization.Language == AppLanguage.Arabic;
            ApplicationSettingsMenuItem.Header = arabic ? "الإعدادات" : "Settings";
            ApplicationSettingsMenuItem.Tag = arabic ? "إعدادات التطبيق والإشعارات والتحديثات" : "Application settings, notifications & updates";
            NotificationBell.ToolTip = arabic ? "الإشعارات" : "Notifications";
            System.Windows.Automation.AutomationProperties.SetName(NotificationBell, arabic ? "الإشعارات" : "Notifications");
        }
        var app = Application.Current as App;
        // Prefers the session store when the app exposes one and otherwise uses the single current
        // session.
        var session = app?.AuthenticationSessions is { } sessions ? sessions.CurrentSession : app?.CurrentAuthenticationSession;
        var user = app?.AccountProfile?.CurrentUser ?? session?.User;
        var name = user?.FullName?.Trim();
        // Initials are the first text element of up to two whitespace-separated words, upper-cased
        // invariantly. For example, "first second third" gives "FS". StringInfo keeps a surrogate
        // pair or combining sequence whole. With no name, the text already shown is reused.
        var initials = string.IsNullOrWhiteSpace(name)
            ? AccountInitialsText.Text
            : string.Concat(name.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .Select(part => StringInfo.GetNextTextElement(part).ToUpperInvariant()));
        // Initials stay blank only when there is no name and nothing was shown before, and in that
        // case the old text is left untouched.
        if (!string.IsNullOrWhiteSpace(initials)) AccountInitialsText.Text = initials;
        AccountProfileInitials.Text = AccountInitialsText.Text;
        // The display name falls back from the full name to the email and then to the localized
        // account fallback.
        AccountProfileName.Text = !string.IsNullOrWhiteSpace(name) ? name
            : !string.IsNullOrWhiteSpace(user?.Email) ? user.Email
            : _localization.T("AccountFallback");
        AccountProfileName.ToolTip = AccountProfileName.Text;
        AccountProfileCompany.Text = user?.CompanyName?.Trim() ?? string.Empty;
        AccountProfileCompany.ToolTip = AccountProfileCompany.Text;
        AccountProfileCompany.Visibility = string.IsNullOrWhiteSpace(AccountProfileCompany.Text)
            ? Visibility.Collapsed : Visibility.Visible;
        // The signed-in badge needs all three conditions: a session, an access expiry later than
        // the current UTC time, and a non-blank token.
        AccountSignedInStatus.Visibility = session is not null
            && session.AccessExpiresAt > DateTimeOffset.UtcNow
            && !string.IsNullOrWhiteSpace(session.AccessToken) ? Visibility.Visible : Visibility.Collapsed;
        AccountSignedInText.Text = _localization.T("AccountSignedIn");
        AccountMenu.FlowDirection = _localization.FlowDirection;
        AccountMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
        // The popup sits 6 px above the button's bottom edge. In left-to-right layout its right
        // edge lines up with the button, so a 40 px button and a 300 px popup give x = -260. In
        // right-to-left layout the x offset is -target.Width instead.
        AccountMenu.CustomPopupPlacementCallback = (popup, target, offset) =>
            new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(
                new Point(_localization.FlowDirection == FlowDirection.RightToLeft ? -target.Width : target.Width - popup.Width, target.Height - 6),
                System.Windows.Controls.Primitives.PopupPrimaryAxis.Vertical) };
        AccountDeviceSection.Header = _localization.T("AccountDeviceSection");
        AccountSessionSection.Header = _localization.T("AccountSessionSection");
        ManageSubscriptionMenuItem.Tag = _localization.T("AccountSubscriptionHint");
        DeactivateDeviceMenuItem.Tag = _localization.T("AccountDeviceHint");
        SignOutMenuItem.Tag = _localization.T("AccountSignOutHint");
        // These headers follow the flow direction rather than the language setting used above.
        var arabicProfile = _localization.FlowDirection == FlowDirection.RightToLeft;
        MyProfileMenuItem.Header = arabicProfile ? "ملفي الشخصي" : "My Profile";
        MyProfileMenuItem.Tag = arabicProfile ? "البيانات الشخصية وبيانات الشركة" : "Personal & company information";
        ProcessingBalanceMenuItem.Header = arabicProfile ? "رصيد المعالجة" : "Processing balance";
        ManageSubscriptionMenuItem.Header = arabicProfile ? "إدارة الاشتراك" : "Manage subscription";
        DeactivateDeviceMenuItem.Header = arabicProfile ? "إلغاء اعتماد الجهاز" : "Deactivate device";
        SignOutMenuItem.Header = arabicProfile ? "تسجيل الخروج" : "Sign out";
        CheckUpdatesMenuItem.Header = arabicProfile ? "التحقق من التحديثات" : "Check for updates";
        // While a sign-out or deactivation runs the button is disabled and says so.
        if (AccountMenuButton.IsEnabled) AccountButtonText.Text = _localization.T("AccountFallback");
        // Copies each localized header into the automation name so screen readers announce it; a
        // header that is not a string gets an empty name.
        foreach (var item in new[] { MyProfileMenuItem, ProcessingBalanceMenuItem, ManageSubscriptionMenuItem, DeactivateDeviceMenuItem, SignOutMenuItem, CheckUpdatesMenuItem })
            System.Windows.Automation.AutomationProperties.SetName(item, item.Header as string ?? string.Empty);
        System.Windows.Automation.AutomationProperties.SetName(AccountMenuButton, _localization.T("AccountFallback"));
    }

    /// <summary>
    /// Returns true when no settings editor is open; otherwise the editor decides whether it may
    /// close for an update.
    /// </summary>
    internal bool CloseSettingsForUpdate() => settingsEditor?.CloseForUpdate() ?? true;

    /// <summary>
    /// Releases only from a zero count, so several wakes before the poller runs collapse into one
    /// immediate poll instead of stacking up.
    /// </summary>
    private void WakeReplies()
    {
        if (replyWake.CurrentCount == 0) replyWake.Release();
    }

    private bool SettingsArabic => _localization.Language == AppLanguage.Arabic;
    private string SettingsText(string en, string ar) => SettingsArabic ? ar : en;

    /// <summary>
    /// Returns an empty array before the reply sync exists.
    /// </summary>
    internal Task<TrackedRfqMail[]> ReadTrackedSendsAsync(string accountId) =>
        replySync?.ReadTrackedSendsAsync(accountId) ?? Task.FromResult(Array.Empty<TrackedRfqMail>());

    /// <summary>
    /// Per-account data lives under Accounts/&lt;key&gt;. The key is the SHA-256 of the lower-cased
    /// identity in hex, so identities that differ only in case share a folder. The literal fallback
    /// identity is used when neither the profile nor the session gives an id.
    /// </summary>
    private void InitializeApplicationSettings()
    {
        var root = AppStorageOptions.CreateDefault().RootFolder;
        applicationSettings = new ApplicationSettingsStore(root);
        preferences = applicationSettings.Load();
        string accountIdentity = (Application.Current as App)?.AccountProfile?.CurrentUser?.Id
            ?? (Application.Current as App)?.CurrentAuthenticationSession?.User.Id
            ?? "local-review";
        // SHA-256 hex from Convert.ToHexString is 64 upper-case characters.
        string accountKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountIdentity.ToLowerInvariant())));
        notificationHistory = new NotificationHistory(Path.Combine(root, "Accounts", accountKey));
        replyProvider = new MicrosoftEmailProvider(root);
        replySync = new SupplierReplySync(replyProvider, Path.Combine(root, "Accounts", accountKey));
        // Each subscription made here is undone in the Closed handler below, so any new one needs
        // a matching removal there.
        ApplicationNotificationEvents.MailCompleted += MailNotificationCompleted;
        _viewModel.ExportFinished += ExportNotificationCompleted;
        _viewModel.SettingsCriticalAlert += CriticalSettingsAlert;
        if ((Application.Current as App)?.CustomerUpdates is { } installedUpdates)
        {
            // The lambda reads preferences on every check, so a later save takes effect without
            // wiring it again.
            installedUpdates.AutomaticCheckEnabled = () => preferences.AutomaticUpdates;
            installedUpdates.VerifiedUpdateAvailable += NotifyVerifiedUpdate;
            installedUpdates.Changed += NotifyUpdateFailure;
        }
        // Debounced save: QueueWorkspaceBookmark restarts this timer, so only the state at the
        // last tick is written. The snapshot is taken on the UI thread and written on the thread
        // pool. IO and access errors are ignored, so a failed bookmark does not reach the UI.
        bookmarkDelay.Tick += async (_, _) =>
        {
            bookmarkDelay.Stop();
            var snapshot = new WorkspaceBookmark(_viewModel.State.ProjectId, _currentPage.GetValueOrDefault().ToString(),
                MechanicalWorkspaceTabs.SelectedIndex, ElectricalWorkspaceTabs.SelectedIndex);
            try { await Task.Run(() => applicationSettings.Remember(snapshot)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        };
        _localization.LanguageChanged += RefreshNotificationLanguage;
        // A click anywhere outside the bell, the language selector and the panel's content closes
        // the notification panel.
        PreviewMouseDown += (_, _) =>
        {
            if (notificationPanel?.IsOpen == true && !ShellLanguageSelector.IsMouseOver && !NotificationBell.IsMouseOver
                && notificationPanel.Child is FrameworkElement child && !child.IsMouseOver) notificationPanel.IsOpen = false;
        };
        Deactivated += (_, _) => { if (notificationPanel is not null) notificationPanel.IsOpen = false; };
        Loaded += SettingsLoaded;
        // settingsReady turns false so QueueWorkspaceBookmark stops queuing, and cancelling
        // settingsLifetime reaches every operation given its token.
        Closed += (_, _) =>
        {
            noticeTimer?.Stop();
            if (activeNotice is not null) activeNotice.IsOpen = false;
            _localization.LanguageChanged -= RefreshNotificationLanguage;
            settingsReady = false;
            settingsLifetime.Cancel();
            bookmarkDelay.Stop();
            desktopNotifications?.Dispose();
            ApplicationNotificationEvents.MailCompleted -= MailNotificationCompleted;
            _viewModel.ExportFinished -= ExportNotificationCompleted;
            _viewModel.SettingsCriticalAlert -= CriticalSettingsAlert;
            if ((Application.Current as App)?.CustomerUpdates is { } closingUpdates)
            {
                closingUpdates.VerifiedUpdateAvailable -= NotifyVerifiedUpdate;
                closingUpdates.Changed -= NotifyUpdateFailure;
            }
        };
    }

    /// <summary>
    /// Queues nothing until settings are ready and the user keeps workspace memory on. Stop then
    /// Start restarts the full interval.
    /// </summary>
    private void QueueWorkspaceBookmark()
    {
        if (!settingsReady || !preferences.RememberWorkspace) return;
        bookmarkDelay.Stop();
        bookmarkDelay.Start();
    }

    /// <summary>
    /// Only one settings window exists at a time: a second click just activates it. The account
    /// menu and notification panel close first, and SetCurrentValue closes the panel without
    /// replacing its IsOpen binding.
    /// </summary>
    private void ApplicationSettings_Click(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = false;
        notificationPanel?.SetCurrentValue(System.Windows.Controls.Primitives.Popup.IsOpenProperty, false);
        if (settingsWindow is not null) { settingsWindow.Activate(); return; }
        if (applicationSettings is null) return;
        var arabic = SettingsArabic;
        // Enabling reply access wakes the poller so the new permission is checked at once.
        // ReplyStatus reads the latest state string the poller stored.
        var editor = new Controls.ApplicationSettingsEditor(applicationSettings, arabic, (Application.Current as App)?.CustomerUpdates)
        {
            EnableReplyAccess = async () => { await replyProvider.EnableReplyReadingAsync(settingsLifetime.Token); WakeReplies(); },
            ReplyStatus = () => replyConnectionState
        };
        // Size is the work area minus 60, capped at 1100 by 800. A 1366 by 728 work area gives
        // 1100 by 668, held above the 724 by 524 minimum.
        var window = new Window
        {
            Owner = this,
            Title = SettingsText("Settings", "الإعدادات"),
            Content = Controls.AccountWindowSurface.Wrap(editor),
            Width = Math.Min(1100, SystemParameters.WorkArea.Width - 60),
            Height = Math.Min(800, SystemParameters.WorkArea.Height - 60),
            MinWidth = 724, MinHeight = 524,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            ResizeMode = ResizeMode.CanResize, Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false
        };
        // A zero caption height removes the system title bar while the 6 px border still lets the
        // borderless window be resized.
        System.Windows.Shell.WindowChrome.SetWindowChrome(window, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(18),
            GlassFrameThickness = new Thickness(0),
        });
        // These fields are set before the modal ShowDialog so CloseSettingsForUpdate and the
        // poller's RefreshReplyConnection can reach this editor while it is open.
        settingsWindow = window;
        settingsEditor = editor;
        editor.ConfirmDiscard = () => ModernDialogWindow.ShowConfirmation(window,
            SettingsText("Discard unsaved settings?", "تجاهل تغييرات الإعدادات غير المحفوظة؟"),
            SettingsText("Unsaved changes", "تغييرات غير محفوظة"), _localization.Language);
        // A save replaces the shared preferences and wakes the poller so a changed reply setting
        // applies now. It also queues a bookmark in case workspace memory was just turned on.
        editor.Saved += value =>
        {
            preferences = value;
            WakeReplies();
            QueueWorkspaceBookmark();
        };
        // Only a close proven clean/discarded may dismiss this native window.
        bool approved = false;
        editor.CloseRequested += () => { approved = true; window.Close(); };
        window.Closing += (_, args) => { if (!approved && !editor.CanClose()) args.Cancel = true; };
        // Disposes the editor and clears both fields so the next click builds a fresh window.
        window.Closed += (_, _) => { editor.Dispose(); settingsWindow = null; settingsEditor = null; };
        window.ShowDialog();
    }

    /// <summary>
    /// The first wait is zero, so the first poll runs at once; after that the default gap is one
    /// minute. Each failure doubles a backoff of 60 * 2^failures seconds, capped at 1800: one
    /// failure gives 120 s, two 240 s, and five give 1920 capped to 1800. A busy mailbox waits at
    /// least one minute or its RetryAfter.
    /// </summary>
    private async Task PollSupplierRepliesAsync(CancellationToken token)
    {
        int failures = 0;
        TimeSpan delay = TimeSpan.Zero;
        while (!token.IsCancellationRequested)
        {
            // Manual refresh can interrupt this wait and run immediately, even
            // after a long transient-failure backoff. Automatic checks still
            // wait a normal minute between consecutive polls.
            await replyWake.WaitAsync(delay, token);
            delay = TimeSpan.FromMinutes(1);
            if (preferences.SupplierReplies && replyProvider is not null && replySync is not null)
            {
                try
                {
                    var projectId = _viewModel.State.ProjectId;
                    // Sent, non-failed communications from every batch are gathered on the UI
                    // thread before the background work. A missing correlation id becomes
                    // "legacy:" plus the communication id, and the recipients join with "; " with
                    // blanks skipped.
                    var sent = _viewModel.State.Procurement.Batches.SelectMany(b => b.Communications)
                        .Where(c => c.SentAtUtc.HasValue && c.Status != RfqSupplierCommunicationStatus.Failed)
                        .Select(c => new { c.SenderAccount, Mail = new TrackedRfqMail(
                            projectId, c.RfqId, c.RfqReference, string.IsNullOrEmpty(c.CorrelationId) ? "legacy:" + c.Id : c.CorrelationId,
                            string.Join("; ", new[] { c.ActualRecipient, c.CopyRecipients }.Where(s => !string.IsNullOrWhiteSpace(s))), c.SentAtUtc!.Value,
                            string.Empty, string.Empty, c.Subject, string.Empty) })
                        .ToArray();
                    await Task.Run(async () =>
                    {
                        var connection = await replyProvider.GetConnectionAsync(token);
                        // The bell is already scoped to this account while polling.
                        // Apply that scope before asking for read permission so an
                        // account that never enabled reply reading cannot receive a
                        // previous account's unread total.
                        var mailbox = connection.Status == EmailConnectionStatus.Connected
                            ? SupplierReplySync.MailboxKey(connection.AccountId) : "";
                        // The bell scope and its repaint run on the UI thread, and only when the
                        // mailbox actually changed.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (activeReplyMailbox == mailbox) return;
                            activeReplyMailbox = mailbox;
                            RefreshNotificationBadge();
                            if (notificationPanel?.IsOpen == true) RenderNoticeCenter();
                        });
                        // A connected account without read access throws here. The catch below
                        // turns that into the "permission" state and counts it as a failure.
                        if (connection.Status == EmailConnectionStatus.Connected
                            && !await replyProvider.HasReplyAccessAsync(connection.AccountId, token))
                            throw new Microsoft.Identity.Client.MsalUiRequiredException("mepx_read_consent", "Read permission required.");
                        // Only mail sent from the connected address, compared case-insensitively,
                        // is matched against replies.
                        await replySync.SyncAsync(sent.Where(c => string.Equals(c.SenderAccount, connection.EmailAddress, StringComparison.OrdinalIgnoreCase)).Select(c => c.Mail),
                        async (message, tracked) =>
                        {
                            // Hashing the account id with the message id gives the same notice id
                            // for the same reply on every poll.
                            string id = "reply:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(connection.AccountId + "|" + message.Id)));
                            var notice = new ApplicationNotice(id, "reply", string.Empty, string.Empty, message.Received, tracked.ProjectId,
                                tracked.RfqId, message.WebLink, false)
                            { MailboxKey = mailbox, Message = new NoticeMessage("mail.reply", tracked.Reference, false,
                                SupplierReplyMatcher.Preview(message.Sender + " · " + message.Preview)) };
                            // InvokeAsync of an async lambda yields a task of a task, hence the
                            // double await. A false result becomes an IOException, which the
                            // general catch records as "unavailable".
                            if (!await await Dispatcher.InvokeAsync(() => PublishNoticeAsync(notice, false, false)))
                                throw new IOException("Notification history unavailable.");
                        }, token, connection.AccountId);
                    }, token);
                    // The state is taken from the sync only when the whole pass succeeded, and the
                    // backoff resets.
                    replyConnectionState = replySync.Status;
                    failures = 0;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Microsoft.Identity.Client.MsalUiRequiredException) { replyConnectionState = "permission"; failures = Math.Min(5, failures + 1); }
                catch (MailSyncBusyException busy) { replyConnectionState = "unavailable"; delay = busy.RetryAfter > TimeSpan.FromMinutes(1) ? busy.RetryAfter : TimeSpan.FromMinutes(1); }
                catch (Exception) { replyConnectionState = "unavailable"; failures = Math.Min(5, failures + 1); }
                // Backoff applies only while the delay is under two minutes, so a longer busy
                // RetryAfter is not shortened. Example: failures 3 with a 1-minute delay gives 480
                // s.
                if (failures > 0 && delay < TimeSpan.FromMinutes(2))
                    delay = TimeSpan.FromSeconds(Math.Min(1800, 60 * Math.Pow(2, failures)));
                // Runs after every enabled pass, successful or not, so an open editor shows the
                // new state.
                settingsEditor?.RefreshReplyConnection();
            }
        }
    }

    /// <summary>
    /// May be raised off the UI thread, so all work goes through the dispatcher. An accepted send
    /// is registered in reply history and wakes the poller even when email notices are turned off.
    /// The listed registration errors are ignored, and no wake happens once the window's lifetime
    /// is cancelled.
    /// </summary>
    private void MailNotificationCompleted(RfqSendEvent result)
    {
        Dispatcher.BeginInvoke(async () =>
        {
            if (result.Accepted)
            {
                var history = replySync;
                var accepted = result.Outbound;
                if (history is not null && accepted is not null)
                    try { await Task.Run(() => history.RegisterAsync(result.AccountId, accepted, settingsLifetime.Token)); }
                    catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or CryptographicException or OperationCanceledException) { }
                if (!settingsLifetime.IsCancellationRequested) WakeReplies();
            }
            if (!preferences.EmailStatus) return;
            await PublishNoticeAsync(new ApplicationNotice(Guid.NewGuid().ToString("N"), result.Accepted ? "email" : "email-error",
                string.Empty, string.Empty, DateTimeOffset.UtcNow, result.ProjectId, result.RfqId, "", false)
            { Message = new NoticeMessage(result.Accepted ? "mail.accepted" : "mail.failed", result.Reference, result.Test, string.Empty) });
        });
    }

    /// <summary>
    /// A successful export notice respects the preference, while a failure is always published as
    /// critical.
    /// </summary>
    private async void ExportNotificationCompleted(bool success)
    {
        if (success && !preferences.ExportCompletion) return;
        await PublishNoticeAsync(new ApplicationNotice(Guid.NewGuid().ToString("N"), success ? "export" : "critical", string.Empty, string.Empty,
            DateTimeOffset.UtcNow, _viewModel.State.ProjectId, Guid.Empty, "", false)
        { Message = new NoticeMessage(success ? "export.done" : "export.failed", "", false, "") });
    }

    /// <summary>
    /// The id comes from the version, unlike the random ids of other notices, so the same staged
    /// version always yields the same id.
    /// </summary>
    private async void NotifyVerifiedUpdate(string version)
    {
        await PublishNoticeAsync(new ApplicationNotice("staged-update:" + version, "update", "", "",
            DateTimeOffset.UtcNow, default, default, "", false)
        { Message = new NoticeMessage("update.staged", version, false, "") });
    }

    /// <summary>
    /// Handles update state changes. Unavailable produces a notice only when update notifications
    /// are on; its id carries the version for an incomplete download, or else the ticks of the last
    /// successful check, or "initial" if there was none. Rejected is published regardless of that
    /// preference, with a separate message for the timing failure. Other phases are ignored.
    /// </summary>
    private async void NotifyUpdateFailure()
    {
        var agent = (Application.Current as App)?.CustomerUpdates;
        if (agent is null) return;
        if (agent.Phase == Updates.UpdatePhase.Unavailable && preferences.UpdateNotifications)
        {
            var code = agent.FailureCode == "download_incomplete" ? "update.download-incomplete" : "update.unavailable";
            await PublishNoticeAsync(new ApplicationNotice(code + ":" + (agent.FailureCode == "download_incomplete" ? agent.Version : agent.LastSuccessfulCheck?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? "initial"), "update-status", "", "",
                DateTimeOffset.UtcNow, default, default, "", false)
            { Message = new NoticeMessage(code, "", false, "") }, false, true);
            return;
        }
        if (agent.Phase != Updates.UpdatePhase.Rejected) return;
        await PublishNoticeAsync(new ApplicationNotice("update-rejected:" + agent.FailureIdentity, "update-error", "", "",
            DateTimeOffset.UtcNow, default, default, "", false)
        { Message = agent.FailureCode == "metadata_expired_or_future" ? new NoticeMessage("update.timing", "", false, "") : new NoticeMessage("update.rejected", agent.FailureCode ?? "", false, "") });
    }

    /// <summary>
    /// Save failures are always published, with no preference check.
    /// </summary>
    private async void CriticalSettingsAlert()
    {
        await PublishNoticeAsync(new ApplicationNotice(Guid.NewGuid().ToString("N"), "critical", string.Empty, string.Empty,
            DateTimeOffset.UtcNow, _viewModel.State.ProjectId, Guid.Empty, "", false)
        { Message = new NoticeMessage("save.failed", "", false, "") });
    }
}
