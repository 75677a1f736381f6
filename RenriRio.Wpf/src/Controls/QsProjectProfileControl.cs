/*
 * Edits the project's QS pricing profile in a scrolling form: project basis, commercial and tender
 * basis, execution basis, codes and standards, and document evidence counts. The constructor fills
 * every control from vm.State.QsProfile and keeps working copies of the pricing basis, standards
 * and documents in fields, which the auto-detect and codes-manager popups can replace. Saving
 * validates the date and USD rate, builds a new profile with record with-expressions, and asks the
 * view model for a pricing impact preview. That preview is shown in a popup, and only if the user
 * applies it does the profile go to the view model with the chosen currency and Saved fire.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;
using Microsoft.Win32;
using System.Globalization;
namespace RenriRio.Wpf.Controls;

internal sealed class QsProjectProfileControl:UserControl
{
    /// <summary>
    /// profile is the profile read once at construction and is the base for every saved copy;
    /// arabic selects the text returned by L and the flow direction.
    /// </summary>
    private readonly MainViewModel vm; private readonly bool arabic; private readonly QsProjectProfile profile;
    /// <summary>
    /// Working copies that the popups replace and the save handler reads, so a popup's changes
    /// persist only when the whole profile is saved.
    /// </summary>
    private PricingBasisSettings basis; private List<ProjectStandardSelection> standards; private List<IndexedProjectDocument> documents;
    /// <summary>
    /// status is the single message line shared by save, auto-detect and error reporting; Saved is
    /// raised only after SaveQsProfileAsync has completed.
    /// </summary>
    private readonly TextBlock status; public event Action? Saved;
    /// <summary>
    /// Standards and documents are copied into new lists, so edits made here do not reach the
    /// profile's own lists before saving.
    /// </summary>
    public QsProjectProfileControl(MainViewModel vm,bool arabic){this.vm=vm;this.arabic=arabic;profile=vm.State.QsProfile;basis=profile.PricingBasis;standards=basis.Standards.ToList();documents=basis.Documents.ToList();FlowDirection=arabic?FlowDirection.RightToLeft:FlowDirection.LeftToRight;
        var stack=new StackPanel{Margin=new(16,8,16,18)}; Content=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
        stack.Children.Add(Notice(L("PROJECT PRICING CONTEXT","سياق تسعير المشروع"),L("This surface feeds the approved Phase A engine. Country and currency remain independent.","تغذي هذه الواجهة محرك المرحلة A المعتمد. تظل الدولة والعملة مستقلتين.")));
        // The leading "Not specified" option has an empty code, so a profile with no country
        // selects it, and saving with it selected stores an empty country.
        var countries=QsProfileResolver.Countries.Select(c=>new Option(c.Code,arabic?c.Ar:c.En)).Prepend(new Option("",L("Not specified","غير محدد"))).Cast<object>().ToArray();
        // Arabic names come from LocalizedCurrencyNameConverter; the combo selects and returns by
        // Code, so the project currency matches by code rather than by object.
        var country=Combo(countries,profile.Country,nameof(Option.Name),nameof(Option.Code)); var currencies=vm.CurrencyOptions.Select(c=>new Option(c.Code,arabic?(string)new LocalizedCurrencyNameConverter{Language=AppLanguage.Arabic}.Convert(c,typeof(string),null,CultureInfo.InvariantCulture)!:c.DisplayName)).Cast<object>().ToArray();
        // The date is shown in the same invariant yyyy-MM-dd format that the save handler
        // requires, so an untouched date always parses.
        var currency=Combo(currencies,vm.ProjectCurrency,nameof(Option.Name),nameof(Option.Code)); var date=Input(profile.PricingDate.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
        // The items are the raw strings "Metric" and "Imperial", and the save handler stores
        // SelectedItem's text.
        var units=Combo(new object[]{"Metric","Imperial"},profile.UnitSystem); LocalizationService.LocalizeChoicePresentation(units);
        var language=Combo(new object[]{new Option("en","English"),new Option("ar","العربية"),new Option("auto",L("Auto — BOQ language","تلقائي — لغة المقايسة"))},profile.Language,nameof(Option.Name),nameof(Option.Code));
        stack.Children.Add(Section(L("PROJECT BASIS","أساس المشروع"),L("Location, monetary and workbook defaults","الإعدادات المكانية والنقدية وإعدادات المصنف"),Field(L("Country","الدولة"),country),Field(L("Currency · independent","العملة · مستقلة"),currency),Field(L("Pricing date","تاريخ التسعير"),date),Field(L("Unit system","نظام الوحدات"),units),Field(L("Excel language","لغة Excel"),language)));
        // Editable combos offer these values only as suggestions; whatever text is typed is saved
        // after trimming.
        var projectType=Combo(new object?[]{"Residential","Commercial","Hospitality","Healthcare","Industrial","Infrastructure"},profile.ProjectType,editable:true);
        var contract=Combo(new object?[]{"Unit Rate","Lump Sum","Mixed"},profile.ContractPricingType,editable:true);
        // Save stores the selected enum value, or the enum's default when the selection is not a
        // CommercialScope.
        var scope=Combo(Enum.GetValues<CommercialScope>().Cast<object>(),profile.CommercialScope); LocalizationService.LocalizeChoicePresentation(scope);
        stack.Children.Add(Section(L("COMMERCIAL BASIS","الأساس التجاري"),L("Commercial selections remain separate from engineering responsibility","تظل الاختيارات التجارية منفصلة عن المسؤولية الهندسية"),Field(L("Project type","نوع المشروع"),projectType),Field(L("Contract / pricing type","نوع العقد / التسعير"),contract),Field(L("Commercial scope","النطاق التجاري"),scope)));
        // A profile with no commercial basis starts the tender inputs from a new
        // TenderCommercialBasis; on save a new one is always built from the inputs.
        var commercial = profile.CommercialBasis ?? new TenderCommercialBasis();
        // The rate is shown with the invariant culture, and a null rate shows as blank, which
        // saves back as null.
        var fx=Input(commercial.UsdExchangeRate?.ToString(CultureInfo.InvariantCulture)??""); var tax=Combo(new object?[]{"Project Specific","Included","Excluded","Not Applicable"},commercial.TaxTreatment,editable:true); var validity=Input(commercial.QuotationValidity);
        var fuel=Input(commercial.FuelBasis); var fuelUnit=Input(commercial.FuelUnit); var freight=Input(commercial.FreightBasis); var customs=Input(commercial.CustomsBasis); var escalation=Input(commercial.EscalationBasis);
        stack.Children.Add(Section(L("TENDER PRICING BASIS","أساس تسعير العطاء"),L("Only explicit tender values override the selected country pack; blank values remain unspecified.","قيم العطاء الصريحة فقط تتجاوز حزمة الدولة؛ وتظل القيم الفارغة غير محددة."),Field(L("USD FX to base currency","سعر الدولار للعملة الأساسية"),fx),Field(L("Tax / VAT treatment","معالجة الضريبة"),tax),Field(L("Quotation validity","صلاحية العرض"),validity),Field(L("Fuel basis","أساس الوقود"),fuel),Field(L("Fuel unit","وحدة الوقود"),fuelUnit),Field(L("Freight basis","أساس الشحن"),freight),Field(L("Customs / import basis","أساس الجمارك / الاستيراد"),customs),Field(L("Escalation","التصعيد"),escalation)));
        var region=Input(basis.Region); var jurisdiction=Input(basis.Jurisdiction); var authority=Input(basis.Authority);
        var civil=Check(L("Associated civil work included","الأعمال المدنية المصاحبة مشمولة"),profile.Dynamic.DefaultScope.CivilIncluded); var architectural=Check(L("Associated architectural work included","الأعمال المعمارية المصاحبة مشمولة"),profile.Dynamic.DefaultScope.ArchitecturalIncluded);
        var stages=new WrapPanel(); List<(WorkStage Stage,CheckBox Box)> stageChoices=new();
        // WorkStage.Unclassified is excluded from the choices, so it can never be saved as a selected
        // stage.
        foreach(var stage in Enum.GetValues<WorkStage>().Where(s=>s!=WorkStage.Unclassified)){var check=Check(arabic?WorkStageDisplayNames.Arabic(stage):WorkStageDisplayNames.English(stage),profile.WorkStages.Contains(stage));stageChoices.Add((stage,check));stages.Children.Add(check);}
        var association=new WrapPanel(); association.Children.Add(civil); association.Children.Add(architectural);
        stack.Children.Add(Section(L("EXECUTION BASIS","أساس التنفيذ"),L("Work stages and associated-work responsibility","مراحل العمل ومسؤولية الأعمال المصاحبة"),Field(L("Region / Emirate","المنطقة / الإمارة"),region),Field(L("Jurisdiction","الاختصاص المحلي"),jurisdiction),Field(L("Authority","الجهة المختصة"),authority),Wide(L("Default work stages","مراحل العمل الافتراضية"),stages),Wide("",association)));
        var codesSummary=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brush("#315677"),FontSize=11.5};
        // The local function reads the basis and standards fields at call time, so after a popup
        // replaces them the text shows the new counts; for example, three standards with two
        // active give "2 active".
        void RefreshSummary()=>codesSummary.Text=L($"Country Pack {basis.CountryPackVersion} · Registry {basis.StandardsRegistryVersion} · {standards.Count(s=>s.IsActive)} active · partial coverage",$"حزمة الدولة {basis.CountryPackVersion} · السجل {basis.StandardsRegistryVersion} · {standards.Count(s=>s.IsActive)} نشط · تغطية جزئية");
        // The manager gets the country currently selected in the form, or profile.Country when
        // nothing is selected.
        RefreshSummary(); var manage=Button(L("Manage Codes & Standards","إدارة الأكواد والمعايير")); manage.Click+=(_,_)=>OpenManager(country.SelectedValue?.ToString()??profile.Country,RefreshSummary);
        var detect=Button(L("Auto Detect from Specs","اكتشاف تلقائي من المواصفات")); detect.Click+=async(_,_)=>await AutoDetect(detect,RefreshSummary);
        // The box starts checked only when the registry already has this version, and it is then
        // locked; when it is checked at save time, StandardsExpansion.Enable is applied to the
        // basis.
        var expanded=Check(L("Use verified standards expansion A2","استخدام توسعة المعايير المعتمدة A2"),basis.StandardsRegistryVersion=="2026.09.10.2"); if(expanded.IsChecked==true)expanded.IsEnabled=false;
        var actions=new WrapPanel();actions.Children.Add(manage);actions.Children.Add(detect);
        stack.Children.Add(Section(L("CODES & STANDARDS","الأكواد والمعايير"),L("Selections are governed by the Phase A registry and country pack","تخضع الاختيارات لسجل المرحلة A وحزمة الدولة"),Wide(L("Coverage status","حالة التغطية"),codesSummary),Wide("",actions),Wide("",expanded)));
        // These counts are taken once, from the basis and documents loaded when the control is
        // built.
        var evidence=new UniformGrid{Columns=4};evidence.Children.Add(Metric(basis.Requirements.Count,L("Detected rules","قواعد مكتشفة")));evidence.Children.Add(Metric(basis.Overrides.Count,L("Overrides","تعديلات")));evidence.Children.Add(Metric(documents.Sum(d=>d.Review.Count),L("Conflicts / review","تعارضات / مراجعة")));evidence.Children.Add(Metric(documents.Count,L("Indexed documents","مستندات مفهرسة")));
        stack.Children.Add(Section(L("DOCUMENT EVIDENCE","أدلة المستندات"),L("Evidence is indexed by Phase A; this UI reviews its results","تفهرس المرحلة A الأدلة؛ هذه الواجهة تراجع النتائج"),Wide("",evidence)));
        status=new TextBlock{Foreground=Brush("#5D7390"),FontSize=11.5,TextWrapping=TextWrapping.Wrap,Margin=new(2,3,0,9)};stack.Children.Add(status);
        var save=Button(L("Review Change Impact","مراجعة أثر التغييرات"),primary:true);save.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;save.MinWidth=210;stack.Children.Add(save);
        // Validation runs before the button is disabled; the finally block re-enables it on every
        // path, including early returns and exceptions.
        save.Click+=async(_,_)=>{try{
            // Parsing is exact, so "2024-3-7" is rejected and needs to be written "2024-03-07".
            if(!DateOnly.TryParseExact(date.Text,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var pricingDate)){status.Text=L("Enter a valid pricing date.","أدخل تاريخ تسعير صحيحًا.");return;}
            // Blank means no rate. The invariant parse disallows thousands separators, and the
            // current-culture parse is the fallback; in a culture with a comma decimal separator,
            // "3,6725" fails the first parse and gives 3.6725 from the second.
            decimal? parsedFx=null;if(!string.IsNullOrWhiteSpace(fx.Text)){if(!decimal.TryParse(fx.Text,NumberStyles.Number&~NumberStyles.AllowThousands,CultureInfo.InvariantCulture,out var number)&&!decimal.TryParse(fx.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out number)){status.Text=L("Enter a valid USD exchange rate or leave it blank.","أدخل سعر صرف دولار صحيحًا أو اتركه فارغًا.");return;}parsedFx=number;}
            save.IsEnabled=false;
            // The expansion is applied to the working basis before the field overrides below, so
            // the region, standards and documents from the form still win.
            var nextBasis=expanded.IsChecked==true?StandardsExpansion.Enable(basis):basis;
            // Standards and documents are copied again, so later popup edits cannot change the
            // profile being previewed; an empty selection falls back to an empty country, "en" and
            // "Metric".
            var next=profile with{PricingBasis=nextBasis with{Region=region.Text.Trim(),Jurisdiction=jurisdiction.Text.Trim(),Authority=authority.Text.Trim(),Standards=standards.ToList(),Documents=documents.ToList()},Dynamic=profile.Dynamic with{DefaultScope=profile.Dynamic.DefaultScope with{CivilIncluded=civil.IsChecked==true,ArchitecturalIncluded=architectural.IsChecked==true}},Country=country.SelectedValue?.ToString()??"",Language=language.SelectedValue?.ToString()??"en",PricingDate=pricingDate,UnitSystem=units.SelectedItem?.ToString()??"Metric",ProjectType=projectType.Text.Trim(),ContractPricingType=contract.Text.Trim(),CommercialScope=scope.SelectedItem is CommercialScope selectedScope?selectedScope:default,WorkStages=stageChoices.Where(s=>s.Box.IsChecked==true).Select(s=>s.Stage).ToList(),
 CommercialBasis=new TenderCommercialBasis{UsdExchangeRate=parsedFx,TaxTreatment=tax.Text.Trim(),QuotationValidity=validity.Text.Trim(),FuelBasis=fuel.Text.Trim(),FuelUnit=fuelUnit.Text.Trim(),FreightBasis=freight.Text.Trim(),CustomsBasis=customs.Text.Trim(),EscalationBasis=escalation.Text.Trim()}};
            status.Text=L("Resolving impact with the approved pricing engine…","جارٍ حساب الأثر بمحرك التسعير المعتمد…");
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the status text
            // and button updates after each await require.
            var impact=await vm.PreviewPricingImpactAsync(next).ConfigureAwait(true);
            // A declined or closed impact review stops here, and nothing is saved.
            if(!await ReviewImpact(impact).ConfigureAwait(true)){status.Text=L("No changes were applied.","لم يتم تطبيق أي تغييرات.");return;}
            // The currency is passed beside the profile rather than inside it, falling back to the
            // current project currency.
            await vm.SaveQsProfileAsync(next,currency.SelectedValue?.ToString()??vm.ProjectCurrency).ConfigureAwait(true);Saved?.Invoke();}
 catch(Exception ex){status.Text=ex.Message;}finally{save.IsEnabled=true;}};
    }
    /// <summary>
    /// Cancelling the file picker returns before the button is disabled or the status changes.
    /// </summary>
    private async Task AutoDetect(Button button,Action refresh)
    {var picker=new OpenFileDialog{Filter="Project specifications|*.pdf;*.docx;*.xlsx;*.xlsm;*.txt;*.csv",Multiselect=true,CheckFileExists=true};if(picker.ShowDialog(Window.GetWindow(this))!=true)return;button.IsEnabled=false;status.Text=L("Reading specifications and resolving standards…","جارٍ قراءة المواصفات وحل المعايير…");
        // A missing owner window returns inside the try, so finally still re-enables the button.
        try{var review=await vm.PreviewPricingDocumentReviewAsync(picker.FileNames).ConfigureAwait(true);var owner=Window.GetWindow(this);if(owner==null)return;var view=new PricingDetectionReviewControl(review.Proposed,arabic);var popup=new ModernWorkspacePopup(owner,L("Auto Detect from Specs","اكتشاف تلقائي من المواصفات"),L("Review Phase A detection results","راجع نتائج اكتشاف المرحلة A"),view,arabic,1000,730);
        // Accepting replaces the basis, standards and documents as a whole, so standards edited
        // earlier in the manager give way to the detected ones.
        view.Accepted+=accepted=>{basis=accepted.PricingBasis;standards=basis.Standards.ToList();documents=basis.Documents.ToList();refresh();popup.Close(true);};view.Cancelled+=()=>popup.Close(true);status.Text=L($"{review.Proposed.PricingBasis.Standards.Count} references detected; review is open.",$"تم اكتشاف {review.Proposed.PricingBasis.Standards.Count} مرجع؛ نافذة المراجعة مفتوحة.");}
        catch(Exception ex){status.Text=ex.Message;}finally{button.IsEnabled=true;}
    }
    /// <summary>
    /// The manager edits the current standards list and country pack version; its Saved event
    /// replaces only the standards field.
    /// </summary>
    private void OpenManager(string country,Action refresh)
    {var owner=Window.GetWindow(this);if(owner==null)return;var view=new CodesAndStandardsControl(standards,country,basis.CountryPackVersion,arabic);var popup=new ModernWorkspacePopup(owner,L("Manage Codes & Standards","إدارة الأكواد والمعايير"),L("Registry-backed editions, source and coverage","إصدارات ومصادر وتغطية من السجل المعتمد"),view,arabic,1110,760);
        // Detection started from inside the manager closes the manager first and passes a
        // throwaway Button, because there is no visible button to disable.
        view.Saved+=values=>{standards=values;refresh();popup.Close(true);};view.Cancelled+=()=>popup.Close(true);view.AutoDetectRequested+=async()=>{popup.Close(true);await AutoDetect(new Button(),refresh);};}
    /// <summary>
    /// Turns the popup's events into a Task through a TaskCompletionSource. TrySetResult lets the
    /// first outcome win, so the Closed event that follows Apply cannot turn true into false. With
    /// no owner window the result is false, and the save handler reports that nothing was applied.
    /// </summary>
    private Task<bool> ReviewImpact(PricingChangeImpact impact)
    {var owner=Window.GetWindow(this);if(owner==null)return Task.FromResult(false);var result=new TaskCompletionSource<bool>();var view=new PricingChangeImpactControl(impact,arabic);var popup=new ModernWorkspacePopup(owner,L("Change Impact","أثر التغيير"),L("Calculated by the approved Phase A impact model","محسوب بواسطة نموذج أثر المرحلة A المعتمد"),view,arabic,900,650);
        view.ApplyRequested+=()=>{result.TrySetResult(true);popup.Close(true);};view.CancelRequested+=()=>{result.TrySetResult(false);popup.Close(true);};
        popup.Closed+=()=>result.TrySetResult(false);return result.Task;}
    /// <summary>
    /// A section is a title, a subtitle and a wrap panel of fields inside a FormSectionSurface
    /// border, so fields flow into rows as width allows.
    /// </summary>
    private static Border Section(string title,string subtitle,params FrameworkElement[] content)
    {var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,Foreground=Brush("#086CFF"),FontSize=10,FontWeight=FontWeights.Bold});panel.Children.Add(new TextBlock{Text=subtitle,Foreground=Brush("#60758C"),FontSize=11,Margin=new(0,3,0,12),TextWrapping=TextWrapping.Wrap});
        var wrap=new WrapPanel();foreach(var item in content)wrap.Children.Add(item);panel.Children.Add(wrap);return new Border{Style=Style("FormSectionSurface"),Child=panel};
    }
    /// <summary>
    /// Regular fields are 248 wide, so several share a row; Wide fields are 760 and take a row to
    /// themselves.
    /// </summary>
    private static Border Field(string label,FrameworkElement control) => MakeField(label,control,248);
    private static Border Wide(string label,FrameworkElement control) => MakeField(label,control,760);
    private static Border MakeField(string label,FrameworkElement control,double width)
    {
        var panel=new StackPanel();
        // An empty label adds no caption, which Wide("", ...) uses for unlabelled rows.
        if(label.Length>0)panel.Children.Add(new TextBlock{Text=label,Style=Style("FormFieldLabel")});
        panel.Children.Add(control);
        return new Border{Width=width,Margin=new(0,0,12,11),Child=panel};
    }
    /// <summary>
    /// ToString returns Name, so an Option shows its name even where no display path is set.
    /// </summary>
    private sealed record Option(string Code,string Name){public override string ToString()=>Name;}
    /// <summary>
    /// With a value path, selection is by code through SelectedValue; otherwise it is by item
    /// equality, and editable boxes also set Text so that a saved value missing from the list, such
    /// as a typed project type, still appears.
    /// </summary>
    private static ComboBox Combo(IEnumerable<object?> values,object? selected,string display="",string value="",bool editable=false){var box=new ComboBox{ItemsSource=values,DisplayMemberPath=display,SelectedValuePath=value,IsEditable=editable,Style=Style("FormComboBox")};if(value.Length>0)box.SelectedValue=selected;else{box.SelectedItem=selected;if(editable)box.Text=selected?.ToString()??"";}return box;}
    private static TextBox Input(string value)=>new(){Text=value,Style=Style("FormTextBox")};
    private static CheckBox Check(string text,bool value)=>new(){Content=text,IsChecked=value,Style=Style("FormCheckBox")};
    private static Button Button(string text,bool primary=false)=>new(){Content=text,Style=Style(primary?"PrimaryActionButton":"SecondaryActionButton"),Height=36,Padding=new(13,0,13,0),Margin=new(0,2,8,4)};
    private static Border Notice(string title,string detail)
    {var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,Foreground=Brush("#08244A"),FontWeight=FontWeights.SemiBold,FontSize=13});panel.Children.Add(new TextBlock{Text=detail,Foreground=Brush("#60758C"),FontSize=11,Margin=new(0,3,0,0),TextWrapping=TextWrapping.Wrap});return new Border{Background=Brush("#EEF6FF"),BorderBrush=Brush("#CCE1F5"),BorderThickness=new(1),CornerRadius=new(12),Padding=new(14),Margin=new(0,0,0,12),Child=panel};}
    private static Border Metric(int value,string label){var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=value.ToString("N0",CultureInfo.InvariantCulture),FontSize=20,FontWeight=FontWeights.SemiBold,Foreground=Brush("#08244A")});panel.Children.Add(new TextBlock{Text=label,FontSize=10,Foreground=Brush("#71859B")});return new Border{Background=Brush("#F5F9FE"),BorderBrush=Brush("#DDE8F3"),BorderThickness=new(1),CornerRadius=new(9),Padding=new(10),Margin=new(4),Child=panel};}
    /// <summary>
    /// FindResource throws when the key is missing, so every style key used here must exist in the
    /// application resources.
    /// </summary>
    private static Style Style(string key)=>(Style)Application.Current.FindResource(key);
    /// <summary>
    /// Colours are given as hex strings and converted with the invariant culture.
    /// </summary>
    private static Brush Brush(string value)=>(Brush)new BrushConverter().ConvertFromInvariantString(value)!;
    /// <summary>
    /// Returns the Arabic text when the control was created for Arabic, otherwise the English text.
    /// </summary>
    private string L(string en,string ar)=>arabic?ar:en;
}
