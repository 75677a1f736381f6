/*
 * Holds the rate build-up editor's state and builds its frame: a root grid with a scrolling body
 * and, stacked above it, a mostly opaque white overlay. InitializeBuilder wires the apply checkbox
 * and button and starts a load on the first Loaded event. Render clears the body and rebuilds it
 * from buildUp each time, with the rendering flag muting change handlers raised while it builds,
 * and then calls Recalculate. Detail editors open in the overlay through OpenPanel, get their
 * footer buttons from PanelActions and are dismissed with CloseOverlay. OpenBuildUp and
 * OpenAddComponent are panels of this kind, and each hands its edits to an apply method or to
 * SetEntry followed by Render.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// The editor's state and frame: the item being edited (a detached copy of sourceItem), the loaded
/// template and instance, the build-up per pricing type, and the body/overlay it renders into.
/// </summary>
internal sealed partial class QsAnalysisEditor
{
    /// <summary>
    /// The invariant culture keeps the decimal separator as "." in every box the editor fills,
    /// whatever the user's Windows locale.
    /// </summary>
    private static readonly CultureInfo ic = CultureInfo.InvariantCulture;
    private readonly MainViewModel vm;
    private readonly BoqItem sourceItem;
    private readonly ProjectState sourceProject;
    private readonly bool arabic;
    private readonly CancellationTokenSource lifetime = new();
    private readonly HashSet<string> invalidInputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Render clears this map before it rebuilds the body, so it never points at boxes from a
    /// discarded render.
    /// </summary>
    private readonly Dictionary<string, TextBox> costInputs = new(StringComparer.Ordinal);
    private BoqItem item;
    private string originalFingerprint;
    private AnalysisTemplateVersion? template;
    private ProjectAnalysisInstance? instance;
    /// <summary>
    /// Stays null until a load assigns it; Render returns at once while it is null.
    /// </summary>
    private UnitRateBuildUp buildUp = null!;
    private AnalysisApprovalPreview? preview;
    private string? reviewFingerprint;
    /// <summary>
    /// rendering is true only inside Render's build block, and the scope radio buttons check it
    /// before acting.
    /// </summary>
    private bool busy, rendering;
    private readonly Grid root = new();
    private readonly StackPanel body = new() { Margin = new Thickness(16) };
    /// <summary>
    /// The alpha of 230 out of 255 lets the body show faintly through. Because the overlay's
    /// background is filled, it also takes clicks meant for the body while it is visible.
    /// </summary>
    private readonly Border overlay = new() { Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)), Visibility = Visibility.Collapsed };
    /// <summary>
    /// These blocks are created once and added again on every Render, so text set on them survives
    /// a rebuild of the body.
    /// </summary>
    private readonly TextBlock message = Text("", 12), finalRate = Text("—", 18, true), rateNotes = Text("", 12);
    private TextBlock? overheadAmount, profitAmount;
    private readonly CheckBox applyRate = new() { IsChecked = true, Margin = new Thickness(0, 8, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private Button applyButton = null!;

    private void InitializeBuilder()
    {
        // The button is created with an empty caption; UpdateApplyButtonLabel sets the caption at
        // once and again whenever the checkbox changes.
        applyButton = Button("", async () => await SaveAsync());
        applyRate.Content = L("Apply the rate to the BOQ item", "تطبيق السعر على بند المقايسة");
        applyRate.Checked += (_, _) => UpdateApplyButtonLabel();
        applyRate.Unchecked += (_, _) => UpdateApplyButtonLabel();
        UpdateApplyButtonLabel();
        // The scroll viewer is added first and the overlay second, so the overlay draws on top in
        // the same grid cell.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(overlay);
        Content = root;
        Background = Brushes.White;
        // Loaded can fire again when the control is re-attached, and the instance check stops such
        // a repeat from reloading over the current edits.
        Loaded += async (_, _) => { if (instance is null) await LoadAsync(); };
    }

    /// <summary>Rebuilds the body from the current build-up; change events raised while building are ignored.</summary>
    private void Render()
    {
        if (buildUp is null) return;
        rendering = true;
        try
        {
            // The previous render's boxes are about to be discarded, so their map entries are
            // cleared along with the body.
            costInputs.Clear();
            body.Children.Clear();
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var close = Button(L("Close", "إغلاق"), () => CloseRequested?.Invoke(), false);
            // The docked Close button must be added before the title, because a DockPanel
            // stretches its last child over the remaining width.
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(Text(item.Description, 14, true));
            body.Children.Add(header);
            var scopes = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Each tuple holds the scope id compared with buildUp.Scope, followed by its English
            // and Arabic labels.
            foreach (var (scope, en, ar) in new[] { ("SupplyAndInstall", "Supply & install", "توريد وتركيب"), ("SupplyOnly", "Supply only", "توريد فقط"), ("InstallationOnly", "Installation only", "تركيب فقط") })
            {
                // The shared GroupName makes the three choices exclusive, and the one matching the
                // current scope starts checked.
                var choice = new RadioButton { Content = L(en, ar), IsChecked = buildUp.Scope == scope, Margin = new Thickness(0, 0, 14, 0), GroupName = "scope" };
                // Checked events raised while the body is being built are ignored, so only a click
                // after the build calls ChangeScopeAsync.
                choice.Checked += async (_, _) => { if (!rendering) await ChangeScopeAsync(scope); };
                scopes.Children.Add(choice);
            }
            body.Children.Add(scopes);
            body.Children.Add(CostTable());
            body.Children.Add(FactorRow(false));
            body.Children.Add(FactorRow(true));
            body.Children.Add(rateNotes);
            AddElectricalMethod(body);
            AddMechanicalMethod(body);
            AddSupplierQuotations(body);
            AddReferences(body);
            var total = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // As in the header, finalRate is docked first so that the label added after it fills
            // the rest of the row.
            DockPanel.SetDock(finalRate, Dock.Right);
            total.Children.Add(finalRate);
            total.Children.Add(Text(L("Final unit rate", "سعر الوحدة النهائي") + $" ({vm.State.PricingCurrency} / {item.Unit})", 14, true));
            body.Children.Add(total);
            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            actions.Children.Add(applyRate);
            actions.Children.Add(applyButton);
            body.Children.Add(actions);
            body.Children.Add(message);
        }
        finally { rendering = false; }
        // Recalculate runs after the flag is reset, so it fills finalRate and the notes in the
        // rebuilt body. If building throws, Recalculate is skipped.
        Recalculate();
    }

    /// <summary>Opens a panel over the body; the caller fills it and closes it with CloseOverlay.</summary>
    private StackPanel OpenPanel(string title)
    {
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Text(title, 15, true));
        // Replacing the overlay's child means any panel already open is dropped, so at most one
        // overlay panel exists at a time.
        overlay.Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        overlay.Visibility = Visibility.Visible;
        return panel;
    }

    private void CloseOverlay()
    {
        overlay.Child = null;
        overlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>A save and a cancel button at the foot of an overlay panel.</summary>
    private void PanelActions(Panel panel, string save, Action action)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(Button(save, action));
        // Cancel closes without applying anything, and values typed into the panel's boxes are
        // lost with the panel.
        row.Children.Add(Button(L("Cancel", "إلغاء"), CloseOverlay, false));
        panel.Children.Add(row);
    }

    private void ConfirmPanel(string title, string detail, Func<Task> confirm)
    {
        var panel = OpenPanel(title);
        panel.Children.Add(Text(detail, 13));
        // The overlay is closed before confirm is awaited, so a panel that confirm opens is not
        // closed afterwards. The title also serves as the confirm button's caption.
        PanelActions(panel, title, async () => { CloseOverlay(); await confirm(); });
    }

    private TextBox Field(Panel panel, string label, string value = "")
    {
        var caption = Text(label, 12);
        caption.Margin = new Thickness(0, 8, 0, 2);
        var box = new TextBox { Text = value, MinHeight = 30, Padding = new Thickness(6, 4, 6, 4) };
        panel.Children.Add(caption);
        panel.Children.Add(box);
        return box;
    }

    private static Button Button(string text, Action action, bool primary = true)
    {
        var button = new Button { Content = text, MinHeight = 32, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 8, 4) };
        // A resource reference resolves the style by key at run time; if neither key is found, the
        // button keeps its default look.
        button.SetResourceReference(StyleProperty, primary ? "TenderPrimaryButton" : "TenderButton");
        // Async lambdas passed in as Action run as async void, so the click returns at the first
        // await, and a later exception surfaces on the dispatcher rather than here.
        button.Click += (_, _) => action();
        return button;
    }

    private static Border Card(UIElement child, string background, Thickness? padding = null) => new()
    {
        Child = child, Background = Brush(background), BorderBrush = Brush("#D6E2F0"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6), Padding = padding ?? new Thickness(12), Margin = new Thickness(0, 6, 0, 6)
    };

    private static TextBlock Icon(string glyph) => new()
    {
        Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 15, Margin = new Thickness(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("#2D5C95")
    };

    /// <summary>
    /// Null shows as an empty box, and G29 drops trailing zeros, so 12.50 appears as "12.5".
    /// Left-to-right flow keeps digits in order inside the Arabic layout.
    /// </summary>
    private static TextBox Numeric(decimal? value) => new()
    {
        Text = value?.ToString("G29", ic) ?? "", TextAlignment = TextAlignment.Right, MinHeight = 32,
        FlowDirection = FlowDirection.LeftToRight, Padding = new Thickness(6, 4, 6, 4), BorderBrush = Brush("#B8CCE4")
    };

    private static ComboBox Combo() => new() { MinHeight = 32, Margin = new Thickness(0, 4, 0, 4), Padding = new Thickness(7, 4, 7, 4) };

    /// <summary>Reads a numeric box through the typed-expression rules; false for text that is no number.</summary>
    private static bool Dec(TextBox box, out decimal value) => Parse(box.Text, out value);

    /// <summary>
    /// The detail panel of one cost entry: its direct quantity × rate with unit, pricing basis and
    /// zero reason, the return to the template amount (or removal of an added component), its
    /// supply/installation responsibility, and the mechanical or electrical resource inputs.
    /// </summary>
    private void OpenBuildUp(UnitRateCostEntry entry)
    {
        // The panel title is the entry's label in the editor's language.
        var panel = OpenPanel(entry.Label.Display(arabic ? "ar" : "en"));
        // A null detail quantity or rate starts as an empty box.
        var quantity = Field(panel, L("Quantity per BOQ unit", "الكمية لكل وحدة مقايسة"), entry.DetailQuantity?.ToString("G29", ic) ?? "");
        var rate = Field(panel, L("Unit rate", "سعر الوحدة"), entry.DetailRate?.ToString("G29", ic) ?? "");
        // The evidence unit is checked against the priced component's unit, the BOQ unit.
        var unit = Field(panel, L("BOQ unit", "الوحدة"), entry.DetailUnit.Length > 0 ? entry.DetailUnit : item.Unit);
        var proof = Field(panel, L("Pricing basis / evidence", "أساس التسعير / الدليل"), entry.Evidence.Source);
        var zero = Field(panel, L("Reason for a zero total", "مبرر التكلفة الصفرية"), entry.ZeroReason);
        var sum = Text("—", 13, true);
        panel.Children.Add(sum);
        // The sum line is recomputed on every keystroke in either box. The direct call at 212
        // fills it from the starting values when the panel opens.
        quantity.TextChanged += (_, _) => UpdateDirectTotal(sum, quantity, rate);
        rate.TextChanged += (_, _) => UpdateDirectTotal(sum, quantity, rate);
        UpdateDirectTotal(sum, quantity, rate);
        var error = Text("", 12);
        panel.Children.Add(error);
        PanelActions(panel, L("Save", "حفظ"), () => ApplyDirectCost(entry, quantity, rate, unit, proof, zero, error));
        // Only entries whose id carries the "custom:" prefix that OpenAddComponent gives can be
        // removed. Other direct entries can instead be reset to the template amount, and any
        // remaining entries get neither button.
        if (entry.Id.StartsWith("custom:")) panel.Children.Add(Button(L("Remove component", "حذف المكون"), () => RemoveEntry(entry.Id), false));
        else if (entry.Direct) panel.Children.Add(Button(L("Use template amount", "استخدام قيمة القالب"), () => UseTemplateAmount(entry, entry.Id), false));

        panel.Children.Add(Text(L("Supply / installation responsibility", "مسؤولية التوريد / التركيب"), 12, true));
        var responsibility = Combo();
        foreach (var scope in Enum.GetValues<UnitRateCostScope>())
            responsibility.Items.Add(new ComboBoxItem { Content = ScopeLabel(scope), Tag = scope, IsSelected = scope == UnitRateScopePolicy.Scope(entry) });
        panel.Children.Add(responsibility);
        var scopeReason = Field(panel, L("Scope basis", "أساس النطاق"), entry.ScopeReason);
        // Responsibility has its own save button, so it is applied apart from the quantity and
        // rate saved by the footer.
        panel.Children.Add(Button(L("Save responsibility", "حفظ المسؤولية"), () => ApplyCommercialScope(entry, responsibility, scopeReason), false));

        if (entry.Mechanical)
        {
            var decision = Combo();
            foreach (var value in Enum.GetValues<MechanicalCostResponsibility>())
                decision.Items.Add(new ComboBoxItem { Content = ResponsibilityLabel(value), Tag = value, IsSelected = value == entry.MechanicalDecision?.Responsibility });
            panel.Children.Add(decision);
            var basis = Field(panel, L("Contract / other BOQ reference", "مرجع العقد أو بند المقايسة الآخر"), entry.MechanicalDecision?.Reference ?? "");
            panel.Children.Add(Button(L("Save mechanical responsibility", "حفظ المسؤولية الميكانيكية"), () => ApplyMechanicalDecision(entry, decision, basis), false));
            // Resource inputs appear only when exactly one template component belongs to the
            // entry. With no match the section is skipped, and with more than one SingleOrDefault
            // throws.
            if (Mode.SourceTemplate.Components.SingleOrDefault(c => entry.ComponentIds.Contains(c.Id)) is { } component)
            {
                var dependencies = new AnalysisQuantityDependencies(Mode.SourceTemplate);
                var inputs = new List<(AnalysisDriver Driver, TextBox Box)>();
                // Each driver the component depends on gets a box captioned "label [unit]", filled
                // from the current driver inputs or left empty.
                foreach (var driver in dependencies.DriversFor(component, Mode.SourceInputs))
                    inputs.Add((driver, Field(panel, driver.Label.Display(arabic ? "ar" : "en") + " [" + driver.Unit + "]",
                        Mode.SourceInputs.Drivers.TryGetValue(driver.Cell, out var value) ? value.ToString("G29", ic) : "")));
                var resourceRate = Field(panel, L("Resource rate excluding VAT", "سعر المورد بدون الضريبة") + " / " + component.Unit,
                    Mode.SourceInputs.Rates.TryGetValue(component.Id, out var existing) ? existing.ToString("G29", ic) : "");
                var resourceProof = Field(panel, L("Quantity / productivity and price evidence", "دليل الكمية والإنتاجية والسعر"), Mode.SourceInputs.RateEvidence.GetValueOrDefault(component.Id)?.Source ?? "");
                var resourceError = Text("", 12);
                panel.Children.Add(resourceError);
                panel.Children.Add(Button(L("Use resource calculation", "استخدام حساب المورد"), () => ApplyResourceInputs(entry, component, dependencies, inputs, resourceRate, resourceProof, resourceError), false));
            }
        }
        // The electrical resource section is offered for every entry, mechanical or not.
        AddElectricalResource(panel, entry);
    }

    private void OpenAddComponent()
    {
        var panel = OpenPanel(L("Add cost component", "إضافة مكون تكلفة"));
        var name = Field(panel, L("Component", "المكون"), "");
        // The calculation prices a component by its bucket (VAT and material factors fall on
        // materials and accessories, not on labour), so the estimator picks it.
        panel.Children.Add(Text(L("Cost category", "فئة التكلفة"), 12));
        var bucket = Combo();
        foreach (var category in UnitRateBuildUpService.Categories)
            bucket.Items.Add(new ComboBoxItem { Content = category.Label.Display(arabic ? "ar" : "en"), Tag = category.Bucket, IsSelected = category.Id == "accessories" });
        panel.Children.Add(bucket);
        var amount = Field(panel, L("Cost per BOQ unit", "التكلفة لكل وحدة مقايسة"), "");
        var error = Text("", 12);
        panel.Children.Add(error);
        PanelActions(panel, L("Add", "إضافة"), () =>
        {
            // The name must be non-blank, the amount must parse, and a bucket must be selected;
            // otherwise one shared message is shown and the panel stays open.
            if (string.IsNullOrWhiteSpace(name.Text) || !Parse(amount.Text, out var value) || bucket.SelectedItem is not ComboBoxItem { Tag: ComponentCostBucket chosen }) { error.Text = L("Enter a name and a valid amount.", "أدخل اسمًا ومبلغًا صحيحًا."); return; }
            CloseOverlay();
            // The id is "custom:" followed by the 32 hex digits of a new Guid, the prefix
            // OpenBuildUp looks for to offer removal. The trimmed name serves for both languages,
            // and the amount is stored as a direct cost per BOQ unit.
            SetEntry(new UnitRateCostEntry("custom:" + Guid.NewGuid().ToString("N"), new BilingualText(name.Text.Trim(), name.Text.Trim()), new BilingualText("", ""), chosen) { Direct = true, Amount = value });
            Render();
        });
    }

    /// <summary>
    /// The current overheads rate is passed in together with a setter that writes the chosen rate
    /// back to item.OverheadsRate.
    /// </summary>
    private void OpenParameters() => OpenFactorSettings(false, item.OverheadsRate, rate => item.OverheadsRate = rate);
}
