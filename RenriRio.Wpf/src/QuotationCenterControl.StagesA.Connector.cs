/*
 * Shows one modeless window listing sent quotation requests, built in code from a list, a hint and
 * a track button. The window's only reference lives in the sentHistory field, so a second call
 * just brings it forward. Local functions share the window's state: Load checks in the background
 * whether the e-mail connector is configured, Localize sets the language-dependent text, and
 * Closing tears everything down. A separate helper moves a batch's dispatch status out of Armed
 * once a countdown settles.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    private void ShowSentRfqs()
    {
        // Reopening while the window exists activates it instead of building a second one.
        if (sentHistory != null) { sentHistory.Activate(); return; }
        var project = _viewModel.State; var lifetime = new CancellationTokenSource();
        var prefs = new UserPreferencesStore();
        var box = new StackPanel { Margin = new Thickness(19) };
        var window = sentHistory = new Window { Owner = Window.GetWindow(this), Content = box, Width = 740, Height = 495, MinWidth = 510, MinHeight = 370, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
        var rows = new ListBox { MinHeight = 70, MaxHeight = 236, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 5) };
        var action = new Button { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        action.SetResourceReference(StyleProperty, "ModalSecondaryButton");
        bool? connected = null; bool busy = false, missing = false;
        void SelectionChanged(object? sender, SelectionChangedEventArgs e) => Refresh();
        void ActionClick(object? sender, RoutedEventArgs e) => TrackRfq();
        void Closing(object? sender, EventArgs e)
        {
            // Cancel runs before Dispose so a pending connector check sees the cancellation.
            // Clearing sentHistory lets the next call build a fresh window.
            lifetime.Cancel(); lifetime.Dispose(); sentHistory = null;
            rows.SelectionChanged -= SelectionChanged; action.Click -= ActionClick; window.Closed -= Closing;
            // Unsubscribing stops the localization service from calling into a closed window.
            _localization.LanguageChanged -= Localize;
        }
        async void Load()
        {
            // A cancel caused by closing returns without Refresh, because the window is gone. Any
            // other failure leaves connected null and still refreshes.
            try { connected = await prefs.TryGetConnectorConfiguredAsync(lifetime.Token); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch { connected = null; }
            Refresh();
        }
        void Localize(object? sender, EventArgs e)
        {
            window.Title = Lq("Quotation Request History", "سجل طلبات الأسعار");
            box.FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            action.Content = Lq("Track via Email Connector", "متابعة عبر موصل البريد"); Refresh();
        }
        hint.Text = Lq("Select a sent proof to track its assigned Connector conversation lane.", "اختر مستند إرسال ثابتًا لتتبع مسار المحادثة المخصص له في موصل البريد.");
        box.Children.Add(new TextBlock { Text = Lq("Sent Quotation Requests", "طلبات الأسعار المرسلة"), FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = brush("InfoText") });
        box.Children.Add(new TextBlock { Text = Lq("Each supplier receives a masked RFQ only after the countdown is not aborted.", "تُرسل طلبات الأسعار المقنعة لكل مورد فقط إذا لم يُلغَ العد التنازلي.") });
        box.Children.Add(rows); box.Children.Add(hint); box.Children.Add(action);
        rows.SelectionChanged += SelectionChanged;
        action.Click += ActionClick;
        window.Closed += Closing;
        window.Loaded += (_, _) => Load();
        _localization.LanguageChanged += Localize;
        // Run once directly so the title, flow direction and button text are set before Show. This
        // also calls Refresh while connected is still null.
        Localize(null, EventArgs.Empty);
        window.Show();
    }

    // From QuotationCenterControl.StagesA.cs ArmCountdown (TrySettle): the e-mail-connector version's dispatch
    // status on the batch (RfqBatch.Status and RfqDispatchStatus exist nowhere). The built countdown settles the
    // send through its task alone.
    private void TrySettleDispatchStatusVersion(ProjectState project, RfqBatch batch, bool sendRequested)
    {
            // Only an Armed batch changes, and only while the control is loaded and the project
            // and batch are still the current ones, so a late settle after a switch does nothing.
            // A requested send becomes Dispatching; anything else becomes Undone.
            if (IsLoaded && ReferenceEquals(project, _viewModel.State) && ReferenceEquals(batch, _activeBatch) && batch.Status == RfqDispatchStatus.Armed)
                batch.Status = sendRequested ? RfqDispatchStatus.Dispatching : RfqDispatchStatus.Undone;
    }
}
