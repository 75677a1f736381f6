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

public sealed partial class QuotationCenterControl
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
            // Only a choice confirmed with Enter is applied, not a suggestion merely highlighted.
            if(keyboardChoice!=null&&list.SelectedItem is ProcurementRecipientSuggestion suggestion){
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
            foreach(var draft in batch.Emails.Where(e=>!e.IsDeleted))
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

    // From QuotationCenterControl.Attachments.cs ExpandedMailTemplate: the body of its ExpandText of another version
    // (RfqTemplateRenderer.Expand and Connectivity.IContactAuthority exist nowhere). The built ExpandText fills the
    // template through SelectedItemsRFQEmailComposer.ExpandTemplate.
    private string ExpandTextRendererVersion(string s, bool html, RfqEmailDraft draft)
    {
            // "$" is doubled because the tag is used as a replacement string, where a single "$"
            // would be read as a substitution marker.
            var tag = (Connectivity.IContactAuthority.UnavailableTag + "[" + draft.Id).Replace("$", "$$", StringComparison.Ordinal);
            return RfqTemplateRenderer.Expand(s, _viewModel.State, draft.RfqId, _viewModel.State.Procurement.EmailLanguage,
                t => html ? "<span data-rfq-token=\"" + WebUtility.HtmlEncode(t) + "\">[" + WebUtility.HtmlEncode(t) + "]</span>" : "[" + t + "]",
                () => html ? $"<span class=\"rfq-unavailable\" data-contact-unavailable=\"{draft.Id}\">{tag}</span>" : tag);
    }
}
