/*
 * Drives a discipline's move and export buttons, models one editable cost-component row of a BOQ
 * item, and turns an assembly outline into draft components. DisciplineActions keeps the buttons'
 * labels and enabled state in step with the owner's language, discipline, selection and busy
 * flags. Its RunAsync allows one action at a time and passes any failure to the view model.
 * ComplexComponentRow either mirrors a saved EngineeringCostComponent or reads one decimal
 * property of the BoqItem. It checks each edit and raises change events, so the derived Amount
 * redraws after every edit.
 */
using System.Collections.Concurrent; using System.Collections.ObjectModel; using System.ComponentModel; using System.Reflection; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Documents; using System.Windows.Threading; using Microsoft.Win32; using RenriRio.Core.Domain; using RenriRio.Core.UseCases;
namespace RenriRio.Wpf;
public sealed partial class ComplexBreakdownWorkspaceControl : UserControl {
 private sealed class DisciplineActions {
 public System.Windows.Controls.Button move;public RenriRio.Wpf.ComplexBreakdownWorkspaceControl owner;public System.Windows.Controls.Button export;public bool processing;
 /// <summary>
 /// The move button names the other discipline: Mechanical offers Electrical, and every other
 /// discipline offers Mechanical. Each automation name is copied from the new content, so this must
 /// run again after each language change to keep screen-reader names matching the labels.
 /// </summary>
 internal void ApplyLabels(){move.Content=owner._discipline==MepDiscipline.Mechanical?owner.L("Move to Elec. Breakdown","نقل للكهرباء"):owner.L("Move to Mech. Breakdown","نقل للميكانيكا");export.Content=owner.L("Export Breakdown","تصدير تحليل الأسعار");
  move.ToolTip=owner.L("Move checked BOQ rows (or selected cells when none are checked). One-step Undo; original BOQs unchanged.","نقل البنود المؤشر عليها، أو الخلايا المحددة إذا لم توجد بنود مؤشرة. تراجع بخطوة واحدة دون تعديل الأصل.");
  export.ToolTip=owner.L("Export eligible items in this discipline only. Collapse does not exclude items.","تصدير البنود المشمولة في هذا التخصص فقط. الطي لا يستبعد البنود.");
 AutomationProperties.SetName(move,move.Content.ToString());AutomationProperties.SetName(export,export.Content.ToString());}
 /// <summary>
 /// Export needs only an idle state, while move also needs a non-empty transfer selection, so any
 /// change in selection or checks can enable or disable it.
 /// </summary>
 internal void UpdateEnabled(){bool a=!processing&&!owner._vm.IsBusy&&!owner._vm.IsBreakdownEditBusy;move.IsEnabled=a&&owner.TransferSelection().Count>0;export.IsEnabled=a;}
 internal async Task RunAsync(string operation,Func<Task> action){
 // The processing flag drops a second click while an action is still awaited, and calling
 // UpdateEnabled before the await greys out both buttons.
 if(processing)return;processing=true;UpdateEnabled();
 // The finally block resets the flag even after a reported failure, so the buttons come back.
 try{await action();}catch(Exception exception){owner._vm.ReportBreakdownActionFailure(operation,exception);}finally{processing=false;UpdateEnabled();}}
 /// <summary>
 /// Pending worksheet edits are committed first, so a half-typed cell never goes into a transfer.
 /// If the commit fails, the user is asked to finish the edit and nothing moves.
 /// </summary>
 internal async void OnMoveClick(object? a,RoutedEventArgs b)=>await RunAsync("DISCIPLINE_TRANSFER",MoveAsync);internal async Task MoveAsync(){if(!await owner.CommitWorksheetEditsAsync()){owner._vm.ReportBreakdownInputIssue(owner.L("Finish or cancel the current cell edit before moving items.","أكمل تعديل الخلية الحالية أو ألغِه قبل نقل البنود."));return;}await owner._vm.TransferBreakdownItemsAsync(owner._discipline,owner.TransferSelection());}
 /// <summary>
 /// The cell edit and then the row edit must both commit, or the export is skipped without a
 /// message.
 /// </summary>
 internal async void OnExportClick(object? a,RoutedEventArgs b)=>await RunAsync("DISCIPLINE_EXPORT",async()=>{if(!owner._boq.CommitEdit(DataGridEditingUnit.Cell,true)||!owner._boq.CommitEdit(DataGridEditingUnit.Row,true))return;await owner._vm.ExportDisciplineBreakdownAsync(owner._discipline);});
 internal void OnSelectedCellsChanged(object? a,System.Windows.Controls.SelectedCellsChangedEventArgs b)=>UpdateEnabled();internal void OnCheckChanged(object? a,RoutedEventArgs b)=>UpdateEnabled();internal void OnViewModelPropertyChanged(object? a,PropertyChangedEventArgs b)=>UpdateEnabled();internal void OnItemPropertyChanged(object? a,PropertyChangedEventArgs b)=>UpdateEnabled();}}
public sealed class ComplexComponentRow : INotifyPropertyChanged {readonly BoqItem _item;readonly bool _arabic;string _name="",_unit="";decimal _quantity,_rate;
 public ComplexComponentRow(BoqItem item,EngineeringCostComponent component,bool arabic){_item=item;_arabic=arabic;Component=component;Restore();}
 /// <summary>
 /// Base-property rows start with quantity 1 and the item's own unit, and they have no Component.
 /// </summary>
 public ComplexComponentRow(BoqItem item,string name,string property,decimal rate,bool arabic){_item=item;_arabic=arabic;BaseProperty=property;_name=name;_unit=item.Unit;_quantity=1m;_rate=rate;}
 public event PropertyChangedEventHandler? PropertyChanged;
 public EngineeringCostComponent? Component {get;private set;}
 public string Number {get;set;}=""; public string BaseProperty {get;}
 /// <summary>
 /// A base property name outside the four listed falls through to civil works.
 /// </summary>
 public string Category=>Component?.Kind.ToString()??BaseProperty switch{"MaterialSupplyRate"=>_arabic?"المواد":"Material","Accessories"=>_arabic?"الملحقات":"Accessories","InstallationLabour"=>_arabic?"العمالة":"Labour","PlantAndEquipment"=>_arabic?"المعدات":"Equipment",_=>_arabic?"أعمال مدنية":"Civil works"};
 /// <summary>
 /// Invalid input throws ArgumentException and leaves the stored value unchanged.
 /// </summary>
 public string Name {get=>_name;set{if(string.IsNullOrWhiteSpace(value)||value.Length>16000)throw new ArgumentException("Enter a component name.");_name=value;Changed(nameof(Name));}} public string Unit {get=>_unit;set{if(string.IsNullOrWhiteSpace(value))throw new ArgumentException("Enter the physical unit.");_unit=value;Changed(nameof(Unit));}}
 public decimal Quantity {get=>_quantity;set{if(value<0)throw new ArgumentException("Quantity cannot be negative.");_quantity=value;Changed(nameof(Quantity));NotifyAmount();}} public decimal Rate {get=>_rate;set{if(value<0)throw new ArgumentException("Rate cannot be negative.");_rate=value;Changed(nameof(Rate));NotifyAmount();}}
 public string Basis=>BaseProperty is not null||Component?.UsesBoqQuantity==true?(_arabic?"لكل وحدة":"Per unit"):Component?.UsesAnalysisQuantity==true?(_arabic?"التحليل":"Analysis"):(_arabic?"إجمالي":"Whole item");
 /// <summary>
 /// A base-property row shows its rate unchanged. Component rows show a dash unless they are
 /// IncludedInBoq or Provisional.
 /// </summary>
 public string Amount{get{if(BaseProperty!=null)return Rate.ToString("N2");if(Component is not {Participation:EngineeringCostParticipation.IncludedInBoq or EngineeringCostParticipation.Provisional} c)return "—";
  decimal? quantity=c.UsesBoqQuantity?_item.Quantity*Quantity:c.UsesAnalysisQuantity?_item.EngineeringAnalysis?.FinalAppliedValue:Quantity;
  // For example, with item quantity 10, a BOQ-quantity component with row Quantity 2, factor 1 and
  // rate 5 gives 20 × 1 × 5 / 10 = 10.00 per item unit. A zero item quantity or a missing analysis
  // value gives a dash.
  return _item.Quantity>0&&quantity is {} value?(value*c.QuantityFactor*Rate/_item.Quantity).ToString("N2"):"—";}}
 /// <summary>
 /// Only Component and Amount change here; the edited name, unit, quantity and rate are kept.
 /// </summary>
 public void Accept(EngineeringCostComponent component){Component=component;NotifyAmount();}
 /// <summary>
 /// Discards edits by reloading saved values; an analysis-based quantity falls back to 0 without an
 /// analysis. A base-property rate is read by reflection, so the property must exist and hold a
 /// decimal. Changed("") tells bindings that every property changed.
 /// </summary>
 public void Restore(){if(Component is{} saved){_name=saved.Name;_unit=saved.Unit;_quantity=saved.UsesAnalysisQuantity?(_item.EngineeringAnalysis?.FinalAppliedValue??0):saved.FixedQuantity;_rate=saved.UnitRate;}
 else if(BaseProperty!=null)_rate=(decimal)typeof(BoqItem).GetProperty(BaseProperty)!.GetValue(_item)!;Changed("");}
 public void NotifyAmount()=>Changed(nameof(Amount));private void Changed(string property)=>PropertyChanged?.Invoke(this,new(property));}
/// <summary>
/// Draft builds new components on each enumeration, stamping the current OS user name as Engineer.
/// </summary>
sealed record ComplexAssemblyOutline(MepDiscipline Discipline,string En,string Ar,IReadOnlyList<(string Name,EngineeringCostKind Kind,string Unit)>Components)
{
 /// <summary>The outline's lines as draft components (not in the cost until confirmed).</summary>
 public IEnumerable<EngineeringCostComponent> Draft=>Components.Select(c=>new EngineeringCostComponent{Name=c.Name,Kind=c.Kind,Unit=c.Unit,Participation=EngineeringCostParticipation.Draft,Engineer=Environment.UserName});
}
