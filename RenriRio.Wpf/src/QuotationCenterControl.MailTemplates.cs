/*
 * Keeps RFQ email drafts in step with their mail templates: it re-renders a draft when its context
 * changes, switches a draft to another built-in or custom template or language, offers a menu to
 * manage custom templates, and suggests recipients. Each draft stores template baselines for its
 * HTML, plain body and subject, so the code can tell generated wording from user edits. Refreshes
 * then replace only unedited text and keep the user's signature and edited subject. The
 * _changingMailTemplate and _loadingProcurement flags stop selector change events from re-entering
 * these methods while they update the UI. Every effective change goes through
 * QueueTemplateAutosave, which marks the mail dirty and restarts the idle timer. Recipient history
 * is tied to a scope string built from the app user, mail account id and mail address.
 */
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure;
using RenriRio.Infrastructure.Persistence;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using System.IO.Compression;
using System.Net.Mail;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Re-renders the draft for a new context. A built-in template is composed around the draft's
    /// current generated section. A custom template is used only when the draft already has a
    /// non-empty HTML baseline. Otherwise the draft may be moved onto a built-in template.
    /// </summary>
    void RefreshDraftMailContext(RfqEmailDraft draft, RfqMailPresentation.Context context)
    {
        // Null when the template id does not name a built-in template, in which case the custom
        // template list is searched instead.
        var builtin = RfqMailPresentation.Find(draft.TemplateId);
        RfqEmailTemplateContent? content = null;
        if (builtin != null)
            content = CanonicalMailContent(RfqMailPresentation.Compose(
                builtin, draft.Language, context,
                RfqGeneratedContent.Extract(draft.BodyHtml)), draft.Language);
        else if (draft.TemplateHtmlBaseline.Length > 0)
        {
            // Deleted and legacy default templates are excluded here, so drafts based on them fall
            // through to the legacy branch further down.
            var custom = _viewModel.State.Procurement.EmailTemplates.FirstOrDefault(t =>
                t.Id == draft.TemplateId
                && !t.IsDeleted
                && !RfqMailPresentation.IsLegacyDefault(t));
            if (custom != null)
            {
                var language = _viewModel.State.Procurement.EmailLanguage;
                RfqEmailTemplateContent? selected;
                try
                {
                    // The shared EmailLanguage is switched to the draft's language only for the
                    // expansion. It is restored in finally, so the user's global language stays
                    // unchanged even if expansion throws.
                    _viewModel.State.Procurement.EmailLanguage = draft.Language;
                    selected = ExpandedMailTemplate(custom, draft);
                }
                finally { _viewModel.State.Procurement.EmailLanguage = language; }
                if (selected != null)
                {
                    // The cleaned HTML is wrapped in one root element so that a fragment with
                    // several top-level nodes still parses as XML.
                    var wrapper = System.Xml.Linq.XElement.Parse("<root>" + RfqSafeHtml.Clean(
                        selected.BodyHtml, selected.Body, draft.Language) + "</root>");
                    var actual = RfqGeneratedContent.Extract(draft.BodyHtml);
                    var slot = RfqGeneratedContent.Find(wrapper);
                    if (slot != null)
                    {
                        // The template's generated slot is filled with the draft's current
                        // generated section, or removed if that section is empty. If the template
                        // has no slot, the section is appended to the first div, or to the root
                        // when there is no div.
                        if (actual.Length > 0) slot.ReplaceWith(System.Xml.Linq.XElement.Parse(actual));
                        else slot.Remove();
                    }
                    else if (actual.Length > 0)
                        (wrapper.Element("div") ?? wrapper).Add(System.Xml.Linq.XElement.Parse(actual));
                    // Only the root's children are serialised, which drops the artificial root
                    // again. Formatting is disabled so whitespace does not make the result differ
                    // from the stored baselines.
                    content = CanonicalMailContent(selected with
                    {
                        BodyHtml = string.Concat(wrapper.Nodes().Select(n => n.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)))
                    }, draft.Language);
                }
            }
        }
        if (content != null)
        {
            // For a manually composed draft, only paragraphs that still match the old baseline
            // take the new template text. Otherwise the whole body is replaced.
            var body = RfqMailPresentation.HasManualComposition(draft)
                ? RfqMailPresentation.RefreshUneditedParagraphs(draft.BodyHtml, draft.TemplateHtmlBaseline, content.BodyHtml)
                : content.BodyHtml;
            body = RfqMailPresentation.PreserveSignature(
                draft.BodyHtml, draft.TemplateHtmlBaseline, body);
            // The subject is regenerated only while it still equals the template's subject
            // baseline. An edited subject is kept as it is.
            var subject = draft.Subject == draft.TemplateSubjectBaseline ? content.Subject : draft.Subject;
            // When the refresh produces the same body and subject, nothing is written and no
            // autosave is queued.
            if (body != draft.BodyHtml || subject != draft.Subject)
            {
                // Read before the body and baselines are overwritten, because HasManualComposition
                // is given the draft and would otherwise see the new values.
                var manuallyEdited = RfqMailPresentation.HasManualComposition(draft);
                draft.BodyHtml = body;
                draft.Body = RfqGeneratedContent.Plain(body);
                draft.Subject = subject;
                draft.TemplateHtmlBaseline = content.BodyHtml;
                draft.TemplateBodyBaseline = content.Body;
                draft.TemplateSubjectBaseline = content.Subject;
                draft.ManuallyEdited = manuallyEdited;
                // The editor is reloaded only when the refreshed draft is the one open in it.
                if (draft == _editingDraft) LoadEmailDraft();
                QueueTemplateAutosave(draft);
            }
        }
        else if (draft == _editingDraft && !draft.ManuallyEdited && !draft.GeneratedContentConflict
            && draft.HasGeneratedEngineering
            && (!draft.TemplateId.HasValue || _viewModel.State.Procurement.EmailTemplates
                .Any(t => t.Id == draft.TemplateId && RfqMailPresentation.IsLegacyDefault(t))))
        {
            // This branch handles the open, unedited, conflict-free draft with generated
            // engineering content whose template is missing or a legacy default. It switches the
            // draft to the built-in template whose English name equals the legacy template's name,
            // or to the first built-in template.
            var legacy = _viewModel.State.Procurement.EmailTemplates
                .FirstOrDefault(t => t.Id == draft.TemplateId);
            var builtinMatch = RfqMailPresentation.Templates.FirstOrDefault(t =>
                t.English == legacy?.Name) ?? RfqMailPresentation.Templates[0];
            // The language comes from the UI's Ar flag rather than from the draft.
            ApplyProfessionalTemplate(new(builtinMatch.Id, builtinMatch.English, builtinMatch, null),
                Ar ? "ar" : "en", context);
        }
        // Runs on every path, so the template selector always reflects the draft after a refresh.
        RefreshMailTemplateChoices();
    }

    bool SwitchProfessionalTemplate(MailTemplateChoice choice, string language)
    {
        // Returns false when loading, when a switch is already running or when no draft is being
        // edited. Returns true without changes when the draft already uses this template and
        // language.
        if (_loadingProcurement || _changingMailTemplate || _editingDraft is not { } draft) return false;
        // The editor is saved first so the manual-edit check below sees the latest typed text.
        SaveEditorToDraft();
        if (draft.TemplateId == choice.Id && draft.Language == language) return true;
        if (RfqMailPresentation.HasManualComposition(draft) && !_interaction.Confirm(Lq(
            "This message contains your edits. Replace its wording with the selected template? Recipients, attachments, your edited subject and custom signature will be kept.",
            "تحتوي الرسالة على تعديلاتك. هل تريد استبدال صياغتها بالقالب المختار؟ سيظل المستلمون والمرفقات والموضوع المعدّل والتوقيع المخصص محفوظين."),
            Lq("Protect edited message", "حماية الرسالة المعدّلة")))
        {
            // If the user declines, the language and template selectors are put back to the
            // draft's current values.
            RestoreMailTemplateSelection(draft);
            return false;
        }
        return ApplyProfessionalTemplate(choice, language, CurrentMailContext(draft));
    }
    /// <summary>
    /// Swaps the draft's wording for the chosen template and keeps the user's edited subject,
    /// signature and any conflicting generated section. _changingMailTemplate stays set until the
    /// finally block, so selection events raised by LoadEmailDraft and RefreshMailTemplateChoices
    /// do not re-enter this method.
    /// </summary>
    bool ApplyProfessionalTemplate(
        MailTemplateChoice choice, string language, RfqMailPresentation.Context context)
    {
        if (_editingDraft is not { } draft) return false;
        _changingMailTemplate = true;
        try
        {
            var original = draft.BodyHtml;
            var originalBaseline = draft.TemplateHtmlBaseline;
            // Decides whether the subject belongs to the user. It is compared with the template
            // baseline, else with the generated baseline, else any non-empty subject on a manually
            // edited draft counts. Example: baseline "RFQ 12" and subject "RFQ 12 urgent" give
            // true, so "RFQ 12 urgent" survives the switch.
            var originalSubject = draft.TemplateSubjectBaseline.Length > 0
                ? draft.Subject != draft.TemplateSubjectBaseline
                : draft.GeneratedSubjectBaseline.Length > 0
                    ? draft.Subject != draft.GeneratedSubjectBaseline
                    : draft.ManuallyEdited && draft.Subject.Length > 0;
            var originalUserSubject = draft.Subject;
            var scopeHtml = RfqGeneratedContent.Extract(draft.BodyHtml);
            var dataConflict = draft.GeneratedContentConflict;
            // The generated schedule is translated only when there is no data conflict. A
            // conflicting section is carried over exactly as the user left it.
            if (!dataConflict && draft.Language != language)
                scopeHtml = RfqMailPresentation.TranslateSchedule(scopeHtml, language);
            RfqEmailTemplateContent content;
            if (choice.Builtin is { } template)
            {
                content = RfqMailPresentation.Compose(template, language, context, scopeHtml);
                // With a conflict, the composed slot is overwritten with the user's existing
                // section. This discards the freshly generated data.
                if (dataConflict && scopeHtml.Length > 0)
                {
                    var document = System.Xml.Linq.XElement.Parse(content.BodyHtml);
                    RfqGeneratedContent.Find(document)?.ReplaceWith(System.Xml.Linq.XElement.Parse(scopeHtml));
                    content = content with
                    {
                        BodyHtml = document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)
                    };
                }
            }
            else
            {
                // The shared language is switched only while the custom template is expanded, then
                // restored.
                var previous = _viewModel.State.Procurement.EmailLanguage;
                _viewModel.State.Procurement.EmailLanguage = language;
                var selected = choice.Custom is { } custom
                    ? ExpandedMailTemplate(custom, draft) : null;
                _viewModel.State.Procurement.EmailLanguage = previous;
                // A failed expansion, or a choice without a custom template, cancels the switch
                // and resets the selectors.
                if (selected == null)
                {
                    RestoreMailTemplateSelection(draft);
                    return false;
                }
                // Uses the same slot-filling steps as the custom branch of
                // RefreshDraftMailContext, so both paths place the generated section in the same
                // way.
                var safeHtml = RfqSafeHtml.Clean(selected.BodyHtml, selected.Body, language);
                var document = System.Xml.Linq.XElement.Parse("<root>" + safeHtml + "</root>");
                var slot = RfqGeneratedContent.Find(document);
                if (slot != null)
                {
                    if (scopeHtml.Length > 0) slot.ReplaceWith(System.Xml.Linq.XElement.Parse(scopeHtml));
                    else slot.Remove();
                }
                else if (scopeHtml.Length > 0)
                    (document.Element("div") ?? document).Add(System.Xml.Linq.XElement.Parse(scopeHtml));
                safeHtml = string.Concat(document.Nodes().Select(n =>
                    n.ToString(System.Xml.Linq.SaveOptions.DisableFormatting)));
                content = selected with
                {
                    BodyHtml = safeHtml,
                    Body = RfqGeneratedContent.Plain(safeHtml)
                };
            }
            // Both branches pass through the rich editor so that the baselines equal what the
            // editor itself would produce.
            content = CanonicalMailContent(content, language);
            // The signature is preserved relative to the previous baseline, so a custom signature
            // survives the change of template.
            var body = RfqMailPresentation.PreserveSignature(
                original, originalBaseline, content.BodyHtml);
            draft.TemplateId = choice.Id;
            draft.Language = language; draft.TemplateSubjectBaseline = content.Subject;
            draft.Subject = originalSubject ? originalUserSubject : content.Subject;
            draft.TemplateBodyBaseline = content.Body;
            draft.TemplateHtmlBaseline = content.BodyHtml; draft.BodyHtml = body; draft.Body = RfqGeneratedContent.Plain(body);
            // The generated-section baselines are updated only when the draft has generated
            // engineering content and no data conflict.
            if (!dataConflict && draft.HasGeneratedEngineering)
            {
                draft.GeneratedSectionHtml = RfqGeneratedContent.Extract(content.BodyHtml);
                draft.GeneratedSectionText = RfqGeneratedContent.Plain(draft.GeneratedSectionHtml);
            }
            // The draft stays marked as edited if there was a conflict, if the subject was kept,
            // or if the preserved signature made the body differ from the template.
            draft.ManuallyEdited = dataConflict || originalSubject || body != content.BodyHtml;
            // Records which draft and context were last rendered, alongside the reload of the
            // editor.
            LoadEmailDraft(); _lastPresentationDraft = draft; _lastMailContext = context;
            QueueTemplateAutosave(draft); RefreshMailTemplateChoices();
            return true;
        }
        finally { _changingMailTemplate = false; }
    }
    /// <summary>
    /// Round-trips the content through RfqRichBodyEditor so the plain and HTML bodies are in the
    /// editor's own normalised form.
    /// </summary>
    static RfqEmailTemplateContent CanonicalMailContent(
        RfqEmailTemplateContent content, string language)
    {
        var editor = new RfqRichBodyEditor();
        editor.Load(content.Body, content.BodyHtml, language);
        return content with { Body = editor.Text, BodyHtml = editor.Html };
    }
    void QueueTemplateAutosave(RfqEmailDraft draft)
    {
        // Any template change clears the review flag and any previous send outcome.
        draft.Reviewed = false; draft.EditedAtUtc = DateTimeOffset.UtcNow;
        _mailDirty = true; _mailSendOutcome = "";
        // Stop followed by Start restarts the idle timer, so the countdown begins again on each
        // change.
        _mailIdle.Stop(); _mailIdle.Start(); UpdateEmailActionHierarchy();
    }
    void RestoreMailTemplateSelection(RfqEmailDraft draft)
    {
        // The guard flag makes the language selector's change handler return early while the
        // selectors are reset.
        _changingMailTemplate = true; _emailLanguage.SelectedItem = draft.Language;
        RefreshMailTemplateChoices(); _changingMailTemplate = false;
    }
    bool ChangeProfessionalMailLanguage(string language)
    {
        // Returning true tells ChangeComposeLanguage that the change is handled. False is returned
        // only when no draft is being edited.
        if (_loadingProcurement || _changingMailTemplate) return true;
        if (_editingDraft is not { } draft) return false;
        if (draft.Language == language) return true;
        var builtin = RfqMailPresentation.Find(draft.TemplateId);
        var custom = _viewModel.State.Procurement.EmailTemplates.FirstOrDefault(t =>
            t.Id == draft.TemplateId
            && !t.IsDeleted);
        // The draft's own template is reused: a built-in one, else a non-legacy custom one, else
        // the first built-in template with an empty name.
        var choice = builtin != null
            ? new MailTemplateChoice(builtin.Id, builtin.English, builtin, null)
            : custom != null && !RfqMailPresentation.IsLegacyDefault(custom)
                ? new MailTemplateChoice(custom.Id, custom.Name, null, custom)
                : new MailTemplateChoice(RfqMailPresentation.Templates[0].Id,
                    "", RfqMailPresentation.Templates[0], null);
        // The result is ignored. If the user declines, SwitchProfessionalTemplate has already
        // restored the selectors.
        SwitchProfessionalTemplate(choice, language);
        return true;
    }
    void ShowMailTemplateManagement(FrameworkElement target)
    {
        var choice = _professionalTemplateSelect.SelectedItem as MailTemplateChoice;
        // Mirrors the chosen custom template into _templateSelect, or null for a built-in, before
        // any menu action runs.
        _templateSelect.SelectedItem = choice?.Custom;
        var menu = new ActionContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        var save = new MenuItem { Header = Lq("Save message as template", "حفظ الرسالة كقالب"), IsEnabled = _editingDraft != null };
        // The editor is flushed into the draft before saving, so the template captures the latest
        // text.
        save.Click += async (_, _) => { SaveEditorToDraft(); await SaveEmailTemplateAsync(); RefreshMailTemplateChoices(); };
        var delete = new MenuItem { Header = Lq("Delete custom template", "حذف القالب المخصص"), IsEnabled = choice?.Custom != null };
        delete.Click += async (_, _) => { await DeleteEmailTemplateAsync(); RefreshMailTemplateChoices(); };
        var restore = new MenuItem { Header = Lq("Restore deleted templates", "استعادة القوالب المحذوفة"),
            IsEnabled = _viewModel.State.Procurement.EmailTemplates.Any(t => t.IsDeleted) };
        restore.Click += async (_, _) => {
            // Restore clears IsDeleted on every template, then persists the whole state.
            foreach (var hidden in _viewModel.State.Procurement.EmailTemplates)
                hidden.IsDeleted = false;
            await _viewModel.SaveStateAsync();
            RefreshMailTemplateChoices();
        };
        menu.Items.Add(save); menu.Items.Add(delete); menu.Items.Add(restore);
        menu.IsOpen = true;
    }
    void AlignQuotationHeadings()
    {
        if (_quotationHero is null) return;
        // Only FlowDirection depends on Ar. The alignment values below are set the same way for
        // both languages.
        _quotationHero.FlowDirection = Ar
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        foreach (var heading in new[] { _quotationHeroTitle, _quotationHeroDescription }
            .Where(x => x is not null))
        {
            heading!.HorizontalAlignment = HorizontalAlignment.Stretch;
            heading.TextAlignment = TextAlignment.Left;
        }
        // Arabic heading text is set only when Ar is true. This method writes no English text.
        if (_quotationHeroTitle is not null && Ar) _quotationHeroTitle.Text = "مركز عروض الأسعار";
        if (_quotationHeroDescription is not null && Ar)
            _quotationHeroDescription.Text = "إدارة طلبات الأسعار وعروض الموردين ومقارنة الأسعار";
        // Stage titles and subtitles get the same stretch and left alignment as the hero headings.
        foreach (var stage in _remainingStages)
            foreach (var heading in new[] { stage.Title, stage.Subtitle })
            {
                heading.HorizontalAlignment = HorizontalAlignment.Stretch;
                heading.TextAlignment = TextAlignment.Left;
            }
    }

    void ChangeComposeLanguage()
    {
        if (_emailLanguage.SelectedItem is not string language) return;
        // A draft being edited is handled by the professional template path. The lines below run
        // only when that path returns false.
        if (ChangeProfessionalMailLanguage(language)) return;
        _viewModel.State.Procurement.EmailLanguage = language;
        // Subject and body flow right to left for Arabic and left to right for any other language.
        _subject.FlowDirection = _body.FlowDirection = language == "ar"
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        SaveEditorToDraft();
        if (!_loadingProcurement && _editingDraft is { } draft && draft.Language != language)
        {
            draft.Language = language;
            MarkMailDirty();
        }
    }

    /// <summary>
    /// Bold and italic toggle on the body editor's current selection through the WPF
    /// EditingCommands.
    /// </summary>
    UIElement BuildMailToolbar()
    {
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var bold = new Button { Content = "B", FontWeight = FontWeights.Bold, ToolTip = "Bold" };
        bold.Click += (_, _) => EditingCommands.ToggleBold.Execute(null, _body);
        var italic = new Button { Content = "I", FontStyle = FontStyles.Italic, ToolTip = "Italic" };
        italic.Click += (_, _) => EditingCommands.ToggleItalic.Execute(null, _body);
        bar.Children.Add(bold); bar.Children.Add(italic);
        return bar;
    }

    internal async Task OpenNotificationRfqAsync(Guid rfqId)
    {
        // Picks the first non-cancelled batch holding a non-deleted email for this RFQ. Without
        // such a batch the method does nothing.
        var batch = _viewModel.State.Procurement.Batches.FirstOrDefault(b =>
            !b.IsCancelled && b.Emails.Any(d => d.RfqId == rfqId && !d.IsDeleted));
        if (batch == null) return;
        await ResumeBatchAsync(batch);
        // When the batch belongs to another project, it is resumed but no email is selected.
        if (batch.ProjectId != _viewModel.State.ProjectId) return;
        _emailSelect.SelectedItem = batch.Emails.FirstOrDefault(d => d.RfqId == rfqId && !d.IsDeleted);
        CenterTabs.SelectedIndex = 2;
    }

    string MailApplicationAccount()
    {
        // Uses the session manager's current user first, then the current authentication session,
        // and falls back to an empty id.
        var app = Application.Current as App;
        return app?.AuthenticationSessions?.CurrentSession?.User.Id
            ?? app?.CurrentAuthenticationSession?.User.Id ?? "";
    }
    RfqRecipientHistoryStore RecipientHistoryStore() => new(
        AppStorageOptions.CreateDefault().RootFolder, MailApplicationAccount());
    async Task RefreshRecipientHistoryAsync()
    {
        // The history is reloaded only when the app user, mail account id or mail address changes.
        var scope = MailApplicationAccount() + "|" + _mailAccount?.AccountId + "|" + _mailAccount?.EmailAddress;
        if (scope == _recipientHistoryScope) return;
        // The scope is stored before the await, so a second call with the same scope returns early
        // instead of loading again.
        _recipientHistoryScope = scope;
        var loaded = _mailAccount is null ? Array.Empty<RfqRecipientHistoryEntry>() : await RecipientHistoryStore().LoadAsync(_mailAccount);
        // The loaded history is kept only if the scope still matches after loading, so suggestions
        // from another account are discarded.
        _recentRecipients = scope == _recipientHistoryScope ? loaded : [];
    }
    IReadOnlyList<RfqRecipientSuggestion> RecipientMatches(TextBox box)
    {
        // Only the token around the caret is matched. Its trimmed text is the search term.
        var (start, end) = RfqRecipientSuggestions.EditingToken(box.Text, box.CaretIndex);
        var current = box.Text[start..end].Trim();
        // Addresses already in the To, Cc and Bcc boxes are excluded from suggestions. The token
        // being edited is first removed from its own box, so it does not exclude itself.
        var taken = new[] { _recipient, _cc, _bcc }.SelectMany(b =>
                (b == box ? b.Text.Remove(start, end - start) : b.Text)
                .Split([',', ';', '\n'], StringSplitOptions.TrimEntries))
            .Where(RfqMailDraftPolicy.ValidRecipients)
            .SelectMany(RfqMailDraftPolicy.Addresses);
        // Only active, contactable contacts of vendors that are not deleted are offered. Each is
        // labelled "Contact · Supplier", or just "Supplier" when the contact has no name.
        var vendors = _viewModel.State.Vendors.Concat(_sessionVendors)
            .Where(v => !v.DoNotContact && v.DeletedAtUtc == null)
            .SelectMany(v => v.Contacts.Where(c => c.IsActive && !c.DoNotContact && !c.RemovedByUser)
                .Select(c => new ValueTuple<string, string>(c.Email,
                    c.Name.Length > 0 ? c.Name + " · " + v.SupplierName : v.SupplierName)));
        // Recent recipients are offered only while the stored history scope still matches the
        // current account. Otherwise the list is empty.
        var currentScope = MailApplicationAccount() + "|" + _mailAccount?.AccountId + "|" + _mailAccount?.EmailAddress;
        return RfqRecipientSuggestions.Find(current,
            currentScope == _recipientHistoryScope ? _recentRecipients : [], vendors, taken);
    }
}
