/*
 * Builds the quotation center's controls and working state, loads the RFQ, quotation and vendor
 * data from the view model, and handles manual RFQ grouping and scope removal. The constructor
 * creates every backing field first. It then checks the commercial feature and builds the markup
 * and workspaces, and finally runs one full refresh. RefreshAll rebuilds the grids and metrics
 * from the shared view-model state. It keeps the user's selections by Id and starts a procurement
 * refresh once its reentrancy flag is cleared. The grouping methods write per-item overrides into
 * the procurement state and end in SaveRfqOverridesAndRefreshAsync, which persists the state and
 * refreshes the procurement view.
 */
#pragma warning disable IDE1006 // Procurement markup uses stable PascalCase element names.

using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Import;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Organization;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using System.Windows.Threading;
using RenriRio.Infrastructure;
using System.Windows.Documents;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
        public QuotationCenterControl(MainViewModel viewModel, LocalizationService localization, IUserInteraction interaction, QuotationTemplateExporter exporter, SupplierQuotationWorkbookImporter importer)
        {
            // Every backing field is created here, so all of them are non-null before
            // InitializeComponent and the workspace initializers below run.
            _sessionVendors = new List<VendorRecord>();
            _sessionCapabilities = new List<VendorCapability>();
            _rfqPreparationKey = "";
            // Each metric array starts with four fresh TextBlocks.
            _quotationMetrics = new TextBlock[] { new TextBlock(), new TextBlock(), new TextBlock(), new TextBlock() };
            _comparisonMetrics = new TextBlock[] { new TextBlock(), new TextBlock(), new TextBlock(), new TextBlock() };
            _quotationCount = new TextBlock();
            _comparisonSelection = new TextBlock();
            _comparisonMatrix = new DataGrid();
            _observedComparisonLines = new HashSet<ComparisonLineView>();
            _recipientReview = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            _recipientReviewActions = new WrapPanel { Visibility = Visibility.Collapsed };
            _vendorNotice = new TextBlock { FontSize = 9, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(85, 110, 137)), VerticalAlignment = VerticalAlignment.Center };
            _technicalDocuments = new RfqTechnicalDocuments();
            _connectEmailLabel = new TextBlock();
            _mailConnectionFailure = "";
            _workspaceExpandButtons = new List<(Button, TextBlock, EngineeringIcon)>();
            _focusTabHosts = new Dictionary<TabItem, Grid>();
            _liveRfqSources = new HashSet<BoqItem>();
            // The live-RFQ timer fires every 80 ms at DataBind priority, and the mail timer every
            // 650 ms at Background priority; neither is started here.
            _liveRfqIdle = new DispatcherTimer(DispatcherPriority.DataBind) { Interval = TimeSpan.FromMilliseconds(80) };
            _liveSheetRows = new ObservableCollection<LiveSheetRow>();
            _mailIdle = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(650) };
            // The mail store, the Microsoft email provider and the registry each call
            // AppStorageOptions.CreateDefault() on their own and are rooted at its RootFolder.
            _mailStore = new RfqMailAutosaveStore(AppStorageOptions.CreateDefault().RootFolder);
            _journalContexts = new HashSet<Guid>();
            // Starting from a completed task means anything that awaits the pending mail save
            // before the first save finishes immediately.
            _mailSaveTask = Task.CompletedTask;
            _mailSendOutcome = "";
            _mailBatchReference = new TextBlock();
            _mailBatchDetails = new TextBlock();
            _mailSupplierCount = new TextBlock();
            _mailConnectionSummary = new TextBlock();
            _mailItemCount = new TextBlock();
            _mailPackageCount = new TextBlock();
            _mailAttachmentCount = new TextBlock();
            _professionalTemplateSelect = new MailTemplateComboBox();
            _recentRecipients = Array.Empty<RfqRecipientHistoryEntry>();
            _recipientHistoryScope = "";
            _closeRecipientSuggestions = new List<Action>();
            _refreshRecipientSuggestions = new List<Action>();
            _quotationNavigation = new List<Button>();
            _selectedItemMetrics = new TextBlock[] { new TextBlock(), new TextBlock(), new TextBlock(), new TextBlock() };
            _selectionCaption = new TextBlock();
            _emptyScopeTitle = new TextBlock();
            _emptyScopeDetail = new TextBlock();
            _selectVisibleItems = new CheckBox();
            _headerSelectVisible = new CheckBox();
            _remainingStages = new List<StageSurface>();
            _stageMetricCards = new List<(Border, UniformGrid)>();
            _vendorMetrics = new TextBlock[] { new TextBlock(), new TextBlock(), new TextBlock(), new TextBlock() };
            _vendorSelectionCaption = new TextBlock();
            _procurementColumns = new Grid();
            _scopeGrid = new DataGrid();
            _recommended = new ListBox { SelectionMode = SelectionMode.Multiple };
            _market = new ComboBox();
            _familyFilter = new ComboBox();
            _packageFilter = new ComboBox();
            _disciplineFilter = new ComboBox();
            _emailSelect = new ComboBox();
            _emailLanguage = new ComboBox();
            _templateSelect = new ComboBox();
            _scopeSearch = new TextBox();
            _subject = new TextBox();
            _recipient = new TextBox();
            _cc = new TextBox();
            _bcc = new TextBox();
            _body = new RfqRichBodyEditor();
            _scopeSummary = new TextBlock();
            _vendorSummary = new TextBlock();
            _status = new TextBlock();
            _familySummary = new TextBlock();
            _packageStatus = new TextBlock();
            _emailAccountStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 3, 2, 5), FontSize = 10 };
            _attachmentSummary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 2), FontWeight = FontWeights.SemiBold };
            _attachmentState = new TextBlock { FontSize = 10, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _emailActionStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 5, 2, 4), FontSize = 10 };
            _microsoftEmail = new MicrosoftEmailProvider(AppStorageOptions.CreateDefault().RootFolder, null);
            _vendorHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 5, 4, 6), Foreground = new SolidColorBrush(Color.FromRgb(76, 107, 144)) };
            _attachments = new ListBox { MaxHeight = 75 };
            _workflow = new List<QuotationWorkflowButton>();
            _localizers = new List<Action>();
            _procurementPanels = new List<Border>();
            _scopes = Array.Empty<ProcurementScope>();
            _registry = new ProcurementRegistryStore(AppStorageOptions.CreateDefault().RootFolder);
            _procurementRefreshKey = "";
            // Recommendations are capped at 100 until something changes this value.
            _recommendationLimit = 100;
            _preparedSelectionKey = "";
            _scopeBuilder = new RfqScopeBuilder();
            _rateApplication = new QuotationRateApplicationService();
            _comparison = new ObservableCollection<ComparisonLineView>();
            // Any exception from this check stops construction before the dependencies are stored
            // or any markup is built.
            viewModel.RequireCommercialFeature(CommercialAccess.CommercialFeature.RfqMailCenter);
            _viewModel = viewModel;
            _localization = localization;
            _interaction = interaction;
            _exporter = exporter;
            _importer = importer;
            // The named markup elements used below, such as ComparisonGrid and DueDatePicker,
            // exist only after InitializeComponent.
            InitializeComponent();
            InitializeProcurementWorkspace();
            InitializeLiveRfq();
            ComparisonGrid.ItemsSource = _comparison;
            RfqStatusSelector.ItemsSource = Enum.GetValues<RfqStatus>();
            QuotationStatusSelector.ItemsSource = Enum.GetValues<SupplierQuotationStatus>();
            // The due date defaults to ten days from today; a control opened on the 1st proposes
            // the 11th.
            DueDatePicker.SelectedDate = DateTime.Today.AddDays(10);
            // The handler goes through Dispatcher.Invoke, so ApplyLocalization always runs on the
            // control's UI thread, and the raising thread waits for it to finish.
            _localization.LanguageChanged += (_, _) => Dispatcher.Invoke(ApplyLocalization);
            RefreshAll();
            ApplyLocalization();
        }

        public void RefreshAll()
        {
            // A call made while a refresh is under way returns at once instead of rebuilding the
            // grids again.
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                // Selections are taken before the ItemsSource assignments below replace the grids'
                // items, and restored afterwards by Id.
                var selectedRfq = RfqsGrid.SelectedItem as RfqRecord;
                var selectedQuote = QuotationsGrid.SelectedItem as SupplierQuotationRecord;
                var selectedVendor = VendorsGrid.SelectedItem as VendorRecord;
                var state = _viewModel.State;
                // Newest RFQs come first, and for equal creation times the higher revision comes
                // first.
                var rfqs = state.Rfqs.OrderByDescending(item => item.CreatedAtUtc).ThenByDescending(item => item.Revision).ToArray();
                RfqsGrid.ItemsSource = rfqs;
                QuotationsGrid.ItemsSource = state.SupplierQuotations.OrderByDescending(item => item.ImportedAtUtc).ToArray();
                ComparisonRfqSelector.ItemsSource = state.Rfqs.OrderByDescending(item => item.CreatedAtUtc).ToArray();
                ApplyVendorFilter();
                RfqMetric.Text = state.Rfqs.Count.ToString("N0");
                // An RFQ counts as sent if it has at least one export or its status is Sent or
                // Responded, so a Draft RFQ with one export is counted.
                SentMetric.Text = state.Rfqs.Count(item => item.Exports.Count > 0 || item.Status is RfqStatus.Sent or RfqStatus.Responded).ToString("N0");
                QuoteMetric.Text = state.SupplierQuotations.Count.ToString("N0");
                VendorMetric.Text = state.Vendors.Count(item => item.IsActive).ToString("N0");
                // Items are counted across all RFQs, so the same review flag on two RFQs adds two.
                ReviewMetric.Text = state.Rfqs.SelectMany(item => item.Items).Count(item => item.RequiresReview).ToString("N0");
                HistoryGrid.ItemsSource = BuildHistory(state);
                // If the previously selected RFQ no longer exists, FirstOrDefault clears the
                // selection; with no prior selection, the newest RFQ is selected.
                if (selectedRfq != null) RfqsGrid.SelectedItem = state.Rfqs.FirstOrDefault(item => item.Id == selectedRfq.Id);
                else if (rfqs.Length != 0) RfqsGrid.SelectedItem = rfqs[0];
                if (selectedQuote != null) QuotationsGrid.SelectedItem = state.SupplierQuotations.FirstOrDefault(item => item.Id == selectedQuote.Id);
                if (selectedVendor != null) VendorsGrid.SelectedItem = state.Vendors.FirstOrDefault(item => item.Id == selectedVendor.Id);
                // The review panel and comparison are rebuilt only after the selections are
                // restored, so both use the current RFQ.
                UpdateRfqReview();
                BuildComparison();
            }
            finally
            {
                // The flag is cleared in finally, so an exception during the rebuild does not
                // block later refreshes.
                _refreshing = false;
            }
            // The procurement refresh starts after the guard is released and is not awaited, so
            // RefreshAll returns before it completes.
            RefreshProcurementSafelyAsync();
        }

        private async Task RenameManualGroupAsync(QuotationScopeRow row)
        {
            // Every line in every scope that shares the row's compatibility key is renamed, not
            // only the clicked row.
            var affected = _scopes.SelectMany(s => s.Lines).Where(l => l.CompatibilityKey == row.Line.CompatibilityKey).ToArray();
            // The override for the clicked row's item supplies both the current group name and any
            // existing custom group key.
            var first = _viewModel.State.Procurement.RfqItemOverrides.FirstOrDefault(o => o.BoqItemId == row.Line.BoqItemId);
            // The form offers the existing override name, or else the family name, and returns its
            // values under the key "Name".
            var values = ShowProcurementForm(Lq("Rename RFQ group", "إعادة تسمية مجموعة طلب السعر"), [("Name", "Group name", "اسم المجموعة", first?.GroupName ?? row.Line.FamilyName)], false);
            // A cancelled form or a blank name leaves every override unchanged.
            if (values == null || string.IsNullOrWhiteSpace(values["Name"])) return;
            var key = first?.CustomGroupKey;
            // An existing custom key is kept, so renaming does not split the group; otherwise a
            // new key of 32 hex digits is generated.
            if (string.IsNullOrWhiteSpace(key)) key = Guid.NewGuid().ToString("N");
            foreach (var line in affected)
            {
                var itemOverride = ItemOverride(line.BoqItemId);
                itemOverride.CustomGroupKey = key;
                itemOverride.GroupName = values["Name"].Trim();
                itemOverride.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
            await SaveRfqOverridesAndRefreshAsync();
        }

        private async Task MergeCompatibleGroupsAsync(IReadOnlyList<QuotationScopeRow> rows)
        {
            // Fewer than two rows raises an InvalidOperationException, which carries the message
            // shown to the user.
            if (rows.Count < 2) throw new InvalidOperationException("Select items from at least two compatible RFQ groups.");
            // Each row is checked only against the first. Compatibility is a set of equality
            // tests, so this still proves every pair compatible.
            if (rows.Skip(1).Any(r => !CompatibleForManualMerge(rows[0].Line, r.Line))) throw new InvalidOperationException("Only technically compatible items can be merged. Material, rating, voltage, unit and scope barriers remain active.");
            await SetManualGroupAsync(rows, true);
        }

        private async Task MoveToManualGroupAsync(IReadOnlyList<QuotationScopeRow> rows, ProcurementScope target)
        {
            // Each moved row must be compatible with the target's first line, which serves as the
            // whole target's reference.
            if (rows.Any(r => !CompatibleForManualMerge(r.Line, target.Lines[0]))) throw new InvalidOperationException("The selected target is not technically compatible.");
            var key = _viewModel.State.Procurement.RfqItemOverrides.FirstOrDefault(o => o.BoqItemId == target.Lines[0].BoqItemId)?.CustomGroupKey;
            if (string.IsNullOrWhiteSpace(key)) key = Guid.NewGuid().ToString("N");
            // Distinct ensures that an item already in the target is updated once. Target and
            // moved items all receive the target's key and name.
            foreach (var id in target.Lines.Select(l => l.BoqItemId).Concat(rows.Select(r => r.Line.BoqItemId)).Distinct())
            {
                var itemOverride = ItemOverride(id);
                itemOverride.CustomGroupKey = key;
                itemOverride.GroupName = target.Name;
                itemOverride.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
            await SaveRfqOverridesAndRefreshAsync();
        }

        private static bool CompatibleForManualMerge(ProcurementLine left, ProcurementLine right)
        {
            // The signature joins the remaining attributes in their stored order. For example, two
            // lines that differ only in size.mm match, but the same attributes listed in a
            // different order do not.
            string Signature(ProcurementLine line) => string.Join(";", line.Attributes
                .Where(a => a.Key is not ("size.mm" or "size.in" or "width.mm" or "height.mm" or "location"))
                .Select(a => a.Key + "=" + a.Value));
            // Discipline and family must match exactly, while unit and supply scope ignore case,
            // so "m" and "M" are compatible.
            return left.Discipline == right.Discipline && left.FamilyId == right.FamilyId
                && left.Unit.Equals(right.Unit, StringComparison.OrdinalIgnoreCase)
                && left.SupplyScope.Equals(right.SupplyScope, StringComparison.OrdinalIgnoreCase)
                && Signature(left) == Signature(right);
        }

        private async Task SaveRfqOverridesAndRefreshAsync()
        {
            // The state is saved before the cached keys are cleared, so the refresh below works
            // from the persisted overrides.
            await _viewModel.SaveStateAsync();
            // Both keys are reset to the empty string they start with in the constructor.
            _procurementRefreshKey = "";
            _preparedSelectionKey = "";
            await RefreshProcurementAsync();
        }

        private async Task RemoveScopeAsync()
        {
            // Selected rows take priority. With no selection, every included row in the grid is
            // removed.
            var ids = _scopeGrid.SelectedItems.OfType<QuotationScopeRow>().Select(r => r.Line.BoqItemId).ToArray();
            if (ids.Length == 0) ids = _scopeGrid.Items.OfType<QuotationScopeRow>().Where(r => r.Included).Select(r => r.Line.BoqItemId).ToArray();
            // The prompt shows the item count, and declining or having zero items returns without
            // changes.
            if (ids.Length == 0 || !_interaction.Confirm(Lq($"Remove {ids.Length} items from RFQ scope? Original BOQ items and quantities remain unchanged.", $"إزالة {ids.Length} بند من نطاق الطلب فقط؟ البنود والكميات الأصلية محفوظة."), "Remove RFQ scope")) return;
            // The result of the removal is kept in _lastRemoval after
            // ProcurementActions.RemoveScope updates the state.
            _lastRemoval = ProcurementActions.RemoveScope(_viewModel.State, ids);
            // Removal is persisted first, and the procurement view is refreshed only after the
            // save completes.
            await _viewModel.SaveStateAsync();
            await RefreshProcurementAsync();
        }
}
