/*
 * These are the helper objects that QuotationCenterControl hands to its event handlers and
 * lambdas. Each one keeps the owning control and the controls or data a handler needs, so the
 * handler can run later against that same state. ExpandTemplate fills RFQ email placeholders from
 * the active or prepared batch, the draft recipient and the engineer identity. Other helpers wire
 * the scope grid and its menus, and run the undo-send countdown window, which completes a
 * TaskCompletionSource when time runs out. A sent-RFQs window lists the connected account's
 * records and offers recall through Outlook. The helpers read and write the owner's private fields
 * and WPF controls directly, so they run on the control's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Services;
namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    private sealed partial class aes
    {
        /// <summary>
        /// Uses _activeBatch as the batch, or _prepared's batch when there is none. Takes RFQs from
        /// the view model state when a batch is active, or otherwise from _prepared. It then builds
        /// the placeholder map and passes it to SelectedItemsRFQEmailComposer in the project's
        /// email language. With html set, every value is HTML-encoded, so a name such as "A &amp;
        /// B" is inserted as "A &amp;amp; B".
        /// </summary>
        internal string ExpandTemplate(string value, bool html = false)
        {
            var rfqBatch = this.jzm._activeBatch;
            if ((object)rfqBatch == null)
            {
                rfqBatch = this.jzm._prepared?.Batch;
            }

            RenriRio.Core.Procurement.RfqBatch interfaceArray0 = rfqBatch;
            IReadOnlyList<RenriRio.Core.Domain.RfqRecord>? interfaceArray;
            // The RFQ source follows _activeBatch alone, so a prepared batch is paired with its
            // own prepared RFQ list and not with the state's list.
            if ((object)this.jzm._activeBatch != null)
            {
                interfaceArray = this.jzm._viewModel.State.Rfqs;
            }
            else
            {
                interfaceArray = this.jzm._prepared?.Rfqs;
            }

            RenriRio.Core.Domain.RfqRecord? interfaceArray1;
            if (interfaceArray == null)
            {
                interfaceArray1 = null;
            }
            else
            {
                // Matching: when draft.RfqIds has entries, the first record whose Id is in that
                // set wins; otherwise the record whose Id equals draft.RfqId. For example, RfqIds
                // {B, C} over records [A, B, C] gives B. An empty or missing list leaves the
                // record null.
                interfaceArray1 = System.Linq.Enumerable.FirstOrDefault(interfaceArray, (RenriRio.Core.Domain.RfqRecord r) => this.draft.RfqIds.Count > 0 ? this.draft.RfqIds.Contains(r.Id) : this.draft.RfqId == r.Id);
            }

            RenriRio.Core.Domain.RfqRecord? interfaceArray2 = interfaceArray1;
            var engineerIdentity = this.jzm._viewModel.CurrentEngineerIdentity;
            var dictionary0 = new Dictionary<string, string>()
            {
                { "SupplierName", this.draft.Recipient.VendorName },
                { "ContactName", this.draft.Recipient.ContactName },
                { "ProjectName", this.jzm._viewModel.State.ProjectName },
            };
            var dictionary = dictionary0;
            // The reference prefers the batch's, then the matched RFQ's, then an empty string.
            // Deadline and package also fall back to an empty string when their source is null.
            dictionary.Add("RFQReference", interfaceArray0?.Reference ?? interfaceArray2?.Reference ?? "");
            dictionary.Add("Package", interfaceArray2?.Package ?? "");
            dictionary.Add("SubmissionDeadline", interfaceArray0?.SubmissionDeadline ?? "");
            dictionary.Add("EngineerName", engineerIdentity.FullName);
            dictionary.Add("JobTitle", engineerIdentity.JobTitle);
            dictionary.Add("CompanyName", engineerIdentity.CompanyName);
            dictionary.Add("Phone", engineerIdentity.CompanyPhone);
            dictionary.Add("Email", engineerIdentity.Email);
            Dictionary<string, string> dictionary1 = dictionary;
            if (html)
            {
                // ToDictionary builds a new map, so the unencoded dictionary is left as it was.
                dictionary1 = System.Linq.Enumerable.ToDictionary(dictionary1, (System.Collections.Generic.KeyValuePair<string, string> pair) => pair.Key, (System.Collections.Generic.KeyValuePair<string, string> pair) => WebUtility.HtmlEncode(pair.Value));
            }

            value = SelectedItemsRFQEmailComposer.ExpandTemplate(value, dictionary1, this.jzm._viewModel.State.Procurement.EmailLanguage);
            // "[Project]" is replaced after the composer runs, with ordinal and so case-sensitive
            // matching, and is encoded the same way as the other values when html is set.
            return value.Replace("[Project]", html ? WebUtility.HtmlEncode(this.jzm._viewModel.State.ProjectName) : this.jzm._viewModel.State.ProjectName, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Keeps one TextBlock together with its English and Arabic strings, so Refresh can reapply the
    /// text and layout for the owner's current language. All fields must be set before Refresh is
    /// called.
    /// </summary>
    private sealed class LocalizedTextRefresher
    {
        public System.Windows.Controls.TextBlock text;

        public QuotationCenterControl owner;

        public string? en;

        public string? ar;

        // Constructors
        public LocalizedTextRefresher()
        {
        }

        internal void Refresh()
        {
            this.text.Text = this.owner.Lq(this.en, this.ar);
            // When the owner's Ar is true, the text flows right to left and aligns right;
            // otherwise left to right and left.
            this.text.FlowDirection = this.owner.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            this.text.TextAlignment = this.owner.Ar ? TextAlignment.Right : TextAlignment.Left;
        }
    }

    /// <summary>
    /// Both predicates compare only the single draft.RfqId and ignore draft.RfqIds, unlike the
    /// matching rule in ExpandTemplate.
    /// </summary>
    private sealed class DraftRfqMatch
    {
        public RenriRio.Core.Procurement.RfqEmailDraft draft;

        // Constructors
        public DraftRfqMatch()
        {
        }

        internal bool IsDraftRfq(RenriRio.Core.Domain.RfqRecord r)
        {
            return r.Id == this.draft.RfqId;
        }

        internal bool IsDraftRfqForPreview(RenriRio.Core.Domain.RfqRecord r)
        {
            return r.Id == this.draft.RfqId;
        }
    }

    /// <summary>
    /// Holds the owner, the "more" button, the search placeholder and a cached row delegate. The
    /// scope grid's button, search, filter and selection handlers can then run as instance methods
    /// over one shared set of references.
    /// </summary>
    private sealed class ScopeGridSetup
    {
        public QuotationCenterControl owner;

        public System.Windows.Controls.Button more;

        public TextBlock placeholder;

        public SelectionChangedEventHandler selectionChangedHandler;

        public Func<int, object>? rowAtIndex;

        // Constructors
        public ScopeGridSetup()
        {
        }

        internal Task SaveDraft()
        {
            return this.owner.SaveDraftAsync(true);
        }

        internal void StartFullAutomation()
        {
            // Checking CanExecute first keeps the command from running while it is disabled.
            if (this.owner._viewModel.StartFullAutomationCommand.CanExecute(null))
            {
                this.owner._viewModel.StartFullAutomationCommand.Execute(null);
            }
        }

        internal void ShowMoreMenu()
        {
            this.owner.ShowSelectedItemsMenu(this.more);
        }

        internal void OnScopeFilterChanged(object? a, SelectionChangedEventArgs b)
        {
            // Filter changes raised while _loadingProcurement is set are ignored, so loading the
            // saved filter state does not refilter the rows part way through.
            if (!this.owner._loadingProcurement)
            {
                this.owner.FilterScopeRows(true);
            }
        }

        internal void OnScopeSearchChanged(object? a, TextChangedEventArgs b)
        {
            // The placeholder shows only while the search box is empty. Rows are refiltered on
            // every text change, with no loading check.
            this.placeholder.Visibility = this.owner._scopeSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            this.owner.FilterScopeRows(true);
        }

        /// <summary>
        /// Adds a read-only text column bound to path, with an optional StringFormat (null means
        /// none). Its cell style extends QcItemsCellText and binds FlowDirection through
        /// QuotationTextDirection. Unit and Quantity cells are centred, and Quantity is also
        /// semibold.
        /// </summary>
        internal void AddTextColumn(string title, string path, double width, string? format = null)
        {
            var style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock), this.owner.QStyle("QcItemsCellText"));
            style.Setters.Add(new Setter(System.Windows.FrameworkElement.FlowDirectionProperty, new Binding(path) { Converter = RenriRio.Wpf.Controls.QuotationTextDirection.Instance }));
            if (path == "Line.Unit" || path == "Line.Quantity")
            {
                style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Center));
            }

            if (path == "Line.Quantity")
            {
                style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.FontWeightProperty, FontWeights.SemiBold));
            }

            System.Collections.ObjectModel.ObservableCollection<DataGridColumn> interfaceArray = this.owner._scopeGrid.Columns;
            var dataGridTextColumn = new System.Windows.Controls.DataGridTextColumn { Header = title };
            dataGridTextColumn.Binding = new Binding(path) { StringFormat = format };
            dataGridTextColumn.Width = width;
            dataGridTextColumn.IsReadOnly = true;
            dataGridTextColumn.ElementStyle = style;
            interfaceArray.Add(dataGridTextColumn);
        }

        internal void OnRfqFamilyClick(object sender, RoutedEventArgs a)
        {
            if (sender is System.Windows.Controls.Button button)
            {
                if (button.DataContext is QuotationScopeRow row)
                {
                    // The menu opens only when RequestRfqMailCenter returns true. The clicked row
                    // is selected first, so ShowRfqFamilyMenu works on that row.
                    if (this.owner.RequestRfqMailCenter())
                    {
                        this.owner._scopeGrid.SelectedItem = row;
                        this.owner.ShowRfqFamilyMenu();
                    }
                }
            }
        }

        internal Task SetRowsIncludedAsync(object source, int[] indexes, bool included)
        {
            // The depth counter is raised for the whole loop and lowered in finally, even if a
            // setter throws. CommitScopeSelection and UpdateSelectedItemsPresentation then run
            // once for the batch instead of once per row.
            this.owner._scopeSelectionDepth += 1;
            try
            {
                // Indexes are mapped to grid items through a cached RowAt delegate, and items that
                // are not QuotationScopeRow are skipped. For example, indexes [0, 2] with included
                // false exclude rows 0 and 2. An out-of-range index throws from Items[i] before
                // the commit runs.
                foreach (QuotationScopeRow item in System.Linq.Enumerable.OfType<QuotationScopeRow>(System.Linq.Enumerable.Select(indexes, this.rowAtIndex ??= new System.Func<int, object>(RowAt))))
                {
                    item.Included = included;
                }
            }
            finally
            {
                this.owner._scopeSelectionDepth -= 1;
            }
            this.owner.CommitScopeSelection();
            this.owner.UpdateSelectedItemsPresentation();
            // All the work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        internal object RowAt(int i)
        {
            return this.owner._scopeGrid.Items[i];
        }

        internal void ShowError(Exception error)
        {
            this.owner._status.Text = error.Message;
        }

        internal void OnScopeSelectionChanged(object? a, SelectionChangedEventArgs b)
        {
            this.owner.UpdateSelectedItemsPresentation();
        }

        internal async Task UndoRemovalAsync()
        {
            // The removal is cleared after it is restored, so a second undo does nothing. The
            // state is saved before the view is refreshed from it.
            if (this.owner._lastRemoval != null)
            {
                ProcurementActions.RestoreScope(this.owner._viewModel.State, this.owner._lastRemoval);
                this.owner._lastRemoval = null;
                await this.owner._viewModel.SaveStateAsync();
                await this.owner.RefreshProcurementAsync();
            }
        }

        internal void ActivateStageTwo()
        {
            this.owner.ActivateStage(2);
        }
    }

    /// <summary>
    /// Fills an ActionContextMenu. Each item's header is localized once, when the item is created,
    /// and clicking it runs the given action.
    /// </summary>
    private sealed class ScopeMenuBuilder
    {
        public QuotationCenterControl owner;

        public ActionContextMenu menu;

        // Constructors
        public ScopeMenuBuilder()
        {
        }

        internal void AddItem(string en, string ar, Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = this.owner.Lq(en, ar) };
            item.Click += (_, _) => action();
            this.menu.Items.Add(item);
        }

        internal void ExcludeVisibleRows()
        {
            this.owner.SetVisibleScopeInclusion(false);
        }

        internal void OpenExportFolder()
        {
            // The owner's click handlers are called directly, with the owner as sender and a fresh
            // RoutedEventArgs.
            this.owner.OpenRfqExportFolder_Click(this.owner, new RoutedEventArgs());
        }

        internal void ImportQuotation()
        {
            this.owner.ImportQuotation_Click(this.owner, new RoutedEventArgs());
        }

        internal void ShowRfqsTab()
        {
            this.owner.CenterTabs.SelectedItem = this.owner.RfqsTab;
        }

        internal void ShowVendorsTab()
        {
            this.owner.CenterTabs.SelectedItem = this.owner.VendorsTab;
        }

        internal void ShowHistoryTab()
        {
            this.owner.CenterTabs.SelectedItem = this.owner.HistoryTab;
        }

        internal void ActivateStageOne()
        {
            this.owner.ActivateStage(1);
        }
    }

    /// <summary>
    /// Adapts a plain Action to a RoutedEventHandler-shaped method; the action field must be set
    /// before a click.
    /// </summary>
    private sealed class ClickAction
    {
        public Action action;

        // Constructors
        public ClickAction()
        {
        }

        internal void OnClick(object? a, RoutedEventArgs b)
        {
            this.action();
        }
    }

    /// <summary>
    /// State for the undo-send countdown window. The tick handler and the close paths share the
    /// timer, stopwatch, window and the TaskCompletionSource that signals the send may proceed.
    /// </summary>
    private sealed class UndoSendNotice
    {
        public int seconds;

        public Stopwatch clock;

        public Window notice;

        public QuotationCenterControl owner;

        public System.Windows.Controls.TextBlock label;

        public Button undo;

        public CancellationTokenRegistration registration;

        public System.Windows.Threading.DispatcherTimer tick;

        public TaskCompletionSource<bool> done;

        public CancellationToken token;

        public RenriRio.Core.Domain.ProjectState project;

        public RenriRio.Core.Procurement.RfqBatch batch;

        public Action? closeIfVisible;

        // Constructors
        public UndoSendNotice()
        {
        }

        internal void UpdateCountdown(object? s, EventArgs e)
        {
            // The remaining seconds are rounded up and never go below zero. For example, with
            // seconds 10 and 3.2 s elapsed, Ceiling(6.8) shows 7.
            var num2 = Math.Max(0, (int)Math.Ceiling(this.seconds - this.clock.Elapsed.TotalSeconds));
            this.notice.FlowDirection = this.owner._localization.FlowDirection;
            this.notice.Title = this.owner.Lq("RFQ email", "بريد طلب الأسعار");
            this.label.Text = this.owner.Lq($"Sending your email in {num2} seconds…", $"سيتم إرسال البريد خلال {num2} ثانية...");
            this.undo.Content = this.owner.Lq("Undo Send", "إلغاء الإرسال");
        }

        internal void Close()
        {
            this.notice.Close();
        }

        internal void OnUndoClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        internal void OnOwnerVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (!this.owner.IsVisible)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Closing is queued on the owner's dispatcher instead of run inline. The delegate is
        /// created once and reused.
        /// </summary>
        internal void CloseLater()
        {
            this.owner.Dispatcher.BeginInvoke(this.closeIfVisible ??= new Action(CloseIfVisible));
        }

        internal void CloseIfVisible()
        {
            if (this.notice.IsVisible)
            {
                this.Close();
            }
        }

        internal void OnUnloaded(object? a, RoutedEventArgs b)
        {
            this.Close();
        }

        internal void OnTick(object? a, EventArgs b)
        {
            // The notice closes without confirming when the token is cancelled, or when the
            // owner's project state or active batch is no longer the object captured at start.
            // That keeps a countdown from completing for a project or batch that has been
            // replaced.
            if (this.token.IsCancellationRequested || (object)this.project != this.owner._viewModel.State || (object)this.batch != this.owner._activeBatch)
            {
                this.Close();
            }
            else if (this.clock.Elapsed < TimeSpan.FromSeconds(this.seconds))
            {
                this.UpdateCountdown(null, EventArgs.Empty);
            }
            else
            {
                // The timer is stopped and Undo disabled before the result is set, so no later
                // tick or click acts on a send that has already been released. TrySetResult does
                // not throw if the source is already complete.
                this.tick.Stop();
                this.undo.IsEnabled = false;
                this.owner._status.Text = this.owner.Lq("Submitting to Microsoft…", "جارٍ إرسال الرسالة إلى Microsoft…");
                this.done.TrySetResult(true);
                this.notice.Close();
            }
        }
    }

    private sealed partial class aff
    {
        public System.Windows.Controls.ListBox rows;

        public RenriRio.Core.Procurement.EmailAccountConnection? connected;

        public System.Windows.Controls.Button action;

        public QuotationCenterControl owner;

        public bool busy;

        public TextBlock hint;

        public bool missing;

        public Window window;

        public StackPanel box;

        public RenriRio.Core.Domain.ProjectState project;

        public UserPreferencesStore prefs;

        public CancellationTokenSource lifetime;

        public Func<RenriRio.Core.Procurement.RfqCommunicationRecord, bool>? sentByAccount;

        // Constructors
        public aff()
        {
        }

        /// <summary>
        /// Recall is shown only when a record is selected, an account is connected and
        /// SentRfqLookup.CanCheckRecall agrees, and it is disabled while busy. The hint is empty
        /// with no selection, reports "not located" when missing is set, and otherwise explains
        /// either the recall policy or that recall is unavailable.
        /// </summary>
        internal void UpdateRecallAction()
        {
            var rfqCommunicationRecord = (rows.SelectedItem as ListBoxItem)?.Tag as RenriRio.Core.Procurement.RfqCommunicationRecord;
            bool isvar;
            if ((object?)rfqCommunicationRecord != null && this.connected != null)
            {
                isvar = RenriRio.Infrastructure.Email.SentRfqLookup.CanCheckRecall(this.connected, rfqCommunicationRecord);
            }
            else
            {
                isvar = false;
            }

            this.action.Content = this.owner.Lq("Open in Outlook to Recall", "فتح في Outlook لاسترجاع البريد المرسل");
            this.action.Visibility = isvar ? Visibility.Visible : Visibility.Collapsed;
            this.action.IsEnabled = !this.busy;
            this.hint.Text = rfqCommunicationRecord == null ? "" : this.missing ? this.owner.Lq("The exact sent message could not be located. Check this account’s Sent Items in Outlook.", "تعذّر تحديد الرسالة المرسلة بدقة. راجع العناصر المرسلة للحساب في Outlook.") : isvar ? this.owner.Lq("Outlook checks your organization’s recall policy. Its recall report confirms the result.", "يتحقق Outlook من سياسة الاسترجاع في مؤسستك. يعرض تقرير الاسترجاع النتيجة.") : this.owner.Lq("Recall unavailable for this message or connected account.", "استرجاع البريد غير متاح لهذه الرسالة أو للحساب المتصل.");
        }

        /// <summary>
        /// Rebuilds the window's whole content on each call, including on LanguageChanged until
        /// OnClosed unsubscribes. The selected record is saved first, so it can be selected again
        /// by reference after the list is refilled.
        /// </summary>
        internal void Render(object? sender, EventArgs e)
        {
            var a = new afg();
            a.kcd = this;
            object? interfaceArray = (rows.SelectedItem as ListBoxItem)?.Tag;
            this.window.FlowDirection = this.owner._localization.FlowDirection;
            this.window.Title = this.owner.Lq("Sent RFQs", "طلبات عروض الأسعار المرسلة");
            this.box.Children.Clear();
            this.box.Children.Add(new System.Windows.Controls.TextBlock { Text = this.window.Title, FontSize = 23.0, FontWeight = FontWeights.SemiBold });
            var textBlock = new System.Windows.Controls.TextBlock { Text = this.owner.Lq("This project · Recipient, subject and send status", "المشروع الحالي · المستلم والموضوع وحالة الإرسال"), Margin = new Thickness(0.0, 3.0, 0.0, 9.0) };
            this.box.Children.Add(textBlock);
            rows.Items.Clear();
            if (this.connected is { Status: EmailConnectionStatus.Connected })
            {
                // Records from every batch of the project are kept only when SenderAccount matches
                // the connected address, ignoring case. They are then de-duplicated on a Guid key
                // and ordered newest-first on a DateTimeOffset? key.
                IEnumerable<RfqCommunicationRecord> sentRecords = System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.SelectMany(this.project.Procurement.Batches, new Func<RfqBatch, IEnumerable<RfqCommunicationRecord>>(ade.jit.jse)),
                    this.sentByAccount ??= new Func<RfqCommunicationRecord, bool>(IsFromConnectedAccount));
                foreach (RfqCommunicationRecord rfqCommunicationRecord in System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.DistinctBy(sentRecords, new Func<RfqCommunicationRecord, Guid>(ade.jit.jsf)),
                    new Func<RfqCommunicationRecord, DateTimeOffset?>(ade.jit.jsg)))
                {
                    // The shown time is SentAtUtc, or LastAttemptAtUtc when that is null, in local
                    // "g" format, and blank when both are null. Any record with SentAtUtc counts
                    // as accepted; without it, SendResultUnknown reads as unconfirmed and anything
                    // else as failed.
                    var dateTimeOffset = rfqCommunicationRecord.SentAtUtc ?? rfqCommunicationRecord.LastAttemptAtUtc;
                    var text = rfqCommunicationRecord.SentAtUtc is not null ? this.owner.Lq("Accepted for sending", "تم قبول الإرسال") : rfqCommunicationRecord.Status == RfqSupplierCommunicationStatus.SendResultUnknown ? this.owner.Lq("Delivery unconfirmed", "الإرسال غير مؤكد") : this.owner.Lq("Send failed", "تعذّر الإرسال");
                    var listBoxItem = new System.Windows.Controls.ListBoxItem();
                    listBoxItem.Tag = rfqCommunicationRecord;
                    var listBoxItem0 = listBoxItem;
                    var textBlock0 = new System.Windows.Controls.TextBlock();
                    textBlock0.Text = $"{rfqCommunicationRecord.Subject}\n{rfqCommunicationRecord.ActualRecipient}  ·  {(dateTimeOffset?.LocalDateTime.ToString("g"))}  ·  {text}";
                    textBlock0.TextWrapping = TextWrapping.Wrap;
                    textBlock0.Margin = new Thickness(4.0);
                    listBoxItem0.Content = textBlock0;
                    var item = listBoxItem;
                    rows.Items.Add(item);
                    if (interfaceArray == (object)rfqCommunicationRecord)
                    {
                        rows.SelectedItem = item;
                    }
                }
            }

            // When the saved selection was not found again, the first row is selected, so the
            // recall hint always describes a row.
            if (rows.Items.Count > 0)
            {
                if (rows.SelectedIndex < 0)
                {
                    rows.SelectedIndex = 0;
                }

                box.Children.Add(rows);
            }
            else
            {
                box.Children.Add(new System.Windows.Controls.TextBlock { Text = this.owner.Lq("No sent RFQs for this account in this project.", "لا توجد طلبات أسعار مرسلة من هذا الحساب في المشروع الحالي.") });
            }

            box.Children.Add(hint);
            box.Children.Add(action);
            var wrapPanel = new WrapPanel { Margin = new Thickness(0.0, 12.0, 0.0, 0.0) };
            wrapPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = this.owner.Lq("Undo Send delay", "مهلة إلغاء الإرسال"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0.0, 0.0, 12.0, 0.0) });
            var flag = a;
            var comboBox = new System.Windows.Controls.ComboBox();
            comboBox.MinWidth = 100.0;
            flag.choices = comboBox;
            int[] numArray = new int[] { 10, 20, 30 };
            foreach (var item in numArray)
            {
                a.choices.Items.Add(new System.Windows.Controls.ComboBoxItem { Tag = item, Content = this.owner.Lq($"{item} seconds", $"{item} ثانية") });
            }

            // The stored delay maps to a combo index by integer division: 10 → 0, 20 → 1, 30 → 2.
            a.choices.SelectedIndex = this.prefs.LoadUndoSendSeconds() / 10 - 1;
            // The handler is attached after the initial index is set, so loading the saved value
            // does not raise it.
            a.choices.SelectionChanged += a.kce;
            wrapPanel.Children.Add(a.choices);
            box.Children.Add(wrapPanel);
            this.UpdateRecallAction();
        }

        internal bool IsFromConnectedAccount(RenriRio.Core.Procurement.RfqCommunicationRecord c)
        {
            // The null-forgiving access relies on Render calling this only after checking that
            // connected is Connected.
            return string.Equals(c.SenderAccount, this.connected!.EmailAddress, StringComparison.OrdinalIgnoreCase);
        }

        internal void OnSelectionChanged(object? a, SelectionChangedEventArgs b)
        {
            // A new selection clears the "not located" flag left from the previous record before
            // the hint is recomputed.
            this.missing = false;
            this.UpdateRecallAction();
        }

        internal void OnRecallClick(object? sender, RoutedEventArgs e)
        {
            // Starts the bth state machine on an AsyncVoidMethodBuilder with state -1, so the
            // recall work runs like an async void handler. Exceptions it does not catch go to the
            // current synchronization context.
            bth machine = default;
            machine.builder = AsyncVoidMethodBuilder.Create();
            machine.owner = this;
            machine.state = -1;
            machine.builder.Start(ref machine);
        }

        internal void OnClosed(object? a, EventArgs b)
        {
            // Cancelling lifetime stops a pending connection lookup from rendering into a closed
            // window. Clearing sentHistory lets the owner open a fresh window later.
            this.lifetime.Cancel();
            this.owner._localization.LanguageChanged -= this.Render;
            this.owner.sentHistory = null;
        }

        internal async void OnLoaded(object? a, RoutedEventArgs b)
        {
            try
            {
                // A failed lookup is swallowed and leaves connected null, so Render shows the "no
                // sent RFQs" message instead of failing the load.
                this.connected = await this.owner._microsoftEmail.GetConnectionAsync(this.lifetime.Token);
            }
            catch (Exception)
            {
            }

            if (!this.lifetime.IsCancellationRequested)
            {
                this.Render(null, EventArgs.Empty);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        internal partial struct bth : IAsyncStateMachine
        {
            /// <summary>
            /// Holds the state number, the builder, the owning aff and the awaiters and locals that
            /// must survive each await of the recall flow.
            /// </summary>
            public int state;
            public AsyncVoidMethodBuilder builder;
            public aff owner;
            private RenriRio.Infrastructure.Email.MicrosoftEmailProvider emailProvider;
            private RenriRio.Core.Procurement.RfqCommunicationRecord? record;
            private TaskAwaiter<bool> boolAwaiter;
            private TaskAwaiter awaiter;
            private TaskAwaiter<string?> textAwaiter;
        }
    }
}
