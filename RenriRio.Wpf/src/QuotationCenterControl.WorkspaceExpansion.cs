/*
 * Opens editors and review dialogs over the selected vendors and the active RFQ draft, and builds
 * the connect-email and workspace-expand toolbar buttons whose labels follow connection and
 * expansion state. Slow work runs through Task.Run, and its result is dropped when the batch, the
 * selected draft, the preview generation or the project state changed while it ran. Label updaters
 * are added to _localizers so that a language switch runs them again. The mail flags
 * _mailConnecting, _microsoftConnected and _mailConnectionFailure decide the email button's text,
 * tooltip and enabled state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Organization;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Builds one VendorContactEdit row per selected vendor and passes the alternate flag to each.
    /// When no vendor is selected, nothing is shown.
    /// </summary>
    private void EditManagedVendors(bool alternate = false)
    {
        var vendors = SelectedManagedVendors();
        if (vendors.Length == 0) return;
        // An open focus overlay is closed first so that the new editor takes its place.
        if (_focusOverlay is not null) RestoreQuotationFocus();
        var rows = vendors.Select(v => new VendorContactEdit(v, alternate)).ToArray();
        var grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, ItemsSource = rows, Style = QStyle("QuotationGrid"), IsReadOnly = false, Margin = new Thickness(10) };
        // Each header is also the binding path, so every header must match a property name on
        // VendorContactEdit. TwoWay binding with PropertyChanged pushes every keystroke into the
        // row objects. Email gets 230 pixels and the other columns get 150.
        foreach (var header in new[] { "Company", "Country", "Department", "Email", "Office", "Mobile", "WhatsApp", "Source" })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(header) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = header is "Email" ? 230 : 150 });
        var editor = new DockPanel();
        var tools = new WrapPanel();
        tools.Children.Add(Labelq("Engineer Entry · changes require verification before automatic routing.", "إدخال المهندس · يلزم التحقق قبل الترشيح التلقائي.", 12, false));
        // The cell edit and then the row edit are committed so that a value still being typed
        // reaches its row before validation. Every row is validated before any row is applied, so
        // if Validate throws, no row has been applied yet.
        tools.Children.Add(AsyncButtonq("Save changes", "حفظ التعديلات", async () => { grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); foreach (var row in rows) row.Validate(); foreach (var row in rows) row.Apply(); RestoreQuotationFocus(); await SaveVendorChangesAsync(vendors); }, true));
        DockPanel.SetDock(tools, Dock.Bottom); editor.Children.Add(tools); editor.Children.Add(grid);
        // The close callback does nothing, so closing the overlay discards edits that were not
        // saved.
        ShowQuotationFocus(editor, Lq(alternate ? "Add alternate contacts" : "Edit / replace contacts", alternate ? "إضافة جهات اتصال بديلة" : "تعديل / استبدال جهات الاتصال"), () => { });
    }

    /// <summary>
    /// The menu runs right to left when Arabic is active, and its icons are corrected each time it
    /// opens.
    /// </summary>
    private ActionContextMenu NewQuotationMenu()
    {
        var menu = new ActionContextMenu { FlowDirection = Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        menu.Opened += (_, _) => PreserveMenuIcons(menu);
        return menu;
    }

    /// <summary>
    /// Walks the MenuItems and forces every EngineeringIcon except Forward to left-to-right, so an
    /// RTL menu does not mirror it. Forward keeps the inherited direction and so points along the
    /// reading direction. Submenus get the same treatment when they open.
    /// </summary>
    private static void PreserveMenuIcons(ItemsControl menu)
    {
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Icon is EngineeringIcon icon && icon.Kind != EngineeringIconKind.Forward) icon.FlowDirection = FlowDirection.LeftToRight;
            item.SubmenuOpened += (_, _) => PreserveMenuIcons(item);
        }
    }

    private async Task PrepareTechnicalSuggestionsAsync(ProjectState state, BoqItem[] items, int generation)
    {
        // A missing project folder ends the method quietly and leaves the status unchanged.
        if (!Directory.Exists(state.OriginalProjectRoot)) return;
        try
        {
            var result = await Task.Run(() => _technicalDocuments.Find(state.OriginalProjectRoot, items));
            // A newer preview, or a different project state loaded during the scan, makes this
            // result stale, so it is dropped.
            if (generation != _previewGeneration || !ReferenceEquals(state, _viewModel.State)) return;
            _status.Text = Lq($"Draft ready · {result.Suggestions.Count} technical document suggestions to review", $"المسودة جاهزة · {result.Suggestions.Count} اقتراح مستند فني للمراجعة");
            if (result.Incomplete) _status.Text += Lq(" · incomplete index", " · فهرس غير مكتمل");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (generation == _previewGeneration && ReferenceEquals(state, _viewModel.State)) _status.Text = Lq("Draft ready · document index unavailable; manual attachments remain available", "المسودة جاهزة · فهرس المستندات غير متاح؛ يمكن إضافة الملفات يدوياً");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException or DirectoryNotFoundException with a localized message when
    /// there is no active batch, no selected draft or no project folder. The caller is expected to
    /// show that message.
    /// </summary>
    private async Task SuggestTechnicalDocumentsAsync()
    {
        var batch = _activeBatch ?? throw new InvalidOperationException(Lq("Save and select an RFQ draft first.", "احفظ واختر مسودة طلب أسعار أولاً."));
        if (_emailSelect.SelectedItem is not RfqEmailDraft draft) throw new InvalidOperationException(Lq("Save and select an RFQ draft first.", "احفظ واختر مسودة طلب أسعار أولاً."));
        var root = _viewModel.State.OriginalProjectRoot;
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(Lq("Project source folder is unavailable.", "مجلد مصدر المشروع غير متاح."));
        // A draft can span several RFQs. When RfqIds is empty, the single RfqId is used instead.
        var rfqIds = (draft.RfqIds.Count > 0 ? draft.RfqIds : [draft.RfqId]).ToHashSet();
        var ids = _viewModel.State.Rfqs.Where(r => rfqIds.Contains(r.Id)).SelectMany(r => r.Items).SelectMany(i => i.BoqItemIds).ToHashSet();
        var items = _viewModel.State.MechanicalItems.Concat(_viewModel.State.ElectricalItems).Where(i => ids.Contains(i.Id)).ToArray();
        if (items.Length == 0) throw new InvalidOperationException("The selected draft has no current source items.");
        var search = await Task.Run(() => _technicalDocuments.Find(root, items));
        // The search can take time, so the user may have switched batch or draft. In that case the
        // results are abandoned without any dialog.
        if (!ReferenceEquals(batch, _activeBatch) || !ReferenceEquals(draft, _emailSelect.SelectedItem)) return;
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text = Lq("Local suggestions only. Review references, revision and approval before selecting. Nothing is attached or sent automatically.", "اقتراحات محلية فقط. راجع المراجع والإصدار والاعتماد قبل الاختيار. لا تتم إضافة أو إرسال أي ملف تلقائياً."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) });
        var selectors = new List<(CheckBox Box, RfqDocumentSuggestion Suggestion)>();
        foreach (var suggestion in search.Suggestions)
        {
            // Each item is shown by its item number, or by its description when the number is
            // blank.
            var itemNumbers = string.Join(", ", items.Where(i => suggestion.ItemIds.Contains(i.Id)).Select(i => string.IsNullOrWhiteSpace(i.ItemNumber) ? i.Description : i.ItemNumber));
            // English uses the evidence text as given. The Arabic text is chosen from the
            // "Explicit" prefix, so evidence worded any other way shows the uncertain
            // description-match text.
            var evidence = Lq(suggestion.Evidence, suggestion.Evidence.StartsWith("Explicit", StringComparison.Ordinal) ? "تطابق مرجع حرفي رقمي صريح" : "تطابق كلمات الوصف — غير مؤكد");
            // The Arabic warning always ends with the approval-not-verified note and adds the
            // revision-conflict note only when the English warning starts with "Conflicting".
            var warning = Lq(suggestion.Warning, (suggestion.Warning.StartsWith("Conflicting", StringComparison.Ordinal) ? "إصدارات متعارضة — يجب التحقق من الإصدار الحالي. " : "") + "لم يتم التحقق من الاعتماد أو المحتوى؛ راجع قبل الإرفاق.");
            // Every suggestion starts unchecked, so the user must tick each file to add it.
            var box = new CheckBox { IsChecked = false, Margin = new Thickness(0,7,0,7), Content = new TextBlock { Text = $"{suggestion.RelativePath}\n{itemNumbers}\n{evidence}\n{warning}", TextWrapping = TextWrapping.Wrap, MaxWidth = 640 } };
            selectors.Add((box, suggestion)); stack.Children.Add(box);
        }
        if (search.Suggestions.Count == 0) stack.Children.Add(new TextBlock { Text = Lq("No matching documents found. You can still add reviewed files manually.", "لم يتم العثور على مستندات مطابقة. يمكنك إضافة الملفات يدوياً بعد مراجعتها.") });
        if (search.Incomplete) stack.Children.Add(new TextBlock { Text = Lq("Index incomplete: a folder was inaccessible or the scan limit was reached.", "الفهرس غير مكتمل: مجلد غير متاح أو تم بلوغ حد الفحص.") });
        var window = new Window { Owner = Window.GetWindow(this), Title = Lq("Review technical attachments", "مراجعة المرفقات الفنية"), Width = 740, Height = 580, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection };
        var root2 = new DockPanel();
        var ok = new Button { Content = Lq("Add selected files to this draft", "إضافة الملفات المحددة إلى هذه المسودة"), Margin = new Thickness(16), Padding = new Thickness(14, 8, 14, 8) };
        DockPanel.SetDock(ok, Dock.Bottom); root2.Children.Add(ok);
        root2.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); window.Content = root2;
        ok.Click += (_, _) => { window.DialogResult = true; };
        if (window.ShowDialog() != true) return;
        // This check is repeated after the modal dialog and again after the background work,
        // because selection can change at each await.
        if (!ReferenceEquals(batch, _activeBatch) || !ReferenceEquals(draft, _emailSelect.SelectedItem)) return;
        var selected = selectors.Where(s => s.Box.IsChecked == true).Select(s => s.Suggestion).ToArray();
        // RfqTechnicalDocuments.Select builds one attachment per ticked suggestion for this draft,
        // off the UI thread.
        var attachments = await Task.Run(() => selected.Select(s => RfqTechnicalDocuments.Select(root, s, draft.Id)).ToArray());
        if (!ReferenceEquals(batch, _activeBatch) || !ReferenceEquals(draft, _emailSelect.SelectedItem)) return;
        // A file is skipped when a non-deleted attachment of the same draft has the same SHA-256.
        // Attachments are added inside the loop, so two ticked files with the same hash add only
        // the first.
        foreach (var attachment in attachments)
            if (!batch.Attachments.Any(a => !a.IsDeleted && a.DraftId == draft.Id && a.Sha256 == attachment.Sha256))
                batch.Attachments.Add(attachment);
        // The list is refreshed before the save so that the new files appear even while the state
        // is still being written.
        RefreshAttachmentList();
        await _viewModel.SaveStateAsync();
        _status.Text = Lq("Reviewed technical attachments added · not sent", "تمت إضافة المرفقات الفنية بعد المراجعة · لم تُرسل");
    }

    /// <summary>
    /// Builds the email button from an envelope path and the shared _connectEmailLabel, and
    /// registers its updater so that its text follows the language.
    /// </summary>
    private void InstallConnectEmailAction(Panel actions)
    {
        _connectEmailAction = new Button { Style = QStyle("QcConnectEmail"), Tag = "QcKeepStyle", Margin = new Thickness(4, 2, 8, 2) };
        ItemId(_connectEmailAction, "QcConnectEmail");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var envelope = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M1,2 L23,2 L23,18 L1,18 Z M1,2 L12,11 L23,2"),
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            Width = 21,
            Height = 18,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(envelope);
        _connectEmailLabel.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(_connectEmailLabel);
        _connectEmailAction.Content = content;
        _connectEmailAction.Click += (_, _) => ShowEmailConnection();
        actions.Children.Add(_connectEmailAction);
        _localizers.Add(UpdateConnectEmailAction);
        UpdateConnectEmailAction();
    }

    /// <summary>
    /// Starts the status refresh without awaiting it.
    /// </summary>
    internal void RefreshConnectedAccount() => _ = RefreshMicrosoftEmailStatusAsync();

    private void ShowEmailConnection()
    {
        // Inside MainWindow the account manager there takes over, and no status refresh starts.
        if (Window.GetWindow(this) is MainWindow main) { main.OpenEmailAccounts(); return; }
        if (_mailAccountPopupContent is null) return;
        ShowComposerSettings(_mailAccountPopupContent);
        // A refresh starts only when no connection attempt is running, so two status requests do
        // not overlap.
        if (!_mailConnecting)
            _ = RefreshMicrosoftEmailStatusAsync();
    }

    private void UpdateConnectEmailAction()
    {
        if (_connectEmailAction is null) return;
        // The account counts as failed when its status is Failed or NeedsReconnect, or when a
        // failure message is held.
        var failed = _mailAccount?.Status is EmailConnectionStatus.Failed or EmailConnectionStatus.NeedsReconnect || _mailConnectionFailure.Length > 0;
        // Precedence is connecting, then connected, then failed, then the plain connect text.
        // Example: a held failure message while connected still shows "Email Connected".
        _connectEmailLabel.Text = _mailConnecting
            ? Lq("Connecting…", "جارٍ الربط…")
            : _microsoftConnected
                ? Lq("Email Connected", "البريد متصل")
                : failed
                    ? Lq("Reconnect Email", "إعادة ربط البريد")
                    : Lq("Connect Email", "ربط البريد الإلكتروني");
        // The button stays disabled while a connection attempt runs.
        _connectEmailAction.IsEnabled = !_mailConnecting;
        _connectEmailAction.ToolTip = _microsoftConnected
            ? Lq("Manage Connection", "إدارة الاتصال") + "\n" + _mailAccount?.EmailAddress
            : _mailConnectionFailure.Length > 0
                ? _mailConnectionFailure
                : Lq("Connect your Microsoft email account securely", "اربط حساب بريد Microsoft بأمان");
        if (_connectMicrosoftButton is not null)
            _connectMicrosoftButton.IsEnabled = !_microsoftConnected && !_mailConnecting;
        if (_disconnectMicrosoftButton is not null)
            _disconnectMicrosoftButton.IsEnabled = _microsoftConnected && !_mailConnecting;
    }

    public event Action<bool>? WorkspaceExpansionChanged;
    public bool IsWorkspaceExpanded => _workspaceExpanded;

    /// <summary>
    /// Several expand buttons can exist. All of them share one expansion state and are listed in
    /// _workspaceExpandButtons, so one update refreshes every button.
    /// </summary>
    private Button WorkspaceExpandButton(string id)
    {
        var button = new Button { Style = QStyle("QcItemsButton"), Tag = "QcKeepStyle", MinHeight = 36, Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(4, 2, 0, 2) };
        ItemId(button, id);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = ItemIcon(EngineeringIconKind.FullScreen, 16);
        icon.Margin = new Thickness(0, 0, 6, 0);
        var label = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(icon);
        content.Children.Add(label);
        button.Content = content;
        _workspaceExpandButtons.Add((button, label, icon));
        // The focused element is recorded before the click moves focus onto the button.
        button.PreviewMouseDown += (_, _) => _workspaceEditingFocus = Keyboard.FocusedElement;
        button.Click += (_, _) => ToggleWorkspaceExpansion();
        // The updater is registered only with the first button, because it already covers every
        // listed button.
        if (_workspaceExpandButtons.Count == 1) _localizers.Add(UpdateWorkspaceExpandButtons);
        UpdateWorkspaceExpandButtons();
        return button;
    }

    private void UpdateWorkspaceExpandButtons()
    {
        foreach (var (button, label, icon) in _workspaceExpandButtons)
        {
            label.Text = _workspaceExpanded ? Lq("Restore", "استعادة الحجم") : Lq("Expand", "تكبير");
            icon.Kind = _workspaceExpanded ? EngineeringIconKind.ExitFullScreen : EngineeringIconKind.FullScreen;
            // The tooltip gives the shortcut for the next action: Esc while expanded and F11
            // otherwise.
            button.ToolTip = label.Text + (_workspaceExpanded ? " · Esc" : " · F11");
            AutomationProperties.SetName(button, label.Text);
        }
    }

    public void ToggleWorkspaceExpansion()
    {
        // When RequestRfqMailCenter returns false, the expansion state stays as it was.
        if (!RequestRfqMailCenter()) return;
        SetWorkspaceExpansion(!_workspaceExpanded);
    }

    /// <summary>
    /// Returns true only when it actually collapsed the workspace, so a caller can tell whether the
    /// request was handled.
    /// </summary>
    public bool RestoreExpandedWorkspace()
    {
        if (!_workspaceExpanded) return false;
        SetWorkspaceExpansion(false);
        return true;
    }
}
