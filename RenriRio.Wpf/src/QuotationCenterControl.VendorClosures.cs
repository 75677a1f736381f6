/*
 * Runs the event handlers and helpers for the quotation center's vendor windows. One handler opens
 * a sent RFQ message in Outlook so the user can recall it, and another saves the chosen undo-send
 * delay. The supplier directory part fills a filtered grid from a SupplierDirectoryIndex, adds the
 * selected supplier's email to the active draft's To, Cc or Bcc field, and opens a WhatsApp chat.
 * Typing in the search box refreshes the grid only after a debounce timer fires, but filter
 * changes refresh it at once. The vendor context menu items deactivate or restore contacts and
 * vendors, write an audit entry, and then save the vendor.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Threading; using RenriRio.Core.Domain; using RenriRio.Core.Procurement; using RenriRio.Infrastructure.Email; namespace RenriRio.Wpf;
public sealed partial class QuotationCenterControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
private sealed partial class SentMailScope {
    /// <summary>
    /// This is async void, so it returns at its first await. The busy flag blocks re-entry, and
    /// Render shows that state, until the finally block clears it.
    /// </summary>
    internal async void RecallSelected() {
        if (busy || owner._microsoftEmail is not MicrosoftEmailProvider provider || connected == null) {
            return;
        }
        // Nothing happens unless a row tagged with an RfqCommunicationRecord is selected and the
        // connected account can check recall for it.
        if ((rows.SelectedItem as ListBoxItem)?.Tag is not RfqCommunicationRecord record || !SentRfqLookup.CanCheckRecall(connected, record)) {
            return;
        }
        if (!ModernDialogWindow.ShowConfirmation(window, owner.Lq("Open this sent message in Outlook? You can review the recipients and request recall there.", "فتح الرسالة المرسلة في Outlook؟ يمكنك مراجعة المستلمين وطلب الاسترجاع هناك."),
            owner.Lq("Recall Email", "استرجاع البريد المرسل"), owner._localization.Language, false, null)) {
            return;
        }
        busy = true;
        Render();
        try {
            // Permission to read replies is requested only when the account does not have it yet.
            // If the user declines, the method returns and the finally block still resets busy.
            if (!await provider.HasReplyAccessAsync(connected.AccountId, lifetime.Token)) {
                if (!ModernDialogWindow.ShowConfirmation(window, owner.Lq("Allow Microsoft to locate this message in Sent Items?", "السماح بالعثور على هذه الرسالة ضمن العناصر المرسلة؟"),
                    window.Title, owner._localization.Language, false, null)) {
                    return;
                }
                await provider.EnableReplyReadingAsync(lifetime.Token);
            }
            string? link = await SentRfqLookup.FindAsync(provider, connected, record, lifetime.Token);
            // If the lifetime was cancelled during the lookup, the browser is not opened even when
            // a link was found, and the message is marked missing.
            if (link != null && !lifetime.IsCancellationRequested) {
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            } else {
                missing = true;
            }
        } catch (OperationCanceledException) {
        } catch (Exception) {
            missing = true;
        } finally {
            busy = false;
            // Once the lifetime is cancelled, no render happens.
            if (!lifetime.IsCancellationRequested) {
                Render();
            }
        }
    }
}
private sealed class UndoSendChoice {
    internal ComboBox choices = null!;
    internal SentMailScope scope = null!;
    internal void OnSelectionChanged(object sender, SelectionChangedEventArgs args) {
        // Only items whose Tag is a boxed int are saved. Any other item, such as a header without
        // a Tag, is ignored.
        if (choices.SelectedItem is ComboBoxItem { Tag: int seconds }) {
            scope.prefs.SaveUndoSendSeconds(seconds);
        }
    }
}
private sealed class SupplierDirectoryScope {
    internal ProjectState state = null!;
    internal QuotationCenterControl owner = null!;
    internal WrapPanel filters = null!;
    internal DataGrid grid = null!;
    internal TextBlock count = null!;
    internal Button to = null!;
    internal Button cc = null!;
    internal Button bcc = null!;
    internal Button whatsapp = null!;
    internal TextBox evidence = null!;
    internal SupplierDirectoryIndex index = null!;
    internal ComboBox countries = null!;
    internal ComboBox family = null!;
    internal ComboBox disciplines = null!;
    internal TextBox search = null!;
    internal ComboBox status = null!;
    internal DispatcherTimer debounce = null!;
    /// <summary>
    /// Builds the index from the project's vendors and procurement intelligence. Search and the
    /// counts in Refresh read from it.
    /// </summary>
    internal SupplierDirectoryIndex BuildIndex() {
        return new SupplierDirectoryIndex(state.Vendors, state.Procurement.Intelligence, null);
    }
    /// <summary>
    /// Each filter starts at index 0. Refresh treats index 0 as "no filter", so the first choice
    /// must be the "all" entry.
    /// </summary>
    internal ComboBox AddFilter(IEnumerable<string> choices, string tip, double width) {
        ComboBox combo = new() {
            ItemsSource = choices,
            SelectedIndex = 0,
            Width = width,
            Margin = new Thickness(0, 0, 8, 8),
            ToolTip = tip,
            Style = owner.TryFindResource("PremiumModernComboBox") as Style
        };
        filters.Children.Add(combo);
        return combo;
    }
    internal bool IsCurrentMarket(MarketPack market) {
        return market.Iso == state.Procurement.Market;
    }
    internal void AddColumn(string name, string path, double width) {
        grid.Columns.Add(new DataGridTextColumn { Header = name, Binding = new Binding(path), Width = new DataGridLength(width) });
    }
    /// <summary>
    /// Uses the count label as a status line for both the refusal and the success message. An entry
    /// that is not RFQ-ready is skipped silently.
    /// </summary>
    internal void AppendRecipient(TextBox field) {
        if (grid.SelectedItem is not SupplierDirectoryEntry entry || !entry.Ready) {
            return;
        }
        if (owner._editingDraft == null) {
            count.Text = owner.Lq("Create/select an email draft first. Your current content is unchanged.", "أنشئ أو اختر مسودة بريد أولًا. لم يتم تغيير المحتوى.");
            return;
        }
        // The draft policy merges the email into the field's existing text and does not replace
        // it.
        field.Text = RfqMailDraftPolicy.AppendRecipient(field.Text, entry.Email);
        count.Text = owner.Lq("Email appended · review recipients before sending.", "تمت إضافة البريد · راجع المستلمين قبل الإرسال.");
    }
    internal Button CreateButton(string en, string ar, Action action) {
        Button button = new() { Style = owner.QStyle("QuotationSecondary"), Content = owner.Lq(en, ar) };
        button.Click += (_, _) => action();
        return button;
    }
    internal void AppendTo() {
        AppendRecipient(owner._recipient);
    }
    internal void AppendCc() {
        AppendRecipient(owner._cc);
    }
    internal void AppendBcc() {
        AppendRecipient(owner._bcc);
    }
    internal void OpenWhatsApp() {
        if (grid.SelectedItem is SupplierDirectoryEntry entry && entry.WhatsApp.Length > 0) {
            // Keeps only ASCII digits for the wa.me path. For example, "+1 (555) 010-2" becomes
            // "15550102".
            Process.Start(new ProcessStartInfo("https://wa.me/" + string.Concat(entry.WhatsApp.Where(char.IsAsciiDigit))) { UseShellExecute = true });
        }
    }
    internal void OnSelectionChanged(object sender, SelectionChangedEventArgs args) {
        SupplierDirectoryEntry? entry = grid.SelectedItem as SupplierDirectoryEntry;
        // The To, Cc and Bcc buttons need an RFQ-ready entry. WhatsApp needs only a non-empty
        // number. With no selection, the lifted comparison null > 0 is false, so the WhatsApp
        // button is disabled.
        to.IsEnabled = cc.IsEnabled = bcc.IsEnabled = entry?.Ready ?? false;
        whatsapp.IsEnabled = entry?.WhatsApp.Length > 0;
        // The conditional binds looser than +, so the newline and Evidence are added only in the
        // non-null branch. With no selection the text is empty.
        evidence.Text = entry == null ? "" : (entry.Ready
            ? owner.Lq("RFQ-ready", "جاهز لطلب السعر")
            : owner.Lq("Research candidate — missing official email, WhatsApp or product/market evidence.", "مرشح للبحث — ينقصه بريد رسمي أو واتساب أو دليل المنتجات/السوق.")) + "\n" + entry.Evidence;
    }
    internal void Refresh() {
        string country = countries.SelectedIndex <= 0 ? "" : countries.SelectedItem?.ToString() ?? "";
        string productFamily = family.SelectedIndex <= 0 ? "" : family.SelectedItem?.ToString() ?? "";
        // The discipline combo maps by position: index 1 gives "M", index 2 gives "E", and any
        // other index gives no filter.
        string discipline = disciplines.SelectedIndex == 1 ? "M" : disciplines.SelectedIndex == 2 ? "E" : "";
        // The status combo at index 1 passes true for the flag argument. int.MaxValue means the
        // search has no result cap.
        IReadOnlyList<SupplierDirectoryEntry> results = index.Search(country, productFamily, discipline, search.Text, status.SelectedIndex == 1, int.MaxValue);
        grid.ItemsSource = results;
        // The ready total counts the whole index, not only the filtered results. That is why the
        // label can show, for example, 12 shown out of 300 records with 40 ready.
        int ready = index.Entries.Count(entry => entry.Ready);
        count.Text = owner.Lq($"{results.Count:N0} shown · {index.Entries.Count:N0} local records · {ready:N0} RFQ-ready",
            $"عرض {results.Count:N0} · {index.Entries.Count:N0} سجل محلي · {ready:N0} جاهز");
    }
    /// <summary>
    /// Stopping the timer first makes each pause in typing trigger one refresh, not a refresh on
    /// every interval.
    /// </summary>
    internal void OnDebounceTick(object? sender, EventArgs args) {
        debounce.Stop();
        Refresh();
    }
    /// <summary>
    /// Each keystroke restarts the countdown, so a refresh waits until typing pauses for one full
    /// interval.
    /// </summary>
    internal void OnSearchChanged(object sender, TextChangedEventArgs args) {
        debounce.Stop();
        debounce.Start();
    }
    internal void OnFilterChanged(object sender, SelectionChangedEventArgs args) {
        Refresh();
    }
    /// <summary>
    /// Stops the timer so that a pending tick does not refresh a grid whose window has closed.
    /// </summary>
    internal void OnClosed(object? sender, EventArgs args) {
        debounce.Stop();
    }
}
private sealed class ClickAction {
    internal Action action = null!;
    internal void OnClick(object sender, RoutedEventArgs args) {
        action();
    }
}
private sealed class VendorMenuScope {
    internal QuotationCenterControl owner = null!;
    internal ActionContextMenu menu = null!;
    internal void AddItem(string en, string ar, Func<Task> work) {
        MenuItem item = new() { Header = owner.Lq(en, ar) };
        // Exceptions from the work are caught and shown as an info message. Without this, they
        // would escape an async void event handler.
        item.Click += async (_, _) => {
            try {
                await work();
            } catch (Exception exception) {
                owner._interaction.Info(exception.Message, "Vendor management");
            }
        };
        menu.Items.Add(item);
    }
    internal Task EditVendors() {
        owner.EditManagedVendors(false);
        return Task.CompletedTask;
    }
    internal Task EditVendorsExpanded() {
        owner.EditManagedVendors(true);
        return Task.CompletedTask;
    }
    internal Task DisableContacts() {
        return owner.SetContactsDisabledAsync(true);
    }
    internal Task EnableContacts() {
        return owner.SetContactsDisabledAsync(false);
    }
    /// <summary>
    /// Deletion is a soft deactivation. RemovedByUser marks a user-initiated removal, and the email
    /// is logged in the vendor's audit trail before saving.
    /// </summary>
    internal async Task DeleteContactAsync() {
        if (owner._recommended.SelectedItem is not VendorRecommendation recommendation || recommendation.Contact == null) {
            return;
        }
        if (!owner.ConfirmRemoval("Deactivate this contact? Saved RFQ history is retained.", "إلغاء جهة الاتصال؟ سجل الطلبات محفوظ.", "Delete contact")) {
            return;
        }
        recommendation.Contact.IsActive = false;
        recommendation.Contact.RemovedByUser = true;
        recommendation.Vendor.AuditTrail.Add(new QuotationAuditEntry { Action = "CONTACT_DELETED", Details = recommendation.Contact.Email });
        await owner.SaveManagedVendorAsync(recommendation.Vendor);
    }
    internal async Task RestoreContactsAsync() {
        if (owner._recommended.SelectedItem is not VendorRecommendation recommendation) {
            return;
        }
        // Every contact of the vendor is reactivated, including contacts that were inactive for
        // reasons other than a user deletion.
        foreach (VendorContact contact in recommendation.Vendor.Contacts) {
            contact.IsActive = true;
            contact.RemovedByUser = false;
        }
        recommendation.Vendor.AuditTrail.Add(new QuotationAuditEntry { Action = "CONTACTS_RESTORED", Details = recommendation.Vendor.SupplierName });
        await owner.SaveManagedVendorAsync(recommendation.Vendor);
    }
    internal async Task DeleteVendorAsync() {
        if (owner._recommended.SelectedItem is not VendorRecommendation && owner.VendorsGrid.SelectedItem is not VendorRecord) {
            return;
        }
        // The recommended list's selection takes priority. Otherwise, the guard above ensures the
        // grid selection is a VendorRecord for the cast.
        VendorRecord vendor = (owner._recommended.SelectedItem as VendorRecommendation)?.Vendor ?? (VendorRecord)owner.VendorsGrid.SelectedItem;
        if (!owner.ConfirmRemoval("Deactivate " + vendor.SupplierName + " in the Vendor Database? Historical RFQs and quotations remain accessible.",
            "إلغاء المورد " + vendor.SupplierName + " من قاعدة الموردين؟ الطلبات والعروض السابقة محفوظة.", "Delete master vendor")) {
            return;
        }
        // The vendor is deactivated through ProcurementActions with a fixed reason text, and is
        // then persisted by the same save path as contact edits.
        ProcurementActions.SetVendorDeleted(owner._viewModel.State, vendor, true, true, "Engineer removed master record");
        await owner.SaveManagedVendorAsync(vendor);
    }
}
}
