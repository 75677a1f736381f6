/*
 * Builds the draft actions menu for the quotation center and supplies helpers for preparing
 * supplier quotation requests from selected bill items. Each menu entry hands off to an async
 * operation. The static helpers pick out generated attachments, narrow a scope to chosen item ids,
 * prepare a batch, and match a new draft to an earlier one. The instance helpers read the filter
 * and search controls, and check whether a pending request still fits the current state and
 * selection before its result is used.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    private async void SaveEmailTemplate_Click(object sender, RoutedEventArgs e) => await SaveEmailTemplateAsync();
    private async void DeleteEmailTemplate_Click(object sender, RoutedEventArgs e) => await DeleteEmailTemplateAsync();
    private void NewQuotation_Click(object sender, RoutedEventArgs e)
    {
        var m = NewQuotationMenu();
        // The review entry is added only while the edited draft reports a generated-content
        // conflict, so it comes before the fixed entries.
        if (_editingDraft?.GeneratedContentConflict == true)
        {
            var review = new MenuItem { Header = Lq("Review and replace generated items", "مراجعة واستبدال البنود المولّدة") };
            review.Click += async (_, _) => await ResolveGeneratedContentAsync();
            m.Items.Add(review);
        }
        var delete = new MenuItem { Header = Lq("Delete draft", "حذف المسودة") };
        delete.Click += async (_, _) => await DeleteSelectedDraftAsync();
        m.Items.Add(delete);
        var restore = new MenuItem { Header = Lq("Restore deleted drafts", "استعادة المسودات") };
        restore.Click += async (_, _) => await RestoreDraftsAsync();
        m.Items.Add(restore);
        var eml = new MenuItem { Header = Lq("Create offline .eml draft", "إنشاء مسودة .eml بدون إرسال") };
        eml.Click += async (_, _) => await CreateHandoffDraftAsync();
        m.Items.Add(eml);
        var send = new MenuItem { Header = Lq("Send all reviewed suppliers", "إرسال لكل الموردين الذين تمت مراجعتهم") };
        // false sends to every reviewed supplier, while the retry entry below passes true to limit
        // the same send to failed suppliers.
        send.Click += async (_, _) => await SendAllReadySuppliersAsync(false);
        m.Items.Add(send);
        var retryFailed = new MenuItem { Header = Lq("Retry failed suppliers only", "إعادة محاولة الموردين الفاشلين فقط") };
        retryFailed.Click += async (_, _) => await SendAllReadySuppliersAsync(true);
        m.Items.Add(retryFailed);
        var resume = new MenuItem { Header = Lq("Resume saved batch", "متابعة طلب محفوظ") };
        resume.Click += (_, _) => ShowSavedBatches();
        m.Items.Add(resume);
        m.IsOpen = true;
    }

    private static RoutedEventHandler ClickAction(Action action) => (_, _) => action();

    private void WatchMailField(TextBox box) => box.TextChanged += (_, _) => MailFieldChanged(box);

    private static bool IsActiveGeneratedAttachment(RfqAttachment item, RfqEmailDraft draft) =>
        item.IsGeneratedRfq && item.DraftId == draft.Id && !item.IsDeleted;

    /// <summary>
    /// Adds a file existence check, so an attachment whose file is gone from disk counts as active
    /// but not available.
    /// </summary>
    private static bool IsAvailableGeneratedAttachment(RfqAttachment item, RfqEmailDraft draft) =>
        item.IsGeneratedRfq && item.DraftId == draft.Id && !item.IsDeleted && File.Exists(item.Path);

    /// <summary>
    /// The state check uses reference equality, so a reloaded state fails even with equal contents;
    /// a cancelled token, a changed context revision, or a changed selection key each mark the
    /// request stale.
    /// </summary>
    private bool RequestContextStillCurrent(CancellationToken token, ProjectState state, RfqWorkspaceContext context, Guid contextId, long revision, string key) =>
        !token.IsCancellationRequested && ReferenceEquals(state, _viewModel.State) && context.Matches(state, contextId, revision, key) && CurrentSelectionKey() == key;

    /// <summary>
    /// The with-expression copies the other scope fields and replaces only Lines; an empty id set
    /// leaves an empty line array.
    /// </summary>
    private static ProcurementScope RestrictScopeToItems(ProcurementScope s, HashSet<Guid> ids) =>
        s with { Lines = s.Lines.Where(l => ids.Contains(l.BoqItemId)).ToArray() };

    private static PreparedRfqBatch PrepareSelectedRequest(ProjectState state, ProjectState snapshot, HashSet<Guid> ids, RfqBatch? previous, ProcurementScope[] selectedScopes, VendorRecommendation[] selections, CancellationToken token)
    {
        // With nothing selected, the engine is skipped and an empty batch with no records is
        // returned, keeping the previous reference or an empty string.
        if (ids.Count == 0)
        {
            return new PreparedRfqBatch(new RfqBatch
            {
                ProjectId = state.ProjectId,
                Reference = previous?.Reference ?? "",
                Currency = state.PricingCurrency,
                Language = state.Procurement.EmailLanguage,
                ProcurementMarket = state.Procurement.Market,
                SourceFingerprint = PrepareRFQFromSelectedItemsEngine.SourceFingerprint(snapshot, Array.Empty<Guid>())
            }, Array.Empty<RfqRecord>());
        }
        // Unlike the empty branch, market and language come from the snapshot rather than the live
        // state.
        return new PrepareRFQFromSelectedItemsEngine().Prepare(snapshot, selectedScopes, selections, snapshot.Procurement.Market, snapshot.Procurement.EmailLanguage, token, true, previous?.Reference);
    }

    /// <summary>
    /// Needs the same vendor and either a shared workspace source item or the same family; when ids
    /// is non-empty, the draft must also have generated source items.
    /// </summary>
    private static bool MatchesPriorDraft(RfqEmailDraft d, RfqEmailDraft priorDraft, HashSet<Guid> ids) =>
        (ids.Count == 0 || d.GeneratedSourceItemIds.Count > 0)
        && d.Recipient.VendorId == priorDraft.Recipient.VendorId
        && (d.WorkspaceSourceItemIds.Intersect(priorDraft.WorkspaceSourceItemIds).Any() || d.Recipient.FamilyId == priorDraft.Recipient.FamilyId);

    /// <summary>
    /// A selected index of 0 or -1 means no restriction for that filter.
    /// </summary>
    private bool ScopeMatchesFilters(ProcurementScope s) =>
        (_disciplineFilter.SelectedIndex <= 0 || s.Discipline.ToString() == _disciplineFilter.SelectedItem?.ToString())
        && (_packageFilter.SelectedIndex <= 0 || s.Package == _packageFilter.SelectedItem?.ToString())
        && (_familyFilter.SelectedIndex <= 0 || s.Name == _familyFilter.SelectedItem?.ToString());

    /// <summary>
    /// An empty search text matches every line, since every string contains the empty string.
    /// </summary>
    private bool LineMatchesSearch(ProcurementLine l) =>
        (l.OriginalDescription + " " + l.Size + " " + l.FamilyName).Contains(_scopeSearch.Text, StringComparison.OrdinalIgnoreCase);

    private QuotationScopeRow CreateScopeRow(ProcurementLine l, RfqWorkspaceContext? context) =>
        new QuotationScopeRow(l)
        {
            Included = context is not null && context.Inclusion.GetValueOrDefault(l.BoqItemId, context.ItemIds.Contains(l.BoqItemId)),
            InclusionChanged = ScopeInclusionChanged
        };
}
