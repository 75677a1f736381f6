/*
 * Rebuilds the procurement mail stage by pulling existing controls (address fields, subject, body
 * editor, attachment list, status texts and buttons) out of the panel they were built in and
 * re-hosting them in a staged two-column layout. The original panel is located purely by position
 * and type, so its shape must match the casts: panel index 2 is a Border around a Grid whose child
 * 0 is a DockPanel, child 1 a ScrollViewer over a StackPanel, and child 2 a WrapPanel of send
 * buttons. The left column holds the composer and the right column holds RFQ details, the supplier
 * draft picker and attachments. A bottom row holds recipient review, send actions and the step
 * forward. Size, attachment, account-status and review-visibility hooks call
 * ResizeMailPresentation or UpdateMailPresentation so the view follows later changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Procurement;
using RenriRio.Core;
using AppClipboard = System.Windows.Clipboard;
using AppOrientation = System.Windows.Controls.Orientation;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Must run after the original mail panel exists; any change to that panel's structure makes
    /// the casts, indexes, Single or First calls below throw instead of degrading.
    /// </summary>
    private void InstallMailPresentationStage()
    {
        var mail = _procurementPanels[2];
        var shell = (Grid)((Border)mail).Child;
        // Flattened children of the scrolling content, used only to find the element before the
        // body and the bordered attachment block.
        var all = ((StackPanel)((ScrollViewer)((Panel)shell).Children[1]).Content).Children.Cast<UIElement>().ToArray();
        var attachmentList = (WrapPanel)_connectMicrosoftButton.Parent;
        var templatePanel = (DockPanel)_templateSelect.Parent;
        // Takes the sibling directly before the body editor, which is later handed to the toolbar
        // builder; if the body were absent, IndexOf gives -1 and index -2 throws.
        var body = all[Array.IndexOf(all, _body) - 1];
        // Single throws unless exactly one Border in that list wraps a StackPanel.
        var attachmentBorder = all.OfType<Border>().Single(b => b.Child is StackPanel);
        var attachmentButtons = DescendantButtons(attachmentBorder).ToArray();
        var sendButtons = ((WrapPanel)shell.Children[2]).Children.OfType<Button>().ToArray();
        var templateButton = ((DockPanel)shell.Children[0]).Children.OfType<Button>().First();
        var stage = Stage(mail, "QcMailSurface", "RFQ & Email", "طلب الأسعار والبريد", "Prepare and review the RFQ email to selected vendors.", "إعداد ومراجعة رسالة طلب الأسعار للموردين المختارين.");
        InstallConnectEmailAction(stage.Actions);
        // Preview and save-draft go to the stage header with a white, outlined look, which is why
        // the later send-button loop skips them.
        foreach (var button in new[] { _previewRfqButton, _saveDraftButton })
        {
            Unparent(button);
            StageButton(button, button == _saveDraftButton ? "QcSaveDraft" : "QcPreviewRfq", false, true);
            button.Foreground = ItemBrush("#111C38"); button.Background = Brushes.White; button.BorderBrush = ItemBrush("#C7D2E2");
            stage.Actions.Children.Add(button);
        }
        // Overflow menu carries the template button plus four entries; the last only switches the
        // center tabs to the RFQ list.
        stage.Actions.Children.Add(StageMore("QcMailMore", [templateButton], new[] { ("Manage mail templates", "إدارة قوالب البريد", new Action(() => { ShowMailTemplateManagement(_professionalTemplateSelect); } )), ("Email Connection", "اتصال البريد", ShowEmailConnection), ("Sent RFQs", "طلبات عروض الأسعار المرسلة", ShowSentRfqs), ("RFQ history", "سجل طلبات الأسعار", new Action(() => CenterTabs.SelectedItem = RfqsTab)) }));
        _mailPresentationColumns = new Grid();
        // Compose gets 1.7 shares and the side column 1, so a 1100 px viewport splits into roughly
        // 693 and 407 px.
        _mailPresentationColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.7, GridUnitType.Star) });
        _mailPresentationColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        // Horizontal scrolling is disabled so the columns are measured to the viewport width
        // instead of growing sideways.
        _mailPresentationViewport = new ScrollViewer
        {
            Content = _mailPresentationColumns,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _mailPresentationViewport.SizeChanged += (_, _) => ResizeMailPresentation();
        Put(stage.Layout, _mailPresentationViewport, 1, 0);

        var compose = StageRows(GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star));
        // Address and subject boxes stay left-to-right even in Arabic mode; only the surrounding
        // row is flipped, by ComposerField.
        foreach (var field in new[] { _recipient, _cc, _bcc, _subject })
        {
            Unparent(field);
            field.Style = QStyle("QcStageField");
            field.FontWeight = FontWeights.Normal;
            field.FlowDirection = FlowDirection.LeftToRight;
        }
        _toChips = new RenriRio.Wpf.Controls.RfqRecipientField(_recipient) { DisplayName = email => { var vendor = _emailSelect.SelectedItem as RfqEmailDraft; return vendor is null || RfqMailDraftPolicy.IsManual(vendor) || !vendor.Recipient.Email.Trim().Equals(email, StringComparison.OrdinalIgnoreCase) || vendor.Recipient.VendorName.Length == 0 ? email : $"{vendor.Recipient.VendorName} · {email}"; } };
        _ccChips = new RenriRio.Wpf.Controls.RfqRecipientField(_cc);
        _bccChips = new RenriRio.Wpf.Controls.RfqRecipientField(_bcc);
        // Language is read through a delegate, so a later switch is seen without rebuilding the
        // chip fields.
        foreach (var field in new[] { _toChips, _ccChips, _bccChips }) field.IsArabic = () => Ar;
        Put(compose, ComposerField("To *", "إلى *", _toChips), 0, 0);
        var copyRow = new DockPanel();
        var addBcc = new Button { Content = "BCC", Style = QStyle("QcMailTool"), Tag = "QcKeepStyle", FontSize = 10, Margin = new Thickness(5, 0, 0, 0) };
        DockPanel.SetDock(addBcc, Dock.Right);
        copyRow.Children.Add(addBcc);
        copyRow.Children.Add(_ccChips);
        Put(compose, ComposerField("CC", "نسخة", copyRow), 1, 0);
        var bccRow = ComposerField("BCC", "نسخة مخفية", _bccChips);
        // The BCC row starts hidden unless BCC text already exists.
        bccRow.Visibility = _bcc.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Put(compose, bccRow, 2, 0);
        // The toggle collapses the row only when it is visible and the BCC text is blank, so
        // addresses already entered are never hidden.
        addBcc.Click += (_, _) => bccRow.Visibility = bccRow.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(_bcc.Text) ? Visibility.Collapsed : Visibility.Visible;
        // Any BCC text, typed or set in code, forces the row visible.
        _bcc.TextChanged += (_, _) => { if (_bcc.Text.Length > 0) bccRow.Visibility = Visibility.Visible; };
        _subject.MinHeight = 36; _subject.Margin = new Thickness(0); ItemId(_subject, "QcMailSubject"); Put(compose, ComposerField("Subject *", "الموضوع *", _subject), 3, 0);
        // Both the body and its preceding element must be detached, since a WPF element can have
        // only one parent when re-added.
        Unparent(body); Unparent(_body);
        // NaN height lets the editor fill the star row below the toolbar instead of keeping a
        // fixed height.
        _body.Height = double.NaN; _body.MinHeight = 110; _body.Margin = new Thickness(0); _body.Padding = new Thickness(8); _body.BorderThickness = new Thickness(0);
        _body.FontSize = 13; _body.FontWeight = FontWeights.Normal; _body.Foreground = ItemBrush("#111C38"); _body.VerticalAlignment = VerticalAlignment.Stretch;
        _body.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; _body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        ItemId(_body, "QcMailBody");
        var editor = StageRows(GridLength.Auto, new GridLength(1, GridUnitType.Star));
        Put(editor, BuildProfessionalMailToolbar(body), 0, 0); Put(editor, _body, 1, 0);
        var editorFrame = new Border { Child = editor, CornerRadius = new CornerRadius(7), BorderBrush = ItemBrush("#CBD8EA"), BorderThickness = new Thickness(1), Background = Brushes.White, Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
        var reference = BuildVisibleMailTemplates();
        // Templates sit in row 4 and the editor frame in row 5, the only star row, so the editor
        // takes all remaining height.
        Put(compose, reference, 4, 0); Put(compose, editorFrame, 5, 0);
        var composeCard = StageCard(compose);
        composeCard.Margin = new Thickness(0, 0, 14, 0);
        Put(_mailPresentationColumns, composeCard, 0, 0);
        // Every review action button after the first reopens To-chip editing; handlers are added
        // on each call of this method.
        foreach (var retry in ((Panel)_recipientReviewActions).Children.OfType<Button>().Skip(1)) retry.Click += (_, _) => _toChips.Edit();

        var right = new StackPanel();
        var inspector = new StackPanel();
        inspector.Children.Add(CardHeading("RFQ Details", "تفاصيل طلب الأسعار", EngineeringIconKind.Rfq));
        inspector.Children.Add(DetailLine("RFQ Number", "رقم طلب الأسعار", _mailBatchReference, EngineeringIconKind.Rfq, 0));
        inspector.Children.Add(DetailLine("Date", "التاريخ", _mailBatchDetails, EngineeringIconKind.Report, 1));
        inspector.Children.Add(DetailLine("Items in this email / total included", "بنود هذه الرسالة / إجمالي المدرج", _mailItemCount, EngineeringIconKind.RibbonLayers, 2));
        inspector.Children.Add(DetailLine("Selected Vendors", "الموردون المختارون", _mailSupplierCount, EngineeringIconKind.Vendor, 3));
        inspector.Children.Add(DetailLine("Packages", "الحزم", _mailPackageCount, EngineeringIconKind.ExportPackage, 4));
        // The currency picker is borrowed from the existing procurement tab: the first ComboBox in
        // its top WrapPanel that is not the market selector; if the tab, grid or panel is not
        // found, no currency line is added.
        if ((_existingProcurementTab?.Content as Grid)?.Children[0] is WrapPanel top)
        {
            _stageRfqCurrency = top.Children.OfType<ComboBox>().FirstOrDefault(c => c != _market);
            if (_stageRfqCurrency is not null) { Unparent(_stageRfqCurrency); _stageRfqCurrency.Width = 95; _stageRfqCurrency.MinHeight = 28; _stageRfqCurrency.Margin = new Thickness(0); inspector.Children.Add(DetailLine("Currency", "العملة", _stageRfqCurrency, EngineeringIconKind.Currency, 5)); ItemId(_stageRfqCurrency, "QcRfqCurrency"); }
        }
        var supplierSwitch = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        supplierSwitch.Children.Add(MailLabel("Supplier draft · separate email", "مسودة المورد · رسالة مستقلة"));
        // The supplier selection here is what the To display-name delegate above reads.
        AddOriginal(supplierSwitch, _emailSelect); _emailSelect.MinHeight = 32; _emailSelect.Margin = new Thickness(0); ItemId(_emailSelect, "QcMailSupplier");
        inspector.Children.Add(supplierSwitch);
        var infoCard = StageCard(inspector);
        infoCard.Margin = new Thickness(0, 0, 0, 10);
        right.Children.Add(infoCard);

        var atts = new StackPanel();
        var actionRow = new DockPanel();
        // Declared first so the click lambda can use the button itself as the anchor for its
        // actions popup.
        Button addAttachment = null!;
        // The add menu excludes open, remove and export, which apply to one attachment and are
        // offered per row instead.
        addAttachment = ItemButton("QcAddAttachmentMenu", "Add attachment", "إضافة مرفق", EngineeringIconKind.Add, () => ShowAttachmentActions(addAttachment, attachmentButtons.Where(b => b != _openAttachmentButton && b != _removeAttachmentButton && b != _exportAttachmentButton)), false);
        addAttachment.FontSize = 11; addAttachment.Padding = new Thickness(7, 4, 7, 4); addAttachment.MinHeight = 31;
        DockPanel.SetDock(addAttachment, Dock.Right);
        actionRow.Children.Add(addAttachment);
        var attachmentIcon = ItemIcon(EngineeringIconKind.RibbonLink, 22); attachmentIcon.Foreground = ItemBrush("#0061FF"); attachmentIcon.Margin = new Thickness(0,0,7,0); actionRow.Children.Add(attachmentIcon);
        _mailAttachmentCount.FontSize = 15; _mailAttachmentCount.FontWeight = FontWeights.SemiBold; _mailAttachmentCount.Foreground = ItemBrush("#111C38"); _mailAttachmentCount.VerticalAlignment = VerticalAlignment.Center;
        actionRow.Children.Add(_mailAttachmentCount);
        atts.Children.Add(actionRow);
        // DisplayMemberPath is cleared because WPF refuses a list that sets both it and
        // ItemTemplate; each item is drawn as an attachment row.
        Unparent(_attachments); _attachments.DisplayMemberPath = string.Empty; _attachments.ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(QuotationAttachmentRow)) };
        _attachments.Height = double.NaN;
        // The list grows from 84 to 170 px and scrolls beyond that.
        _attachments.MinHeight = 84; _attachments.MaxHeight = 170; _attachments.Background = Brushes.Transparent; _attachments.Margin = new Thickness(0,5,0,0);
        _attachments.BorderThickness = new Thickness(0);
        _attachments.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ScrollViewer.SetHorizontalScrollBarVisibility(_attachments, ScrollBarVisibility.Disabled);
        // A row's actions request bubbles up to the list; the row's attachment is selected first
        // so open, export and remove act on that item.
        _attachments.AddHandler(QuotationAttachmentRow.ActionsRequestedEvent, new RoutedEventHandler((sender, e) =>
        {
            if (e.OriginalSource is QuotationAttachmentRow row && row.DataContext is RfqAttachment attachment)
            {
                _attachments.SelectedItem = attachment;
                ShowAttachmentActions(row, [_openAttachmentButton, _exportAttachmentButton, _removeAttachmentButton]);
            }
        }));
        atts.Children.Add(_attachments);
        // Adding or removing attachments refreshes the counts and summary.
        _attachments.ItemContainerGenerator.ItemsChanged += (_, _) => UpdateMailPresentation();
        var attachmentCard = StageCard(atts);
        attachmentCard.Margin = new Thickness(0, 0, 0, 10);
        right.Children.Add(attachmentCard);

        Unparent(templatePanel);
        var connectionPanel = new StackPanel();
        connectionPanel.Children.Add(MailLabel("Email Connection", "اتصال البريد"));
        connectionPanel.Children.Add(_mailConnectionSummary);
        AddOriginal(connectionPanel, _emailAccountStatus); _emailAccountStatus.FontSize = 11; _emailAccountStatus.TextWrapping = TextWrapping.Wrap;
        AddOriginal(connectionPanel, attachmentList);
        foreach (var button in attachmentList.Children.OfType<Button>()) StageButton(button, button == _connectMicrosoftButton ? "QcConnectMicrosoft" : "QcDisconnectMicrosoft", false, true);
        // The connection panel is not placed in the layout; it is kept as content for the account
        // popup.
        _mailAccountPopupContent = connectionPanel;
        // Status text changes are observed through the property descriptor because TextBlock
        // offers no text-changed event.
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(_emailAccountStatus, (_, _) => UpdateMailPresentation());
        var rightScroll = new ScrollViewer
        {
            Content = right,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Put(_mailPresentationColumns, rightScroll, 0, 1);

        var action = StageRows(GridLength.Auto, GridLength.Auto);
        action.Margin = new Thickness(0, 8, 0, 0);
        // The review line is also kept in a field so presentation updates can reach it.
        var reviewGroup = _mailReviewLine = new DockPanel();
        Unparent(_recipientReviewActions);
        DockPanel.SetDock(_recipientReviewActions, Dock.Right);
        reviewGroup.Children.Add(_recipientReviewActions);
        Unparent(_recipientReview); _recipientReview.FontSize = 10; _recipientReview.Margin = new Thickness(0, 0, 8, 3);
        reviewGroup.Children.Add(_recipientReview);
        Put(action, reviewGroup, 0, 0);
        // Showing or hiding the recipient review actions triggers a presentation refresh.
        DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(WrapPanel)).AddValueChanged(_recipientReviewActions, (_, _) => UpdateMailPresentation());
        var actionGroup = new DockPanel();
        // Moves on to stage index 4, the quotations step.
        var next = ItemButton("QcNextQuotations", "Next: Quotations", "التالي: عروض الموردين", EngineeringIconKind.Forward, () => ActivateStage(4), true);
        DockPanel.SetDock(next, Dock.Right);
        actionGroup.Children.Add(next);
        var actions = new WrapPanel();
        // Remaining send buttons get stage ids: send selected, send test, and a shared id for any
        // other button.
        foreach (var button in sendButtons.Where(b => b != _saveDraftButton && b != _previewRfqButton))
        {
            Unparent(button);
            StageButton(button, button == _sendSelectedButton ? "QcSendSelected" : button == _sendTestButton ? "QcSendTest" : "QcDraftActions", false, true);
            actions.Children.Add(button);
        }
        actionGroup.Children.Add(actions);
        Unparent(_emailActionStatus); _emailActionStatus.FontSize = 10; _emailActionStatus.TextWrapping = TextWrapping.Wrap; _emailActionStatus.Margin = new Thickness(8,0,8,0);
        actionGroup.Children.Add(_emailActionStatus);
        Put(action, actionGroup, 1, 0);
        // Actions occupy layout row 2, beneath the scrolling columns placed in row 1.
        Put(stage.Layout, action, 2, 0);
    }
    /// <summary>
    /// Builds a label-plus-field row with a fixed 78 px label column and a star field column; each
    /// call registers a localizer that mirrors the row for Arabic.
    /// </summary>
    private FrameworkElement ComposerField(string en, string ar, UIElement field)
    {
        var row = new Grid { Margin = new Thickness(0, 1, 0, 5) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var l = MailLabel(en, ar); l.Margin = new Thickness(4,0,6,0); row.Children.Add(l); Put(row, field, 0, 1);
        _localizers.Add(() => row.FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
        return row;
    }
    /// <summary>
    /// Builds a card title of a blue 21 px icon and a bold 16-point label, underlined by a
    /// one-pixel bottom border.
    /// </summary>
    private FrameworkElement CardHeading(string en, string ar, EngineeringIconKind kind)
    {
        var title = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var icon = ItemIcon(kind, 21); icon.Foreground = ItemBrush("#0061FF"); icon.Margin = new Thickness(0, 0, 10, 0);
        title.Children.Add(icon);
        title.Children.Add(ItemLabel(en, ar, 16, true));
        var border = new Border { Child = title, BorderBrush = ItemBrush("#E0E6EF"), BorderThickness = new Thickness(0,0,0,1), Margin = new Thickness(0,0,0,4) };
        return border;
    }
}
