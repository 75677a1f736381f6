/*
 * Builds the unit-rate analysis for one BOQ item on a detached copy, keeping the original item and
 * project only as references to detect changes. LoadAsync either restores a stored draft whose
 * item and profile fingerprints still match, or runs the export plan on a one-item project to get
 * a template and instance. It then ensures a cost mode exists for the resolved scope, compiles and
 * renders. Cost rows commit edits through SetEntry, and factor rows write rates onto the copy;
 * both then call Recalculate. The busy flag blocks overlapping loads, and the lifetime token
 * cancels pending work.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Wpf.ViewModels;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
    public event Action? CloseRequested;
    public event Action? EngineeringReviewRequested;
    /// <summary>
    /// Returns the original item passed in, not the copy that the editor changes.
    /// </summary>
    public BoqItem Item => sourceItem;

    /// <summary>
    /// Builds a header plus one three-column row per entry of the current scope's mode, and ends
    /// with a button for adding a component.
    /// </summary>
    UIElement CostTable()
    {
        Grid Row() { var g = new Grid { MinHeight = 49 }; foreach (var w in new[] { new GridLength(1.35, GridUnitType.Star), new GridLength(2, GridUnitType.Star), new GridLength(136) }) g.ColumnDefinitions.Add(new() { Width = w }); return g; }
        var panel = new StackPanel();
        // The unit-cost heading carries the project's pricing currency.
        var header = Row(); header.MinHeight = 38; string[] headings = [L("Component", "المكون"), L("Calculation / Basis", "الحساب / الأساس"), L("Unit Cost (", "تكلفة الوحدة (") + vm.State.PricingCurrency + ")"];
        for (var i = 0; i < 3; i++) { var h = Text(headings[i], 12, true); h.Margin = new(12, 4, 12, 4); if (i == 2) h.TextAlignment = TextAlignment.Right; Grid.SetColumn(h, i); header.Children.Add(h); }
        panel.Children.Add(new Border { Background = Brush("#F1F5FA"), Child = header });
        foreach (var entry in Mode.Entries)
        {
            // Decides both whether the amount box is enabled and which basis text the row shows.
            var included = UnitRateScopePolicy.Included(buildUp, entry);
            var row = Row(); var label = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(12, 0, 2, 0) };
            var icon = entry.Id switch { "materials" => "\uE8B7", "labor" => "\uE716", "equipment" => "\uE713", "transport" => "\uE7F4", "consumables" => "consumables", _ => "\uE710" };
            label.Children.Add(Icon(icon)); label.Children.Add(Text(entry.Label.Display(arabic ? "ar" : "en"), 13)); row.Children.Add(label);
            var basis = entry.Basis.Display(arabic ? "ar" : "en"); if (basis.Length == 0) basis = L("Per BOQ unit · optional", "لكل وحدة مقايسة · اختياري");
            // Without a recorded decision, responsibility shows as Unspecified when the entry
            // needs a scope decision, and as SupplyOnly otherwise.
            if (entry.Mechanical)
                basis = $"{ResponsibilityLabel(entry.MechanicalDecision?.Responsibility ?? (entry.RequiresScopeDecision ? MechanicalCostResponsibility.Unspecified : MechanicalCostResponsibility.SupplyOnly))} · {basis}";
            if (!included) basis = UnitRateScopePolicy.Scope(entry) == UnitRateCostScope.Unspecified
                ? L("Select supply / installation responsibility", "حدد مسؤولية التوريد أو التركيب")
                : L("Excluded in this mode · values retained", "مستبعد في هذا الوضع · القيم محفوظة");
            // This runs last, so for an excluded but eligible entry it replaces the exclusion text
            // set just above.
            if (UnitRateScopePolicy.Eligible(buildUp.Scope, entry) && !included) basis = L("Included in quotation · not counted twice", "مشمول في عرض السعر · لا يُحسب مرتين");
            var details = Button("", () => OpenBuildUp(entry), false);
            details.Background = System.Windows.Media.Brushes.Transparent; details.BorderThickness = new Thickness(0); details.Padding = new(7, 5, 7, 5); details.Margin = new Thickness(0);
            details.ToolTip = L("Optional quantity × unit rate", "حساب اختياري: الكمية × السعر");
            // G29 drops trailing zeros, so a quantity of 2.50 and a rate of 4.000 show as "2.5 ×
            // 4".
            var content = Text(entry.DetailQuantity is { } breakdownQuantity ? $"{breakdownQuantity:G29} × {entry.DetailRate:G29}" : basis, 12);
            content.Foreground = Brush("#526C94"); content.MaxHeight = 43; content.TextTrimming = TextTrimming.CharacterEllipsis; details.Content = content;
            Grid.SetColumn(details, 1); row.Children.Add(details);
            var amount = Numeric(entry.Amount); amount.Margin = new(6, 7, 12, 7); amount.ToolTip = entry.Label.Display(arabic ? "ar" : "en") + L(" — cost per BOQ unit, excluding VAT", " — تكلفة لكل وحدة مقايسة بدون الضريبة");
            // Inputs are keyed by entry id, so a later entry with the same id replaces the earlier
            // box.
            Grid.SetColumn(amount, 2); row.Children.Add(amount); costInputs[entry.Id] = amount;
            // Route entries whose ids start with "el-route:" stay read-only even when included.
            amount.IsEnabled = included && !entry.Id.StartsWith("el-route:");
            // Every keystroke is checked. An empty box is refilled with the stored amount, or left
            // blank, without committing. A bad or negative value records the id as invalid, shows
            // an error and turns the border red. A valid value clears the error and commits the
            // entry as Direct with that amount, for example "12.5" commits 12.5, and this triggers
            // a recalculation.
            amount.TextChanged += (_, _) => { if (amount.Text.Trim().Length == 0) { amount.Text = entry.Amount?.ToString("G29", ic) ?? ""; return; } if (!Dec(amount, out var v) || v < 0) { invalidInputs.Add(entry.Id); SetMessage(L("Use a valid non-negative amount per BOQ unit.", "استخدم مبلغاً أكبر من أو يساوي صفر لكل وحدة مقايسة."), true); amount.BorderBrush = System.Windows.Media.Brushes.IndianRed; return; } invalidInputs.Remove(entry.Id); amount.BorderBrush = Brush("#B8CCE4"); SetMessage("", false); SetEntry(entry with { Direct = true, Amount = v }); };
            panel.Children.Add(new Border { Child = row, BorderBrush = Brush("#E8EEF6"), BorderThickness = new(0, 0, 0, 1) });
        }
        var add = Button(L("+ Add Cost Component", "+ إضافة مكون تكلفة"), OpenAddComponent, false); add.HorizontalAlignment = HorizontalAlignment.Left; add.MinHeight = 28; add.FontSize = 11; add.Padding = new(8, 5, 8, 5); add.Margin = new(8, 7, 8, 7); panel.Children.Add(add);
        return Card(panel, "#FFFFFF", new Thickness(0));
    }
    /// <summary>
    /// Builds the profit or overhead row: a label, a choice between the default rate and zero, the
    /// computed amount, the default percentage and a settings button.
    /// </summary>
    UIElement FactorRow(bool profit)
    {
        var row = new Grid { Margin = new(10, 0, 10, 10) };
        foreach (var width in new[] { new GridLength(1.35, GridUnitType.Star), new GridLength(1.5, GridUnitType.Star), new GridLength(92), new GridLength(60), new GridLength(42) }) row.ColumnDefinitions.Add(new() { Width = width });
        var left = new StackPanel { Orientation = Orientation.Horizontal }; left.Children.Add(Icon(profit ? "\uE9D9" : "\uE9D2")); left.Children.Add(Text(profit ? L("Profit", "الربح") : L("Overhead", "الأوفرهيد"), 13)); row.Children.Add(left);
        var choice = new ComboBox { MinHeight = 34, Margin = new(4, 0, 8, 0), Padding = new(7, 4, 7, 4), Background = System.Windows.Media.Brushes.White, FontSize = 12 };
        // The Tag holds the rate that the selection handler reads: 0.15 for profit and 0.10 for
        // overhead.
        choice.Items.Add(new ComboBoxItem { Content = profit ? L("Market profit 15%", "ربح السوق 15%") : L("Shared site overhead 10%", "أوفرهيد الموقع المشترك 10%"), Tag = profit ? .15m : .10m });
        // The index is set before the handler is attached, so the first render does not write any
        // rate to the item.
        choice.Items.Add(new ComboBoxItem { Content = profit ? L("No profit", "دون ربح") : L("No overhead", "دون أوفرهيد"), Tag = 0m }); choice.SelectedIndex = 0;
        Grid.SetColumn(choice, 1); row.Children.Add(choice);
        // The amount text block is kept in a field so that later recalculations can update it.
        var amount = Text("—", 14); amount.TextAlignment = TextAlignment.Right; amount.FlowDirection = System.Windows.FlowDirection.LeftToRight; amount.Margin = new Thickness(7); if (profit) profitAmount = amount; else overheadAmount = amount; Grid.SetColumn(amount, 2); row.Children.Add(amount);
        var percentage = Text((profit ? .15m : .10m).ToString("P0"), 13); percentage.TextAlignment = TextAlignment.Center; Grid.SetColumn(percentage, 3); row.Children.Add(percentage);
        choice.SelectionChanged += (_, _) =>
        {
            // In InstallationOnly scope the default rate is refused. Setting index 1 fires this
            // handler again at once, which writes a rate of 0 and recalculates. Control then
            // returns here and the warning is shown, because the nested call cleared the message
            // first.
            if (choice.SelectedIndex == 0 && buildUp.Scope == "InstallationOnly")
            {
                choice.SelectedIndex = 1;
                SetMessage(L("Installation already includes supplier-quoted material, so a standard installation OHP/Profit allowance cannot be added twice. Enter a project-specific allowance if commercially agreed.", "التركيب يتضمن المواد الموردة بالفعل، لذلك لا يمكن إضافة هامش الأوفرهيد/الربح القياسي للتركيب مرتين. أدخل هامشاً خاصاً بالمشروع عند الاتفاق التجاري."), true);
                return;
            }
            SetMessage("", false);
            if (((choice.SelectedItem as ComboBoxItem)?.Tag is not decimal value)) return;
            // Only the factor this row controls is changed, on the item that the cost application
            // and the rate notes read.
            if (profit) item.TargetProfitMarginRate = value; else item.OverheadsRate = value;
            Recalculate();
        };
        var settings = Button("", () => OpenParameters(), false); settings.Content = Icon("\uE713"); settings.Padding = new(4); settings.Margin = new Thickness(0); settings.MinHeight = 32; settings.ToolTip = L("Calculation settings", "إعدادات الحساب");
        Grid.SetColumn(settings, 4); row.Children.Add(settings);
        return row;
    }
    public QsAnalysisEditor(MainViewModel vm, BoqItem item, bool arabic)
    {
        // The copy is edited, and the fingerprint of the original is what stored drafts are
        // matched against.
        this.vm = vm; sourceItem = item; this.item = AnalysisItemEdit.DetachedCopy(item); originalFingerprint = AnalysisItemEdit.Fingerprint(item); sourceProject = vm.State; this.arabic = arabic;
        FlowDirection = arabic ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        InitializeBuilder();
    }
    /// <summary>
    /// Maps the resolved dynamic scope to a mode key. Supply only gives SupplyOnly, installation
    /// only gives InstallationOnly, and both, neither or no dynamic scope give SupplyAndInstall.
    /// </summary>
    string Scope => new GlobalMepPricingContextEngine(vm.State.QsProfile, vm.State.PricingCurrency).Resolve(item).DynamicScope is { } scope
        ? scope.Supply && scope.Installation ? "SupplyAndInstall" : scope.Supply ? "SupplyOnly" : scope.Installation ? "InstallationOnly" : "SupplyAndInstall"
        : "SupplyAndInstall";
    /// <summary>
    /// Indexes the modes by the current scope key; LoadAsync adds that key before any use.
    /// </summary>
    UnitRateMode Mode => buildUp.Modes[buildUp.Scope];
    async Task LoadAsync(bool changingScope = false)
    {
        // A call made while a load is running returns at once; the flag is reset in the finally
        // block.
        if (busy) return; busy = true; SetMessage(L("Loading analysis…", "جارٍ تحميل التحليل…"), false);
        // Cancellation ends the load silently, and any other failure is shown as an error message.
        try
        {
            var project = vm.State;
            var profile = QsProjectAnalysisService.ProfileFingerprint(project);
            // Stops if the project was replaced or the item found under this id is no longer the
            // original instance.
            if (!ReferenceEquals(project, sourceProject) || !ReferenceEquals(vm.FindQsItem(item.Id), sourceItem))
                throw new InvalidOperationException(L("The selected project item changed. Reopen the builder.", "تغير بند المشروع. أعد فتح النافذة."));
            // Takes the latest draft stored for this item.
            var stored = project.QsAnalysisDrafts.LastOrDefault(d => d.ItemId == item.Id);
            // A draft is reused only when the scope is not changing and both the item and profile
            // fingerprints still match.
            if (!changingScope && stored?.ItemEdit is { } edit && stored.ItemFingerprint == originalFingerprint && stored.ProfileFingerprint == profile)
            {
                edit.Apply(item); template = stored.Template; instance = stored.Instance;
            }
            else
            {
                // A project that holds only this item's analyses and matches; on a scope change
                // its analyses are left empty so the plan builds fresh.
                var scopedProject = new ProjectState { ProjectId = project.ProjectId, ProjectName = project.ProjectName, PricingCurrency = project.PricingCurrency, QsProfile = project.QsProfile, QsAnalyses = changingScope ? [] : [.. project.QsAnalyses.Where(a => a.SourceBoqIds.Contains(item.Id))], QsAnalysisMatches = [.. project.QsAnalysisMatches.Where(m => m.BoqId == item.Id)] };
                if (item.Discipline == MepDiscipline.Mechanical) scopedProject.MechanicalItems = [item]; else scopedProject.ElectricalItems = [item];
                var snapshot = await QsExportPlan.SnapshotAsync(scopedProject, lifetime.Token);
                var plan = await Task.Run(() => QsExportPlan.Create(snapshot, token: lifetime.Token), lifetime.Token);
                lifetime.Token.ThrowIfCancellationRequested();
                // Checked again after the awaits, because the project or its pricing profile may
                // have changed in the meantime.
                if (!ReferenceEquals(vm.State, project) || profile != QsProjectAnalysisService.ProfileFingerprint(project)) throw new InvalidOperationException(L("Project pricing changed. Reopen the builder.", "تغير أساس تسعير المشروع. أعد فتح النافذة."));
                // No analysis, or more than one, throws, and the catch block turns this into a
                // user message.
                var analysis = plan.Analyses.SingleOrDefault() ?? throw new InvalidOperationException(L("Confirm this item's unit and engineering family before building a rate.", "أكد وحدة البند وعائلته الهندسية قبل تحليل السعر."));
                template = analysis.Template; instance = analysis.Instance;
                // A rebuilt instance keeps the id and revision of the item's existing reviewed
                // analysis.
                if (changingScope && project.QsAnalyses.FirstOrDefault(a => a.SourceBoqIds.Contains(item.Id)) is { } reviewed)
                    instance = instance with { Id = reviewed.Id, Revision = reviewed.Revision };
            }
            // On a scope change the current build-up is kept, so the values entered in other modes
            // survive.
            if (!changingScope) buildUp = template.BuildUp;
            var scope = Scope;
            var modes = buildUp is null ? new Dictionary<string, UnitRateMode>() : new Dictionary<string, UnitRateMode>(buildUp.Modes);
            // A missing mode for the new scope is created from the template, the instance
            // overrides and the project currency.
            if (!modes.ContainsKey(scope)) modes[scope] = UnitRateBuildUpService.Create(template, instance.Overrides, project.PricingCurrency);
            buildUp = new(scope, modes);
            Compile();
            Render();
            SetMessage("", false);
            return;
        }
        catch (OperationCanceledException) { return; } catch (Exception error) { SetMessage(error.Message, true); }
        finally { busy = false; }
    }
    ProjectAnalysisOverride Compile()
    {
        // Replaces the template with the compiled one and returns the override; the call in
        // LoadAsync ignores the override.
        var (compiledTemplate, compiledOverride) = UnitRateBuildUpService.Compile(buildUp, item.Unit);
        template = compiledTemplate;
        return compiledOverride;
    }
    void SetEntry(UnitRateCostEntry entry)
    {
        // Replaces the entry with the matching id, or appends it when no entry matches.
        var entries = Mode.Entries.Select(e => e.Id == entry.Id ? entry : e).ToList();
        if (entries.All(e => e.Id != entry.Id)) entries.Add(entry);
        // Builds a new modes dictionary instead of changing the one shared with the previous
        // build-up.
        buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [buildUp.Scope] = Mode with { Entries = entries } } };
        Recalculate();
    }
}
