/*
 * Connects the quotation control's recommendation list and mail composer to the shared project
 * state by building click handlers, localization callbacks and vendor and template actions. Most
 * state-changing actions edit `_viewModel.State`, save it with SaveStateAsync, and then call
 * RefreshRecommendationsAsync, so the rebuilt list reads the saved values. The localization
 * helpers return deferred actions that set text through Lq each time they are invoked. Mail-center
 * handlers run their action only after RequestRfqMailCenter returns true.
 */
namespace RenriRio.Wpf;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Turns async work into a click handler. Any exception is caught and shown as an info message,
    /// so it does not escape the async lambda.
    /// </summary>
    private RoutedEventHandler VendorManagementAction(Func<Task> work) =>
        async (s, e) =>
        {
            try { await work(); }
            catch (Exception ex) { _interaction.Info(ex.Message, "Vendor management"); }
        };

    private async Task RestoreDeletedVendorsAsync()
    {
        // Picks only soft-deleted vendors, those with DeletedAtUtc set, and copies them to an
        // array before any are changed.
        var vendors = _viewModel.State.Vendors.Where(v => v.DeletedAtUtc.HasValue).ToArray();
        // Returns without changes when nothing is deleted or the user declines the confirmation.
        if (vendors.Length == 0 || !_interaction.Confirm(
            Lq($"Restore {vendors.Length} deleted vendor records?", $"استعادة {vendors.Length} مورد؟"), "Restore vendors")) return;
        foreach (var vendor in vendors)
        {
            // Each vendor is undeleted in state and saved to the registry one at a time. The whole
            // state is saved once after the loop.
            ProcurementActions.SetVendorDeleted(_viewModel.State, vendor, false, true, "Engineer restore");
            await _registry.SaveVendorAsync(vendor, _viewModel.State.Procurement.Intelligence);
        }
        await _viewModel.SaveStateAsync(); await RefreshRecommendationsAsync();
    }

    /// <summary>
    /// An explicit Inclusion entry wins over ItemIds membership. For example, Inclusion {A: false}
    /// excludes A even if ItemIds contains A, and with no entry A counts only if listed. A null
    /// context includes nothing.
    /// </summary>
    private static bool IsIncludedInContext(RfqWorkspaceContext? context, ProcurementLine l) =>
        context?.Inclusion.GetValueOrDefault(l.BoqItemId, context.ItemIds.Contains(l.BoqItemId)) ?? false;

    /// <summary>
    /// A cancelled batch never counts as active, even when its id matches ActiveBatchId.
    /// </summary>
    private static bool IsActiveBatch(ProjectState state, RfqBatch b) =>
        b.Id == state.Procurement.ActiveBatchId && !b.IsCancelled;

    private static bool IsContextBatch(RfqWorkspaceContext context, RfqBatch b) =>
        b.Id == context.BatchId && !b.IsCancelled;

    private Action LocalizedText(TextBlock t, string en, string ar) => () => t.Text = Lq(en, ar);

    private Action LocalizedContent(Button b, string en, string ar) => () => b.Content = Lq(en, ar);

    private RoutedEventHandler MailCenterAction(Action action) =>
        (s, e) => { if (RequestRfqMailCenter()) action(); };

    private Action LocalizedInternationalToggle(CheckBox international) =>
        () => international.Content = Lq("Include international suppliers", "إظهار الموردين الدوليين");

    private RoutedEventHandler IncludeInternationalChanged(CheckBox international) =>
        async (s, e) =>
        {
            // An indeterminate (null) check state is stored as false.
            _viewModel.State.Procurement.IncludeInternational = international.IsChecked.GetValueOrDefault();
            await _viewModel.SaveStateAsync();
            await RefreshRecommendationsAsync();
        };

    private void AppendRecommendationText(FrameworkElementFactory itemStack, string path, double size, Color color, bool bold = false)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // Only the "Reason" path gets the converter, which reads Ar through a callback each time
        // it converts.
        text.SetBinding(TextBlock.TextProperty, path == "Reason"
            ? new Binding(path) { Converter = new ProcurementReasonConverter(() => Ar) }
            : new Binding(path));
        text.SetValue(TextBlock.FontSizeProperty, size);
        text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(color));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 1));
        if (bold) text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        itemStack.AppendChild(text);
    }

    private Task SelectRecommendedByIndex(object source, int[] indexes, bool selected)
    {
        // Indexes are positions in `_recommended.Items`. Only VendorRecommendation entries that
        // also match the current search text are selected or cleared.
        SelectRecommendedVendors(indexes.Select(i => _recommended.Items[i]).OfType<VendorRecommendation>()
            .Where(v => QuotationVendorFilterConverter.Matches(v, _vendorSearch.Text)), selected);
        return Task.CompletedTask;
    }

    private void ShowRecommendationError(Exception error) => _status.Text = error.Message;

    private void Recommended_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Selection changes made while `_loadingProcurement` is set are not queued for commit.
        if (!_loadingProcurement) QueueVendorSelectionCommit();
    }

    private Button TertiaryButton(Button b)
    {
        b.Style = QStyle("QuotationTertiary");
        return b;
    }

    private async Task RemoveSelectedRecommendedVendorsAsync()
    {
        // The selection is copied to an array before any vendor is removed from state.
        foreach (var item in _recommended.SelectedItems.OfType<VendorRecommendation>().ToArray())
            ProcurementActions.RemoveVendorSelection(_viewModel.State, item.Vendor.Id);
        await _viewModel.SaveStateAsync();
        await RefreshRecommendationsAsync();
    }

    private async Task RestoreDismissedVendorsAsync()
    {
        // Clearing the set makes every dismissed vendor eligible again on the next refresh.
        _viewModel.State.Procurement.DismissedVendorIds.Clear();
        await _viewModel.SaveStateAsync();
        await RefreshRecommendationsAsync();
    }

    private async Task ShowMoreRecommendationsAsync()
    {
        // Each call raises the limit by 100, for example from 100 to 200, and the refresh then
        // uses the new limit.
        _recommendationLimit += 100;
        await RefreshRecommendationsAsync();
    }

    private Action SelectMarket(MarketPack m) => () => _market.SelectedValue = m.Iso;

    private void ComposeContext_Changed(object s, SelectionChangedEventArgs e)
    {
        // The current draft is flushed before the draft for the new context is loaded over it.
        FlushMailOnLeave();
        LoadEmailDraft();
    }

    private void ComposeLanguage_Changed(object s, SelectionChangedEventArgs e) => ChangeComposeLanguage();

    private void OpenTemplateMenu()
    {
        var menu = NewQuotationMenu();
        // The review item appears only when the open draft reports a generated-content conflict,
        // and it is placed above the standard template items.
        if (_editingDraft?.GeneratedContentConflict ?? false)
        {
            var review = new MenuItem { Header = Lq("Review and replace generated items", "مراجعة واستبدال البنود المولّدة") };
            review.Click += async (_, _) => await ResolveGeneratedContentAsync();
            menu.Items.Add(review);
        }
        void Add(string en, string ar, Action action)
        {
            var item = new MenuItem { Header = Lq(en, ar) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add("Insert selected template", "إدراج القالب المختار", InsertEmailTemplate);
        Add("Save as template", "حفظ كقالب", async () => await SaveEmailTemplateAsync());
        Add("Delete selected template", "حذف القالب المختار", async () => await DeleteEmailTemplateAsync());
        Add("Restore deleted templates", "استعادة القوالب المحذوفة", RestoreDeletedTemplates);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Declared async void so it fits the Action signature used by the menu. It clears IsDeleted on
    /// every template, then rebinds the selector to a new array so the restored templates appear.
    /// </summary>
    private async void RestoreDeletedTemplates()
    {
        foreach (var template in _viewModel.State.Procurement.EmailTemplates) template.IsDeleted = false;
        await _viewModel.SaveStateAsync();
        _templateSelect.ItemsSource = _viewModel.State.Procurement.EmailTemplates.ToArray();
    }

    private void MailBody_TextChanged(object s, TextChangedEventArgs e) => MailBodyChanged();

    private Action LocalizedCcHeader(Expander ccRow) =>
        () => ccRow.Header = Lq("CC · optional, manually reviewed", "نسخة · اختيارية بمراجعة المهندس");

    private void MailAction_Changed(object s, SelectionChangedEventArgs e) => UpdateEmailActionHierarchy();
}
