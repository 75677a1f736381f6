/*
 * Recomputes the unit-rate preview from the compiled cost inputs, saves the analysis as a draft or
 * as an applied BOQ rate, switches the pricing scope, and builds the electrical method and
 * environment controls. Recalculate compiles the inputs, runs the calculator, stores the approval
 * preview and its fingerprint, and fills the rate labels. SaveAsync calls it first, so the apply
 * branch works on an up-to-date preview and captures that fingerprint before opening the
 * confirmation panel. The shared busy flag makes SaveAsync and ChangeScopeAsync return while a
 * save is running. After a successful apply, the editor state is rebuilt from the saved analysis.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
    private void Recalculate()
    {
        // Returning early leaves preview and reviewFingerprint at their previous values, so a
        // later SaveAsync may act on the last completed preview.
        if (rendering || buildUp == null || instance == null) return;
        // Any failure clears preview and reviewFingerprint and shows a dash, so a following apply
        // sees no CanApply and opens the approval review instead.
        try
        {
            var expected = Compile();
            // The template! assertions assume a template is always loaded whenever buildUp and
            // instance are set.
            var calculation = QsAnalysisCalculator.Calculate(template!, expected);
            preview = AnalysisApproval.Preview(vm.State, item, instance, template!, expected);
            reviewFingerprint = preview.Fingerprint;
            // Costs are applied to working, a DetachedCopy of item, and every amount displayed
            // below is read from working rather than item.
            var working = AnalysisItemEdit.DetachedCopy(item);
            QsCostApplication.Apply(working, instance, template!, calculation);
            // The rate counts as ready only with no invalid inputs, every assessed input having a
            // known quantity and rate, and at least one component. All() is true on an empty
            // assessment, so the component count is what rejects an empty build-up.
            bool reviewReady = invalidInputs.Count == 0 &&
                AnalysisInputReview.Assess(template!, expected, calculation, vm.State.PricingCurrency)
                    .All(s => s.QuantityKnown && s.RateKnown) &&
                calculation.Components.Count > 0;
            // Sums component costs claimed by entries of one scope. A direct entry claims the
            // component whose id is "unit-cost-" plus its Id, so entry "7" claims "unit-cost-7".
            // Other entries claim their listed ComponentIds. A component claimed by entries of
            // both scopes is counted in both totals.
            decimal ScopeTotal(UnitRateCostScope scope) => calculation.Components
                .Where(g => Mode.Entries.Any(e =>
                    UnitRateScopePolicy.Scope(e) == scope && (e.Direct
                        ? g.Component.Id == "unit-cost-" + e.Id
                        : e.ComponentIds.Contains(g.Component.Id))))
                .Sum(h => h.Cost);
            // A blank quantity or rate is an incomplete input, never a zero fact.
            finalRate.Text = reviewReady ? working.FinalUnitRate.ToString("N2") : L("Incomplete", "غير مكتمل");
            if (overheadAmount != null) overheadAmount.Text = working.CorporateOverheadCost.ToString("N2");
            if (profitAmount != null) profitAmount.Text = working.TargetProfitAmount.ToString("N2");
            // The unallocated row is the remainder of the direct total, e.g. direct 100, supply
            // 60, installation 30 gives 10. Project additions are dry cost plus risk contingency
            // minus the direct total.
            rateNotes.Text = L("Supply cost", "تكلفة التوريد") + "    " + ScopeTotal(UnitRateCostScope.Supply).ToString("N2") + "\n" +
                L("Installation cost", "تكلفة التركيب") + "    " + ScopeTotal(UnitRateCostScope.Installation).ToString("N2") + "\n" +
                L("Combined / unallocated direct cost", "تكلفة مباشرة شاملة / غير موزعة") + "    " +
                (calculation.DirectTotal - ScopeTotal(UnitRateCostScope.Supply) - ScopeTotal(UnitRateCostScope.Installation)).ToString("N2") + "\n" +
                L("Direct cost", "التكلفة المباشرة") + "    " + calculation.DirectTotal.ToString("N2") + "\n" +
                L("Project additions", "إضافات المشروع") + "    " +
                (working.DryCost + working.Pricing.RiskContingencyCost - calculation.DirectTotal).ToString("N2") + "\n" +
                L("Overhead", "الأوفرهيد") + $" ({item.OverheadsRate:P0})    {working.CorporateOverheadCost:N2}\n" +
                L("Profit", "الربح") + $" ({item.TargetProfitMarginRate:P0})    {working.TargetProfitAmount:N2}";
            finalRate.ToolTip = reviewReady
                ? L("Calculated proposal. Apply validates the engineering review and your confirmation.",
                    "سعر مقترح محسوب. التطبيق يتحقق من المراجعة الهندسية وتأكيدك.")
                : L("Enter missing costs; a blank field is not a confirmed zero.",
                    "أكمل التكاليف الناقصة؛ الحقل الفارغ لا يعني تكلفة صفرية مؤكدة.");
        }
        catch (Exception ex) { preview = null; reviewFingerprint = ""; finalRate.Text = "—"; SetMessage(ex.Message, true); }
    }

    private async Task ChangeScopeAsync(string scope)
    {
        // Selecting the scope already in force is a no-op, as is any change during a save.
        if (busy || buildUp?.Scope == scope) return;
        if (invalidInputs.Count > 0)
        { SetMessage(L("Correct the highlighted cost before changing pricing type.", "صحح التكلفة المحددة قبل تغيير نوع التسعير."), true); return; }
        // Any earlier Scope override is dropped so the list holds one Scope entry, stamped with
        // the current user and UTC time. It is set before LoadAsync(true) so the reload picks up
        // the new scope.
        item.PricingContextOverrides = item.PricingContextOverrides.Where(o => o.Field != "Scope")
            .Append(new EngineerContextOverride("Scope", scope, Environment.UserName, DateTimeOffset.UtcNow,
                "Pricing Type selected in Unit Rate Builder")).ToList();
        await LoadAsync(true);
    }

    private async Task SaveAsync()
    {
        if (busy) return;
        if (instance == null || template == null || buildUp == null) return;
        if (invalidInputs.Count > 0) { SetMessage(L("Correct the highlighted numeric inputs.", "صحح المدخلات الرقمية المحددة."), true); return; }
        // Recalculating here refreshes preview and reviewFingerprint from the current inputs
        // before the apply decision reads them.
        Recalculate();
        // With Apply unchecked, only a draft is saved and the BOQ rate is left as it was.
        if (applyRate.IsChecked != true)
        {
            busy = true;
            try
            {
                await vm.SaveQsAnalysisDraftAsync(sourceItem, instance, template, Compile(),
                    AnalysisItemEdit.Capture(item), originalFingerprint);
                SetMessage(L("Analysis saved. The BOQ rate is unchanged.", "تم حفظ التحليل دون تغيير سعر البند."));
            }
            catch (Exception ex) { SetMessage(ex.Message, true); }
            finally { busy = false; }
            return;
        }
        // Without a preview that allows applying, the user is sent to the approval review instead
        // of the confirmation.
        if (preview?.CanApply != true) { OpenApprovalReview(); return; }
        // Null propagation makes shared false when no analysis lists the item. Only the first
        // matching analysis is checked, and it counts as shared when it has more than one source
        // item.
        var shared = vm.State.QsAnalyses.FirstOrDefault(a => a.SourceBoqIds.Contains(item.Id))?.SourceBoqIds?.Count > 1;
        string detail = L("Current rate", "السعر الحالي") + $": {sourceItem.FinalUnitRate:N2} {vm.State.PricingCurrency}\n" +
            L("New rate", "السعر الجديد") + $": {preview.ProposedRate:N2} {vm.State.PricingCurrency} / {item.Unit}";
        if (shared) detail += "\n" + L("This creates a local analysis for the selected item. Other shared items retain their rates.",
            "سيُحفظ تحليل مستقل للبند المحدد؛ تحتفظ البنود المشتركة الأخرى بأسعارها.");
        // The fingerprint is captured now, so the confirmation applies exactly the state that was
        // previewed even if inputs are recalculated while the panel is open.
        string confirmed = reviewFingerprint!;
        ConfirmPanel(L("Apply Rate", "تطبيق السعر"), detail, async () => {
            busy = true;
            try
            {
                // Inputs are compiled again when the user confirms, while the confirmed
                // fingerprint is the one taken before the panel opened.
                var expected = Compile();
                var saved = await vm.SaveQsAnalysisAsync(sourceItem, instance!, template, expected, false,
                    confirmed, AnalysisItemEdit.Capture(item), originalFingerprint, true);
                // The editor is re-based on the saved result: a fresh copy of sourceItem, its new
                // fingerprint, and the snapshot's build-up. If the snapshot has no build-up, the
                // previous one is kept.
                instance = saved;
                item = AnalysisItemEdit.DetachedCopy(sourceItem);
                originalFingerprint = AnalysisItemEdit.Fingerprint(sourceItem);
                buildUp = instance.TemplateSnapshot?.BuildUp ?? buildUp;
                Render();
                SetMessage(L("Rate applied. Undo is available in Breakdown.", "تم تطبيق السعر. التراجع متاح في تحليل الأسعار."));
            }
            catch (Exception ex) { SetMessage(ex.Message, true); }
            finally { busy = false; }
        });
    }

    private void SetMessage(string text, bool error = false)
    {
        message.Text = text;
        // Errors use a different brush from normal messages. Empty text collapses the message
        // area.
        message.Foreground = Brush(error ? "#946200" : "#456185");
        message.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Picks the Arabic or English variant of every user-facing string from the arabic flag.
    /// </summary>
    private string L(string en, string ar) => arabic ? ar : en;
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
    private static TextBlock Text(string value, double size = 13, bool bold = false) => new()
    {
        Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = Brush("#11294C")
    };
    /// <summary>
    /// Accepts arithmetic expressions evaluated in the current culture. Negative results and
    /// unparsable text return false, and value stays 0m on failure.
    /// </summary>
    private static bool Parse(string text, out decimal value)
    {
        value = 0m;
        if (!NumericInputExpression.TryEvaluate(text, CultureInfo.CurrentCulture, out var result) || result.Value < 0m)
            return false;
        value = result.Value;
        return true;
    }

    /// <summary>
    /// Cancels before disposing, because cancelling an already disposed token source throws.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); lifetime.Dispose(); }

    /// <summary>
    /// Labels for electrical enum values. Arabic shows domain words chosen by member name;
    /// English shows the member name.
    /// </summary>
    private string ElectricalEnumLabel(object value) => arabic ? value.ToString() switch
    {
        "Radial" => "شعاعي",
        "Star" => "نجمي",
        "Ring" => "حلقي",
        "DaisyChain" => "توصيل متتابع",
        "Loop" => "حلقة",
        "SharedBackbone" => "مسار رئيسي مشترك",
        "Unverified" => "غير متحقق",
        "Measured" => "مقاس",
        "CircuitDerived" => "مشتق من الدائرة",
        "EngineerEstimate" => "تقدير المهندس",
        "Reference" => "مرجعي",
        "MulticoreCable" => "كابل متعدد القلوب",
        "SingleCoreConductor" => "موصل أحادي القلب",
        "Containment" => "حامل أو ماسورة",
        "Accessory" => "ملحق",
        _ => value.ToString()
    } : value.ToString();

    /// <summary>
    /// Labels for who carries each piece of electrical work; unlisted values still
    /// get a label and are never hidden.
    /// </summary>
    private string ElectricalResponsibilityLabel(ElectricalResponsibility value) => arabic ? value switch
    {
        ElectricalResponsibility.Included => "مشمول",
        ElectricalResponsibility.SeparateBoqItem => "بند مقايسة منفصل",
        ElectricalResponsibility.ByOthers => "بواسطة الغير",
        ElectricalResponsibility.Excluded => "مستبعد",
        ElectricalResponsibility.CivilBySubcontractor => "حزمة الأعمال المدنية",
        ElectricalResponsibility.MechanicalBySubcontractor => "حزمة الأعمال الميكانيكية",
        ElectricalResponsibility.SpecialistSubcontractor => "مقاول متخصص",
        _ => "مطلوب مراجعة"
    } : value switch
    {
        ElectricalResponsibility.SeparateBoqItem => "Separate BOQ item",
        ElectricalResponsibility.ByOthers => "By others",
        ElectricalResponsibility.Unresolved => "Review required",
        _ => value.ToString()
    };

    /// <summary>
    /// Adds a caption and a combo box with one item per enum member. Each item's Tag holds the
    /// member, and the item equal to value starts selected. Without a custom label,
    /// ElectricalEnumLabel names the items.
    /// </summary>
    private ComboBox ElectricalChoice<T>(Panel panel, string title, T value,
        Func<T, string>? label = null) where T : struct, Enum
    {
        panel.Children.Add(Text(title, 12));
        var choice = new ComboBox { MinHeight = 34, Margin = new Thickness(0, 5, 0, 10) };
        foreach (var option in Enum.GetValues<T>())
            choice.Items.Add(new ComboBoxItem
            {
                Content = label?.Invoke(option) ?? ElectricalEnumLabel(option),
                Tag = option,
                IsSelected = EqualityComparer<T>.Default.Equals(option, value)
            });
        panel.Children.Add(choice);
        return choice;
    }

    /// <summary>
    /// Reads the member back from the selected item's Tag. The cast throws if nothing is selected.
    /// </summary>
    private static T ElectricalSelected<T>(ComboBox box) where T : struct, Enum
        => (T)((ComboBoxItem)box.SelectedItem!).Tag!;

    private void AddElectricalMethod(Panel panel)
    {
        // A null template or empty ElectricalProfileId yields null or false here, so no electrical
        // controls are added.
        if (!(template?.ElectricalProfileId.Length > 0)) return;
        // The profile is looked up by TemplateId. A missing profile leaves the method text and
        // input list empty.
        var profile = ElectricalCostCatalog.Profile(template.TemplateId);
        var detail = new StackPanel();
        detail.Children.Add(Text(profile?.Method.Display(arabic ? "ar" : "en") ?? "", 12));
        detail.Children.Add(Text(L("Project inputs: ", "مدخلات المشروع: ")
            + string.Join(" · ", profile?.RequiredInputs ?? []), 12));
        detail.Children.Add(Text(L("Methodology is subject to project review. Rates, productivity and lengths require evidence.",
            "تخضع طريقة التنفيذ لمراجعة المشروع. يلزم توثيق الأسعار والإنتاجية والأطوال."), 12));
        panel.Children.Add(new Expander
        {
            Header = L("Electrical method and project basis", "طريقة التنفيذ الكهربائي وأساس المشروع"),
            Content = detail,
            Margin = new Thickness(0, 0, 0, 10)
        });
        panel.Children.Add(Button(L("Average Length Analysis • circuits and shared routes",
            "تحليل متوسط الأطوال • الدوائر والمسارات المشتركة"), () => OpenElectricalLengths()));

        panel.Children.Add(Button(L("Project environment and constraints",
            "بيئة المشروع وقيود التنفيذ"), () =>
        {
            var overlay = OpenPanel(L("Electrical project environment", "بيئة المشروع الكهربائي"));
            var choice = new ComboBox { MinHeight = 34 };
            foreach (var environment in ElectricalCostCatalog.Pack.Environments)
                choice.Items.Add(new ComboBoxItem { Content = environment.Name
                    .Display(arabic ? "ar" : "en"), Tag = environment });
            overlay.Children.Add(choice);
            var guidance = Text("", 12);
            overlay.Children.Add(guidance);
            choice.SelectionChanged += (_, _) =>
            {
                // Guidance shows the selected environment's requirements. Nothing is preselected,
                // so it starts empty.
                if (choice.SelectedItem is ComboBoxItem { Tag: ElectricalEnvironment environment })
                    guidance.Text = environment.Requirements;
            };
            var basis = Field(overlay, L("Actual constraints / project reference",
                "القيود الفعلية ومرجع المشروع"));
            overlay.Children.Add(Text(L("Context does not create cost or productivity multipliers.",
                "لا ينتج السياق معاملات تكلفة أو إنتاجية تلقائية."), 12));
            PanelActions(overlay, L("Save context", "حفظ السياق"), () =>
            {
                // Saving needs both a chosen environment and a non-blank basis. Otherwise the
                // click does nothing and the overlay stays open.
                if (choice.SelectedItem is not ComboBoxItem { Tag: ElectricalEnvironment environment }
                    || basis.Text.Trim().Length == 0) return;
                // Only one ElectricalEnvironment override is kept. The new one records the trimmed
                // basis and a SourceFingerprint of the item at save time.
                item.PricingContextOverrides.RemoveAll(o => o.Field == "ElectricalEnvironment");
                item.PricingContextOverrides.Add(new EngineerContextOverride("ElectricalEnvironment",
                    environment.Id, Environment.UserName, DateTimeOffset.UtcNow, basis.Text.Trim())
                { SourceFingerprint = FamilyResolution.SourceFingerprint(item) });
                // The overlay is closed before Render so the rebuilt view reflects the new
                // override.
                CloseOverlay();
                Render();
            });
        }));
    }

}
