using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.Controls;

/// <summary>Native project-local editor for dynamic Rates Analysis/Qs rate build-ups.</summary>
internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
  private void OpenElectricalRouteResource(ElectricalLengthEdit edit, ElectricalRouteResource resource, bool exists)
  {
    var panel = OpenPanel(L("Route resource and allocation", "مورد المسار وتوزيعه"));
    var id = Field(panel, L("Unique physical resource ID", "معرف المورد الفعلي الفريد"), resource.Id); id.IsReadOnly = exists;
    var material = Field(panel, L("Material / size / specification", "المادة والمقاس والمواصفة"), resource.Material);
    var kind = ElectricalChoice(panel, L("Resource kind", "نوع المورد"), resource.Kind, null);
    var circuit = Field(panel, L("Circuit ID (cables and conductors)", "معرف الدائرة للكابلات والموصلات"), resource.CircuitId);
    var role = Field(panel, L("Phase / neutral / PE / switched / control / data role", "دور الفاز أو المحايد أو الأرضي أو التحكم أو البيانات"), resource.Role);
    var cores = Field(panel, L("Cores per cable (descriptive)", "قلوب الكابل (وصفية)"), resource.CoreCount.ToString());
    var runs = Field(panel, L("Parallel cables / individual conductors / containment runs", "الكابلات أو الموصلات أو الحوامل المتوازية"), resource.ParallelCount.ToString());
    var routes = Field(panel, L("Ordered route IDs, comma-separated; start at circuit origin", "معرفات المسار مرتبة بفاصلة من مصدر الدائرة"), string.Join(",", resource.RouteIds));
    var slack = Field(panel, L("Actual slack per run, m", "الزيادة الفعلية لكل مسار بالمتر"), resource.SlackM.ToString("G29"));
    var pulling = Field(panel, L("Pulling allowance per run, m", "سماح السحب لكل مسار بالمتر"), resource.PullingAllowanceM.ToString("G29"));
    var waste = Field(panel, L("Procurement waste fraction (0.03 = 3%)", "نسبة هالك الشراء (0.03 = 3٪)"), resource.WasteFraction.ToString("G29"));
    var measured = new CheckBox { Content = L("Allowances already included in measured route", "السماحات مشمولة بالفعل في المسار المقاس"), IsChecked = resource.AllowancesAlreadyMeasured, Margin = new Thickness(0,10,0,10) };
    panel.Children.Add(measured);
    var count = Field(panel, L("Actual accessory count only", "عدد الملحقات الفعلي فقط"), resource.ActualCount.ToString("G29"));
    var evidence = Field(panel, L("Allowance / count evidence and basis", "دليل وأساس السماحات أو العدد"), resource.AllowanceReference);
    var allocations = Field(panel, L("Group shares: G1=0.6,G2=0.4 (must total 1)", "حصص المجموعات: G1=0.6,G2=0.4 ومجموعها 1"), string.Join(",", resource.Allocations.Select(a => $"{a.GroupId}={a.Share.ToString(CultureInfo.InvariantCulture)}")));
    var supply = ElectricalChoice(panel, L("Supply responsibility", "مسؤولية التوريد"), resource.Supply.Responsibility, ElectricalResponsibilityLabel);
    var supplyRef = Field(panel, L("Supply contract / other BOQ reference", "مرجع عقد التوريد أو البند الآخر"), resource.Supply.Reference);
    var install = ElectricalChoice(panel, L("Installation responsibility", "مسؤولية التركيب"), resource.Installation.Responsibility, ElectricalResponsibilityLabel);
    var installRef = Field(panel, L("Installation contract / other BOQ reference", "مرجع عقد التركيب أو البند الآخر"), resource.Installation.Reference);
    var error = Text("", 12); panel.Children.Add(error);
    PanelActions(panel, L("Save resource and return", "حفظ المورد والعودة"), () =>
      SaveElectricalResource(edit, resource, exists, id, material, kind, circuit, role, cores, runs, routes, slack, pulling, waste, count, measured, evidence, allocations, supply, supplyRef, install, installRef, error));
  }

  private void AddMechanicalMethod(Panel panel)
  {
    // This is skipped when there is no template or when the mechanical profile ID is empty. After
    // this check the template is known to be non-null.
    if (template?.MechanicalProfileId.Length is not > 0) return;
    var profile = MechanicalCostCatalog.Profile(template.TemplateId);
    panel.Children.Add(Text(L("Mechanical method and scope require project confirmation", "تحتاج طريقة التنفيذ والنطاق الميكانيكي إلى تأكيد المشروع"), 12));
    panel.Children.Add(Button(L("Project environment and constraints", "بيئة المشروع وقيود التنفيذ"), () =>
    {
      var p = OpenPanel(L("Project environment", "بيئة المشروع"));
      var choice = new ComboBox { MinHeight = 34 };
      foreach (var e in MechanicalCostCatalog.Pack.Environments)
        choice.Items.Add(new ComboBoxItem { Content = e.Name.Display(arabic ? "ar" : "en"), Tag = e });
      p.Children.Add(choice);
      var guidance = Text("", 12);
      p.Children.Add(guidance);
      // This is attached before the preselection below, so that preselecting an existing
      // environment also fills in the guidance text.
      choice.SelectionChanged += (_, _) => { if (choice.SelectedItem is ComboBoxItem c && c.Tag is MechanicalProjectEnvironment e) guidance.Text = e.RequiredInputs + "\n" + string.Join(" · ", e.Examples); };
      // The last override for this field is taken, so if there are several entries the newest
      // added wins.
      var selectedId = item.PricingContextOverrides.LastOrDefault(o => o.Field == "MechanicalEnvironment")?.Value;
      choice.SelectedItem = choice.Items.Cast<ComboBoxItem>().FirstOrDefault(c => c.Tag is MechanicalProjectEnvironment e && e.Id == selectedId);
      var reference = Field(p, L("Actual constraints and project reference", "القيود الفعلية ومرجع المشروع"), "");
      p.Children.Add(Text(L("This context creates no prices or productivity multipliers. Confirm each affected activity separately.", "لا ينشئ السياق أسعارًا أو معاملات إنتاجية. أكد كل نشاط متأثر على حدة."), 12));
      PanelActions(p, L("Save context", "حفظ السياق"), () =>
      {
        // Without a selection and a reference, the save does nothing and shows no message.
        if (choice.SelectedItem is not ComboBoxItem selected || selected.Tag is not
          MechanicalProjectEnvironment environment || string.IsNullOrWhiteSpace(reference.Text)) return;
        // At most one environment override is kept. Saving removes every earlier one.
        item.PricingContextOverrides.RemoveAll(o => o.Field == "MechanicalEnvironment");
        item.PricingContextOverrides.Add(new RenriRio.Core.PricingIntelligence.EngineerContextOverride(
          "MechanicalEnvironment", environment.Id, Environment.UserName, DateTimeOffset.UtcNow, reference.Text.Trim())
          { SourceFingerprint = FamilyResolution.SourceFingerprint(item) });
        CloseOverlay(); Render();
      });
    }, false));
    // Only these profiles offer a joining method.
    if (profile?.Id is "pipe" or "fitting" or "sterile-utility" or "tie-in")
      panel.Children.Add(Button(L("Select joining method", "تحديد طريقة الربط"), () =>
      {
        var p = OpenPanel(L("Mechanical joining procedure", "إجراء الربط الميكانيكي"));
        var choice = new ComboBox { MinHeight = 34 };
        foreach (var joining in MechanicalCostCatalog.Pack.Methods.Keys)
          choice.Items.Add(new ComboBoxItem { Content = JoiningLabel(joining), Tag = joining });
        p.Children.Add(choice);
        var reference = Field(p, L("Approved specification / procedure reference", "مرجع المواصفة أو الإجراء المعتمد"), "");
        var error = Text("", 12);
        p.Children.Add(error);
        PanelActions(p, L("Use method", "استخدام الطريقة"), async () =>
        {
          if (choice.SelectedItem is not ComboBoxItem c || c.Tag is not string joining || string.IsNullOrWhiteSpace(reference.Text)) { error.Text = L("Select a method and its actual project reference.", "حدد طريقة الربط ومرجعها الفعلي بالمشروع."); return; }
          // These are snapshots of the mode, the build-up and a copy of the overrides. They let a
          // failed reload be rolled back and let the old inputs be carried into the new template.
          var old = Mode; var oldBuild = buildUp!; var oldOverrides = item.PricingContextOverrides.ToList();
          item.PricingContextOverrides.RemoveAll(o=>o.Field=="MechanicalJoining");
          item.PricingContextOverrides.Add(new RenriRio.Core.PricingIntelligence.EngineerContextOverride("MechanicalJoining", joining, Environment.UserName, DateTimeOffset.UtcNow, reference.Text.Trim()){ SourceFingerprint = FamilyResolution.SourceFingerprint(item) });
          var scope = buildUp!.Scope;
          // The current scope's mode is removed before reloading. After the load, its presence
          // shows that the new joining method produced a valid mode.
          var modes = new Dictionary<string, UnitRateMode>(buildUp.Modes); modes.Remove(scope);
          buildUp = buildUp with { Modes = modes };
          CloseOverlay();
          await LoadAsync(true);
          // When no mode is produced, the earlier build-up and overrides are both restored. The
          // new joining override therefore does not stay behind without a rate.
          if (!buildUp!.Modes.ContainsKey(scope))
          {
            // The newly selected method has no valid closed template/evidence chain.
            buildUp = oldBuild;
            item.PricingContextOverrides.Clear();
            item.PricingContextOverrides.AddRange(oldOverrides);
            Render();
            return;
          }
          var current = Mode;
          var ids = current.SourceTemplate.Components.Select(c => c.Id).ToHashSet();
          // Preserve evidence for the same coefficient cell when its meaning is
          // still the same.
          var drivers = new Dictionary<string, decimal>(); var driverConfirmed = new List<string>();
          foreach (var driver in current.SourceTemplate.Drivers)
          {
            // A driver is matched on label and unit, not on cell. The same cell address in the new
            // template can mean something else, and a renamed cell keeps its value when the
            // meaning is unchanged.
            var prior = old.SourceTemplate.Drivers.FirstOrDefault(d => d.Label == driver.Label && d.Unit == driver.Unit);
            if (prior != null && old.SourceInputs.Drivers.TryGetValue(prior.Cell, out var priorValue))
            {
              drivers[driver.Cell] = priorValue;
              // Confirmation carries over only together with a value carried over for the same
              // driver.
              if (old.SourceInputs.ConfirmedDrivers.Contains(prior.Cell)) driverConfirmed.Add(driver.Cell);
            }
          }
          // Rates and quantities are kept only for component IDs that still exist. Manual numeric
          // inputs are always cleared, because they cannot be checked against the new template.
          var migrated = old.SourceInputs with { Drivers = drivers, ConfirmedDrivers = driverConfirmed,
            Rates = old.SourceInputs.Rates.Where(p => ids.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),
            Quantities = old.SourceInputs.Quantities.Where(p => ids.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),
            NumericInputs = new Dictionary<string, ManualNumericInput>() };
          // Keep previous user cost entries when a same-ID entry survives; otherwise
          // keep the newly created entry.
          var rebuilt = UnitRateBuildUpService.Create(current.SourceTemplate, migrated, vm.State.PricingCurrency);
          // Entries are matched by ID only, so an old entry fully replaces the rebuilt one,
          // including any values the rebuilt one derived.
          rebuilt = rebuilt with { Entries = rebuilt.Entries.Select(e => old.Entries.FirstOrDefault(o => o.Id == e.Id) ?? e).ToList() };
          // A new dictionary is built so the updated scope is added without changing the one
          // already referenced by the earlier build-up.
          buildUp = buildUp with { Modes = new Dictionary<string, UnitRateMode>(buildUp.Modes) { [scope] = rebuilt } };
          Render();
        });
      }, false));
  }

  /// <summary>
  /// Any value not listed here is shown in its raw form, in both languages.
  /// </summary>
  private string JoiningLabel(string value) => arabic ? value switch
  {
    "welded" => "لحام المعادن",
    "brazed" => "لحام بالنحاس",
    "soldered" => "لحام بالقصدير",
    "threaded" => "قلاوظ",
    "grooved" => "ربط مخدد",
    "flanged" => "فلنشات",
    "butt fusion" => "لحام تناكبي بالانصهار",
    "electrofusion" => "لحام كهربائي بالانصهار",
    "socket fusion" => "لحام مقبس بالانصهار",
    "solvent weld" => "لصق بالمذيب",
    "compression" => "وصلات ضغط",
    "press fit" => "وصلات كبس",
    "rubber ring" => "حلقة مطاطية",
    "laminated" => "وصلة صفائح راتنجية",
    _ => value } : value;

  /// <summary>
  /// Unmatched values fall back to a review prompt, not to the raw enum name.
  /// </summary>
  private string ResponsibilityLabel(MechanicalCostResponsibility value) => arabic ? value switch
  {
    MechanicalCostResponsibility.IncludedInCurrent => "مشمول في هذا البند الميكانيكي",
    MechanicalCostResponsibility.Other => "بند ميكانيكي آخر",
    MechanicalCostResponsibility.Civil => "مسعر منفصلًا بالأعمال المدنية",
    MechanicalCostResponsibility.Electrical => "مسعر منفصلًا بالأعمال الكهربائية",
    MechanicalCostResponsibility.Architectural => "مسعر منفصلًا بالأعمال المعمارية",
    MechanicalCostResponsibility.Specialist => "مقاولة متخصصة مسعرة منفصلًا",
    MechanicalCostResponsibility.ProvidedByOthers => "توريد أو تنفيذ بواسطة الغير",
    MechanicalCostResponsibility.Excluded => "مستبعد بالعقد",
    _ => "مطلوب مراجعة" } : value switch
  {
    MechanicalCostResponsibility.IncludedInCurrent => "Included in this Mechanical item",
    MechanicalCostResponsibility.Other => "Another Mechanical BOQ item",
    MechanicalCostResponsibility.Civil => "Separately priced Civil package",
    MechanicalCostResponsibility.Electrical => "Separately priced Electrical package",
    MechanicalCostResponsibility.Architectural => "Separately priced Architectural package",
    MechanicalCostResponsibility.Specialist => "Separately priced specialist subcontract",
    MechanicalCostResponsibility.ProvidedByOthers => "Supplied / executed by others",
    MechanicalCostResponsibility.Excluded => "Excluded by contract",
    _ => "Review required" };

}
