/*
 * Holds the worksheet control's fields and drives its combine, delete and save workflows. Each
 * workflow first calls CommitWorksheetEditsAsync, which waits for any tracked paste and the
 * pending unit edit, commits the DataGrid's cell and row edits, then waits for bindings to settle
 * before acting on the selection. Combining goes three ways. If every selected item already shares
 * one combined pricing group, the request is passed on directly. If the selection has one family
 * and one price and no filter or hidden source applies, it combines onto the lowest item number.
 * Otherwise a modal dialog picks the target and an optional replacement rate, then checks the
 * selection is unchanged before combining.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using RenriRio.Wpf.Controls;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using RenriRio.Core.UseCases;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

/// <summary>Dedicated detailed spreadsheet and one-item calculation workspace.</summary>
public sealed partial class ComplexBreakdownWorkspaceControl : UserControl
{
 /// <summary>
 /// The discipline picks which state item list, search text and filters the combine checks read;
 /// anything other than Mechanical reads the Electrical ones.
 /// </summary>
 private readonly MainViewModel _vm; private readonly MepDiscipline _discipline;
 private readonly DataGrid _boq;
 private readonly Grid _layout=new(),_detail=new();private readonly Border _boqSurface,_detailSurface,_railSurface;
 private readonly StackPanel _metadata=new(),_rail=new(),_scope=new(),_railActions=new();private readonly Border _editSurface=new();
 private readonly TextBlock _message=new(),_componentHeading=new();private readonly DataGrid _components=new();
 private readonly ObservableCollection <ComplexComponentRow>_rows=new ();private readonly List<(TextBox Box,Func<string> Original)>_editors=[];private readonly List<Action>_localizeControls=[];
 /// <summary>
 /// Ids of this discipline's items that were chosen through a combine folder and really ended up
 /// flagged for RFQ.
 /// </summary>
 private readonly Dictionary<Guid,UIElement>_draftEditors=[];private readonly HashSet<Guid>selectedFolderMembers=[];
 /// <summary>
 /// Empty family keys chosen for deletion, compared ordinally; deletion empties the set once it is
 /// handed over.
 /// </summary>
 private readonly HashSet<string>selectedEmptyFamilies=new(StringComparer.Ordinal);
 private IReadOnlyList<TenderFamilyGroup>_families=[];private BoqItem? _item;private bool _arabic,_queued,_applying,_showDrafts,_detailFull,_familyRefreshQueued,_hasConfigured;
 /// <summary>
 /// Latest row-to-model unit commit; the commit sequence awaits it once and then swaps in a
 /// completed true task so the next commit does not wait on it again.
 /// </summary>
 private Task<bool>? pendingUnitEdit;
 private EngineeringPriceAnalysis?_renderedAnalysis;
 /// <summary>
 /// Set by TrackPaste; only the most recent paste is kept and awaited.
 /// </summary>
 private Task? pendingPaste;
 private Action? _refreshMetadata,_refreshEngineeringActions;
 private Guid[] _displayOrder=[];
 private string[] _displayGroups=[];
 private object? _renderedScope,_scopeAnalysis;private BoqItem? _scopeItem;private bool _scopeArabic;
 /// <summary>
 /// Copied inputs are static, so every instance of this control shares them.
 /// </summary>
 private static CopiedSelection? _copiedInputs;private const string FormulaClipboardFormat="RenriRio.Breakdown.FormulaSelection.v1";private TextBox? _activeFormulaEditor,_referenceEditor;private bool _referenceDragging;private int _referenceStart,_referenceLength;private (BoqItem Item,DataGridTextColumn Column)?_referenceOrigin;private readonly List<DataGridCell>_formulaReferenceCells=[];private readonly Dictionary<DataGridColumn,Style>_numericCellStyles=[];
 private const string OrderFormat="RenriRio.BreakdownPresentation";private OrderSource?orderSource;private OrderTarget?orderTarget;private OrderAdorner?orderAdorner;private AdornerLayer?orderLayer;private DispatcherTimer? orderScroll;private double orderScrollDirection;private string? orderHoverFamily;private DateTime orderHoverSince;private readonly Dictionary<Guid,string>orderFamilies=[];
 private QsAnalysisEditor?qsEditor;
 private Window?uniteRateWindow;
 private QsWorksheetStore?qsStore;private QsWorksheetView?qsView;private CancellationTokenSource?qsIndexCancellation;
 /// <summary>
 /// A semaphore of count one lets a single holder at a time into the guarded indexing work.
 /// </summary>
 private readonly SemaphoreSlim qsIndexGate=new(1,1);private readonly HashSet<string>qsCollapsed=new(StringComparer.Ordinal);
 private readonly Dictionary<string,TenderFamilyGroup>qsFamilies=new(StringComparer.Ordinal);private readonly Dictionary<Guid,string>qsOrganizationEvidence=new();
 private readonly Dictionary<string,QsPackageState>qsPackages=new();private readonly HashSet<string>collapsedMainPackages=new();
 private Guid hierarchyProject;private bool qsRebuildQueued,qsFilterQueued,qsRebuildAfterEdit,qsUpdateQueued;
 private readonly Dictionary<Guid,BoqItem>qsPendingUpdates=new();
 private IReadOnlyList<TenderFamilyGroup>?qsAutomaticFamilies;
 private ProjectState? qsAutomaticProject;
 private string? qsAutomaticProfileKey;
 private bool qsPresentationOnlyRebuild;
 private readonly HashSet<TextBox>_railEditors=new(ReferenceEqualityComparer.Instance);
 private Action?_refreshRateMode;
 private readonly Dictionary<string,FrameworkElement>_ribbonControls=new(StringComparer.Ordinal);
 private TextBlock _selectionCount = new();private Button?_deleteSelectedButton,_combineSelectedButton,_undoBreakdownButton;
 private IReadOnlyList<BoqItem>? qsLogicalSelection;
 private CheckboxRangeSelection checkboxSelection =null!;
 private SourceFolderVisibilityPopup?sourceFolderPopup;
 private string?sourceFolderPopupKey;
 private readonly ComboBox sourceSelector=new();private readonly DockPanel sourceHeader=new();private readonly TextBlock sourceSummary=new();private Button?hiddenSourceButton;
 private bool refreshingSources,sourceViewInitialized;
 private string?selectedSourcePartition;private readonly Dictionary<DataGridTextColumn,(BindingBase? Binding,bool ReadOnly)>sourceColumnBindings=new();
 private readonly TextBox _formulaText=new();private readonly TextBlock _cellAddress=new(),_cellSummary=new();
 private bool _formulaDirty,_formulaSync;private BoqItem? _formulaItem;private DataGridTextColumn? _formulaColumn;
 private Button?_formulaConfirm,_formulaCancel;
 private readonly Dictionary<DataGridTextColumn,string>_worksheetFormats=[];
 private readonly Canvas _bands=new();private Border?_bandClip;private TextBlock?_worksheetCount;
 private readonly List<(DataGridColumn Column,int Group)>_worksheetColumns=[];private readonly Dictionary<DataGridColumn,double>_worksheetFitWidths=[];
 private readonly List<(Border Element,int Group)>_costBands=[];private bool _bandsQueued;private ScrollViewer?_worksheetScroll;
 private ModernWorkspacePopup? _analysisPopup;
 private bool _openingAnalysis;
 private ScrollViewer? _analysisScroller;
 private readonly StackPanel _directSummary=new(),_indirectSummary=new();
 /// <summary>
 /// Sets the RFQ flag on this discipline's members, then records an id only if selecting was asked
 /// for and the item is actually flagged afterwards. Every other member is removed, so an item the
 /// RFQ update left unflagged is never tracked.
 /// </summary>
 private async Task SelectCombineFolderAsync(IEnumerable<BoqItem> members,bool selected){var rows=members.Where(i=>i.Discipline==_discipline).ToArray();await SetWorksheetRfqAsync(rows,selected);foreach(var item in rows)if(selected&&item.SelectedForRfq)selectedFolderMembers.Add(item.Id);else selectedFolderMembers.Remove(item.Id);}
 private async Task ConfirmDirectedCombineAsync()
 {
  var selectedItems=SelectedWorksheetItems.ToArray();
  // A group id is taken only when all selected items share the same one; if all are null the
  // result is null and the selection goes on to validation.
  var selectedGroup=selectedItems.Length>0&&selectedItems.All(item=>item.CombinedPricingGroupId==selectedItems[0].CombinedPricingGroupId)?selectedItems[0].CombinedPricingGroupId:null;
  if(selectedGroup is not null){await Run(()=>_vm.TogglePricingCombinationAsync(_discipline,selectedItems));return;}
  // A valid same-package, same-part selection must not be rejected here; it falls through to
  // the unified rule below.
  try{PricingCombinationCompatibility.Validate(selectedItems,true);}
  catch(PricingCombinationException exception){_vm.ReportBreakdownValidation(L(exception.Message,exception.Arabic));return;}
  // Families are built from the canonical organization of this discipline's items so each selected
  // item can be mapped to its family title.
  var source=_discipline==MepDiscipline.Mechanical?_vm.State.MechanicalItems:_vm.State.ElectricalItems;
  var families=BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(
   _vm.State,_discipline,source,false),_vm.State);
  var familyByItem=families.SelectMany(f=>f.Items.Select(i=>(i.Id,f))).ToDictionary(p=>p.Id,p=>p.f);
  // A destination decision is needed when the selected items carry more than one distinct pricing
  // value; for example, one item at 10 and one at 12 give two values, which is true.
  var destinationDecisionRequired=selectedItems.Select(PricingCombinationCompatibility.Pricing).Distinct().Count()>1;
  var criteria=_vm.CurrentBreakdownFilters(_discipline);
  // The scope counts as unfiltered only when no source partition is chosen, no source is hidden,
  // no QS group is collapsed, the search text is empty, every breakdown filter list is empty,
  // there is no work-stage filter and the pricing filter is "All".
  var unfilteredScope=selectedSourcePartition is null
   &&SourcePartitionRegistry.HiddenIds(_vm.State).Count==0&&qsCollapsed.Count==0
   &&(_discipline==MepDiscipline.Mechanical?_vm.MechanicalSearchText:_vm.ElectricalSearchText).Length==0
   &&criteria.System.Length+criteria.Location.Length+criteria.BuildingType.Length+criteria.Unit.Length+criteria.RfqStatus.Length==0
   &&(_discipline==MepDiscipline.Mechanical?_vm.MechanicalWorkStageFilter:_vm.ElectricalWorkStageFilter)is null
   &&_vm.TenderPricingFilter(_discipline)=="All";
  // The direct path targets the item whose number sorts first ordinally, so "10" is chosen before
  // "9".
  if(!destinationDecisionRequired&&unfilteredScope&&selectedItems.Select(i=>familyByItem[i.Id].Title).Distinct().Count()==1)
  {
   // Complete, unfiltered selection: combine directly to the selected part.
   await Run(()=>_vm.TogglePricingCombinationAsync(_discipline,selectedItems,selectedItems.OrderBy(i=>i.ItemNumber,StringComparer.Ordinal).First().Id));
   return;
  }
  // Snapshot of each item's pricing fingerprint and quantity, compared again after the dialog
  // closes.
  var fingerprints=selectedItems.ToDictionary(i=>i.Id,i=>(PricingCombinationCompatibility.Fingerprint(i),i.Quantity));
  var panel=new StackPanel{Margin=new Thickness(22)};
  void AddText(string text)=>panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
  // The dialog takes the control's flow direction, so Arabic text lays out right to left, and its
  // height is capped to fit the work area.
  var window=new Window
  {
   Owner=Window.GetWindow(this),
   Title=destinationDecisionRequired?L("Resolve Pricing Difference","تحديد السعر ووجهة الدمج"):L("Confirm Combine Destination","تأكيد وجهة الدمج"),
   Content=panel,Width=620,SizeToContent=SizeToContent.Height,
   MaxHeight=SystemParameters.WorkArea.Height-40,WindowStartupLocation=WindowStartupLocation.CenterOwner,
   FlowDirection=FlowDirection,ResizeMode=ResizeMode.NoResize
  };
  // G29 prints the summed decimal quantity without forced trailing zeros; the unit shown is taken
  // from the first selected item.
  AddText(L(
    $"{selectedItems.Length} selected items (including hidden selections) · Quantity {selectedItems.Sum(i=>i.Quantity):G29} {selectedItems[0].Unit}",
    $"{selectedItems.Length} بند محدد (يشمل المحدد المخفي) · الكمية {selectedItems.Sum(i=>i.Quantity):G29} {selectedItems[0].Unit}"));
  AddText(L("Choose the target item: its family, rate and applicable analysis will own the combined result. All original records remain in history.","اختر البند الهدف: عائلته وسعره وتحليله المناسب هي أساس النتيجة. تحفظ جميع السجلات الأصلية في التاريخ."));
  var target=new ComboBox{Margin=new Thickness(0,0,0,12),MinHeight=34};
  foreach(var item in selectedItems)target.Items.Add(new ComboBoxItem{Tag=item,
   Content=$"{item.ItemNumber} · {familyByItem[item.Id].Title} · {item.FinalUnitRate:N2} {_vm.State.PricingCurrency}"});
  // Preselecting the first target lets Refresh always cast SelectedItem to an item.
  target.SelectedIndex=0;
  panel.Children.Add(target);
  var custom=new CheckBox{Content=L("Use an explicitly approved replacement unit rate","استخدام سعر وحدة بديل معتمد صراحة"),Margin=new Thickness(0,0,0,8)};
  // The replacement-rate checkbox and box appear only when prices differ; the box stays disabled
  // until the checkbox is ticked.
  var rate=new TextBox{MinHeight=32,IsEnabled=false};if(destinationDecisionRequired)panel.Children.Add(custom);
  if(destinationDecisionRequired)panel.Children.Add(rate);
  var total=new TextBlock{Margin=new Thickness(0,12,0,12),TextWrapping=TextWrapping.Wrap};panel.Children.Add(total);
  var confirm=new Button{Content=L("Confirm Combine","تأكيد الدمج"),MinHeight=36};decimal? replacement=null;
  // Shows quantity × rate using the replacement if there is one, else the target's final rate. For
  // example, quantities 3 and 2 at 12.5 show "5 m × 12.50 = 62.50". Confirm is disabled only while
  // the checkbox is ticked without a valid replacement.
  void Refresh()
  {
   var quantity=selectedItems.Sum(i=>i.Quantity);
   var unitRate=replacement??((BoqItem)((ComboBoxItem)target.SelectedItem).Tag).FinalUnitRate;
   total.Text=$"{quantity:G29} {selectedItems[0].Unit} × {unitRate:N2} = {quantity*unitRate:N2} {_vm.State.PricingCurrency}";
   confirm.IsEnabled=custom.IsChecked!=true||replacement.HasValue;
  }
  custom.Checked+=(_,_)=>{replacement=null;rate.IsEnabled=true;Refresh();};
  custom.Unchecked+=(_,_)=>{replacement=null;rate.IsEnabled=false;rate.Text="";Refresh();};
  // Trims the text and strips spaces and commas, then parses with the invariant culture;
  // "1,250.50" gives 1250.50, while negative or unparsable text clears the replacement.
  rate.TextChanged+=(_,_)=>{replacement=decimal.TryParse(rate.Text.Trim().Replace(" ","").Replace(",",""),NumberStyles.Number,CultureInfo.InvariantCulture,out var exact)&&exact>=0m?exact:null;Refresh();};
  // Changing the target clears any replacement rate, so a rate typed for one target never carries
  // over to another.
  target.SelectionChanged+=(_,_)=>{custom.IsChecked=false;replacement=null;rate.Text="";Refresh();};
  var builder=new Button{Content=L("Open Unit Rate Builder for target","فتح محلل السعر للبند الهدف"),MinHeight=34,
   Margin=new Thickness(0,0,0,10)};
  builder.SetResourceReference(StyleProperty,"ModalSecondaryButton");
  if(destinationDecisionRequired)panel.Children.Add(builder);
  // Closing without setting DialogResult makes ShowDialog return a non-true result, so this
  // combine attempt ends and the target opens in the Unit Rate Builder instead.
  builder.Click+=(_,_)=>
  {
   if(target.SelectedItem is not ComboBoxItem{Tag:BoqItem child})return;
   // The dialog closes and the target's Unit Rate Builder opens; Combine is chosen again afterwards.
   window.Close();
   Configure(child,_arabic);
   OpenQsAnalysis();
  };
  panel.Children.Add(confirm);confirm.Click+=(_,_)=>{window.DialogResult=true;window.Close();};
  // IsCancel lets Escape close the dialog with no result.
  var cancel=new Button{Content=L("Cancel","إلغاء"),IsCancel=true,MinHeight=32,Margin=new Thickness(0,8,0,0)};
  cancel.SetResourceReference(StyleProperty,"ModalSecondaryButton");
  // Refresh runs once before showing so the total and the Confirm state match the preselected
  // target.
  confirm.SetResourceReference(StyleProperty,"ModalPrimaryButton");panel.Children.Add(cancel);Refresh();
  if(window.ShowDialog()!=true)return;
  var current=SelectedWorksheetItems.ToArray();
  // Aborts if the count changed, an item is new, or any item's fingerprint or quantity differs
  // from the snapshot taken before the dialog.
  if(current.Length!=selectedItems.Length||current.Any(item=>!fingerprints.TryGetValue(item.Id,out var before)||
   before!=(PricingCombinationCompatibility.Fingerprint(item),item.Quantity)))
  {_vm.ReportBreakdownValidation(L("Selection or pricing changed; review Combine again.","تغير التحديد أو السعر؛ راجع الدمج مجددًا."));return;}
  // The current selection is combined, and the replacement rate is passed only when the checkbox
  // is still ticked and holds a valid value.
  await Run(()=>_vm.TogglePricingCombinationAsync(_discipline,current,((BoqItem)((ComboBoxItem)target.SelectedItem).Tag).Id,
   custom.IsChecked==true&&replacement.HasValue?replacement:null));}
 internal void TrackPaste(Task operation)=>pendingPaste=operation;
 private async Task<bool> CommitWorksheetEditsAsync()
 {
  // Permit a paste handler invoked from a DataGrid-cell editor to reach
  // its parent-row transaction before either edit commit blocks on the task.
  if(pendingPaste is not null)await pendingPaste;
  // The row commit runs only if the cell commit succeeds; either failing stops the sequence.
  if(!_boq.CommitEdit(DataGridEditingUnit.Cell,true)||!_boq.CommitEdit(DataGridEditingUnit.Row,true))return false;
  // Await the child row view-to-model commit itself.
  var operation=pendingUnitEdit;pendingUnitEdit=Task.FromResult(true);if(!await operation)return false;
  // Let the WPF binding source queue deliver the final row values before
  // the caller snapshots them.
  await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.DataBind);return true;
 }
 /// <summary>
 /// Unit text is applied as a trimmed Quantity override. Any exception is reported as a validation
 /// message and turned into false instead of being rethrown.
 /// </summary>
 internal async Task<bool> ApplyUnitInputAsync(BoqItem item,string value)
 {try{await _vm.ApplyEngineeringOverrideAsync(item,EngineeringOverrideField.Quantity,value.Trim(),"Engineer edited the Breakdown unit",false);return true;}
  catch(Exception exception){_vm.ReportBreakdownValidation(exception.Message);return false;}}
 internal async Task DeleteWorksheetSelectionAsync()
 {
  // Deleting a row also discards the row's pending Size, Quantity and lump
  // measurement inputs. Commit every edited row first; cancellation aborts.
  if(!await CommitWorksheetEditsAsync())return;
  SyncWorksheetSelection();
  await Run(async()=>
  {
   // Selected empty families go first; a copy of the set is passed before it is cleared.
   if(selectedEmptyFamilies.Count>0)
   {
    _vm.DeleteEmptyBreakdownFamilies(_discipline,selectedEmptyFamilies.ToHashSet());
    selectedEmptyFamilies.Clear();
   }
   // Item deletion runs only when worksheet items are still selected, and the selection is
   // re-synced afterward.
   if(SelectedWorksheetItems.Count>0)await _vm.DeleteSelectedBreakdownItemsAsync(_discipline);
   SyncWorksheetSelection();
  });
 }
 private async Task CombineWorksheetSelectionAsync()
 {
  // Preserve typed range/lump inputs as in the single-item workflow. Do not
  // remove any item from the visible selection before current values persist.
  if(!await CommitWorksheetEditsAsync())return;
  // The selection is re-read after commits so the combine works on persisted values.
  SyncWorksheetSelection();
  await ConfirmDirectedCombineAsync();
 }
 /// <summary>
 /// Saving uses the same commit sequence, so a false result means edits were not committed.
 /// </summary>
 internal async Task<bool> CommitForSaveAsync()=>await CommitWorksheetEditsAsync();
}
