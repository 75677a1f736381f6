/*
 * Builds the overlay panels this editor uses for its factor settings, the review before Apply, the
 * hand-off to engineering review and the links to source documents. OpenApprovalReview
 * recalculates first and then passes through three gates in order: component blockers, which may
 * be cleared by recording a zero-cost reason that reopens the review; the resolved engineering
 * context; and the confirmation of unreviewed aspects. The methods share the edited item, the
 * current preview, the overlay opened by OpenPanel and closed by CloseOverlay, and the busy flag.
 * ReviewEngineeringAsync is reached from both the approval gate and the references panel.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Wpf.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Key = System.Windows.Input.Key;

namespace RenriRio.Wpf.Controls;

internal sealed partial class QsAnalysisEditor : UserControl, IDisposable
{
    /// <summary>
    /// Opens either the profit panel or the overhead panel, depending on the flag. The overhead
    /// panel also edits the item's nine project percentages. The main value is handed back only
    /// through the save callback, while the other factors are written straight onto the item.
    /// </summary>
    private void OpenFactorSettings(bool profit,decimal current,Action<decimal>save){var p=OpenPanel(profit?L("Profit settings","إعدادات الربح"):L("Overhead & project additions","الأوفرهيد وإضافات المشروع"));if(!profit){
        // This note appears only for an overhead panel whose build-up scope is SupplyOnly. The
        // rates stay editable here, so the stored values survive a later change of scope.
        if(buildUp?.Scope=="SupplyOnly")p.Children.Add(Text(L("Supply Only excludes execution tools, plant, testing contingency and site HSE/QA/BIM percentages. Their configured values are retained. Price any supply-specific service as an explicit supply component.","التوريد فقط يستبعد نسب أدوات التنفيذ ومعداته واحتياطي الاختبارات والسلامة والجودة وBIM بالموقع مع الاحتفاظ بقيمها. أدخل خدمات التوريد كتكلفة توريد صريحة."),12));}
    p.Children.Add(Text(profit?L("Profit is a margin on selling price. The existing whole-unit ceiling rounding is preserved.","الربح هامش من سعر البيع. يستمر التقريب المعتمد لأعلى وحدة كاملة."):L("Existing project percentages remain independent. Direct transportation replaces the transportation percentage when entered.","نسب المشروع الحالية مستقلة. تكلفة النقل المباشرة تحل محل نسبة النقل عند إدخالها."),12));
    // Stored fractions are shown as percentages, and G29 drops trailing zeros, so a current value
    // of 0.15 is displayed as "15".
    var input=Field(p,profit?L("Profit margin (%)","هامش الربح (%)"):L("Overhead (%)","الأوفرهيد (%)"),(current*100).ToString("G29"));var factors=new List<(TextBox Box,Action<decimal> Set)>();
    // Each field is paired with a setter on the item, so the save action can write values back
    // without knowing which rate a field belongs to.
    if(!profit)foreach(var(name,val,set)in new[]{(L("VAT","الضريبة"),item.VatRate,(Action<decimal>)(v=>item.VatRate=v)),(L("Transportation","النقل"),item.TransportationRate,(Action<decimal>)(v=>item.TransportationRate=v)),(L("Storage & handling","التخزين والمناولة"),item.StorageHandlingRate,(Action<decimal>)(v=>item.StorageHandlingRate=v)),(L("Wastage","الهالك"),item.WastageRate,(Action<decimal>)(v=>item.WastageRate=v)),(L("Tools","الأدوات"),item.ToolsRate,(Action<decimal>)(v=>item.ToolsRate=v)),(L("Execution plant","معدات التنفيذ"),item.PlantEquipmentRate,(Action<decimal>)(v=>item.PlantEquipmentRate=v)),(L("Testing contingency","احتياطي الاختبارات"),item.TestingRate,(Action<decimal>)(v=>item.TestingRate=v)),(L("HSE / QA / BIM","السلامة والجودة وBIM"),item.HseQaQcBimRate,(Action<decimal>)(v=>item.HseQaQcBimRate=v)),(L("Risk","المخاطر"),item.RiskContingencyRate,(Action<decimal>)(v=>item.RiskContingencyRate=v))})factors.Add((Field(p,name+" (%)",(val*100).ToString("G29")),set));
    // Every field is checked before anything is assigned, so one invalid entry leaves the item and
    // the callback untouched. Values above 100 are refused, and profit must also stay below 100.
    // Entries are stored as fractions, so "12.5" becomes 0.125. Recalculate runs after the overlay
    // closes so that the preview reflects the new rates.
    var error=Text("",12);error.Foreground=(System.Windows.Media.Brush)Brush("#946200");p.Children.Add(error);PanelActions(p,L("Save settings","حفظ الإعدادات"),()=>{if(!Parse(input.Text,out var pct)||pct>100||(profit&&pct>=100)||factors.Any(f=>!Parse(f.Box.Text,out var v)||v>100)){error.Text=L("Enter valid percentages; profit must be below 100%.","أدخل نسبًا صحيحة؛ يجب أن يقل هامش الربح عن 100%.");return;}foreach(var f in factors){Parse(f.Box.Text,out var v);f.Set(v/100);}save(pct/100);CloseOverlay();Recalculate();});
}

    /// <summary>
    /// Recalculate runs first so that the blockers and the readiness checks read a current preview.
    /// A null preview means the analysis cannot be computed, so only the status message is shown. A
    /// component blocks approval unless it is Priced, ConfirmedZero or Excluded. A zero entry needs
    /// a reason only when it is direct, its amount is exactly 0 and its reason is still empty.
    /// </summary>
    private void OpenApprovalReview(){Recalculate();var p=OpenPanel(L("Review before Apply","المراجعة قبل التطبيق"));if(preview==null){p.Children.Add(Text(message.Text,13));p.Children.Add(Button(L("Close","إغلاق"),CloseOverlay));return;}var blockers=preview.Components.Where(c=>c.State is not (AnalysisInputState.Priced or AnalysisInputState.ConfirmedZero or AnalysisInputState.Excluded)).ToArray();var zeros=Mode.Entries.Where(e=>e.Direct&&e.Amount==0&&e.ZeroReason.Length==0).ToArray();var error=Text("",12);error.Foreground=(System.Windows.Media.Brush)Brush("#946200");
    if(blockers.Length>0){
        foreach(var b in blockers)
        {
            // The label comes from the template component first, then from the scope entry whose
            // id is prefixed with "scope:", and finally from the raw component id with no Arabic
            // text.
            var label=template.Components.FirstOrDefault(c=>c.Id==b.ComponentId)?.Label??Mode.Entries.FirstOrDefault(e=>"scope:"+e.Id==b.ComponentId)?.Label??new BilingualText(b.ComponentId,"");
            // The English text is the blocker's own detail. The Arabic text is chosen from the id
            // prefix and the state, because the detail is only available in English.
            p.Children.Add(Text(label.Display(arabic?"ar":"en")+": "+L(b.Detail,b.ComponentId.StartsWith("scope:")?"حدد مسؤولية التوريد أو التركيب ووثق أساس القرار.":b.State==AnalysisInputState.Unknown?"أدخل تكلفة مباشرة أو حساب كمية صالحًا.":b.State==AnalysisInputState.ZeroNeedsReason?"أدخل التكلفة؛ الحقل الفارغ ليس صفرًا.":"استكمل أساس السعر أو مبرر الصفر."),12));
        }
        // One reason is applied, trimmed, to every unexplained zero. The review is then reopened,
        // so the recalculated blockers are listed again, or the flow moves on to the next gate
        // once none remain. With no zeros, the only option offered is to return to the costs.
        if(zeros.Length>0){var reason=Field(p,L("Reason for explicitly entered zero costs","مبرر التكاليف الصفرية المُدخلة"),"");PanelActions(p,L("Confirm zero basis","تأكيد أساس الصفر"),()=>{if(string.IsNullOrWhiteSpace(reason.Text)){error.Text=L("Enter the actual scope reason.","أدخل مبرر النطاق الفعلي.");return;}foreach(var z in zeros)SetEntry(z with{ZeroReason=reason.Text.Trim()});CloseOverlay();OpenApprovalReview();});}else p.Children.Add(Button(L("Return to costs","العودة للتكاليف"),CloseOverlay));p.Children.Add(error);return;
    }
    // This gate is reached only when no component blockers remain. A family that is missing or
    // cannot be approved, any outstanding reference review, or a testing review still open after
    // the T&C factor's approval stops approval here; an unapproved T&C factor is approved at the
    // review step below.
    var resolved=new GlobalMepPricingContextEngine(vm.State.QsProfile,vm.State.PricingCurrency).Resolve(item);if(resolved.FamilyResolution?.CanApprove!=true||(resolved.ReferenceAssessment?.Review.Count??0)>0||(resolved.TestingAssessment is{RequiresReview:true,Approved:true})){p.Children.Add(Text(L("The item has an unresolved family, reference or testing requirement. Resolve the specific engineering decision before applying a tender rate.","يوجد متطلب لم يُحسم في العائلة أو المراجع أو الاختبارات. احسم القرار الهندسي قبل تطبيق سعر العطاء."),13));
        // The panel's own error text block receives any failure from saving the draft.
        p.Children.Add(Button(L("Open engineering review","فتح المراجعة الهندسية"),async()=>await ReviewEngineeringAsync(error)));
        p.Children.Add(error);p.Children.Add(Button(L("Close","إغلاق"),CloseOverlay));return;
    }
    // One checkbox is created for each aspect that the preview's readiness still lists as
    // unreviewed. Its id is kept alongside it for the review record.
    var checks=new List<(string Id,CheckBox Box)>();p.Children.Add(Text(L("Confirm only the aspects you have actually reviewed. Pricing is per BOQ unit, in project currency and excludes VAT.","أكد فقط الجوانب التي راجعتها فعليًا. التسعير لكل وحدة مقايسة وبعملة المشروع وبدون الضريبة."),12));foreach(var aspect in preview.Readiness.UnreviewedAspects){var cb=new CheckBox{Content=AspectName(aspect),Margin=new Thickness(0,5,0,5)};checks.Add((aspect,cb));p.Children.Add(cb);}
    var source=Field(p,L("Actual document / pricing basis","مرجع المستند / أساس التسعير الفعلي"),"");var reasonText=Field(p,L("Review decision and applicability","قرار المراجعة والانطباق"),"");p.Children.Add(error);
    // Approval needs at least one ticked aspect plus both an evidence source and a decision. One
    // review record is added for each ticked aspect, all sharing the same text and the current
    // Windows user name. A T&C factor needing review is approved first with the same evidence,
    // so the reviews are recorded against the readiness that follows its approval. The approval
    // changes the item's pricing context, so the analysis is reloaded as after a scope change;
    // Apply refuses an analysis opened under the earlier engineering identity.
    PanelActions(p,L("Record review","تسجيل المراجعة"),async()=>{if(!checks.Any(c=>c.Box.IsChecked==true)||string.IsNullOrWhiteSpace(source.Text)||string.IsNullOrWhiteSpace(reasonText.Text)){error.Text=L("Select reviewed aspects and enter their actual evidence and decision.","حدد الجوانب التي راجعتها وأدخل الدليل والقرار الفعليين.");return;}if(resolved.TestingAssessment?.RequiresReview==true){item.CommercialTcConfiguration=TestingCommercialReview.Approve(item,resolved,vm.State.ProjectId,source.Text,resolved.TestingAssessment.Purpose,reasonText.Text,Environment.UserName);await LoadAsync(true);Recalculate();}var readiness=preview.Readiness;foreach(var check in checks.Where(c=>c.Box.IsChecked==true))item.EngineeringCompletenessReviews.Add(EngineeringCompletenessEngine.Record(readiness,check.Id,source.Text,Environment.UserName,reasonText.Text));CloseOverlay();Recalculate();SetMessage(L("Review recorded. Apply Rate shows the exact price change.","تم تسجيل المراجعة. تطبيق السعر يعرض التغيير المحدد."),false);});
}
    /// <summary>
    /// Saves the current draft, including the compiled analysis, a capture of the item edit and the
    /// fingerprint taken when the analysis was opened. It then closes the overlay and raises the
    /// engineering review request. Both of those steps happen only if the save succeeds.
    /// </summary>
    private async Task ReviewEngineeringAsync(TextBlock feedback)
    {
        // The busy flag stops a second click from starting an overlapping save. It is reset in the
        // finally block, so a failed save does not leave the editor locked.
        if(busy)return;
        busy=true;
        try
        {
            await vm.SaveQsAnalysisDraftAsync(sourceItem,instance!,template!,Compile(),AnalysisItemEdit.Capture(item),originalFingerprint);
            CloseOverlay();
            EngineeringReviewRequested?.Invoke();
        }
        catch(Exception ex)
        {
            // The failure is shown in the caller's text block and the overlay stays open, so the
            // user can retry.
            feedback.Text=ex.Message;
        }
        finally
        {
            busy=false;
        }
    }

    /// <summary>
    /// Arabic labels come from a fixed table, with a generic review label for unknown ids. English
    /// labels split the PascalCase id at each lowercase-to-uppercase boundary, so
    /// "FittingsAccessories" becomes "Fittings Accessories".
    /// </summary>
    private string AspectName(string id)=>arabic?id switch{"Identity"=>"هوية البند","Supply"=>"التوريد","Installation"=>"التركيب","FittingsAccessories"=>"القطع والملحقات","Consumables"=>"المستهلكات","Wastage"=>"الهالك","Labour"=>"العمالة","Productivity"=>"الإنتاجية","Equipment"=>"المعدات","TestingCommissioning"=>"الاختبار والتشغيل","Civil"=>"الأعمال المدنية","Architectural"=>"الأعمال المعمارية","MeasurementUnit"=>"وحدة القياس","QuantityBasis"=>"أساس الكمية","Specifications"=>"المواصفات","TechnicalReferences"=>"المراجع الفنية","ProjectVariables"=>"متغيرات المشروع","Exclusions"=>"الاستثناءات","ByOthers"=>"الأعمال بواسطة الغير","PricingEvidence"=>"أساس الأسعار","SpecialistApproval"=>"اعتماد المتخصص",_=>"مراجعة هندسية مطلوبة"}:System.Text.RegularExpressions.Regex.Replace(id,"([a-z])([A-Z])","$1 $2");

    private void AddReferences(Panel panel)
    {
        // Each item reference that is not blank gets a card with its title and value, plus an open
        // button when AddSourceLink accepts the value.
        foreach(var(title,source) in new[]{(L("BOQ source","مصدر المقايسة"),item.SourceFile),(L("Sheet / row","الشيت / الصف"),item.SourceSheet+" / "+item.SourceRow),(L("Specification","المواصفة"),item.Specification),(L("Price reference","مرجع السعر"),item.PriceSourceDocumentPath)})
        {
            if(string.IsNullOrWhiteSpace(source))continue;var row=new StackPanel();row.Children.Add(Text(title,12,true));row.Children.Add(Text(source,12));AddSourceLink(row,source);panel.Children.Add(Card(row,"#F2F6FD"));
        }
        // Family references are found by matching the catalog id to the template id. A null
        // template or no match adds no references.
        var family=RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.Default.Definitions.FirstOrDefault(f=>f.Id==template?.TemplateId);
        foreach(var reference in family?.References??Array.Empty<string>())
        {
            panel.Children.Add(Text(reference,12));AddSourceLink(panel,reference);
        }
        // This button uses the editor's main message block for feedback, because there is no
        // panel-level error text here.
        panel.Children.Add(Button(L("Review engineering requirements","مراجعة المتطلبات الهندسية"),async()=>await ReviewEngineeringAsync(message)));
        if(panel.Children.Count==1)panel.Children.Insert(0,Text(L("No source documents are linked to this item.","لا توجد مستندات مصدر مرتبطة بهذا البند."),13));
    }
    private void AddSourceLink(Panel panel,string source)
    {
        // Only absolute http or https URIs count as web sources.
        var isWeb=Uri.TryCreate(source,UriKind.Absolute,out var sourceUri)&&sourceUri.Scheme is "http" or "https";
        // A local source must be a fully qualified path to an existing file with one of the listed
        // extensions, compared case-insensitively. For example, "C:\Docs\Spec.PDF" qualifies, but
        // a relative path does not.
        var localFile=Path.IsPathFullyQualified(source)&&System.IO.File.Exists(source)&&new[]{".pdf",".xlsx",".xls",".docx",".txt",".png",".jpg",".jpeg"}.Contains(Path.GetExtension(source).ToLowerInvariant());
        if(!isWeb&&!localFile)return;
        // Shell execution opens the source with the system's default handler. A failure to launch
        // it is reported as an error message rather than thrown.
        panel.Children.Add(Button(L("Open source","فتح المصدر"),()=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(source){UseShellExecute=true});}catch(Exception ex){SetMessage(ex.Message,true);}}));
    }
}
