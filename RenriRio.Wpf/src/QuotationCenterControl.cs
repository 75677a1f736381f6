/*
 * Runs the quotation workspace panel. It binds the project's current RFQ context and active batch
 * to the email and scope editors. It starts and awaits background RFQ preparation, keyed by the
 * current selection. It builds draft attachments on a cloned snapshot and then merges them back
 * into the live batch. It also rebuilds the quotations tab into a staged layout with metrics,
 * search, a status filter and a read-only grid. LoadWorkingContext sets _activeBatch, the
 * inclusion map and the loading flag that preparation checks, and the grid filter is reapplied
 * whenever the grid's source changes.
 */
using RenriRio.Core.Domain; using RenriRio.Core.Procurement; using RenriRio.Infrastructure.Email; using RenriRio.Infrastructure.Export; using RenriRio.Wpf.Controls; using System.ComponentModel; using System.Windows; using System.Windows.Controls; using System.Windows.Data; namespace RenriRio.Wpf;
 public sealed partial class QuotationCenterControl : UserControl
{
    private void LoadWorkingContext(ProjectState state)
    {
        // With no RFQ context yet, one is created from the active, non-cancelled batch's source
        // items, or from every item the handoff service resolves when no such batch exists. The
        // batch is then linked to the new context id.
        if (state.Procurement.CurrentRfq is null){
            var activeBatch=state.Procurement.Batches.FirstOrDefault(b=>b.Id==state.Procurement.ActiveBatchId&&!b.IsCancelled);
            state.Procurement.CurrentRfq=new RfqWorkspaceContext{ProjectId=state.ProjectId,BatchId=activeBatch?.Id,ItemIds=activeBatch?.SourceItemIds.ToList()??new QuotationCenterHandoffService().Resolve(state).Items.Select(i=>i.Id).ToList()};
            if(activeBatch is not null)activeBatch.ContextId=state.Procurement.CurrentRfq.Id;
        }
        var context=state.Procurement.CurrentRfq;
        // The context is already on screen, so only a changed handoff revision clears the scope
        // grid source; the other editor state is left as it is.
        if(_displayedContext==context.Id){if(_displayedHandoffRevision!=context.HandoffRevision){_scopeGrid.ItemsSource=null;_displayedHandoffRevision=context.HandoffRevision;}return;}
        // On a context switch, pending mail is flushed for the old context before anything is
        // reset, and any running preparation is cancelled.
        FlushMailOnLeave();_rfqPreparationCancellation?.Cancel();_previewGeneration++;_displayedContext=context.Id;_mailSendOutcome="";_displayedHandoffRevision=context.HandoffRevision;_scopeGrid.ItemsSource=null;
        // TryAdd keeps existing inclusion choices and only seeds new items. For example, with A, B
        // and C resolved, ItemIds {A,C} and B already stored as true, A and C are added as true
        // and B stays true.
        foreach(var item in new QuotationCenterHandoffService().Resolve(state).Items)context.Inclusion.TryAdd(item.Id,context.ItemIds.Contains(item.Id));
        _activeBatch=state.Procurement.Batches.FirstOrDefault(b=>b.Id==context.BatchId&&!b.IsCancelled);
        // _loadingProcurement stays true while the editors are cleared and refilled, so
        // PrepareCurrentRfqAsync returns at once during this window. It is reset before
        // LoadEmailDraft.
        _prepared=null;_preparedSelectionKey="";_rfqPreparationKey="";_loadingProcurement=true;_editingDraft=null;_bodyDirty=false;_mailDirty=false;
        // The first non-deleted draft is selected, or nothing (-1) when there is no active batch.
        _emailSelect.ItemsSource=_activeBatch?.Emails.Where(d=>!d.IsDeleted).ToArray();_emailSelect.SelectedIndex=_activeBatch is null?-1:0;
        _subject.Clear();_body.Clear();_recipient.Clear();_cc.Clear();_bcc.Clear();_loadingProcurement=false;LoadEmailDraft();
    }
    private Task PrepareCurrentRfqAsync()
    {
        if(_loadingProcurement||_resumingBatch)return Task.CompletedTask;var key=CurrentSelectionKey();
        // A running, uncancelled task for the same selection key is returned as is, so repeated
        // calls share one preparation. Any other case cancels and disposes the old token source
        // and starts SyncRfqPushAsync for the new key.
        if(_rfqPreparationTask is{IsCompleted:false}&&_rfqPreparationCancellation?.IsCancellationRequested==false&&_rfqPreparationKey==key)return _rfqPreparationTask;
        _rfqPreparationCancellation?.Cancel();_rfqPreparationCancellation?.Dispose();
        _rfqPreparationCancellation=new CancellationTokenSource();_rfqPreparationKey=key;
        return _rfqPreparationTask=SyncRfqPushAsync(_rfqPreparationCancellation.Token,key);
    }
    private async Task EnsureCurrentRfqAsync()
    {
        // A pending idle refresh is stopped and run right away, so preparation works on current
        // procurement data.
        var state=_viewModel.State;if(_liveRfqIdle.IsEnabled){_liveRfqIdle.Stop();await RefreshProcurementSafelyAsync();}
        // The loop lasts only while the same project state is active. A replaced state ends it
        // with the OperationCanceledException below.
        while(ReferenceEquals(state,_viewModel.State))
        {
            // Polls every 10 ms while a load or batch resume is in progress.
            if(_loadingProcurement||_resumingBatch)await Task.Delay(10);
            else{await PrepareCurrentRfqAsync();
                // Failed throws with the stored failure text, and Preparing returns without
                // waiting. Ready returns only when the active batch matches the context's id and
                // batch id and the current selection key. Otherwise the loop yields and prepares
                // again.
                if(state.Procurement.CurrentRfq is{Status:RfqPreparationStatus.Failed}failed)throw new InvalidOperationException(failed.Failure);
                if(state.Procurement.CurrentRfq is{Status:RfqPreparationStatus.Preparing})return;
                if(state.Procurement.CurrentRfq is{Status:RfqPreparationStatus.Ready} ready&&_activeBatch is{} b&&b.Id==ready.BatchId&&b.ContextId==ready.Id&&b.WorkspaceSelectionKey==CurrentSelectionKey())return;
                await Task.Yield();}
        }
        throw new OperationCanceledException("The active project changed during RFQ preparation.");
    }
    /// <summary>
    /// Attachments are built on a clone on the thread pool, skipping drafts that are deleted,
    /// excluded, or generated-engineering with no source items. If current() is false, the results
    /// are dropped. Otherwise each new generated attachment marks older generated ones for the same
    /// draft as deleted rather than removing them, is added to the live batch, and copies that
    /// draft's DocumentRecipient. The archive is copied last.
    /// </summary>
    private async Task GenerateContextAttachmentsAsync(ProjectState state,RfqBatch batch,Func<bool> current,CancellationToken token){var snapshot=RfqClone(state);snapshot.OutputIdentity=state.OutputIdentity;var copy=snapshot.Procurement.Batches.Single(b=>b.Id==batch.Id);var coordinator=new RfqEmailSendCoordinator(_microsoftEmail,new RfqGroupedWorkbookExporter(),null,null);foreach(var draft in copy.Emails.Where(d=>!d.IsDeleted&&!d.Excluded&&(!d.HasGeneratedEngineering||d.GeneratedSourceItemIds.Count>0))){token.ThrowIfCancellationRequested();var folder=OutboundFolder(copy,draft,"Prepared");await Task.Run(()=>coordinator.CreateOrRefreshAttachment(snapshot,copy,draft,folder),token);}if(!current())return;foreach(var attachment in copy.Attachments.Where(a=>a.IsGeneratedRfq&&!a.IsDeleted)){if(!batch.Attachments.Any(a=>a.Id==attachment.Id&&!a.IsDeleted)){foreach(var old in batch.Attachments.Where(a=>a.IsGeneratedRfq&&a.DraftId==attachment.DraftId&&!a.IsDeleted))old.IsDeleted=true;batch.Attachments.Add(attachment);batch.Emails.Single(d=>d.Id==attachment.DraftId).DocumentRecipient=copy.Emails.Single(d=>d.Id==attachment.DraftId).DocumentRecipient;}}batch.RfqArchive=copy.RfqArchive;}
    private StageSurface CommercialSurface(TabItem tab,string id,string en,string ar,string description,string descriptionAr)
    {
        // The host needs at least two children: the first is hidden, the second is replaced by the
        // new shell at index 1.
        var host=_focusTabHosts[tab];host.Children[0].Visibility=Visibility.Collapsed;host.Children.RemoveAt(1);
        var shell=new Border();var surface=Stage(shell,id,en,ar,description,descriptionAr);Put(host,shell,1);return surface;
    }
    private void CommercialGrid(DataGrid grid,bool readOnly)
    {
        // Unparent comes first because a WPF element can have only one parent. The grid is then
        // set to single selection with rows at least 52 high.
        Unparent(grid);grid.Style=QStyle("QcItemsGrid");grid.IsReadOnly=readOnly;grid.Margin=new Thickness(0);grid.ClearValue(FlowDirectionProperty);grid.SelectionMode=DataGridSelectionMode.Single;grid.MinRowHeight=52;
        // Each text cell shows its own text as a tooltip and takes its flow direction from that
        // text through the QuotationTextDirection converter.
        var textStyle=new Style(typeof(TextBlock),QStyle("QcItemsCellText"));textStyle.Setters.Add(new Setter(ToolTipProperty,new Binding("Text"){RelativeSource=new RelativeSource(RelativeSourceMode.Self)}));
        textStyle.Setters.Add(new Setter(FlowDirectionProperty,new Binding("Text"){RelativeSource=new RelativeSource(RelativeSourceMode.Self),Converter= RenriRio.Wpf.Controls.QuotationTextDirection.Instance}));
        // Only DataGridTextColumn columns get this style; template columns keep their own.
        foreach(var column in grid.Columns.OfType<DataGridTextColumn>())column.ElementStyle=textStyle;ScrollViewer.SetHorizontalScrollBarVisibility(grid,ScrollBarVisibility.Auto);ScrollViewer.SetVerticalScrollBarVisibility(grid,ScrollBarVisibility.Auto);
    }
    private void InstallQuotationPresentationStage()
    {
        var stage=CommercialSurface(QuotationsTab,"QcQuotationsSurface","Quotations","عروض الموردين","Import supplier replies, review commercial values and track quotation status","استيراد ردود الموردين ومراجعة القيم التجارية ومتابعة حالة العروض");
        Unparent(ImportQuoteInlineButton);StageButton(ImportQuoteInlineButton,"QcImportQuotation",true);stage.Actions.Children.Add(ImportQuoteInlineButton);Unparent(ViewQuotationSourceButton);StageButton(ViewQuotationSourceButton,"QcViewQuotationSource");stage.Actions.Children.Add(ViewQuotationSourceButton);
        // The More menu offers an expanded view of this tab and a jump to the History tab.
        stage.Actions.Children.Add(StageMore("QcQuotationsMore",[],("Expand","تكبير",()=>FocusQuotationTab(QuotationsTab,"Supplier Quotations","عروض الموردين")),("History & Audit","السجل والتدقيق",()=>CenterTabs.SelectedItem=HistoryTab)));
        // Three rows: metrics, then the search header, then a star-sized table that takes the
        // remaining height.
        var layout=StageRows(GridLength.Auto,GridLength.Auto,new GridLength(1,GridUnitType.Star));Put(stage.Layout,layout,1);
        Put(layout,Metrics("QcQuoteMetric",(_quotationMetrics[0],"Quotations received","عروض مستلمة",EngineeringIconKind.Report),(_quotationMetrics[1],"Under review","قيد المراجعة",EngineeringIconKind.Review),(_quotationMetrics[2],"Accepted","مقبولة",EngineeringIconKind.Success),(_quotationMetrics[3],"Suppliers","موردون",EngineeringIconKind.Vendor)),0);
        var header=new DockPanel{Margin=new Thickness(0,0,0,10)};
        _quotationSearch=StageSearch("QcQuotationSearch","Search quotation, RFQ or supplier…","بحث عن عرض أو طلب أو مورد…",FilterCommercialQuotations);var searchField=SearchField(_quotationSearch,"Search quotation, RFQ or supplier…","بحث عن عرض أو طلب أو مورد…");DockPanel.SetDock(searchField,Dock.Right);header.Children.Add(searchField);
        // Index 0 is the string "All statuses", followed by each enum value. In
        // FilterCommercialQuotations the nullable cast turns that string into null, which means no
        // status filter.
        _quotationFilter=new ComboBox{Style=QStyle("QuotationSelect"),Width=190,MinHeight=36,Margin=new Thickness(0,2,12,2)};ItemId(_quotationFilter,"QcQuotationStatusFilter");_quotationFilter.Items.Add("All statuses");foreach(SupplierQuotationStatus status in Enum.GetValues<SupplierQuotationStatus>())_quotationFilter.Items.Add(status);_quotationFilter.SelectedIndex=0;_quotationFilter.SelectionChanged+=(_,_)=>FilterCommercialQuotations();header.Children.Add(_quotationFilter);
        var source=ItemLabel("Original and normalized values remain visible","القيم الأصلية والقيم المعدّلة ظاهرة للمراجعة",11,false);source.Foreground=ItemBrush("#52627B");header.Children.Add(source);Put(layout,header,1);
        CommercialGrid(QuotationsGrid,true);ItemId(QuotationsGrid,"QcSupplierQuotations");
        // These indices depend on the grid's declared column order. Column 7 gets no width here
        // because it is replaced below.
        QuotationsGrid.Columns[0].Width=new DataGridLength(1.4,DataGridLengthUnitType.Star);QuotationsGrid.Columns[0].MinWidth=130;QuotationsGrid.Columns[1].Width=115;
        QuotationsGrid.Columns[2].Width=new DataGridLength(1.7,DataGridLengthUnitType.Star);QuotationsGrid.Columns[2].MinWidth=160;QuotationsGrid.Columns[3].Width=48;QuotationsGrid.Columns[4].Width=70;QuotationsGrid.Columns[5].Width=112;QuotationsGrid.Columns[6].Width=125;QuotationsGrid.Columns[8].Width=110;
        // The text column at index 7 is swapped for a template column at the same position,
        // keeping its header.
        var toggle=new DataGridTemplateColumn{Header=QuotationsGrid.Columns[7].Header,Width=112,MinWidth=112,IsReadOnly=true};QuotationsGrid.Columns.RemoveAt(7);QuotationsGrid.Columns.Insert(7,toggle);
        // Fixed widths also become minimum widths, so those columns never shrink; star columns
        // keep the minimums set above.
        foreach(var column in QuotationsGrid.Columns)if(column.Width.IsAbsolute)column.MinWidth=column.Width.Value;
        // The empty-state label shares the grid's cell and overlays it.
        var tableHost=new Grid();tableHost.Children.Add(QuotationsGrid);_quotationEmpty=ItemLabel("No supplier quotations yet. Import a completed supplier workbook to begin.","لا توجد عروض بعد. استورد ملف عرض المورد المكتمل للبدء.",14,false);_quotationEmpty.Margin=new Thickness(35);_quotationEmpty.HorizontalAlignment=HorizontalAlignment.Center;tableHost.Children.Add(_quotationEmpty);
        Put(layout,StageTable(tableHost),2);
        var footer=new DockPanel{Margin=new Thickness(0,11,0,0)};
        var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(actions,Dock.Right);footer.Children.Add(actions);
        Unparent(QuotationStatusSelector);QuotationStatusSelector.Style=QStyle("QuotationSelect");QuotationStatusSelector.Width=155;QuotationStatusSelector.MinHeight=36;QuotationStatusSelector.Margin=new Thickness(4,2,4,2);ItemId(QuotationStatusSelector,"QcSetQuotationStatus");actions.Children.Add(QuotationStatusSelector);
        // Next: Comparison activates stage 5.
        Unparent(UpdateQuotationStatusButton);StageButton(UpdateQuotationStatusButton,"QcUpdateQuotationStatus");actions.Children.Add(UpdateQuotationStatusButton);actions.Children.Add(ItemButton("QcNextComparison","Next: Comparison","التالي: المقارنة",EngineeringIconKind.Forward,()=>ActivateStage(5),true));
        _quotationCount.FontSize=11;_quotationCount.VerticalAlignment=VerticalAlignment.Center;footer.Children.Add(_quotationCount);Put(stage.Layout,footer,2);
        // Reapplies the filter and presentation each time a new items source is assigned, since
        // the filter is set per source view.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty,typeof(DataGrid)).AddValueChanged(QuotationsGrid,(_,_)=>{FilterCommercialQuotations();UpdateCommercialPresentation();});
    }
    private void FilterCommercialQuotations()
    {
        // Returns until the stage is installed, because both controls are created there.
        if(_quotationSearch is null||_quotationFilter is null)return;
        var search=_quotationSearch.Text.Trim();var status=_quotationFilter.SelectedItem as SupplierQuotationStatus?;
        // Matches a case-insensitive substring of the joined quotation reference, RFQ reference,
        // supplier and currency. For example, "usd" matches currency "USD". The fields are joined
        // with spaces, so a search containing a space can span two fields.
        QuotationsGrid.Items.Filter=item=>item is SupplierQuotationRecord quote&&(status is null||quote.Status==status.Value)&&(search.Length==0||$"{quote.QuotationReference} {quote.RfqReference} {quote.SupplierName} {quote.Currency}".Contains(search,StringComparison.OrdinalIgnoreCase));
        UpdateCommercialPresentation();
    }
}
