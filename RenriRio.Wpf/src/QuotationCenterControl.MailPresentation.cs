/*
 * Builds and refreshes the mail-composition side of the quotation center: striped detail rows, an
 * action menu that mirrors a set of buttons, a settings popup, and the mail-template selector row
 * with its language box and manage button. View-model property changes and draft-selection changes
 * lead to RefreshProfessionalMailContext, which works out a sender, project, vendor and reference
 * context and re-renders the unsent draft being edited. RefreshMailTemplateChoices rebuilds the
 * selector list while _changingMailTemplate is set, so the selector's own handler ignores those
 * programmatic changes. Callbacks added to _localizers reapply flow direction and texts when the
 * UI language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections;
using System.Windows.Data;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;


namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Lays out a three-column row: a 29-pixel icon, a star-sized label and an auto-sized value
    /// aligned right. Odd indexes get a tinted background and even ones stay transparent, so rows
    /// 0, 1, 2 come out as plain, shaded, plain.
    /// </summary>
    private FrameworkElement DetailLine(string en,string ar,FrameworkElement value,EngineeringIconKind kind,int index)
    {
        var row=new Grid{Margin=new Thickness(8,3,8,3)};
        row.ColumnDefinitions.Add(new(){Width=new(29)});row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});row.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        Put(row,ItemIcon(kind,17),0,0);Put(row,ItemLabel(en,ar,11,false),0,1);
        value.VerticalAlignment=VerticalAlignment.Center;value.HorizontalAlignment=HorizontalAlignment.Right;
        if(value is TextBlock text)
        {
            text.FontSize=11;text.FontWeight=FontWeights.SemiBold;text.Foreground=ItemBrush("#111C38");
            text.TextTrimming=TextTrimming.CharacterEllipsis;text.MaxWidth=185;
            // The tooltip is bound to the block's own Text, so a value cut off by ellipsis at 185
            // pixels can still be read in full.
            text.SetBinding(ToolTipProperty,new Binding("Text"){Source=text});
        }
        // The localizer keeps a reference to the row and flips its direction each time the
        // language is reapplied.
        Put(row,value,0,2);_localizers.Add(()=>row.FlowDirection=Ar?FlowDirection.RightToLeft:FlowDirection.LeftToRight);
        return new Border{Child=row,Background=index%2==1?ItemBrush("#EFF3F8"):Brushes.Transparent,CornerRadius=new(3)};
    }
    private void ShowAttachmentActions(FrameworkElement target,IEnumerable<Button> buttons)
    {
        // Each button becomes a menu item with the button's content as its header. Binding
        // IsEnabled keeps the item in step with the button, and a click raises the button's Click
        // routed event so the handlers attached to the button run.
        var menu=new ActionContextMenu{PlacementTarget=target,Placement=PlacementMode.Bottom,FlowDirection=Ar?FlowDirection.RightToLeft:FlowDirection.LeftToRight};
        foreach(var button in buttons)
        {
            var item=new MenuItem{Header=button.Content};
            item.SetBinding(IsEnabledProperty,new Binding("IsEnabled"){Source=button});
            item.Click+=(_,_)=>button.RaiseEvent(new(ButtonBase.ClickEvent));
            menu.Items.Add(item);
        }
        menu.IsOpen=true;
    }
    private void ShowComposerSettings(FrameworkElement content)
    {
        // The content is detached first because a WPF element can have only one parent.
        Unparent(content);
        var popup=new Popup
        {
            PlacementTarget=_mailPresentationColumns!,Placement=PlacementMode.Center,
            StaysOpen=false,AllowsTransparency=true,PopupAnimation=PopupAnimation.Fade,
            FlowDirection=Ar?FlowDirection.RightToLeft:FlowDirection.LeftToRight
        };
        var card=StageCard(content,new(18));
        card.Width=440;card.Margin=new(8);
        // The control's resources are merged into the card so styles still resolve inside the
        // popup, which has its own visual tree.
        card.Resources.MergedDictionaries.Add(Resources);
        popup.Child=card;
        // On close, the card and the popup drop their children so the content can be given a new
        // parent later.
        popup.Closed+=(_,_)=>{card.Child=null;popup.Child=null;};
        popup.IsOpen=true;
    }
    /// <summary>
    /// Walks the logical tree lazily and recursively. It does not descend into a Button, so a
    /// button nested inside another button is not returned.
    /// </summary>
    private static IEnumerable<Button> DescendantButtons(DependencyObject root)
    {
        foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if(child is Button button)yield return button;
            else foreach(var nested in DescendantButtons(child))yield return nested;
        }
    }
    private TextBlock MailLabel(string en,string ar)
    {
        var label=ItemLabel(en,ar,11,true);
        label.Margin=new(0,2,0,3);return label;
    }
    /// <summary>
    /// Adding a child that still has a parent would throw, so the child is detached first.
    /// </summary>
    private static void AddOriginal(Panel parent,UIElement child){Unparent(child);parent.Children.Add(child);}
    private void ResizeMailPresentation()
    {
        // Skipped until layout has given the grid a width.
        if(_mailPresentationColumns==null||_mailPresentationColumns.ActualWidth<=0)return;
        // First-column star weight is 1.4 below 820 pixels wide, otherwise 2.6 when the workspace
        // is expanded and 1.7 when it is not. Height is the viewport height, but at least 500 when
        // narrow or 460 when wide. For example, width 900 with a 420-pixel viewport gives a height
        // of 460.
        _mailPresentationColumns.ColumnDefinitions[0].Width=new(
            _mailPresentationColumns.ActualWidth<820?1.4:_workspaceExpanded?2.6:1.7,GridUnitType.Star);
        if(_mailPresentationViewport!=null)
            _mailPresentationColumns.Height=Math.Max(_mailPresentationColumns.ActualWidth<820?500:460,
                _mailPresentationViewport.ActualHeight);
    }
    private void UpdateMailPresentation()
    {
        AlignQuotationHeadings();
        UpdateConnectEmailAction();
        // The active batch takes precedence over the prepared one.
        var batch=_activeBatch??_prepared?.Batch;
        // Shows "Connected" if the Microsoft connection is up. Otherwise it shows "Not configured"
        // when the account status text contains NotConfigured in any case, and "Not connected" in
        // all other cases.
        _mailConnectionSummary.Text=_microsoftConnected?Lq("Connected","متصل"):
            _emailAccountStatus.Text.Contains("NotConfigured",StringComparison.OrdinalIgnoreCase)?Lq("Not configured","غير مهيأ"):Lq("Not connected","غير متصل");
        _mailConnectionSummary.Foreground=ItemBrush(_microsoftConnected?"#21805B":"#8A6531");
        _mailBatchReference.Text=batch?.Reference??"—";
        _mailBatchDetails.Text=batch?.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy")??"—";
        // Reads as selected-draft items over batch items, e.g. "3 / 10". Either side falls back to
        // 0 when there is no draft or no batch.
        _mailItemCount.Text=$"{(_emailSelect.SelectedItem as RfqEmailDraft)?.GeneratedSourceItemIds.Count??0:N0} / {batch?.SourceItemIds.Count??0:N0}";
        _mailItemCount.FlowDirection=FlowDirection.LeftToRight;
        _mailItemCount.ToolTip=Lq("This supplier draft contains its applicable procurement scope. Other included items remain in their separate drafts.",
            "تضم مسودة المورد نطاق التوريد المخصص لها؛ وتظل بقية البنود المدرجة في مسوداتها المستقلة.");
        // Counts distinct vendors among drafts that are not deleted, not excluded and have a
        // non-empty vendor id, so two drafts to the same vendor count once.
        _mailSupplierCount.Text=(batch?.Emails.Where(d=>!d.IsDeleted&&!d.Excluded&&d.Recipient.VendorId!=Guid.Empty)
            .Select(d=>d.Recipient.VendorId).Distinct().Count()??0).ToString("N0");
        // With an active batch, the RFQs are filtered from state by batch id; otherwise the
        // prepared set is used.
        var rfqs=_activeBatch==null
            ?_prepared?.Rfqs
            :_viewModel.State.Rfqs.Where(r=>r.BatchId==_activeBatch.Id).ToArray();
        _mailPackageCount.Text=(rfqs?.Select(r=>r.Package).Distinct().Count()??0).ToString("N0");
        _mailAttachmentCount.FlowDirection=Ar?FlowDirection.RightToLeft:FlowDirection.LeftToRight;
        _mailAttachmentCount.Text=Lq($"Attachments ({_attachments.Items.Count})",$"المرفقات ({_attachments.Items.Count})");
        _mailBatchDetails.FlowDirection=FlowDirection.LeftToRight;_mailBatchReference.FlowDirection=FlowDirection.LeftToRight;
        // Gives 84 pixels per attachment, clamped to between 84 and 168: 0 or 1 item gives 84, and
        // 3 items give 168.
        _attachments.Height=Math.Clamp(_attachments.Items.Count*84,84,168);
        if(_mailReviewLine!=null)_mailReviewLine.Visibility=Visibility.Visible;
        // Only the tooltip assignment depends on the if. The three chip refreshes run regardless
        // and are guarded by null-conditionals.
        if(_toChips!=null)_toChips.ToolTip=_recipientReview.Text;_toChips?.Refresh();_ccChips?.Refresh();_bccChips?.Refresh();
    }
    private FrameworkElement BuildVisibleMailTemplates()
    {
        // The selector's template and item template come from a resource dictionary loaded by
        // relative pack URI.
        _professionalTemplateSelect.Style=QStyle("QuotationSelect");
        var selectorResources=new ResourceDictionary
        {
            Source=new("/MEP RalviNo;component/Resources/MailTemplateSelector.xaml",UriKind.Relative)
        };
        _professionalTemplateSelect.Template=(ControlTemplate)selectorResources["MailTemplateComboTemplate"];
        _professionalTemplateSelect.ItemTemplate=(DataTemplate)selectorResources["MailTemplateLabel"];
        _professionalTemplateSelect.MinHeight=36;_professionalTemplateSelect.FontSize=12;
        _professionalTemplateSelect.FontWeight=FontWeights.Medium;_professionalTemplateSelect.Padding=new(10,6,10,6);
        _professionalTemplateSelect.Margin=new(0);
        ItemId(_professionalTemplateSelect,"QcMailTemplateSelector");
        // Ignores selection changes made during a list rebuild or while procurement is loading.
        // Otherwise it applies the chosen template in the current UI language.
        _professionalTemplateSelect.SelectionChanged+=(_,_)=>
        {
            if(!_changingMailTemplate&&!_loadingProcurement&&
               _professionalTemplateSelect.SelectedItem is MailTemplateChoice choice)
                SwitchProfessionalTemplate(choice,Ar?"ar":"en");
        };
        // Columns: the selector takes the remaining width, and the language box and manage button
        // size to their content.
        var controls=new Grid();
        controls.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        controls.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        controls.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        controls.Children.Add(_professionalTemplateSelect);
        Unparent(_emailLanguage);
        _emailLanguage.Width=62;_emailLanguage.MinHeight=36;_emailLanguage.Margin=new(8,0,0,0);
        _emailLanguage.FlowDirection=FlowDirection.LeftToRight;
        ItemId(_emailLanguage,"QcMailLanguage");
        Put(controls,_emailLanguage,0,1);
        // The variable is declared first so the lambda can capture the button and pass it as the
        // anchor for the management menu.
        Button manage=null!;
        manage=ItemButton("QcManageMailTemplates","Manage","إدارة",EngineeringIconKind.ChevronDown,
            ()=>ShowMailTemplateManagement(manage),false);
        manage.MinHeight=36;manage.Margin=new(8,0,0,0);manage.FontSize=11;
        Put(controls,manage,0,2);
        var field=ComposerField("Mail Template","قالب البريد",controls);field.Margin=new(0,4,0,7);
        // Choice names depend on the UI language, so the list is rebuilt here. The draft's mail
        // language changes only when the app language actually differs from the last one seen and
        // a draft is being edited.
        _localizers.Add(()=>{
            _professionalTemplateSelect.FlowDirection=Ar?FlowDirection.RightToLeft:FlowDirection.LeftToRight;
            AutomationProperties.SetName(_professionalTemplateSelect,Lq("Mail Template","قالب البريد"));
            _professionalTemplateSelect.ToolTip=Lq("Choose a template to update the message immediately.",
                "اختر القالب لتحديث الرسالة مباشرة.");
            _emailLanguage.ToolTip=Lq("Email language","لغة الرسالة");
            RefreshMailTemplateChoices();AlignQuotationHeadings();
            var language=Ar?"ar":"en";
            if(_lastTemplateAppLanguage!=language){_lastTemplateAppLanguage=language;
                if(_editingDraft!=null)ChangeProfessionalMailLanguage(language);}
        });
        _emailSelect.SelectionChanged+=(_,_)=>RefreshProfessionalMailContext();
        // Rebuilds the choices whenever the other template combo gets a new ItemsSource.
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty,typeof(ComboBox))
            .AddValueChanged(_templateSelect,(_,_)=>RefreshMailTemplateChoices());
        // The weak event manager subscribes to just these three properties, so identity, project
        // name or state changes refresh the mail context.
        foreach(var name in new[]{nameof(MainViewModel.CurrentEngineerIdentity),nameof(MainViewModel.ProjectName),nameof(MainViewModel.State)})
            PropertyChangedEventManager.AddHandler(_viewModel,MailContextChanged,name);
        Loaded+=(_,_)=>RefreshProfessionalMailContext();
        RefreshMailTemplateChoices();
        return field;
    }
    /// <summary>
    /// Property changes may arrive off the UI thread, so the work is marshalled through the
    /// dispatcher. Other drafts are refreshed only when the project name has changed: unsent,
    /// non-deleted drafts in non-cancelled batches, except the one being edited, which
    /// RefreshProfessionalMailContext already handles.
    /// </summary>
    private void MailContextChanged(object? sender,PropertyChangedEventArgs args)
    {
        void Refresh()
        {
            RefreshProfessionalMailContext();
            if(_mailProjectDisplayName==_viewModel.ProjectName)return;
            _mailProjectDisplayName=_viewModel.ProjectName;
            foreach(var draft in _viewModel.State.Procurement.Batches.Where(b=>!b.IsCancelled)
                        .SelectMany(b=>b.Emails)
                        .Where(d=>!d.IsDeleted&&d!=_editingDraft&&!d.SentAtUtc.HasValue))
                RefreshDraftMailContext(draft,CurrentMailContext(draft));
        }
        if(Dispatcher.CheckAccess())Refresh();else Dispatcher.BeginInvoke(Refresh);
    }
    /// <summary>
    /// Built-in templates come first with names in the UI language, followed by stored templates
    /// that are neither deleted nor legacy defaults. The editing draft's template is reselected by
    /// id, which leaves no selection when it has none. The flag is cleared in finally so it cannot
    /// stay set if the rebuild throws.
    /// </summary>
    private void RefreshMailTemplateChoices()
    {
        var selected=_editingDraft?.TemplateId;_changingMailTemplate=true;
        try
        {
            var choices=RfqMailPresentation.Templates
                .Select(t=>new MailTemplateChoice(t.Id,Ar?t.Arabic:t.English,t,null))
                .Concat(_viewModel.State.Procurement.EmailTemplates
                    .Where(t=>!t.IsDeleted&&!RfqMailPresentation.IsLegacyDefault(t))
                    .Select(t=>new MailTemplateChoice(t.Id,t.Name,null,t))).ToArray();
            _professionalTemplateSelect.ItemsSource=choices;
            _professionalTemplateSelect.SelectedItem=choices.FirstOrDefault(t=>t.Id==selected);
            _professionalTemplateSelect.IsEnabled=_editingDraft!=null;
        }finally{_changingMailTemplate=false;}
    }
    private RfqMailPresentation.Context CurrentMailContext(RfqEmailDraft draft)
    {
        var identity=_viewModel.CurrentEngineerIdentity;
        // The batch is found by the one containing the draft's id, then the active batch, then the
        // prepared one. The reference falls back to the draft's RFQ reference and finally to an
        // empty string.
        var batch=_viewModel.State.Procurement.Batches.FirstOrDefault(b=>b.Emails.Any(d=>d.Id==draft.Id))
                  ??_activeBatch??_prepared?.Batch;
        var reference=batch?.Reference
                      ??_viewModel.State.Rfqs.FirstOrDefault(r=>r.Id==draft.RfqId)?.Reference??"";
        return new(identity.FullName,identity.CompanyName,_viewModel.State.ProjectName,
            draft.Recipient.VendorName,reference);
    }
    private void RefreshProfessionalMailContext()
    {
        // Acts only on a draft being edited that has not been sent.
        if(_changingMailTemplate||_loadingProcurement||_editingDraft is not {SentAtUtc:null}draft)return;
        var context=CurrentMailContext(draft);
        var profile=_viewModel.CurrentEngineerIdentity;
        var contextUnchanged=context==_lastMailContext&&profile==_lastMailProfile;
        // Nothing to do when it is the same draft object and neither the context nor the profile
        // changed.
        if(ReferenceEquals(draft,_lastPresentationDraft)&&contextUnchanged)return;
        // Same context with a different draft instance carrying the same template and language:
        // the draft is only recorded and the list re-synced, without re-rendering.
        if(contextUnchanged&&
           draft.TemplateId!=null&&draft.TemplateId==_lastPresentationDraft?.TemplateId&&
           draft.Language==_lastPresentationDraft.Language)
        {
            _lastPresentationDraft=draft;
            RefreshMailTemplateChoices();
            return;
        }
        // The editor is saved before the cached draft, context and profile are replaced and the
        // draft is re-rendered with the new context.
        SaveEditorToDraft();_lastPresentationDraft=draft;_lastMailContext=context;_lastMailProfile=profile;
        RefreshDraftMailContext(draft,context);
        RefreshMailTemplateChoices();
    }
}
