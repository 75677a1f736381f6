/*
 * Builds the saved RFQ batch menu, resumes a chosen batch, and supplies factories for the item
 * toolbar. Resuming points the current RFQ at a context tied to the batch and restores market,
 * language and vendor selections from the batch's non-deleted emails. It then refreshes
 * procurement and prepares the RFQ, checking a request counter after each await so a newer resume
 * stops older ones. The factories build labels, icons and buttons and register callbacks in
 * _localizers that reapply the English or Arabic text. Toolbar buttons run their action only when
 * RequestRfqMailCenter returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.ViewModels;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Climbs from item to the first Button ancestor, using the visual parent for Visual elements
    /// and the logical parent otherwise, and returns null at the root.
    /// </summary>
    private static Button? FindButton(DependencyObject? item)
    {
        while(item!=null)
        {
            if(item is Button button)return button;
            item=item is Visual?VisualTreeHelper.GetParent(item):LogicalTreeHelper.GetParent(item);
        }
        return null;
    }

    private void PersistVendorSelections()
    {
        var selected = _recommended.SelectedItems.OfType<VendorRecommendation>().ToArray();
        // Vendor ids are deduplicated because one vendor can be picked under several families,
        // e.g. vendor V1 in families F1 and F2 gives one id and the keys "V1:F1" and "V1:F2".
        _viewModel.State.Procurement.SelectedVendorIds = selected.Select(v => v.Vendor.Id).Distinct().ToList();
        _viewModel.State.Procurement.SelectedVendorFamilyKeys = selected.Select(v => $"{v.Vendor.Id}:{v.FamilyId}").Distinct().ToList();
    }

    private string CurrentSelectionKey()
    {
        var ids = IncludedScopeIds();
        // Uses the same "vendorId:familyId" form as the persisted family keys, so the fingerprint
        // changes when either the scope items or the vendor and family picks change.
        IEnumerable<string> vendors = _recommended.SelectedItems.OfType<VendorRecommendation>().Select(v => v.Vendor.Id + ":" + v.FamilyId);
        return RfqWorkspaceContext.Fingerprint(_viewModel.State, ids, vendors);
    }

    private void ShowSavedBatches()
    {
        var menu = NewQuotationMenu();
        foreach (var batch in _viewModel.State.Procurement.Batches.Where(batch => !batch.IsCancelled)
            .OrderByDescending(batch => batch.CreatedAtUtc))
        {
            var item = new MenuItem { Header = batch.Reference + " · " + batch.ProcurementMarket + " · " + batch.CreatedAtUtc.ToLocalTime().ToString("g") };
            item.Click += async (_, _) => await ResumeBatchAsync(batch);
            menu.Items.Add(item);
        }
        // A disabled placeholder stops the menu from opening empty when every batch is cancelled
        // or none exist.
        if(menu.Items.Count==0)menu.Items.Add(new MenuItem{Header=Lq("No saved RFQ batches","لا توجد طلبات محفوظة"),IsEnabled=false});
        menu.IsOpen = true;
    }

    private async Task ResumeBatchAsync(RfqBatch batch)
    {
        // Batches that belong to another project are ignored.
        if(batch.ProjectId!=_viewModel.State.ProjectId)return;
        // Incrementing _resumeRequest marks this call as the latest resume, so any earlier resume
        // still awaiting sees a mismatch and stops. Pending mail is flushed and running
        // preparation is cancelled before the context is replaced.
        long request=++_resumeRequest;FlushMailOnLeave();_rfqPreparationCancellation?.Cancel();
        _resumingBatch=true;
        var state=_viewModel.State;
        // The batch's existing context id is reused when present, and the id is written back to
        // the batch so later resumes keep it.
        var context=new RfqWorkspaceContext{Id=batch.ContextId??Guid.NewGuid(),ProjectId=state.ProjectId,
            ItemIds=[.. batch.SourceItemIds],BatchId=batch.Id,Revision=batch.SelectionRevision,
            InputFingerprint=batch.WorkspaceSelectionKey,Status=RfqPreparationStatus.Preparing};
        state.Procurement.CurrentRfq=context;state.Procurement.ActiveBatchId=batch.Id;
        batch.ContextId=context.Id;_displayedContext=Guid.Empty;
        _loadingProcurement=true;_viewModel.State.Procurement.Market=batch.ProcurementMarket;
        _viewModel.State.Procurement.EmailLanguage=batch.Language;
        // Vendor selections come only from emails that are not deleted, deduplicated as in
        // PersistVendorSelections.
        _viewModel.State.Procurement.SelectedVendorIds=batch.Emails.Where(e=>!e.IsDeleted).Select(e=>e.Recipient.VendorId).Distinct().ToList();
        _viewModel.State.Procurement.SelectedVendorFamilyKeys=batch.Emails.Where(e=>!e.IsDeleted).Select(e=>e.Recipient.VendorId+":"+e.Recipient.FamilyId).Distinct().ToList();
        _loadingProcurement=false;
        // The flag is cleared only if no newer resume began, so a newer resume keeps the flag set.
        try{await RefreshProcurementAsync();}finally{if(request==_resumeRequest)_resumingBatch=false;}
        // Stops if a newer resume started, the state object was swapped, or the current RFQ was
        // replaced during the refresh.
        if(request!=_resumeRequest||state!=_viewModel.State||context!=state.Procurement.CurrentRfq)return;
        await PrepareCurrentRfqAsync();
        // The status text appears only when this context is still current and preparation reached
        // Ready.
        if(request==_resumeRequest&&context==state.Procurement.CurrentRfq&&context.Status==RfqPreparationStatus.Ready)
            _status.Text=Lq("Saved batch resumed · ","تمت متابعة الطلب · ")+batch.Reference;
    }

    private bool ConfirmRemoval(string en,string ar,string title)=>ModernDialogWindow.ShowConfirmation(
        Window.GetWindow(this),Lq(en,ar),title,_localization.Language);

    /// <summary>
    /// The cast assumes the string is a valid color such as "#111C38".
    /// </summary>
    private static System.Windows.Media.Brush ItemBrush(string value)=>(Brush)new BrushConverter().ConvertFromString(value)!;
    private static void ItemId(DependencyObject control,string id)=>System.Windows.Automation.AutomationProperties.SetAutomationId(control,id);
    private TextBlock ItemLabel(string en,string ar,double size=12,bool strong=false)
    {
        var text=new TextBlock{FontSize=size,FontWeight=strong?FontWeights.SemiBold:FontWeights.Normal,
            Foreground=ItemBrush("#111C38"),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left,TextAlignment=TextAlignment.Left};
        _localizers.Add(()=>text.Text=Lq(en,ar));text.Text=Lq(en,ar);return text;
    }

    private EngineeringIcon ItemIcon(EngineeringIconKind kind,double size=20)=>new()
    {
        Kind=kind,Width=size,Height=size,AccentOpacity=0,Foreground=ItemBrush("#111C38"),VerticalAlignment=VerticalAlignment.Center,
        FlowDirection=System.Windows.FlowDirection.LeftToRight
    };

    private Button ItemButton(string id,string en,string ar,EngineeringIconKind icon,Action action,bool primary=false)
    {
        var button=new Button{Style=QStyle(primary?"QcItemsPrimary":"QcItemsButton"),Tag="QcKeepStyle"};ItemId(button,id);
        var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
        var glyph=ItemIcon(icon,16);glyph.Margin=new Thickness(0,0,7,0);
        // Clearing the local left-to-right value lets the Forward glyph take the inherited flow
        // direction, so it mirrors in a right-to-left layout.
        if(icon==EngineeringIconKind.Forward)glyph.ClearValue(FlowDirectionProperty);
        // The icon and label bind to the button's Foreground, so style colour changes reach both.
        glyph.SetBinding(Control.ForegroundProperty,new Binding("Foreground"){Source=button});
        var label=ItemLabel(en,ar,12,true);label.SetBinding(TextBlock.ForegroundProperty,new Binding("Foreground"){Source=button});
        row.Children.Add(glyph);row.Children.Add(label);button.Content=row;
        _localizers.Add(()=>{button.ToolTip=Lq(en,ar);System.Windows.Automation.AutomationProperties.SetName(button,Lq(en,ar));});
        button.Click+=(_,_)=>{if(RequestRfqMailCenter())action();};
        return button;
    }

    private Button ItemAsyncButton(string id,string en,string ar,EngineeringIconKind icon,Func<Task> action,bool primary=false)=>
        ItemButton(id,en,ar,icon,async()=>{
            // Errors from the async action are shown as an info message, and the item display is
            // refreshed whether the action succeeded or failed.
            try{await action();}
            catch(Exception error){_interaction.Info(error.Message,"Quotation Center");}
            finally{UpdateSelectedItemsPresentation();}},primary);
}
