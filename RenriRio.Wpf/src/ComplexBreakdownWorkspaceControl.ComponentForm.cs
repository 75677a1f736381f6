/*
 * Renders the engineering part of the complex breakdown workspace: a scope add-on summary for the
 * current BOQ item, and in-place forms for engineering assumptions, cost components and scope
 * decisions. BuildScopes draws the summary and records which item, add-on list, analysis and
 * language it drew, so it can skip redundant rebuilds; its buttons lead through OpenAddOn to
 * OpenComponentForm. Each form is assembled with FormHeading and FormInput, shown on the shared
 * _editSurface by ShowForm, and removed by CloseComponentForm. Saving goes through the view
 * model's async methods wrapped in Run. The component form relies on the _renderedScope reference
 * that BuildScopes keeps, to refuse a confirmation after the row changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf
{
    public sealed partial class ComplexBreakdownWorkspaceControl
    {
        /// <summary>
        /// Adds or replaces one named engineering input on the item's analysis, through the view
        /// model, so the edit is applied with the given description. The applied value itself is
        /// not recalculated here; the analysis is only flagged for recalculation.
        /// </summary>
        private Task SaveAssumption(BoqItem item,string key,decimal value,string unit,string reason)
        {
            // All three text parts are required before any change is made, so a blank name, unit
            // or basis never reaches the analysis.
            if (string.IsNullOrWhiteSpace(key)||string.IsNullOrWhiteSpace(unit)||string.IsNullOrWhiteSpace(reason))
                throw new ArgumentException(L("An assumption needs a name, unit and engineering basis.","يلزم اسم ووحدة وأساس هندسي للافتراض."));
            return _vm.ApplyEngineeringAnalysisAsync(item,target=>{
                // An item with no analysis yet starts from a new EngineeringPriceAnalysis. The
                // stored name and unit are trimmed, and the basis text serves both as the evidence
                // reference and as the input's reason.
                var current=target.EngineeringAnalysis??new EngineeringPriceAnalysis();var input=new EngineeringInput(key.Trim(),value,unit.Trim(),ManualEvidence(reason),reason);
                // Names are matched ignoring case, so "Waste" replaces an existing "waste" in the
                // same position in the list. An unknown name is appended at the end.
                var inputs=current.Inputs.Any(existing=>existing.Key.Equals(key,StringComparison.OrdinalIgnoreCase))
                    ? current.Inputs.Select(existing=>existing.Key.Equals(key,StringComparison.OrdinalIgnoreCase)?input:existing).ToArray()
                    : current.Inputs.Append(input).ToArray();
                // The recommendation is marked stale only when one exists. The logged decision
                // records FinalAppliedValue as both its old and new value, because an assumption
                // edit does not move the applied value.
                target.EngineeringAnalysis=current with { Inputs=inputs,NeedsRecalculation=true,RecommendationIsStale=current.Recommendation!=null,
                    Decisions=current.Decisions.Append(new EngineeringAnalysisDecision("Edit engineering input",current.FinalAppliedValue,current.FinalAppliedValue,unit,Environment.UserName,key+": "+reason,DateTimeOffset.UtcNow,current.Recommendation,null)).ToArray()};
                // Raises the item's change notification after the analysis object has been
                // swapped, so bound views see the new inputs.
                target.NotifyEngineeringChanged();
            },"Engineer assumption changed; applied quantities and recommendations retained");
        }

        /// <summary>
        /// Builds a four-field form: name, value, unit and basis. Nothing is written until Save is
        /// pressed.
        /// </summary>
        private void OpenAssumptionForm(BoqItem item)
        {
            var panel=FormHeading(L("Engineering assumption","افتراض هندسي"));
            var key=FormInput(panel,L("Input name","اسم المدخل"),"");
            var value=FormInput(panel,L("Value","القيمة"),"");
            var unit=FormInput(panel,L("Unit","الوحدة"),"");
            var reason=FormInput(panel,L("Engineering basis / source","الأساس الهندسي / المصدر"),"");
            // The value is parsed with the current culture before SaveAssumption is called. A
            // non-numeric value throws inside the lambda passed to Run, so SaveAssumption never
            // runs for it.
            panel.Children.Add(TenderWorkspaceUi.Button(L("Save assumption","حفظ الافتراض"),()=>Run(()=>SaveAssumption(item,key.Text,
                MainWindow.TryParseValidatedBreakdownDecimal(value.Text,System.Globalization.CultureInfo.CurrentCulture,out var quantity)?quantity:throw new ArgumentException(L("Enter a numeric assumption value.","أدخل قيمة رقمية للافتراض.")),
                unit.Text,reason.Text)),primary:true));
            ShowForm(panel);
        }

        /// <summary>
        /// Wraps free text typed by the engineer as evidence at the EngineerInput level. The
        /// trimmed text is used for two of its fields.
        /// </summary>
        private static EngineeringEvidenceReference ManualEvidence(string reference)=>new EngineeringEvidenceReference(
            "Engineer input",string.Empty,reference.Trim(),reference.Trim(),EngineeringEvidenceLevel.EngineerInput,1,true);

        /// <summary>
        /// Rebuilds the scope add-on summary for the current item: a review button, the add-ons
        /// still not included, saved decisions, and the tender notes.
        /// </summary>
        private void BuildScopes()
        {
            // Skipped while the user has keyboard focus inside the panel, so clearing the children
            // does not pull focus away from a control in use.
            if(_scope.IsKeyboardFocusWithin)return;
            var item=_item;if(item==null){_scope.Children.Clear();_scopeItem=null;return;}
            // Nothing changes when the item, its add-on collection, its analysis and the language
            // are the same references and values as at the last build. A replaced collection or
            // analysis object forces a redraw.
            if(ReferenceEquals(_scopeItem,item)&&ReferenceEquals(_renderedScope,item.ScopeAddOns)&&ReferenceEquals(_scopeAnalysis,item.EngineeringAnalysis)&&_scopeArabic==_arabic)
                return;
            // These fields are recorded before drawing. OpenComponentForm later compares
            // _renderedScope with the item's current add-ons.
            _scopeItem=item;_renderedScope=item.ScopeAddOns;_scopeAnalysis=item.EngineeringAnalysis;_scopeArabic=_arabic;
            _scope.Children.Clear();
            var review=TenderWorkspaceUi.Button(L("Engineering review / T&C","المراجعة الهندسية / الاختبار"),
                ()=>OpenAnalysis(),primary:false);
            review.MinHeight=27;review.FontSize=11;_scope.Children.Add(review);
            var scopes=item.ScopeAddOns?.Items??Array.Empty<ScopeAddOn>();
            // Every status in this list, and a Recommended add-on not yet accepted (priced), counts
            // as "not included" and gets a review button. Statuses in neither this list nor the
            // saved list are not drawn.
            var detected=scopes.Where(scope=>scope.Status is ScopeAddOnStatus.Detected or ScopeAddOnStatus.Review or ScopeAddOnStatus.PricingRequired or ScopeAddOnStatus.EvidenceRequired
                ||scope.Status==ScopeAddOnStatus.Recommended&&!scope.Accepted).ToArray();
            // The header count covers only the add-ons selected just above. With two of them it
            // reads "2 not included".
            _scope.Children.Add(EngineeringWorkspaceUi.Text(L($"Scope add-ons · {detected.Length} not included",$"إضافات النطاق · {detected.Length} غير مشمولة"),11,true,"#986717"));
            var actions=new StackPanel();
            foreach(var scope in detected)
            {
                var row=new DockPanel{Margin=new Thickness(0,2,0,2)};
                var action=TenderWorkspaceUi.Button(L("Review / include","مراجعة / اعتماد"),()=>OpenAddOn(scope),primary:false);
                action.MinHeight=25;action.FontSize=10.5;action.Padding=new Thickness(5,2,5,2);DockPanel.SetDock(action,Dock.Right);row.Children.Add(action);
                var name=EngineeringWorkspaceUi.Text(EngineeringWorkspaceUi.ScopeName(scope,_arabic),11,color:"#082B58");name.ToolTip=scope.Reason;row.Children.Add(name);actions.Children.Add(row);
            }
            // A closed section, rather than hidden overflow, makes longer scope lists reachable.
            if(detected.Length<=2)_scope.Children.Add(actions);
            else _scope.Children.Add(new Expander{Header=L("Review recommendations and evidence","مراجعة التوصيات والأدلة"),Content=actions,
                Style=TenderWorkspaceUi.Style("ComplexExpander"),FontSize=10.5});
            // Decided add-ons are listed as plain text with their status, without action buttons.
            var savedScope=scopes.Where(scope=>scope.Status is ScopeAddOnStatus.Included
                or ScopeAddOnStatus.IncludedElsewhere or ScopeAddOnStatus.Ignored or ScopeAddOnStatus.Manual).ToArray();
            if(savedScope.Length!=0)
            {
                var savedList=new StackPanel();
                foreach(var scope in savedScope)
                    savedList.Children.Add(EngineeringWorkspaceUi.Text(EngineeringWorkspaceUi.ScopeName(scope,_arabic)+" · "+
                        EngineeringWorkspaceUi.Status(scope.Status,_arabic),10.5,color:"#657B96"));
                _scope.Children.Add(new Expander{Header=L($"Saved scope decisions ({savedScope.Length})",$"قرارات النطاق المحفوظة ({savedScope.Length})"),
                    Content=savedList,Style=TenderWorkspaceUi.Style("ComplexExpander"),FontSize=10.5});
            }
            // Notes are cut to about one trimmed line, at most 30 units high, so long notes do not
            // push the panel taller.
            var longNotes=Bound("TenderNotes",10.5);longNotes.TextTrimming=TextTrimming.CharacterEllipsis;longNotes.MaxHeight=30;longNotes.Margin=new Thickness(0,3,0,0);_scope.Children.Add(longNotes);
        }

        // Opens add-on review through the same analysis shell used by the normal
        // engineering flow.
        public void OpenAddOn(ScopeAddOn scope)
        {
            OpenAnalysis();
            OpenComponentForm(null,scope);
        }

        /// <summary>
        /// Builds the component editor. It fills its fields from an existing component when
        /// editing, or from a scope add-on when pricing one. Passing neither gives an empty new
        /// component.
        /// </summary>
        private void OpenComponentForm(EngineeringCostComponent? existing,ScopeAddOn? scope=null)
        {
            var target=_item;
            // With no current item there is nothing to attach a component to, so no form opens.
            if(target==null)return;
            var panel=FormHeading(scope==null?L("Component details","تفاصيل المكون"):EngineeringWorkspaceUi.ScopeName(scope,_arabic));
            panel.Children.Add(EngineeringWorkspaceUi.Text(L("Confirm scope, quantity basis and price before this enters the rate.","اعتمد النطاق وأساس الكمية والسعر قبل إضافته للتكلفة."),11,false,"#7A6A43"));
            var name=TenderWorkspaceUi.Input(existing?.Name??scope?.DisplayName??"","Component name");
            var kind=new ComboBox{Style=TenderWorkspaceUi.Style("TenderComboBox"),ItemsSource=Enum.GetValues<EngineeringCostKind>(),SelectedItem=existing?.Kind??EngineeringCostKind.MaterialWaste};
            var itemBasis=new[]{L("Per BOQ unit","لكل وحدة مقايسة"),L("Whole BOQ item","إجمالي بند المقايسة"),L("Applied analysis driver","كمية التحليل المعتمدة")};
            // A scope add-on is always priced per whole BOQ item, and the basis list is locked.
            // Otherwise a new component or one using the BOQ quantity shows index 0; one using the
            // analysis quantity shows index 2; any other shows index 1.
            var basis=new ComboBox{Style=TenderWorkspaceUi.Style("TenderComboBox"),ItemsSource=itemBasis,
                SelectedIndex=scope!=null?1:(existing?.UsesBoqQuantity??false)||existing==null?0:existing.UsesAnalysisQuantity?2:1,IsEnabled=scope==null};
            // The custom format prints a decimal without trailing zeros, up to 28 decimal places,
            // so 2.50 shows as "2.5".
            var quantity=TenderWorkspaceUi.Input((existing?.FixedQuantity??scope?.FinalQuantity)?.ToString("0.############################")??"","Component quantity");
            var factor=TenderWorkspaceUi.Input((existing?.QuantityFactor??1).ToString("0.############################"),"Quantity multiplier");
            var physicalUnit=TenderWorkspaceUi.Input(existing?.Unit??scope?.FinalUnit??"","Physical unit");
            var rate=TenderWorkspaceUi.Input(existing?.UnitRate.ToString("0.############################")??"","Unit rate");
            var reference=TenderWorkspaceUi.Input(existing?.PriceEvidence?.Locator??"","Rate reference");var reason=TenderWorkspaceUi.Input(existing?.AdditionalScopeReason??scope?.Reason??"","Engineering reason");
            var grid=new Grid{Margin=new Thickness(0,8,0,8)};grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Lists nine label and editor pairs, laid out two per row in the loop below.
            var fields=new[]{(L("Name","الاسم"),(FrameworkElement)name),(L("Cost category","فئة التكلفة"),(FrameworkElement)kind),(L("Quantity basis","أساس الكمية"),(FrameworkElement)basis),
                (L("Quantity","الكمية"),(FrameworkElement)quantity),(L("Physical unit","الوحدة الفعلية"),(FrameworkElement)physicalUnit),(L("Quantity multiplier","معامل الكمية"),(FrameworkElement)factor),
                (L("Unit rate","سعر الوحدة"),(FrameworkElement)rate),(L("Price reference / manual basis","مرجع السعر / الأساس اليدوي"),(FrameworkElement)reference),(L("Reason / quantity basis","السبب / أساس الكمية"),(FrameworkElement)reason)};
            // A new row is added on each even index. Index 8, the reason field, lands alone on row
            // 4 and spans both columns.
            for(int index=0;index<fields.Length;index++){
                if(index%2==0)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
                var box=new StackPanel{Margin=new Thickness(0,0,8,7)};box.Children.Add(EngineeringWorkspaceUi.Text(fields[index].Item1,10,color:"#5F7896"));box.Children.Add(fields[index].Item2);
                Grid.SetRow(box,index/2);Grid.SetColumn(box,index%2);if(index==fields.Length-1)Grid.SetColumnSpan(box,2);grid.Children.Add(box);
            }
            panel.Children.Add(grid);
            // Deferring the call to Background priority lets the combo box finish its selection
            // change before defaults are filled in. The direct call handles the form's opening
            // state.
            basis.SelectionChanged+=(_,_)=>Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,IncludePhysicalUnit);IncludePhysicalUnit();
            void IncludePhysicalUnit(){
                // Acts only after the user picks "Whole BOQ item" with focus in the combo box.
                // Empty quantity, multiplier and rate then become "1", and an empty unit takes the
                // item's unit. Fields that already hold text are kept.
                if(!basis.IsKeyboardFocusWithin||basis.SelectedIndex!=1)return;
                if(string.IsNullOrWhiteSpace(quantity.Text))quantity.Text="1";
                if(string.IsNullOrWhiteSpace(physicalUnit.Text))physicalUnit.Text=target.Unit;
                if(string.IsNullOrWhiteSpace(factor.Text))factor.Text="1";
                if(string.IsNullOrWhiteSpace(rate.Text))rate.Text="1";
            }
            // For scope add-ons the replace option is disabled, so their components are always
            // additional.
            var replacesBase=new CheckBox{Content=L("Replace this category's saved base input","استبدال المدخل الأساسي لهذه الفئة"),IsChecked=existing?.ReplacesBaseRate??false,
                IsEnabled=scope==null,FontSize=11,Margin=new Thickness(0,0,0,6)};
            panel.Children.Add(replacesBase);
            var accepted=new CheckBox{Content=L("I confirm this scope and price; it is not counted elsewhere.","أعتمد النطاق والسعر؛ والتكلفة غير مكررة في موضع آخر."),FontSize=11,
                Margin=new Thickness(0,0,0,8)};
            panel.Children.Add(accepted);
            var actionsPanel=new WrapPanel();
            actionsPanel.Children.Add(TenderWorkspaceUi.Button(L("Confirm component","اعتماد المكون"),()=>Run(async()=>{
                // BuildScopes stores the add-on reference it drew. A different reference now means
                // the row was re-analysed while the form was open, so nothing is applied.
                if(_renderedScope!=target.ScopeAddOns)throw new InvalidOperationException(L("The BOQ row analysis changed while this component form was open. Nothing was applied; review the components again first.","تغيّر تحليل بند المقايسة أثناء فتح نموذج المكون. لم يُطبّق أي شيء؛ راجع المكونات أولاً."));
                // The quantity and the multiplier must parse and be strictly positive, while the
                // rate may be zero. A quantity of 0 is rejected, but a rate of 0 is accepted.
                if(!MainWindow.TryParseValidatedBreakdownDecimal(quantity.Text,System.Globalization.CultureInfo.CurrentCulture,out decimal qty)||qty<=0)throw new ArgumentException(L("Enter a valid quantity greater than zero.","أدخل كمية صحيحة أكبر من صفر."));
                if(!MainWindow.TryParseValidatedBreakdownDecimal(factor.Text,System.Globalization.CultureInfo.CurrentCulture,out decimal multiplier)||multiplier<=0)throw new ArgumentException(L("Enter a valid quantity multiplier greater than zero.","أدخل معامل كمية صحيحًا أكبر من صفر."));
                // Only the whole-item basis, index 1, requires a physical unit. The per-unit and
                // analysis bases may leave it blank.
                if(basis.SelectedIndex==1&&string.IsNullOrWhiteSpace(physicalUnit.Text))throw new ArgumentException(L("A component applied to an entire BOQ item needs its physical unit.","يلزم إدخال الوحدة الفعلية عند تطبيق المكون على بند المقايسة كله."));
                if(!MainWindow.TryParseValidatedBreakdownDecimal(rate.Text,System.Globalization.CultureInfo.CurrentCulture,out decimal cost)||cost<0)throw new ArgumentException(L("Enter a valid non-negative unit rate.","أدخل سعرًا صحيحًا غير سالب."));
                if(!accepted.IsChecked.GetValueOrDefault())throw new InvalidOperationException(L("Confirm that this scope and cost are not already included elsewhere before pricing.","اعتمد أن هذا النطاق والتكلفة غير مشمولين سابقًا قبل التسعير."));
                // An edit keeps the existing component's Id, so the confirmed component takes that
                // component's place; a new component gets a new Guid.
                var component=new EngineeringCostComponent{Id=existing?.Id??Guid.NewGuid(),Name=name.Text.Trim(),
                    Kind=replacesBase.IsChecked==true?existing?.Kind??EngineeringCostKind.Other:(EngineeringCostKind)kind.SelectedItem,
                    Participation=replacesBase.IsChecked==true?EngineeringCostParticipation.IncludedInBoq:EngineeringCostParticipation.Additional,UsesBoqQuantity=basis.SelectedIndex==0,UsesAnalysisQuantity=basis.SelectedIndex==2,
                    FixedQuantity=qty,Unit=physicalUnit.Text.Trim(),UnitRate=cost,QuantityFactor=multiplier,PriceEvidence=ManualEvidence(reference.Text),
                    AdditionalScopeReason=reason.Text.Trim(),QuantityBasis=reason.Text.Trim(),ReplacesBaseRate=replacesBase.IsChecked==true,ScopeId=scope?.Id??"",
                    Engineer=Environment.UserName,ApprovedAtUtc=DateTimeOffset.UtcNow};
                // A scope add-on is confirmed with its quantity already multiplied by the factor; a
                // plain component is added beside the base rate, or replaces it through the assembly service.
                if(scope!=null)
                    await _vm.ConfirmTenderScopePriceAsync(target,scope,component.Kind,qty*multiplier,component.Unit,cost,component.PriceEvidence,component.AdditionalScopeReason);
                else
                    await _vm.ApplyEngineeringAnalysisAsync(target,item=>{
                        // A replacing component goes through the assembly service as part of the
                        // BOQ rate. Any other component is added by the price analysis service as
                        // an extra cost.
                        if(component.ReplacesBaseRate)EngineeringAssemblyService.ConfirmIncludedComponent(item,component);
                        else EngineeringPriceAnalysisService.AddComponent(item,component);
                    },"Confirm component scope and cost");
            }),primary:true));
            // These buttons record a decision without a price, and they do not require the
            // confirmation box or the change check above.
            if(scope!=null)
            {
                // Each choice records its engineering reason.
                var statuses=new[]{("Ignore","تجاهل",ScopeAddOnStatus.Ignored),("Included elsewhere","مشمول بموضع آخر",ScopeAddOnStatus.IncludedElsewhere),("Needs review","يحتاج مراجعة",ScopeAddOnStatus.Review)};
                // The reason text is passed twice into the decision, and every decision is logged
                // under the current Windows user name with a UTC time.
                foreach(var (english,arabic,state) in statuses)
                    actionsPanel.Children.Add(TenderWorkspaceUi.Button(L(english,arabic),() =>
                        Run(() => _vm.ConfirmScopeDecisionAsync(target,scope.Id,new ScopeEngineerDecision(state,false,null,null,null,reason.Text,reason.Text,true,false,Environment.UserName,DateTimeOffset.UtcNow))),primary:false));
            }
            panel.Children.Add(actionsPanel);ShowForm(panel);
        }

        /// <summary>
        /// Returns a panel that already holds the title and a Back / cancel button, which closes
        /// the form. Callers add their fields below it.
        /// </summary>
        private StackPanel FormHeading(string title)
        {
            var result=new StackPanel();var row=new DockPanel{Margin=new Thickness(0,0,0,9)};
            var back=TenderWorkspaceUi.Button(L("Back / cancel","رجوع / إلغاء"),CloseComponentForm,primary:false);DockPanel.SetDock(back,Dock.Right);row.Children.Add(back);
            row.Children.Add(EngineeringWorkspaceUi.Text(title,15,true,"#082B58"));result.Children.Add(row);return result;
        }

        /// <summary>
        /// Adds a label and a text box to the given panel, and returns the box so the caller can
        /// read its text later.
        /// </summary>
        private TextBox FormInput(Panel panel,string label,string value)
        {
            panel.Children.Add(EngineeringWorkspaceUi.Text(label,10.5,color:"#647D99"));var input=TenderWorkspaceUi.Input(value,label);input.Margin=new Thickness(0,3,0,9);panel.Children.Add(input);return input;
        }

        /// <summary>
        /// Places the form in a scrolling area above a hidden error line, and shows it on the
        /// shared edit surface, replacing any form already there.
        /// </summary>
        private void ShowForm(UIElement content)
        {
            var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            grid.Children.Add(new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
            // The error line starts collapsed and is tagged "FormError".
            var message=EngineeringWorkspaceUi.Text("",11,color:"#A33939");message.Tag="FormError";message.TextWrapping=TextWrapping.Wrap;message.Margin=new Thickness(0,8,0,0);message.Visibility=Visibility.Collapsed;Grid.SetRow(message,1);grid.Children.Add(message);
            _editSurface.Child=grid;_editSurface.Visibility=Visibility.Visible;
            // The open form is kept in _draftEditors under the current item's Id.
            if(_item!=null)_draftEditors[_item.Id]=(UIElement)_editSurface.Child;
            ModernWorkspacePopup.AnimateIn(_editSurface);
        }


        /// <summary>
        /// Removes the current item's kept form, hides the edit surface and the message, and then
        /// asks for a refresh so the workspace redraws from the item's saved state.
        /// </summary>
        private void CloseComponentForm(){
            if(_item!=null)_draftEditors.Remove(_item.Id);
            _editSurface.Child=null;
            _editSurface.Visibility=Visibility.Collapsed;
            _message.Visibility=Visibility.Collapsed;
            QueueRefresh();
        }
    }
}
