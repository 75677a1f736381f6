using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Email;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    /// <summary>
    /// The project's sent RFQs for the connected Microsoft account, with Outlook recall and the
    /// undo-send delay. Only one history window is open at a time; reopening brings it forward.
    /// </summary>
    private void ShowSentRfqs()
    {
        if (sentHistory != null) { sentHistory.Activate(); return; }
        // The token is cancelled when the window closes, ending pending lookups and stopping later
        // renders.
        var project = _viewModel.State; var lifetime = new CancellationTokenSource();
        var prefs = new UserPreferencesStore();
        var box = new StackPanel { Margin = new Thickness(19) };
        // sentHistory is set before the window is shown, so a second call while it is open only
        // activates it.
        var window = sentHistory = new Window { Owner = Window.GetWindow(this), Content = box, Width = 740, Height = 495, MinWidth = 510, MinHeight = 370, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var rows = new ListBox { MinHeight = 70, MaxHeight = 236, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 5) };
        var action = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        action.SetResourceReference(StyleProperty, "ModalSecondaryButton");
        // connected stays null until the Loaded lookup completes; busy and missing are shared by
        // all the local functions below.
        EmailAccountConnection? connected = null; bool busy = false, missing = false;
        void UpdateRecallAction()
        {
            var record = (rows.SelectedItem as ListBoxItem)?.Tag as RfqCommunicationRecord;
            var recallable = record != null && connected != null && SentRfqLookup.CanCheckRecall(connected, record);
            action.Content = Lq("Open in Outlook to Recall", "فتح في Outlook لاسترجاع البريد المرسل");
            action.Visibility = recallable ? Visibility.Visible : Visibility.Collapsed;
            action.IsEnabled = !busy;
            // A failed lookup takes priority over the recall status in the hint.
            hint.Text = record == null ? "" : missing ? Lq("The exact sent message could not be located. Check this account’s Sent Items in Outlook.", "تعذّر تحديد الرسالة المرسلة بدقة. راجع العناصر المرسلة للحساب في Outlook.")
                : recallable ? Lq("Outlook checks your organization’s recall policy. Its recall report confirms the result.", "يتحقق Outlook من سياسة الاسترجاع في مؤسستك. يعرض تقرير الاسترجاع النتيجة.")
                : Lq("Recall unavailable for this message or connected account.", "استرجاع البريد غير متاح لهذه الرسالة أو للحساب المتصل.");
        }
        // Everything is rebuilt on each call, including on a language change, so every text
        // follows the current language.
        void Render(object? sender, EventArgs e)
        {
            // The selected record is read before the list is cleared so it can be reselected
            // below.
            var selected = (rows.SelectedItem as ListBoxItem)?.Tag;
            window.FlowDirection = _localization.FlowDirection;
            window.Title = Lq("Sent RFQs", "طلبات عروض الأسعار المرسلة");
            box.Children.Clear();
            box.Children.Add(new TextBlock { Text = window.Title, FontSize = 23, FontWeight = FontWeights.SemiBold });
            box.Children.Add(new TextBlock { Text = Lq("This project · Recipient, subject and send status", "المشروع الحالي · المستلم والموضوع وحالة الإرسال"), Margin = new Thickness(0, 3, 0, 9) });
            rows.Items.Clear();
            // Only messages sent from the connected account are listed, newest first, once each.
            if (connected is { Status: EmailConnectionStatus.Connected })
                foreach (var record in project.Procurement.Batches.SelectMany(b => b.Communications)
                    .Where(c => string.Equals(c.SenderAccount, connected.EmailAddress, StringComparison.OrdinalIgnoreCase))
                    .DistinctBy(c => c.Id).OrderByDescending(c => c.SentAtUtc ?? c.LastAttemptAtUtc))
                {
                    // An unsent message is dated by its last attempt.
                    var when = record.SentAtUtc ?? record.LastAttemptAtUtc;
                    // A send time takes priority over the status, so only messages without one
                    // show as unconfirmed or failed.
                    var state = record.SentAtUtc is not null ? Lq("Accepted for sending", "تم قبول الإرسال") : record.Status == RfqSupplierCommunicationStatus.DeliveryUnconfirmed ? Lq("Delivery unconfirmed", "الإرسال غير مؤكد") : Lq("Send failed", "تعذّر الإرسال");
                    var item = new ListBoxItem { Tag = record, Content = new TextBlock { Text = $"{record.Subject}\n{record.ActualRecipient}  ·  {when?.LocalDateTime.ToString("g")}  ·  {state}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) } };
                    rows.Items.Add(item);
                    // The selection is restored only when the same record instance is listed
                    // again.
                    if (ReferenceEquals(selected, record)) rows.SelectedItem = item;
                }
            if (rows.Items.Count > 0)
            {
                // When the earlier selection is gone, the newest message is selected.
                if (rows.SelectedIndex < 0) rows.SelectedIndex = 0;
                box.Children.Add(rows);
            }
            else box.Children.Add(new TextBlock { Text = Lq("No sent RFQs for this account in this project.", "لا توجد طلبات أسعار مرسلة من هذا الحساب في المشروع الحالي.") });
            box.Children.Add(hint); box.Children.Add(action);
            var delay = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            delay.Children.Add(new TextBlock { Text = Lq("Undo Send delay", "مهلة إلغاء الإرسال"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            var choices = new ComboBox { MinWidth = 100 };
            foreach (var seconds in new[] { 10, 20, 30 }) choices.Items.Add(new ComboBoxItem { Tag = seconds, Content = Lq($"{seconds} seconds", $"{seconds} ثانية") });
            // Maps 10, 20 and 30 seconds to indexes 0, 1 and 2; it is set before the handler is
            // attached, so loading the stored value does not write it back.
            choices.SelectedIndex = prefs.LoadUndoSendSeconds() / 10 - 1;
            // Only items whose Tag is an int are saved; any other selection leaves the stored delay unchanged.
            choices.SelectionChanged += (_, _) => { if (choices.SelectedItem is ComboBoxItem { Tag: int seconds }) prefs.SaveUndoSendSeconds(seconds); };
            delay.Children.Add(choices);
            box.Children.Add(delay);
            // Runs last because the rows and the hint were just rebuilt.
            UpdateRecallAction();
        }
        // An async void handler, so every exception is caught inside it; busy blocks a second
        // recall while one is still awaiting.
        async void RecallSelected()
        {
            // Recall needs the Microsoft provider and a known connection; otherwise the click does
            // nothing.
            if (busy || _microsoftEmail is not MicrosoftEmailProvider provider || connected == null) return;
            if ((rows.SelectedItem as ListBoxItem)?.Tag is not RfqCommunicationRecord record || !SentRfqLookup.CanCheckRecall(connected, record)) return;
            if (!ModernDialogWindow.ShowConfirmation(window, Lq("Open this sent message in Outlook? You can review the recipients and request recall there.", "فتح الرسالة المرسلة في Outlook؟ يمكنك مراجعة المستلمين وطلب الاسترجاع هناك."),
                Lq("Recall Email", "استرجاع البريد المرسل"), _localization.Language, false, null)) return;
            // Setting busy and re-rendering disables the button before the first await.
            busy = true; Render(null, EventArgs.Empty);
            try
            {
                // If the user declines the extra permission, the return still passes through
                // finally and clears busy.
                if (!await provider.HasReplyAccessAsync(connected.AccountId, lifetime.Token))
                {
                    if (!ModernDialogWindow.ShowConfirmation(window, Lq("Allow Microsoft to locate this message in Sent Items?", "السماح بالعثور على هذه الرسالة ضمن العناصر المرسلة؟"), window.Title, _localization.Language, false, null)) return;
                    await provider.EnableReplyReadingAsync(lifetime.Token);
                }
                var link = await SentRfqLookup.FindAsync(provider, connected, record, lifetime.Token);
                // If the window closed during the lookup, no browser is opened.
                if (link != null && !lifetime.IsCancellationRequested) Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
                else missing = true;
            }
            catch (OperationCanceledException) { }
            // Any other failure is shown as "message not found".
            catch (Exception) { missing = true; }
            finally
            {
                busy = false;
                // After the window closes, nothing is rendered into it.
                if (!lifetime.IsCancellationRequested) Render(null, EventArgs.Empty);
            }
        }
        // A new selection clears the "not found" state left by a previous message.
        rows.SelectionChanged += (_, _) => { missing = false; UpdateRecallAction(); };
        action.Click += (_, _) => RecallSelected();
        window.Loaded += async (_, _) =>
        {
            // A failed lookup leaves the account unknown; closing the window skips the render.
            try { connected = await _microsoftEmail.GetConnectionAsync(lifetime.Token); } catch (Exception) { }
            if (!lifetime.IsCancellationRequested) Render(null, EventArgs.Empty);
        };
        // Unsubscribing stops language changes from rendering a closed window, and clearing
        // sentHistory lets the next call open a new one.
        window.Closed += (_, _) => { lifetime.Cancel(); _localization.LanguageChanged -= Render; sentHistory = null; };
        _localization.LanguageChanged += Render;
        // The first render runs before the connection is known, so it shows the empty-list message
        // until Loaded renders again.
        Render(null, EventArgs.Empty);
        window.Show();
    }
}
