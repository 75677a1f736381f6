/*
 * Builds the Arabic and English editor panels for a dynamic rate build-up: a form for one
 * electrical route resource, the mechanical method prompts, and display labels for joining methods
 * and mechanical cost responsibilities. The resource form only creates and fills controls from the
 * current resource; reading and saving them is left to SaveElectricalResource, which runs when the
 * panel's action is taken. The mechanical prompts appear only for templates that carry a
 * mechanical profile ID, and the joining prompt depends on the profile kind.
 */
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
  /// <summary>
  /// Fills each field from the resource passed in and leaves the resource untouched, so returning
  /// without saving drops every edit.
  /// </summary>
  private void OpenElectricalRouteResource(ElectricalLengthEdit edit, ElectricalRouteResource resource, bool exists)
  {
    var panel = OpenPanel(L("Route resource and allocation", "مورد المسار وتوزيعه"));
    // An existing resource keeps its ID because the field is read-only when exists is true; a new
    // resource takes its ID from the user.
    var id = Field(panel, L("Unique physical resource ID", "معرف المورد الفعلي الفريد"), resource.Id); id.IsReadOnly = exists;
    var material = Field(panel, L("Material / size / specification", "المادة والمقاس والمواصفة"), resource.Material);
    var kind = ElectricalChoice(panel, L("Resource kind", "نوع المورد"), resource.Kind, null);
    var circuit = Field(panel, L("Circuit ID (cables and conductors)", "معرف الدائرة للكابلات والموصلات"), resource.CircuitId);
    var role = Field(panel, L("Phase / neutral / PE / switched / control / data role", "دور الفاز أو المحايد أو الأرضي أو التحكم أو البيانات"), resource.Role);
    var cores = Field(panel, L("Cores per cable (descriptive)", "قلوب الكابل (وصفية)"), resource.CoreCount.ToString());
    var runs = Field(panel, L("Parallel cables / individual conductors / containment runs", "الكابلات أو الموصلات أو الحوامل المتوازية"), resource.ParallelCount.ToString());
    // Route IDs are shown as one comma-joined string in stored order, so a resource with routes R1
    // then R2 reads "R1,R2".
    var routes = Field(panel, L("Ordered route IDs, comma-separated; start at circuit origin", "معرفات المسار مرتبة بفاصلة من مصدر الدائرة"), string.Join(",", resource.RouteIds));
    // G29 prints the number without padded decimals, so a stored 1.50 shows as 1.5.
    var slack = Field(panel, L("Actual slack per run, m", "الزيادة الفعلية لكل مسار بالمتر"), resource.SlackM.ToString("G29"));
    var pulling = Field(panel, L("Pulling allowance per run, m", "سماح السحب لكل مسار بالمتر"), resource.PullingAllowanceM.ToString("G29"));
    var waste = Field(panel, L("Procurement waste fraction (0.03 = 3%)", "نسبة هالك الشراء (0.03 = 3٪)"), resource.WasteFraction.ToString("G29"));
    // The checkbox is built and added by hand, whereas Field adds its own control to the panel.
    var measured = new CheckBox { Content = L("Allowances already included in measured route", "السماحات مشمولة بالفعل في المسار المقاس"), IsChecked = resource.AllowancesAlreadyMeasured, Margin = new Thickness(0,10,0,10) };
    panel.Children.Add(measured);
    var count = Field(panel, L("Actual accessory count only", "عدد الملحقات الفعلي فقط"), resource.ActualCount.ToString("G29"));
    var evidence = Field(panel, L("Allowance / count evidence and basis", "دليل وأساس السماحات أو العدد"), resource.AllowanceReference);
    // Shares use the invariant culture so the decimal point stays a dot and cannot clash with the
    // commas between pairs; shares 0.6 and 0.4 for G1 and G2 read "G1=0.6,G2=0.4".
    var allocations = Field(panel, L("Group shares: G1=0.6,G2=0.4 (must total 1)", "حصص المجموعات: G1=0.6,G2=0.4 ومجموعها 1"), string.Join(",", resource.Allocations.Select(a => $"{a.GroupId}={a.Share.ToString(CultureInfo.InvariantCulture)}")));
    var supply = ElectricalChoice(panel, L("Supply responsibility", "مسؤولية التوريد"), resource.Supply.Responsibility, ElectricalResponsibilityLabel);
    var supplyRef = Field(panel, L("Supply contract / other BOQ reference", "مرجع عقد التوريد أو البند الآخر"), resource.Supply.Reference);
    var install = ElectricalChoice(panel, L("Installation responsibility", "مسؤولية التركيب"), resource.Installation.Responsibility, ElectricalResponsibilityLabel);
    var installRef = Field(panel, L("Installation contract / other BOQ reference", "مرجع عقد التركيب أو البند الآخر"), resource.Installation.Reference);
    // The empty text block is handed to the save call below as the place to show messages.
    var error = Text("", 12); panel.Children.Add(error);
    // Every control is passed to the save call, which gets the edited values from them only when
    // this action runs.
    PanelActions(panel, L("Save resource and return", "حفظ المورد والعودة"), () =>
      SaveElectricalResource(edit, resource, exists, id, material, kind, circuit, role, cores, runs, routes, slack, pulling, waste, count, measured, evidence, allocations, supply, supplyRef, install, installRef, error));
  }

  private void AddMechanicalMethod(Panel panel)
  {
    // Returns when there is no template or when its mechanical profile ID has length zero; in both
    // cases the pattern "not > 0" matches.
    if (template?.MechanicalProfileId.Length is not > 0) return;
    // The profile is looked up by the template ID and may be null.
    var profile = MechanicalCostCatalog.Profile(template.TemplateId);
    panel.Children.Add(Text(L("Mechanical method and scope require project confirmation", "تحتاج طريقة التنفيذ والنطاق الميكانيكي إلى تأكيد المشروع"), 12));
    panel.Children.Add(Button(L("Project environment and constraints", "بيئة المشروع وقيود التنفيذ"), ShowEnvironmentPanel, false));
    // The joining button is added only for these four profile IDs; a null profile matches none of
    // them.
    if (profile?.Id is "pipe" or "fitting" or "sterile-utility" or "tie-in")
      panel.Children.Add(Button(L("Select joining method", "تحديد طريقة الربط"), ShowJoiningPanel, false));
  }

  /// <summary>
  /// English returns the value unchanged; in Arabic, a value missing from the table also falls back
  /// to the raw text.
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
  /// The default arm gives any value not listed a review-required label in both languages.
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
