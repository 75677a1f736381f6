/*
 * Keeps an RFQ sheet preview window in step with the checked scope lines, picks logo keys for
 * vendors in the email list and comparison grid, and autosaves the RFQ email draft being edited.
 * Field and body edits mark the draft dirty and restart the idle timer. When the timer fires, when
 * the owner window closes, or before an update, the body is flushed into the draft and a save is
 * chained onto _mailSaveTask, so disk writes happen in queue order. Recovery loads a project's
 * saved drafts once, rebuilding a missing batch from its stored context, and sending disables the
 * control and halts autosave.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Does nothing while no preview window is open. It builds the desired rows and then reconciles
    /// _liveSheetRows in place by removing, inserting, moving and replacing rows rather than
    /// assigning a new collection.
    /// </summary>
    private void RefreshLiveSheet()
    {
        if (_liveSheetGrid is null) return;
        var ids = IncludedScopeIds();
        var state = _viewModel.State;
        // When several overrides exist for one BOQ item, only the one with the latest UpdatedAtUtc
        // applies.
        var overrides = state.Procurement.RfqItemOverrides
            .GroupBy(o => o.BoqItemId).ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.UpdatedAtUtc).First());
        // A BOQ item that appears in several scopes keeps only its first line. A blank override
        // description or size, or a null override quantity, falls back to the line's own value.
        var desired = _scopes.SelectMany(s => s.Lines).Where(l => ids.Contains(l.BoqItemId)).DistinctBy(l => l.BoqItemId)
            .Select(l =>
            {
                overrides.TryGetValue(l.BoqItemId, out var item);
                return new LiveSheetRow(
                    l.BoqItemId,
                    string.IsNullOrWhiteSpace(item?.Description) ? l.OriginalDescription : item.Description,
                    string.IsNullOrWhiteSpace(item?.Size) ? l.Size : item.Size,
                    l.Unit,
                    item?.Quantity ?? l.Quantity);
            }).ToArray();
        var desiredIds = desired.Select(r => r.Id).ToHashSet();
        // Iterates backwards so RemoveAt does not shift rows that have not been checked yet.
        for (var index = _liveSheetRows.Count - 1; index >= 0; index--)
            if (!desiredIds.Contains(_liveSheetRows[index].Id)) _liveSheetRows.RemoveAt(index);
        // After each pass, positions 0 to index match desired, so the search starts at index.
        // Example: rows [B, A] and desired [A, B]. At index 0, A is found at 1 and moved to 0,
        // giving [A, B]. At index 1, B is already in place.
        for (var index = 0; index < desired.Length; index++)
        {
            var existing = -1;
            for (var search = index; search < _liveSheetRows.Count; search++)
                if (_liveSheetRows[search].Id == desired[index].Id) { existing = search; break; }
            if (existing < 0) _liveSheetRows.Insert(index, desired[index]);
            else
            {
                if (existing != index) _liveSheetRows.Move(existing, index);
                // A row is replaced only when it differs under LiveSheetRow's equality, which
                // leaves matching rows untouched.
                if (_liveSheetRows[index] != desired[index]) _liveSheetRows[index] = desired[index];
            }
        }
        _liveSheetGrid.FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (_liveSheetGrid.Parent is FrameworkElement panel) panel.FlowDirection = _liveSheetGrid.FlowDirection;
        var headers = new[] { Lq("Description", "الوصف"), Lq("Size", "المقاس"), Lq("Unit", "الوحدة"), Lq("Quantity", "الكمية") };
        // Assumes the grid has at least four columns, in the same order as the headers.
        for (var index = 0; index < headers.Length; index++) _liveSheetGrid.Columns[index].Header = headers[index];
        if (_liveSheetWindow is not null) _liveSheetWindow.Title = Lq("RFQ Sheet Preview", "معاينة شيت طلب الأسعار");
        if (_liveSheetOpen is not null)
        {
            _liveSheetOpen.Content = Lq("Open current workbook", "فتح الملف الحالي");
            // Open and Export are disabled when no items are checked.
            _liveSheetOpen.IsEnabled = desired.Length > 0;
        }
        if (_liveSheetExport is not null)
        {
            _liveSheetExport.Content = Lq("Export RFQ", "تصدير طلب الأسعار");
            _liveSheetExport.IsEnabled = desired.Length > 0;
        }
        _liveSheetSummary!.Text = Lq($"Current checked items: {desired.Length:N0}", $"البنود المحددة حاليًا: {desired.Length:N0}");
    }

    /// <summary>
    /// Any pending idle-timer refresh runs immediately, so the sheet reflects the latest checkbox
    /// state. An already open window is refreshed and brought forward instead of creating a second
    /// one.
    /// </summary>
    private async Task ShowLiveRfqSheetAsync()
    {
        // Do not wait for the normal market-refresh debounce; the sheet is a
        // current, non-persistent projection of the checkbox state.
        if (_liveRfqIdle.IsEnabled)
        {
            _liveRfqIdle.Stop();
            await RefreshProcurementSafelyAsync();
        }
        if (_liveSheetWindow is not null)
        {
            RefreshLiveSheet();
            _liveSheetWindow.Activate();
            return;
        }
        _liveSheetWindow = new Window
        {
            Owner = Window.GetWindow(this),
            Title = Lq("RFQ Sheet Preview", "معاينة شيت طلب الأسعار"),
            Width = 1000,
            Height = 650,
            MinWidth = 600,
            MinHeight = 360,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = CreateLiveSheetContent(),
        };
        // Clearing every reference on close makes the next call build a fresh window, and stops
        // RefreshLiveSheet from touching the closed grid.
        _liveSheetWindow.Closed += (_, _) =>
        {
            _liveSheetWindow = null;
            _liveSheetGrid = null;
            _liveSheetSummary = null;
            _liveSheetOpen = null;
            _liveSheetExport = null;
            _liveSheetRows.Clear();
        };
        _liveSheetWindow.Show();
    }

    // The PNG/message-cache key for a vendor's seal, or the accessible initials
    // avatar. Its verified logo wins over the manufacturer's; unverified logos
    // are not shown either.
    private string LogoKeyForVendor(Guid? id)
    {
        // A null or unknown id yields "initials:—". The vendor's own logo needs VERIFIED status
        // and a non-empty path. Otherwise the manufacturer from the vendor's first capability that
        // names one is used, if that manufacturer is verified.
        var state = _viewModel.State;
        var vendor = state.Vendors.FirstOrDefault(v => v.Id == id);
        if (vendor is null) return "initials:—";
        if (vendor.LogoVerificationStatus == VendorVerificationStatus.VERIFIED && vendor.LogoPath.Length > 0)
            return vendor.LogoPath;
        var manufacturerId = state.Procurement.Intelligence.Capabilities
            .FirstOrDefault(c => c.VendorId == vendor.Id && c.ManufacturerId.HasValue)?.ManufacturerId;
        var manufacturer = state.Procurement.Intelligence.Manufacturers.FirstOrDefault(m => m.Id == manufacturerId);
        if (manufacturer is { LogoVerificationStatus: VendorVerificationStatus.VERIFIED })
            return manufacturer.LogoPath;
        // Takes the first letter of at most two words split on spaces and hyphens. Example: "Gulf
        // Steel-Works Co" gives Gulf and Steel, so the key is "initials:GS". An empty name gives
        // "initials:".
        return "initials:" + new string(vendor.SupplierName.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(s => s[0]).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Each email-list item shows a 48×26 image, whose source converts Recipient.VendorId through
    /// LogoKeyForVendor, beside the vendor name. ComparisonGrid also gains a read-only "Company"
    /// column that converts each row's LogoKey.
    /// </summary>
    private void InstallVendorSelectionLogos()
    {
        var logo = new FrameworkElementFactory(typeof(StackPanel));
        logo.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetValue(WidthProperty, 48d);
        image.SetValue(HeightProperty, 26d);
        image.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        image.SetBinding(Image.SourceProperty, new Binding("Recipient.VendorId")
        {
            Converter = new VendorIdLogoConverter(LogoKeyForVendor),
        });
        logo.AppendChild(image);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding("Recipient.VendorName"));
        name.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        logo.AppendChild(name);
        _emailSelect.ItemTemplate = new DataTemplate { VisualTree = logo };

        var summaryLogo = new FrameworkElementFactory(typeof(Image));
        summaryLogo.SetValue(WidthProperty, 48d);
        summaryLogo.SetValue(HeightProperty, 28d);
        summaryLogo.SetBinding(Image.SourceProperty, new Binding("LogoKey") { Converter = new VendorLogoConverter() });
        ComparisonGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Company",
            CellTemplate = new DataTemplate { VisualTree = summaryLogo },
            Width = 70,
            IsReadOnly = true,
        });
    }

    private void InitializeMailAutosave()
    {
        _mailIdle.Tick += async (_, _) =>
        {
            // The timer is stopped so it fires once per burst of edits. The save is then queued
            // and the chain awaited.
            _mailIdle.Stop();
            FlushMailBody();
            UpdateRecipientReview();
            UpdateEmailActionHierarchy();
            QueueMailSave();
            await _mailSaveTask;
        };
        // Loaded can fire again when the control is re-hosted. Closing is moved to the current
        // host window only, and detached from the previous one.
        Loaded += (_, _) =>
        {
            var window = Window.GetWindow(this);
            if (window is null || ReferenceEquals(window, _mailOwner)) return;
            if (_mailOwner is not null) _mailOwner.Closing -= MailOwnerClosing;
            _mailOwner = window;
            window.Closing += MailOwnerClosing;
        };
    }

    private async void MailOwnerClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // _mailClosing lets the second Close call below pass straight through.
        if (_mailClosing) return;
        FlushMailOnLeave(); // materialize an edit still pending under the idle timer too
        // Save & Close is not a dead end: a foreground save gets one chance first.
        if (_mailSaveTask.IsCompleted && !_mailDirty) return;
        // Closing is cancelled while a save is pending or the draft is dirty, then retried after
        // the chain finishes.
        e.Cancel = true;
        await _mailSaveTask;
        // Dirty here means a save failed and its catch block restored the flag, or an edit arrived
        // during the wait.
        if (_mailDirty) return; // save failed; the draft stays open to edit or retry
        _mailClosing = true;
        _mailOwner?.Close();
    }

    private void QueueMailSave()
    {
        var previous = _mailSaveTask;
        // The new save awaits previous before writing, so writes land in the order they were
        // queued.
        _mailSaveTask = Task.WhenAll(previous, PersistMailAsync(previous));
    }

    private void MailFieldChanged(TextBox field)
    {
        // Changes are ignored while procurement data loads or when no draft is being edited. An
        // unchanged value returns without marking the draft dirty.
        if (_loadingProcurement || _editingDraft is not { } draft) return;
        var value = field.Text;
        // Any field other than subject, cc or bcc is treated as the recipient email field.
        var changed = ReferenceEquals(field, _subject) ? draft.Subject != value
            : ReferenceEquals(field, _cc) ? draft.Cc != value
            : ReferenceEquals(field, _bcc) ? draft.Bcc != value
            : draft.Recipient.Email != value;
        if (!changed) return;
        if (ReferenceEquals(field, _subject)) draft.Subject = value;
        else if (ReferenceEquals(field, _cc)) draft.Cc = value;
        else if (ReferenceEquals(field, _bcc)) draft.Bcc = value;
        else
        {
            // Typing a recipient switches to manual entry, clears the engineer's approval of an
            // unverified email, and replaces the evidence with an engineer entry.
            draft.RecipientMode = RfqRecipientEntryMode.Manual;
            draft.Recipient.Email = value;
            draft.EngineerApprovedUnverifiedEmail = "";
            draft.Recipient.Evidence = VendorContactPolicy.EngineerEntry("Engineer replaced recipient");
        }
        MarkMailDirty();
    }

    private void MailBodyChanged()
    {
        if (_loadingProcurement || _editingDraft is null) return;
        // Only the flag is set here; FlushMailBody copies the body text later.
        _bodyDirty = true;
        MarkMailDirty();
    }

    private void MarkMailDirty()
    {
        _mailSendOutcome = ""; // any change invalidates an earlier send-result banner
        if (_editingDraft is { } draft)
        {
            // Any edit clears the reviewed state, so the draft must be reviewed again.
            draft.ManuallyEdited = true;
            draft.Reviewed = false;
            draft.EditedAtUtc = DateTimeOffset.UtcNow;
        }
        _mailDirty = true;
        // Stopping then starting restarts the full idle interval, so the save waits for a quiet
        // period.
        _mailIdle.Stop();
        _mailIdle.Start();
    }

    private void FlushMailBody()
    {
        if (!_bodyDirty || _editingDraft is not { } draft) return;
        draft.Body = _body.Text;
        draft.BodyHtml = _body.Html;
        _bodyDirty = false;
        // Freshness is a byte comparison of the complete protected block, not
        // merely whether its heading and title table happen to remain.
        if (draft.HasGeneratedEngineering && RfqGeneratedContent.Extract(draft.BodyHtml) is var current && current != draft.GeneratedSectionHtml)
        {
            draft.GeneratedContentConflict = true;
            // Only the first conflicting generated section is kept as pending; later conflicts do
            // not overwrite it.
            if (draft.PendingGeneratedSectionHtml.Length == 0)
                draft.PendingGeneratedSectionHtml = draft.GeneratedSectionHtml;
        }
    }

    internal bool IsSubmittingMail => _mailSending;

    internal async Task SaveMailBeforeUpdateAsync()
    {
        // Throws while a send is running. After flushing and awaiting the chain, it throws again
        // if a save failed, an edit arrived or a send began.
        if (_mailSending) throw new InvalidOperationException("RFQ email submission is still running.");
        FlushMailOnLeave();
        await _mailSaveTask;
        if (_mailDirty || _mailSending) throw new InvalidOperationException("RFQ email is still being saved or sent.");
    }

    private void FlushMailOnLeave()
    {
        _mailIdle.Stop();
        // During procurement loading, nothing is flushed or queued. Otherwise a save is queued
        // even when clean, because PersistMailAsync then returns at once.
        if (_loadingProcurement) return;
        FlushMailBody();
        QueueMailSave();
    }

    private async Task PersistMailAsync(Task previous)
    {
        // With no batch, the method returns before clearing _mailDirty, so the draft stays dirty.
        if (!_mailDirty || _editingDraft is not { } draft) return;
        var batch = _activeBatch ?? _prepared?.Batch;
        if (batch is null) return;
        var project = _viewModel.State.ProjectId;
        // The JSON and stamp are captured before awaiting previous, so this save writes the draft
        // as it was when queued.
        var json = JsonSerializer.Serialize(draft);
        string? context = null;
        // The context is sent with the first save per batch. The batch id is recorded only after
        // success, so a failed first save retries with its context.
        if (!_journalContexts.Contains(batch.Id))
        {
            // An indivisible first bookmark: this exact batch and its return
            // records travel as one value or are not written at all.
            var records = _prepared?.Rfqs ?? _viewModel.State.Rfqs.Where(r => r.BatchId == batch.Id).ToArray();
            context = JsonSerializer.Serialize(new RfqMailAutosaveStore.MailContext(batch, records));
        }
        var stamp = draft.EditedAtUtc;
        // The flag is cleared before awaiting, so an edit made during the write sets it again and
        // gets its own save.
        _mailDirty = false;
        try
        {
            await previous;
            await Task.Run(() => _mailStore.SaveAsync(project, batch.Id, json, context));
            _journalContexts.Add(batch.Id);
            // Never overwrite a newer success with an old file-success.
            if (ReferenceEquals(_editingDraft, draft) && draft.EditedAtUtc == stamp)
                _status.Text = Lq("Email: Draft autosaved", "البريد: تم حفظ المسودة تلقائيًا");
        }
        catch (Exception exception)
        {
            // Dirty is restored only if the same draft is still open; a draft switched away from
            // keeps its failed state out of the new one.
            if (ReferenceEquals(_editingDraft, draft)) _mailDirty = true;
            _status.Text = Lq("Draft autosave failed — use Save Draft: ", "تعذر الحفظ التلقائي — استخدم حفظ المسودة: ") + exception.Message;
        }
    }

    private async Task RecoverMailAsync()
    {
        var state = _viewModel.State;
        // Runs once per project id, and stops if the view model's state was replaced while
        // loading.
        if (_recoveredMailProject == state.ProjectId) return;
        var saved = await _mailStore.LoadAsync(state.ProjectId);
        if (!ReferenceEquals(state, _viewModel.State)) return;
        foreach (var group in saved.GroupBy(s => s.BatchId))
        {
            var batch = state.Procurement.Batches.FirstOrDefault(b => b.Id == group.Key);
            if (batch is null)
            {
                // Only its own project journal is ever readable from this
                // project's folder; the Batch inside the envelope is the anchor.
                var context = await _mailStore.LoadContextAsync(state.ProjectId, group.Key);
                if (!ReferenceEquals(state, _viewModel.State)) return;
                // A null context or a context belonging to another project is skipped.
                if (context?.Batch.ProjectId != state.ProjectId) continue;
                batch = context.Batch;
                state.Procurement.Batches.Add(batch);
                // Return records lost with a wiped snapshot rebuild from the
                // sealed original; anything existing supersedes by record Id.
                foreach (var record in context.Records)
                    if (state.Rfqs.All(r => r.Id != record.Id)) state.Rfqs.Add(record);
            }
            // A cancelled batch must NOT be revived: a straggler autosave of a
            // possibly-sent original (for example a crash between send and its
            // return capture) should stay quarantined in the journal.
            if (batch.IsCancelled) continue;
            foreach (var item in group)
            {
                // Saved drafts are matched by Id; saved drafts with no local match are dropped.
                var local = batch.Emails.FirstOrDefault(d => d.Id == item.Draft.Id);
                if (local is not null)
                    RfqMailAutosaveStore.Apply(local, item.Draft);
            }
        }
        // With no current RFQ and no active batch, the batch of the most recently edited saved
        // draft becomes active. An empty journal leaves it null.
        if (state.Procurement.CurrentRfq is null)
            state.Procurement.ActiveBatchId ??= saved.OrderByDescending(s => s.Draft.EditedAtUtc).Select(s => (Guid?)s.BatchId).FirstOrDefault();
        // This is set only at the end, so an early return on a state change lets recovery run
        // again later.
        _recoveredMailProject = state.ProjectId;
    }

    private void SetMailSending(bool sending)
    {
        _mailSending = sending;
        // The whole control is disabled while sending, and the idle timer is stopped so no
        // autosave starts mid-send.
        IsEnabled = !sending;
        if (sending)
        {
            _mailIdle.Stop();
            // An open suggestions popup would point at a vendor the submission
            // is about to remove.
            foreach (var close in _closeRecipientSuggestions) close();
        }
        UpdateEmailActionHierarchy();
        UpdateConnectEmailAction();
    }
}
