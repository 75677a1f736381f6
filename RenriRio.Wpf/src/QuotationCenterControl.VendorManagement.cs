/*
 * Builds the vendor-facing parts of the quotation control: a separate supplier directory window, a
 * menu of vendor and contact maintenance actions, and the handlers those actions run. The
 * directory builds its search index on a worker thread and only shows a window if the session
 * state is still the same afterwards. Filter changes re-render the grid at once, while search
 * typing is debounced. Most maintenance handlers change the selected recommendation's VendorRecord
 * in place and add an audit entry. They then call SaveManagedVendorAsync, which bumps the
 * intelligence revision, persists the change and refreshes recommendations and the vendor filter.
 * Menu items wrap every action so that an exception becomes an info message.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Wpf.ViewModels;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Infrastructure.Persistence;
using Microsoft.Win32;
namespace RenriRio.Wpf;
public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Captures the current state before awaiting, so the index and the later identity check refer
    /// to the same snapshot. The window is shown without blocking and is owned by the hosting
    /// window, and its local functions share grid, count and index.
    /// </summary>
    private async Task ShowSupplierDirectoryAsync()
    {
        var state = _viewModel.State;
        // Runs on the thread pool so the UI stays responsive while the index is built from the
        // snapshot's vendors and intelligence.
        var index = await Task.Run(() => new SupplierDirectoryIndex(state.Vendors, state.Procurement.Intelligence, null));
        if (!ReferenceEquals(state, _viewModel.State)) return; // session changed while loading
        var root = new DockPanel { Margin = new Thickness(20), LastChildFill = true };
        // The window takes the control's FlowDirection and FontFamily, so Arabic layout carries
        // over, and its Title is reused as the header text.
        var window = new Window { Title = Lq("Supplier Encyclopedia", "موسوعة الموردين"), Owner = Window.GetWindow(this), Content = root, Width = 1100, Height = 740, MinWidth = 760, MinHeight = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White, Foreground = new SolidColorBrush(Color.FromRgb(16, 47, 88)), FlowDirection = FlowDirection, FontFamily = FontFamily };
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = window.Title, FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = Lq("Offline evidence-backed directory · No automatic messages. Incomplete contacts remain research candidates.", "دليل محلي موثّق · لا إرسال تلقائي. جهات الاتصال الناقصة تظل مرشحة للبحث."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) });
        var filters = new WrapPanel();
        header.Children.Add(filters);
        // Lists market ISO codes after an "all" entry at index 0.
        var countries = FilterBox(new[] { Lq("All countries", "كل الدول") }.Concat(ProcurementMarkets.All.Select(m => m.Iso)), Lq("Country", "الدولة"), 140);
        // Preselects the session's market only when it is a known market; otherwise the filter
        // stays on index 0.
        if (ProcurementMarkets.All.Any(m => m.Iso == state.Procurement.Market)) countries.SelectedItem = state.Procurement.Market;
        var disciplines = FilterBox(new[] { Lq("All disciplines", "كل التخصصات"), Lq("Mechanical", "ميكانيكا"), Lq("Electrical", "كهرباء") }, Lq("Discipline", "التخصص"), 160);
        // Family names come from a fresh SelectedItemProcurementEngine and are sorted with the
        // default string comparer.
        var family = FilterBox(new[] { Lq("All families", "كل العائلات") }.Concat(new SelectedItemProcurementEngine(null).AvailableRfqFamilies.Select(f => f.Name).Order<string>()), Lq("Family", "العائلة"), 175);
        var status = FilterBox(new[] { Lq("All contact states", "كل حالات التحقق"), Lq("RFQ-ready only", "الجاهزون فقط") }, Lq("Verification", "التحقق"), 170);
        var search = new TextBox { Width = 260, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10,7,10,7), ToolTip = Lq("Supplier / brand / city", "المورد / الماركة / المدينة") };
        filters.Children.Add(search);
        var count = new TextBlock { Margin = new Thickness(0, 4, 0, 8) };
        header.Children.Add(count);
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Forced to left-to-right so evidence text keeps its layout in the Arabic window.
        var evidence = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 65, MaxHeight = 115, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = new SolidColorBrush(Color.FromRgb(244, 249, 255)), BorderThickness = new Thickness(0), Padding = new Thickness(10), FlowDirection = FlowDirection.LeftToRight };
        footer.Children.Add(evidence);
        var actions = new WrapPanel { Margin = new Thickness(0,10,0,0) };
        footer.Children.Add(actions);
        // Virtualization matters here because Render hands the grid every match, with no result
        // limit.
        var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, EnableRowVirtualization = true, EnableColumnVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single, RowHeight = 44, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, BorderBrush = new SolidColorBrush(Color.FromRgb(218,233,250)), Background = Brushes.White };
        // Bindings are property paths on SupplierDirectoryEntry; a path that does not match leaves
        // the cell blank without raising an error.
        Column(Lq("Supplier", "المورد"), "Name", 230);
        Column(Lq("Market", "السوق"), "Country", 65);
        Column("Email", "Email", 230);
        Column("WhatsApp", "WhatsApp", 145);
        Column(Lq("Family", "العائلة"), "FamilyText", 240);
        root.Children.Add(grid);
        var to = Action("Add to To", "إضافة إلى To", () => AddSuppliers(false, false));
        var cc = Action("Add to CC", "إضافة إلى CC", () => AddSuppliers(true, false));
        var bcc = Action("Add to BCC", "إضافة إلى BCC", () => AddSuppliers(false, true));
        var whatsapp = Action("WhatsApp", "واتساب", CopySelectedWhatsApp);
        // The four selection-dependent buttons start disabled until PreviewSelection enables them;
        // Close is added separately and stays enabled.
        foreach (var b in new[] { to, cc, bcc, whatsapp }) { b.IsEnabled = false; actions.Children.Add(b); }
        actions.Children.Add(Action("Close", "إغلاق", window.Close));
        grid.SelectionChanged += (_, _) => PreviewSelection();
        // Each keystroke restarts the 160 ms timer, so typing "abc" quickly causes a single Render
        // 160 ms after the last key, and Tick stops the timer so it fires once.
        var debounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(160) };
        debounce.Tick += (_, _) => { debounce.Stop(); Render(); };
        search.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        // Combo box changes skip the debounce and render immediately.
        foreach (var c in new[] { countries, disciplines, family, status }) c.SelectionChanged += (_, _) => Render();
        // Stops a pending tick from rendering into a window that has closed.
        window.Closed += (_, _) => debounce.Stop();
        // Render runs before Show so the grid and count line are filled on first display.
        Render(); window.Show();
        // Each filter starts at index 0, which Render reads as "no filter" for that field.
        ComboBox FilterBox(IEnumerable<string> choices, string tip, double width)
        {
            // If the style resource is missing, the cast yields null and the default ComboBox
            // style applies; combos join the filter panel ahead of the search box, which was added
            // first only in code order.
            var combo = new ComboBox { ItemsSource = choices, SelectedIndex = 0, Width = width, Margin = new Thickness(0, 0, 8, 8), ToolTip = tip, Style = TryFindResource("PremiumModernComboBox") as Style };
            filters.Children.Add(combo);
            return combo;
        }
        void Column(string name, string path, double width) => grid.Columns.Add(new DataGridTextColumn { Header = name, Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(width) });
        Button Action(string en, string ar, Action action)
        {
            var button = new Button { Style = QStyle("QuotationSecondary"), Content = Lq(en, ar) };
            button.Click += (_, _) => action();
            return button;
        }
        // Only RFQ-ready entries are added, and only to an editable draft.
        void AddSuppliers(bool copy, bool blind)
        {
            if (grid.SelectedItem is not SupplierDirectoryEntry entry || !entry.Ready) return;
            if (_editingDraft == null) { count.Text = Lq("Create/select an email draft first. Your current content is unchanged.", "أنشئ أو اختر مسودة بريد أولًا. لم يتم تغيير المحتوى."); return; }
            // Chooses the field from the flags: (false,false) is To, (true,false) is CC,
            // (false,true) is BCC, and CC wins if both are true.
            var field = copy ? _cc : blind ? _bcc : _recipient;
            // Appends to whatever the field already holds; the count line then shows a reminder
            // that Render overwrites on the next filter change.
            field.Text = RfqMailDraftPolicy.AppendRecipient(field.Text, entry.Email);
            count.Text = Lq("Email appended · review recipients before sending.", "تمت إضافة البريد · راجع المستلمين قبل الإرسال.");
        }
        void CopySelectedWhatsApp()
        {
            // Only ASCII digits are kept, so "+971 50-123" opens as "97150123".
            if (grid.SelectedItem is SupplierDirectoryEntry entry && entry.WhatsApp.Length > 0)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/" + string.Concat(entry.WhatsApp.Where(char.IsAsciiDigit))) { UseShellExecute = true });
        }
        void PreviewSelection()
        {
            var entry = grid.SelectedItem as SupplierDirectoryEntry;
            // With no selection, `entry?.Ready` is null, so all three email buttons are disabled.
            to.IsEnabled = cc.IsEnabled = bcc.IsEnabled = entry?.Ready ?? false;
            // The lifted comparison of null against 0 is false, so no selection also disables
            // WhatsApp.
            whatsapp.IsEnabled = entry?.WhatsApp.Length > 0;
            // Clears the box when nothing is selected; otherwise it shows the readiness line
            // followed by the entry's own evidence text.
            evidence.Text = entry == null ? "" : (entry.Ready
                ? Lq("RFQ-ready", "جاهز لطلب السعر")
                : Lq("Research candidate — missing official email, WhatsApp or product/market evidence.", "مرشح للبحث — ينقصه بريد رسمي أو واتساب أو دليل المنتجات/السوق.")) + "\n" + entry.Evidence;
        }
        // Index 0 of each filter means "all"; discipline index 1 is "M" and 2 is "E".
        void Render()
        {
            // SelectedIndex -1 (no selection) is treated the same as index 0.
            var country = countries.SelectedIndex <= 0 ? "" : countries.SelectedItem?.ToString() ?? "";
            var productFamily = family.SelectedIndex <= 0 ? "" : family.SelectedItem?.ToString() ?? "";
            var discipline = disciplines.SelectedIndex == 1 ? "M" : disciplines.SelectedIndex == 2 ? "E" : "";
            // Status index 1 asks for ready entries only, and int.MaxValue removes any cap on the
            // number of results.
            var results = index.Search(country, productFamily, discipline, search.Text, status.SelectedIndex == 1, int.MaxValue);
            grid.ItemsSource = results;
            // Counts ready entries across the whole index, not the filtered results, giving for
            // example "12 shown · 340 local records · 95 RFQ-ready".
            var ready = index.Entries.Count(entry => entry.Ready);
            count.Text = Lq($"{results.Count:N0} shown · {index.Entries.Count:N0} local records · {ready:N0} RFQ-ready",
                $"عرض {results.Count:N0} · {index.Entries.Count:N0} سجل محلي · {ready:N0} جاهز");
        }
    }
    /// <summary>
    /// Builds a context menu from NewQuotationMenu and opens it at once, and each item acts on the
    /// current _recommended or VendorsGrid selection when it is clicked.
    /// </summary>
    private void ShowVendorManagement()
    {
        var menu = NewQuotationMenu();
        // Some items wrap a method in an async lambda and others pass the method group; both fit
        // Func<Task>, and two items both run AddVendorContactAsync.
        Action("Edit / replace selected contacts", "تعديل / استبدال جهات الاتصال", async () => await EditManagedVendorAsync());
        Action("Add alternate contacts", "إضافة جهات اتصال بديلة", async () => await AddVendorContactAsync());
        Action("Disable contact · selected vendors", "منع الاتصال بالموردين المحددين", async () => await SetVendorEnabledAsync(false));
        Action("Enable contact · selected vendors", "تفعيل الاتصال بالموردين المحددين", async () => await SetVendorEnabledAsync(true));
        Action("Delete selected master records", "حذف سجلات الموردين المحددين", DeleteManagedVendorsAsync);
        Action("Report incorrect information", "الإبلاغ عن بيانات خاطئة", ReportVendorDataIssueAsync);
        Action("Add verified family contact", "إضافة جهة اتصال للعائلة", AddVendorContactAsync);
        Action("Set supplied official logo", "اختيار الشعار الرسمي", SetVendorLogoAsync);
        Action("Delete selected contact", "حذف جهة الاتصال", async () => await DeleteVendorContactAsync());
        Action("Restore contacts", "استعادة جهات الاتصال", async () => await RestoreContactsAsync());
        Action("Delete master vendor record", "حذف سجل المورد الأساسي", async () => await DeleteMasterVendorAsync());
        Action("Restore deleted vendor records", "استعادة سجلات الموردين", () => RestoreVendorRecord());
        menu.IsOpen = true;
        // Click handlers are async void, so failures are shown as a message instead of ending the process.
        void Action(string en, string ar, Func<Task> work)
        {
            var item = new MenuItem { Header = Lq(en, ar) };
            // Validation errors thrown by the handlers, such as the InvalidOperationExceptions in
            // AddVendorContactAsync, reach the user through this catch.
            item.Click += async (_, _) => { try { await work(); } catch (Exception exception) { _interaction.Info(exception.Message, "Vendor management"); } };
            menu.Items.Add(item);
        }
    }
    /// <summary>
    /// Puts the recommendation's display number on the clipboard, whereas the directory window
    /// opens a wa.me link instead.
    /// </summary>
    private void CopyRecommendedWhatsApp()
    {
        if (_recommended.SelectedItem is not VendorRecommendation r) return;
        var number = r.Display.WhatsApp;
        if (number.Length == 0) { _status.Text = Lq("No verified WhatsApp number", "لا يوجد رقم واتساب موثق"); return; }
        Clipboard.SetText(number);
        _status.Text = Lq("WhatsApp number copied · RFQ remains email-first", "تم نسخ واتساب · البريد هو الأساسي لطلب الأسعار");
    }
    /// <summary>
    /// Stamps the update time and increments the revision before persisting, so the intelligence
    /// passed to the registry carries the new revision. The registry write happens only if the
    /// vendor is still in State.Vendors. The prepared selection key is then reset, the state saved,
    /// recommendations refreshed and the vendor filter reapplied, in that order.
    /// </summary>
    private async Task SaveManagedVendorAsync(VendorRecord vendor)
    {
        vendor.UpdatedAtUtc = DateTimeOffset.UtcNow;
        _viewModel.State.Procurement.Intelligence.Revision++;
        if (_viewModel.State.Vendors.Any(v => v.Id == vendor.Id)) await _registry.SaveVendorAsync(vendor, _viewModel.State.Procurement.Intelligence);
        _preparedSelectionKey = "";
        await _viewModel.SaveStateAsync();
        await RefreshRecommendationsAsync();
        ApplyVendorFilter();
    }
    private async Task SetVendorLogoAsync()
    {
        if (_recommended.SelectedItem is not VendorRecommendation r) return;
        // CheckFileExists makes the dialog reject typed paths to files that do not exist.
        var dialog = new OpenFileDialog { Title = Lq("Choose supplied official logo — unchanged", "اختر الشعار الرسمي كما هو"), Filter = "Logo image|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The chosen file path is stored both as LogoPath and as LogoSourceUrl, and the logo is
        // marked VERIFIED on selection alone.
        r.Vendor.LogoPath = dialog.FileName;
        r.Vendor.LogoSource = "Vendor-provided asset · engineer selected";
        r.Vendor.LogoSourceUrl = dialog.FileName;
        r.Vendor.LogoVerificationStatus = VendorVerificationStatus.VERIFIED;
        r.Vendor.AuditTrail.Add(new() { Action = "OFFICIAL_LOGO_LINKED", Details = dialog.FileName });
        await SaveManagedVendorAsync(r.Vendor);
    }
    private async Task AddVendorContactAsync()
    {
        if (_recommended.SelectedItem is not VendorRecommendation r) return;
        // Each tuple is (key, English label, Arabic label, default): Family defaults to the
        // recommendation's FamilyId and Department to "Project Sales". Values come back keyed by
        // the first element, and null means the form was cancelled.
        var values = ShowProcurementForm(Lq("Engineer-confirmed sales contact", "جهة مبيعات يؤكدها المهندس"), new[] {
            (nameof(VendorContact.Name), "Contact name", "اسم المسؤول", ""), (nameof(VendorContact.Email), "Email", "البريد", ""),
            ("Secondary", "Secondary email", "البريد البديل", ""), (nameof(VendorContact.Department), "Department", "القسم", "Project Sales"),
            ("Phone", "Office phone", "هاتف المكتب", ""), (nameof(VendorContact.Mobile), "Mobile", "المحمول", ""),
            (nameof(VendorContact.WhatsApp), "Verified WhatsApp (optional)", "واتساب موثق (اختياري)", ""),
            ("WhatsAppSource", "WhatsApp evidence (required if supplied)", "مصدر توثيق واتساب", ""),
            ("Family", "Family ID", "العائلة", r.FamilyId), ("Source", "Verification source / reference", "مصدر التحقق", "") }, false);
        if (values is null) return;
        // && binds tighter than ||, so this throws when a given email is unusable or when the
        // source is blank; an empty email with source "catalog p.4" passes.
        if (values["Email"].Length > 0 && !CountryAwareManufacturerVendorEngine.UsableEmail(values["Email"])
            || string.IsNullOrWhiteSpace(values["Source"])) throw new InvalidOperationException("Valid contact data and verification evidence are required.");
        // A supplied WhatsApp number must pass the usability check and needs its own evidence
        // source, separate from the general one.
        if (values["WhatsApp"].Length > 0 && (!VendorContactPresentation.UsableWhatsApp(values["WhatsApp"]) || string.IsNullOrWhiteSpace(values["WhatsAppSource"]))) throw new InvalidOperationException("WhatsApp requires an international number and its own verification source.");
        // The secondary email does not count toward the one required contact method.
        if (new[] { "Email", "WhatsApp", "Phone", "Mobile" }.All(k => string.IsNullOrWhiteSpace(values[k]))) throw new InvalidOperationException("Enter at least one verified contact method.");
        // The family ID must equal the FamilyId of an existing scope, compared with ordinal,
        // case-sensitive string equality.
        if (!_scopes.Any(s => s.FamilyId == values["Family"])) throw new InvalidOperationException("Choose an existing selected family.");
        var evidence = new VerificationEvidence { Status = ContactVerification.UserConfirmed, SourceType = "Engineer verification", SourceKind = VendorSourceKind.EngineeringEvidence, SourceTitle = "Engineer-confirmed source", SourceReference = values["Source"], LastVerifiedAtUtc = DateTimeOffset.UtcNow };
        // WhatsApp evidence is a `with` copy of the general evidence whose reference is the
        // WhatsApp source, and it is empty when no number was given; country comes from the
        // current market.
        r.Vendor.Contacts.Add(new VendorContact { VendorId = r.Vendor.Id, VendorName = r.Vendor.SupplierName, Manufacturer = r.Manufacturer?.Name ?? "", FirstSeenDate = DateTimeOffset.UtcNow, ManualOverride = true, Name = values["Name"], Email = values["Email"], SecondaryEmail = values["Secondary"], Department = values["Department"], Telephone = values["Phone"], Mobile = values["Mobile"], WhatsApp = values["WhatsApp"], WhatsAppEvidence = values["WhatsApp"].Length > 0 ? evidence with { SourceReference = values["WhatsAppSource"] } : new VerificationEvidence(), Country = _viewModel.State.Procurement.Market, FamilyIds = [values["Family"]], Evidence = evidence });
        // With no email, Details reads "; " followed by the source.
        r.Vendor.AuditTrail.Add(new() { Action = "CONTACT_VERIFIED", Details = values["Email"] + "; " + values["Source"] });
        await SaveManagedVendorAsync(r.Vendor);
    }
    /// <summary>
    /// Runs the edit synchronously and returns a completed task so it fits the menu's
    /// Func&lt;Task&gt; signature.
    /// </summary>
    private Task EditManagedVendorAsync() { EditManagedVendors(false); return Task.CompletedTask; }
    /// <summary>
    /// Inverts the flag: enabling contacts means passing disabled = false.
    /// </summary>
    private Task SetVendorEnabledAsync(bool enabled) => SetContactsDisabledAsync(!enabled);
    private Task RestoreVendorRecord() => RestoreDeletedVendorsAsync();
    private async Task DeleteVendorContactAsync()
    {
        // Needs both a selected recommendation and a contact on it; otherwise nothing happens.
        if (_recommended.SelectedItem is not VendorRecommendation recommendation || recommendation.Contact == null) return;
        if (!ConfirmRemoval("Deactivate this contact? Saved RFQ history is retained.", "إلغاء جهة الاتصال؟ سجل الطلبات محفوظ.", "Delete contact")) return;
        // A soft delete: the contact stays in the vendor record, and the audit entry logs its email.
        recommendation.Contact.IsActive = false;
        recommendation.Contact.RemovedByUser = true;
        recommendation.Vendor.AuditTrail.Add(new QuotationAuditEntry { Action = "CONTACT_DELETED", Details = recommendation.Contact.Email });
        await SaveManagedVendorAsync(recommendation.Vendor);
    }
    private async Task RestoreContactsAsync()
    {
        if (_recommended.SelectedItem is not VendorRecommendation recommendation) return;
        // Every contact of the vendor is reactivated, including contacts not removed through this menu.
        foreach (var contact in recommendation.Vendor.Contacts) { contact.IsActive = true; contact.RemovedByUser = false; }
        recommendation.Vendor.AuditTrail.Add(new QuotationAuditEntry { Action = "CONTACTS_RESTORED", Details = recommendation.Vendor.SupplierName });
        await SaveManagedVendorAsync(recommendation.Vendor);
    }
    private async Task DeleteMasterVendorAsync()
    {
        // Returns unless at least one of the two selections holds the expected type.
        if (_recommended.SelectedItem is not VendorRecommendation && VendorsGrid.SelectedItem is not VendorRecord) return;
        // A selected recommendation takes precedence over the grid row.
        var vendor = (_recommended.SelectedItem as VendorRecommendation)?.Vendor ?? (VendorRecord)VendorsGrid.SelectedItem;
        if (!ConfirmRemoval("Deactivate " + vendor.SupplierName + " in the Vendor Database? Historical RFQs and quotations remain accessible.",
            "إلغاء المورد " + vendor.SupplierName + " من قاعدة الموردين؟ الطلبات والعروض السابقة محفوظة.", "Delete master vendor")) return;
        // The registry write in SaveManagedVendorAsync depends on whether this vendor is still in
        // State.Vendors after this call.
        ProcurementActions.SetVendorDeleted(_viewModel.State, vendor, true, true, "Engineer removed master record");
        await SaveManagedVendorAsync(vendor);
    }
}
