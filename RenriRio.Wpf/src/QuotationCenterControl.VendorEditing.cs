/*
 * Drives the quotation center's commercial metrics, the mail composer toolbar and its link and
 * merge-value tools, the recipient review notice, a dismissible vendor-data panel, and edits to
 * managed vendor records. Many UI texts are set at once and also registered in _localizers, so the
 * same text is produced again whenever those callbacks rerun. The vendor edits pick records
 * through SelectedManagedVendors, flag and audit each one, then all go through
 * SaveVendorChangesAsync. That method persists each vendor, bumps the shared intelligence revision
 * once, saves state and refreshes recommendations and the vendor filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Wpf;

/// <summary>Dedicated real-vendor database and RFQ/email workspace.</summary>
public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>Quote and comparison presentation without altering commercial records.</summary>
    void UpdateCommercialPresentation()
    {
        // Reentrancy guard: a call that arrives while an update is running returns at once, and
        // the finally block clears the flag even if a step throws.
        if (_updatingCommercial) return;
        _updatingCommercial = true;
        try
        {
            var quotes = _viewModel.State.SupplierQuotations;
            // The four quotation tiles show the total, received, accepted, and distinct supplier
            // names ignoring case, so "Acme" and "ACME" count as one supplier.
            _quotationMetrics[0].Text = quotes.Count.ToString("N0");
            _quotationMetrics[1].Text = quotes.Count(q => q.Status == SupplierQuotationStatus.Received).ToString("N0");
            _quotationMetrics[2].Text = quotes.Count(q => q.Status == SupplierQuotationStatus.Accepted).ToString("N0");
            _quotationMetrics[3].Text = quotes.Select(q => q.SupplierName).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString("N0");
            // Compares the rows the grid currently shows with all quotations, e.g. a filter
            // leaving 3 of 10 gives "3 of 10 quotations".
            _quotationCount.Text = Lq($"{QuotationsGrid.Items.Count:N0} of {quotes.Count:N0} quotations", $"{QuotationsGrid.Items.Count:N0} من {quotes.Count:N0} عرض");
            if (_quotationEmpty != null) _quotationEmpty.Visibility = QuotationsGrid.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The comparison tiles count distinct RFQ items, quotations and currencies across the
            // current comparison lines.
            _comparisonMetrics[0].Text = _comparison.Select(l => l.RfqItemId).Distinct().Count().ToString("N0");
            _comparisonMetrics[1].Text = _comparison.Select(l => l.QuotationId).Distinct().Count().ToString("N0");
            _comparisonMetrics[2].Text = _comparison.Select(l => l.Currency).Distinct().Count().ToString("N0");
            // Shows the selected RFQ's reference, or a dash when nothing is selected or the item
            // is not an RfqRecord.
            _comparisonMetrics[3].Text = (ComparisonRfqSelector.SelectedItem as RfqRecord)?.Reference ?? "—";
            // The reference can be longer than a number, so the tile uses a smaller font, trims
            // with an ellipsis and puts the full text in the tooltip.
            _comparisonMetrics[3].FontSize = 14; _comparisonMetrics[3].TextTrimming = TextTrimming.CharacterEllipsis; _comparisonMetrics[3].ToolTip = _comparisonMetrics[3].Text;
            if (_comparisonEmpty != null) _comparisonEmpty.Visibility = _comparison.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Runs inside the guard, so any call back into this method during the selection update
            // is ignored.
            UpdateComparisonSelection();
        }
        finally { _updatingCommercial = false; }
    }
    /// <summary>Professional mail formatting toolbar built around the existing editor buttons.</summary>
    UIElement BuildProfessionalMailToolbar(UIElement original)
    {
        // A WrapPanel lets the tools flow onto another row when the composer is narrow.
        var tools = new WrapPanel { Margin = new Thickness(5, 3, 5, 3), VerticalAlignment = VerticalAlignment.Center };
        var styles = new ComboBox { Width = 106, MinHeight = 29, Margin = new Thickness(2), Style = QStyle("QuotationSelect") };
        foreach (var (tag, en, ar) in new[] { ("p", "Normal", "عادي"), ("h1", "Heading 1", "عنوان ١"), ("h2", "Heading 2", "عنوان ٢") })
        {
            var item = new ComboBoxItem { Tag = tag }; _localizers.Add(() => item.Content = Lq(en, ar)); item.Content = Lq(en, ar); styles.Items.Add(item);
        }
        // The first item is selected before the handler below is attached. This keeps the handler
        // from running before the toolbar buttons exist.
        styles.SelectedIndex = 0; ItemId(styles, "QcMailParagraphStyle");
        // Declared before the handler and OnSel so they can capture it; it is assigned only after
        // the original buttons are moved.
        Button[] oldButtons = null;
        styles.SelectionChanged += (_, _) =>
        {
            // Index 0 is Normal, so either heading style disables bold, italic and bullets, and
            // returning to Normal enables them again.
            var isHeading = styles.SelectedIndex > 0;
            // Every toolbar button carries the QcKeepStyle tag, so the targets are found by id.
            foreach (var button in tools.Children.OfType<Button>())
                if (System.Windows.Automation.AutomationProperties.GetAutomationId(button) is "QcMailBold" or "QcMailItalic" or "QcMailBullets")
                    SetEnabled(button, !isHeading);
        };
        tools.Children.Add(styles);
        RebuildFontFamilies();
        // The original element must be a Panel. The buttons are copied to an array first because
        // each one is then removed from that panel's children.
        oldButtons = ((Panel)original).Children.OfType<Button>().ToArray();
        foreach (var button in oldButtons) { Unparent(button); button.Style = QStyle("QcMailTool"); button.Tag = "QcKeepStyle"; button.Focusable = false; tools.Children.Add(button); }
        // The first two moved buttons are taken as bold and italic, so the original panel needs at
        // least two buttons.
        ItemId(oldButtons[0], "QcMailBold"); ItemId(oldButtons[1], "QcMailItalic");
        Button underline = null;
        // The closure reads underline only when it runs, and by then the next line has assigned
        // it.
        _localizers.Add(() => underline.ToolTip = Lq("Underline · Ctrl+U", "تسطير · Ctrl+U"));
        underline = Make("QcMailUnderline", "U", "Underline · Ctrl+U", "تسطير · Ctrl+U", () => _body.ToggleInline("U"));
        // Keeps the U glyph upright regardless of the toolbar style.
        underline.FontStyle = FontStyles.Normal;
        // Each call changes only the buttons already in the panel at that moment.
        RebuildFontFamilies();
        Make("QcMailBullets", "• ≡", "Bulleted list", "قائمة نقطية", () => _body.ToggleBulletList());
        Make("QcMailNumbering", "1. ≡", "Numbered list", "قائمة مرقمة", () => _body.ToggleNumberedList());
        RebuildFontFamilies();
        // Make first sets a text symbol, which is then replaced by the link icon.
        Make("QcMailLink", "↗", "Insert / edit link · Ctrl+K", "إدراج / تعديل رابط · Ctrl+K", EditComposerLink).Content = ItemIcon(EngineeringIconKind.RibbonLink, 16);
        Button alignment = null;
        // The variable is declared first so the click lambda can anchor the menu on the button
        // itself. Each option carries its TextAlignment as an int tag, which the callback casts
        // back.
        alignment = Make("QcMailAlignment", "≡", "Text alignment", "محاذاة النص", () => ShowComposerMenu(alignment, new[] { ("Left", "Left", "يسار", (int)TextAlignment.Left), ("Center", "Center", "وسط", (int)TextAlignment.Center), ("Justify", "Justified", "ضبط", (int)TextAlignment.Justify) }, (tag, _) => _body.SetAlignment((TextAlignment)(int)tag)));
        Button variables = null;
        variables = Make("QcMailVariables", "{ }", "Insert RFQ value", "إدراج قيمة من طلب الأسعار", () => ShowComposerValues(variables));
        // Keeps the selection highlighted while focus is elsewhere, e.g. in the link form or a
        // composer menu.
        _body.IsInactiveSelectionHighlightEnabled = true;
        var editLink = new RoutedCommand();
        _body.CommandBindings.Add(new CommandBinding(editLink, (_, _) => EditComposerLink()));
        // Ctrl+K in the editor opens the same link form as the toolbar button.
        _body.InputBindings.Add(new KeyBinding(editLink, Key.K, ModifierKeys.Control));
        // Every selection change in the editor resyncs the toolbar state.
        _body.SelectionChanged += (_, _) => OnSel();
        // Rounds only the top corners and draws only a bottom border, so the toolbar joins the
        // editor below it.
        var host = new Border { Background = ItemBrush("#F5F8FC"), BorderBrush = ItemBrush("#DCE4F0"), BorderThickness = new Thickness(0, 0, 0, 1), Child = tools, CornerRadius = new CornerRadius(7, 7, 0, 0) };
        return host;
        // Creates a tool button, gives it an automation id and a localized tooltip, wires the
        // click to the action and appends it to the toolbar.
        Button Make(string id, string symbol, string en, string ar, Action action)
        {
            // Not focusable, so a click leaves keyboard focus and the selection in the editor.
            var button = new Button { Content = symbol, Style = QStyle("QcMailTool"), Tag = "QcKeepStyle", Focusable = false };
            ItemId(button, id);
            _localizers.Add(() => button.ToolTip = Lq(en, ar)); button.ToolTip = Lq(en, ar);
            button.Click += (_, _) => action();
            tools.Children.Add(button);
            return button;
        }
        // Disabled tools are dimmed to 0.45 opacity as well as made non-interactive.
        static void SetEnabled(Button button, bool enabled) { button.IsEnabled = enabled; button.Opacity = enabled ? 1 : 0.45; }
        // Tool glyphs use the symbol font so arrows and list marks render alike in both languages.
        void RebuildFontFamilies() { foreach (var button in tools.Children.OfType<Button>()) button.FontFamily = new FontFamily("Segoe UI Symbol"); }
        // Passes the style box, the moved original buttons and the underline button to
        // SyncMailToolbar.
        void OnSel() => SyncMailToolbar(styles, oldButtons, underline);
    }
    /// <summary>Creates or edits a hyperlink; invalid addresses are rejected.</summary>
    void EditComposerLink()
    {
        var existing = _body.SelectedHyperlink;
        var value = ShowProcurementForm(Lq("Insert / edit hyperlink", "إدراج / تعديل رابط"), [("Label", "Display text", "النص الظاهر", existing == null ? _body.Selection.Text : new TextRange(existing.ContentStart, existing.ContentEnd).Text), ("Url", "Address (https://, http:// or mailto:)", "العنوان (https:// أو http:// أو mailto:)", existing?.NavigateUri?.AbsoluteUri ?? "https://")]);
        // A null result means the form was cancelled, and nothing changes.
        if (value == null) return;
        // ApplyHyperlink returns false for a rejected address or selection, and the user is then
        // told to use a web or mail link within one paragraph.
        if (!_body.ApplyHyperlink(value["Url"], value["Label"])) _interaction.Info(Lq("Enter a valid web or email link and select text within one paragraph.", "أدخل رابط ويب أو بريد صحيحًا واختر النص داخل فقرة واحدة."), "RFQ & Email");
    }
    /// <summary>Controlled merge-value insertion shared with the draft body.</summary>
    void ShowComposerValues(Button target)
    {
        // The menu follows the current language direction, right-to-left for Arabic.
        var menu = new ActionContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        foreach (var item in new[] { ("SupplierName", "Supplier", "المورد"), ("ContactName", "Contact", "جهة الاتصال"), ("ProjectName", "Project", "المشروع"), ("RFQReference", "RFQ reference", "مرجع طلب الأسعار"), ("Package", "Package", "الحزمة"), ("SubmissionDeadline", "Submission deadline", "موعد التقديم"), ("EngineerName", "Engineer", "المهندس"), ("CompanyName", "Company", "الشركة") })
        {
            var draft = _emailSelect.SelectedItem as RfqEmailDraft;
            // Each value comes from expanding a one-placeholder template, e.g. "{{ProjectName}}",
            // against the selected draft. With no draft or no result the value is "", and that
            // item is disabled.
            var value = (draft == null ? null : ExpandedMailTemplate(new RfqEmailTemplate { Language = draft.Language, Body = "{{" + item.Item1 + "}}" }, draft))?.Body ?? "";
            var menuItem = new MenuItem { Header = Lq(item.Item2, item.Item3), ToolTip = value, IsEnabled = value.Length > 0 };
            // Inserts the expanded text, not the placeholder, and the tooltip above previews that
            // text.
            menuItem.Click += (_, _) => _body.InsertValue(value);
            menu.Items.Add(menuItem);
        }
        menu.IsOpen = true;
    }
    /// <summary>Shows the recipient review notice and the engineer's approval actions.</summary>
    void InstallRecipientReview(StackPanel panel)
    {
        panel.Children.Add(_recipientReview);
        // Approval needs a selected draft and valid recipients in the box. It first saves the
        // editor to the draft, then records the exact current address as engineer-approved and
        // adds an audit entry.
        _recipientReviewActions.Children.Add(Buttonq("Use anyway", "استخدام على مسؤوليتي", () => { var draft = _emailSelect.SelectedItem as RfqEmailDraft; if (draft == null || !RfqMailDraftPolicy.ValidRecipients(_recipient.Text)) return; SaveEditorToDraft(); draft.EngineerApprovedUnverifiedEmail = draft.Recipient.Email; draft.Audit.Add(new QuotationAuditEntry { Action = "UNVERIFIED_RECIPIENT_ACCEPTED_BY_ENGINEER", Details = $"{draft.Recipient.Email}; source remains unverified" }); UpdateRecipientReview(); }));
        _recipientReviewActions.Children.Add(Buttonq("Edit / replace", "تعديل / استبدال", () => { _recipient.Focus(); _recipient.SelectAll(); }));
        panel.Children.Add(_recipientReviewActions);
        // Registered so the notice text is rebuilt in the current language whenever the localizers
        // rerun.
        _localizers.Add(UpdateRecipientReview);
        UpdateRecipientReview();
    }
    void UpdateRecipientReview()
    {
        var draft = _emailSelect.SelectedItem as RfqEmailDraft;
        // Manual drafts never enter review; other drafts need it when their recipient evidence is
        // not current at this moment.
        var manual = draft != null && RfqMailDraftPolicy.IsManual(draft);
        var needsReview = draft != null && !manual && !draft.Recipient.Evidence.IsCurrent(DateTimeOffset.UtcNow);
        // Approval counts only for a non-empty address equal to the one approved, so changing the
        // recipient's email brings the warning back.
        var approved = needsReview && draft.Recipient.Email.Length > 0 && draft.EngineerApprovedUnverifiedEmail == draft.Recipient.Email;
        _recipientReview.Text = manual ? Lq("Manual direct email · sends only to the displayed addresses.", "إرسال مباشر يدوي · إلى العناوين الظاهرة فقط.") : needsReview ? Lq(approved ? "Engineer chose this recipient · source remains unverified." : "Contact source has not been verified.", "مصدر جهة الاتصال غير موثّق.") : "";
        // The reminder is appended in every case, even when the first part is empty.
        _recipientReview.Text += " " + Lq("Review recipients before sending.", "راجع المستلمين قبل الإرسال.");
        // The approve and replace buttons appear only when review is needed.
        _recipientReviewActions.Visibility = needsReview ? Visibility.Visible : Visibility.Collapsed;
    }
    void InstallVendorDataNotice()
    {
        // The second procurement panel's child must be a Grid; an Auto row is added for the notice
        // strip.
        var host = ((Grid)_procurementPanels[1].Child);
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new DockPanel { LastChildFill = true };
        // The info button is shrunk and has its effect removed to fit the 38-pixel strip.
        var info = Buttonq("Data information", "حول البيانات", ShowVendorDataInformation); info.FontSize = 9; info.Padding = new Thickness(5, 2, 5, 2); info.Effect = null;
        DockPanel.SetDock(info, Dock.Right); header.Children.Add(info); header.Children.Add(_vendorNotice);
        var surface = new Border { Child = header, Height = 38, BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = new SolidColorBrush(Color.FromRgb(223, 232, 241)), Background = new SolidColorBrush(Color.FromArgb(30, 212, 227, 242)), Margin = new Thickness(0, 5, 0, 0) };
        Grid.SetRow(surface, 3); host.Children.Add(surface);
        // Hides the notice text when the strip is too narrow, e.g. an info button 90 wide in a
        // 500-wide strip gives 500 < 520, so the text collapses.
        surface.SizeChanged += (_, _) => { var width = surface.ActualWidth; var childWidth = ((Panel)surface.Child).Children.OfType<Button>().FirstOrDefault()?.ActualWidth ?? 0; _vendorNotice.Visibility = width < childWidth + 430 ? Visibility.Collapsed : Visibility.Visible; };
        _localizers.Add(() => _vendorNotice.Text = Lq("Data is publicly available or vendor-provided", "بيانات عامة أو مقدّمة من المورد"));
        _vendorNotice.Text = Lq("Data is publicly available or vendor-provided", "بيانات عامة أو مقدّمة من المورد");
    }
    /// <summary>Keeps vendor disclosure local and dismissible instead of using forced modal overlays.</summary>
    void CloseVendorDataInformation()
    {
        // Closing when no panel is open does nothing; the content root must be a Grid.
        if (_vendorDataPanel == null) return;
        ((Grid)Content).Children.Remove(_vendorDataPanel);
        // Clearing the field records that no panel is open.
        _vendorDataPanel = null;
    }
    void ShowVendorDataInformation()
    {
        // Any open panel is removed first, so at most one is shown.
        CloseVendorDataInformation();
        var stack = new StackPanel();
        stack.Children.Add(Buttonq("Close", "إغلاق", CloseVendorDataInformation));
        foreach (var item in new[] { ("Vendor Data", "بيانات الموردين", "MEP RalviNo prioritizes publicly available or vendor-provided business information relevant to professional MEP procurement and RFQ workflows.", "نعطي الأولوية للبيانات التجارية العامة أو المقدمة من المورد والمرتبطة بالمشتريات وطلبات الأسعار."), ("Contact Sources", "مصادر الاتصال", "Official company communication channels are prioritized whenever available.", "قنوات الاتصال الرسمية للشركة لها الأولوية عند توافرها."), ("Verification", "التحقق", "Vendor information can change over time. Verify critical commercial information before issuing an RFQ or purchase commitment.", "قد تتغير بيانات المورد. راجع المعلومات التجارية المهمة قبل إصدار طلب أسعار أو الالتزام بالشراء."), ("Trademarks", "العلامات التجارية", "Company names and trademarks belong to their respective owners. Their appearance does not imply affiliation with MEP RalviNo.", "الأسماء والعلامات التجارية مملوكة لأصحابها، وظهورها لا يعني وجود ارتباط مع MEP RalviNo.") })
        { stack.Children.Add(Labelq(item.Item1, item.Item2, 16, true)); stack.Children.Add(Labelq(item.Item3, item.Item4, 12)); }
        stack.Children.Add(Labelq("Corrections", "التصحيحات", 16, true));
        stack.Children.Add(AsyncButtonq("Report Data Issue", "الإبلاغ عن خطأ", ReportVendorDataIssueAsync));
        // Width is ActualWidth minus 30, clamped to 240–390, e.g. 500 gives 390 and 200 gives 240.
        _vendorDataPanel = new Border { Style = QStyle("QuotationPanel"), Width = Math.Min(390, Math.Max(240, ActualWidth - 30)), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8), Child = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        // Spans the first three rows and uses a high z-index so it draws above sibling content.
        Grid.SetRowSpan(_vendorDataPanel, 3); Panel.SetZIndex(_vendorDataPanel, 120);
        ((Grid)Content).Children.Add(_vendorDataPanel);
    }
    /// <summary>Vendors selectable from recommendations or the managed registry.</summary>
    VendorRecord[] SelectedManagedVendors() => (CenterTabs.SelectedItem == VendorsTab
        ? VendorsGrid.SelectedItems.OfType<VendorRecord>().ToArray()
        : _recommended.SelectedItems.OfType<VendorRecommendation>().Select(r => r.Vendor).ToArray()).DistinctBy(v => v.Id).ToArray();
    /// <summary>Persists managed vendors as one revision and resynchronizes visible routing.</summary>
    async Task SaveVendorChangesAsync(IEnumerable<VendorRecord> vendors)
    {
        // Vendors are saved one after another. If a save throws, the later vendors are not saved
        // and the revision is not bumped.
        foreach (var vendor in vendors)
        {
            // Each saved vendor is stamped with the current time and marked as manually
            // overridden.
            vendor.UpdatedAtUtc = DateTimeOffset.UtcNow; vendor.ManualOverride = true;
            await _registry.SaveVendorAsync(vendor, _viewModel.State.Procurement.Intelligence);
        }
        // The revision is bumped once for the whole batch, after all saves. _preparedSelectionKey
        // is also reset.
        _viewModel.State.Procurement.Intelligence.Revision++; _preparedSelectionKey = "";
        // Order matters: the state is saved before recommendations are refreshed and the vendor
        // filter is reapplied.
        await _viewModel.SaveStateAsync(); await RefreshRecommendationsAsync(); ApplyVendorFilter();
    }
    /// <summary>Reversible Data Quality control; historical RFQs/quotations remain intact.</summary>
    async Task SetContactsDisabledAsync(bool disabled)
    {
        // With no selection it returns without saving anything.
        var vendors = SelectedManagedVendors(); if (vendors.Length == 0) return;
        // Each vendor gets its own audit entry saying whether contact was disabled or enabled.
        foreach (var vendor in vendors) { vendor.DoNotContact = disabled; vendor.AuditTrail.Add(new QuotationAuditEntry { Action = disabled ? "CONTACT_DISABLED" : "CONTACT_ENABLED", Details = $"Engineer action; all automatic RFQ routing {(disabled ? "disabled" : "enabled")}" }); }
        await SaveVendorChangesAsync(vendors);
    }
    async Task DeleteManagedVendorsAsync()
    {
        var vendors = SelectedManagedVendors(); if (vendors.Length == 0) return;
        // Nothing changes unless the engineer confirms.
        if (!ConfirmRemoval($"Deactivate {vendors.Length} selected vendor records? Historical RFQs and quotations are preserved.", $"إلغاء {vendors.Length} مورد؟ الطلبات والعروض السابقة محفوظة.", "Delete vendors")) return;
        // Vendors are flagged do-not-contact and marked deleted through ProcurementActions; this
        // method removes none of them from a collection.
        foreach (var vendor in vendors) { vendor.DoNotContact = true; ProcurementActions.SetVendorDeleted(_viewModel.State, vendor, true, true, "Engineer removed master record"); }
        await SaveVendorChangesAsync(vendors);
    }
    /// <summary>Local user-reported issue workflow; automatic contact is disabled pending review.</summary>
    async Task ReportVendorDataIssueAsync()
    {
        // Without a selection the status bar asks for one, and no form opens.
        var vendors = SelectedManagedVendors(); if (vendors.Length == 0) { _status.Text = Lq("Select a vendor first", "اختر موردًا أولًا"); return; }
        // The reason is free text prefilled with "Outdated information", and a cancelled form
        // stops here.
        var form = ShowProcurementForm(Lq("Report incorrect information", "الإبلاغ عن بيانات غير صحيحة"), [("Reason", "Reason: Wrong email / Wrong phone / Outdated information / Wrong distributor / Incorrect manufacturer relationship / Contact should not be displayed / Other", "السبب: بريد خاطئ / هاتف خاطئ / بيانات قديمة / موزع خاطئ / علاقة مصنع غير صحيحة / إخفاء جهة الاتصال / غير ذلك", "Outdated information"), ("Notes", "Details (saved locally in vendor history)", "التفاصيل (تُحفظ محليًا في سجل المورد)", "")]); if (form == null) return;
        // Every selected vendor gets the same issue, has contact disabled, and gets an audit entry
        // joining the reason and notes.
        foreach (var vendor in vendors) { vendor.DataIssues.Add(new VendorDataIssue { VendorId = vendor.Id, Reason = form["Reason"], Notes = form["Notes"] }); vendor.DoNotContact = true; vendor.AuditTrail.Add(new QuotationAuditEntry { Action = "ENGINEER_DATA_ISSUE", Details = form["Reason"] + "; " + form["Notes"] + "; automatic contact disabled pending review" }); }
        await SaveVendorChangesAsync(vendors);
        // The status is updated only after all vendors are saved.
        _status.Text = Lq("Issue recorded locally · automatic contact disabled pending review", "تم حفظ البلاغ محليًا · الاتصال التلقائي متوقف لحين المراجعة");
    }
}
