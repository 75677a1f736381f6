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
    private void InstallRecipientSuggestions(TextBox box)
    {
        box.SetBinding(FrameworkElement.ToolTipProperty, LocalizationService.UiBinding("Enter an address or select a recent recipient"));
        var list = new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent,MaxHeight=250,HorizontalContentAlignment=HorizontalAlignment.Stretch,Focusable=false};
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var popup = new Popup{Placement=PlacementMode.Bottom,StaysOpen=false,AllowsTransparency=true,PopupAnimation=PopupAnimation.Fade};
        var card = new Border{Child=list,CornerRadius=new CornerRadius(9),Background=Brushes.White,BorderBrush=ItemBrush("#C7D5E9"),BorderThickness=new Thickness(1),Padding=new Thickness(5),
            Margin=new Thickness(3,4,7,8),
            Effect=new DropShadowEffect{Color=Color.FromRgb(59,78,106),Opacity=.18,BlurRadius=9,ShadowDepth=3}};
        string? keyboardChoice = null;
        popup.Closed += delegate {
            // Closed can fire while the popup is being reopened; skip in that case so a refresh
            // does not count as a choice.
            if(popup.IsOpen)return;
            if(list.SelectedItem is ProcurementRecipientSuggestion suggestion){
                keyboardChoice=suggestion.Value;
                // The choice is applied at background priority, after the close and focus changes
                // have settled, and only if the popup has not reopened by then.
                Dispatcher.BeginInvoke(new Action(()=>{
                    if(!popup.IsOpen)
                        ApplyRecipientChoice(box,list.SelectedItem);}),DispatcherPriority.Background);
            }else keyboardChoice=null;};
        popup.Child = card;
        _closeRecipientSuggestions.Add(() => popup.IsOpen = false);
        _refreshRecipientSuggestions.Add(() => RefreshRecipientSuggestions(box, list, popup));
        box.GotKeyboardFocus += delegate { keyboardChoice=null; RefreshRecipientSuggestions(box, list, popup); };
        box.TextChanged += delegate { keyboardChoice=null; RefreshRecipientSuggestions(box, list, popup); };
        box.SelectionChanged += delegate { UpdateSelectedItemsPresentation(); };
        box.PreviewKeyDown += delegate(object _, KeyEventArgs e)
        {
            // Down moves the selection to the next item, clamped to the last one; from no
            // selection (-1) it lands on the first item. Up stays at 0 once the top is reached.
            if(e.Key==Key.Down){keyboardChoice=null;if(!popup.IsOpen)RefreshRecipientSuggestions(box,list,popup);if(popup.IsOpen&&list.Items.Count>0){list.SelectedIndex=Math.Min(list.Items.Count-1,Math.Max(0,list.SelectedIndex+1));list.ScrollIntoView(list.SelectedItem);e.Handled=true;}}
            else if(e.Key==Key.Up){keyboardChoice=null;if(!popup.IsOpen)RefreshRecipientSuggestions(box,list,popup);if(popup.IsOpen&&list.Items.Count>0){list.SelectedIndex=Math.Max(0,list.SelectedIndex<=0?0:list.SelectedIndex-1);list.ScrollIntoView(list.SelectedItem);e.Handled=true;}}
            else if(e.Key==Key.Enter&&popup.IsOpen&&list.SelectedItem is ProcurementRecipientSuggestion suggestion){keyboardChoice=suggestion.Value;popup.IsOpen=false;e.Handled=true;}
            else if(e.Key==Key.Escape){keyboardChoice=null;popup.IsOpen=false;e.Handled=true;}
        };
        // Deferred for the same reason: a focus loss caused by clicking into the popup must not
        // clear the pending choice while the popup is still open.
        box.LostKeyboardFocus += delegate { Dispatcher.BeginInvoke(new Action(()=>{if(!popup.IsOpen)keyboardChoice=null;}),DispatcherPriority.Background); };
        // Guards against subscribing twice to the draft collection when Loaded fires more than
        // once without an Unloaded in between.
        bool listening=false;
        Loaded += delegate
        {
            // Any scroll inside this control closes the popup so it does not float detached from
            // its text box.
            ScrollViewer.AddScrollChangedHandler(this,ClosePopup,false);
            if(!listening){_viewModel.EmailDrafts.CollectionChanged+=EmailDraftsCollectionChanged;listening=true;}
        };
        Unloaded += delegate
        {
            ScrollViewer.RemoveScrollChangedHandler(this,ClosePopup);
            if(listening){_viewModel.EmailDrafts.CollectionChanged-=EmailDraftsCollectionChanged;listening=false;}
        };
    }

    private static Button? FindButton(DependencyObject? item)
    {
        while(item!=null)
        {
            if(item is Button button)return button;
            // Non-visual elements such as content elements have no visual parent, so the walk
            // continues through the logical tree for them.
            item=item is Visual?VisualTreeHelper.GetParent(item):LogicalTreeHelper.GetParent(item);
        }
        return null;
    }

    private void PersistVendorSelections()
    {
        var selected = _recommended.SelectedItems.OfType<VendorRecommendation>().ToArray();
        _viewModel.State.Procurement.SelectedVendorIds = selected.Select(v => v.Vendor.Id).Distinct().ToList();
        // Keys take the form "vendorId:familyId", so one vendor can stay selected for several
        // families.
        _viewModel.State.Procurement.SelectedVendorFamilyKeys = selected.Select(v => $"{v.Vendor.Id}:{v.FamilyId}").Distinct().ToList();
    }

    private string CurrentSelectionKey()
    {
        var ids = IncludedScopeIds();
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
        if(menu.Items.Count==0)menu.Items.Add(new MenuItem{Header=Lq("No saved RFQ batches","لا توجد طلبات محفوظة"),IsEnabled=false});
        menu.IsOpen = true;
    }

    private async Task ResumeBatchAsync(RfqBatch batch)
    {
        if(batch.ProjectId!=_viewModel.State.ProjectId)return;
        // Bumping the request counter first lets each later await check whether a newer resume
        // started; pending mail edits are flushed and any running preparation is cancelled before
        // the workspace state is replaced.
        long request=++_resumeRequest;FlushMailOnLeave();_rfqPreparationCancellation?.Cancel();
        _resumingBatch=true;
        var state=_viewModel.State;
        var context=new RfqWorkspaceContext{Id=batch.ContextId??Guid.NewGuid(),ProjectId=state.ProjectId,
            ItemIds=[.. batch.SourceItemIds],BatchId=batch.Id,Revision=batch.SelectionRevision,
            InputFingerprint=batch.WorkspaceSelectionKey,Status=RfqPreparationStatus.Preparing};
        state.Procurement.CurrentRfq=context;state.Procurement.ActiveBatchId=batch.Id;
        // Clearing the displayed context id to an empty Guid marks the restored context as not yet
        // shown.
        batch.ContextId=context.Id;_displayedContext=Guid.Empty;
        // The loading flag is held while market, language and vendor selections are overwritten
        // from the batch, and cleared before the refresh runs.
        _loadingProcurement=true;_viewModel.State.Procurement.Market=batch.ProcurementMarket;
        _viewModel.State.Procurement.EmailLanguage=batch.Language;
        // Selections are rebuilt from the batch's non-deleted e-mails, one entry per vendor id and
        // one per vendor:family pair, matching the key shape used when selections are saved.
        _viewModel.State.Procurement.SelectedVendorIds=batch.Emails.Where(e=>!e.IsDeleted).Select(e=>e.Recipient.VendorId).Distinct().ToList();
        _viewModel.State.Procurement.SelectedVendorFamilyKeys=batch.Emails.Where(e=>!e.IsDeleted).Select(e=>e.Recipient.VendorId+":"+e.Recipient.FamilyId).Distinct().ToList();
        _loadingProcurement=false;
        // Only the newest resume clears the resuming flag; an older one finishing late must not
        // clear it while a newer resume is still running.
        try{await RefreshProcurementAsync();}finally{if(request==_resumeRequest)_resumingBatch=false;}
        // After the refresh, stop if another resume began, the project state object was swapped,
        // or the current RFQ context was replaced, so a stale resume never prepares or reports
        // over a newer one.
        if(request!=_resumeRequest||state!=_viewModel.State||context!=state.Procurement.CurrentRfq)return;
        await PrepareCurrentRfqAsync();
        if(request==_resumeRequest&&context==state.Procurement.CurrentRfq&&context.Status==RfqPreparationStatus.Current)
            _status.Text=Lq("Saved batch resumed · ","تمت متابعة الطلب · ")+batch.Reference;
    }

    private async Task RestoreDraftsAsync()
    {
        // A batch is restored only when both its selection key and its revision match the saved
        // draft state, and it holds at least one e-mail.
        var batch=_viewModel.State.Procurement.Batches.FirstOrDefault(batch=>
            batch.WorkspaceSelectionKey==_viewModel.State.Procurement.DraftSelectionKey&&
            batch.SelectionRevision==_viewModel.State.Procurement.SelectionRevision&&batch.Emails.Any());
        // Drafts are restored only while nothing has been sent yet; once any mail is sent, neither
        // the batch path nor the snapshot path runs.
        if(_viewModel.State.Procurement.Sent.Count==0&&batch?.Emails.Any()==true)
        {
            // English terms missing from the batch are added before the Arabic terms are filled
            // in, so each key exists before its translation is ensured.
            foreach(var pair in _localization.BilingualTerms)
                if(batch.Term(pair.Key)==null)batch.Terms.Add(new RfqBatchTerm{Key=pair.Key,English=pair.Value});
            batch.EnsureArabicTerms(_localization.BilingualTerms);
            foreach(var draft in batch.Emails)
            {
                // A draft with a non-blank stored body counts as hand-edited; its batch terms are
                // locked and its stored body replaces the generated one.
                draft.ContentEdited=!string.IsNullOrWhiteSpace(draft.StoredBody);
                if(draft.ContentEdited)LockBatchTerms(draft);
                var vendor=_viewModel.DataView.Vendors.FirstOrDefault(vendor=>vendor.Id==draft.Recipient.VendorId);
                // Drafts whose vendor is no longer in the data view are skipped without opening a
                // tab.
                if(vendor==null)continue;
                // When a draft has been scheduled more than once, the most recently created
                // schedule wins; a draft with no schedule gets null.
                var scheduledSendAt=_viewModel.State.Procurement.ScheduledEmails.OrderByDescending(scheduleItem=>scheduleItem.CreatedAtUtc)
                    .Where(scheduleItem=>scheduleItem.DraftId==draft.Id).Select(scheduleItem=>(DateTimeOffset?)scheduleItem.SendAtUtc).FirstOrDefault();
                var composer=NewRfqComposer(vendor,new VendorRecommendation{Vendor=vendor,FamilyId=draft.Recipient.FamilyId,QuantityScore=1,OverallScore=1},
                    draft,new PreparedRfq{ProjectId=batch.ProjectId,Reference=batch.Reference,ScopeItemIds=[.. batch.SourceItemIds],
                        StructuralFingerprint=batch.StructuralFingerprint,ProcurementMarket=batch.ProcurementMarket,Language=batch.Language},draft.ContentEdited,scheduledSendAt);
                composer.Revision=draft.Revision;composer.FileName=draft.FileName;
                composer.SetOriginalTo(draft.OriginalTo);composer.SubjectOverrideBilingual=draft.SubjectOverride;
                composer.BodyOverrideBilingual=draft.ContentEdited?draft.StoredBody:null;_mailTabs.Add(composer);RefreshTabs();
            }
            return;
        }
        if(_viewModel.State.Procurement.Sent.Count>0)return;
        // Locked snapshots are skipped; the rest are reopened as composers that are always treated
        // as edited.
        foreach(var snapshot in _viewModel.State.Procurement.EmailSnapshots.Where(s=>!s.Locked))
        {
            var vendor=_viewModel.DataView.Vendors.FirstOrDefault(v=>v.Id==snapshot.VendorId);if(vendor==null)continue;
            var prepared=new PreparedRfq{ProjectId=_viewModel.State.ProjectId,Reference=snapshot.Reference,ScopeItemIds=[.. snapshot.ItemIds],
                StructuralFingerprint=snapshot.Fingerprint,ProcurementMarket=_viewModel.State.Procurement.Market.ToString(),Language=_localization.Language,
                EmailSubject=snapshot.Subject,EmailBody=snapshot.Body};
            var recommendation=new VendorRecommendation{Vendor=vendor,FamilyId=snapshot.FamilyId,QuantityScore=1,OverallScore=1};
            var scheduledSendAt=_viewModel.State.Procurement.ScheduledEmails.OrderByDescending(item=>item.CreatedAtUtc)
                .Where(item=>item.SnapshotKey==snapshot.Key).Select(item=>(DateTimeOffset?)item.SendAtUtc).FirstOrDefault();
            var composer=NewRfqComposer(vendor,recommendation,snapshot,prepared,true,scheduledSendAt);
            composer.Revision=snapshot.Revision;
            var snapshotBatch=_viewModel.State.Procurement.Batches.FirstOrDefault(batch=>batch.Reference==snapshot.Reference);
            if(snapshotBatch!=null){
                foreach(var pair in _localization.BilingualTerms)
                    if(snapshotBatch.Term(pair.Key)==null)snapshotBatch.Terms.Add(new RfqBatchTerm{Key=pair.Key,English=pair.Value});
                snapshotBatch.EnsureArabicTerms(_localization.BilingualTerms);
                var draft=snapshotBatch.Emails.FirstOrDefault(draft=>draft.Recipient.VendorId==vendor.Id&&draft.Recipient.FamilyId==snapshot.FamilyId);
                if(draft!=null)composer.FileName=draft.FileName;
                if(draft?.ContentEdited==true)composer.SetOriginalTo(draft.OriginalTo);
            }
            else composer.FileName=ComputeAttachmentName(vendor,snapshot.Reference);
            if(snapshot.IsSent)ApplySentState(composer,snapshot);
            _mailTabs.Add(composer);
        }
        RefreshTabs();
    }

    private bool ConfirmRemoval(string en,string ar,string title)=>ModernDialogWindow.ShowConfirmation(
        Window.GetWindow(this),Lq(en,ar),title,_localization.Language);

    private static System.Windows.Media.Brush ItemBrush(string value)=>(Brush)new BrushConverter().ConvertFromString(value)!;
    private static void ItemId(DependencyObject control,string id)=>System.Windows.Automation.AutomationProperties.SetAutomationId(control,id);
    private TextBlock ItemLabel(string en,string ar,double size=12,bool strong=false)
    {
        var text=new TextBlock{FontSize=size,FontWeight=strong?FontWeights.SemiBold:FontWeights.Normal,
            Foreground=ItemBrush("#111C38"),TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left,TextAlignment=TextAlignment.Left};
        // The text is set once now and registered again so it is rebuilt whenever the language
        // changes.
        _localizers.Add(()=>text.Text=Lq(en,ar));text.Text=Lq(en,ar);return text;
    }

    private EngineeringIcon ItemIcon(EngineeringIconKind kind,double size=20)=>new()
    {
        Kind=kind,Width=size,Height=size,AccentOpacity=0,Foreground=ItemBrush("#111C38"),VerticalAlignment=VerticalAlignment.Center,
        FlowDirection=System.Windows.FlowDirection.LeftToRight
    };

    private Button ItemButton(string id,string en,string ar,EngineeringIconKind icon,Action action,bool primary=false)
    {
        var button=new Button{Style=QStyle(primary?"QcItemsPrimary":"QcItemsButton"),Tag="QcPhaseOne"};ItemId(button,id);
        var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
        var glyph=ItemIcon(icon,16);glyph.Margin=new Thickness(0,0,7,0);
        // Only the Forward icon drops the forced left-to-right direction, so it follows the
        // surrounding direction and can mirror in Arabic layouts.
        if(icon==EngineeringIconKind.Forward)glyph.ClearValue(FlowDirectionProperty);
        glyph.SetBinding(Control.ForegroundProperty,new Binding("Foreground"){Source=button});
        var label=ItemLabel(en,ar,12,true);label.SetBinding(TextBlock.ForegroundProperty,new Binding("Foreground"){Source=button});
        row.Children.Add(glyph);row.Children.Add(label);button.Content=row;
        _localizers.Add(()=>{button.ToolTip=Lq(en,ar);System.Windows.Automation.AutomationProperties.SetName(button,Lq(en,ar));});
        // The action runs only when RequestRfqMailCenter returns true.
        button.Click+=(_,_)=>{if(RequestRfqMailCenter())action();};
        return button;
    }

    private Button ItemAsyncButton(string id,string en,string ar,EngineeringIconKind icon,Func<Task> action,bool primary=false)=>
        ItemButton(id,en,ar,icon,async()=>{
            // Any exception from the async action is shown as an info message rather than escaping
            // the click handler, and the selection display is refreshed whether or not the action
            // succeeded.
            try{await action();}
            catch(Exception error){_interaction.Info(error.Message,"Quotation Center");}
            finally{UpdateSelectedItemsPresentation();}},primary);
}
