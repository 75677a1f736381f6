/*
 * Drives the supplier-email side of the quotation center: a vendor details panel, RFQ workbook
 * export and preview, the Microsoft sender connection, sending RFQ emails one at a time or in
 * bulk, and adding attachments. Most actions first call SaveDraftAsync(true) so the batch and its
 * generated RFQ attachments match the editor. They then read the selected RfqEmailDraft from
 * _emailSelect and the current _activeBatch. Sends are serialized by _mailSending through
 * SetMailSending, and their result text goes into _mailSendOutcome, which is copied to _status at
 * the end. Connection problems are kept in _mailConnectionFailure, which
 * RefreshMicrosoftEmailStatusAsync lays over the provider's reported status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RenriRio.Core.Abstractions;
using System.Security.Cryptography;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Email;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Returns silently unless a VendorRecommendation is selected. Each text line becomes its own
    /// TextBlock, with the label before the first ": " kept apart from the value so that Arabic
    /// values can flow right to left.
    /// </summary>
    void ShowVendorDetails()
    {
        if (_recommended.SelectedItem is not VendorRecommendation r) return;
        var v = r.Vendor; var c = r.Contact;
        var details = $"{v.SupplierName}\n{v.VendorType}\n{v.Country} · {v.Region} · {v.City}\nCoverage: {v.CoverageArea}\nManufacturer: {r.Manufacturer?.Name ?? "Not verified"}\nFamily: {r.FamilyId}\n\nDepartment: {c?.Department}\nContact: {c?.Name}\nEmail: {r.Recipient}\nSecondary email: {c?.SecondaryEmail}\nOffice: {c?.Telephone}\nMobile: {c?.Mobile}\nWebsite: {v.Website}\n\n{r.Reason}\nAuthorization: {(r.Authorized ? "Verified" : "NO VERIFIED AUTHORIZATION CLAIM")}\nProject approval: {(r.ProjectApproved ? "Verified" : "NO VERIFIED PROJECT APPROVAL")}\nSource: {r.FamilyEvidence.SourceReference}\n{r.FamilyEvidence.SourceUrl}\nLast verified: {r.FamilyEvidence.LastVerifiedAtUtc:g}\n{r.ContactState}";
        // The Arabic text replaces the English text entirely rather than adding to it. The reason
        // goes through ProcurementReasonConverter with a delegate that returns true, and
        // ContactState goes through LocalizationService.Ui.
        if (Ar) details = $"{v.SupplierName}\n{v.VendorType}\n{v.Country} · {v.Region} · {v.City}\nنطاق التغطية: {v.CoverageArea}\nالمصنّع: {r.Manufacturer?.Name ?? "غير موثّق"}\nالعائلة: {r.FamilyId}\n\nالقسم: {c?.Department}\nمسؤول الاتصال: {c?.Name}\nالبريد: {r.Recipient}\nالبريد الإضافي: {c?.SecondaryEmail}\nهاتف المكتب: {c?.Telephone}\nالمحمول: {c?.Mobile}\nالموقع الإلكتروني: {v.Website}\n\n{new ProcurementReasonConverter(() => true).Convert(r.Reason, typeof(string), null!, CultureInfo.InvariantCulture)}\nالتفويض: {(r.Authorized ? "موثّق" : "لا يوجد تفويض موثّق")}\nاعتماد المشروع: {(r.ProjectApproved ? "موثّق" : "لا يوجد اعتماد موثّق للمشروع")}\nالمصدر: {r.FamilyEvidence.SourceReference}\n{r.FamilyEvidence.SourceUrl}\nآخر تحقق: {r.FamilyEvidence.LastVerifiedAtUtc:g}\n{Services.LocalizationService.Ui(r.ContactState)}";
        // Any focus overlay already showing is restored first, before the new details view is
        // opened.
        if (_focusOverlay is not null) RestoreQuotationFocus();
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new Image { Source = (System.Windows.Media.ImageSource?)new VendorLogoConverter().Convert(r.LogoKey, typeof(System.Windows.Media.ImageSource), null!, CultureInfo.InvariantCulture), Width = 120, Height = 60, HorizontalAlignment = HorizontalAlignment.Left });
        // The vendor's own logo source wins whenever it is non-empty. Otherwise the manufacturer's
        // is used, and with no manufacturer it is null, which concatenates as empty text.
        var source = v.LogoSource.Length > 0 ? v.LogoSource : r.Manufacturer?.LogoSource;
        var sourceUrl = v.LogoSourceUrl.Length > 0 ? v.LogoSourceUrl : r.Manufacturer?.LogoSourceUrl;
        // The combined text is split on '\n', so multi-line Summary and Source values also yield
        // one TextBlock per line.
        foreach (var line in (details + "\n\n" + Lq("Logo source: ", "مصدر الشعار: ") + source + "\n" + sourceUrl + "\n\n" + r.Display.Summary + "\n\n" + Lq("Contact sources:\n", "مصادر الاتصال:\n") + r.Display.Source).Split('\n'))
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 53, 111)), Margin = new Thickness(0, 0, 0, 5) };
            var separator = line.IndexOf(": ", StringComparison.Ordinal);
            var value = separator < 0 ? line : line[(separator + 2)..];
            if (separator >= 0) text.Inlines.Add(new Run(line[..(separator + 2)]));
            // The value is treated as Arabic if any character falls in the Unicode Arabic block
            // U+0600–U+06FF.
            var flow = Regex.IsMatch(value, @"[\u0600-\u06ff]") ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            text.Inlines.Add(new Run(value) { FlowDirection = flow });
            // Only unlabeled lines get a block-level flow direction and an alignment set by the UI
            // language. Labeled lines set the direction on the value run alone.
            if (separator < 0) { text.FlowDirection = flow; text.TextAlignment = Ar ? TextAlignment.Right : TextAlignment.Left; }
            panel.Children.Add(text);
        }
        panel.Children.Add(AsyncButtonq("Report incorrect information", "الإبلاغ عن بيانات خاطئة", ReportVendorDataIssueAsync, false));
        panel.Children.Add(Buttonq("Edit / replace contact", "تعديل / استبدال الاتصال", () => EditManagedVendors(false), false));
        ShowQuotationFocus(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Lq("Vendor details", "تفاصيل المورد"), () => { });
    }

    /// <summary>
    /// Requires a selected draft and its latest non-deleted generated RFQ attachment, whose file
    /// name becomes the dialog's default. The save beforehand regenerates that attachment.
    /// </summary>
    async Task ExportBatchAsync()
    {
        await SaveDraftAsync(true);
        var draft = _activeBatch is not null && _emailSelect.SelectedItem is RfqEmailDraft selected ? selected : throw new InvalidOperationException("Select a supplier RFQ to export.");
        var attachment = _activeBatch!.Attachments.LastOrDefault(item => item.IsGeneratedRfq && item.DraftId == draft.Id && !item.IsDeleted) ?? throw new InvalidOperationException("RFQ attachment could not be generated.");
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = Lq("Export RFQ", "تصدير طلب الأسعار"), Filter = "Excel Workbook (*.xlsx)|*.xlsx", DefaultExt = ".xlsx", AddExtension = true, FileName = attachment.FileName };
        if (Directory.Exists(_viewModel.State.LastRfqFolder)) dialog.InitialDirectory = _viewModel.State.LastRfqFolder;
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // After the dialog closes, the draft is saved again and the selection is re-read. The
        // export uses this second read, not the draft found before the dialog opened.
        await SaveDraftAsync(true);
        var currentDraft = _activeBatch is not null && _emailSelect.SelectedItem is RfqEmailDraft current ? current : throw new InvalidOperationException("Select a supplier RFQ to export.");
        // The export works on a clone of the state, so the background Task.Run never touches the
        // live state. OutputIdentity is copied onto the clone explicitly. Single throws if the
        // batch or draft id is missing from the clone.
        var exportState = RfqClone(_viewModel.State);
        exportState.OutputIdentity = _viewModel.State.OutputIdentity;
        var exportBatch = exportState.Procurement.Batches.Single(b => b.Id == _activeBatch!.Id);
        var exportDraft = exportBatch.Emails.Single(d => d.Id == currentDraft.Id);
        // Export sends nothing, so the coordinator gets no recipient history store and no undo
        // wait.
        var coordinator = new RfqEmailSendCoordinator(_microsoftEmail, new Infrastructure.Export.RfqGroupedWorkbookExporter(), null, null);
        var path = await Task.Run(() => coordinator.ExportCurrentAttachment(exportState, exportBatch, exportDraft, dialog.FileName));
        // If the active project changed while the export ran, the folder is not remembered and no
        // status is shown.
        if (exportState.ProjectId != _viewModel.State.ProjectId) return;
        // GetDirectoryName returns null for a root path, and in that case the last remembered
        // folder is kept.
        _viewModel.State.LastRfqFolder = Path.GetDirectoryName(path) ?? _viewModel.State.LastRfqFolder;
        await _viewModel.SaveStateAsync(); _status.Text = Lq("RFQ workbook exported", "تم تصدير ملف طلب الأسعار");
    }
    Task PreviewRfqAsync() => ShowLiveRfqSheetAsync();

    /// <summary>
    /// Opens the generated workbook for the selected draft with the shell's default handler for its
    /// file type. A missing or zero-length file counts as a generation failure, and no email is
    /// sent.
    /// </summary>
    async Task OpenCurrentRfqWorkbookAsync()
    {
        await SaveDraftAsync(true);
        var draft = _emailSelect.SelectedItem as RfqEmailDraft ?? throw new InvalidOperationException("Select a supplier to preview its RFQ.");
        var attachment = _activeBatch!.Attachments.LastOrDefault(a => a.IsGeneratedRfq && a.DraftId == draft.Id && !a.IsDeleted) ?? throw new InvalidOperationException("RFQ attachment could not be generated.");
        if (!File.Exists(attachment.Path) || new FileInfo(attachment.Path).Length == 0) throw new IOException("RFQ attachment could not be generated.");
        _status.Text = Lq("Supplier RFQ preview created · no email sent", "تم إنشاء معاينة طلب المورد · لم يتم إرسال بريد");
        Process.Start(new ProcessStartInfo(attachment.Path) { UseShellExecute = true });
    }

    async Task RefreshMicrosoftEmailStatusAsync()
    {
        try
        {
            var connection = await _microsoftEmail.GetConnectionAsync();
            // A failure recorded earlier by a connect or a send downgrades a Connected status to
            // Failed with that reason, so the UI still asks for a reconnect even when the provider
            // reports a connection.
            if (_mailConnectionFailure.Length > 0 && connection.Status == EmailConnectionStatus.Connected) connection = connection with { Status = EmailConnectionStatus.Failed, BlockingReason = _mailConnectionFailure };
            _mailAccount = connection;
            _microsoftConnected = connection.Status == EmailConnectionStatus.Connected;
            _emailAccountStatus.Foreground = new System.Windows.Media.SolidColorBrush(connection.Status == EmailConnectionStatus.Connected ? System.Windows.Media.Color.FromRgb(28, 122, 78) : System.Windows.Media.Color.FromRgb(184, 92, 34));
            // The Arabic message maps the status to its own wording and passes the blocking reason
            // through MailError only when one exists.
            _emailAccountStatus.Text = connection.Status == EmailConnectionStatus.Connected ? Lq($"Microsoft connected · {connection.EmailAddress} · default sender", $"Microsoft متصل · {connection.EmailAddress} · المرسل الافتراضي") : Lq($"Microsoft email: {connection.Status}. {connection.BlockingReason}", "بريد Microsoft: " + (connection.Status == EmailConnectionStatus.NotConfigured ? "غير مهيأ" : connection.Status == EmailConnectionStatus.Failed ? "يلزم إعادة الربط" : "غير متصل") + ". " + (connection.BlockingReason.Length > 0 ? MailError(connection.BlockingReason) : ""));
            UpdateEmailActionHierarchy();
            UpdateConnectEmailAction();
            await RefreshRecipientHistoryAsync();
        }
        catch (Exception ex) { _mailAccount = null; _recentRecipients = []; _mailConnectionFailure = ex.Message; _microsoftConnected = false; _emailAccountStatus.Text = MailError(ex.Message); UpdateEmailActionHierarchy(); UpdateConnectEmailAction(); }
    }

    /// <summary>
    /// Does nothing while a connect or a send is in progress. The finally block resets the flag and
    /// the button states on success, on failure and on the early return.
    /// </summary>
    async Task ConnectMicrosoftEmailAsync()
    {
        if (_mailConnecting || _mailSending) return;
        // The old failure is cleared before connecting; otherwise the refresh after a successful
        // connect would downgrade the new connection to Failed again.
        _mailConnecting = true; _mailConnectionFailure = ""; UpdateConnectEmailAction();
        try { await _microsoftEmail.ConnectAsync(); await RefreshMicrosoftEmailStatusAsync(); return; }
        catch (Exception ex) { _mailConnectionFailure = MailError(ex.Message); _emailAccountStatus.Text = _mailConnectionFailure; _microsoftConnected = false; }
        finally { _mailConnecting = false; UpdateConnectEmailAction(); UpdateEmailActionHierarchy(); }
    }

    async Task DisconnectMicrosoftEmailAsync()
    {
        // Disconnects only after the user confirms, then refreshes so the status and the buttons
        // show the disconnected account.
        if (!_interaction.Confirm(Lq("Disconnect the Microsoft sender account on this Windows user profile?", "قطع اتصال حساب Microsoft المرسل من مستخدم Windows الحالي؟"), "Email Accounts")) return;
        await _microsoftEmail.DisconnectAsync(); await RefreshMicrosoftEmailStatusAsync();
    }
    Task SendTestEmailAsync() => SendSupplierEmailAsync(testToSelf: true);
    Task SendSelectedSupplierAsync() => SendSupplierEmailAsync(testToSelf: false);

    /// <summary>
    /// Sends the selected draft through RfqEmailSendCoordinator, either to the user as a test or to
    /// the supplier. Any exception, including a refused resend prompt, ends the send without
    /// rethrowing, and the outcome text ends up in _status.
    /// </summary>
    async Task SendSupplierEmailAsync(bool testToSelf)
    {
        if (_mailSending) return;
        SetMailSending(true); _mailSendOutcome = "";
        try
        {
            // The state reference is taken before saving. If SaveDraftAsync leaves a different
            // State object in place, the project changed, and the send is aborted.
            var state = _viewModel.State;
            await SaveDraftAsync(true);
            if (!ReferenceEquals(state, _viewModel.State)) throw new InvalidOperationException("The active project changed. Reopen the draft before sending.");
            if (_emailSelect.SelectedItem is not RfqEmailDraft draft || _activeBatch is null) throw new InvalidOperationException("Select an email draft before sending.");
            // Pushes the editor contents into the draft after the batch save and marks the draft
            // reviewed before it goes to the coordinator.
            SaveEditorToDraft();
            draft.Reviewed = true;
            var batch = _activeBatch;
            // A test send takes precedence. Otherwise a draft the policy marks as manual is sent
            // in Manual mode, and every other draft in Supplier mode.
            var mode = testToSelf ? RfqSendMode.Test : RfqMailDraftPolicy.IsManual(draft) ? RfqSendMode.Manual : RfqSendMode.Supplier;
            // The undo wait is bound to the captured state and batch, so a later project switch
            // cannot redirect it.
            var coordinator = new RfqEmailSendCoordinator(_microsoftEmail, new Infrastructure.Export.RfqGroupedWorkbookExporter(), RecipientHistoryStore(), token => WaitForUndoAsync(state, batch, token)) { SessionVendors = _sessionVendors };
            _status.Text = Lq("Sending · validating recipients and attachments…", "جارٍ الإرسال · التحقق من المستلمين والمرفقات…");
            EmailSendResult result;
            // An uncertain earlier submission and a duplicate of an accepted unchanged message
            // both lead to one confirmation prompt. Confirming retries once with allowResend:
            // true, and declining returns.
            try { result = await coordinator.SendAsync(state, batch, draft, OutboundFolder(batch, draft, "Sent"), mode, engineerConfirmed: true); }
            catch (RfqSubmissionUncertainException) { if (!_interaction.Confirm(Lq("The previous send has no confirmed result. Check Sent Items first. Send another copy?", "لم نتأكد من نتيجة الإرسال السابق. راجع العناصر المرسلة أولًا. هل تريد إرسال نسخة أخرى؟"), Lq("Confirm resend", "تأكيد إعادة الإرسال"))) return; result = await coordinator.SendAsync(state, batch, draft, OutboundFolder(batch, draft, "Sent"), mode, engineerConfirmed: true, allowResend: true); }
            catch (RfqDuplicateSubmissionException) { if (!_interaction.Confirm(Lq("The provider already accepted this unchanged message. Send it again as an explicit resend?", "سبق أن قبل مزود البريد هذه الرسالة دون تغيير. هل تريد إعادة إرسالها صراحة؟"), Lq("Duplicate send protection", "الحماية من تكرار الإرسال"))) return; result = await coordinator.SendAsync(state, batch, draft, OutboundFolder(batch, draft, "Sent"), mode, engineerConfirmed: true, allowResend: true); }
            // Three outcomes: accepted with the recipient actually used, delivery unconfirmed, or
            // failed with the reason passed through MailError.
            _mailSendOutcome = result.Succeeded ? Lq("Provider accepted · ", "قبل مزود البريد الرسالة · ") + result.ActualRecipient : result.DeliveryUncertain ? Lq("Delivery unconfirmed. Check Sent Items.", "الإرسال غير مؤكد. راجع العناصر المرسلة.") : Lq("Sending failed · ", "فشل الإرسال · ") + MailError(result.FailureReason);
            // A failure that mentions "reconnect" is stored as a connection failure, so the
            // refresh below shows the account as needing a reconnect.
            if (!result.Succeeded && result.FailureReason.Contains("reconnect", StringComparison.OrdinalIgnoreCase)) _mailConnectionFailure = MailError(result.FailureReason);
            // A failed audit save keeps the send result and only appends a warning, because the
            // message may already have gone out.
            try { await _viewModel.SaveStateAsync(); } catch (Exception) { _mailSendOutcome += Lq(" · Local audit save failed; check history before retrying.", " · تعذر حفظ السجل محليًا؛ راجع السجل قبل المحاولة مجددًا."); }
            await RefreshMicrosoftEmailStatusAsync();
            if (result.Succeeded) await RefreshRecipientHistoryAsync();
        }
        catch (OperationCanceledException) { _mailSendOutcome = Lq("Send canceled. Your draft is ready to edit.", "أُلغي الإرسال. المسودة جاهزة للتعديل."); }
        catch (Exception ex) { _mailSendOutcome = Lq("Validation required · ", "يلزم التحقق · ") + MailError(ex.Message); }
        finally { SetMailSending(false); if (_mailSendOutcome.Length > 0) _status.Text = _mailSendOutcome; }
    }

    /// <summary>
    /// Bulk send of non-deleted, included, non-manual drafts. With failedOnly only Failed drafts
    /// are taken; otherwise every draft not yet Sent is, including Failed ones.
    /// </summary>
    async Task SendAllReadySuppliersAsync(bool failedOnly)
    {
        if (_mailSending) return;
        SetMailSending(true); _mailSendOutcome = "";
        try
        {
            await SaveDraftAsync(true);
            if (_activeBatch is null) throw new InvalidOperationException("No RFQ batch is ready.");
            var state = _viewModel.State; var batch = _activeBatch;
            var drafts = batch.Emails.Where(d => !d.IsDeleted && !d.Excluded && !RfqMailDraftPolicy.IsManual(d) && (failedOnly ? d.Status == RfqSupplierCommunicationStatus.Failed : d.Status != RfqSupplierCommunicationStatus.Sent)).ToArray();
            if (drafts.Length == 0) throw new InvalidOperationException("No included supplier drafts are ready. Manual drafts use Send direct.");
            var coordinator = new RfqEmailSendCoordinator(_microsoftEmail, new Infrastructure.Export.RfqGroupedWorkbookExporter(), RecipientHistoryStore(), token => WaitForUndoAsync(state, batch, token)) { SessionVendors = _sessionVendors };
            var accepted = 0; var failed = 0;
            foreach (var draft in drafts)
            {
                // Checked before every message: if the project, the batch or the workspace
                // selection key changed, the loop stops. Messages already submitted stay
                // submitted.
                if (!ReferenceEquals(state, _viewModel.State) || !ReferenceEquals(batch, _activeBatch) || batch.WorkspaceSelectionKey != CurrentSelectionKey()) { _mailSendOutcome = Lq("Selection changed · remaining messages were not submitted.", "تغيرت البنود · لم تُرسل الرسائل المتبقية."); return; }
                // The position counts both outcomes. For example, after 2 accepted and 1 failed
                // out of 5, the status reads "4 of 5".
                _status.Text = Lq($"Sending supplier email {accepted + failed + 1} of {drafts.Length}…", $"جارٍ إرسال رسالة المورد {accepted + failed + 1} من {drafts.Length}…");
                // A cancellation is rethrown, which leaves the loop and reaches the outer handler.
                // Any other exception counts as a failure and is recorded on the draft, and the
                // loop goes on to the next draft.
                try { draft.Reviewed = true; if ((await coordinator.SendAsync(state, batch, draft, OutboundFolder(batch, draft, "Sent"), RfqSendMode.Supplier, engineerConfirmed: true)).Succeeded) accepted++; else failed++; }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failed++; draft.LastFailureReason = ex.Message; }
                // The state is saved after every draft, so the audit of earlier messages is
                // persisted even if a later one cancels the run.
                await _viewModel.SaveStateAsync();
            }
            _mailSendOutcome = Lq($"Provider accepted {accepted} · Failed / blocked {failed}", $"قبل مزود البريد {accepted} · فشل / منع {failed}");
            await RefreshRecipientHistoryAsync();
        }
        catch (OperationCanceledException) { _mailSendOutcome = Lq("Send canceled. Your draft is ready to edit.", "أُلغي الإرسال. المسودة جاهزة للتعديل."); }
        catch (Exception ex) { _mailSendOutcome = Lq("Validation required · ", "يلزم التحقق · ") + MailError(ex.Message); }
        finally { SetMailSending(false); if (_mailSendOutcome.Length > 0) _status.Text = _mailSendOutcome; }
    }
    /// <summary>
    /// Builds the path working folder / stage / batch id / draft id. Each id is cut to the first 8
    /// of the 32 hex digits in its "N" format.
    /// </summary>
    string OutboundFolder(RfqBatch batch, RfqEmailDraft draft, string stage) => Path.Combine(Infrastructure.AppStorageOptions.CreateDefault().RfqWorkingFolder, stage, batch.Id.ToString("N")[..8], draft.Id.ToString("N")[..8]);

    /// <summary>
    /// Prepares a preview when neither a prepared nor an active batch exists. Files attach to the
    /// selected draft's id, or to null when no draft is selected. The state is saved only when an
    /// active batch exists.
    /// </summary>
    async Task AddAttachmentsAsync()
    {
        if (_prepared is null && _activeBatch is null) await PreparePreviewAsync();
        var batch = _activeBatch ?? _prepared?.Batch; if (batch is null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = Lq("RFQ attachments", "مرفقات طلب الأسعار"), Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        var files = dialog.FileNames; var draftId = (_emailSelect.SelectedItem as RfqEmailDraft)?.Id;
        // Each file is opened and hashed with SHA-256 on a worker thread. The hash is stored as an
        // uppercase hex string.
        var attachments = await Task.Run(() => files.Select(path => { using var stream = File.OpenRead(path); return new RfqAttachment { DraftId = draftId, Path = path, FileName = Path.GetFileName(path), Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) }; }).ToArray());
        batch.Attachments.AddRange(attachments);
        RefreshAttachmentList(); if (_activeBatch is not null) await _viewModel.SaveStateAsync();
    }
}
