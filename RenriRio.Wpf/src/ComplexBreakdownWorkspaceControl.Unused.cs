using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf;

// Kept out of the build. Moved here from .ManualInsert, .ManualInsertSession and .ComponentRows:
// - StageManualInsertAsync of another version (a ManualInsertModal picker with a licence runtime
//   this program does not have, returning a draft shape ManualInsertDraft does not have); the
//   workspace builds the staged-row version (ManualInsertSession), which ManualItemWorkspaceDialog fits.
// - fq: the source tree's open/double-click closure; OpenItemLocation (.ManualInsert) holds the same behaviour.
// - ii: a work-stage selector closure with no fields and no creator.
// - From .UnifiedEdit: the component form of another version whose controls are fields (_system,
//   _description, _quantity, _basis, _reason, _group, _sourceTree, ...) that exist nowhere; nothing
//   calls its handlers. The built form is OpenComponentForm in .ComponentForm (local controls).
// - From .ComponentForm: OpenItemFields, called by nothing; it calls ScopeAssumptions and
//   MainViewModel.EngineerUpdateBoqItemAsync, which exist nowhere.
// - From .xaml.cs: AddReferenceEvidenceReview (called by nothing; its Wrapped helper exists
//   nowhere) and BuildAssumptions (called by nothing; J, ApplyInputAsync, WithoutCurrency, WhyAsync,
//   EditInputsAsync, AddInputAsync and BoqItem.EngineeringInputs/EngineeringInputSource exist nowhere).
// - From .FormulaBar BuildFormulaBar: the formula-autocomplete version of its grid wiring (FormulaAutocomplete,
//   IsEditing, MoveEditableCell, BeginFormulaSelectionFromGrid, BreakdownSpreadsheet.PrepareForEditing,
//   QsLineViewportProvider and MainViewModel.BeginSpreadsheetCellEdit/DeleteCurrentItem exist nowhere);
//   the bar is wired to the .WorksheetHandlers handlers (SyncFormulaIfClean, Spreadsheet_KeyDown, ...) and AttachFormulaEditor.
// - From .Combine ConfirmDirectedCombineAsync: the cross-package review branch (BoqItem.CrossPackageCombineSuggestion
//   and MainViewModel.ReviewCrossPackageCombineAsync exist nowhere); differing pricing goes to the
//   destination dialog there, which combines through TogglePricingCombinationAsync.
// - From .Combine ConfirmDirectedCombineAsync: the Unit Rate Builder button's handler of another version
//   (MainViewModel.OpenUnitRateBuilderAsync and BreakdownPackagePresentation exist nowhere); the built
//   handler closes the dialog and opens the target's analysis (Configure, OpenQsAnalysis).
// - From .ComponentForm OpenComponentForm: the confirm of another version (EngineeringCostComponent's positional
//   constructor and MainViewModel.ConfirmScopeComponentAsync exist nowhere); the built confirm sends
//   ConfirmTenderScopePriceAsync or ApplyEngineeringAnalysisAsync.
// - From .ManualInsert: another version's field block (the fields stand in .Combine with other nullability and
//   qualification) and from .Events its CopiedInput (Property, Input); .NestedTypes declares CopiedInput as its
//   callers build it (Literal, Formula).
public sealed partial class ComplexBreakdownWorkspaceControl
{
    /// <summary>
    /// Shows the source picker and returns a draft, or null when nothing should be staged. When the
    /// picker returns no items, the checks run in this order: no project, then expired licence,
    /// then a prompt to select items.
    /// </summary>
    public async Task<ManualInsertDraft?> StageManualInsertAsync(RenriRio.Core.UseCases.ManualSourceIndex index)
    {
        // ALL tender packages are exposed to the picker — unfiltered. The old
        // "hide ParkingHVAC/OtherMEP unless an item there resolves to a Dalvitec
        // category" filter only tested SourceSystem and ItemNumber, so it
        // hid whole packages (e.g. the bundled "BOQ3" Water Fire A+ package)
        // whose sheets were destroyed by pre-extraction XLSX compaction — the
        // discipline never appeared in the family picker at all. The picker
        // preserves each source's own columns, so there is no destructive
        // scope decision here to guard and nothing to hide. Destructive
        // action safety lives in the required family selection and the
        // mandatory "Compare all options" preview before anything is staged.
        var isArabic = _vm.CurrentState.IsArabic;
        var localize = (string english, string arabic) => isArabic ? arabic : english;
        var buildTitle = localize("Build total scope", "بناء الإجمالي الكلي");
        var buildMessage = localize("No source schedule is currently loaded. Open or import a BOQ source package first, then add one or more extra line items from those sources.", "لا يوجد جدول مصدر محمّل حاليًا. افتح حزمة مصدر BOQ أو استوردها أولًا، ثم أضف بند أو أكثر من تلك المصادر.");
        var clarifyTitle = localize("Clarify selection", "توضيح الاختيار");
        var addMessage = localize("Select one or more extra items from source documents first.", "حدّد بندًا واحدًا أو أكثر من المستندات المصدرية أولًا.");
        var preserveTitle = localize("Preserve discipline", "الحفاظ على الاختصاص");
        var preserveMessage = localize("These rows have no explicit HVAC, Fire Fighting or Extra Works family. Their original package totals are preserved; transparent attribution families are available for reconciliation.", "هذه الصفوف لا تحتوي عائلة HVAC أو Fire Fighting أو Extra Works صريحة. يتم الحفاظ على إجمالي الحزمة الأصلي، وتتوفر عائلات إسناد شفافة للمطابقة.");
        var (items, targetFamily, license) = ManualInsertModal.ShowFromSources(
            _vm,
            index,
            Window.GetWindow(this),
            _arabic);
        if (items.Count == 0)
        {
            if (_vm.CurrentState.CurrentProject is null)
            {
                MessageBox.Show(Window.GetWindow(this), buildMessage, buildTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            if (license.State == LicenseRuntimeState.Expired)
            {
                MessageBox.Show(Window.GetWindow(this), license.Message, localize("Activation expired", "انتهت صلاحية التفعيل"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            MessageBox.Show(Window.GetWindow(this), addMessage, clarifyTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        // Even with items picked, the count must pass the licence limit, or nothing is staged.
        if (!_vm.CanAddManualItem(items.Count))
        {
            MessageBox.Show(Window.GetWindow(this), license.Message, localize("Activation expired", "انتهت صلاحية التفعيل"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        // When the target is one of the two manual-add families and any picked row carries a
        // different family, the user is told that the package totals are kept. The draft is still
        // returned.
        if (targetFamily.Name is "Dalvitec HVAC - Manual Add"
                or "Dalvitec Fire Fighting - Manual Add"
            && items.Any(item => !string.Equals(item.Family, targetFamily.Name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(Window.GetWindow(this), preserveMessage, preserveTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        return new ManualInsertDraft(targetFamily, items);
    }

    private sealed partial class fq
    {
        internal void fco()
        {
            if (tree.SelectedItem is TreeViewItem item && item.Tag is SourceOccurrence occurrence)
            {
                new SourceOccurrenceWindow(occurrence, fcm._arabic)
                {
                    Owner = Window.GetWindow(tree)
                }.Show();
            }
        }

        internal void fcp(object sender, System.Windows.RoutedEventArgs e)
        {
            fco();
        }

        internal void fcq(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only source occurrence nodes take the double click, so other nodes keep their
            // default expand and collapse behaviour.
            if (tree.SelectedItem is TreeViewItem item && item.Tag is SourceOccurrence)
            {
                fco();
                e.Handled = true;
            }
        }
    }

    private sealed partial class ii
    {
 /// <summary>
 /// Reselecting the item's current stage does nothing, so no override is recorded.
 /// </summary>
 internal async void OnWorkStageChanged(object? sender, SelectionChangedEventArgs e){if(stages.SelectedValue is not WorkStage value||value==item.WorkStage)return;await fmv.Run(()=>fmv._vm.ApplyEngineeringOverrideAsync(item,EngineeringOverrideField.WorkStage,value.ToString(),"Engineer work stage correction",false));}}

    private bool IsPendingScope(ScopeAddOn scope)
    {
        var state = scope.Status;
        // Only name-only or review-pending scopes can be pending; such a scope stops being pending
        // once an included component carries its Id.
        var pending = state is ScopeAddOnStatus.NameOnly or ScopeAddOnStatus.RequiresEngineerReview;
        if (!pending)
            return false;
        var analysis = _item.EngineeringAnalysis;
        return analysis is null || !analysis.Components.Any(component =>
            component.ScopeId == scope.Id &&
            component.Participation == EngineeringCostParticipation.IncludedInBoq);
    }

    private async Task SaveComponentAsync()
    {
        // The system override is applied only when the text differs, so saving does not record an
        // unchanged correction.
        if (_system.Text != _item.System)
            await _vm.ApplyEngineeringOverrideAsync(_item, EngineeringOverrideField.System,
                _system.Text, "Engineer corrected system in the workstation", false);
        _vm.ApplyTenderValues([
            new TenderValueEdit(_item, nameof(BoqItem.TenderDescription), _description.Text),
            new TenderValueEdit(_item, nameof(BoqItem.TenderNotes), _notes.Text)
        ], "Working description and notes");
        // State is saved after both edits so one save covers the override and the tender values.
        await _vm.SaveStateAsync();
        RefreshFamilies();
        CloseComponentForm();
    }

    private void TypeEdit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Basis index 2 takes its quantity from the analysis's final applied value, so the field
        // is read-only and mirrors that value, blank when there is none.
        _quantity.IsEnabled = _basis.SelectedIndex != 2;
        if (_basis.SelectedIndex == 2)
            _quantity.Text = _item.EngineeringAnalysis?.FinalAppliedValue?.ToString("0.############################") ?? "";
    }
    private async void ApplyComponent_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            // Confirmation needs the accepted box ticked plus a price reference and reason;
            // otherwise nothing is parsed or sent.
            if (_accepted.IsChecked != true || string.IsNullOrWhiteSpace(_reference.Text)
                || string.IsNullOrWhiteSpace(_reason.Text))
                throw new ArgumentException(L(
                    "Confirm the scope and provide its price reference and reason.",
                    "اعتمد النطاق وسجل مرجع السعر والسبب."));
            var quantity = Parse(_quantity.Text);
            var rate = Parse(_rate.Text);
            var factor = Parse(_factor.Text);
            // A scope add-on is confirmed with quantity already multiplied by the factor, e.g. 12
            // × 1.5 sends 18, while a plain component stores quantity and factor separately.
            if (_scope is not null)
                await _vm.ConfirmTenderScopePriceAsync(_item, _scope,
                    (EngineeringCostKind)_kind.SelectedItem!, quantity * factor,
                    _unit.Text, rate, ManualEvidence(_reference.Text), _reason.Text);
            else
            {
                // A new component starts from a default record; an edited one keeps its Id and any
                // fields not set here. Participation stays Excluded only if it already was, so
                // editing never re-includes an excluded component.
                var component = (_existing ?? new EngineeringCostComponent()) with
                {
                    Name = _name.Text.Trim(), Kind = (EngineeringCostKind)_kind.SelectedItem!,
                    Participation = _existing?.Participation == EngineeringCostParticipation.Excluded
                        ? EngineeringCostParticipation.Excluded : EngineeringCostParticipation.IncludedInBoq,
                    UsesBoqQuantity = _basis.SelectedIndex == 0,
                    UsesAnalysisQuantity = _basis.SelectedIndex == 2,
                    FixedQuantity = _basis.SelectedIndex == 2
                        ? _existing?.FixedQuantity ?? Decimal.Zero : quantity,
                    QuantityFactor = factor, Unit = _unit.Text.Trim(), UnitRate = rate,
                    ReplacesBaseRate = _replaces.IsChecked == true, PriceEvidence = ManualEvidence(_reference.Text),
                    AdditionalScopeReason = _reason.Text.Trim(), QuantityBasis = _reason.Text.Trim(),
                    Engineer = Environment.UserName, ApprovedAtUtc = DateTimeOffset.UtcNow
                };
                await _vm.ApplyEngineeringAnalysisAsync(_item, item =>
                {
                    // A component that replaces the base rate goes through the assembly service
                    // rather than being added beside the base rate.
                    if (component.ReplacesBaseRate)
                        EngineeringAssemblyService.ConfirmIncludedComponent(item, component);
                    else EngineeringPriceAnalysisService.AddComponent(item, component);
                }, "Confirm component scope and cost");
            }
            _showDrafts = false;
            CloseComponentForm();
            RefreshRows();
        });
    }
    private async void ConfirmNameOnly_Click(object sender, RoutedEventArgs e)
        => await RefusalAsync(ScopeAddOnStatus.NameOnly);
    private async void ConfirmIncluded_Click(object sender, RoutedEventArgs e)
        => await RefusalAsync(ScopeAddOnStatus.IncludedByBoq);
    private async System.Threading.Tasks.Task RefusalAsync(ScopeAddOnStatus state)
    {
        await Run(async () =>
        {
            // A refusal must record why, or which item already covers the scope.
            if (string.IsNullOrWhiteSpace(_reason.Text))
                throw new ArgumentException("Record the reason or covering item reference.");
            await _vm.ConfirmScopeDecisionAsync(_item, _scope!.Id,
                new ScopeEngineerDecision(state, false, null, null, null, _reason.Text, _reason.Text,
                    true, false, Environment.UserName, DateTimeOffset.UtcNow));
            CloseComponentForm();
        });
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_group?.Tag is ScopeAddOn scope) OpenAddOn(scope);
        else OpenEngineeringReview();
    }

    private void SourceTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        => _openSource.IsEnabled = _sourceTree.SelectedItem is TreeViewItem { Tag: SourceOccurrence };

        private void OpenItemFields(BoqItem item)
        {
            // Source BOQ values stay factual. These fields create the editable
            // working description and project classification used by the analysis.
            var panel=FormHeading(L("Working item fields","حقول البند القابلة للتعديل"));
            panel.Children.Add(EngineeringWorkspaceUi.Text(L("Original BOQ evidence is retained in Sources.","تظل بيانات المقايسة الأصلية محفوظة في المصادر."),11,false,"#647C97"));
            var description=FormInput(panel,L("Working description","التوصيف المعدل"),item.TenderDescription);
            description.TextWrapping=TextWrapping.Wrap;description.MinHeight=62;
            var notes=FormInput(panel,L("Engineer notes","ملاحظات المهندس"),item.TenderNotes);
            var system=FormInput(panel,L("System","النظام"),item.System);
            var classification=TenderWorkspaceUi.Button(L("Classification / scope / engineering decisions","التصنيف / النطاق / القرارات الهندسية"),
                ()=>Run(()=>ScopeAssumptions(item)),primary:false);
            panel.Children.Add(classification);
            panel.Children.Add(TenderWorkspaceUi.Button(L("Apply fields","تطبيق الحقول"),()=>Run(()=>_vm.EngineerUpdateBoqItemAsync(item,
                text:description.Text,tenderNotes:notes.Text,boqSystem:system.Text,message:L("Working description and fields updated; source BOQ retained","تم تحديث التسعير والحقول التشغيلية وبقيت بيانات المصدر ثابتة"))),primary:true));
            ShowForm(panel);
        }

    private void AddReferenceEvidenceReview(Panel body, ResolvedItemPricingContext context)
    {
        // The section is skipped entirely when there is no reference assessment.
        var assessment = context.ReferenceAssessment; if(assessment is null) return;
        var panel = new StackPanel();
        panel.Children.Add(Wrapped($"{assessment.Country} · {assessment.Region} · {assessment.Jurisdiction} · {assessment.Authority} · {assessment.Contract}","#173B61"));
        // This notice states that reference metadata does not certify code compliance.
        panel.Children.Add(Wrapped(L("Metadata is not a reviewed technical clause. Quantity and rate evidence are checked separately; no automatic code certification.","بيانات المرجع ليست بندًا فنيًا متحققًا منه. أدلة الكميات والأسعار مستقلة؛ لا توجد شهادة مطابقة تلقائية."),"#456483"));
        foreach(var link in assessment.Links){panel.Children.Add(EngineeringWorkspaceUi.Text($"{link.StandardId} · {link.Edition} · {link.Component}",12,true,"#082B58"));panel.Children.Add(Wrapped($"{link.Kind} · {link.Decision} · {(link.Mandatory? "Mandatory verified basis":"No mandatory clause certified")} · {link.Basis}","#456483"));panel.Children.Add(Wrapped(link.Source+" · "+link.DocumentId+" · "+link.Review,"#456483"));}
        foreach(var item in assessment.Review)panel.Children.Add(Wrapped(item,"#946000"));
        body.Children.Add(new Expander{Header=L("Reference evidence / country and authority context","أدلة المراجع / الدولة والجهة المختصة"),Content=panel,Style=TenderWorkspaceUi.Style("ComplexExpander")});
    }

    /// <summary>
    /// Only the first three engineering inputs get inline editors; the rest are reached through
    /// Edit fields. Currency text is removed before the value is applied.
    /// </summary>
    void BuildAssumptions(BoqItem item){var meta=new WrapPanel{Margin=new Thickness(0,4,0,3)};foreach(var p in (item.EngineeringAnalysis?.Inputs??Array.Empty<EngineeringInput>()).Take(3)){var input=p;var box=new StackPanel{Width=117,Margin=new Thickness(0,0,6,0)};box.Children.Add(EngineeringWorkspaceUi.Text(input.Key+" · "+input.Unit,9.5,false,"#657D99"));box.Children.Add(Editor(input.Key,()=>J(item.EngineeringInputs,input.Key,input.Value),async value=>await ApplyInputAsync(item,input.Key,WithoutCurrency(value),item.EngineeringInputSource),true));meta.Children.Add(box);}
var why=TenderWorkspaceUi.Button(L("Why / assumptions","السبب / الافتراضات"),()=>WhyAsync(item));why.FontSize=10.5;meta.Children.Add(why);
var edit=TenderWorkspaceUi.Button(L("Edit fields","تحرير الحقول"),()=>EditInputsAsync(item));edit.FontSize=10.5;meta.Children.Add(edit);
var add=TenderWorkspaceUi.Button("+",()=>AddInputAsync(item));add.Width=27;add.ToolTip=L("Add an engineering assumption","إضافة افتراض هندسي");meta.Children.Add(add);_metadata.Children.Add(meta);
}

    private void BuildFormulaBarAutocompleteVersion(Grid grid, TenderNumericColumn column, string property)
    {
        grid.SizeChanged += (_, _) => LayoutFormulaAutocomplete();
            // The editor is focused through BeginInvoke after Loaded, so focus is taken once the
            // element is in the visual tree. Alt+Enter opens autocomplete instead of committing.
            column.WorksheetEditorReady = (editor, item) => { SpreadsheetAction(() => BreakdownSpreadsheet.PrepareForEditing(item, property)); editor.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) { e.Handled = true; UpdateFormulaAutocomplete(); } }; editor.Loaded += (_, _) => Dispatcher.BeginInvoke(editor.Focus); };
        // SyncFormula is deferred so it reads the grid's new current cell after the change has
        // finished.
        _boq.CurrentCellChanged += (_, _) => { Dispatcher.BeginInvoke(SyncFormula); if (IsEditing) UpdateFormulaAutocomplete(); else FormulaAutocomplete.IsOpen = false; };
        _boq.SelectedCellsChanged += (_, e) => Dispatcher.BeginInvoke(() => { if (!IsEditing) SyncSelectionFromGrid(); });
        _boq.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) { e.Handled = true; if (IsEditing) UpdateFormulaAutocomplete(); else FormulaAutocomplete.IsOpen = false; return; }
            if (e.Key == Key.Escape && FormulaAutocomplete.IsOpen) { FormulaAutocomplete.IsOpen = false; e.Handled = true; return; }
            // Tab is taken from the grid and moves between editable cells. Shift+Tab moves
            // backward.
            if (e.Key == Key.Tab) { e.Handled = true; MoveEditableCell(!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); return; }
            if (e.Key == Key.F2) { e.Handled = true; BeginFormulaSelectionFromGrid(); return; }
            // When the current column is numeric, a cell edit is started before the delete. The
            // viewport is projected again afterwards so the grid shows the new rows.
            if (e.Key == Key.Delete) { e.Handled = true; SpreadsheetAction(() => { if (_boq.CurrentColumn is TenderNumericColumn) _vm.BeginSpreadsheetCellEdit(Item); _vm.DeleteCurrentItem(); _boq.ItemsSource = new QsLineViewportProvider(_discipline, _vm, this).Project(); SyncFormula(); }); }
        };
        _vm.ScopeStateChanged += (_, _) => Dispatcher.BeginInvoke(SyncFormula);
    }

    private async Task ConfirmDirectedCombineCrossPackageVersionAsync(BoqItem[] selectedItems)
    {
  // The destination/pricing dialog is meaningful only for cross-package or
  // genuinely differing pricing.  A valid same-package, same-part selection
  // must not be rejected here; it falls through to the unified rule below.
  if(selectedItems.Length>=2&&(selectedItems.Any(i=>i.CrossPackageCombineSuggestion is not null)
   ||selectedItems.Select(PricingCombinationCompatibility.Description).Distinct().Take(2).Count()>1))
  {
   await Run(()=>_vm.ReviewCrossPackageCombineAsync());
   return;
  }
    }

    // From .Combine ConfirmDirectedCombineAsync: the Unit Rate Builder button's handler of another version.
    private void ConfirmDirectedCombineUnitRateBuilderVersion(Button builder, Window window, ComboBox target, BoqItem[] selectedItems)
    {
  // The dialog is hidden rather than closed while the builder runs. It reopens from scratch only
  // if the builder reports a change and every originally selected id is still present in the
  // logical tier projection.
  builder.Click+=async(_,_)=>
  {
   if(target.SelectedItem is not ComboBoxItem{Tag:BoqItem child})return;
   window.Hide();
   var changed=await _vm.OpenUnitRateBuilderAsync(child);
   var projection=BreakdownPackagePresentation.BuildTierPresentation(CanonicalBreakdownOrganization.Bind(
    UnifiedBreakdownState.Build(_vm.State,_discipline),_discipline,
    _discipline==MepDiscipline.Mechanical?_vm.State.MechanicalItems:_vm.State.ElectricalItems,false),_discipline,BreakdownTier.Logical);
   var reopenedItems=projection.FlatItems.Where(i=>selectedItems.Any(original=>original.Id==i.Id)).ToArray();
   window.Close();if(changed&&reopenedItems.Length==selectedItems.Length)
    await ConfirmDirectedCombineAsync();
  };
    }

    // From .ComponentForm OpenComponentForm: the confirm of another version, after the field checks that still stand there.
    private async Task OpenComponentFormConfirmVersion(EngineeringCostComponent? existing, ScopeAddOn? scope, BoqItem target)
    {
                var component=new EngineeringCostComponent(replacesBase.IsChecked==true?existing?.Id??Guid.NewGuid():Guid.NewGuid(),name.Text,
                    replacesBase.IsChecked==true?existing?.Kind??EngineeringCostKind.Other:(EngineeringCostKind)kind.SelectedItem,
                    basis.SelectedIndex==1?null:qty,physicalUnit.Text,cost,reference.Text,existing?.PriceReference??"",basis.SelectedIndex==1,basis.SelectedIndex==2,
                    multiplier,reason.Text,replacesBase.IsChecked==true,scope?.Id,null,null);
                await _vm.ConfirmScopeComponentAsync(target,component,scope?.Id);
    }

    // From .ManualInsert: another version's field block.
    private readonly MainViewModel _vm;
    private readonly DataGrid _boq;
    private IReadOnlyList<RenriRio.Core.UseCases.TenderFamilyGroup> _families = [];
    private bool _arabic;
    private OrderTarget orderTarget;
    private OrderAdorner orderAdorner;
    private double orderScrollDirection;
    private readonly Dictionary<Guid, string> orderFamilies = [];
    private CancellationTokenSource qsIndexCancellation;
    private bool qsRebuildQueued, qsPresentationOnlyRebuild;

    // From .Events: CopiedInput of another version.
    internal sealed partial record CopiedInput(
        BoqItem Item,
        DataGridTextColumn Column,
        string Property,
        ManualNumericInput Input);
}
