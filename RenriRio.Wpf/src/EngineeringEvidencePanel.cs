/*
 * Lets an engineer find project documents linked to one bill-of-quantities item, read a chosen
 * drawing or text source, and attach chosen geometry, values or clauses as evidence. The
 * constructor builds the form and starts discovery. Choosing a document and reading it fills
 * `_drawing` and `_text`, which feed the entity list, the preview and the statement list. The
 * calibrate and link actions then read that shared state and pass results to `_insight` or the
 * view model. Version counters, the `_lifetime` token and `Current` make late async results from a
 * superseded request, an unloaded panel or a changed item be dropped.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed class EngineeringEvidencePanel : UserControl {
    readonly MainViewModel _viewModel;
    readonly EngineeringPriceAnalysisControl _insight;
    readonly BoqItem _item;
    readonly bool _arabic;
    /// <summary>
    /// Cancelled when the control unloads; its token goes to every view model read, and once
    /// cancelled `Current` stays false, so buttons stop acting.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    readonly ComboBox _documents = new(), _input = new();
    readonly TextBox _page = new() { Text="1" }, _layers = new(), _knownMetres = new(), _sourceValue = new();
    readonly ListBox _entities = new() { SelectionMode=SelectionMode.Extended, MaxHeight=160, DisplayMemberPath="Label" }, _statements = new(){ MaxHeight=140, DisplayMemberPath="Text" };
    readonly TextBlock _status = new() { TextWrapping=TextWrapping.Wrap }, _scale = new(){ TextWrapping=TextWrapping.Wrap };
    readonly TextBox _textPreview = new() { IsReadOnly=true, TextWrapping=TextWrapping.Wrap, MaxHeight=90, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
    readonly Image _preview = new() { Height=130, Stretch=System.Windows.Media.Stretch.Uniform, Margin=new Thickness(0,6,0,6) };
    /// <summary>
    /// `_raster` remembers whether the last read used scanned-page mode; it picks the mode for
    /// "Refresh revision" and lowers evidence levels for text links.
    /// </summary>
    EngineeringDrawingSnapshot? _drawing; EngineeringTextSnapshot? _text; string? _selectedPath; bool _raster;
    /// <summary>
    /// Each request increments its counter and keeps the value; after awaiting, a result is applied
    /// only if the counter still matches, so only the newest discovery or read wins.
    /// </summary>
    int _discoveryVersion, _readVersion;

    public EngineeringEvidencePanel(MainViewModel viewModel, EngineeringPriceAnalysisControl insight, bool arabic) {
        _viewModel=viewModel; _insight=insight; _item=insight.Item; _arabic=arabic;
        var panel = new StackPanel { Margin=new Thickness(0,8,0,8) };
        StyleCombo(_documents); _documents.DisplayMemberPath="Label"; panel.Children.Add(_documents);
        var actions = new WrapPanel();
        actions.Children.Add(Button(L("Refresh files","تحديث الملفات"), () => DiscoverAsync(true)));
        actions.Children.Add(Button(L("Link file","ربط ملف"), BrowseAsync));
        panel.Children.Add(actions);
        Field(panel, L("PDF page","صفحة PDF"), _page); Field(panel, L("CAD layers (comma separated)","طبقات CAD (مفصولة بفواصل)"), _layers);
        var read = new WrapPanel();
        read.Children.Add(Button(L("Inspect source","فحص المصدر"), () => ReadAsync(false,false)));
        read.Children.Add(Button(L("Read scanned page","قراءة صفحة ممسوحة"), () => ReadAsync(true,false)));
        // Re-reads with whatever mode was last used but forces a refresh, so a changed file is
        // read again.
        read.Children.Add(Button(L("Refresh revision","تحديث المراجعة"), () => ReadAsync(_raster,true)));
        panel.Children.Add(read); panel.Children.Add(_status); panel.Children.Add(_scale); panel.Children.Add(_preview); panel.Children.Add(_entities);
        _entities.SelectionChanged += (_, _) => DrawPreview();
        Field(panel, L("Known metres for selected reference path","الأمتار المعروفة للمسار المرجعي المحدد"), _knownMetres);
        panel.Children.Add(Button(L("Validate scale","اعتماد المقياس"), CalibrateAsync));
        // Targets come from the analysis control's selected inputs; index 0 preselects the first,
        // or nothing when the list is empty.
        _input.ItemsSource = insight.SelectedInputs; _input.ItemTemplate = EngineeringUiLabels.Template(arabic,"Key"); StyleCombo(_input); _input.SelectedIndex=0;
        panel.Children.Add(Text(L("Use evidence for input","استخدام الأدلة للمدخل"))); panel.Children.Add(_input);
        panel.Children.Add(Button(L("Use selected geometry / count","استخدام الهندسة / العدد المحدد"), LinkGeometryAsync));
        panel.Children.Add(_statements); panel.Children.Add(_textPreview);
        _statements.SelectionChanged += (_, _) => _textPreview.Text=(_statements.SelectedItem as EngineeringTextBlock)?.Text ?? "";
        Field(panel, L("Verified source value","القيمة المراجعة من المصدر"), _sourceValue);
        panel.Children.Add(Button(L("Use source value","استخدام قيمة المصدر"), LinkValueAsync));
        panel.Children.Add(Button(L("Link clause to item","ربط الفقرة بالبند"), LinkStatementAsync));
        Content=panel; Unloaded += (_,_) => _lifetime.Cancel();
        // Discarded task is fine here because `DiscoverAsync` catches its own exceptions and
        // reports them in the status text.
        _ = DiscoverAsync(false);
    }

    sealed record DocumentChoice(string Path, string Label, EngineeringDocumentKind Kind);
    /// <summary>
    /// Built with exactly one of `Path` or `Symbol` set, which the link methods use to tell
    /// measured paths from countable symbols.
    /// </summary>
    sealed record EntityChoice(string Label, EngineeringDrawingPath? Path, EngineeringDrawingSymbol? Symbol);

    /// <summary>
    /// Asks the view model for documents relevant to `_item` and lists them; `refresh` is passed
    /// through to that lookup.
    /// </summary>
    async Task DiscoverAsync(bool refresh) {
        int version=++_discoveryVersion;
        try {
            _status.Text=L("Finding relevant project documents…","جارٍ البحث عن مستندات المشروع…");
            var discovered=await _viewModel.FindEngineeringEvidenceAsync(_item,refresh,_lifetime.Token);
            // Drops the result if the panel unloaded, the item changed, or a newer discovery,
            // browse or read has started since.
            if(!Current || version!=_discoveryVersion)return;
            _documents.ItemsSource=discovered.Documents.Select(document => new DocumentChoice(document.FilePath,document.RelativePath,document.Kind)).ToArray();
            _documents.SelectedIndex=0;
            // The file count line comes first, followed by any warnings from discovery.
            _status.Text=string.Join("\n",discovered.Warnings.Prepend(L($"{discovered.Documents.Count} relevant files. Metadata has not established quantities.",$"{discovered.Documents.Count} مستند ذو صلة. بيانات الملفات لا تثبت الكميات.")));
        } catch(OperationCanceledException){} catch(Exception error){ _status.Text=error.Message; }
    }

    /// <summary>
    /// Synchronous, but returns a completed task so it fits the `Button` action signature.
    /// </summary>
    Task BrowseAsync() {
        var dialog=new Microsoft.Win32.OpenFileDialog { Filter="Project evidence|*.dwg;*.dxf;*.pdf;*.xlsx;*.xlsm;*.docx;*.csv;*.txt;*.png;*.jpg;*.jpeg;*.tif;*.tiff", CheckFileExists=true };
        // Bumping the discovery version stops an in-flight discovery from replacing the file the
        // user just picked; the kind is unknown because discovery did not classify it.
        if(dialog.ShowDialog(Window.GetWindow(this))==true){ _discoveryVersion++; var choice=new DocumentChoice(dialog.FileName,Path.GetFileName(dialog.FileName),EngineeringDocumentKind.Unknown); _documents.ItemsSource=new[]{choice}; _documents.SelectedItem=choice; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the selected document either as a drawing (CAD, PDF, images) or as text, and rebuilds
    /// the entity list, scale notes, preview and statement blocks.
    /// </summary>
    async Task ReadAsync(bool raster, bool refresh) {
        // The exception is caught by the button handler and shown in `_status`.
        if(_documents.SelectedItem is not DocumentChoice choice) throw new InvalidOperationException(L("Select a document.","اختر مستندًا."));
        // Also invalidates any pending discovery so it cannot swap the document list while this
        // read runs.
        int version=++_readVersion; _discoveryVersion++;
        _selectedPath=choice.Path; _raster=raster;
        string extension=Path.GetExtension(choice.Path).ToLowerInvariant();
        // Old results are cleared before awaiting, so nothing from the previous source can be
        // linked while the new read is pending.
        _drawing=null; _text=null; _entities.ItemsSource=null; _statements.ItemsSource=null; _preview.Source=null; _scale.Text="";
        _status.Text=L("Reading selected evidence…","جارٍ قراءة الأدلة المحددة…");
        if(extension is ".dwg" or ".dxf" or ".pdf" or ".png" or ".jpg" or ".tif" or ".jpeg" or ".tiff") {
            // Non-numeric, zero or negative page text falls back to page 1.
            int page=int.TryParse(_page.Text,out int parsed) && parsed>0 ? parsed : 1;
            // CAD files are read whole (no page filter); PDFs and images read only the requested
            // page.
            var pages = extension is ".dwg" or ".dxf" ? null : new[]{page};
            // "A, ,B" becomes ["A","B"]; an empty box yields no layer filter entries.
            var layers=_layers.Text.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
            var request=new EngineeringDrawingReadRequest(choice.Path,pages,layers,_viewModel.EngineeringCalibrations);
            var drawing=await _viewModel.ReadEngineeringDrawingAsync(request,raster,refresh,_lifetime.Token);
            if(!Current || version!=_readVersion)return;
            _drawing=drawing;
            // Paths are listed before symbols and the combined list is capped at 3000; a path
            // label ends with its summed drawing length to at most three decimals.
            _entities.ItemsSource=drawing.Paths.Select(path=>new EntityChoice($"P{path.Page} · {path.Layer} · {path.EntityId} · {path.Segments.Sum(segment=>segment.DrawingLength):0.###}",path,null)).Concat(drawing.Symbols.Select(symbol=>new EntityChoice($"P{symbol.Page} · {symbol.Layer} · {symbol.BlockName} · {symbol.EntityId}",null,symbol))).Take(3000).ToArray();
            _scale.Text=string.Join("\n",drawing.Pages.Select(value=>value.Scale.Evidence));
            _status.Text=string.Join("\n",drawing.Diagnostics.Prepend(L("Preview shows up to 3,000 entities; filter CAD layers to narrow the selection. Curves are simplified in the preview.","المعاينة تعرض حتى ٣٠٠٠ عنصر؛ استخدم طبقات CAD لتحديد النطاق. تُبسط المنحنيات في المعاينة.")));
            // Drawing labels are grouped into text rows by page and a 4-unit Y band, then ordered
            // left to right. For example, Y=11 gives Round(2.75)=3, shown as "Y=12", while Y=10
            // gives Round(2.5)=2 (round-half-to-even), shown as "Y=8".
            _text=new EngineeringTextSnapshot(drawing.FilePath,drawing.ContentFingerprint,drawing.Succeeded,drawing.Complete,drawing.Labels.GroupBy(label=>(label.Page,Math.Round(label.Position.Y/4))).Select(group=>new EngineeringTextBlock($"Page {group.Key.Item1}, Y={group.Key.Item2*4}",string.Join(" ",group.OrderBy(label=>label.Position.X).Select(label=>label.Text)))).ToArray(),drawing.Diagnostics);
            DrawPreview();
        } else {
            var text=await _viewModel.ReadEngineeringTextAsync(choice.Path,refresh,_lifetime.Token);
            if(!Current || version!=_readVersion)return;
            _text=text; _status.Text=string.Join("\n",_text.Diagnostics);
        }
        // Shows at most 1000 text blocks for either branch.
        _statements.ItemsSource=_text?.Blocks.Take(1000).ToArray();
    }

    /// <summary>
    /// Saves a scale from one selected path whose real length the engineer knows, then re-reads so
    /// the new calibration applies.
    /// </summary>
    async Task CalibrateAsync() {
        var path=_drawing is null ? null : (_entities.SelectedItem as EntityChoice)?.Path;
        if(path is null) throw new InvalidOperationException(L("Select one reference path with a known physical length.","حدد مسارًا مرجعيًا بطول فعلي معروف."));
        // `Number` rejects negatives and bad input; zero passes it but is rejected two lines below
        // together with a zero drawing length.
        decimal meters=Number(_knownMetres.Text);
        double drawing=path.Segments.Sum(segment=>segment.DrawingLength);
        if(meters<=0 || drawing<=0) throw new InvalidOperationException(L("The reference length must be positive.","يجب أن يكون طول المرجع موجبًا."));
        // The calibration is keyed by the drawing's content fingerprint and page. `_drawing` is
        // non-null here because `path` is only set when it is.
        await _viewModel.SaveEngineeringCalibrationAsync(new EngineeringScaleCalibration(_drawing!.ContentFingerprint,path.Page,drawing,(double)meters,Environment.UserName,DateTimeOffset.UtcNow));
        // Always re-reads in vector mode, not the last raster mode.
        await ReadAsync(false,false);
    }

    /// <summary>
    /// Turns selected drawing entities into a value for the chosen input: a measured route length
    /// for "m", a symbol count for "count"; any other unit is refused.
    /// </summary>
    Task LinkGeometryAsync() {
        var drawing=_drawing; if(drawing?.Succeeded!=true || _input.SelectedItem is not EngineeringRequiredInput required) throw new InvalidOperationException(L("Select a drawing and target input.","اختر رسمًا ومدخلًا مستهدفًا."));
        var selected=_entities.SelectedItems.Cast<EntityChoice>().ToArray();
        decimal value; EngineeringEvidenceLevel level;
        if(required.Unit=="m") {
            // Length needs a complete extraction and a selection made only of paths, no symbols.
            if(!drawing.Complete || selected.Length==0 || selected.Any(choice=>choice.Path is null)) throw new InvalidOperationException(L("Exact length requires complete extraction and selected paths with validated scale.","الطول المقاس يتطلب استخراجًا كاملًا ومسارات محددة بمقياس معتمد."));
            var selections=selected.Select(choice=>new EngineeringGeometrySelection(choice.Path!.EntityId,choice.Path.Page,EngineeringGeometryRole.ScaledRoute,required.Key,Environment.UserName,DateTimeOffset.UtcNow)).ToArray();
            var profile=new EngineeringGeometryProfiler().Build(drawing,selections);
            double? total=new EngineeringRouteEstimator().SumNetwork(profile.Features);
            // Fails when the estimator returns no total or the profile reports missing evidence;
            // with no listed gaps the message falls back to asking for scale validation.
            if(total is null || profile.MissingEvidence.Count>0) throw new InvalidOperationException(string.Join("\n",profile.MissingEvidence.DefaultIfEmpty("Validate the drawing scale first.")));
            value=(decimal)total.Value; level=EngineeringEvidenceLevel.Verified;
        } else if(required.Unit=="count") {
            if(selected.Length==0 || selected.Any(choice=>choice.Symbol is null)) throw new InvalidOperationException(L("Select equipment symbols to confirm the count.","حدد رموز المعدات لاعتماد العدد."));
            // Counts distinct (page, entity) pairs, so the same symbol cannot add to the count
            // twice.
            value=selected.Select(choice=>(choice.Symbol!.Page,choice.Symbol.EntityId)).Distinct().Count();
            // A count from an incomplete extraction is only Deterministic, since symbols may be
            // missing.
            level=drawing.Complete ? EngineeringEvidenceLevel.Verified : EngineeringEvidenceLevel.Deterministic;
        } else throw new InvalidOperationException(L("Use a verified schedule value or engineer input for this unit.","استخدم قيمة جدول مراجعة أو مدخل مهندس لهذه الوحدة."));
        // The locator lists each selected entity as "page:entityId", separated by commas.
        string locator=string.Join(", ",selected.Select(choice=>choice.Path is null ? $"{choice.Symbol!.Page}:{choice.Symbol.EntityId}" : $"{choice.Path.Page}:{choice.Path.EntityId}"));
        // Confidence is 0.95 for complete extractions and 0.55 otherwise. Page lists and the scale
        // fingerprint are set only for lengths; counts get null pages and an empty fingerprint.
        _insight.SetInput(new EngineeringInput(required.Key,value,required.Unit,new EngineeringEvidenceReference(drawing.FilePath,drawing.ContentFingerprint,locator,L("Engineer-selected drawing entities; scale validated for measured paths.","عناصر رسم محددة بواسطة المهندس؛ مقياس المسارات المقاسة معتمد."),level,drawing.Complete ? 0.95 : 0.55,true,required.Unit=="m" ? selected.Select(choice=>choice.Path!.Page).Distinct().ToArray() : null,required.Unit=="m" ? EngineeringEvidenceRevision.ScaleFingerprint(drawing.ContentFingerprint,selected.Select(choice=>choice.Path!.Page),_viewModel.EngineeringCalibrations) : "")));
        _status.Text=L("Evidence linked to the input. Recalculate to review the recommendation.","تم ربط الدليل بالمدخل. أعد الحساب لمراجعة التوصية.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Links a typed value to the input, citing the selected text block. The value is marked exact
    /// when that same number appears in the block text.
    /// </summary>
    Task LinkValueAsync() {
        var text=_text; if(text?.Succeeded!=true || _statements.SelectedItem is not EngineeringTextBlock block || _input.SelectedItem is not EngineeringRequiredInput required) throw new InvalidOperationException(L("Select a source row or paragraph and a target input.","اختر صفًا أو فقرة ومدخلًا مستهدفًا."));
        decimal value=Number(_sourceValue.Text);
        // The pattern takes digit runs not preceded by a digit, dot or minus sign, with an
        // optional decimal part; for example, "length 12.5 m" matches 12.5. The 100 ms timeout
        // throws, and the button handler reports it.
        bool exact=Regex.Matches(block.Text,@"(?<![\d.\-])\d+(?:[.,]\d+)?(?![\d.])",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)).Any(match=>decimal.TryParse(match.Value,NumberStyles.Number,CultureInfo.InvariantCulture,out decimal source) && source==value);
        // Verified at 0.9 only for an exact match from a non-scanned read; otherwise Deterministic
        // at 0.65, with a note asking to check the derivation when the value was not found.
        _insight.SetInput(new EngineeringInput(required.Key,value,required.Unit,new EngineeringEvidenceReference(text.FilePath,text.ContentFingerprint,block.Locator,block.Text,exact && !_raster ? EngineeringEvidenceLevel.Verified : EngineeringEvidenceLevel.Deterministic,exact && !_raster ? .9 : .65,true),exact ? "" : L("Engineer-derived value from the selected source; verify the derivation.","قيمة مشتقة بواسطة المهندس من المصدر المحدد؛ راجع الاشتقاق.")));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves the selected clause as an evidence statement on the item itself, not on an input.
    /// </summary>
    async Task LinkStatementAsync() {
        var text=_text; if(text?.Succeeded!=true || _statements.SelectedItem is not EngineeringTextBlock block) throw new InvalidOperationException(L("Select a source clause.","اختر فقرة من المصدر."));
        EngineeringDocumentKind kind=(_documents.SelectedItem as DocumentChoice)?.Kind ?? EngineeringDocumentKind.Unknown;
        var evidence=new EngineeringEvidenceReference(text.FilePath,text.ContentFingerprint,block.Locator,L("Engineer-linked source clause","فقرة مصدر مرتبطة بواسطة المهندس"),_raster ? EngineeringEvidenceLevel.Deterministic : EngineeringEvidenceLevel.Verified,_raster ? .65 : .9,true);
        var statement=new EngineeringEvidenceStatement(block.Text,evidence,kind);
        // Creates the analysis if the item has none, and replaces any earlier statement with the
        // same document path and locator, so relinking a clause does not duplicate it.
        await _viewModel.ApplyEngineeringAnalysisAsync(_item,item=>{ var analysis=item.EngineeringAnalysis ?? new EngineeringPriceAnalysis(); item.EngineeringAnalysis=analysis with { EvidenceStatements=analysis.EvidenceStatements.Where(value=>value.Evidence.DocumentPath!=text.FilePath || value.Evidence.Locator!=block.Locator).Append(statement).ToArray() }; item.NotifyEngineeringChanged(); },"Link engineering evidence clause");
        _status.Text=L("Source clause saved with this item.","تم حفظ فقرة المصدر مع البند.");
    }

    /// <summary>
    /// Renders up to 2000 paths into a 300×120 fitted image, with Y flipped so drawing "up" is
    /// screen up, and selected paths highlighted.
    /// </summary>
    void DrawPreview() {
        if(_drawing is null) return;
        var paths=_drawing.Paths.Take(2000).ToArray();
        var points=paths.SelectMany(path=>path.Segments).SelectMany(segment=>new[]{segment.Start,segment.End}).Where(point=>double.IsFinite(point.X)&&double.IsFinite(point.Y)).ToArray();
        // Nothing is drawn when no finite coordinates exist, and the previous image is left in
        // place.
        if(points.Length==0) return;
        double minX=points.Min(point=>point.X),maxX=points.Max(point=>point.X),minY=points.Min(point=>point.Y),maxY=points.Max(point=>point.Y);
        // Uniform fit: a 600×100 extent gives Min(0.5, 1.2) = 0.5. The 0.001 floor avoids dividing
        // by zero for a single point or a straight horizontal or vertical line.
        double scale=Math.Min(300/Math.Max(.001,maxX-minX),120/Math.Max(.001,maxY-minY));
        var selected=_entities.SelectedItems.Cast<EntityChoice>().Where(choice=>choice.Path is not null).Select(choice=>choice.Path!.EntityId).ToHashSet();
        var group=new DrawingGroup();
        // Each segment is its own unfilled open figure, and segments with non-finite ends are
        // skipped, matching the points used for the bounds.
        using(var context=group.Open()) foreach(var path in paths) { var geometry=new StreamGeometry(); using(var figure=geometry.Open()) foreach(var segment in path.Segments) { if(!double.IsFinite(segment.Start.X)||!double.IsFinite(segment.Start.Y)||!double.IsFinite(segment.End.X)||!double.IsFinite(segment.End.Y))continue; figure.BeginFigure(new Point((segment.Start.X-minX)*scale,(maxY-segment.Start.Y)*scale),false,false); figure.LineTo(new Point((segment.End.X-minX)*scale,(maxY-segment.End.Y)*scale),true,false);} geometry.Freeze(); context.DrawGeometry(null,new Pen(selected.Contains(path.EntityId)?Brushes.DodgerBlue:Brushes.LightSteelBlue,selected.Contains(path.EntityId)?1.6:.6),geometry); }
        // Freezing lets the drawing be shared by the image without change tracking.
        group.Freeze(); _preview.Source=new DrawingImage(group);
    }

    /// <summary>
    /// False after unload or once the analysis control shows a different item, so work for this
    /// item stops applying.
    /// </summary>
    bool Current => !_lifetime.IsCancellationRequested && ReferenceEquals(_insight.Item,_item);
    Button Button(string title, Func<Task> action) {
        var button=new Button { Content=title, Margin=new Thickness(0,4,5,4), Padding=new Thickness(8,4,8,4), MinHeight=29, FontSize=10.5 };
        if(Application.Current.TryFindResource("SecondaryActionButton") is Style style) button.Style=style;
        // Ignores clicks once not `Current`, and disables the button while the action runs so it
        // cannot overlap itself. Cancellation is silent and other errors go to the status text.
        button.Click+=async(_,_)=>{ if(!Current) return; button.IsEnabled=false; try { await action(); } catch(OperationCanceledException){} catch(Exception error){ _status.Text=error.Message; } finally { button.IsEnabled=true; } };
        return button;
    }
    static TextBlock Text(string value)=>new() { Text=value, FontSize=10.5, TextWrapping=TextWrapping.Wrap, Foreground=Brushes.SlateGray, Margin=new Thickness(0,5,0,3) };
    /// <summary>
    /// The label also becomes the input's automation name, so screen readers announce it.
    /// </summary>
    static void Field(Panel panel, string label, TextBox input) { panel.Children.Add(Text(label)); input.MinHeight=28; input.Padding=new Thickness(6,4,6,4); input.Margin=new Thickness(0,3,0,5); System.Windows.Automation.AutomationProperties.SetName(input,label); panel.Children.Add(input); }
    static void StyleCombo(ComboBox combo) { combo.MinHeight=30; combo.Margin=new Thickness(0,4,0,6); if(Application.Current.TryFindResource("EngineeringComboBox") is Style style) combo.Style=style; }
    /// <summary>
    /// Parses with the current culture and throws for text that is not a number or is negative.
    /// </summary>
    decimal Number(string value) { if(!decimal.TryParse(value,NumberStyles.Number,CultureInfo.CurrentCulture,out decimal result) || result<0) throw new ArgumentException(L("Enter a non-negative number.","أدخل رقمًا غير سالب.")); return result; }
    /// <summary>
    /// Picks the Arabic or English string from the flag fixed at construction.
    /// </summary>
    string L(string english, string arabic)=>_arabic ? arabic : english;
}
