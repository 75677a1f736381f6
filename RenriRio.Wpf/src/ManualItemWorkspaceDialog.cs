/*
 * Builds in code a window for staging new BOQ items and linking existing source entries, choosing
 * where they go, and sending them as one batch to the view model. Three collections hold the
 * pending work: `_drafts` (new items), `_destinations` (export rows) and `_links` (source entries
 * keyed case-insensitively). Every edit to them is followed by `UpdateSummary`, which rebuilds the
 * staged list, the target list and the counts. Typing starts a debounced background search whose
 * checkboxes write into `_links`. `Apply` passes the placement, drafts, destinations and link keys
 * to `ApplyManualItemBatchAsync`, and closes the window only when that call returns true.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;
using System.Collections.ObjectModel;
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RenriRio.Wpf;

/// <summary>
/// Dialog window whose whole layout is created in the constructor, with no XAML.
/// </summary>
public sealed class ManualItemWorkspaceDialog : Window
{
    /// <summary>
    /// `_ar` chooses the Arabic side of every `L` pair and also sets right-to-left layout.
    /// </summary>
    private readonly MainViewModel _vm; private readonly ManualSourceIndex _index; private readonly MepDiscipline _discipline; private readonly bool _ar;
    private readonly ComplexBreakdownWorkspaceControl? _workspace;
    private readonly ObservableCollection<ManualBoqItemDraft> _drafts = []; private readonly ObservableCollection<ManualBoqDestination> _destinations = [];
    /// <summary>
    /// Keyed by entry key ignoring case, so selecting the same source twice overwrites the earlier
    /// entry instead of duplicating it.
    /// </summary>
    private readonly Dictionary<string, ManualSourceEntry> _links = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBox _description = EngineeringWorkspaceUi.Input(""), _unit = EngineeringWorkspaceUi.Input(""), _quantity = EngineeringWorkspaceUi.Input("");
    private readonly TextBox _title = EngineeringWorkspaceUi.Input(""), _scope = EngineeringWorkspaceUi.Input(""), _system = EngineeringWorkspaceUi.Input("");
    private readonly ComboBox _family = Combo(), _files = Combo(), _sheets = Combo(), _anchor = Combo(), _position = Combo(), _breakdownPosition = Combo(), _breakdownSide = Combo();
    /// <summary>
    /// `_destinationCard` is assigned near the end of the constructor, so `SetMode` and
    /// `UpdateSummary` check it for null before toggling its visibility.
    /// </summary>
    private readonly ComboBox _familyOrder = Combo(), _familySide = Combo(); private readonly StackPanel _familyOrdering = new(); private Border? _destinationCard;
    /// <summary>
    /// Token source for the running `Apply` call; the `Closing` handler cancels it and `Apply`'s
    /// finally block disposes it.
    /// </summary>
    private CancellationTokenSource? _operation;
    private readonly TextBox _package = EngineeringWorkspaceUi.Input(""), _building = EngineeringWorkspaceUi.Input(""), _section = EngineeringWorkspaceUi.Input(""), _columns = EngineeringWorkspaceUi.Input("");
    private readonly TextBlock _feedback = EngineeringWorkspaceUi.Text("", 12, false, "#52657D"), _summary = EngineeringWorkspaceUi.Text("", 12, true, "#082B58"), _matchesLabel = EngineeringWorkspaceUi.Text("", 12, true, "#082B58");
    private readonly ListBox _matches = new() { MinHeight = 110, MaxHeight = 220, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ListBox _staged = new() { MinHeight = 90, MaxHeight = 180, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ListBox _targets = new() { MinHeight = 75, MaxHeight = 145, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly Button _apply; private readonly StackPanel _newFields = new(), _destinationPanel = new();
    /// <summary>
    /// `_search` always points to the newest search, which lets an older search detect it is stale.
    /// `_pickedPlacement` is set by `FastInsert` and replaces the form's placement until the family
    /// selection changes.
    /// </summary>
    private CancellationTokenSource? _search; private ManualItemPlacement? _pickedPlacement;
    /// <summary>
    /// `_applying` blocks a second `Apply` and keeps the window open; `_closed` stops late search
    /// results and `FastInsert` from touching or reshowing the window after it closes.
    /// </summary>
    private bool _applying, _closed;
    private bool _linkMode;

    public ManualItemWorkspaceDialog(MainViewModel vm, ManualSourceIndex index, MepDiscipline discipline, bool arabic, ComplexBreakdownWorkspaceControl? workspace)
    {
        _vm = vm; _index = index; _discipline = discipline; _ar = arabic; _workspace = workspace;
        Title = L("BOQ item & family management", "إدارة بنود وعائلات المقايسة"); Width = 1190; Height = 850; MinWidth = 940; MinHeight = 650;
        MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = EngineeringWorkspaceUi.Brush("#F3F6FA");
        FontFamily = new FontFamily("Segoe UI"); FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Three rows: header, scrolling content, and a footer with feedback and buttons.
        var root = new Grid { Margin = new Thickness(20) }; root.RowDefinitions.Add(new() { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition()); root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var header = new StackPanel(); header.Children.Add(EngineeringWorkspaceUi.Text(Title, 24, true, "#082B58"));
        header.Children.Add(EngineeringWorkspaceUi.Text(L($"{discipline} • Review sources, stage items and apply one reversible change.",
            (discipline == MepDiscipline.Mechanical ? "الميكانيكا" : "الكهرباء") + " • مراجعة المصادر وتجهيز البنود واعتمادها بإجراء قابل للتراجع."), 12, false, "#61758C"));
        header.Margin = new Thickness(0, 0, 0, 16); root.Children.Add(header);

        // Left column takes the remaining width and holds the cards; the right column is fixed at
        // 350 for destinations and summary.
        var split = new Grid(); split.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); split.ColumnDefinitions.Add(new() { Width = new GridLength(350) });
        Grid.SetRow(split, 1); root.Children.Add(split);
        var left = new StackPanel { Margin = new Thickness(0, 0, 14, 0) }; var right = new StackPanel();
        var sc = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; var rightScroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        split.Children.Add(sc); Grid.SetColumn(rightScroll, 1); split.Children.Add(rightScroll);
        var mode = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        mode.Children.Add(Action(L("＋ Add new BOQ item", "＋ إضافة بند جديد للمقايسة"), () => SetMode(false), true));
        mode.Children.Add(Action(L("↗ Link existing BOQ item", "↗ ربط بند موجود بالمقايسة"), () => SetMode(true)));
        // Index 0 of `_family` is the "New family" entry, so this switches to creating a family
        // and clears its title for entry.
        mode.Children.Add(Action(L("Add Family", "إضافة عائلة"), () =>
        {
            _family.SelectedIndex = 0; _title.Clear(); _title.Focus();
            _feedback.Text = L("Stage new items and existing sources together under this family.", "جهّز البنود الجديدة والمصادر الموجودة معًا تحت هذه العائلة.");
        })); left.Children.Add(mode);
        var destination = new StackPanel(); destination.Children.Add(EngineeringWorkspaceUi.Text(L("01  BREAKDOWN DESTINATION", "01  الوجهة في تحليل الأسعار"), 12, true, "#082B58"));
        // The placeholder's Tag is an empty string rather than a `TenderFamilyGroup`, which
        // `Placement` turns into an empty family key.
        AddField(destination, L("Existing family / New family", "عائلة موجودة / عائلة جديدة"), _family); _family.Items.Add(new ComboBoxItem { Content = L("＋ New family", "＋ عائلة جديدة"), Tag = "" });
        // Uses the workspace's families when a workspace is supplied; otherwise derives them from
        // the current state and the item list of the chosen discipline.
        var families = workspace?.Families ?? BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(vm.State, discipline, discipline == MepDiscipline.Mechanical ? vm.State.MechanicalItems : vm.State.ElectricalItems, false), vm.State);
        foreach (var family in families) _family.Items.Add(new ComboBoxItem { Content = $"{family.Title} · {family.Package}", Tag = family });
        _family.SelectedIndex = 0;
        // Picking a family drops any `FastInsert` placement, copies the family's title,
        // description and system into the fields, and refills the anchor list. The first entry,
        // "Family boundary", has no Tag, so `Placement` reads it as a null anchor.
        _family.SelectionChanged += (_, _) =>
        {
            _pickedPlacement = null;
            _breakdownPosition.Items.Clear(); _breakdownPosition.Items.Add(new ComboBoxItem { Content = L("Family boundary", "حدود العائلة") });
            if (_family.SelectedItem is ComboBoxItem item && item.Tag is TenderFamilyGroup selected)
            {
                _title.Text = selected.Title; _scope.Text = selected.Description; _system.Text = selected.System;
                foreach (var row in selected.Items) _breakdownPosition.Items.Add(new ComboBoxItem { Content = row.TenderDescription, Tag = row.Id });
            }
            _breakdownPosition.SelectedIndex = 0; UpdateSummary();
        };
        var fields = new Grid(); fields.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); fields.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var f1 = new StackPanel { Margin = new Thickness(0, 0, 6, 0) }; AddField(f1, L("Family title *", "اسم العائلة *"), _title); fields.Children.Add(f1);
        var f2 = new StackPanel { Margin = new Thickness(6, 0, 0, 0) }; AddField(f2, L("System", "النظام"), _system); Grid.SetColumn(f2, 1); fields.Children.Add(f2);
        destination.Children.Add(fields);
        AddField(destination, L("Family description", "الوصف العام للعائلة"), _scope);
        // Seeds the anchor combo with the boundary entry so it has a selection before any family
        // is chosen.
        _breakdownPosition.Items.Add(new ComboBoxItem { Content = L("Family boundary", "حدود العائلة") }); _breakdownPosition.SelectedIndex = 0;
        // Index 0 means "after"; `Placement` passes `SelectedIndex == 0` as the after flag.
        _breakdownSide.ItemsSource = new[] { L("After item / end of family", "بعد البند / نهاية العائلة"), L("Before item / beginning of family", "قبل البند / بداية العائلة") }; _breakdownSide.SelectedIndex = 0;
        AddField(destination, L("Breakdown insertion anchor", "موضع الإدراج في تحليل الأسعار"), _breakdownPosition);
        destination.Children.Add(_breakdownSide);
        // The untagged first entry means end of package and becomes an empty order key in
        // `Placement`.
        _familyOrder.Items.Add(new ComboBoxItem { Content = L("End of package", "نهاية الحزمة") });
        foreach (var family in families) _familyOrder.Items.Add(new ComboBoxItem { Content = $"{family.Title} · {family.Package}", Tag = family.Key });
        _familyOrder.SelectedIndex = 0;
        _familySide.ItemsSource = new[] { L("After selected family", "بعد العائلة المحددة"), L("Before selected family", "قبل العائلة المحددة") }; _familySide.SelectedIndex = 0;
        AddField(_familyOrdering, L("New family order", "ترتيب العائلة الجديدة"), _familyOrder); _familyOrdering.Children.Add(_familySide);
        destination.Children.Add(_familyOrdering);
        // Ordering a family only applies to a new one, so this panel shows only while the
        // placeholder is selected.
        _family.SelectionChanged += (_, _) => _familyOrdering.Visibility = _family.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the first four children (heading, caption, family combo, title/system grid) and
        // moves the rest, from the description field to the ordering panel, into the expander.
        // Adding a field above this line changes which controls get moved.
        var scope = new StackPanel(); while (destination.Children.Count > 4) { var moved = destination.Children[4]; destination.Children.RemoveAt(4); scope.Children.Add(moved); }
        // `scopeExpander` is only another name for `destination.Children`; the expander is added
        // after the four children that stay.
        var scopeExpander = destination.Children; var advanced = new Expander { Header = L("Family scope & exact insertion position", "نطاق العائلة وموضع الإدراج الدقيق"), Content = scope, Margin = new Thickness(0, 10, 0, 0) };
        scopeExpander.Add(advanced); left.Children.Add(Card(destination));

        var description = new StackPanel(); description.Children.Add(EngineeringWorkspaceUi.Text(L("02  ITEM / SOURCE DESCRIPTION", "02  وصف البند / المصدر"), 12, true, "#082B58"));
        _description.AcceptsReturn = true; _description.TextWrapping = TextWrapping.Wrap; _description.MinHeight = 75; _description.MaxHeight = 150;
        AddField(description, L("Original technical description *", "الوصف الفني الأصلي *"), _description);
        var unitQuantity = new Grid(); unitQuantity.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); unitQuantity.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var unitPanel = new StackPanel { Margin = new Thickness(0, 0, 6, 0) }; AddField(unitPanel, L("Unit *", "الوحدة *"), _unit); unitQuantity.Children.Add(unitPanel);
        var qtyPanel = new StackPanel { Margin = new Thickness(6, 0, 0, 0) }; AddField(qtyPanel, L("Quantity per destination *", "الكمية لكل وجهة *"), _quantity); Grid.SetColumn(qtyPanel, 1); unitQuantity.Children.Add(qtyPanel);
        // Keeps numbers left-to-right in the Arabic layout.
        _newFields.Children.Add(unitQuantity); _quantity.FlowDirection = FlowDirection.LeftToRight;
        var actionsCreate = new WrapPanel(); actionsCreate.Children.Add(Action(L("Stage new item", "تجهيز بند جديد"), Stage));
        actionsCreate.Children.Add(Action(L("＋ Fast Insert", "＋ إدراج سريع"), async () => await FastInsert(), true)); _newFields.Children.Add(actionsCreate);
        description.Children.Add(_newFields);
        // Editing the description or unit restarts the debounced source search.
        _description.TextChanged += (_, _) => ScheduleSearch(); _unit.TextChanged += (_, _) => ScheduleSearch();
        // Ctrl+D replaces the description with the last staged draft's description, or the
        // workspace item's tender description if nothing is staged. BeginChange/EndChange make the
        // replacement a single undo step.
        _description.PreviewKeyDown += (_, e) => { if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                var source = _drafts.LastOrDefault()?.Description ?? _workspace?.Item?.TenderDescription;
                if (source != null) { _description.BeginChange(); _description.SelectAll(); _description.SelectedText = source; _description.EndChange(); }
                e.Handled = true;
            } };
        description.Children.Add(_matchesLabel);
        description.Children.Add(Action(L("Select all verified matches", "تحديد جميع المطابقات المؤكدة"), () =>
        {
            // Adds every verified match at once, replacing entries with the same key. The search
            // then re-runs so the checkboxes show the new selections.
            var matches = _index.VerifiedMatches(_description.Text, _unit.Text); foreach (var match in matches) _links[match.Key] = match;
            UpdateSummary(); ScheduleSearch(); _feedback.Text = L($"{matches.Count} exact / normalized occurrences selected. Review their units and quantities before Apply.", $"تم تحديد {matches.Count} مصدر مطابق. راجع الوحدات والكميات قبل التطبيق.");
        })); description.Children.Add(_matches);
        left.Children.Add(Card(description));

        var stagedPanel = new StackPanel(); stagedPanel.Children.Add(EngineeringWorkspaceUi.Text(L("03  REVIEWED ITEMS", "03  البنود المجهزة"), 12, true, "#082B58")); stagedPanel.Children.Add(_staged);
        // Only drafts can be reordered; `MoveDraft` ignores linked entries.
        var stagedActions = new WrapPanel(); stagedActions.Children.Add(Action(L("Move up", "لأعلى"), () => MoveDraft(-1))); stagedActions.Children.Add(Action(L("Move down", "لأسفل"), () => MoveDraft(1))); stagedActions.Children.Add(Action(L("Remove selected", "إزالة المحدد"), RemoveSelected));
        stagedPanel.Children.Add(stagedActions); left.Children.Add(Card(stagedPanel));

        _destinationPanel.Children.Add(EngineeringWorkspaceUi.Text(L("BOQ EXPORT DESTINATIONS", "وجهات التصدير إلى المقايسة"), 13, true, "#082B58"));
        _destinationPanel.Children.Add(EngineeringWorkspaceUi.Text(L("New rows are stored internally. Original files remain unchanged.", "تُحفظ البنود الجديدة داخليًا. الملفات الأصلية تظل دون تغيير."), 11, false, "#61758C"));
        AddField(_destinationPanel, L("Source workbook", "ملف المقايسة"), _files); AddField(_destinationPanel, L("Worksheet", "ورقة العمل"), _sheets); AddField(_destinationPanel, L("Original anchor item / row", "البند / الصف المرجعي الأصلي"), _anchor);
        // One entry per workbook path, comparing paths without case, sorted for display.
        _files.ItemsSource = _index.Entries.Select(e => e.Source.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
        // Changing the workbook lists that file's sheets and clears the sheet selection, which in
        // turn empties the anchor choice.
        _files.SelectionChanged += (_, _) => { _sheets.ItemsSource = _index.Entries.Where(e => e.Source.SourceFile == (string?)_files.SelectedItem).Select(e => e.Source.SourceSheet).Distinct().ToArray(); _sheets.SelectedIndex = -1; };
        // Anchor rows are ordered by source row and shown by their Description; the selection is
        // cleared whenever the sheet changes.
        _sheets.SelectionChanged += (_, _) => { _anchor.ItemsSource = _index.Entries.Where(e => e.Source.SourceFile == (string?)_files.SelectedItem && e.Source.SourceSheet == (string?)_sheets.SelectedItem).OrderBy(e => e.Source.SourceRow).ToArray(); _anchor.DisplayMemberPath = "Description"; _anchor.SelectedIndex = -1; };
        // The chosen anchor fills in package, building, section and the column mapping. The
        // description column comes from the anchor itself. Unit, quantity and rate come from the
        // first entry on the same file and sheet with all three columns above zero, or from the
        // anchor if none has them. For example, anchor description column 2 with a mapped row
        // using 3, 4 and 5 gives "2, 3, 4, 5, 0".
        _anchor.SelectionChanged += (_, _) =>
        {
            if (_anchor.SelectedItem is not ManualSourceEntry row) return;
            var selected = row.Source; var sourceMapping = _index.Entries.Select(e => e.Source)
                .FirstOrDefault(k => k.SourceFile == selected.SourceFile && k.SourceSheet == selected.SourceSheet && k.SourceQuantityColumn > 0 && k.SourceUnitColumn > 0 && k.SourceRateColumn > 0) ?? selected;
            _package.Text = selected.SourceLogicalPackageName; _building.Text = selected.Building; _section.Text = selected.SourceSection;
            _columns.Text = $"{selected.SourceDescriptionColumn}, {sourceMapping.SourceUnitColumn}, {sourceMapping.SourceQuantityColumn}, {sourceMapping.SourceRateColumn}, 0";
        };
        _position.ItemsSource = new[] { L("After anchor", "بعد الصف المرجعي"), L("Before anchor", "قبل الصف المرجعي") }; _position.SelectedIndex = 0;
        AddField(_destinationPanel, L("Insertion position", "موضع الإدراج"), _position); AddField(_destinationPanel, L("Package", "الحزمة"), _package); AddField(_destinationPanel, L("Building / area", "المبنى / المنطقة"), _building); AddField(_destinationPanel, L("BOQ section", "قسم المقايسة"), _section);
        var mapping = new StackPanel(); AddField(mapping, L("Description, unit, quantity, rate, amount columns (1=A; 0=no amount)", "أعمدة الوصف، الوحدة، الكمية، السعر، القيمة (1=A؛ 0=دون قيمة)"), _columns); _columns.FlowDirection = FlowDirection.LeftToRight;
        _destinationPanel.Children.Add(new Expander { Header = L("Review source column mapping", "مراجعة أعمدة المصدر"), Content = mapping, IsExpanded = true });
        _destinationPanel.Children.Add(Action(L("Add this destination", "إضافة هذه الوجهة"), AddDestination));
        // Removes the selected destination by the object stored in the item's Tag.
        _destinationPanel.Children.Add(_targets); _destinationPanel.Children.Add(Action(L("Remove destination", "إزالة الوجهة"), () => { if (_targets.SelectedItem is ListBoxItem item && item.Tag is ManualBoqDestination d) { _destinations.Remove(d); UpdateSummary(); } }));
        _destinationCard = Card(_destinationPanel); right.Children.Add(_destinationCard);
        var summaryPanel = new StackPanel(); summaryPanel.Children.Add(EngineeringWorkspaceUi.Text(L("APPLICATION SUMMARY", "ملخص التطبيق"), 13, true, "#082B58")); summaryPanel.Children.Add(_summary);
        _summary.TextWrapping = TextWrapping.Wrap; right.Children.Add(Card(summaryPanel));

        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal }; buttons.Children.Add(Action(L("Cancel", "إلغاء"), Close));
        _apply = Action(L("Apply reviewed changes", "تطبيق التغييرات المراجعة"), async () => await Apply(), true); buttons.Children.Add(_apply);
        DockPanel.SetDock(buttons, Dock.Right); footer.Children.Add(buttons);
        _feedback.TextWrapping = TextWrapping.Wrap; footer.Children.Add(_feedback);
        Grid.SetRow(footer, 2); root.Children.Add(footer);

        // While `Apply` is running, closing only requests cancellation and keeps the window open.
        // `Apply` then reports the cancellation, and the user can close again.
        Content = root; Closing += (_, e) => { if (_applying) { _operation?.Cancel(); e.Cancel = true; _feedback.Text = L("Cancelling pending changes safely…", "جارٍ إلغاء التغييرات المعلقة بأمان…"); } };
        // Cancels any running search or apply once the window is gone; `_closed` stops their
        // continuations from changing the window.
        Closed += (_, _) => { _closed = true; _search?.Cancel(); _operation?.Cancel(); };
        // Escape closes the window, except during `Apply`, where the `Closing` handler would block
        // it anyway.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !_applying) { Close(); e.Handled = true; } };
        // Shows the initial counts for the empty collections.
        UpdateSummary();
    }

    private string L(string en, string ar) => _ar ? ar : en;
    /// <summary>
    /// The drop-downs use recycling virtualization because source lists such as anchors can be
    /// long.
    /// </summary>
    private static ComboBox Combo() { var c = new ComboBox { MinHeight = 36, MaxDropDownHeight = 260, HorizontalContentAlignment = HorizontalAlignment.Stretch }; c.SetResourceReference(FrameworkElement.StyleProperty, "TenderComboBox"); VirtualizingPanel.SetIsVirtualizing(c, true); VirtualizingPanel.SetVirtualizationMode(c, VirtualizationMode.Recycling); ScrollViewer.SetCanContentScroll(c, true); return c; }
    private static Border Card(UIElement child) { var b = EngineeringWorkspaceUi.Card(child, "#FFFFFF", 14); b.Margin = new Thickness(0, 0, 0, 12); return b; }
    private static void AddField(Panel panel, string caption, FrameworkElement editor) { var label = EngineeringWorkspaceUi.Text(caption, 11.5, true, "#52657D"); label.Margin = new Thickness(0, 10, 0, 5); panel.Children.Add(label); panel.Children.Add(editor); }
    /// <summary>
    /// Async lambdas passed here run as fire-and-forget handlers on click, so each keeps its own
    /// try/catch.
    /// </summary>
    private Button Action(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = text, MinHeight = 36, Padding = new Thickness(13, 6, 13, 6), Margin = new Thickness(0, 4, 7, 4) };
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "ModalPrimaryButton" : "ModalSecondaryButton");
        button.Click += (_, _) => action(); return button;
    }
    /// <summary>
    /// Link mode hides the new-item inputs. The destination card is hidden only when no drafts are
    /// staged, since staged drafts still need destinations.
    /// </summary>
    private void SetMode(bool link) { _linkMode = link; _newFields.Visibility = link ? Visibility.Collapsed : Visibility.Visible; if (_destinationCard != null) _destinationCard.Visibility = link && _drafts.Count == 0 ? Visibility.Collapsed : Visibility.Visible; _feedback.Text = link ? L("Select exact source occurrences below. Original quantities are retained; no new BOQ row is created.", "حدد المصادر المطلوبة أدناه. تُحفظ الكميات الأصلية ولا يُنشأ صف مقايسة جديد.") : L("Stage new items, then choose every export destination explicitly.", "جهّز البنود الجديدة ثم حدد جميع وجهات التصدير صراحةً."); ScheduleSearch(); }
    private void Stage()
    {
        try
        {
            // Description and unit must be non-blank. Quantity is parsed with the user's culture,
            // so "1,250.5" reads as 1250.5 under en-US. Negative values are rejected and zero is
            // accepted. The thrown message ends up in `_feedback`.
            if (string.IsNullOrWhiteSpace(_description.Text) || string.IsNullOrWhiteSpace(_unit.Text) || !decimal.TryParse(_quantity.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity) || quantity < 0) throw new ArgumentException(L("Enter description, unit and a non-negative quantity.", "أدخل الوصف والوحدة وكمية غير سالبة."));
            // Stores trimmed values with empty and zero trailing fields, then clears the inputs
            // for the next item.
            _drafts.Add(new(_description.Text.Trim(), _unit.Text.Trim(), quantity, "", 0, 0, 0)); UpdateSummary(); _description.Clear(); _unit.Clear(); _quantity.Clear(); _description.Focus();
        }
        catch (Exception ex) { _feedback.Text = ex.Message; }
    }
    /// <summary>
    /// Debounced search: each call cancels the previous one, waits 110 ms, then searches off the UI
    /// thread for at most 200 results.
    /// </summary>
    private async void ScheduleSearch()
    {
        // Text is read here on the UI thread because the background task must not touch the
        // TextBoxes.
        _search?.Cancel(); var cancellation = _search = new CancellationTokenSource(); var description = _description.Text; var unit = _unit.Text;
        try
        {
            await Task.Delay(110, cancellation.Token); var matches = await Task.Run(() => _index.Search(description, unit, 200, cancellation.Token), cancellation.Token);
            // Results are dropped if the window closed or a newer search has replaced this one.
            if (_closed || _search != cancellation) return;
            // Exactly 200 results means the limit was reached, so the label says "First".
            _matches.Items.Clear(); _matchesLabel.Text = L((matches.Count == 200 ? "First " : "") + $"{matches.Count} source matches • review before linking", $"{(matches.Count == 200 ? "أول " : "")}{matches.Count} مصدر مطابق • راجع قبل الربط");
            foreach (var match in matches)
            {
                // The initial check state is set before the handlers are attached, so it doesn't
                // write back into `_links`.
                var entry = match.Entry; var item = new CheckBox { IsChecked = _links.ContainsKey(entry.Key), Margin = new Thickness(3, 7, 3, 7), Content = new TextBlock { Text = entry.Description + " — " + entry.Source.Quantity.ToString() + " " + entry.Unit + "\n" + entry.Location + " · " + MatchLabel(match.Kind), TextWrapping = TextWrapping.Wrap } };
                item.Checked += (_, _) => { _links[entry.Key] = entry; UpdateSummary(); }; item.Unchecked += (_, _) => { _links.Remove(entry.Key); UpdateSummary(); }; _matches.Items.Add(item);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _feedback.Text = ex.Message; }
    }
    /// <summary>
    /// Anything that is neither exact nor normalized is labelled a suggestion that needs
    /// confirmation.
    /// </summary>
    private string MatchLabel(ManualMatchKind kind) => kind == ManualMatchKind.Exact ? L("Exact source", "مصدر مطابق") : kind == ManualMatchKind.Normalized ? L("Normalized match", "مطابقة بعد توحيد الكتابة") : L("Suggestion — engineer confirmation required", "اقتراح — يلزم تأكيد المهندس");
    private void AddDestination()
    {
        try
        {
            if (_anchor.SelectedItem is not ManualSourceEntry anchor) throw new ArgumentException(L("Choose the exact source workbook, sheet and anchor row.", "حدد ملف المصدر وورقة العمل والصف المرجعي."));
            // A non-numeric part makes `int.Parse` throw, and the catch shows that message.
            var values = _columns.Text.Split(',').Select(v => int.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
            // Requires five values with the first four positive. The fifth, the amount column, may
            // be 0; "2,3,4,5,0" passes and "2,0,4,5,0" fails.
            if (values.Length != 5 || values.Take(4).Any(v => v <= 0)) throw new ArgumentException(L("Review the source column mapping.", "راجع أرقام أعمدة المصدر."));
            // The after flag is true when "After anchor" (index 0) is selected.
            var source = anchor.Source; var destination = new ManualBoqDestination(source.SourceFile, source.SourceSheet, source.SourceRow, _position.SelectedIndex == 0, source.SourceLogicalPackageId, _package.Text, _building.Text, _section.Text, values[0], values[1], values[2], values[3], values[4], "", "");
            // A destination equal to one already listed, by the type's Equals, is not added again.
            if (!_destinations.Contains(destination)) _destinations.Add(destination); UpdateSummary();
        }
        catch (Exception ex) { _feedback.Text = ex.Message; }
    }
    /// <summary>
    /// Rebuilds every derived display from the three collections, so it must run after each change
    /// to them.
    /// </summary>
    private void UpdateSummary()
    {
        if (_destinationCard != null) _destinationCard.Visibility = _linkMode && _drafts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Combines explicit destinations with the locations of linked sources, so the building,
        // workbook and worksheet counts cover both.
        var destinations = _destinations.Select(d => (d.File, Sheet: d.Sheet, d.Building)).Concat(_links.Values.Select(e => (e.Source.SourceFile, e.Source.SourceSheet, e.Source.Building))).ToArray();
        // Drafts are listed first, then links marked with ↗. Each Tag holds the object that
        // `MoveDraft` and `RemoveSelected` act on.
        _staged.Items.Clear(); foreach (var item in _drafts) _staged.Items.Add(new ListBoxItem { Content = $"{item.Description} — {item.Quantity} {item.Unit}", Tag = item });
        foreach (var item in _links.Values) _staged.Items.Add(new ListBoxItem { Content = $"↗ {item.Description} — {item.Source.Quantity} {item.Unit}", Tag = item });
        _targets.Items.Clear(); foreach (var destination in _destinations) _targets.Items.Add(new ListBoxItem { Content = new TextBlock { Text = Path.GetFileName(destination.File) + "\n" + destination.Sheet + " · " + destination.AnchorRow + " · " + (destination.After ? L("after", "بعد") : L("before", "قبل")) + "\n" + destination.Building + " · " + destination.Section, TextWrapping = TextWrapping.Wrap }, Tag = destination });
        // Counts use default (case-sensitive) comparisons. Two destinations on different sheets of
        // one workbook plus one link in another workbook give 2 workbooks and 3 worksheets.
        _summary.Text = L($"{_drafts.Count} new items × {_destinations.Count} destinations\n{_links.Count} existing occurrences\n{destinations.Select(d=>d.Item3).Distinct().Count()} buildings • {destinations.Select(d=>d.Item1).Distinct().Count()} workbooks • {destinations.Select(d=>(d.Item1,d.Item2)).Distinct().Count()} worksheets\n\nOriginal BOQs: read only\nUndo / Redo: available after Apply",
            $"{_drafts.Count} بند جديد × {_destinations.Count} وجهة\n{_links.Count} مصدر موجود\n{destinations.Select(d=>d.Item3).Distinct().Count()} مبنى • {destinations.Select(d=>d.Item1).Distinct().Count()} ملف • {destinations.Select(d=>(d.Item1,d.Item2)).Distinct().Count()} ورقة\n\nالمقايسات الأصلية: للقراءة فقط\nالتراجع / الإعادة: متاحان بعد التطبيق");
    }
    /// <summary>
    /// Because drafts come first in `_staged`, a draft's list index equals its index in `_drafts`,
    /// so selection can be restored to `next`.
    /// </summary>
    private void MoveDraft(int delta)
    {
        if (_staged.SelectedItem is not ListBoxItem{Tag:ManualBoqItemDraft item}) return;
        // Moves that would leave the range are ignored; with three drafts, moving index 2 down
        // gives 3 and returns.
        var old=_drafts.IndexOf(item); var next=old+delta; if(next<0||next>=_drafts.Count)return; _drafts.Move(old,next); UpdateSummary(); _staged.SelectedIndex=next;
    }
    /// <summary>
    /// Removes either a draft or a link, whichever the selected item's Tag holds.
    /// </summary>
    private void RemoveSelected() { if (_staged.SelectedItem is ListBoxItem { Tag: ManualBoqItemDraft draft }) _drafts.Remove(draft); else if (_staged.SelectedItem is ListBoxItem{Tag:ManualSourceEntry link}) _links.Remove(link.Key); UpdateSummary(); }
    /// <summary>
    /// A placement picked by `FastInsert` wins. Otherwise it is built from the form: an empty
    /// family key for a new family, a null anchor for the family boundary, and an empty order key
    /// for end of package.
    /// </summary>
    private ManualItemPlacement Placement() => _pickedPlacement ?? new((_family.SelectedItem as ComboBoxItem)?.Tag is TenderFamilyGroup family ? family.Key : "", _title.Text, _scope.Text, _system.Text,
        (_breakdownPosition.SelectedItem as ComboBoxItem)?.Tag as Guid?, _breakdownSide.SelectedIndex == 0, (_familyOrder.SelectedItem as ComboBoxItem)?.Tag as string ?? "", _familySide.SelectedIndex == 0);
    private async Task Apply()
    {
        // Guards against a second click while a batch is still running.
        if (_applying) return;
        // The window closes only when the view model reports success; otherwise it stays open with
        // the staged work intact. `_applying` is cleared before `Close` so the `Closing` handler
        // doesn't cancel.
        try { _applying = true; _apply.IsEnabled = false; _operation = new(); if (await _vm.ApplyManualItemBatchAsync(_index, new(_discipline, Placement(), _drafts.ToArray(), _destinations.ToArray(), _links.Keys.ToArray(), Environment.UserName), _operation.Token)) { _applying = false; Close(); } }
        catch (OperationCanceledException) { _feedback.Text = L("Pending changes cancelled. No new rows were saved.", "تم إلغاء التغييرات المعلقة دون حفظ صفوف جديدة."); }
        catch (Exception ex) { _feedback.Text = ex.Message; }
        finally { _applying = false; _apply.IsEnabled = true; _operation?.Dispose(); _operation = null; }
    }
    /// <summary>
    /// Hides this dialog while the workspace runs its own staging, then copies the returned draft
    /// back into the form.
    /// </summary>
    private async Task FastInsert()
    {
        // Without a workspace this button does nothing.
        if (_workspace == null) return;
        Hide();
        try
        {
            var draft = await _workspace.StageManualInsertAsync(_index);
            if (draft != null)
            {
                // Sets `_pickedPlacement`; changing the title fields doesn't touch `_family`, so
                // the picked placement stays in effect.
                _pickedPlacement = draft.Placement; _title.Text = draft.Placement.FamilyTitle; _scope.Text = draft.Placement.FamilyDescription; _system.Text = draft.Placement.System;
                _description.Text = draft.Description; _unit.Text = draft.Unit; _quantity.Text = draft.Quantity;
                // Each returned key is resolved through the index and added to the links,
                // replacing any entry with the same key.
                foreach (var key in draft.SourceKeys) _links[key] = _index.Get(key);
                if (draft.SourceKeys.Count == 0) _feedback.Text = L("Complete the staged row and select its BOQ destinations.", "أكمل بيانات الصف وحدد وجهاته في المقايسة.");
                UpdateSummary();
            }
        }
        finally { if (!_closed) { Show(); Activate(); } }
    }
}
