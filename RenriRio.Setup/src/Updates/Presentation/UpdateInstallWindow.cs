/*
 * WPF window that reports update progress in English or Arabic and moves through three states.
 * Before BeginTransaction it can be closed; after it, closing is blocked until Complete shows the
 * result and a Close button. The public methods re-invoke themselves on the UI thread, so the
 * installer can call them from any thread.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RenriRio.Updates.Presentation;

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
    /// Set once by BeginTransaction and never cleared.
    /// </summary>
    private bool _transactionStarted;

    public bool IsComplete { get; private set; }
    /// <summary>
    /// Closing is allowed before a transaction starts or after it completes, never in between.
    /// </summary>
    public bool CanClose => !_transactionStarted || IsComplete;

    public UpdateInstallWindow(bool arabic = false)
    {
        _arabic = arabic;
        UpdateUi.ConfigureWindow(this, arabic, 600, 520);
        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        root.Children.Add(UpdateUi.BrandHeader(arabic, UpdateUi.T(arabic, "Application update", "تحديث التطبيق")));

        var transaction = new StackPanel();
        _stateMark = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(13), Background = UpdateUi.Soft, HorizontalAlignment = HorizontalAlignment.Left, Child = UpdateUi.Icon("update", size: 24), Margin = new Thickness(0, 0, 0, 18) };
        transaction.Children.Add(_stateMark);
        _headline = UpdateUi.Text(UpdateUi.T(arabic, "Preparing your update", "جارٍ تجهيز التحديث"), 25, UpdateUi.Navy, true);
        transaction.Children.Add(_headline);
        _message = UpdateUi.Text(UpdateUi.T(arabic, "Checking the update before installation begins.", "جارٍ التحقق من التحديث قبل بدء التثبيت."));
        _message.Margin = new Thickness(0, 10, 0, 20);
        transaction.Children.Add(_message);
        _progress = UpdateUi.Progress();
        // Stays indeterminate until Report receives a numeric progress value.
        _progress.IsIndeterminate = true;
        transaction.Children.Add(_progress);
        _progressText = UpdateUi.Text(UpdateUi.T(arabic, "Preparing…", "جارٍ التجهيز…"), 12, UpdateUi.Muted, true);
        _progressText.Margin = new Thickness(0, 8, 0, 0);
        transaction.Children.Add(_progressText);
        root.Children.Add(UpdateUi.Card(transaction));

        _footnote = UpdateUi.Text(UpdateUi.T(arabic, "Your projects and account data stay in their existing location.", "تبقى مشاريعك وبيانات حسابك في موقعها الحالي."), 12);
        _footnote.Margin = new Thickness(3, 16, 3, 0);
        root.Children.Add(_footnote);

        _close = UpdateUi.Button(UpdateUi.T(arabic, "Cancel", "إلغاء"), false, false);
        _close.HorizontalAlignment = HorizontalAlignment.Right;
        _close.Margin = new Thickness(0, 18, -4, 0);
        // Clicks respect CanClose, though the button is also hidden while a transaction runs.
        _close.Click += (_, _) => { if (CanClose) Close(); };
        root.Children.Add(_close);
        Content = UpdateUi.Scroll(root);
        // Also covers closing from the title bar or the keyboard, not just the button.
        Closing += PreventUnsafeClose;
    }

    public void BeginTransaction()
    {
        if (!Dispatcher.CheckAccess())
        {
            // Dispatcher.Invoke is synchronous, so the caller returns only after the UI has
            // changed.
            Dispatcher.Invoke(BeginTransaction);
            return;
        }

        _transactionStarted = true;
        _close.Visibility = Visibility.Collapsed;
        _footnote.Text = UpdateUi.T(_arabic, "Please keep this window open until the update finishes. Your projects and account data stay in place.", "يرجى إبقاء هذه النافذة مفتوحة حتى اكتمال التحديث. تبقى مشاريعك وبيانات حسابك في مكانها.");
    }

    public void Report(string title, string message, double? progress)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Report(title, message, progress));
            return;
        }

        _headline.Text = title;
        _message.Text = message;
        // A null progress shows an indeterminate bar, a value of 0 and "Working…". A number is
        // clamped to 0–1 and rounded, e.g. 0.456 shows "46%".
        _progress.IsIndeterminate = progress is null;
        _progress.Value = Math.Clamp(progress ?? 0, 0, 1);
        _progressText.Text = progress is not null ? $"{Math.Round(_progress.Value * 100):0}%" : UpdateUi.T(_arabic, "Working…", "جارٍ التنفيذ…");
        // The percentage is forced left-to-right so the digits and the % sign keep their order in
        // the Arabic layout. Otherwise the text follows the window's direction.
        _progressText.FlowDirection = progress is not null ? FlowDirection.LeftToRight : FlowDirection;
        _progressText.TextAlignment = _arabic ? TextAlignment.Right : TextAlignment.Left;
        // Screen readers announce the bar using the current title.
        AutomationProperties.SetName(_progress, title);
    }

    public void Complete(string title, string message, bool success)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Complete(title, message, success));
            return;
        }

        // Set first so CanClose is already true when the Close button reappears.
        IsComplete = true;
        _headline.Text = title;
        _message.Text = message;
        // The icon turns into a green check on success or an amber warning on failure.
        _stateMark.Child = UpdateUi.Icon(success ? "check" : "warning", success ? UpdateUi.Green : UpdateUi.Amber, 24);
        _progress.Visibility = Visibility.Collapsed;
        _progressText.Visibility = Visibility.Collapsed;
        _close.Visibility = Visibility.Visible;
        UpdateUi.SetButtonText(_close, UpdateUi.T(_arabic, "Close", "إغلاق"));
        _footnote.Text = success
            ? UpdateUi.T(_arabic, "Your projects and account data remain in their existing location.", "تبقى مشاريعك وبيانات حسابك في موقعها الحالي.")
            : UpdateUi.T(_arabic, "Review the result above before reopening the application.", "راجع النتيجة أعلاه قبل إعادة فتح التطبيق.");
    }

    private void PreventUnsafeClose(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels any close attempted while the transaction is still running.
        if (!CanClose) e.Cancel = true;
    }
}
