/*
 * Builds side panels for the current BOQ item in the QS analysis editor. The quotation list
 * gathers supplier quotation lines that answer RFQ items tied to the item. The environment and
 * joining panels record a choice as a pricing context override on the item, then close the overlay
 * and re-render. The joining panel depends on call order: it snapshots the current mode, build-up
 * and overrides, reloads, and restores the snapshot if the reload gives no mode for the active
 * scope. Otherwise it carries compatible inputs into a rebuilt mode. The nested row and edit types
 * hold editable electrical length data.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
    /// <summary>
    /// Adds one card per qualifying quotation line to the panel, or a single placeholder card when
    /// there are none.
    /// </summary>
    private void AddSupplierQuotations(Panel panel)
    {
        // These are RFQ items that request this BOQ item.
        var rfqIds = vm.State.Rfqs.SelectMany(x => x.Items)
            .Where(x => x.BoqItemIds.Contains(item.Id))
            .Select(x => x.Id).ToHashSet();
        // Also counts RFQ items whose quotation rate was already applied to this BOQ item, even if
        // the RFQ item no longer lists it; the hash set drops duplicate ids.
        rfqIds.UnionWith(vm.State.QuotationRateApplications.Where(x =>
            x.BoqItemId.Equals(item.Id)).Select(x => x.RfqItemId));
        // A line qualifies when it answers one of those RFQ items. One quotation can therefore
        // contribute several options.
        var options = vm.State.SupplierQuotations.SelectMany(q => q.Lines.Where(l => rfqIds.Contains(l.RfqItemId))
            .Select(l => (quote: q, line: l))).ToArray();
        // An empty match shows the placeholder card and stops, so no button or source link is
        // added.
        if (options.Length == 0)
        {
            panel.Children.Add(Card(Text(L("No supplier quotations are linked to this item.","لا توجد عروض موردين مرتبطة بهذا البند."),14,false),"#F2F6FD"));
            return;
        }
        foreach (var option in options)
        {
            var stack = new StackPanel();
            stack.Children.Add(Text(option.quote.SupplierName+" · "+option.quote.QuotationReference,14,true));
            stack.Children.Add(Text(option.line.Description,12,false));
            // The date uses PriceDate and falls back to QuotationDate; if both are null, the
            // null-conditional call yields null and the line ends with no date.
            stack.Children.Add(Text((option.line.EffectiveNormalizedRate.ToString("N2"))+" "+option.quote.Currency+" / "+option.line.Unit+" · "+
                (option.quote.PriceDate ?? option.quote.QuotationDate)?.ToString("yyyy-MM-dd"),13,false));
            stack.Children.Add(Text(option.quote.Validity+" · "+option.quote.DeliveryBasis+" · "+option.line.Remarks+" · "+
                option.line.TechnicalDeviation+" · "+option.line.CommercialDeviation,12,false));
            AddSourceLink(stack,option.quote.OriginalFilePath);
            // Verifying the quotation, choosing the component and the quoted scope happen in OpenQuote.
            stack.Children.Add(Button(L("Use quotation rate","استخدام سعر العرض"),()=>OpenQuote(option.quote,option.line)));
            panel.Children.Add(Card(stack,"#FFFFFF"));
        }
    }
    private void UpdateApplyButtonLabel()
    {
        // A null (indeterminate) check state counts as unchecked and shows the save label.
        applyButton.Content=L(applyRate.IsChecked==true?"Apply Rate":"Save Analysis",applyRate.IsChecked==true?"تطبيق السعر":"حفظ التحليل");
    }
    internal static Grid CreateRowGrid()
    {
        var grid=new Grid(){MinHeight = 49 };
        // Two star columns in a 1.35:2 ratio plus a fixed 136 column; with 806 available, the
        // fixed column takes 136 and the remaining 670 splits into 270 and 400.
        foreach(var width in new[]{new GridLength(1.35,GridUnitType.Star),new GridLength(2,GridUnitType.Star),new GridLength(136)})
            grid.ColumnDefinitions.Add(new(){Width=width});
        return grid;
    }
    private void ShowEnvironmentPanel()
    {
        var panel=OpenPanel(L("Project environment","بيئة المشروع"));
        var choice=new ComboBox{MinHeight=34};
        foreach(var environment in MechanicalCostCatalog.Pack.Environments)
            choice.Items.Add(new ComboBoxItem{Content=environment.Name.Display(arabic?"ar":"en"),Tag=environment});
        panel.Children.Add(choice);var guidance=Text("",12,false);panel.Children.Add(guidance);
        // The handler is attached before the saved environment is selected below, so the
        // preselected entry also fills the guidance text.
        choice.SelectionChanged+=(_,_)=>{if(choice.SelectedItem is ComboBoxItem{Tag:MechanicalProjectEnvironment e})guidance.Text=e.RequiredInputs+"\n"+string.Join(" · ",e.Examples);};
        // The last override for the field wins; with none, selectedId is null, no entry matches
        // and the box starts empty.
        var selectedId=item.PricingContextOverrides.LastOrDefault(o=>o.Field=="MechanicalEnvironment")?.Value;
        choice.SelectedItem=choice.Items.Cast<ComboBoxItem>().FirstOrDefault(c=>c.Tag is MechanicalProjectEnvironment e&&e.Id==selectedId);
        var reference=Field(panel,L("Actual constraints and project reference","القيود الفعلية ومرجع المشروع"));
        panel.Children.Add(Text(L("This context creates no prices or productivity multipliers. Confirm each affected activity separately.","لا ينشئ السياق أسعارًا أو معاملات إنتاجية. أكد كل نشاط متأثر على حدة."),12,false));
        PanelActions(panel,L("Save context","حفظ السياق"),()=>
        {
            // Saving without both a selected environment and non-blank reference text does nothing
            // and leaves the panel open.
            if(choice.SelectedItem is not ComboBoxItem{Tag:MechanicalProjectEnvironment environment}||string.IsNullOrWhiteSpace(reference.Text))return;
            // Removing before adding keeps at most one MechanicalEnvironment override on the item.
            item.PricingContextOverrides.RemoveAll(o=>o.Field=="MechanicalEnvironment");
            item.PricingContextOverrides.Add(new("MechanicalEnvironment",environment.Id,Environment.UserName,DateTimeOffset.UtcNow,reference.Text.Trim()){SourceFingerprint=FamilyResolution.SourceFingerprint(item)});
            CloseOverlay();Render();
        });
    }
    private void ShowJoiningPanel()
    {
        var panel=OpenPanel(L("Mechanical joining procedure","إجراء الربط الميكانيكي"));
        var choice=new ComboBox{MinHeight=34};
        foreach(var procedure in MechanicalCostCatalog.Pack.Methods.Keys)
            choice.Items.Add(new ComboBoxItem{Content=JoiningLabel(procedure),Tag=procedure});
        panel.Children.Add(choice);
        var reference=Field(panel,L("Approved specification / procedure reference","مرجع المواصفة أو الإجراء المعتمد"));
        var error=Text("",12,false);panel.Children.Add(error);
        PanelActions(panel,L("Use method","استخدام الطريقة"),async()=>
        {
            // Unlike the environment panel, a missing method or reference shows a message instead
            // of returning silently.
            if(choice.SelectedItem is not ComboBoxItem{Tag:string method}||string.IsNullOrWhiteSpace(reference.Text))
            { error.Text=L("Select a method and its actual project reference.","حدد طريقة الربط ومرجعها الفعلي بالمشروع.");return; }
            // ToList copies the override list so it can be restored if the reload below fails to
            // produce a mode.
            var old=Mode;var oldBuild=buildUp;var oldOverrides=item.PricingContextOverrides.ToList();
            item.PricingContextOverrides.RemoveAll(o=>o.Field=="MechanicalJoining");
            item.PricingContextOverrides.Add(new("MechanicalJoining",method,Environment.UserName,DateTimeOffset.UtcNow,reference.Text.Trim()){SourceFingerprint=FamilyResolution.SourceFingerprint(item)});
            // Drops the current scope's mode so that LoadAsync(true) must rebuild it under the
            // newly recorded joining method.
            var scope=buildUp.Scope;var modes=new Dictionary<string,UnitRateMode>(buildUp.Modes);modes.Remove(scope);buildUp=buildUp with{Modes=modes};
            CloseOverlay();await LoadAsync(true);
            // Without a rebuilt mode for the scope, the old build-up and overrides are put back
            // and the new method is not kept.
            if(!buildUp.Modes.ContainsKey(scope)){buildUp=oldBuild;item.PricingContextOverrides.Clear();item.PricingContextOverrides.AddRange(oldOverrides);Render();return;}
            var mode=Mode;var ids=mode.SourceTemplate.Components.Select(c=>c.Id).ToHashSet();
            var drivers=new Dictionary<string,decimal>();var confirmed=new List<string>();
            // Drivers are matched by label and unit because cell addresses can differ between
            // templates. For example, an old "Length"/"m" driver at C4 holding 120 and confirmed
            // becomes drivers[C6]=120 and confirms C6 when the new template places it at C6.
            foreach(var driver in mode.SourceTemplate.Drivers){var match=old.SourceTemplate.Drivers.FirstOrDefault(d=>d.Label==driver.Label&&d.Unit==driver.Unit);if(match!=null&&old.SourceInputs.Drivers.TryGetValue(match.Cell,out var value)){drivers[driver.Cell]=value;if(old.SourceInputs.ConfirmedDrivers.Contains(match.Cell))confirmed.Add(driver.Cell);}}
            // Rates and quantities survive only for component ids present in the new template;
            // manual numeric inputs start empty.
            var inputs=old.SourceInputs with{Drivers=drivers,ConfirmedDrivers=confirmed,Rates=old.SourceInputs.Rates.Where(p=>ids.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),
                Quantities=old.SourceInputs.Quantities.Where(p=>ids.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value),NumericInputs=new Dictionary<string,ManualNumericInput>()};
            var rebuilt=UnitRateBuildUpService.Create(mode.SourceTemplate,inputs,vm.State.PricingCurrency);
            // Entries whose id existed before keep their previous values; entries new to this
            // template keep the rebuilt ones.
            rebuilt=rebuilt with{Entries=[.. rebuilt.Entries.Select(e=>old.Entries.FirstOrDefault(o=>o.Id==e.Id)??e)]};
            // A new dictionary with the scope replaced gives the record fresh Modes instead of
            // editing the one already in use.
            buildUp=buildUp with{Modes=new Dictionary<string,UnitRateMode>(buildUp.Modes){[scope]=rebuilt}};
            Render();
        });
    }
    /// <summary>
    /// Pairs an enum value, typed as object, with the text to show for it.
    /// </summary>
    private sealed record ElectricalEnumOption(object Value,string Label);
    /// <summary>
    /// Group, circuit and segment rows expose plain settable properties, with text fields
    /// defaulting to empty strings rather than null.
    /// </summary>
    public sealed class ElectricalGroupRow { public string Id{get;set;}="";public string Name{get;set;}="";public string Unit{get;set;}="";public decimal Quantity{get;set;}public int Points{get;set;}public string Building{get;set;}="";public string Floor{get;set;}="";public string Zone{get;set;}=""; }
    public sealed class ElectricalCircuitRow { public string Id{get;set;}="";public string Origin{get;set;}="";public string Nodes{get;set;}="";public ElectricalTopology Topology{get;set;}public string Reference{get;set;}=""; }
    public sealed class ElectricalSegmentRow { public string Id{get;set;}="";public string From{get;set;}="";public string To{get;set;}="";public decimal Horizontal{get;set;}public decimal Vertical{get;set;}public ElectricalLengthBasis Basis{get;set;}public string Reference{get;set;}=""; }
    /// <summary>
    /// Working state for one electrical length edit: the measurement being edited, a network and
    /// reference, the selected group, and observable collections of group, circuit, route and
    /// resource rows.
    /// </summary>
    private sealed class ElectricalLengthEdit { internal ElectricalMeasurement Measurement;internal ElectricalLengthNetwork Network=new();internal string Reference="";internal string Group="";
        internal ObservableCollection<ElectricalGroupRow> Groups=[];internal ObservableCollection<ElectricalCircuitRow> Circuits=[];internal ObservableCollection<ElectricalSegmentRow> Routes=[];
        internal ObservableCollection<ElectricalRouteResource> Resources=[]; }
}
