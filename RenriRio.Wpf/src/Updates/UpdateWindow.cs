/*
 * Builds and drives a bilingual English/Arabic window that shows the state of an application
 * update and lets the user check, download, install, postpone or cancel it. All controls are
 * created once in code in the constructor, and `Refresh` rewrites their text, colours, visibility
 * and enabled state from the agent's current phase, version, notes and progress. The agent's
 * `Changed` event, the language button and every action call `Refresh`, so the view always follows
 * the agent. Each button routes through `RunActionAsync`, which uses `_busy` to allow one action
 * at a time and reports any exception as a warning dialog.
 */
using RenriRio.Updates.Presentation;
using RenriRio.Wpf.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace RenriRio.Wpf.Updates;

public sealed class UpdateWindow : Window
{
    /// <summary>
    /// Source of every displayed value and the target of every action; the window keeps no update
    /// state of its own apart from language and the busy flag.
    /// </summary>
    private readonly CustomerUpdateAgent _agent;
    private readonly ProgressBar _progress = UpdateUi.Progress();
    private readonly TextBlock _headline;
    private readonly TextBlock _status;
    private readonly TextBlock _notes;
    private readonly TextBlock _badge;
    private readonly TextBlock _version;
    private readonly TextBlock _notesHeading;
    private readonly TextBlock _policy;
    private readonly TextBlock _progressLabel;
    private readonly TextBlock _progressValue;
    private readonly Border _stateIcon;
    private readonly Border _notesCard;
    private readonly StackPanel _progressPanel;
    private readonly Grid _headerHost;
    private readonly Button _check, _now, _later, _cancel, _language;
    /// <summary>
    /// `_arabic` picks every string, font and flow direction. `_busy` is true while an action runs,
    /// and `Refresh` uses it to disable the buttons.
    /// </summary>
    private bool _arabic, _busy;

    public UpdateWindow(CustomerUpdateAgent agent)
    {
        _agent = agent; _arabic = agent.Arabic;
        UpdateUi.ConfigureWindow(this, _arabic, 640, 700);
        var page = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        // The brand header goes in the star-sized first column and the language button in the
        // auto-sized second column, so the button stays at the far edge whatever the header's
        // width.
        var titleRow_ = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        _headerHost = new Grid();
        titleRow_.Children.Add(_headerHost);
        _language = UpdateUi.Button("العربية", secondary: true);
        _language.VerticalAlignment = VerticalAlignment.Top;
        _language.Margin = new Thickness(12, -4, -4, 0);
        // The toggle is passed to the main window and to the agent so that other views and later
        // windows use the same language. It then redraws this window at once.
        _language.Click += (_, _) =>
        {
            _arabic = !_arabic;
            if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow) mainWindow.SelectUpdateLanguage(_arabic);
            _agent.Arabic = _arabic;
            Refresh();
        };
        Grid.SetColumn(_language, 1);
        titleRow_.Children.Add(_language);
        page.Children.Add(titleRow_);
        var block = new StackPanel();
        var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 18), ColumnDefinitions =
        {
            new ColumnDefinition(),
            new ColumnDefinition { Width = GridLength.Auto }
        } };
        // The icon child is replaced on each refresh according to the phase. The border only keeps
        // the fixed size and background.
        _stateIcon = new Border { Width = 46, Height = 46, CornerRadius = new CornerRadius(12), Background = UpdateUi.Soft, HorizontalAlignment = HorizontalAlignment.Left, Child = UpdateUi.Icon("update", size: 24) };
        titleRow.Children.Add(_stateIcon);
        _version = UpdateUi.Text("", 12, UpdateUi.Navy, true);
        // The version text is forced left-to-right so that text such as "v2.1" keeps its order
        // when the window switches to right-to-left for Arabic.
        _version.FlowDirection = FlowDirection.LeftToRight;
        var versionBadge = new Border { Padding = new Thickness(10, 4, 10, 4), CornerRadius = new CornerRadius(8), Background = UpdateUi.Soft, Child = _version, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(versionBadge, 1);
        titleRow.Children.Add(versionBadge);
        block.Children.Add(titleRow);
        _badge = UpdateUi.Text("", 11, UpdateUi.Blue, true);
        _badge.Margin = new Thickness(0, 0, 0, 5);
        block.Children.Add(_badge);
        _headline = UpdateUi.Text("", 26, UpdateUi.Navy, true);
        block.Children.Add(_headline);
        _status = UpdateUi.Text("", 14);
        _status.Margin = new Thickness(0, 10, 0, 0);
        block.Children.Add(_status);
        // A polite live region lets screen readers announce the headline when a refresh changes
        // it, without interrupting other speech.
        AutomationProperties.SetLiveSetting(_headline, AutomationLiveSetting.Polite);
        _progressPanel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
        var progressLabels = new Grid { Margin = new Thickness(0, 0, 0, 8), ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        _progressLabel = UpdateUi.Text("", 12, UpdateUi.Muted, true);
        progressLabels.Children.Add(_progressLabel);
        _progressValue = UpdateUi.Text("", 12, UpdateUi.Navy, true);
        // The percentage stays left-to-right for the same reason as the version text, so "37%"
        // does not reorder under Arabic layout.
        _progressValue.FlowDirection = FlowDirection.LeftToRight;
        Grid.SetColumn(_progressValue, 1);
        progressLabels.Children.Add(_progressValue);
        _progressPanel.Children.Add(progressLabels);
        _progressPanel.Children.Add(_progress);
        block.Children.Add(_progressPanel);
        page.Children.Add(UpdateUi.Card(block));
        var notesStack_ = new StackPanel();
        _notesHeading = UpdateUi.Text("", 13, UpdateUi.Navy, true);
        notesStack_.Children.Add(_notesHeading);
        _notes = UpdateUi.Text("", 13);
        _notes.Margin = new Thickness(0, 9, 0, 0);
        var notesBox = UpdateUi.Scroll(_notes);
        // The notes can be long, so they scroll inside a box capped at 160 pixels instead of
        // pushing the action buttons down.
        notesBox.MaxHeight = 160;
        notesStack_.Children.Add(notesBox);
        _notesCard = UpdateUi.Card(notesStack_, new Thickness(20, 16, 20, 16));
        _notesCard.Margin = new Thickness(0, 14, 0, 0);
        page.Children.Add(_notesCard);
        var actions = new WrapPanel { Margin = new Thickness(-4, 18, -4, 0) };
        _now = ActionButton(InstallSelectedAsync, primary: true);
        // "Remind me later" records a postponement only when a version is known. It closes the
        // window in either case.
        _later = ActionButton(() => { if (_agent.Version is { } version) _agent.RemindLater(version); Close(); return Task.CompletedTask; });
        _check = ActionButton(() => _agent.CheckAsync());
        _cancel = ActionButton(() => { _agent.CancelScheduled(); return Task.CompletedTask; });
        // The order in which buttons are added fixes their order in the wrap panel. `Refresh`
        // later hides the buttons that do not apply to the current phase.
        foreach (var item in new[] { _now, _later, _cancel, _check }) actions.Children.Add(item);
        page.Children.Add(actions);
        _policy = UpdateUi.Text("", 11.5);
        _policy.Margin = new Thickness(3, 12, 3, 0);
        page.Children.Add(_policy);
        Content = UpdateUi.Scroll(page);
        // The agent may outlive this window. Unsubscribing on close stops the agent from keeping a
        // closed window alive and from refreshing it.
        _agent.Changed += Refresh;
        Closed += (_, _) => _agent.Changed -= Refresh;
        Loaded += (_, _) =>
        {
            // On load, the owning main window's language choice takes priority and is copied back
            // to the agent. If there is no such owner, the agent's setting is kept.
            _arabic = Owner is MainWindow mainWindow ? mainWindow.UpdateArabic : _agent.Arabic;
            _agent.Arabic = _arabic;
            Refresh();
        };
        // This first refresh fills every control before the window is shown, so the user never
        // sees empty text.
        Refresh();
    }

    /// <summary>
    /// Lets outside code redraw the window after the agent's language changes elsewhere.
    /// </summary>
    internal void RefreshLanguage()
    {
        _arabic = _agent.Arabic;
        Refresh();
    }

    /// <summary>
    /// Runs the same install path as the primary button, including the busy guard and the exception
    /// dialog.
    /// </summary>
    internal Task RunSelectedAsync() => RunActionAsync(InstallSelectedAsync);


    /// <summary>
    /// Handles two starting phases. From Available it remembers the offered version, checks again
    /// and downloads only if the same version is still offered. From Ready it goes straight to
    /// confirmation. If the user declines, the settings window cannot close, or scheduling fails,
    /// the method stops and the application stays open.
    /// </summary>
    private async Task InstallSelectedAsync()
    {
        if (_agent.Phase == UpdatePhase.Available)
        {
            var selected = _agent.Version;
            await _agent.CheckAsync();
            // If the new check changed the phase or the offered version, the download is skipped,
            // so the user never installs a version they did not see.
            if (_agent.Phase != UpdatePhase.Available || selected != _agent.Version) return;
            await _agent.DownloadAsync();
        }
        // A download that did not end in Ready, for example because it failed or was rejected,
        // stops here. `Refresh` then shows the agent's failure state.
        if (_agent.Phase != UpdatePhase.Ready) return;
        if (!UpdateMessageWindow.Confirm(this,
            T("Install this update?", "هل تريد تثبيت التحديث؟"),
            T("MEP RalviNo will save your work and close before installation. If saving cannot finish, the update will be postponed.",
              "سيحفظ MEP RalviNo عملك ويُغلق قبل التثبيت. إذا تعذر اكتمال الحفظ، فسيُؤجَّل التحديث."),
            T("Install and restart", "تثبيت وإعادة التشغيل"), _arabic)) return;
        // Settings must close successfully first. If they cannot, the method returns before
        // anything is scheduled.
        if (System.Windows.Application.Current?.MainWindow is MainWindow main && !main.CloseSettingsForUpdate()) return;
        if (!await _agent.ScheduleAsync()) return;
        var target = System.Windows.Application.Current?.MainWindow;
        // The main window handles its own shutdown for the update. Any other kind of main window
        // is simply closed.
        if (target is MainWindow mainWindow) await mainWindow.CloseForCustomerUpdateAsync();
        else target?.Close();
    }

    /// <summary>
    /// Every action button starts with empty text. `Refresh` gives it localized text later.
    /// </summary>
    private Button ActionButton(Func<Task> action, bool primary = false)
    {
        var button = UpdateUi.Button("", primary);
        button.Margin = new Thickness(0, 0, 4, 4);
        button.Click += async (_, _) => await RunActionAsync(action);
        return button;
    }

    /// <summary>
    /// The busy flag is set and shown before the action starts, and cleared in `finally`, so a
    /// second click while an action runs does nothing, even if the action throws.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; Refresh();
        try { await action(); }
        catch (Exception) { UpdateMessageWindow.Show(this, T("Update action unavailable", "إجراء التحديث غير متاح"), T("The action could not be completed. Review the update status and try again.", "تعذر إكمال الإجراء. راجع حالة التحديث ثم أعد المحاولة."), _arabic, UpdateMessageTone.Warning); }
        finally { _busy = false; Refresh(); }
    }

    private string T(string english, string arabic) => UpdateUi.T(_arabic, english, arabic);

    private void Refresh()
    {
        // The agent may raise `Changed` from a background thread. In that case the refresh is
        // queued on the UI thread and this call returns without touching any controls.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(Refresh); return; }
        FlowDirection = _arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FontFamily = _arabic ? ArabicHeaderTypography.Family : new FontFamily("Segoe UI");
        _headline.FontWeight = _arabic ? FontWeights.Bold : FontWeights.SemiBold;
        Language = XmlLanguage.GetLanguage(_arabic ? "ar-EG" : "en-US");
        Title = UpdateUi.WindowTitle(_arabic);
        // The brand header is rebuilt only when it is missing or was built for the other language.
        // The `Tag` holds the language it was built for, which avoids rebuilding it on every
        // progress update.
        if (_headerHost.Children.Count == 0 || _headerHost.Tag is not bool tagArabic || tagArabic != _arabic)
        {
            _headerHost.Children.Clear();
            _headerHost.Children.Add(UpdateUi.BrandHeader(_arabic, T("Application updates", "تحديثات التطبيق")));
            _headerHost.Tag = _arabic;
        }
        UpdateUi.SetButtonText(_language, _arabic ? "English" : "العربية");
        _language.ToolTip = T("View in Arabic", "العرض باللغة الإنجليزية");
        _headline.Text = _agent.Phase switch
        {
            UpdatePhase.Checking => T("Checking for updates", "جارٍ البحث عن تحديثات"),
            UpdatePhase.Available => T("A new update is available", "يتوفر تحديث جديد"),
            UpdatePhase.Downloading => T("Downloading your update", "جارٍ تنزيل التحديث"),
            UpdatePhase.Ready => T("Your update is ready", "التحديث جاهز للتثبيت"),
            UpdatePhase.Scheduled => T("Ready when you close", "جاهز عند الإغلاق"),
            UpdatePhase.InstallationFailed => T("The installer could not start", "تعذر بدء برنامج التثبيت"),
            UpdatePhase.Current => T("You're up to date", "لديك أحدث إصدار"),
            UpdatePhase.Rejected => T("This update was not verified", "لم يتم التحقق من التحديث"),
            UpdatePhase.Unavailable => _agent.FailureCode == "download_incomplete" ? T("Update download incomplete", "لم يكتمل تنزيل التحديث") : T("Unable to check right now", "تعذر التحقق حاليًا"),
            _ => T("Keep your workspace current", "حافظ على تحديث مساحة عملك")
        };
        // Phases without an entry of their own, such as Checking, Available and Downloading, show
        // the generic application-updates badge.
        _badge.Text = _agent.Phase switch
        {
            UpdatePhase.Ready => T("READY TO INSTALL", "جاهز للتثبيت"),
            UpdatePhase.Scheduled => T("INSTALLATION SCHEDULED", "تمت جدولة التثبيت"),
            UpdatePhase.Current => T("UP TO DATE", "محدَّث"),
            UpdatePhase.Rejected => T("VERIFICATION INCOMPLETE", "لم يكتمل التحقق"),
            UpdatePhase.Unavailable => T("CHECK UNAVAILABLE", "التحقق غير متاح"),
            _ => T("APPLICATION UPDATES", "تحديثات التطبيق")
        };
        _status.Text = _agent.Phase switch
        {
            UpdatePhase.Checking => T("Looking for the latest verified release. You can keep working while we check.", "جارٍ البحث عن أحدث إصدار موثَّق. يمكنك متابعة العمل أثناء التحقق."),
            UpdatePhase.Available => T("Review the signed release notes. Choose Download & Install to continue.", "راجع ملاحظات الإصدار الموقّعة. اختر تنزيل وتثبيت للمتابعة."),
            UpdatePhase.Downloading => T("Downloading the selected update. Installation requires your confirmation.", "جارٍ تنزيل التحديث المختار. التثبيت يتطلب تأكيدك."),
            UpdatePhase.Ready => T("The package matches the signed release details. Choose Install now, or return later.", "تطابق الحزمة بيانات الإصدار الموقَّعة. اختر التثبيت الآن أو عُد لاحقًا."),
            UpdatePhase.Scheduled => T("Your update will begin after your work is saved and all application components have closed. You can cancel this choice below.", "سيبدأ التحديث بعد حفظ عملك وإغلاق جميع مكونات التطبيق. يمكنك إلغاء هذا الاختيار أدناه."),
            UpdatePhase.Rejected => _agent.FailureDescription(_arabic) + $" ({_agent.FailureCode})",
            UpdatePhase.Unavailable => _agent.FailureCode == "download_incomplete" ? T("Check your connection and available disk space, then try the download again.", "راجع الاتصال والمساحة المتاحة على القرص ثم أعد التنزيل.") : T("The update service could not be reached or the release could not be read. Your current application remains available.", "تعذر الاتصال بخدمة التحديث أو قراءة الإصدار. يظل تطبيقك الحالي متاحًا."),
            UpdatePhase.Current => T("No newer verified release is available. Automatic checks follow your saved preferences.", "لا يوجد إصدار أحدث تم التحقق منه. تتبع الفحوص التلقائية تفضيلاتك المحفوظة."),
            _ => T("Automatic checks follow your saved preferences. Download and installation require your choice.", "تتبع الفحوص التلقائية تفضيلاتك المحفوظة. يتطلب التنزيل والتثبيت اختيارك.")
        };
        // Amber marks phases that need attention, green marks good outcomes and blue covers
        // everything else. The same choice sets both the badge colour and the icon colour.
        var needsAttention = _agent.Phase is UpdatePhase.Rejected or UpdatePhase.Unavailable;
        var positive = _agent.Phase is UpdatePhase.Current or UpdatePhase.Ready;
        var badgeColor = needsAttention ? UpdateUi.Amber : positive ? UpdateUi.Green : UpdateUi.Blue;
        _badge.Foreground = badgeColor;
        _stateIcon.Child = UpdateUi.Icon(needsAttention ? "warning" : positive ? "check" : _agent.Phase == UpdatePhase.Scheduled ? "clock" : _agent.Phase == UpdatePhase.Downloading ? "download" : "update", badgeColor, 24);
        // Shows the installed version and, when an update is offered, a second line. For example,
        // with display version 2.1 and public version 2.2 the text is "Current: v2.1", a line
        // break, then "Available: v2.2". If no public version exists, the raw version value is
        // shown without the "v" prefix.
        _version.Text = T("Current: v", "الحالي: v") + ProductPresentation.DisplayVersion +
            (_agent.Version is { } version ? "\n" + T("Available: ", "المتاح: ") + (_agent.PublicVersion is { } publicVersion ? "v" + publicVersion : version) : "");
        _version.ToolTip = ProductPresentation.ReleaseDescription(_arabic);
        _notesHeading.Text = T("What's new", "ما الجديد");
        _notes.Text = _agent.Notes(_arabic);
        // The notes card is hidden when the notes are empty or only whitespace, so no empty
        // "What's new" box appears.
        _notesCard.Visibility = string.IsNullOrWhiteSpace(_notes.Text) ? Visibility.Collapsed : Visibility.Visible;
        _progressPanel.Visibility = _agent.Phase is UpdatePhase.Checking or UpdatePhase.Downloading ? Visibility.Visible : Visibility.Collapsed;
        // While checking there is no measurable amount, so the bar animates without a value. While
        // downloading it shows the agent's fraction.
        _progress.IsIndeterminate = _agent.Phase == UpdatePhase.Checking;
        // The value is clamped to the range 0 to 1, so an agent progress of 1.3 shows as a full
        // bar and a negative value shows as empty.
        _progress.Value = Math.Clamp(_agent.Progress, 0, 1);
        _progressLabel.Text = _agent.Phase == UpdatePhase.Checking ? T("Checking release details…", "جارٍ التحقق من بيانات الإصدار…") : T("Downloading update", "جارٍ تنزيل التحديث");
        // For example, a progress of 0.374 becomes 37.4 and rounds to "37%". While checking, the
        // text is empty.
        _progressValue.Text = _agent.Phase == UpdatePhase.Downloading ? $"{Math.Round(_progress.Value * 100):0}%" : "";
        AutomationProperties.SetName(_progress, _progressLabel.Text);
        UpdateUi.SetButtonText(_check, T("Check for updates", "التحقق من التحديثات"));
        UpdateUi.SetButtonText(_cancel, T("Cancel scheduled install", "إلغاء التثبيت المجدول"));
        UpdateUi.SetButtonText(_now, _agent.Phase == UpdatePhase.Available ? T("Download & Install", "تنزيل وتثبيت") : T("Install now", "تثبيت الآن"));
        UpdateUi.SetButtonText(_later, T("Remind me later", "ذكّرني لاحقًا"));
        // Install and remind-later are shown only when there is something to act on, that is in
        // the Available and Ready phases.
        _now.Visibility = _later.Visibility = _agent.Phase is UpdatePhase.Available or UpdatePhase.Ready ? Visibility.Visible : Visibility.Collapsed;
        _now.IsEnabled = _later.IsEnabled = !_busy && _agent.Phase is UpdatePhase.Available or UpdatePhase.Ready;
        // Checking is blocked while a check, download or scheduled install is in progress, and
        // while any action runs.
        _check.IsEnabled = !_busy && _agent.Phase is not (UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Scheduled);
        _check.Visibility = _agent.Phase is UpdatePhase.Ready or UpdatePhase.Scheduled ? Visibility.Collapsed : Visibility.Visible;
        // The cancel button depends on the agent's install-at-exit flag rather than on the phase.
        // Like every action button, it is disabled while any action runs.
        _cancel.Visibility = _agent.InstallAtExit ? Visibility.Visible : Visibility.Collapsed;
        _cancel.IsEnabled = !_busy;
        _policy.Text = T("Update checks verify the release signature and package integrity. Windows may still ask you to confirm an unrecognized publisher.", "تتحقق فحوصات التحديث من توقيع الإصدار وسلامة الحزمة. قد يطلب Windows منك تأكيد ناشر غير معروف.");
    }
}
