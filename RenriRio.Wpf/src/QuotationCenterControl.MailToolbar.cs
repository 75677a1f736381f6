/*
 * Handles the mail editor's toolbar and the vendor notice, and lets the user remove attachments
 * and delete, restore or edit RFQ drafts and item fields. These methods share the rich-text body
 * `_body` and the current batch, which is `_activeBatch` when set and otherwise the prepared
 * batch. Each removal or restore is a soft delete or undelete through `IsDeleted` and adds an
 * audit entry to that batch. State is saved through the view model only when `_activeBatch`
 * exists, so changes to a prepared batch stay in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl
{
    /// <summary>
    /// Opens a dropdown below the alignment button, with bilingual labels and right-to-left layout
    /// for Arabic.
    /// </summary>
    private void ShowAlignmentMenu(Button alignment)
    {
        var menu = new ActionContextMenu
        {
            PlacementTarget = alignment,
            Placement = PlacementMode.Bottom,
            FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        (string En, string Arabic, RoutedUICommand Command)[] options =
        {
            ("Align left · Ctrl+L", "محاذاة لليسار", EditingCommands.AlignLeft),
            ("Center · Ctrl+E", "توسيط", EditingCommands.AlignCenter),
            ("Align right · Ctrl+R", "محاذاة لليمين", EditingCommands.AlignRight),
            ("Justify · Ctrl+J", "ضبط", EditingCommands.AlignJustify)
        };
        foreach (var (en, arabic, command) in options)
        {
            var item = new MenuItem { Header = Lq(en, arabic) };
            // The command runs with `_body` as its target, so alignment applies to the mail body's
            // selection rather than to whichever element has focus.
            item.Click += (_, _) => command.Execute(null, _body);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void SyncMailToolbar(ComboBox styles, Button[] formatButtons, Button underline)
    {
        // The flag is true only while the combo box selection is set from code. If no item's tag
        // matches the body's paragraph style, the first item is selected.
        _mailToolbarSync = true;
        styles.SelectedItem = styles.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == _body.ParagraphStyle) ?? styles.Items[0];
        _mailToolbarSync = false;
        // For a selection with mixed formatting, `GetPropertyValue` returns
        // `DependencyProperty.UnsetValue`, so the comparison fails and the button shows as not
        // highlighted.
        formatButtons[0].Background = Equals(_body.Selection.GetPropertyValue(TextElement.FontWeightProperty), FontWeights.Bold) ? ItemBrush("#DCE9FD") : Brushes.Transparent;
        formatButtons[1].Background = Equals(_body.Selection.GetPropertyValue(TextElement.FontStyleProperty), FontStyles.Italic) ? ItemBrush("#DCE9FD") : Brushes.Transparent;
        // The `as` cast yields null for a mixed selection, which counts as not underlined.
        var decorations = _body.Selection.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        underline.Background = decorations == null || !decorations.Any(d => d.Location == TextDecorationLocation.Underline)
            ? Brushes.Transparent
            : ItemBrush("#DCE9FD");
    }

    private void UpdateVendorNotice(Border surface)
    {
        // Panels narrower than 900 device-independent units get the shorter notice text.
        bool compact = surface.ActualWidth < 900d;
        _vendorNotice.Text = compact
            ? Lq("Vendor information is provided for business and RFQ purposes. Listing does not imply affiliation or endorsement.", "بيانات الموردين مخصصة للأغراض التجارية وطلبات عروض الأسعار، ولا يعني ظهور أي شركة وجود شراكة أو اعتماد من MEP RalviNo.")
            : Lq("Business information is shown for vendor identification and RFQ purposes from public, official or user-provided sources. Trademarks remain the property of their respective owners. Listing does not imply partnership or endorsement.", "تُعرض بيانات الموردين لأغراض التعريف التجاري وطلبات عروض الأسعار، اعتمادًا على مصادر عامة أو رسمية أو بيانات أضافها المستخدم. تظل العلامات التجارية مملوكة لأصحابها، ولا يعني ظهور أي شركة وجود شراكة أو اعتماد أو تأييد من MEP RalviNo.");
    }

    private async Task RemoveSelectedAttachmentAsync()
    {
        // Does nothing unless the selected item is an `RfqAttachment`.
        if (_attachments.SelectedItem is not RfqAttachment attachment)
            return;
        // The attachment is flagged as deleted rather than removed, and the list refresh is
        // expected to hide it.
        attachment.IsDeleted = true;
        (_activeBatch ?? _prepared?.Batch)?.Audit.Add(new QuotationAuditEntry { Action = "ATTACHMENT_REMOVED", Details = attachment.FileName });
        RefreshAttachmentList();
        if (_activeBatch != null)
            await _viewModel.SaveStateAsync();
    }

    private async Task DeleteSelectedDraftAsync()
    {
        // Returns with no change if no draft is selected or the user declines the confirmation.
        if (_emailSelect.SelectedItem is not RfqEmailDraft draft
            || !ConfirmRemoval("Remove this vendor draft from the current RFQ?", "إزالة مسودة المورد من الطلب؟", "Delete draft"))
            return;
        draft.IsDeleted = true;
        (_activeBatch ?? _prepared?.Batch)?.Audit.Add(new QuotationAuditEntry { Action = "DRAFT_DELETED", Details = draft.Recipient.VendorName });
        // Looks for the draft's RFQ in saved state first, then among the prepared RFQs, and marks
        // the RFQ as cancelled if found.
        var rfq = _viewModel.State.Rfqs.FirstOrDefault(r => r.Id == draft.RfqId)
            ?? _prepared?.Rfqs.FirstOrDefault(r => r.Id == draft.RfqId);
        if (rfq != null)
            rfq.Status = RfqStatus.Cancelled;
        if (_activeBatch != null)
            await _viewModel.SaveStateAsync();
        // Rebinds the list to the drafts that are not deleted and moves the selection to the first
        // one.
        _emailSelect.ItemsSource = (_activeBatch ?? _prepared?.Batch)?.Emails.Where(e => !e.IsDeleted).ToArray();
        _emailSelect.SelectedIndex = 0;
    }

    /// <summary>Brings back the drafts deleted from the current batch, the reverse of DeleteSelectedDraftAsync.</summary>
    private async Task RestoreDraftsAsync()
    {
        // Returns early when there is neither an active nor a prepared batch.
        var batch = _activeBatch ?? _prepared?.Batch;
        if (batch is null) return;
        // Every deleted draft is restored, each with its own audit entry.
        foreach (var draft in batch.Emails.Where(e => e.IsDeleted)) { draft.IsDeleted = false; batch.Audit.Add(new QuotationAuditEntry { Action = "DRAFT_RESTORED", Details = draft.Recipient.VendorName }); }
        if (_activeBatch != null)
            await _viewModel.SaveStateAsync();
        _emailSelect.ItemsSource = batch.Emails.Where(e => !e.IsDeleted).ToArray();
        _emailSelect.SelectedIndex = 0;
    }

    /// <summary>
    /// Applies one form's values to the RFQ override of every given row; the BOQ lines are not
    /// changed. `rows` must not be empty, because the form is prefilled from the first row's
    /// override, or from its BOQ line where the override is null.
    /// </summary>
    private async Task EditRfqItemFieldsAsync(IReadOnlyList<QuotationScopeRow> rows)
    {
        var first = rows[0];
        var existing = _viewModel.State.Procurement.RfqItemOverrides.FirstOrDefault(o => o.BoqItemId == first.Line.BoqItemId);
        var values = ShowProcurementForm(
            Lq("RFQ item fields only · BOQ remains unchanged", "بيانات طلب السعر فقط · المقايسة لن تتغير"),
            new (string, string, string, string)[]
            {
                ("Description", "RFQ description", "وصف طلب السعر", existing?.Description ?? first.Line.OriginalDescription),
                ("Size", "RFQ size / capacity", "المقاس / السعة", existing?.Size ?? first.Line.Size),
                ("Quantity", "RFQ quantity override", "كمية طلب السعر", rows.Count == 1 ? existing?.Quantity?.ToString() ?? first.Line.Quantity.ToString() : ""),
                ("TechnicalNotes", "Technical notes", "ملاحظات فنية", existing?.TechnicalNotes ?? ""),
                ("SupplierNotes", "Supplier notes", "ملاحظات للمورد", existing?.SupplierNotes ?? ""),
                ("Brand", "Brand preference", "الماركة المفضلة", existing?.BrandPreference ?? ""),
                ("Manufacturer", "Manufacturer preference", "المصنع المفضل", existing?.ManufacturerPreference ?? "")
            },
            false);
        // A null result means the form was dismissed, so nothing is changed.
        if (values == null)
            return;

        decimal? quantity = null;
        // Worked cases: "abc" throws the numeric error, blank leaves quantity null, "0" throws the
        // positive error, and "12.5" sets the quantity to 12.5.
        if (!string.IsNullOrWhiteSpace(values["Quantity"]) && !decimal.TryParse(values["Quantity"], out _))
            throw new InvalidOperationException("RFQ quantity must be numeric.");
        if (decimal.TryParse(values["Quantity"], out var parsed))
        {
            if (parsed <= decimal.Zero)
                throw new InvalidOperationException("RFQ quantity must be positive.");
            quantity = parsed;
        }

        foreach (var row in rows)
        {
            // Each row's BOQ item gets its own override object, and all text fields are
            // overwritten with the form values.
            var item = ItemOverride(row.Line.BoqItemId);
            item.Description = values["Description"];
            item.Size = values["Size"];
            // In a multi-row edit each item keeps its own quantity, so the blank quantity field
            // does not clear the quantities.
            item.Quantity = rows.Count == 1 ? quantity : item.Quantity;
            item.TechnicalNotes = values["TechnicalNotes"];
            item.SupplierNotes = values["SupplierNotes"];
            item.BrandPreference = values["Brand"];
            item.ManufacturerPreference = values["Manufacturer"];
            item.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
        // All rows are saved and the view refreshed once, after the loop.
        await SaveRfqOverridesAndRefreshAsync();
    }
}
