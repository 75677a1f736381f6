/*
 * Builds an email-account dialog in code for a Microsoft provider and rebuilds its whole body on
 * each state change or language switch. Every button routes its work through RunAsync. RunAsync
 * allows one operation at a time, records a bilingual note when the work is canceled or fails, and
 * re-renders when it finishes. Connection status and reply-read access are reloaded by
 * RefreshAsync after connecting, disconnecting or enabling replies. Closing the window cancels a
 * shared token. The provider is disposed in Closed if the dialog is idle, and otherwise by the
 * running operation once it ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Email;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

public sealed class EmailAccountsWindow : Window
{
    /// <summary>
    /// Which code disposes this depends on busy: the Closed handler when idle, or RunAsync's
    /// finally block when an operation was running at close.
    /// </summary>
    private readonly MicrosoftEmailProvider provider;
    private readonly LocalizationService language;
    /// <summary>
    /// This is canceled when the window starts closing, and every provider call takes its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly StackPanel body = new() { Margin = new Thickness(25) };
    /// <summary>
    /// This stays null until the first refresh, and Render treats null as not connected.
    /// </summary>
    private EmailAccountConnection? account;
    /// <summary>
    /// When this is null, enabling replies calls the provider directly.
    /// </summary>
    private readonly Func<Task>? enableReplies;
    /// <summary>
    /// When this is null, it does not block the enabled state in Render.
    /// </summary>
    private readonly Func<bool>? repliesEnabled;
    /// <summary>
    /// While true, RunAsync refuses new work, and buttons built by Render are disabled.
    /// </summary>
    private bool busy;
    private bool readAccess;
    /// <summary>
    /// An empty English message means no note is rendered.
    /// </summary>
    private (string EnglishMessage, string ArabicMessage) note = ("", "");

    /// <summary>
    /// The language is inferred from the service's flow direction, not from a language value.
    /// </summary>
    private bool Arabic => language.FlowDirection == FlowDirection.RightToLeft;
    private string L(string en, string ar) => Arabic ? ar : en;
    /// <summary>
    /// This parses strings such as "#F6F9FB" and creates a new brush on every call.
    /// </summary>
    private static Brush Ink(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    private static TextBlock Text(string value, int size, Brush ink, bool bold = false) =>
        new()
        {
            Text = value, FontSize = size, Foreground = ink,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 5)
        };

    /// <summary>
    /// This creates its own localization service backed by a new preferences store.
    /// </summary>
    public EmailAccountsWindow()
        : this(new LocalizationService(new UserPreferencesStore())) { }

    public EmailAccountsWindow(LocalizationService language,
        Func<Task>? enableReplies = null,
        Func<bool>? repliesEnabled = null,
        string? profile = null)
    {
        this.language = language;
        this.enableReplies = enableReplies;
        this.repliesEnabled = repliesEnabled;
        // A null profile falls back to the default storage root folder.
        provider = new MicrosoftEmailProvider(
            profile ?? AppStorageOptions.CreateDefault().RootFolder);
        Width = 620;
        // The height follows the content because Render adds and removes rows.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Ink("#F6F9FB");
        Content = body;
        // The handler is removed in Closed, so the service does not keep calling Render on a
        // closed window.
        language.LanguageChanged += OnLanguage;
        Loaded += async (_, _) => await RunAsync(RefreshAsync);
        Closing += (_, _) => lifetime.Cancel();
        Closed += (_, _) =>
        {
            language.LanguageChanged -= OnLanguage;
            // Disposal is skipped while an operation runs, and RunAsync disposes the provider when
            // that operation ends.
            if (!busy) provider.Dispose();
        };
        Render();
    }

    private void OnLanguage(object? sender, EventArgs e) => Render();

    private async Task RefreshAsync()
    {
        var cancellationToken = lifetime.Token;
        account = await provider.GetConnectionAsync(cancellationToken);
        // The && operator means reply access is queried only for a connected account; for any
        // other status, readAccess becomes false.
        readAccess = account.Status == EmailConnectionStatus.Connected &&
            await provider.HasReplyAccessAsync(account.AccountId, cancellationToken);
    }

    private async Task RunAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        note = ("", "");
        // Rendering before the await disables the buttons and, when not connected, shows the
        // checking heading.
        Render();
        // Cancellation gets its own note, and any other exception gets one generic note. The
        // exception details are not kept.
        try { await action(); }
        catch (OperationCanceledException)
        { note = ("Connection canceled.", "أُلغي الاتصال."); }
        catch (Exception)
        {
            note = ("Microsoft could not complete this action. Check your connection or organization’s consent settings and try again.",
                "تعذّر إكمال الإجراء لدى Microsoft. تحقق من الاتصال وإعدادات موافقة مؤسستك ثم حاول مجددًا.");
        }
        finally
        {
            busy = false;
            // After the window has closed, no re-render happens and the provider is released here
            // instead.
            if (lifetime.IsCancellationRequested) provider.Dispose();
            else Render();
        }
    }

    private Button Action(string caption, Func<Task> action, bool primary = false)
    {
        // IsEnabled is fixed when the button is built, so it reflects busy only as of the latest
        // Render.
        var b = new Button
        {
            Content = caption,
            Margin = new Thickness(0, 3, 7, 3),
            Padding = new Thickness(12, 7, 12, 7),
            IsEnabled = !busy
        };
        // The style is a resource reference resolved from the window's resource lookup, not a
        // direct style object.
        b.SetResourceReference(FrameworkElement.StyleProperty,
            primary ? "ModalPrimaryButton" : "ModalSecondaryButton");
        b.Click += async (_, _) => await RunAsync(action);
        return b;
    }

    private void Render()
    {
        FlowDirection = language.FlowDirection;
        Title = L("Email Accounts", "حسابات البريد الإلكتروني");
        // Everything below is rebuilt from the current fields, so stale controls never remain.
        body.Children.Clear();
        body.Children.Add(Text(Title, 24, Ink("#122C4D"), true));
        body.Children.Add(Text("Microsoft Outlook / Microsoft 365",
            13, Ink("#546B80")));

        // A null account compares unequal to Connected, so connected is false.
        bool connected = account?.Status == EmailConnectionStatus.Connected;
        var card = new StackPanel();
        var panel = new Border
        {
            Child = card, Background = Brushes.White,
            BorderBrush = Ink(connected ? "#AEDBC8" : "#D5E0EB"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 12, 0, 12), Padding = new Thickness(18)
        };
        // The heading priority is connected first, then busy, then the sign-in prompt.
        card.Children.Add(Text(connected
            ? L("✓ Email Connected Successfully!", "✓ تم ربط البريد الإلكتروني بنجاح!")
            : busy ? L("Checking connection…", "جارٍ التحقق من الاتصال…")
                   : L("Connect your Microsoft account", "اربط حساب Microsoft"),
            20, Ink(connected ? "#087044" : "#193E67"), true));
        card.Children.Add(Text(connected
            ? L("Your email account is connected and ready to send RFQs directly from MEP RalviNo.",
                "بريدك الإلكتروني متصل وجاهز لإرسال طلبات عروض الأسعار مباشرة من MEP RalviNo.")
            : L("Sign in to use this account for RFQ emails.",
                "سجّل الدخول لاستخدام هذا الحساب في مراسلات طلبات الأسعار."),
            14, Ink("#334D63")));
        if (connected)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // connected is true only when account is non-null. Scope forces the address
            // left-to-right so it reads correctly inside an Arabic layout.
            row.Children.Add(Scope(Text(account!.EmailAddress, 14, Ink("#18364D"), true)));
            row.Children.Add(new Border
            {
                Background = Ink("#E1F5EA"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(9, 0, 0, 0),
                Child = Text(L("Connected", "متصل"), 11, Ink("#11683E"), true)
            });
            card.Children.Add(row);
        }
        body.Children.Add(panel);

        var actions = new WrapPanel();
        // This button uses the primary style only while not connected. After connecting, a refresh
        // reloads the status.
        actions.Children.Add(Action(connected
            ? L("Switch account", "تبديل الحساب")
            : L("Connect Microsoft Account", "ربط حساب Microsoft"),
            async () => { await provider.ConnectAsync(lifetime.Token); await RefreshAsync(); }, !connected));
        if (connected)
        {
            actions.Children.Add(Action(L("Disconnect", "قطع الاتصال"),
                async () => { await provider.DisconnectAsync(lifetime.Token); await RefreshAsync(); }));
            actions.Children.Add(Action(L("Set as Default Sender", "تعيين كمرسل افتراضي"),
                async () => {
                    await RefreshAsync();
                    if (account?.Status == EmailConnectionStatus.Connected)
                        note = ("This account is the default RFQ sender.",
                            "هذا الحساب هو المرسل الافتراضي لطلبات الأسعار.");
                }));
        }
        body.Children.Add(actions);
        if (connected)
        {
            // A null callback gives null != false, which is true, so only readAccess decides. For
            // example, readAccess true with a callback returning false shows the enable button.
            bool enabled = readAccess && repliesEnabled?.Invoke() != false;
            body.Children.Add(Text(enabled
                ? L("Incoming RFQ reply tracking is enabled.", "تتبع الردود الواردة لطلبات الأسعار مفعّل.")
                : L("Enable reply tracking to receive RFQ reply notifications.",
                    "فعّل تتبع الردود لتلقي إشعارات الرد على طلبات الأسعار."),
                13, Ink("#435D75")));
            if (!enabled) body.Children.Add(Action(
                L("Enable reply tracking", "تفعيل تتبع الردود"), async () =>
                {
                    // A caller-supplied hook takes priority over the provider's own method.
                    if (enableReplies is null) await provider.EnableReplyReadingAsync(lifetime.Token);
                    else await enableReplies();
                    await RefreshAsync();
                }));
        }
        // The note stays visible across renders and language switches until the next RunAsync
        // clears it.
        if (note.EnglishMessage.Length > 0)
            body.Children.Add(Text(L(note.EnglishMessage, note.ArabicMessage),
                13, Ink("#435D75")));
        static UIElement Scope(UIElement element)
        {
            if (element is FrameworkElement fe) fe.FlowDirection = FlowDirection.LeftToRight;
            return element;
        }
    }
}
