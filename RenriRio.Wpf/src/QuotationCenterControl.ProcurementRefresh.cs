/*
 * Keeps the procurement and RFQ tab of the quotation center in step with the view model's state.
 * RefreshProcurementAsync is the main entry: it resets per-project state, loads the registry,
 * builds procurement scopes off the UI thread, fills the filters, and then refreshes rows and
 * recommendations. The other methods recompute button enablement and emphasis, status text,
 * workflow-step completion, the responsive three-panel layout and Arabic/English presentation. The
 * shared fields _loadingProcurement and _procurementRefreshGeneration mark programmatic selection
 * changes as loading and let late async results be discarded. UpdateEmailActionHierarchy always
 * finishes by calling UpdateWorkflowState.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Recomputes the email step from the included scopes, the current RFQ status, the selected
    /// draft, the active or prepared batch, the Microsoft connection and the recipient boxes. It
    /// sets which buttons are enabled, picks one button to emphasise, and chooses the status text
    /// and colour.
    /// </summary>
    private void UpdateEmailActionHierarchy()
    {
        var scopes = IncludedScopeIds().Count;
        var current = _viewModel.State.Procurement.CurrentRfq;
        // Sending is allowed when there is no current RFQ at all, or when the current one has
        // reached Ready.
        bool canSend = current is null || current.Status == RfqPreparationStatus.Ready;
        var draft = _emailSelect.SelectedItem as RfqEmailDraft;
        // A null draft passes both draft checks, because null compared with true is not true. A
        // draft with generated engineering content must still list at least one source item id.
        canSend = canSend && scopes > 0 && (draft?.GeneratedContentConflict != true) && (draft?.HasGeneratedEngineering != true || draft.GeneratedSourceItemIds.Count > 0);
        var batch = _activeBatch ?? _prepared?.Batch;
        // Takes the last non-deleted generated attachment belonging to this draft, so a newer
        // regeneration wins over older ones.
        var attachment = draft is null
            ? null
            : batch?.Attachments.LastOrDefault(item => item.IsGeneratedRfq && item.DraftId == draft.Id && !item.IsDeleted);
        // Attachment readiness needs an existing, non-empty file. It only affects the green status
        // colour set further down, not any button.
        bool attachmentReady = attachment is not null && File.Exists(attachment.Path) && new FileInfo(attachment.Path).Length > 0;
        // The To field must hold valid addresses. CC and BCC may be blank, but if they are filled
        // in they must also be valid.
        bool recipientsReady = RfqMailDraftPolicy.ValidRecipients(_recipient.Text)
            && (_cc.Text.Trim().Length == 0 || RfqMailDraftPolicy.ValidRecipients(_cc.Text))
            && (_bcc.Text.Trim().Length == 0 || RfqMailDraftPolicy.ValidRecipients(_bcc.Text));
        if (_createRfqButton is not null) _createRfqButton.IsEnabled = scopes > 0;
        if (_connectMicrosoftButton is not null) _connectMicrosoftButton.IsEnabled = !_microsoftConnected;
        if (_disconnectMicrosoftButton is not null) _disconnectMicrosoftButton.IsEnabled = _microsoftConnected;
        if (_addRfqAttachmentButton is not null) _addRfqAttachmentButton.IsEnabled = draft is not null && scopes > 0;
        if (_saveDraftButton is not null) _saveDraftButton.IsEnabled = draft is not null;
        if (_previewRfqButton is not null) _previewRfqButton.IsEnabled = true;
        if (_sendTestButton is not null) _sendTestButton.IsEnabled = !_mailSending && canSend && _microsoftConnected && draft is not null;
        if (_sendSelectedButton is not null) _sendSelectedButton.IsEnabled = !_mailSending && canSend && _microsoftConnected && draft is not null && recipientsReady && (!draft.Excluded || RfqMailDraftPolicy.IsManual(draft));
        if (_openAttachmentButton is not null) _openAttachmentButton.IsEnabled = _attachments.SelectedItem is RfqAttachment picked && File.Exists(picked.Path);
        if (_exportAttachmentButton is not null) _exportAttachmentButton.IsEnabled = canSend && draft is not null;
        if (_removeAttachmentButton is not null) _removeAttachmentButton.IsEnabled = _attachments.SelectedItem is RfqAttachment;
        // Every listed button is reset to the secondary style first, so that at most one of them
        // ends up primary below.
        foreach (var secondary in new[] { _createRfqButton, _connectMicrosoftButton, _addRfqAttachmentButton, _saveDraftButton, _previewRfqButton, _sendTestButton, _sendSelectedButton })
            if (secondary is not null) secondary.Style = QStyle("QuotationSecondary");
        // The first matching case gets the primary style. With no scopes, or no batch yet, that is
        // Create RFQ. If not connected, it is Connect. Otherwise it is Send selected. For example,
        // with scopes and a batch but no connection, Connect is emphasised.
        if (scopes == 0 && _createRfqButton is not null) _createRfqButton.Style = QStyle("QuotationPrimary");
        else if (batch is null && _createRfqButton is not null) _createRfqButton.Style = QStyle("QuotationPrimary");
        else if (!_microsoftConnected && _connectMicrosoftButton is not null) _connectMicrosoftButton.Style = QStyle("QuotationPrimary");
        else if (_sendSelectedButton is not null) _sendSelectedButton.Style = QStyle("QuotationPrimary");
        // Amber is the default colour. It becomes green only when every readiness condition
        // checked below holds.
        _emailActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(173, 91, 24));
        // An in-progress send takes precedence, then the last send outcome message, and then the
        // first unmet condition in the order written.
        _emailActionStatus.Text = _mailSending ? Lq("Sending…", "جارٍ الإرسال…") : _mailSendOutcome.Length > 0 ? _mailSendOutcome : scopes == 0 ? Lq("Select at least one RFQ item to continue.", "اختر بندًا واحدًا على الأقل للمتابعة.")
            : current?.Status == RfqPreparationStatus.Preparing ? Lq("Preparing RFQ…", "جارٍ تجهيز طلب الأسعار…")
            : current?.Status == RfqPreparationStatus.BuildingAttachment ? Lq("Generating attachment…", "جارٍ إنشاء المرفق…")
            : current?.Status == RfqPreparationStatus.Failed ? Lq("Generation failed: ", "تعذر التجهيز: ") + current.Failure
            : draft?.GeneratedContentConflict == true ? Lq("Edited engineering section preserved · use More to review the current items.", "تم الحفاظ على تعديلك للقسم الهندسي · استخدم المزيد لمراجعة البنود الحالية.")
            : draft is null ? Lq("Select a supplier to create its private RFQ draft.", "اختر موردًا لإنشاء مسودة طلب مستقلة.")
            : batch is null ? Lq("Create the RFQ before preparing its attachment.", "أنشئ طلب السعر قبل تجهيز المرفق.")
            : !_microsoftConnected ? Lq("Connect Microsoft to enable secure sending.", "اربط حساب Microsoft لتفعيل الإرسال الآمن.")
            : draft.Excluded && !RfqMailDraftPolicy.IsManual(draft) ? Lq("Supplier excluded from batch · test to yourself remains available.", "المورد مستبعد من الدفعة · يمكنك إرسال اختبار إلى نفسك.")
            : !recipientsReady ? Lq("Enter valid reviewed email addresses.", "أدخل عناوين بريدية صحيحة تمت مراجعتها.")
            : Lq("Draft ready · the current RFQ attachment is prepared and validated when you send.", "المسودة جاهزة · يتم تجهيز مرفق البنود الحالية والتحقق منه عند الإرسال.");
        // Manual drafts are sent directly, so the button label changes for them.
        if (_sendSelectedButton is not null)
            _sendSelectedButton.Content = draft is not null && RfqMailDraftPolicy.IsManual(draft) ? Lq("Send direct", "إرسال مباشر") : Lq("Send selected", "إرسال المحدد");
        UpdateConnectEmailAction();
        if (scopes > 0 && draft is not null && batch is not null && _microsoftConnected && attachmentReady && recipientsReady)
            _emailActionStatus.Foreground = new SolidColorBrush(Color.FromRgb(28, 122, 78));
        UpdateWorkflowState();
    }

    /// <summary>
    /// Marks the six workflow steps complete from the current state. They are, in order: scope
    /// selected, market chosen, supplier picked, RFQ attachment generated, quotations received, and
    /// rates applied.
    /// </summary>
    private void UpdateWorkflowState()
    {
        // If fewer than six steps exist, nothing is marked, which protects the fixed indexes
        // below.
        if (_workflow.Count < 6) return;
        bool scopes = _scopeGrid.Items.OfType<QuotationScopeRow>().Any(row => row.Included);
        var batch = _activeBatch ?? _prepared?.Batch;
        var draft = _emailSelect.SelectedItem as RfqEmailDraft;
        // Unlike the email step, this only requires that the attachment file exists, not that it
        // is non-empty.
        bool attachment = draft is not null && batch?.Attachments.Any(item => item.IsGeneratedRfq && item.DraftId == draft.Id && !item.IsDeleted && File.Exists(item.Path)) == true;
        _workflow[0].Completed = scopes;
        _workflow[1].Completed = !string.IsNullOrWhiteSpace(_viewModel.State.Procurement.Market);
        _workflow[2].Completed = _recommended.SelectedItems.Count > 0;
        _workflow[3].Completed = batch is not null && attachment == true;
        _workflow[4].Completed = _viewModel.State.SupplierQuotations.Count > 0;
        _workflow[5].Completed = _viewModel.State.QuotationRateApplications.Count > 0;
    }

    /// <summary>
    /// Lays out the three procurement panels side by side on wide controls, or stacked in one
    /// scrolling column below 1100 pixels.
    /// </summary>
    private void ResizeProcurement()
    {
        // When ResizeSelectedItemsFrame reports true, the panel layout is left untouched.
        if (ResizeSelectedItemsFrame()) return;
        if (_procurementPanels.Count != 3) return;
        bool stacked = ActualWidth < 1100;
        // Side by side, the height follows the control, with a minimum of 240. For example, 700
        // gives 446, and 450 gives 196, which is raised to 240. When stacked, NaN lets the grid
        // size to its content so the scroll viewer can scroll.
        _procurementColumns.Height = stacked ? double.NaN : Math.Max(240, ActualHeight - 254);
        if (_procurementColumns.Parent is ScrollViewer scroll) scroll.VerticalScrollBarVisibility = stacked ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        // Side by side, row 0 takes all the height and rows 1 and 2 collapse to zero. Stacked,
        // every row is auto-sized.
        for (int row = 0; row < 3; row++)
            _procurementColumns.RowDefinitions[row].Height = stacked ? GridLength.Auto : row == 0 ? new(1, GridUnitType.Star) : new(0);
        for (int column = 0; column < 3; column++)
            if (ReferenceEquals(_procurementPanels[column].Parent, _procurementColumns))
            {
                _procurementPanels[column].MaxHeight = double.PositiveInfinity;
                Grid.SetColumn(_procurementPanels[column], stacked ? 0 : column);
                Grid.SetRow(_procurementPanels[column], stacked ? column : 0);
                Grid.SetColumnSpan(_procurementPanels[column], stacked ? 3 : 1);
            }
    }

    /// <summary>
    /// Reapplies the language choice to every procurement element: the registered localizers, flow
    /// direction, item templates, labels and the text direction of the email fields.
    /// </summary>
    private void ApplyProcurementLocalization()
    {
        foreach (var update in _localizers) update();
        FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var marketName = new FrameworkElementFactory(typeof(TextBlock));
        // Markets show ArabicName or Name depending on the language.
        marketName.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(Ar ? "ArabicName" : "Name"));
        _market.ItemTemplate = new DataTemplate { VisualTree = marketName };
        ApplySelectedItemsHeaders();
        _vendorHint.Text = _localization.TranslateVisible(_vendorHint.Text);
        _scopeSearch.ToolTip = Lq("Search selected BOQ items", "بحث في البنود المختارة");
        // _loadingProcurement is raised while each selection is cleared and restored, then set
        // back to its previous value. Re-selecting forces the combo box to redraw its selected
        // item with the new template.
        bool loading = _loadingProcurement;
        _loadingProcurement = true;
        int selectedMarket = _market.SelectedIndex;
        _market.SelectedIndex = -1;
        _market.SelectedIndex = selectedMarket;
        _loadingProcurement = loading;
        foreach (var filter in new[] { _disciplineFilter, _packageFilter, _familyFilter })
        {
            var textFactory = new FrameworkElementFactory(typeof(TextBlock));
            textFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new ProcurementLabelConverter(Ar) });
            filter.ItemTemplate = new DataTemplate { VisualTree = textFactory };
            int selected = filter.SelectedIndex;
            _loadingProcurement = true;
            filter.SelectedIndex = -1;
            filter.SelectedIndex = selected;
            _loadingProcurement = loading;
        }
        // Rows are refiltered here only when no load was already in progress. A running refresh
        // filters rows itself when it finishes.
        if (!_loadingProcurement) FilterScopeRows(true);
        _vendorSummary.Text = Lq($"Suppliers: {_recommended.Items.Count:N0}", $"الموردون: {_recommended.Items.Count:N0}");
        _status.Text = Lq("Email: Not sent", "البريد: لم يُرسل");
        // Email addresses always read left to right. The subject and body follow the edited
        // draft's language, falling back to the procurement email language.
        _recipient.FlowDirection = _cc.FlowDirection = _bcc.FlowDirection = FlowDirection.LeftToRight;
        _subject.FlowDirection = _body.FlowDirection = (_editingDraft?.Language ?? _viewModel.State.Procurement.EmailLanguage) == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        RefreshLanguageBindings(_recommended);
        ApplyRemainingStageLocalization();
    }

    /// <summary>
    /// Walks the visual tree depth first and pushes each TextBlock Text binding to its target
    /// again, so converter-driven labels pick up the new language.
    /// </summary>
    private static void RefreshLanguageBindings(DependencyObject root)
    {
        if (root is TextBlock text) text.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++) RefreshLanguageBindings(VisualTreeHelper.GetChild(root, index));
    }

    /// <summary>
    /// Reloads procurement for the current state. Each call supersedes earlier ones through the
    /// generation counter and a fresh cancellation token.
    /// </summary>
    private async Task RefreshProcurementAsync()
    {
        if (_scopeTab is null) return;
        // Any later refresh increments this counter, so an earlier call resuming after an await
        // sees the mismatch and returns without applying anything.
        long generation = ++_procurementRefreshGeneration;
        _recommendationEpoch++;
        _recommendationRequest++;
        // Pending RFQ preparation and recommendation work is cancelled, and pending mail edits are
        // flushed, before state is replaced.
        _rfqPreparationCancellation?.Cancel();
        FlushMailOnLeave();
        _recommendationCancellation?.Cancel();
        _recommendationCancellation?.Dispose();
        _recommendationCancellation = new CancellationTokenSource();
        var token = _recommendationCancellation.Token;
        var state = _viewModel.State;
        var project = state.ProjectId;
        // Switching projects drops all per-project mail and batch state, and selects the new
        // project's currency for its RFQs, before anything from the new project is loaded.
        if (_workspaceProject != project)
        {
            _mailIdle.Stop(); _editingDraft = null; _bodyDirty = false; _mailDirty = false; _activeBatch = null; _prepared = null; _lastRemoval = null;
            _workspaceProject = project;
            CurrencySelector.SelectedItem = CurrencySelector.Items.OfType<ComboBoxItem>().FirstOrDefault(option => (string)option.Content == _viewModel.ProjectCurrency);
        }
        // The working context is loaded before _loadingProcurement is raised.
        LoadWorkingContext(state);
        _loadingProcurement = true;
        try
        {
            // The registry is loaded at most once per project. A failed staleness check leaves the
            // project unmarked, so a later refresh tries again.
            if (_registryLoadedProject is not Guid loaded || loaded != project)
            {
                var registry = await _registry.LoadAsync(token);
                // The result is dropped if the call was cancelled, superseded by a newer refresh,
                // or the state object was replaced while awaiting.
                if (token.IsCancellationRequested || generation != _procurementRefreshGeneration || !ReferenceEquals(state, _viewModel.State)) return;
                ProcurementRegistryStore.MergeInto(state, registry);
                _registryLoadedProject = project;
            }
            string suggested = state.Procurement.Market;
            // When no market is stored, one is suggested from the profile country and pricing
            // currency, and it is written back into state.
            if (suggested.Length == 0) suggested = ProcurementMarkets.Suggest(state.QsProfile.Country, state.PricingCurrency);
            _market.SelectedValue = suggested; state.Procurement.Market = suggested;
            _emailLanguage.SelectedItem = state.Procurement.EmailLanguage;
            _disciplineFilter.SelectedItem = state.Procurement.DisciplineFilter?.ToString() ?? "All disciplines";
            var resolution = new QuotationCenterHandoffService().Resolve(state);
            ObserveRfqSources();
            var liveItems = resolution.Items.ToArray();
            // This fingerprint of the sources is taken before the build and compared again
            // afterwards. If the sources changed meanwhile, the built scopes are discarded.
            var sourceKey = RfqWorkspaceContext.Fingerprint(state, liveItems.Select(i => i.Id), Array.Empty<string>());
            // The background build works on cloned items rather than the live ones.
            var items = RfqClone(liveItems);
            var profile = state.QsProfile;
            var hidden = SourcePartitionRegistry.HiddenIds(state);
            // Every reconciliation rejection is recorded in the procurement audit log, with the
            // item id, discipline and reason.
            foreach (var rejection in resolution.Rejections) state.Procurement.Audit.Add(new QuotationAuditEntry { Action = "QUOTATION_SCOPE_RECONCILIATION_REJECTED", Details = $"CanonicalItemId={rejection.CanonicalItemId}; Discipline={rejection.Discipline}; Reason={rejection.Reason}" });
            // When a BOQ item has several overrides, only the most recently updated one is used.
            var rfqOverrides = state.Procurement.RfqFamilyOverrides.GroupBy(o => o.BoqItemId).ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.UpdatedAtUtc).First().FamilyId);
            var itemOverrides = state.Procurement.RfqItemOverrides.GroupBy(o => o.BoqItemId).ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.UpdatedAtUtc).First());
            // Scopes are built on the thread pool with the same token, so a newer refresh can
            // cancel the build.
            var scopes = await Task.Run(() => new SelectedItemProcurementEngine(null).Build(items, token, profile, rfqOverrides, itemOverrides, hidden), token);
            if (token.IsCancellationRequested || generation != _procurementRefreshGeneration || !ReferenceEquals(state, _viewModel.State)) return;
            if (sourceKey != RfqWorkspaceContext.Fingerprint(state, liveItems.Select(i => i.Id), Array.Empty<string>())) return;
            _scopes = scopes;
            // Each filter lists an "All" entry first, followed by distinct values, and is reset to
            // that first entry.
            _packageFilter.ItemsSource = new[] { "All packages" }.Concat(_scopes.Select(s => s.Package).Distinct()).ToArray(); _packageFilter.SelectedIndex = 0;
            _familyFilter.ItemsSource = new[] { "All families" }.Concat(_scopes.Select(s => s.Name).Distinct()).ToArray(); _familyFilter.SelectedIndex = 0;
            RfqEmailTemplateDefaults.Ensure(state.Procurement.EmailTemplates);
            _templateSelect.ItemsSource = state.Procurement.EmailTemplates.Where(t => !t.IsDeleted).ToArray();
        }
        catch (OperationCanceledException) { return; }
        finally { if (generation == _procurementRefreshGeneration) _loadingProcurement = false; }
        // After a successful load, sources are observed again, rows are filtered, labels are
        // relocalized and recommendations are refreshed.
        ObserveRfqSources();
        FilterScopeRows(false);
        foreach (var update in _localizers) update();
        await RefreshRecommendationsAsync();
    }
}
