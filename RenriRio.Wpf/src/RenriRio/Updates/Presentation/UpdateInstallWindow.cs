/*
 * Shows update installation progress in a window built in code with UpdateUi helpers, with English
 * or Arabic text chosen by the constructor flag. The installer drives it through BeginTransaction,
 * Report and Complete, and each of these re-invokes itself on the UI thread when called from
 * another thread. Closing is allowed before BeginTransaction and after Complete. Between the two,
 * the Cancel button is hidden and the Closing handler cancels every close attempt, with CanClose
 * as the single rule for both.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RenriRio.Updates.Presentation;

/// <summary>
/// Installation progress window for the update helper. Its close affordance is suppressed
/// once installation begins and until it completes.
/// </summary>
public sealed class UpdateInstallWindow : Window
{
    private readonly TextBlock _headline;
    private readonly TextBlock _message;
    private readonly TextBlock _progressText;
    private readonly TextBlock _footnote;
    private readonly ProgressBar _progress;
    private readonly Border _stateMark;
    private readonly Button _close;
    private readonly bool _arabic;
    /// <summary>
    /// Set by BeginTransaction and never cleared. Together with IsComplete it decides CanClose.
    /// </summary>
    private bool _transactionStarted;

    public bool IsComplete { get; private set; }
    /// <summary>
    /// Started but not complete gives false. Not started, or complete, gives true.
    /// </summary>
    public bool CanClose => !_transactionStarted || IsComplete;

    public UpdateInstallWindow(bool arabic = false)
    {
        _arabic = arabic;
        UpdateUi.ConfigureWindow(this, arabic, 600, 520);
        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        root.Children.Add(UpdateUi.BrandHeader(arabic, UpdateUi.T(arabic, "Application update", "تحديث التطبيق")));

        var content = new StackPanel();
        _stateMark = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(13),
            Background = UpdateUi.Soft, HorizontalAlignment = HorizontalAlignment.Left,
            Child = UpdateUi.Icon("update", size: 24), Margin = new Thickness(0, 0, 0, 18)
        };
        content.Children.Add(_stateMark);
        _headline = UpdateUi.Text(UpdateUi.T(arabic, "Preparing your update", "جارٍ تجهيز التحديث"), 25, UpdateUi.Navy, true);
        content.Children.Add(_headline);
        _message = UpdateUi.Text(UpdateUi.T(arabic, "Checking the update before installation begins.", "جارٍ التحقق من التحديث قبل بدء التثبيت."), 14);
        _message.Margin = new Thickness(0, 10, 0, 20);
        content.Children.Add(_message);
        _progress = UpdateUi.Progress();
        // Stays indeterminate until Report supplies a fraction.
        _progress.IsIndeterminate = true;
        content.Children.Add(_progress);
        _progressText = UpdateUi.Text(UpdateUi.T(arabic, "Preparing…", "جارٍ التجهيز…"), 12, UpdateUi.Muted, true);
        _progressText.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(_progressText);
        root.Children.Add(UpdateUi.Card(content));

        _footnote = UpdateUi.Text(UpdateUi.T(arabic,
            "Your projects and account data stay in their existing location.",
            "تبقى مشاريعك وبيانات حسابك في موقعها الحالي."), 12);
        _footnote.Margin = new Thickness(3, 16, 3, 0);
        root.Children.Add(_footnote);

        _close = UpdateUi.Button(UpdateUi.T(arabic, "Cancel", "إلغاء"));
        _close.HorizontalAlignment = HorizontalAlignment.Right;
        _close.Margin = new Thickness(0, 18, -4, 0);
        // Also checks CanClose, so a click cannot close the window mid-transaction even if the
        // button were visible.
        _close.Click += (_, _) => { if (CanClose) Close(); };
        root.Children.Add(_close);
        Content = UpdateUi.Scroll(root);
        // The Closing event also covers title-bar and keyboard closes, which the button check
        // alone would miss.
        Closing += PreventUnsafeClose;
    }

    public void BeginTransaction()
    {
        // Dispatcher.Invoke is synchronous, so a background caller waits until the UI has been
        // updated.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(BeginTransaction); return; }
        _transactionStarted = true;
        // Hidden because any close would be refused until Complete.
        _close.Visibility = Visibility.Collapsed;
        _footnote.Text = UpdateUi.T(_arabic,
            "Please keep this window open until the update finishes. Your projects and account data stay in place.",
            "يرجى إبقاء هذه النافذة مفتوحة حتى اكتمال التحديث. تبقى مشاريعك وبيانات حسابك في مكانها.");
    }

    public void Report(string title, string message, double? progress)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => Report(title, message, progress)); return; }
        _headline.Text = title;
        _message.Text = message;
        // A null progress means unknown: the bar turns indeterminate and its value drops to 0.
        _progress.IsIndeterminate = progress is null;
        // Progress is a fraction. For example, 0.427 rounds to 43 and shows "43%", and 1.5 is
        // clamped to 1 and shows "100%".
        _progress.Value = Math.Clamp(progress ?? 0, 0, 1);
        _progressText.Text = progress is null
            ? UpdateUi.T(_arabic, "Working…", "جارٍ التنفيذ…")
            : $"{Math.Round(_progress.Value * 100):0}%";
        // The percentage is forced left-to-right so "43%" keeps its order in an Arabic layout. The
        // "Working…" text follows the window's direction.
        _progressText.FlowDirection = progress is null ? FlowDirection : FlowDirection.LeftToRight;
        _progressText.TextAlignment = _arabic ? TextAlignment.Right : TextAlignment.Left;
        // The bar's automation name follows the current title, so assistive tools report the
        // current step.
        AutomationProperties.SetName(_progress, title);
    }

    public void Complete(string title, string message, bool success)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => Complete(title, message, success)); return; }
        // Set first so that CanClose becomes true before the Close button reappears.
        IsComplete = true;
        _headline.Text = title;
        _message.Text = message;
        // Success shows a green check. Failure shows an amber warning.
        _stateMark.Child = UpdateUi.Icon(success ? "check" : "warning", success ? UpdateUi.Green : UpdateUi.Amber, 24);
        _progress.Visibility = _progressText.Visibility = Visibility.Collapsed;
        _close.Visibility = Visibility.Visible;
        UpdateUi.SetButtonText(_close, UpdateUi.T(_arabic, "Close", "إغلاق"));
        _footnote.Text = success
            ? UpdateUi.T(_arabic, "Your projects and account data remain in their existing location.", "تبقى مشاريعك وبيانات حسابك في موقعها الحالي.")
            : UpdateUi.T(_arabic, "Review the result above before reopening the application.", "راجع النتيجة أعلاه قبل إعادة فتح التطبيق.");
    }

    private void PreventUnsafeClose(object? sender, CancelEventArgs e)
    {
        // Blocks closing only while a transaction has started and has not completed.
        if (!CanClose) e.Cancel = true;
    }
}
