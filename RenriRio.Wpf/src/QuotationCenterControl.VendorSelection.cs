/*
 * Handles the quotation center's scope selection, supplier recommendations, vendor selection
 * commits, email draft editing and RFQ group or family overrides. Scope rows are built from
 * `_scopes` into the grid. Each inclusion change is recorded on the current RFQ context and then
 * goes through QueueRecommendations, which marks stale preparations and schedules RFQ preparation
 * and recommendation scoring on the dispatcher. The `_loadingProcurement` flag is raised while
 * code changes controls itself, and guarded methods return early while it is set.
 * `_scopeSelectionDepth` holds back commits during bulk checkbox changes. Request counters and
 * epochs let a newer request make older asynchronous results be dropped.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Services;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.LocalBridge;
using Microsoft.Win32;

namespace RenriRio.Wpf;
public sealed partial class QuotationCenterControl
{
    /// <summary>
    /// Builds one row per line of every scope in `_scopes`, against the current RFQ context, and
    /// does nothing before the scope tab exists or while procurement is loading. Passing false
    /// refreshes the grid and summaries without scheduling new scoring.
    /// </summary>
    void FilterScopeRows(bool queueRecommendations = true)
    {
        if (_scopeTab is null || _loadingProcurement) return;
        var context = _viewModel.State.Procurement.CurrentRfq;
        var rows = _scopes
            .SelectMany(s => s.Lines)
            .Select(l => CreateScopeRow(l, context))
            .ToArray();
        _scopeGrid.ItemsSource = rows;
        if (queueRecommendations) QueueRecommendations();
        // The first summary counts every source line, and the second counts only included rows:
        // with 12 rows and 5 checked, it shows "12 selected source items" and "Selected: 5 items".
        _scopeSummary.Text = En($"{rows.Length:N0} selected source items", $"{rows.Length:N0} بند من المقايسة");
        var includedRfqItems = rows.Count(row => row.Included);
        _familySummary.Text = En($"Selected: {includedRfqItems:N0} items", $"المحدد: {includedRfqItems:N0} بند");
        // With no active batch, the status counts batches that are in the full package and not
        // cancelled; otherwise it shows the active batch reference.
        _packageStatus.Text = _activeBatch is null
            ? En("RFQs: ", "طلبات الأسعار: ") + _viewModel.State.Procurement.Batches.Count(b => b.IncludeInFullPackage && !b.IsCancelled)
            : En("RFQ: ", "طلب السعر: ") + _activeBatch.Reference;
        UpdateEmailActionHierarchy();
        UpdateSelectedItemsPresentation();
        RefreshLiveSheet();
    }
    void QueueRecommendations()
    {
        // Returns during a bulk selection so that SetVisibleScopeInclusion schedules one refresh
        // after its loop instead of one per row.
        if (_loadingProcurement || _scopeSelectionDepth > 0) return;
        UpdateSelectedItemsPresentation();
        RefreshLiveSheet();
        // Cancels any RFQ preparation still running before a newer one is scheduled.
        _rfqPreparationCancellation?.Cancel();
        var context = _viewModel.State.Procurement.CurrentRfq;
        // When the current selection key no longer equals the fingerprint the context was prepared
        // from, the prepared RFQ is flagged Stale before the email actions are refreshed.
        if (context is not null && CurrentSelectionKey() != context.InputFingerprint)
            context.Status = RfqPreparationStatus.Stale;
        UpdateEmailActionHierarchy();
        // Both queued callbacks capture this number and return if a later call has bumped it.
        // After three quick clicks (requests 7, 8 and 9), only the callbacks for 9 do any work.
        var request = ++_recommendationRequest;
        // Let WPF present the newly checked/unchecked rows first. Recommendation
        // scoring is intentionally debounced away from the click/checkbox handler.
        Dispatcher.BeginInvoke(async () => { if (request != _recommendationRequest) return; try { await PrepareCurrentRfqAsync(); } catch (Exception ex) { _status.Text = ex.Message; } }, DispatcherPriority.DataBind);
        Dispatcher.BeginInvoke(async () => {
            // The request check comes after the delay, so any call within 250 ms supersedes this
            // scoring run.
            await Task.Delay(250);
            if (request != _recommendationRequest) return;
            try { await RefreshRecommendationsAsync(); }
            catch (Exception ex) { _status.Text = ex.Message; }
        }, DispatcherPriority.Background);
    }
    /// <summary>
    /// Writes the checkbox state into the context's Inclusion map, keyed by BOQ item id, and is
    /// ignored when there is no current RFQ. It commits immediately only when no bulk change is in
    /// progress.
    /// </summary>
    void ScopeInclusionChanged(QuotationScopeRow row)
    {
        var context = _viewModel.State.Procurement.CurrentRfq;
        if (context is null) return;
        context.Inclusion[row.Line.BoqItemId] = row.Included;
        if (_scopeSelectionDepth == 0) CommitScopeSelection();
    }
    void CommitScopeSelection()
    {
        var context = _viewModel.State.Procurement.CurrentRfq;
        // ItemIds is rebuilt and sorted, so the same set of items gives the same order whatever
        // order they were clicked in.
        if (context is not null) context.ItemIds = IncludedScopeIds().OrderBy(id => id).ToList();
        QueueRecommendations();
    }
    void SetVisibleScopeInclusion(bool included)
    {
        // While the depth is above zero, ScopeInclusionChanged and QueueRecommendations skip their
        // work. The finally block restores the depth even if a row setter throws, and the single
        // commit afterwards covers every row.
        _scopeSelectionDepth++;
        try
        {
            // Only rows currently in the grid's Items collection are changed.
            foreach (var row in _scopeGrid.Items.OfType<QuotationScopeRow>())
                row.Included = included;
        }
        finally
        {
            _scopeSelectionDepth--;
        }

        CommitScopeSelection();
        // Redraws the grid so that the checkboxes show the values set in the loop.
        _scopeGrid.Items.Refresh();
    }
    void OpenRecommendedVendorWebsite()
    {
        // Only an absolute http or https website of the selected recommendation is opened through
        // the shell. Any other value is ignored, and a launch failure is shown in the status.
        if (_recommended.SelectedItem is not VendorRecommendation recommendation) return;
        if (!Uri.TryCreate(recommendation.VendorIdentity.OfficialWebsite, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")) return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
    /// <summary>
    /// Captures the state, market, token and a new epoch before the background load. Results are
    /// discarded if the load was cancelled, the project state object was replaced, the market
    /// changed, or a later refresh started.
    /// </summary>
    async Task RefreshRecommendationsAsync()
    {
        var state = _viewModel.State;
        var project = state.ProjectId;
        var market = state.Procurement.Market;
        // With no cancellation source, this refresh can only be superseded through the epoch,
        // never cancelled.
        var token = _recommendationCancellation?.Token ?? CancellationToken.None;
        var epoch = ++_recommendationEpoch;
        var included = IncludedScopeIds();
        // The scopes are copied to an array so the background load works on a snapshot rather than
        // the live list.
        var visibleScopes = _scopes.ToArray();
        try
        {
            // LoadRecommendations asks the engine for the scopes with included items and adds the
            // engineer-selected (and session) suppliers, up to the current "show more" limit.
            var rows = await Task.Run(() => LoadRecommendations(project, market, visibleScopes, included, state, token), token);
            if (token.IsCancellationRequested || !ReferenceEquals(state, _viewModel.State) || market != state.Procurement.Market || epoch != _recommendationEpoch) return;
            // The flag covers the ItemsSource assignment and the automatic selection. Only the
            // refresh whose epoch is still current clears it in the finally block, so an older
            // refresh that finishes late cannot clear it while a newer one is loading.
            _loadingProcurement = true;
            _recommended.ItemsSource = rows;
            // Automatically suggest all directory suppliers with official evidence,
            // not only those that already have a monitored sales email. Suitability
            // remains visible and the user can deliberately remove any supplier.
            foreach (var row in rows.Where(row => row.FamilyEvidence.IsOfficialSource))
                _recommended.SelectedItems.Add(row);
            _vendorSummary.Text = En($"Suppliers: {rows.Length:N0}", $"الموردون: {rows.Length:N0}");
            // The hint is chosen in order: no market, no included items, no matching rows, then
            // the general message. For example, a market with 3 included items and 0 rows shows
            // the no-match hint.
            _vendorHint.Text = market.Length == 0 ? En("Choose a procurement country to see its directory.", "اختر دولة الشراء لعرض دليلها.")
                : included.Count == 0 ? En("Select items on the left to see suitable suppliers and manufacturers.", "حدد البنود لعرض الموردين والمصنعين المناسبين.")
                : rows.Length == 0 ? En("No directory match for this scope yet. Check the item description/material, include international suppliers, or add a supplier.", "لا يوجد تطابق لهذا النطاق بعد. راجع توصيف وخامة البند، أو أظهر الموردين الدوليين، أو أضف موردًا.")
                : En("Official-source directory + your suppliers. Confirm product suitability and local availability; a missing sales email does not hide a supplier.", "دليل من مصادر رسمية + موردوك. تحقق من ملاءمة المنتج وتوافره محليًا؛ غياب بريد المبيعات لا يخفي المورد.");
        }
        catch (OperationCanceledException) { return; }
        finally { if (epoch == _recommendationEpoch) _loadingProcurement = false; }
        // Checked again after the finally block, because a cancelled load also reaches this point.
        // Preview and workflow updates happen only for the latest refresh of the same project.
        if (token.IsCancellationRequested || epoch != _recommendationEpoch || !ReferenceEquals(state, _viewModel.State)) return;
        await PreparePreviewAsync();
        UpdateWorkflowState();
    }

    void SelectRecommendedVendors(IEnumerable<VendorRecommendation> rows, bool selected)
    {
        // The previous flag value is restored afterwards. A call made while loading is already
        // under way therefore stays silent and queues no commit.
        var previous = _loadingProcurement; _loadingProcurement = true;
        try
        {
            foreach (var row in rows)
            {
                if (selected)
                {
                    if (!_recommended.SelectedItems.Contains(row)) _recommended.SelectedItems.Add(row);
                }
                else _recommended.SelectedItems.Remove(row);
            }
        }
        finally { _loadingProcurement = previous; }
        // Select All / Brand All must persist and refresh exactly like a manual
        // change. Programmatic edits are suppressed above, so send this one
        // deliberate batch through the same selection-commit path.
        if (!previous) QueueVendorSelectionCommit();
    }

    void QueueVendorSelectionCommit()
    {
        // Persisting and presentation updates happen synchronously. The save then runs through the
        // pending and running flags, so calls made during a save collapse into one more pass.
        PersistVendorSelections();
        UpdateWorkflowState();
        UpdateRemainingStagePresentation();
        _vendorCommitPending = true;
        // The commit loop is started without being awaited; if one is already running, it sees the
        // pending flag on its next iteration.
        if (!_vendorCommitRunning) _ = CommitVendorSelectionAsync();
    }

    async Task CommitVendorSelectionAsync()
    {
        _vendorCommitRunning = true;
        try
        {
            while (_vendorCommitPending)
            {
                // Pending is cleared before the awaits, so a request that arrives during the save
                // or preview causes exactly one more pass. An exception ends the loop, and the
                // finally block lets the next queue call start a new one.
                _vendorCommitPending = false;
                await _viewModel.SaveStateAsync();
                // The vendor step owns the outgoing recipient list. Reconcile the
                // already-prepared editable draft immediately.
                await PreparePreviewAsync();
                UpdateWorkflowState();
            }
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _vendorCommitRunning = false; }
    }

    /// <summary>
    /// Preparing the preview and preparing the current RFQ are the same operation.
    /// </summary>
    Task PreparePreviewAsync()
        => PrepareCurrentRfqAsync();
    void LoadEmailDraft()
    {
        // Returns if loading is already in progress. Otherwise the flag stays raised while the
        // editor fields are filled, so SaveEditorToDraft and other guarded code do not write
        // half-loaded values back. With no draft selected, the editor is left unbound.
        if (_loadingProcurement) return; _loadingProcurement = true;
        _editingDraft = null; _bodyDirty = false;
        if (_emailSelect.SelectedItem is RfqEmailDraft draft)
        {
            RfqMailPresentation.KeepItemsInAttachment(draft);
            _editingDraft = draft; _bodyDirty = false; _subject.Text = draft.Subject; _body.LoadSynchronized(draft.Body, draft.BodyHtml, draft.Language); _recipient.Text = draft.Recipient.Email;
            _cc.Text = draft.Cc; _bcc.Text = draft.Bcc; _emailLanguage.SelectedItem = draft.Language;
            _subject.FlowDirection = _body.FlowDirection;
            // Template selection is also the outgoing language. RFQ content remains
            // in its base language; isolated LTR paths/units are marked safely.
            if (RfqMailPresentation.Find(draft.TemplateId) is null)
                _viewModel.State.Procurement.EmailLanguage = draft.Language;
            // For an untouched template, the HTML and text the editor produced become the draft's
            // template baselines.
            if (RfqMailDraftPolicy.UntouchedTemplate(draft))
            {
                draft.TemplateHtmlBaseline = _body.Html;
                draft.TemplateBodyBaseline = _body.Text;
            }
            // This is checked before BodyHtml is replaced: is the generated section still intact
            // in the stored HTML? If so, the section is extracted again from the editor's output
            // so it keeps matching the new body. A section the user has edited is left as it was.
            var wasGenerated = draft.GeneratedSectionHtml.Length > 0 && RfqGeneratedContent.Extract(draft.BodyHtml) == draft.GeneratedSectionHtml;
            draft.BodyHtml = _body.Html;
            draft.Body = _body.Text;
            if (wasGenerated)
            {
                draft.GeneratedSectionHtml = RfqGeneratedContent.Extract(draft.BodyHtml);
                draft.GeneratedSectionText = RfqGeneratedContent.Plain(draft.GeneratedSectionHtml);
            }
        }
        _loadingProcurement = false; UpdateRecipientReview(); RefreshAttachmentList(); UpdateEmailActionHierarchy(); RefreshProfessionalMailContext(); RefreshLiveSheet();
    }

    void SaveEditorToDraft()
    {
        if (_loadingProcurement) return;
        // Each header field and the body are pushed into the draft, but not while a draft is being
        // loaded.
        foreach (var field in new[] { _recipient, _cc, _bcc, _subject }) MailFieldChanged(field);
        FlushMailBody();
    }
    Task SaveDraftAsync() => SaveDraftAsync(false);
    async Task SaveDraftAsync(bool refreshGeneratedAttachments)
    {
        SaveEditorToDraft();
        await EnsureCurrentRfqAsync();
        var current = _viewModel.State.Procurement.CurrentRfq;
        // A preparation that is too large fails with its recorded reason. Having neither a
        // prepared RFQ nor an active batch fails with a prompt to select items and a market.
        if (current?.Status == RfqPreparationStatus.TooLarge) throw new InvalidOperationException(current.Failure);
        if (_prepared is null && _activeBatch is null) throw new InvalidOperationException("Select RFQ items and a procurement market.");
        // The editor is flushed again because the UI can change while EnsureCurrentRfqAsync is
        // awaited.
        SaveEditorToDraft();
        if (_activeBatch is null)
        {
            // Without an active batch, the prepared RFQ is committed into state and its batch
            // becomes active. `_prepared` is cleared so it cannot be committed a second time.
            PrepareRFQFromSelectedItemsEngine.Commit(_viewModel.State, _prepared!);
            _activeBatch = _prepared!.Batch; _prepared = null;
        }
        _viewModel.State.Rfqs.Where(record => record.BatchId == _activeBatch.Id).ToArray();
        PersistVendorSelections();
        _viewModel.State.Procurement.ActiveBatchId = _activeBatch.Id;
        _activeBatch.Audit.Add(new QuotationAuditEntry { Action = "DRAFT_SAVED", Details = _activeBatch.Reference });
        // A click on another project must not borrow this draft. If the project
        // changes during extraction, abandon the save after any awaited step.
        var savingProject = _viewModel.State;
        // Without an attachment refresh, this runs once. Otherwise it repeats until, after a save,
        // the live idle timer is off and both the batch and the selection key match their values
        // from before that save. For example, a selection change during SaveStateAsync changes the
        // key and causes another refresh and save.
        while (true)
        {
            // Only explicit user save requests refresh the generated attachments.
            // Background recipient/language persistence keeps the existing snapshot.
            if (refreshGeneratedAttachments) await RefreshGeneratedAttachmentsAsync();
            var readyBatch = _activeBatch;
            var readyKey = CurrentSelectionKey();
            await _viewModel.SaveStateAsync();
            // If the project switches during the save, this throws, so the status and package text
            // are never written for the wrong project.
            if (!ReferenceEquals(savingProject, _viewModel.State)) throw new OperationCanceledException("The active project changed during RFQ preparation.");
            if (!refreshGeneratedAttachments || (!_liveRfqIdle.IsEnabled && ReferenceEquals(readyBatch, _activeBatch) && readyKey == CurrentSelectionKey())) break;
        }
        _packageStatus.Text = En("RFQ: ", "طلب السعر: ") + _activeBatch.Reference;
        _status.Text = En("Email: Draft saved", "البريد: تم حفظ المسودة"); UpdateEmailActionHierarchy();
    }
    void ShowRfqFamilyMenu()
    {
        // The menu acts on the selected grid rows. It stops with a status message when no rows are
        // selected or the rows span more than one discipline.
        var rows = _scopeGrid.SelectedItems.OfType<QuotationScopeRow>().ToArray();
        if (rows.Length == 0) { _status.Text = En("Select one or more RFQ items first", "اختر بندًا أو أكثر أولًا"); return; }
        var disciplines = rows.Select(r => r.Line.Discipline).Distinct().ToArray();
        if (disciplines.Length != 1) { _status.Text = En("Select items from one discipline for a family override", "اختر بنود تخصص واحد لتصحيح العائلة"); return; }
        var menu = NewQuotationMenu();
        var edit = new MenuItem { Header = En("Edit RFQ fields…", "تعديل بيانات طلب السعر…") };
        edit.Click += async (_, _) => await EditRfqItemFieldsAsync(rows);
        menu.Items.Add(edit);
        var split = new MenuItem { Header = En("Create / split into new group…", "إنشاء / فصل في مجموعة جديدة…") };
        split.Click += async (_, _) => await SetManualGroupAsync(rows, true);
        menu.Items.Add(split);
        var rename = new MenuItem { Header = En("Rename current group…", "إعادة تسمية المجموعة الحالية…") };
        rename.Click += async (_, _) => await RenameManualGroupAsync(rows[0]);
        menu.Items.Add(rename);
        var merge = new MenuItem { Header = En("Merge selected compatible groups", "دمج المجموعات المتوافقة المحددة") };
        merge.Click += async (_, _) => await MergeCompatibleGroupsAsync(rows);
        menu.Items.Add(merge);
        var move = new MenuItem { Header = En("Move to compatible group", "نقل إلى مجموعة متوافقة") };
        // Move targets are the scopes of the same discipline, one per distinct name. Choosing one
        // sets each row's item override to that scope's FamilyId and name.
        foreach (var target in _scopes.Where(s => s.Discipline == disciplines[0]).DistinctBy(s => s.Name)) { var item = new MenuItem { Header = target.Name }; item.Click += async (_, _) => { foreach (var row in rows) { var o = ItemOverride(row.Line.BoqItemId); o.CustomGroupKey = target.FamilyId; o.GroupName = target.Name; o.UpdatedAtUtc = DateTimeOffset.UtcNow; } await SaveRfqOverridesAndRefreshAsync(); }; move.Items.Add(item); }
        menu.Items.Add(move);
        menu.Items.Add(new Separator());
        var automatic = new MenuItem { Header = En("Use automatic RFQ classification", "استخدام التصنيف التلقائي") };
        // Removing the override records returns the item to automatic classification.
        automatic.Click += async (_, _) => { foreach (var row in rows) { _viewModel.State.Procurement.RfqItemOverrides.RemoveAll(o => o.BoqItemId == row.Line.BoqItemId); _viewModel.State.Procurement.RfqFamilyOverrides.RemoveAll(o => o.BoqItemId == row.Line.BoqItemId); } await SaveRfqOverridesAndRefreshAsync(); };
        menu.Items.Add(automatic);
        menu.Items.Add(new Separator());
        // Only families whose third tuple value matches the discipline are listed, with the second
        // value as the header. Choosing one creates or updates a family override per row with the
        // first value as FamilyId.
        foreach (var family in new SelectedItemProcurementEngine().AvailableRfqFamilies.Where(f => f.Item3 == disciplines[0]))
        {
            var item = new MenuItem { Header = family.Item2 };
            // The family correction is kept as the item's RfqFamilyOverride, which the scope build reads.
            item.Click += async (_, _) => { foreach (var row in rows) { var o = _viewModel.State.Procurement.RfqFamilyOverrides.FirstOrDefault(f => f.BoqItemId == row.Line.BoqItemId); if (o is null) _viewModel.State.Procurement.RfqFamilyOverrides.Add(o = new RfqFamilyOverride { BoqItemId = row.Line.BoqItemId }); o.FamilyId = family.Item1; o.UpdatedAtUtc = DateTimeOffset.UtcNow; } await SaveRfqOverridesAndRefreshAsync(); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
    /// <summary>
    /// Returns the existing item override for the BOQ id, or adds an empty one to state, so callers
    /// can set fields on the result directly.
    /// </summary>
    RfqItemOverride ItemOverride(Guid id)
    {
        var row = _viewModel.State.Procurement.RfqItemOverrides.FirstOrDefault(o => o.BoqItemId == id);
        if (row is not null) return row;
        row = new RfqItemOverride { BoqItemId = id };
        _viewModel.State.Procurement.RfqItemOverrides.Add(row);
        return row;
    }
    async Task SetManualGroupAsync(IReadOnlyList<QuotationScopeRow> rows, bool requestName)
    {
        // The default name is the first row's family name. When a name is requested, a cancelled
        // form or blank name aborts without changes, and the entered name is trimmed.
        var name = rows[0].Line.FamilyName;
        if (requestName)
        {
            var result = ShowProcurementForm(En("New RFQ group", "مجموعة طلب سعر جديدة"), [("Name", "Group name", "اسم المجموعة", name)]);
            if (result is null || string.IsNullOrWhiteSpace(result["Name"])) return;
            name = result["Name"].Trim();
        }
        // A stable project-local key is needed even before any
        // discipline-specific RFQ exists.
        var key = Guid.NewGuid().ToString("N");
        // All rows receive the same freshly generated key, so they form one new group even if they
        // previously belonged to different groups.
        foreach (var row in rows) { var item = ItemOverride(row.Line.BoqItemId); item.CustomGroupKey = key; item.GroupName = name; item.UpdatedAtUtc = DateTimeOffset.UtcNow; }
        await SaveRfqOverridesAndRefreshAsync();
    }
}
