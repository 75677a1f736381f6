/*
 * Builds, lists and opens the RFQ email attachment for the selected draft, and expands, inserts,
 * saves and deletes email templates. Attachment work first writes the editor into the draft and
 * saves it. It then runs the export on a background task and reloads the draft and attachment
 * list. The list also keeps the draft body's generated notice in step with whether a generated
 * file exists on disk. It marks that file stale when the selection's content fingerprint no longer
 * matches. A small modal form helper collects trimmed text fields, such as a template name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Email;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : System.Windows.Controls.UserControl
{
    private async Task AddRfqAttachmentAsync()
    {
        // The editor is written into the draft and saved before the export, so the attachment
        // reflects the text on screen even if the selection check below then throws.
        SaveEditorToDraft();
        await SaveDraftAsync(false);
        if (_activeBatch is null || (_emailSelect.SelectedItem as RfqEmailDraft) is not { } draft)
            throw new InvalidOperationException("Select RFQ items before adding the RFQ attachment.");
        var coordinator = new RfqEmailSendCoordinator(_microsoftEmail, new RfqGroupedWorkbookExporter());
        var folder = OutboundFolder(_activeBatch, draft, "Prepared");
        // The export runs on a thread-pool task. It receives the live state, batch and draft
        // objects directly, not copies.
        await Task.Run(() => coordinator.CreateOrRefreshAttachment(_viewModel.State, _activeBatch, draft, folder));
        await _viewModel.SaveStateAsync();
        LoadEmailDraft();
        // Takes the newest archive record for this draft to append its synchronization status;
        // with no record, only the message is shown.
        var record = _activeBatch.RfqArchive.LastOrDefault(r => r.DraftId == draft.Id);
        _status.Text = Lq("RFQ attachment added and archived", "تمت إضافة ملف طلب الأسعار وأرشفته") + (record is null ? "" : " · " + record.SynchronizationStatus);
    }

    /// <summary>
    /// Regenerates attachments for the current selection. It retries while the project state is
    /// unchanged but the selection moved during generation. It throws if the project itself was
    /// swapped.
    /// </summary>
    private async Task RefreshGeneratedAttachmentsAsync()
    {
        // Capture the exact state, so a callback cannot escape through a later project swap.
        var state = _viewModel.State;
        while (ReferenceEquals(state, _viewModel.State))
        {
            // Returns quietly when no active batch exists after the current RFQ has been ensured.
            await EnsureCurrentRfqAsync();
            if (_activeBatch is null) return;
            var key = CurrentSelectionKey();
            // The callback lets generation check mid-way whether the same state and selection key
            // still apply.
            await GenerateContextAttachmentsAsync(state, _activeBatch, () => ReferenceEquals(state, _viewModel.State) && key == CurrentSelectionKey(), CancellationToken.None);
            // Only a pass whose state and selection both still match refreshes the list. A pass
            // that lost only the selection loops to regenerate for the new one.
            if (ReferenceEquals(state, _viewModel.State) && key == CurrentSelectionKey()) { RefreshAttachmentList(); return; }
        }
        throw new OperationCanceledException("The active project changed during RFQ export.");
    }

    private void RefreshAttachmentList()
    {
        // Before sending starts there is no active batch, so the prepared batch supplies the
        // attachments.
        var batch = _activeBatch ?? _prepared?.Batch;
        var draft = _emailSelect.SelectedItem as RfqEmailDraft;
        IReadOnlyList<RfqAttachment> rows = Array.Empty<RfqAttachment>();
        if (batch is not null && draft is not null)
        {
            // A draft with an empty RfqIds list falls back to its single RfqId.
            var rfqIds = (draft.RfqIds.Count > 0 ? draft.RfqIds : new List<Guid> { draft.RfqId }).ToHashSet();
            // Keeps non-deleted attachments bound to this draft, plus those bound to no draft that
            // have no RFQ or one of the draft's RFQs. For example, an unassigned attachment for
            // RFQ B is hidden from a draft covering only RFQ A.
            rows = batch.Attachments.Where(a => !a.IsDeleted && (a.DraftId == draft.Id || (!a.DraftId.HasValue && (a.RfqId is not { } r || rfqIds.Contains(r))))).ToArray();
        }
        _attachments.ItemsSource = rows;
        // The notice reflects whether a generated RFQ file exists on disk; the returned flag
        // decides whether the body must be reloaded.
        var attachmentChanged = draft is not null && RfqGeneratedContent.SetAttachmentNotice(draft, rows.Any(a => a.IsGeneratedRfq && File.Exists(a.Path)));
        // The body is also reloaded when the user has no unsaved edits, this draft is the one in
        // the editor, and the editor HTML differs from the draft's stored HTML.
        if (draft is not null && (attachmentChanged || (!_bodyDirty && ReferenceEquals(draft, _editingDraft) && _body.Html != draft.BodyHtml)))
        {
            // The flag is restored to its previous value rather than cleared, so a caller that
            // already raised it keeps it raised.
            var old = _loadingProcurement; _loadingProcurement = true;
            _body.LoadSynchronized(draft.Body, draft.BodyHtml, draft.Language);
            // The draft is read back from the editor after loading, so its HTML, text and
            // extracted generated section match what the editor produced.
            draft.BodyHtml = _body.Html; draft.Body = _body.Text; draft.GeneratedSectionHtml = RfqGeneratedContent.Extract(draft.BodyHtml); draft.GeneratedSectionText = RfqGeneratedContent.Plain(draft.GeneratedSectionHtml);
            _loadingProcurement = old;
        }
        var generated = rows.FirstOrDefault(a => a.IsGeneratedRfq);
        _attachmentSummary.Text = generated is null ? Lq("No RFQ attachment", "لا يوجد مرفق طلب سعر") : generated.FileName;
        // With only a prepared batch, a generated attachment always counts as stale. Otherwise it
        // is stale when its stored fingerprint differs from the one computed for the current
        // state, batch and draft.
        var stale = generated is not null && batch is not null && draft is not null && (_activeBatch is null || generated.ContentFingerprint != RfqEmailSendCoordinator.ContentFingerprint(_viewModel.State, batch, draft));
        // Ready also requires the file to exist with a non-zero length, so an empty or missing
        // export shows as not ready.
        var ready = !stale && generated is not null && File.Exists(generated.Path) && new FileInfo(generated.Path).Length > 0;
        // The size comes from the stored FileSizeBytes, not the file on disk; for example 153600
        // bytes shows as 150 KB.
        _attachmentState.Text = stale ? Lq("Selection changed · attachment kept · refresh explicitly", "تغيرت البنود · المرفق محفوظ · حدّثه صراحة")
            : ready ? Lq($"Ready · {generated!.FileSizeBytes / 1024d:N0} KB", $"جاهز · {generated!.FileSizeBytes / 1024d:N0} ك.ب") : Lq("Not ready", "غير جاهز");
        _attachmentState.Foreground = new SolidColorBrush(ready ? Color.FromRgb(28, 122, 78) : Color.FromRgb(173, 91, 24));
        // Prefers the generated attachment; with no rows the selection becomes null.
        _attachments.SelectedItem = generated ?? rows.FirstOrDefault();
        UpdateEmailActionHierarchy();
    }
    private void OpenSelectedAttachment()
    {
        if (_attachments.SelectedItem is not RfqAttachment attachment) return;
        if (!File.Exists(attachment.Path)) throw new FileNotFoundException("The RFQ attachment is no longer available.", attachment.Path);
        // Shell execution opens the file in whatever application the system associates with its
        // extension.
        Process.Start(new ProcessStartInfo(attachment.Path) { UseShellExecute = true });
    }

    private void InsertEmailTemplate()
    {
        // Needs both a template and a draft selected; otherwise nothing happens.
        if (_templateSelect.SelectedItem is not RfqEmailTemplate template || _emailSelect.SelectedItem is not RfqEmailDraft draft) return;
        var expanded = ExpandedMailTemplate(template, draft);
        if (expanded is null) return;
        // An empty subject and body skip the prompt and go straight to replacement.
        if (_subject.Text.Length > 0 || _body.Text.Length > 0)
        {
            var action = ModernDialogWindow.ShowChoice<int>(Window.GetWindow(this), Lq("Insert template", "إدراج قالب"), Lq("Keep your current message or replace it explicitly.", "احتفظ برسالتك أو استبدلها صراحة."), _localization.Language,
                (1, Lq("Insert at cursor", "إدراج عند المؤشر"), "", "+"), (2, Lq("Replace message", "استبدال الرسالة"), "", "↻"), (3, Lq("Cancel", "إلغاء"), "", "×"));
            if (action == 1)
            {
                // Inserting at the cursor adds only the expanded plain body; the subject is left
                // unchanged.
                _body.CaretPosition.InsertTextInRun(expanded.Body);
                SaveEditorToDraft();
                return;
            }
            // Choice 3 or closing the dialog returns without changes; only choice 2 continues to
            // the full replacement.
            if (action != 2) return;
        }
        RfqMailDraftPolicy.ApplyTemplate(draft, template.Id, _viewModel.State.Procurement.EmailLanguage, expanded);
        LoadEmailDraft();
    }

    private RfqEmailTemplateContent? ExpandedMailTemplate(RfqEmailTemplate t, RfqEmailDraft draft)
    {
        // Templates are stored per email language; a missing variant stops expansion and tells the
        // user why.
        var content = RfqMailDraftPolicy.Content(t, _viewModel.State.Procurement.EmailLanguage);
        if (content is null)
        {
            _emailActionStatus.Text = Lq("This template has no saved version in the selected language. Save one or choose another template.", "لا توجد نسخة محفوظة بهذا القالب للغة المختارة. احفظ نسخة أو اختر قالبًا آخر.");
            return null;
        }
        string ExpandText(string s, bool html)
        {
            // The active batch takes priority; the prepared batch is used only before sending
            // starts. The RFQ list follows the same choice, so reference and package come from one source.
            var batch = _activeBatch ?? _prepared?.Batch;
            // Uses the first RFQ whose id is in the draft's RfqIds, or that equals RfqId when that
            // list is empty. The list matches the batch source chosen above.
            var rfq = (_activeBatch != null ? _viewModel.State.Rfqs : _prepared?.Rfqs)?.FirstOrDefault(r => draft.RfqIds.Count > 0 ? draft.RfqIds.Contains(r.Id) : draft.RfqId == r.Id);
            var engineer = _viewModel.CurrentEngineerIdentity;
            var values = new Dictionary<string, string>
            {
                ["SupplierName"] = draft.Recipient.VendorName, ["ContactName"] = draft.Recipient.ContactName, ["ProjectName"] = _viewModel.State.ProjectName,
                ["RFQReference"] = batch?.Reference ?? rfq?.Reference ?? "", ["Package"] = rfq?.Package ?? "", ["SubmissionDeadline"] = batch?.SubmissionDeadline ?? "",
                ["EngineerName"] = engineer.FullName, ["JobTitle"] = engineer.JobTitle, ["CompanyName"] = engineer.CompanyName, ["Phone"] = engineer.CompanyPhone, ["Email"] = engineer.Email
            };
            // Values going into HTML are encoded first.
            if (html) values = values.ToDictionary(pair => pair.Key, pair => WebUtility.HtmlEncode(pair.Value));
            var expanded = SelectedItemsRFQEmailComposer.ExpandTemplate(s, values, _viewModel.State.Procurement.EmailLanguage);
            // The [Project] placeholder is replaced after general expansion with an ordinal,
            // case-sensitive match, encoded the same way as the other values.
            return expanded.Replace("[Project]", html ? WebUtility.HtmlEncode(_viewModel.State.ProjectName) : _viewModel.State.ProjectName, StringComparison.Ordinal);
        }
        // Subject and plain body are expanded as text. The HTML body is expanded with encoded
        // values and passed to RfqSafeHtml.Clean with the plain body, unless the stored HTML is
        // empty.
        return new RfqEmailTemplateContent(ExpandText(content.Subject, false), ExpandText(content.Body, false), content.BodyHtml.Length == 0 ? "" : RfqSafeHtml.Clean(ExpandText(content.BodyHtml, true), ExpandText(content.Body, false), _viewModel.State.Procurement.EmailLanguage));
    }

    private async Task SaveEmailTemplateAsync()
    {
        var existing = _templateSelect.SelectedItem as RfqEmailTemplate;
        var fields = ShowProcurementForm(Lq("Save email template", "حفظ قالب البريد"), [("Name", "Template name", "اسم القالب", existing?.Name ?? "")]);
        if (fields is null || string.IsNullOrWhiteSpace(fields["Name"])) return;
        // Keeping the selected template's name overwrites its variant for the current language; a
        // new or changed name creates a separate template.
        var template = existing is not null && existing.Name == fields["Name"] ? existing
            : new RfqEmailTemplate { Name = fields["Name"], Language = _viewModel.State.Procurement.EmailLanguage };
        RfqMailDraftPolicy.SaveVariant(template, _viewModel.State.Procurement.EmailLanguage, new RfqEmailTemplateContent(_subject.Text, _body.Text, _body.Html));
        // Only a newly created template is added, so an edited one is not duplicated in the list.
        if (!ReferenceEquals(template, existing)) _viewModel.State.Procurement.EmailTemplates.Add(template);
        await _viewModel.SaveStateAsync();
        _templateSelect.ItemsSource = _viewModel.State.Procurement.EmailTemplates.Where(t => !t.IsDeleted).ToArray();
    }

    private async Task DeleteEmailTemplateAsync()
    {
        if (_templateSelect.SelectedItem is not RfqEmailTemplate template) return;
        // Deletion is soft: the template stays in state flagged as deleted, with an audit entry,
        // and is filtered out of the list.
        if (!ConfirmRemoval("Delete template " + template.Name + "?", "حذف القالب " + template.Name + "؟", "Delete template")) return;
        template.IsDeleted = true;
        _viewModel.State.Procurement.Audit.Add(new() { Action = "TEMPLATE_DELETED", Details = template.Name });
        await _viewModel.SaveStateAsync();
        _templateSelect.ItemsSource = _viewModel.State.Procurement.EmailTemplates.Where(v => !v.IsDeleted).ToArray();
    }

    private Dictionary<string, string>? ShowProcurementForm(string title, (string Key, string EnglishLabel, string ArabicLabel, string Value)[] fields, bool optionalSave = false)
    {
        // Localizer entries added while building this dialog are removed in the finally block,
        // whether the dialog is confirmed or not.
        var mark = _localizers.Count;
        // Height grows by 78 per field from 188 and is capped at 760. One field gives 266; eight
        // fields would give 812, so 760 is used and the scroll viewer takes the rest.
        var window = new Window { Title = title, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Width = 560, Height = Math.Min(760, fields.Length * 78 + 188), WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        var panel = new StackPanel();
        var heading = Labelq(title, title, 21, true); heading.Margin = new Thickness(0, 0, 0, 16); panel.Children.Add(heading);
        var inputs = new Dictionary<string, TextBox>();
        foreach (var f in fields)
        {
            var label = Labelq(f.EnglishLabel, f.ArabicLabel, 11, false); label.Margin = new Thickness(0, 0, 0, 6); panel.Children.Add(label);
            var input = new TextBox { Text = f.Value, Style = QStyle("QcStageField"), MinHeight = 36, Margin = new Thickness(0, 0, 0, 10) };
            // Email, web and phone fields stay left-to-right even in the Arabic layout.
            if (f.Key is "Email" or "SecondaryEmail" or "Website" or "Url" or "Mobile" or "Telephone") input.FlowDirection = FlowDirection.LeftToRight;
            inputs[f.Key] = input; panel.Children.Add(input);
        }
        // Saving contact details to the local Vendor Database is an opt-in user decision.
        var saveCheck = new CheckBox { Content = Lq("Save to Vendor Database", "حفظ في قاعدة الموردين"), Margin = new Thickness(4, 10, 4, 10), IsChecked = false };
        // The checkbox appears only when optionalSave is set, but the result always has a Save
        // key, which is "false" when it was hidden.
        if (optionalSave) panel.Children.Add(saveCheck);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var cancel = Buttonq("Cancel", "إلغاء", () => window.DialogResult = false); cancel.IsCancel = true; buttons.Children.Add(cancel);
        var save = Buttonq("Confirm", "تأكيد", () => window.DialogResult = true, true); buttons.Children.Add(save); panel.Children.Add(buttons);
        window.Content = new Border { CornerRadius = new CornerRadius(18), Margin = new Thickness(18), Padding = new Thickness(22), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(185, 214, 242)), BorderThickness = new Thickness(1), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 20, ShadowDepth = 7, Opacity = .22, Color = Color.FromRgb(30, 71, 122) }, Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        // On first render the card fades in and scales from 0.98 to full size over 120 ms.
        window.ContentRendered += (_, _) => {
            var root = (FrameworkElement)window.Content; root.RenderTransformOrigin = new Point(.5, .5); var scale = new ScaleTransform(1, 1); root.RenderTransform = scale;
            var d = TimeSpan.FromMilliseconds(120); root.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, d));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(.98, 1, d)); scale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(.98, 1, d));
        };
        // Cancel or closing the window returns null, so callers must check for it before reading
        // fields.
        try { if (window.ShowDialog() != true) return null; }
        finally { _localizers.RemoveRange(mark, _localizers.Count - mark); }
        // Values are trimmed, so a name of only spaces arrives empty.
        var result = inputs.ToDictionary(p => p.Key, p => p.Value.Text.Trim());
        result["Save"] = saveCheck.IsChecked == true ? "true" : "false"; return result;
    }
    /// <summary>
    /// Deep-copies by a JSON round trip with default options, so the copy holds only what
    /// System.Text.Json serializes that way.
    /// </summary>
    private static T RfqClone<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value))!;

    private HashSet<Guid> IncludedScopeIds()
    {
        var context = _viewModel.State.Procurement.CurrentRfq;
        // The working context is reloaded when the displayed RFQ or its handoff revision is out of
        // date.
        if (context is not null && (_displayedContext != context.Id || _displayedHandoffRevision != context.HandoffRevision))
            LoadWorkingContext(_viewModel.State);
        // CurrentRfq is read again because the reload may have changed it.
        context = _viewModel.State.Procurement.CurrentRfq;
        // The scope lines come from the open project's items, so they belong to the current RFQ
        // only while that RFQ is the open project's, and then only the lines its rows include;
        // with no current RFQ, every line is included.
        return _scopes.SelectMany(s => s.Lines).Where(l => context is null || _viewModel.State.ProjectId == context.ProjectId && IsIncludedInContext(context, l)).Select(l => l.BoqItemId).ToHashSet();
    }
}
