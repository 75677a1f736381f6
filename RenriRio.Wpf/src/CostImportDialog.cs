/*
 * Shows a cost-import preview in an editable grid and lets the engineer skip or restore rows, map
 * source columns to target fields and fill in source metadata, then builds a CostImportRequest on
 * confirmation. The constructor copies each preview row into a case-insensitive dictionary tagged
 * with "__ReviewIndex", builds one metadata text box per field for the source type, localizes
 * labels, and, for cost rows only, splits the layout so the selected row's source page is drawn
 * beside the grid with its region outlined. _reviewRows and _originalReviewRows stay aligned by
 * position, and _skippedRows holds positions into both. Confirm_Click checks approval, document
 * type and required mappings in that order. ReviewedPreview then merges edited, non-skipped rows
 * back into the original records and re-enriches them. When the preview carries technical
 * requirements instead of cost rows, the grid lists those and confirmation sends a request with no
 * mappings.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RenriRio.Wpf;

public partial class CostImportDialog : Window
{
    /// <summary>
    /// Editable copies of the preview rows, in the same order as _originalReviewRows. Each copy's
    /// "__ReviewIndex" holds its position, so a row can be traced back to its original after the
    /// grid shows a filtered subset.
    /// </summary>
    private readonly List<Dictionary<string, string>> _reviewRows = new();
    /// <summary>
    /// Positions of skipped rows in _reviewRows and _originalReviewRows. Because it is a set,
    /// skipping the same row twice has no extra effect.
    /// </summary>
    private readonly HashSet<int> _skippedRows = [];
    private readonly Image _sourceImage = new() { Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    private readonly TextBlock _sourceTrace = new() { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(76,102,138)), Margin=new Thickness(8), FontSize=11 };
    /// <summary>
    /// The overlay sits above the image in the same grid cell. It ignores hit tests, so it never
    /// takes mouse input.
    /// </summary>
    private readonly Canvas _sourceOverlay = new() { IsHitTestVisible = false };
    /// <summary>
    /// Incremented on every selection change. An async page load compares its captured value
    /// against this after awaiting, so a slow load for an earlier selection cannot replace the
    /// image of a newer one.
    /// </summary>
    private int _reviewSelectionRevision;
    private readonly List<CostImportPreviewRow> _originalReviewRows = [];
    /// <summary>
    /// Metadata text boxes keyed case-insensitively by field name. BuildMetadataFields fills it,
    /// and M, SetDefaults and Confirm_Click read it.
    /// </summary>
    private readonly Dictionary<string, TextBox> _metadata = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Moves PreviewGrid out of its parent Grid into a two-column split: a 270-pixel evidence panel
    /// (heading, trace text, action buttons, image viewer) and the grid in the star column. It
    /// returns early for requirement previews, so those never get the panel.
    /// </summary>
    private void InitializeSourceReview()
    {
        if (_preview.Requirements is { Count: > 0 }) return;
        // The cast throws if PreviewGrid's parent is not a Grid.
        var gridParent = (Grid)PreviewGrid.Parent;
        gridParent.Children.Remove(PreviewGrid);
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(split,1); gridParent.Children.Add(split);
        var left = new DockPanel { Margin=new Thickness(0,0,10,0), Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(246,250,255)) };
        var heading = new TextBlock{Text=_language==AppLanguage.Arabic?"المصدر الأصلي":"Original source",FontWeight=FontWeights.SemiBold,Margin=new Thickness(10)};
        DockPanel.SetDock(heading,Dock.Top); left.Children.Add(heading);
        DockPanel.SetDock(_sourceTrace,Dock.Bottom); left.Children.Add(_sourceTrace);
        var buttons = new WrapPanel{Margin=new Thickness(5)};
        DockPanel.SetDock(buttons,Dock.Bottom); left.Children.Add(buttons);
        // Each tuple holds the English label, the Arabic label and the action to run. The buttons
        // take the "CostGhostButton" style from the window resources.
        foreach(var (en,ar,action) in new (string,string,Action)[]{("Skip row","تخطي الصف",SkipSelectedRow),("Restore rows","استعادة الصفوف",RestoreReviewRows),("Open source","فتح المصدر",OpenReviewOriginal)})
        { var b=new Button{Content=_language==AppLanguage.Arabic?ar:en,Style=(Style)Resources["CostGhostButton"],FontSize=10,Height=28,Padding=new Thickness(8,0,8,0)};b.Click+=(_,_)=>action();buttons.Children.Add(b);}
        // The overlay is added after the image, so it is drawn on top in the shared cell.
        var viewer = new Grid(); viewer.Children.Add(_sourceImage); viewer.Children.Add(_sourceOverlay);
        left.Children.Add(viewer); split.Children.Add(left);
        Grid.SetColumn(PreviewGrid,1); Grid.SetRow(PreviewGrid,0); split.Children.Add(PreviewGrid);
        // The handler is subscribed before SelectedIndex is set, so selecting the first row at
        // startup already loads its source page.
        PreviewGrid.SelectionChanged += ReviewSelectionChanged;
        PreviewGrid.IsReadOnly=false;PreviewGrid.CanUserAddRows=false;PreviewGrid.RowHeight=30;
        PreviewGrid.CanUserDeleteRows=false;PreviewGrid.SelectedIndex=_reviewRows.Count>0?0:-1;
        // The rectangle's position depends on the image's rendered size, so both elements redraw
        // it when resized.
        _sourceImage.SizeChanged += (_,_) => DrawSourceRegion();
        _sourceOverlay.SizeChanged += (_,_) => DrawSourceRegion();
    }
    /// <summary>
    /// Skips by "__ReviewIndex" rather than by grid position, because positions shift once rows are
    /// filtered out. The count then shows remaining over total: with 10 rows and 2 skipped it reads
    /// "8 / 10".
    /// </summary>
    private void SkipSelectedRow()
    {
        if (PreviewGrid.SelectedItem is not Dictionary<string,string> row) return;
        _skippedRows.Add(int.Parse(row["__ReviewIndex"],System.Globalization.CultureInfo.InvariantCulture));
        // The new array holds the same dictionary instances, so later edits still land in
        // _reviewRows.
        PreviewGrid.ItemsSource=_reviewRows.Where(r=>!_skippedRows.Contains(int.Parse(r["__ReviewIndex"],System.Globalization.CultureInfo.InvariantCulture))).ToArray();
        CountText.Text=$"{_reviewRows.Count-_skippedRows.Count:N0} / {_reviewRows.Count:N0}";
    }
    /// <summary>
    /// Clears every skip and rebinds the full list. Earlier cell edits survive because the
    /// dictionaries themselves are unchanged.
    /// </summary>
    private void RestoreReviewRows()
    {
        _skippedRows.Clear();
        PreviewGrid.ItemsSource=_reviewRows;
        CountText.Text=$"{_reviewRows.Count:N0}";
    }
    /// <summary>
    /// Opens the source file in the shell's default application and does nothing if the file is
    /// missing.
    /// </summary>
    private void OpenReviewOriginal(){if(File.Exists(_preview.SourceFile))Process.Start(new ProcessStartInfo(_preview.SourceFile){UseShellExecute=true});}
    /// <summary>
    /// The revision is taken before the selection test, so even clearing the selection invalidates
    /// any pending load. The trace text lists the file name, the row's source location and its raw
    /// source text.
    /// </summary>
    private async void ReviewSelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        var revision = ++_reviewSelectionRevision;
        if(PreviewGrid.SelectedItem is not Dictionary<string,string> row) return;
        string location=row.GetValueOrDefault("__SourceLocation",""); _sourceTrace.Text=$"{Path.GetFileName(_preview.SourceFile)}\n{location}\n\n{row.GetValueOrDefault("__RawSourceText","")}";
        string rendered=row.GetValueOrDefault("__RenderedPage","");
        // If there is no rendered page file and the source is itself an image format, the source
        // file is shown directly.
        if(!File.Exists(rendered)&&new[]{".png",".jpg",".jpeg",".tif",".tiff",".bmp"}.Contains(Path.GetExtension(_preview.SourceFile).ToLowerInvariant()))rendered=_preview.SourceFile;
        try
        {
            // Uses page 1 when "__SourcePage" is missing or not an integer.
            int page=int.TryParse(row.GetValueOrDefault("__SourcePage","1"),out var value)?value:1;
            var bitmap=await SourceEvidenceView.LoadBitmapAsync(_preview.SourceFile,page,rendered);
            // Drops the result if another selection change happened during the await.
            if(revision!=_reviewSelectionRevision)return;
            _sourceImage.Source=bitmap; DrawSourceRegion();
        }
        catch(Exception exception){if(revision==_reviewSelectionRevision){_sourceImage.Source=null;_sourceTrace.Text+="\n"+exception.Message;}}
    }
    /// <summary>
    /// Outlines "__SourceBounds" ("x,y,width,height" in the page units of "__SourceWidth" and
    /// "__SourceHeight") over the shown image. The overlay is cleared first, so every early return
    /// leaves no rectangle.
    /// </summary>
    private void DrawSourceRegion()
    {
        _sourceOverlay.Children.Clear();
        if(PreviewGrid.SelectedItem is not Dictionary<string,string> row||_sourceImage.Source is not System.Windows.Media.Imaging.BitmapSource)return;
        var values=row.GetValueOrDefault("__SourceBounds","").Split(',');
        if(values.Length!=4)return;
        // Parses with the invariant culture; any part that does not parse becomes NaN and is
        // rejected by the finiteness check below.
        var bounds=values.Select(value=>double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var number)?number:double.NaN).ToArray();
        if(bounds.Any(v=>!double.IsFinite(v)))return;
        var pageWidth = CostTechnicalNormalizer.ParseDecimal(row.GetValueOrDefault("__SourceWidth", ""));
        var pageHeight = CostTechnicalNormalizer.ParseDecimal(row.GetValueOrDefault("__SourceHeight", ""));
        if(pageWidth is null or <= 0 || pageHeight is null or <= 0)return;
        // Uniform fit, matching the image's Stretch.Uniform. Example: a 600×800 page in a 300×300
        // image gives scale min(0.5, 0.375) = 0.375, so the page is drawn 225×300.
        var scale=Math.Min(_sourceImage.ActualWidth/(double)pageWidth.Value,_sourceImage.ActualHeight/(double)pageHeight.Value);
        // The overlay covers the whole viewer cell, so the image's own position within it is added.
        var origin=_sourceImage.TranslatePoint(new System.Windows.Point(0,0),_sourceOverlay);
        // Centres the fitted page. For the 225-wide example, the left margin is (300 − 225) / 2 =
        // 37.5, plus the image's offset within the overlay.
        var left=origin.X+(_sourceImage.ActualWidth-(double)pageWidth.Value*scale)/2;
        var top=origin.Y+(_sourceImage.ActualHeight-(double)pageHeight.Value*scale)/2;
        // Width and height are at least 1, so zero-size bounds still show a mark.
        var rectangle=new System.Windows.Shapes.Rectangle{Width=Math.Max(1,bounds[2]*scale),Height=Math.Max(1,bounds[3]*scale),Stroke=System.Windows.Media.Brushes.DodgerBlue,StrokeThickness=2,Fill=new SolidColorBrush(System.Windows.Media.Color.FromArgb(24,0,100,255))};
        // Continuing the example, bounds x = 100 place the rectangle at 37.5 + 100 × 0.375 = 75
        // from the image edge.
        Canvas.SetLeft(rectangle,left+bounds[0]*scale);Canvas.SetTop(rectangle,top+bounds[1]*scale);_sourceOverlay.Children.Add(rectangle);
    }
    /// <summary>
    /// Commits any open cell and row edit first. Without this, text still being typed would be
    /// lost, because the column bindings update only on lost focus.
    /// </summary>
    private CostImportPreview ReviewedPreview()
    {
        PreviewGrid.CommitEdit(DataGridEditingUnit.Cell,true);PreviewGrid.CommitEdit(DataGridEditingUnit.Row,true);
        // The pair index is the position in _reviewRows, which equals "__ReviewIndex" because
        // BuildPreviewColumns assigns it by position. Each kept original is copied with the edited
        // values, including "__ReviewIndex", and with Intelligence cleared so EnrichPreview
        // recomputes it.
        var rows=_reviewRows.Select((values,index)=>(values,index)).Where(pair=>!_skippedRows.Contains(pair.index)).Select(pair=>_originalReviewRows[pair.index] with { Values=new Dictionary<string,string>(pair.values,StringComparer.OrdinalIgnoreCase),Intelligence=null }).ToArray();
        return CommercialPriceIntelligenceEngine.EnrichPreview(_preview with { Rows=rows });
    }

    /// <summary>
    /// Bound through DataContext. Each row's SelectedColumn is read by Confirm_Click.
    /// </summary>
    public IReadOnlyList<MappingRow> Mappings { get; }
    /// <summary>
    /// Stays null unless a confirmation passes every check.
    /// </summary>
    public CostImportRequest? Request { get; private set; }
    private readonly CostImportPreview _preview;
    private readonly AppLanguage _language;
    /// <summary>
    /// Set to true in the constructor, so the approval checkbox is shown and Confirm starts
    /// disabled.
    /// </summary>
    private readonly bool _requiresEngineerApproval;

    /// <summary>
    /// Mappings is built before DataContext and InitializeComponent so that bindings find it.
    /// Profile values missing from the preview fall back to Unknown, NotStated or empty text.
    /// </summary>
    public CostImportDialog(CostImportPreview preview, AppLanguage language = AppLanguage.English)
    {
        _preview = preview;
        _language = language;
        _requiresEngineerApproval = true;
        // An empty string heads each column list to mean "not mapped"; Confirm_Click treats an
        // empty selection as unmapped.
        Mappings = preview.SuggestedMappings.Select(x => new MappingRow(x.Field, x.SourceColumn, Enumerable.Concat([string.Empty], preview.Columns).ToArray())).ToArray();
        DataContext = this;
        InitializeComponent();
        // Adds an item for every enum value that has no item with a matching tag, so every
        // document type can be selected and parsed by EnumTag.
        foreach (var documentType in Enum.GetValues<CommercialDocumentType>())
            if (!DocumentTypeSelector.Items.OfType<ComboBoxItem>().Any(item => item.Tag?.ToString() == documentType.ToString()))
                DocumentTypeSelector.Items.Add(new ComboBoxItem { Tag = documentType.ToString(), Content = documentType.ToString() });
        FlowDirection = language == AppLanguage.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        DocumentNameBox.Text = Path.GetFileNameWithoutExtension(preview.SourceFile);
        var profile = preview.DocumentProfile;
        SelectComboTag(DocumentTypeSelector, (profile?.DocumentType ?? CommercialDocumentType.Unknown).ToString());
        SelectComboTag(VatStatusSelector, (profile?.VatStatus ?? CostVatStatus.NotStated).ToString());
        YearBox.Text = profile?.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        // For example, 15.00 becomes "15" and 7.5 stays "7.5".
        VatRateBox.Text = profile?.VatPercentage?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        CurrencyBox.Text = profile?.Currency ?? string.Empty;
        SourceText.Text = $"{preview.SourceType}  •  {Path.GetFileName(preview.SourceFile)}  •  {preview.SheetName}";
        CountText.Text = $"{preview.Rows.Count:N0} records detected";
        WarningText.Text = preview.Warnings.Count == 0 ? "Structure detected successfully. Verify values and mapping before import." : string.Join("  •  ", preview.Warnings);
        BuildMetadataFields();
        BuildPreviewColumns(); if (preview.Requirements is { Count: > 0 }) { PreviewGrid.Columns.Clear(); PreviewGrid.AutoGenerateColumns = true; PreviewGrid.ItemsSource = preview.Requirements; CountText.Text = $"{preview.Requirements.Count} technical requirements • no cost records"; } ApplyLocalization(); InitializeSourceReview(); EngineerApprovalCheck.Visibility = _requiresEngineerApproval ? Visibility.Visible : Visibility.Collapsed; ConfirmButton.IsEnabled = !_requiresEngineerApproval;
    }

    /// <summary>
    /// Rewrites labels in both languages, so the count text set in the constructor is replaced
    /// here. Existing warnings are left as the preview gave them.
    /// </summary>
    private void ApplyLocalization()
    {
        bool ar = _language == AppLanguage.Arabic;
        Title = ar ? "استيراد سجلات التكلفة" : "Import cost evidence";
        TitleText.Text = ar ? "مراجعة وربط بيانات التكلفة" : "Review & map cost data";
        // Only Arabic relabels the source type through CommercialDisplay.Label; English keeps the
        // enum name set in the constructor.
        if(ar) SourceText.Text = $"{CommercialDisplay.Label(_preview.SourceType.ToString(),_language)}  •  {Path.GetFileName(_preview.SourceFile)}  •  {_preview.SheetName}";
        CountText.Text = _preview.Requirements is {Count:>0} ? ar?$"{_preview.Requirements.Count} متطلب فني · بدون سجلات تكلفة":$"{_preview.Requirements.Count} technical requirements · no cost records" : (ar?$"تم اكتشاف {_preview.Rows.Count:N0} سجل":$"{_preview.Rows.Count:N0} records detected");
        if (_preview.Warnings.Count == 0)
            WarningText.Text = ar ? "تم اكتشاف بنية الملف بنجاح. راجع القيم والربط قبل الاستيراد." : "Structure detected successfully. Verify values and mapping before import.";
        DocumentNameLabel.Text = ar?"اسم المستند / المرجع":"Document name / Reference";
        ProjectLabel.Text = ar?"المشروع":"Project";
        SupplierLabel.Text = ar?"المورد":"Supplier";
        BrandLabel.Text = ar?"الماركة":"Brand";
        CurrencyLabel.Text = ar?"العملة الأصلية — مطلوبة":"Currency (original — required)";
        DocumentTypeLabel.Text = ar?"نوع المستند المكتشف — مراجعة المهندس مطلوبة":"Detected document type — engineer review required";
        YearLabel.Text = ar?"سنة قائمة الأسعار":"Price list year";
        VatStatusLabel.Text = ar?"حالة ضريبة القيمة المضافة":"VAT status";
        VatRateLabel.Text = ar?"نسبة الضريبة — إذا كانت مذكورة فقط":"VAT % (only if stated)";
        // Items added from the enum whose tags are not listed here keep their enum name as
        // content.
        SetComboContent(DocumentTypeSelector,"Unknown",ar?"غير معروف / يحتاج مراجعة":"Unknown / needs review"); SetComboContent(DocumentTypeSelector,"PriceList",ar?"قائمة أسعار":"Price List"); SetComboContent(DocumentTypeSelector,"ManufacturerPriceList",ar?"قائمة أسعار مصنع":"Manufacturer Price List"); SetComboContent(DocumentTypeSelector,"SupplierPriceList",ar?"قائمة أسعار مورد":"Supplier Price List"); SetComboContent(DocumentTypeSelector,"Quotation",ar?"عرض سعر":"Quotation"); SetComboContent(DocumentTypeSelector,"CommercialOffer",ar?"عرض تجاري":"Commercial Offer"); SetComboContent(DocumentTypeSelector,"Catalogue",ar?"كتالوج":"Catalogue"); SetComboContent(DocumentTypeSelector,"TechnicalCatalogue",ar?"كتالوج فني":"Technical Catalogue"); SetComboContent(DocumentTypeSelector,"DataSheet",ar?"ورقة بيانات":"Data Sheet"); SetComboContent(DocumentTypeSelector,"DiscountSheet",ar?"كشف خصم":"Discount Sheet"); SetComboContent(DocumentTypeSelector,"ProductGuide",ar?"دليل منتجات":"Product Guide"); SetComboContent(DocumentTypeSelector,"PurchaseOrder",ar?"أمر شراء":"Purchase Order"); SetComboContent(VatStatusSelector,"NotStated",ar?"غير مذكورة":"Not stated"); SetComboContent(VatStatusSelector,"Included",ar?"شاملة":"Included"); SetComboContent(VatStatusSelector,"Excluded",ar?"غير شاملة":"Excluded"); SetComboContent(VatStatusSelector,"OtherRate",ar?"نسبة أخرى":"Other rate");
        PreviewTab.Header=ar?"1. المعاينة":"1. Preview";
        MappingTab.Header=ar?"2. ربط الأعمدة":"2. Column mapping";
        MetadataTab.Header=ar?"3. بيانات المصدر":"3. Source metadata";
        ChecksTitle.Text=ar?"فحوص الاستيراد":"Import checks";
        ChecksText.Text=ar
            ?"• الوصف والسعر أو السعر الصافي مطلوبان.\n• تُحفظ القيم الأصلية والملف وصف المصدر.\n• لا تُحوّل العملة تلقائيًا.\n• تُرسل الحالات غير المؤكدة إلى قائمة المراجعة.\n• تُتخطى صفوف المصدر المكررة وتُسجل."
            :"• Description and Rate/Net Rate are required.\n• Original values, file and source row are preserved.\n• Currency is never converted silently.\n• Uncertain family, date, unit or currency matches go to Needs Review.\n• Duplicate source rows are skipped and logged.";
        // Headers are set only when the mapping grid already has at least two columns.
        if(MappingGrid.Columns.Count >= 2)
        {
            MappingGrid.Columns[0].Header=ar?"الحقل المستهدف":"Target field";
            MappingGrid.Columns[1].Header=ar?"عمود المصدر":"Source column";
        }
        // Rows counted by IsReviewRow and reported in the approval checkbox text.
        var reviewRows = _preview.Rows.Count(IsReviewRow);
        EngineerApprovalCheck.Content=ar ? $"راجعت {_preview.Rows.Count:N0} صفًا ({reviewRows:N0} يحتاج مراجعة) وأعتمد قائمة الأسعار للحفظ." : $"I reviewed {_preview.Rows.Count:N0} row(s) ({reviewRows:N0} need review) and approve this price list for commit.";
        ConfirmNote.Text=ar?"لا يتم الحفظ تلقائيًا؛ البنود غير الموثوقة ستبقى بحالة تحتاج مراجعة.":"Nothing is committed automatically; uncertain rows remain in Needs Review.";
        CancelButton.Content=ar?"إلغاء":"Cancel";
        ConfirmButton.Content=ar?"تأكيد الاستيراد":"Confirm import";
    }

    /// <summary>
    /// Empty strings and a null VAT status leave the current values unchanged.
    /// </summary>
    public void SetIntakeDefaults(string project,string currency,string year,CostVatStatus? vat){if(project.Length>0)ProjectBox.Text=project;if(currency.Length>0)CurrencyBox.Text=currency;if(year.Length>0)YearBox.Text=year;if(vat is not null)SelectComboTag(VatStatusSelector,vat.Value.ToString());}
    /// <summary>
    /// The project is always overwritten, even with an empty string. Metadata keys match existing
    /// boxes case-insensitively, and keys with no box for this source type are ignored.
    /// </summary>
    public void SetDefaults(string project, DateTimeOffset? documentDate = null, IReadOnlyDictionary<string, string>? metadata = null)
    {
        ProjectBox.Text = project;
        if (documentDate.HasValue && _metadata.TryGetValue("DocumentDate", out var dateField))
            dateField.Text = documentDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (metadata == null) return;
        foreach (var value in metadata)
            if (_metadata.TryGetValue(value.Key, out var field)) field.Text = value.Value;
    }

    /// <summary>
    /// Two-way indexer bindings write grid edits straight into the row dictionaries. Description
    /// columns are 250 wide; all other columns are 110.
    /// </summary>
    private void BuildPreviewColumns()
    {
        _originalReviewRows.AddRange(_preview.Rows);
        for(var index=0;index<_preview.Rows.Count;index++)
        {
            var values=new Dictionary<string,string>(_preview.Rows[index].Values,StringComparer.OrdinalIgnoreCase);
            values["__ReviewIndex"]=index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _reviewRows.Add(values);
        }
        // Columns starting with "__" carry internal row data such as source bounds, so they are
        // not shown.
        foreach (var column in _preview.Columns.Where(c => !c.StartsWith("__", StringComparison.Ordinal)))
            PreviewGrid.Columns.Add(new DataGridTextColumn { Header = column, Binding = new System.Windows.Data.Binding("[" + column + "]") { Mode=System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = column.Contains("Description", StringComparison.OrdinalIgnoreCase) ? 250 : 110 });
        PreviewGrid.ItemsSource=_reviewRows;
    }

    /// <summary>
    /// Each failed check shows a warning and returns, leaving Request null and the dialog open.
    /// </summary>
    private void Confirm_Click(object sender,RoutedEventArgs e)
    {
        if(_requiresEngineerApproval && EngineerApprovalCheck.IsChecked != true)
        {
            var arabic=_language==AppLanguage.Arabic;
            ModernDialogWindow.ShowMessage(this,arabic?"راجع المعاينة ثم فعّل إقرار اعتماد المهندس قبل الحفظ.":"Review the preview and select the engineer approval acknowledgement before committing.",arabic?"اعتماد المهندس مطلوب":"Engineer approval required",MepDialogTone.Warning,_language);return;
        }
        var selectedDocumentType = EnumTag<CommercialDocumentType>(DocumentTypeSelector) ?? CommercialDocumentType.Unknown;
        // A PriceList source can be committed only as one of the three price-list document types.
        if(_preview.SourceType==CostSourceType.PriceList&&selectedDocumentType is not (CommercialDocumentType.PriceList or CommercialDocumentType.ManufacturerPriceList or CommercialDocumentType.SupplierPriceList))
        {
            var arabic=_language==AppLanguage.Arabic;
            ModernDialogWindow.ShowMessage(this,arabic?"لا يمكن حفظ هذا المستند داخل قوائم الأسعار قبل أن يؤكد المهندس أنه Price List فعلية. الكتالوجات وعروض الأسعار وأوامر الشراء تظل أنواعًا مستقلة.":"This document cannot be committed to Price Lists until the engineer confirms that it is an actual Price List. Catalogues, quotations and purchase orders remain separate document types.",arabic?"مراجعة نوع المستند":"Document type review",MepDialogTone.Warning,_language);return;
        }
        if (_preview.Requirements is { Count: > 0 })
        {
            // Requirement imports send no column mappings, empty manufacturer, location and notes
            // fields, and an empty metadata dictionary.
            Request = new CostImportRequest(_preview, Array.Empty<CostColumnMapping>(), DocumentNameBox.Text.Trim(), ProjectBox.Text.Trim(), SupplierBox.Text.Trim(), "", BrandBox.Text.Trim(), CurrencyBox.Text.Trim(), null, "", "", new Dictionary<string, string>(), true);
            DialogResult = true; return;
        }
        // First throws if the suggested mappings lack a "Description", "Rate" or "NetRate" field.
        string description = Mappings.First(x => x.Field == "Description").SelectedColumn;
        string rate = Mappings.First(x => x.Field == "Rate").SelectedColumn;
        string net = Mappings.First(x => x.Field == "NetRate").SelectedColumn;
        if (description.Length == 0 || (rate.Length == 0 && net.Length == 0))
        {
            var arabic = _language==AppLanguage.Arabic; ModernDialogWindow.ShowMessage(this, arabic ? "اربط عمود الوصف وعمود السعر أو السعر الصافي قبل الاستيراد." : "Map Description and Rate or Net Rate before importing.", arabic ? "استيراد سجلات التكلفة" : "Cost import", MepDialogTone.Warning,_language); return;
        }

        var mappings = Mappings.Select(x => new CostColumnMapping(x.Field, x.SelectedColumn)).ToArray();
        // When only Net Rate is mapped, the Rate mapping is pointed at the same column. For
        // example, Rate "" with NetRate "Net" becomes Rate "Net".
        if (rate.Length == 0 && net.Length > 0)
            mappings = mappings.Select(x => x.Field == "Rate" ? new CostColumnMapping("Rate", net) : x).ToArray();
        // Starts from every metadata box, then adds or overwrites the document type, year and VAT
        // keys.
        var sourceMetadata = _metadata.ToDictionary(x => x.Key, x => x.Value.Text.Trim(), StringComparer.OrdinalIgnoreCase);
        sourceMetadata["CommercialDocumentType"] = selectedDocumentType.ToString();
        sourceMetadata["Year"] = YearBox.Text.Trim();
        sourceMetadata["VatStatus"] = (EnumTag<CostVatStatus>(VatStatusSelector) ?? CostVatStatus.NotStated).ToString();
        sourceMetadata["VatPercentage"] = VatRateBox.Text.Trim();
        if (_requiresEngineerApproval)
        {
            // Records the operating-system user name and a UTC round-trip ("O") timestamp as the
            // approval.
            sourceMetadata["EngineerApprovedBy"] = Environment.UserName;
            sourceMetadata["EngineerApprovedAtUtc"] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Sends the reviewed rows, so edits are included and skipped rows are dropped. Fields not
        // built for this source type come back as empty strings from M.
        Request = new(ReviewedPreview(), mappings, DocumentNameBox.Text.Trim(), ProjectBox.Text.Trim(), SupplierBox.Text.Trim(), M("Manufacturer"), BrandBox.Text.Trim(), CurrencyBox.Text.Trim(), CostTechnicalNormalizer.ParseDate(M("DocumentDate")), M("Location"), M("Notes"), sourceMetadata, _requiresEngineerApproval && EngineerApprovalCheck.IsChecked==true);
        DialogResult = true;
    }

    /// <summary>
    /// Keeps Confirm enabled only while approval is checked or not required.
    /// </summary>
    private void EngineerApproval_Changed(object sender, RoutedEventArgs e)
        => ConfirmButton.IsEnabled = !_requiresEngineerApproval || EngineerApprovalCheck.IsChecked == true;

    /// <summary>
    /// A row's "__ExtractionStatus", when present, decides alone (compared case-insensitively with
    /// NeedsReview). Otherwise a row needs review when it has no intelligence or its confidence is
    /// below 0.70; 0.69 counts, 0.70 does not.
    /// </summary>
    private static bool IsReviewRow(CostImportPreviewRow row)
        => row.Values.TryGetValue("__ExtractionStatus", out var status)
            ? status.Equals(DocumentExtractionConfidence.NeedsReview.ToString(), StringComparison.OrdinalIgnoreCase)
            : row.Intelligence is null || row.Intelligence.Confidence < 0.70m;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    /// <summary>
    /// Builds the three common fields followed by a set chosen by source type. Any type other than
    /// historical project, price list or technical workbook gets the reference, related contract or
    /// PO, and total value set.
    /// </summary>
    private void BuildMetadataFields()
    {
        string[] common={"Location","DocumentDate","Notes"};
        string[] specific=_preview.SourceType==CostSourceType.HistoricalProject?["Client","MainContractor","Consultant","Country","City","ProjectType","ProjectStatus","TenderDate","AwardDate","Disciplines"]:_preview.SourceType==CostSourceType.PriceList?["Manufacturer","Brand","ReferenceNumber","Revision","ValidFrom","ValidUntil","Country","Contact"]:_preview.SourceType==CostSourceType.TechnicalWorkbook?["StudyDateSource","WorkbookHash","Disciplines","VersionNotes"]:["Reference","RelatedContractOrPo","TotalValue"];
        foreach (var field in common.Concat(specific))
        {
            var stack = new StackPanel { Margin = new Thickness(7) };
            stack.Children.Add(new TextBlock { Text = TranslateField(field), Foreground = System.Windows.Media.Brushes.DimGray });
            var box = new TextBox { Height = 34, Margin = new Thickness(0,4,0,0) };
            stack.Children.Add(box); SourceMetadataPanel.Children.Add(stack); _metadata[field] = box;
        }
    }

    /// <summary>
    /// Returns trimmed text, or an empty string when no box exists for the key.
    /// </summary>
    private string M(string key) => _metadata.TryGetValue(key, out var box) ? box.Text.Trim() : string.Empty;
    /// <summary>
    /// Returns null when nothing is selected, the tag is not a string, or the tag does not parse.
    /// The parse ignores case.
    /// </summary>
    private static T? EnumTag<T>(ComboBox combo) where T : struct => combo.SelectedItem is ComboBoxItem { Tag: string text } && Enum.TryParse<T>(text, true, out var value) ? value : null;
    /// <summary>
    /// When no item has the tag, SelectedItem becomes null and the first item is selected instead.
    /// </summary>
    private static void SelectComboTag(ComboBox combo,string tag)
    {
        combo.SelectedItem=combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item=>string.Equals(Convert.ToString(item.Tag),tag,StringComparison.OrdinalIgnoreCase));
        if(combo.SelectedIndex<0)combo.SelectedIndex=0;
    }
    /// <summary>
    /// Does nothing when no item carries the tag.
    /// </summary>
    private static void SetComboContent(ComboBox combo,string tag,string value)
    {
        var item=combo.Items.OfType<ComboBoxItem>().FirstOrDefault(entry=>string.Equals(Convert.ToString(entry.Tag),tag,StringComparison.OrdinalIgnoreCase));
        if(item is not null)item.Content=value;
    }
    /// <summary>
    /// Field names without a translation keep their English key.
    /// </summary>
    private string TranslateField(string field) => _language!=AppLanguage.Arabic ? field : field switch
    {
        "Location"=>"الموقع","DocumentDate"=>"تاريخ المستند","Notes"=>"ملاحظات","Client"=>"المالك","MainContractor"=>"المقاول الرئيسي","Consultant"=>"الاستشاري","Country"=>"الدولة","City"=>"المدينة","ProjectType"=>"نوع المشروع","ProjectStatus"=>"حالة المشروع","TenderDate"=>"تاريخ المناقصة","AwardDate"=>"تاريخ الإسناد","Disciplines"=>"التخصصات","Manufacturer"=>"المصنع","Brand"=>"الماركة","ReferenceNumber"=>"رقم المرجع","Revision"=>"الإصدار","ValidFrom"=>"صالح من","ValidUntil"=>"صالح حتى","Contact"=>"بيانات التواصل","StudyDateSource"=>"مصدر تاريخ الدراسة","WorkbookHash"=>"بصمة الملف","VersionNotes"=>"ملاحظات الإصدار","Reference"=>"المرجع","RelatedContractOrPo"=>"العقد أو أمر الشراء المرتبط","TotalValue"=>"القيمة الإجمالية",_=>field
    };

    /// <summary>
    /// Raises PropertyChanged only when the selection actually changes, so the bound combo box and
    /// the value Confirm_Click reads stay in step.
    /// </summary>
    public sealed class MappingRow : INotifyPropertyChanged
    {
        private string _selectedColumn;
        public MappingRow(string field, string selectedColumn, IReadOnlyList<string> columns) { Field = field; _selectedColumn = selectedColumn; Columns = columns; }
        public string Field { get; }
        public IReadOnlyList<string> Columns { get; }
        public string SelectedColumn { get => _selectedColumn; set { if (_selectedColumn == value) return; _selectedColumn = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedColumn))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
