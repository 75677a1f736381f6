/*
 * Builds the settings page in code and keeps the last stored preferences as a baseline. The
 * constructor loads the preferences from the store, lays out the controls and copies the values
 * into them through Show. Current reads the controls back into a new preferences value. CanClose
 * compares that value with the baseline to decide whether closing needs ConfirmDiscard. Save
 * stores the value, makes it the new baseline only when the store call returns, then raises Saved.
 * Reply-reading access and status come from host-supplied callbacks.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Updates;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// The application settings page: workspace restore, the default export template, notifications,
/// supplier reply reading and updates. Save writes the preferences through ApplicationSettingsStore
/// and raises Saved; closing with unsaved changes asks ConfirmDiscard first.
/// </summary>
public sealed class ApplicationSettingsEditor : UserControl, IDisposable
{
    private readonly ApplicationSettingsStore _store;
    private readonly bool _arabic;
    private readonly CustomerUpdateAgent? _updates;
    /// <summary>
    /// The baseline for unsaved changes: the value loaded at construction, or the last one stored
    /// successfully.
    /// </summary>
    private ApplicationPreferences _saved;
    private readonly CheckBox _rememberWorkspace = new(), _supplierReplies = new(), _emailStatus = new(), _exportCompletion = new(), _automaticUpdates = new(), _updateNotifications = new();
    private readonly ComboBox _template = new() { MinWidth = 220, Margin = new Thickness(0, 4, 0, 12) };
    private readonly TextBlock _replyStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Both reply callbacks are optional and set once at creation. ConfirmDiscard stays settable so
    /// the host can attach it later.
    /// </summary>
    public Func<Task>? EnableReplyAccess { get; init; }
    public Func<string>? ReplyStatus { get; init; }
    public Func<bool>? ConfirmDiscard { get; set; }

    public event Action<ApplicationPreferences>? Saved;
    public event Action? CloseRequested;

    public ApplicationSettingsEditor(ApplicationSettingsStore store, bool arabic, CustomerUpdateAgent? updates)
    {
        _store = store;
        _arabic = arabic;
        _updates = updates;
        _saved = store.Load();
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The Tag strings are the stored DefaultTemplate values. Show and Current match the combo
        // box items against them.
        _template.Items.Add(new ComboBoxItem { Tag = "default", Content = L("Default template", "القالب الافتراضي") });
        _template.Items.Add(new ComboBoxItem { Tag = "option2", Content = L("Template #2", "القالب رقم 2") });
        _template.Items.Add(new ComboBoxItem { Tag = "company", Content = L("Company template (estimate rates)", "قالب الشركة (أسعار التقدير)") });
        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        var close = new Button { Content = "×", FontSize = 20, Width = 34, Height = 34, HorizontalAlignment = HorizontalAlignment.Right, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        // The close button raises CloseRequested only when CanClose allows it. A declined discard
        // leaves the page open.
        close.Click += (_, _) => { if (CanClose()) CloseRequested?.Invoke(); };
        body.Children.Add(close);
        body.Children.Add(new TextBlock { Text = L("Settings", "الإعدادات"), FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 14) });
        Section(body, L("Workspace", "مساحة العمل"));
        body.Children.Add(Check(_rememberWorkspace, L("Reopen the last project page on start", "فتح آخر صفحة مشروع عند التشغيل")));
        body.Children.Add(new TextBlock { Text = L("Default breakdown template for new projects", "قالب التحليل الافتراضي للمشاريع الجديدة") });
        body.Children.Add(_template);
        Section(body, L("Notifications", "الإشعارات"));
        body.Children.Add(Check(_emailStatus, L("E-mail delivery status", "حالة إرسال البريد")));
        body.Children.Add(Check(_exportCompletion, L("Export completion", "اكتمال التصدير")));
        body.Children.Add(Check(_updateNotifications, L("Update notices", "إشعارات التحديث")));
        Section(body, L("Supplier replies", "ردود الموردين"));
        body.Children.Add(Check(_supplierReplies, L("Track supplier replies to sent RFQs", "تتبع ردود الموردين على طلبات التسعير المرسلة")));
        var enable = Button(L("Allow reply reading", "السماح بقراءة الردود"), false);
        enable.Click += async (_, _) =>
        {
            // Without a host callback the button does nothing.
            if (EnableReplyAccess is null) return;
            try { await EnableReplyAccess(); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or OperationCanceledException) { _feedback.Text = ex.Message; }
            // The status is re-read after success or failure, so the label shows whatever state
            // the callback now reports.
            RefreshReplyConnection();
        };
        body.Children.Add(enable);
        body.Children.Add(_replyStatus);
        Section(body, L("Updates", "التحديثات"));
        body.Children.Add(Check(_automaticUpdates, L("Check for updates automatically", "التحقق من التحديثات تلقائيًا")));
        body.Children.Add(new TextBlock { Text = ProductPresentation.DisplayLabel, Margin = new Thickness(0, 0, 0, 6) });
        var updatesButton = Button(L("Updates…", "التحديثات…"), false);
        // Without an update agent the button is disabled, and the ?. call guards the click as
        // well.
        updatesButton.IsEnabled = updates is not null;
        updatesButton.Click += (_, _) => _updates?.Show(Window.GetWindow(this));
        body.Children.Add(updatesButton);
        var save = Button(L("Save settings", "حفظ الإعدادات"), true);
        save.Margin = new Thickness(0, 20, 0, 0);
        save.Click += (_, _) => Save();
        body.Children.Add(save);
        body.Children.Add(_feedback);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        // Values are pushed into the controls only after they exist, and the status text is filled
        // once at start.
        Show(_saved);
        RefreshReplyConnection();
    }

    /// <summary>True when nothing is unsaved or the user agrees to discard it.</summary>
    public bool CanClose() => Current() == _saved || ConfirmDiscard?.Invoke() != false;

    /// <summary>An update restart closes the settings when they can close.</summary>
    public bool CloseForUpdate()
    {
        // Returning false tells the caller the user chose to keep the unsaved edits.
        if (!CanClose()) return false;
        CloseRequested?.Invoke();
        return true;
    }

    /// <summary>
    /// Known status codes become localized sentences and any other text is shown as-is. A missing
    /// callback gives "", which falls to the last arm and clears the label.
    /// </summary>
    public void RefreshReplyConnection() => _replyStatus.Text = (ReplyStatus?.Invoke() ?? "") switch
    {
        "connected" => L("Reply reading is connected.", "قراءة الردود متصلة."),
        "permission" => L("Reply reading needs your permission.", "قراءة الردود تحتاج إلى إذنك."),
        "windows-unavailable" => L("Windows sign-in for reply reading is unavailable.", "تسجيل دخول Windows لقراءة الردود غير متاح."),
        "unavailable" => L("Reply reading is unavailable.", "قراءة الردود غير متاحة."),
        var other => other
    };

    public void Dispose() { }

    private void Save()
    {
        // The same instance that is stored becomes _saved, so CanClose sees no change right after
        // a save.
        var value = Current();
        try
        {
            _store.Save(value);
            // Reached only when store.Save did not throw. A failed save keeps the old baseline, so
            // the edits still count as unsaved.
            _saved = value;
            _feedback.Text = L("Settings saved.", "تم حفظ الإعدادات.");
            Saved?.Invoke(value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { _feedback.Text = ex.Message; }
    }

    /// <summary>
    /// Arguments are positional and must follow the constructor's order. With no selection, or a
    /// non-string Tag, the template falls back to "default".
    /// </summary>
    private ApplicationPreferences Current() => new(
        _rememberWorkspace.IsChecked == true,
        (_template.SelectedItem as ComboBoxItem)?.Tag as string ?? "default",
        _supplierReplies.IsChecked == true,
        _emailStatus.IsChecked == true,
        _exportCompletion.IsChecked == true,
        _automaticUpdates.IsChecked == true,
        _updateNotifications.IsChecked == true);

    private void Show(ApplicationPreferences value)
    {
        _rememberWorkspace.IsChecked = value.RememberWorkspace;
        _supplierReplies.IsChecked = value.SupplierReplies;
        _emailStatus.IsChecked = value.EmailStatus;
        _exportCompletion.IsChecked = value.ExportCompletion;
        _automaticUpdates.IsChecked = value.AutomaticUpdates;
        _updateNotifications.IsChecked = value.UpdateNotifications;
        // A stored template matching no Tag, such as an unknown string, selects the first item
        // ("default").
        _template.SelectedItem = _template.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == value.DefaultTemplate) ?? _template.Items[0];
    }

    private static CheckBox Check(CheckBox box, string text)
    {
        box.Content = text;
        box.Margin = new Thickness(0, 4, 0, 4);
        return box;
    }

    private static void Section(Panel body, string title) =>
        body.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) });

    private static Button Button(string text, bool primary)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
        // Uses the application's shared button style when it is found; otherwise the button keeps
        // its default look, and a missing Application is tolerated.
        if (Application.Current?.TryFindResource(primary ? "PrimaryActionButton" : "SecondaryActionButton") is Style style) button.Style = style;
        return button;
    }

    /// <summary>
    /// The language is fixed at construction, so each label is chosen once when it is built.
    /// </summary>
    private string L(string english, string arabic) => _arabic ? arabic : english;
}
