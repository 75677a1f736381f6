/*
 * Walks the user through device recovery in three steps: send a recovery email, verify the emailed
 * code to get the authorized devices, then replace the chosen device through the session
 * coordinator. Every button click runs through RunAsync, which blocks re-entry, disables the
 * window while it works and turns failures into localized status text. Controls unlock in order:
 * the code box and verify button only after a send succeeds, and the device list and replace
 * button only after verification. All calls share one cancellation token, which is cancelled when
 * the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.Authentication;

public sealed class SandboxDeviceRecoveryWindow : Window
{
    private readonly AuthenticationSessionCoordinator _sessions;
    /// <summary>
    /// Cancelled and disposed in the Closed handler, so pending recovery calls stop when the window
    /// goes away.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly TextBox _code = new() { MaxLength = 6, Height = 36, FontSize = 18, IsEnabled = false };
    private readonly ComboBox _devices = new() { Height = 36, IsEnabled = false };
    private readonly Button _send = new() { Content = "Send recovery email", Height = 40 };
    private readonly Button _verify = new() { Content = "Verify recovery code", Height = 40, IsEnabled = false };
    private readonly Button _replace = new() { Content = "Replace selected device", Height = 40, IsEnabled = false };
    /// <summary>
    /// True for the whole of a RunAsync call, so a second click in that time is dropped rather than
    /// queued.
    /// </summary>
    private bool _busy;

    private readonly bool _arabic;

    /// <summary>
    /// Returns the Arabic text when the window was built with arabic set, and the English text
    /// otherwise.
    /// </summary>
    private string L(string english, string arabic) => _arabic ? arabic : english;

    public SandboxDeviceRecoveryWindow(AuthenticationSessionCoordinator sessions, bool arabic = false)
    {
        _sessions = sessions;
        _arabic = arabic;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        _send.Content = L("Send recovery email", "إرسال بريد الاستعادة");
        _verify.Content = L("Verify recovery code", "تأكيد رمز الاستعادة");
        _replace.Content = L("Replace selected device", "استبدال الجهاز المحدد");
        Title = "MEP RalviNo — Sandbox device recovery";
        Width = 520;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(247, 250, 255));
        var content = new StackPanel { Margin = new Thickness(28) };
        content.Children.Add(new TextBlock { Text = L("Two devices are already authorized", "يوجد جهازان معتمدان بالفعل"), FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.MidnightBlue, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = L("Verify your account email and choose the unavailable device to replace. Your project files remain intact.", "أكد بريد حسابك واختر الجهاز غير المتاح لاستبداله. تظل ملفات مشاريعك سليمة."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) });
        foreach (var element in new UIElement[] { _send, _status, _code, _verify, _devices, _replace }) content.Children.Add(element);
        Content = content;
        // Clears the typed code on close so it does not remain in the control.
        Closed += (_, _) => { _lifetime.Cancel(); _lifetime.Dispose(); _code.Clear(); };
        _send.Click += async (_, _) => await RunAsync(async () =>
        {
            await Recovery.StartRecoveryAsync(_lifetime.Token);
            _status.Text = L("Enter the code sent to your account email. It expires in ten minutes.", "أدخل الرمز المرسل لبريد حسابك. تنتهي صلاحيته خلال عشر دقائق.");
            _code.IsEnabled = true;
            _verify.IsEnabled = true;
        });
        _verify.Click += async (_, _) => await RunAsync(async () =>
        {
            var devices = await Recovery.VerifyRecoveryAsync(_code.Text, _lifetime.Token);
            // Each item shows the last six characters of the device id and the activation date in
            // short date format, and keeps the device record in Tag for the replace step.
            _devices.ItemsSource = devices.Select(d => new ComboBoxItem { Content = $"{L("Device …", "الجهاز …")}{d.DeviceId[^6..]} — {d.ActivatedAt:d}", Tag = d }).ToArray();
            // Clears the code once the server has accepted it.
            _code.Clear();
            _devices.IsEnabled = true;
            _replace.IsEnabled = true;
            _status.Text = L("Choose the device to replace. Its sign-in sessions will be revoked.", "اختر الجهاز المراد استبداله. سيتم إلغاء جلسات تسجيل دخوله.");
        });
        _replace.Click += async (_, _) => await RunAsync(async () =>
        {
            // If no item holding a device is selected, only a status message is shown and no
            // request is sent.
            if (_devices.SelectedItem is not ComboBoxItem { Tag: SandboxRecoveryDevice device })
            {
                _status.Text = L("Choose a device first.", "اختر جهازًا أولًا.");
                return;
            }
            await _sessions.ReplaceRecoveredDeviceAsync(device.DeviceId, _lifetime.Token);
            // Closes a window opened with ShowDialog and gives the caller a true result.
            DialogResult = true;
        });
    }

    /// <summary>
    /// Throws recovery_unavailable when the coordinator has no recovery client, and RunAsync then
    /// shows the generic retry message.
    /// </summary>
    private ISandboxDeviceRecoveryClient Recovery => _sessions.DeviceRecovery ?? throw new AuthenticationUiException("recovery_unavailable", false);

    /// <summary>
    /// Cancellation is swallowed without a message, known public codes get specific text, and any
    /// other exception gets a connection hint. The finally block re-enables the window only while
    /// it is still loaded.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        IsEnabled = false;
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (AuthenticationUiException ex) { _status.Text = ex.PublicCode switch
        {
            "recent_password_required" => L("Sign in again with your password, then restart recovery.", "سجل الدخول مجددًا بكلمة المرور ثم أعد بدء الاستعادة."),
            "recovery_code_invalid" => L("The code is invalid, expired or already used. Check it or start a fresh attempt.", "الرمز غير صالح أو منتهي أو مستخدم. تحقق منه أو ابدأ محاولة جديدة."),
            "customer_services_closed" => L("Sandbox customer services remain closed. Your files and device state are unchanged.", "تظل خدمات عملاء Sandbox مغلقة. ملفاتك وحالة الأجهزة لم تتغير."),
            _ => L("Recovery could not be completed. Retry safely; access requires server confirmation.", "تعذر إكمال الاستعادة. أعد المحاولة بأمان؛ يتطلب الوصول تأكيد الخادم.")
        }; }
        catch { _status.Text = L("Recovery could not be completed. Check your connection and retry.", "تعذر إكمال الاستعادة. تحقق من الاتصال وأعد المحاولة."); }
        finally { _busy = false; if (IsLoaded) IsEnabled = true; }
    }
}
