/*
 * Converters turn quotation statuses and comparison-matrix cells into Arabic or English labels,
 * brushes and booleans for WPF bindings, while the control's partial methods refresh procurement
 * data, load recent email recipients and restore deleted RFQ drafts. The procurement refresh
 * builds a change key and skips work when nothing it covers has changed. The recipient refresh
 * clears the list, records a scope and writes loaded contacts back only if the account and scope
 * still match. The fields _procurementRefreshKey and _recipientHistoryScope carry this state
 * between calls.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Persistence;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;

namespace RenriRio.Wpf;

/// <summary>
/// One comparison matrix row, whose Offers dictionary maps a string key to a ComparisonLineView.
/// </summary>
public sealed record QuotationMatrixRow(string Description, decimal Quantity, Dictionary<string, ComparisonLineView> Offers);

/// <summary>Quotation tracker status labels with the interface direction.</summary>
public sealed class QuotationStatusTextConverter(Func<bool> arabic) : IValueConverter
{
    /// <summary>
    /// The arabic delegate is called on each conversion, so a language switch shows on the next
    /// re-evaluated binding. In English only UnderReview gets a spaced label; other statuses use
    /// the enum name. A null value gives the select prompt, and any other non-status value gives
    /// the all-statuses label.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is SupplierQuotationStatus status
        ? (arabic() ? status switch
        {
            SupplierQuotationStatus.Received => "مستلم",
            SupplierQuotationStatus.UnderReview => "قيد المراجعة",
            SupplierQuotationStatus.Accepted => "مقبول",
            SupplierQuotationStatus.Rejected => "مرفوض",
            SupplierQuotationStatus.Expired => "منتهي",
            _ => "إصدار سابق"
        } : status == SupplierQuotationStatus.UnderReview ? "Under review" : status.ToString())
        : (value is null ? (arabic() ? "اختر الحالة" : "Select status") : (arabic() ? "كل الحالات" : "All statuses"));

    /// <summary>
    /// Binding.DoNothing leaves the source unchanged in a two-way binding.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Accessible status meaning supplied alongside the existing status text.</summary>
public sealed class QuotationStatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Accepted and UnderReview get their own fill; every other value, null included, gets the
    /// third color. A new brush is created on each call.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new SolidColorBrush(value is SupplierQuotationStatus.Accepted ? Color.FromRgb(211, 237, 222) : value is SupplierQuotationStatus.UnderReview ? Color.FromRgb(250, 235, 197) : Color.FromRgb(222, 231, 243));

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Row and cell selection without needing a binding per matrix cell.</summary>
public sealed class QuotationMatrixSelectionConverter : IMultiValueConverter
{
    /// <summary>
    /// Needs at least two values. The cell is highlighted only when values[0] is a
    /// ComparisonLineView and the same reference as values[1], because == on object compares
    /// references; two nulls stay transparent.
    /// </summary>
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values[0] is ComparisonLineView && values[0] == values[1] ? new SolidColorBrush(Color.FromRgb(205, 225, 255)) : Brushes.Transparent;

    /// <summary>
    /// Only one-way bindings are supported.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] types, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Reveals the quotation value cell only when the supplier has that item.</summary>
public sealed class QuotationOfferExistsConverter : IValueConverter
{
    /// <summary>
    /// True for any offer; null, such as a supplier without that item, gives false.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is ComparisonLineView;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Quotation import, procurement selection, intake, and workbook comparison.</summary>
public sealed partial class QuotationCenterControl : System.Windows.Controls.UserControl
{
    private async Task RefreshProcurementExperienceAsync()
    {
        try
        {
            // Runs before the state is read, so the key reflects recovered mail.
            await RecoverMailAsync();
            ProjectState project = _viewModel.State;
            IReadOnlyList<BoqItem> scopeItems = new QuotationCenterHandoffService().Resolve(project).Items;
            // Any change to the project, RFQ, handoff revision, intelligence revision, scope
            // fingerprint or a vendor's UpdatedAtUtc ticks changes the key; a missing RFQ leaves
            // empty segments.
            string key = $"{project.ProjectId}|{project.Procurement.CurrentRfq?.Id}|{project.Procurement.CurrentRfq?.HandoffRevision}|{project.Procurement.Intelligence.Revision}|"
                + RfqWorkspaceContext.Fingerprint(project, scopeItems.Select(i => i.Id), project.Procurement.SelectedVendorFamilyKeys)
                + string.Join(";", project.Vendors.Select(v => v.Id + ":" + v.UpdatedAtUtc.Ticks));
            // Same key as the last completed refresh, so nothing covered has changed.
            if (key == _procurementRefreshKey)
            {
                return;
            }

            // The key is stored below only if _procurementRefreshGeneration equals this value
            // after the refresh.
            long generation = _procurementRefreshGeneration + 1;
            long? requestedHandoffRevision = project.Procurement.CurrentRfq?.HandoffRevision;
            await RefreshProcurementAsync();
            // The key is kept only if no other refresh ran, the state object and handoff revision
            // are unchanged, and a recommendation cancellation exists uncancelled; a null source
            // compares as null, not false, so the key is not kept. Otherwise the next call
            // refreshes again.
            if (generation == _procurementRefreshGeneration && ReferenceEquals(project, _viewModel.State)
                && requestedHandoffRevision == project.Procurement.CurrentRfq?.HandoffRevision
                && _recommendationCancellation?.IsCancellationRequested == false)
            {
                _procurementRefreshKey = key;
            }
        }
        catch (Exception exception)
        {
            // The key stays unchanged on failure, so the next call retries.
            _status.Text = exception.Message;
        }
    }

    private async Task RefreshRecipientExperienceAsync()
    {
        EmailAccountConnection? account = _mailAccount;
        string scope = $"{MailApplicationAccount()}|{account?.AccountId}|{account?.EmailAddress}";
        // Cleared before any check, so contacts from a previous account never remain.
        _recentRecipients = [];
        _recipientHistoryScope = scope;

        // No connected account is not an error; the recent recipients simply stay empty.
        if (account?.Status != EmailConnectionStatus.Connected)
        {
            return;
        }

        try
        {
            RfqRecipientHistoryStore store = RecipientHistoryStore();
            // Collects the communications of every batch in the project.
            RfqCommunicationRecord[] projectRecords = [.. _viewModel.State.Procurement.Batches.SelectMany(batch => batch.Communications)];
            TrackedRfqMail[] trackedSends = [];

            // The tracked sends are optional; the accepted contacts below still
            // load when they cannot be read.
            if (Window.GetWindow(this) is MainWindow window)
            {
                try
                {
                    // Read only when the control is hosted in a MainWindow.
                    trackedSends = await window.ReadTrackedSendsAsync(account.AccountId);
                }
                // An unreadable optional reply ledger must not produce a second,
                // misleading startup error.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
                {
                    Trace.WriteLine("RFQ recipient history: the optional reply ledger could not be read.");
                }
            }

            // Recovery runs before loading so recovered contacts appear in the loaded list.
            await store.RecoverAcceptedAsync(account, projectRecords, trackedSends);
            IReadOnlyList<RfqRecipientHistoryEntry> contacts = await store.LoadAsync(account);
            // Reference comparison: a later account change or refresh makes this result stale.
            if (_mailAccount == account && _recipientHistoryScope == scope)
            {
                _recentRecipients = contacts;
                // Only the account and scope that started this load may replace
                // the recent recipients; a failure preserves the typed draft.
                foreach (Action refresh in _refreshRecipientSuggestions) refresh();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Other exception types propagate to the caller.
            _status.Text = Lq("Recent recipients could not be loaded. Your draft is preserved.", "تعذر تحميل المستلمين السابقين. المسودة محفوظة.");
        }
    }

    // Drafts marked as deleted in the active or prepared batch are restored and
    // the restoration is recorded in each draft's audit trail.
    private async Task RestorePersistedRfqDraftsAsync()
    {
        // The active batch takes priority over the prepared one.
        RfqBatch? batch = _activeBatch ?? _prepared?.Batch;
        if (batch is null)
        {
            return;
        }

        foreach (RfqEmailDraft draft in batch.Emails.Where(e => e.IsDeleted))
        {
            draft.IsDeleted = false;
            // Looks in the project state first, then in the prepared RFQs.
            RfqRecord? rfq = _viewModel.State.Rfqs.FirstOrDefault(r => r.Id == draft.RfqId) ?? _prepared?.Rfqs.FirstOrDefault(r => r.Id == draft.RfqId);
            if (rfq is not null)
            {
                // A restored RFQ returns to review if it needs one, otherwise to Sent.
                rfq.Status = rfq.RequiresReview ? RfqStatus.PendingReview : RfqStatus.Sent;
            }

            draft.Audit.Add(new QuotationAuditEntry { Action = "DRAFT_RESTORED", Details = draft.Recipient.VendorName });
        }

        // A fresh array makes the list rebind to the restored drafts.
        _emailSelect.ItemsSource = batch.Emails.ToArray();
        _emailSelect.SelectedIndex = 0;
        // Only an active batch is saved; prepared-batch changes stay in memory.
        if (_activeBatch is not null)
        {
            await _viewModel.SaveStateAsync();
        }
    }
}
