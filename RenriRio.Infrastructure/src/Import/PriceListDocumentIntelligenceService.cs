/*
 * Turns a PDF or image price list into a cost import preview, keyed and cached by the file's
 * SHA-256 hash. AnalyzeCoreAsync reads each PDF page's embedded text first. Pages with too little
 * text go to the configured OCR providers, tried in order. The document is then classified,
 * optionally refined by local intelligence, and either returned as a technical requirements
 * preview or turned into table rows. Pages with weak rows may be replaced by local layout or
 * semantic output before the result is written to the cache. ReadOcrPageAsync OCRs single pages
 * under per-provider time budgets and keeps its own per-page cache under the same hash folder.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

public sealed class PriceListDocumentIntelligenceService : IPriceListDocumentIntelligenceService
{ const int CacheSchema=25;
    /// <summary>
    /// Holds the providers in the order they were given. That order is both the OCR fallback order
    /// and the order of the cache-key segments.
    /// </summary>
    private readonly IReadOnlyList<IDocumentOcrProvider> _ocrProviders;
    private readonly string _cacheRoot; private readonly ILocalDocumentIntelligence? _localIntelligence; private readonly QwenLocalDocumentProvider? _semantic;
    /// <summary>
    /// The same Web serializer options are used to write and read every cache file, so changing
    /// them can make existing cache files unreadable.
    /// </summary>
    private readonly PdfNativeLayoutProvider _native = new(); private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The native layout provider is filtered out because AnalyzeCoreAsync runs it on its own
    /// before OCR. ToArray takes a snapshot of the enumerable.
    /// </summary>
    public PriceListDocumentIntelligenceService(IEnumerable<IDocumentOcrProvider> ocrProviders,string cacheRoot,ILocalDocumentIntelligence? localIntelligence=null,QwenLocalDocumentProvider? semantic=null){_ocrProviders=ocrProviders.Where(provider=>provider is not PdfNativeLayoutProvider).ToArray();_cacheRoot=cacheRoot;_localIntelligence=localIntelligence;_semantic=semantic;}
    public Task<PriceListDocumentAnalysis> AnalyzeAsync(string sourceFile,CostSourceType sourceType,DocumentIngestionPurpose purpose,IProgress<double>? progress=null,CancellationToken cancellationToken=default)=>
        AnalyzeCoreAsync(sourceFile,sourceType,purpose,progress,cancellationToken,true);
    /// <summary>
    /// Always uses the MaterialPriceList purpose with no progress and no assisted pass. The
    /// allowAdvanced flag is part of the cache file name, so these results never mix with
    /// AnalyzeAsync results.
    /// </summary>
    internal Task<PriceListDocumentAnalysis> AnalyzeBasicAsync(string sourceFile,CostSourceType sourceType,CancellationToken token)=>
        AnalyzeCoreAsync(sourceFile,sourceType,DocumentIngestionPurpose.MaterialPriceList,null,token,false);
    private async Task<PriceListDocumentAnalysis> AnalyzeCoreAsync(string sourceFile,CostSourceType sourceType,DocumentIngestionPurpose purpose,IProgress<double>? progress,CancellationToken cancellationToken,bool allowAdvanced)
    {PriceListOcrAccessGuard.Demand(purpose);
        // This throws only when neither the source type nor the purpose is MaterialPriceList.
        if(sourceType!=CostSourceType.MaterialPriceList && purpose!=DocumentIngestionPurpose.MaterialPriceList) throw new UnauthorizedAccessException("PDF Document Intelligence may only be used with the Material Price List source type.");
        // Any extension other than .pdf is treated as an image and must appear, lowercased, in
        // CommercialSourceIntake.Extensions.
        bool isImage=!Path.GetExtension(sourceFile).Equals(".pdf",StringComparison.OrdinalIgnoreCase); if(isImage && !CommercialSourceIntake.Extensions.Contains(Path.GetExtension(sourceFile).ToLowerInvariant()))throw new NotSupportedException("Unsupported document image format.");
        // The hash covers file content, not the path, so a renamed or copied file hits the same
        // cache folder. The timer also measures cache hits.
        var timer=System.Diagnostics.Stopwatch.StartNew(); string hash=await FileHashAsync(sourceFile,cancellationToken);
        string cacheDirectory=Path.Combine(_cacheRoot,hash); Directory.CreateDirectory(cacheDirectory);
        // Each configured Paddle provider contributes its CapabilityKey, and every other
        // configured provider contributes "windows". For example, Paddle with key K plus a Windows
        // provider and an available semantic model gives "K-windows-semantic". Configuring a
        // different set of providers therefore misses the old cache.
        string providerCacheKey=string.Join("-",_ocrProviders.Where(p=>p.IsConfigured).Select(p=>p is PaddleOcrProvider v?v.CapabilityKey:"windows")); providerCacheKey+= (_semantic?.IsAvailable==true?"-semantic":"");
        // Raising CacheSchema abandons every older cache file, because the version is part of the
        // name.
        string cacheFile=Path.Combine(cacheDirectory,$"analysis-v{CacheSchema}-{(int)sourceType}-{(int)purpose}-{providerCacheKey}-{allowAdvanced}.json");
        // The cached analysis keeps its contents, but SourceFile is replaced with the current
        // path, because identical content may arrive from another path. Duration is replaced with
        // this call's time. A null deserialization falls through to a full analysis.
        if(File.Exists(cacheFile)){await using var cache=File.OpenRead(cacheFile);var cached=await JsonSerializer.DeserializeAsync<PriceListDocumentAnalysis>(cache,_json,cancellationToken);if(cached is not null){var p=cached.Preview with{SourceFile=sourceFile};return cached with{Preview=p,Summary=cached.Summary with{Duration=timer.Elapsed}};}}
        // PageNumbers is left null here; the OCR loop narrows it to the scanned pages.
        var request=new DocumentOcrRequest(sourceFile,purpose,hash,null,350); IReadOnlyList<DocumentPageLayout> nativePages;
        // An image has no embedded text, so every page becomes an empty placeholder and is later
        // treated as scanned. For PDFs, native progress is scaled into the 0 to 0.15 range.
        if(isImage){ int count=await PaddleOcrProvider.ImagePageCountAsync(sourceFile,cancellationToken); nativePages=Enumerable.Range(1,count).Select(number=>new DocumentPageLayout(number,0,0,Array.Empty<DocumentWord>(),string.Empty,"Image","")).ToArray();} else nativePages=await _native.ProcessAsync(request,new Progress<double>(value=>progress?.Report(value*.15)),cancellationToken);
        // ToDictionary throws if two native pages report the same page number.
        var digitalPages=nativePages.Where(IsUsableTextPage).ToDictionary(page=>page.PageNumber);
        var scannedPages=nativePages.Where(page=>!digitalPages.ContainsKey(page.PageNumber)).Select(page=>page.PageNumber).ToArray();
        var failures=new List<string>(); var ocrPages=new Dictionary<int,DocumentPageLayout>();
        // Providers run in order, and a later provider overwrites any page an earlier one
        // returned. The loop stops once every scanned page has a layout. Cancellation propagates,
        // while other errors are recorded and the next provider is tried. For an image, the
        // Windows provider uses ProcessImageAsync without the page list. OCR progress occupies the
        // 0.15 to 0.85 range.
        if(scannedPages.Length>0)foreach(var provider in _ocrProviders.Where(provider=>provider.IsConfigured)){try{var pages=isImage&&provider is WindowsPriceListOcrProvider windows?await windows.ProcessImageAsync(request,cancellationToken):await provider.ProcessAsync(request with{PageNumbers=scannedPages},new Progress<double>(value=>progress?.Report(.15+value*.7)),cancellationToken);foreach(var page in pages)ocrPages[page.PageNumber]=page;if(scannedPages.All(ocrPages.ContainsKey))break;}catch(OperationCanceledException){throw;}catch(Exception exception){failures.Add(provider.Name+": "+exception.Message);}}
        // Embedded text wins over OCR. A page no provider returned stays as its native or
        // placeholder layout.
        var pagesInOrder=nativePages.Select(page=>digitalPages.TryGetValue(page.PageNumber,out var embedded)?embedded:ocrPages.TryGetValue(page.PageNumber,out var ocr)?ocr:page).ToArray();
        if(pagesInOrder.All(page=>page.Words.Count==0))throw new InvalidDataException("No readable text was found. Local document processing is unavailable for this source; review the Local Document Engine settings.");
        string extractedText=string.Join(Environment.NewLine,pagesInOrder.Select(page=>page.RawText));
        // Rows are not read yet (-1): CanCommit is gated on the extracted rows further down.
        var profile=CommercialPriceIntelligenceEngine.ClassifyDocument(sourceFile,sourceType,extractedText,-1);
        // Local intelligence sees the whole document as one context, built by DocumentContext
        // below.
        LocalDocumentIntelligenceResult? local=_localIntelligence?.IsAvailable==true?_localIntelligence.AnalyzeDocument(DocumentContext(sourceFile,pagesInOrder,extractedText)):null;
        var documentProfile=MergeProfile(profile,local);
        // Requirement documents return early with zero row counts. This result is not written to
        // the cache and reports no final progress.
        if(documentProfile.DocumentType is CommercialDocumentType.TechnicalRequirement or CommercialDocumentType.SpecificationPricingRequest)
        {
            var requirements=CommercialPriceIntelligenceEngine.ExtractRequirements(sourceFile,hash,pagesInOrder);
            var requirementPreview=new CostImportPreview(sourceFile,CommercialPriceIntelligenceEngine.SourceTypeFor(documentProfile.DocumentType,sourceType),"Technical Requirements",Array.Empty<string>(),Array.Empty<CostImportPreviewRow>(),Array.Empty<CostColumnMapping>(),new[]{"Technical requirements are stored separately from prices."},documentProfile,requirements);
            return new PriceListDocumentAnalysis(requirementPreview,new PriceListDocumentSummary(isImage?PriceListDocumentType.Image:PriceListDocumentType.DigitalPdf,string.Join("; ",pagesInOrder.Select(p=>p.Provider).Distinct()),pagesInOrder.Length,0,0,0,0,hash,timer.Elapsed,0));
        }
        var extraction=PriceListLayoutTableExtractor.Extract(sourceFile,pagesInOrder,hash,documentProfile,_localIntelligence);
        // Only pages on which the layout extractor produced no row are read by the native table
        // reader. For example, if the extractor produced rows for pages 1 and 3 of 4, pages 2 and
        // 4 are read here. Page numbers are compared as invariant-culture strings against
        // __SourcePage.
        var commercialRows=pagesInOrder.Where(p=>!extraction.Preview.Rows.Any(r=>r.Values.GetValueOrDefault("__SourcePage","")==p.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture))).SelectMany(p=>CommercialNativeTableReader.Extract(p,hash)).ToArray();
        if(commercialRows.Length>0)
        {
            // Rows are renumbered from 1 after concatenation. Every row from the native table
            // reader is added to NeedsReview.
            var merged=extraction.Preview.Rows.Concat(commercialRows).Select((row,index)=>row with{SourceRow=index+1}).ToArray();
            extraction=extraction with{Preview=extraction.Preview with{Rows=merged},NeedsReview=extraction.NeedsReview+commercialRows.Length};
        }
        if(allowAdvanced && purpose==DocumentIngestionPurpose.MaterialPriceList){
            var assisted=new List<CostImportPreviewRow>();
            // This is the first Paddle provider, or null. With null, only the semantic model can
            // help.
            var layoutProvider=_ocrProviders.OfType<PaddleOcrProvider>().FirstOrDefault();
            // Assistance only runs on pages with a rendered image. It is tried when a page has no
            // rows, or when more than half of its rows are not High. For example, with 5
            // rows it is tried when 3 or more need review.
            foreach(var page in pagesInOrder.Where(p=>File.Exists(p.RenderedPagePath))){var pageRows=extraction.Preview.Rows.Where(row=>row.Values.GetValueOrDefault("__SourcePage","")==page.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();if(pageRows.Length==0||pageRows.Count(row=>row.Values.GetValueOrDefault("__ExtractionStatus","")!=DocumentExtractionConfidence.High.ToString())>pageRows.Length/2){
                    IReadOnlyList<CostImportPreviewRow> candidates=Array.Empty<CostImportPreviewRow>();
                    // Paddle layout is tried first.
                    if(layoutProvider?.HasLayout==true){try{using var layout=await layoutProvider.AnalyzeLayoutAsync(page.RenderedPagePath,hash,page.PageNumber,cancellationToken);candidates=LocalCommercialTableParser.FromPaddleLayout(layout.RootElement,page,hash);}catch(OperationCanceledException){throw;}catch(Exception exception){failures.Add("Local layout: "+exception.Message);}}
                    // The semantic model is tried only when layout produced no candidates.
                    if(candidates.Count==0&&_semantic?.IsAvailable==true){try{using var output=await _semantic.AnalyzeAsync(page.RenderedPagePath,hash,page.PageNumber,page.RawText,cancellationToken);candidates=LocalCommercialTableParser.FromQwen(output.RootElement,page,hash);}catch(OperationCanceledException){throw;}catch(Exception exception){failures.Add("Local semantic analysis: "+exception.Message);}}
                    // Candidates are kept only if there are at least as many as the page's current
                    // rows. For a page with 4 rows where layout returns 3, the semantic model is
                    // skipped and the 3 rows are discarded, so the page keeps its 4 rows.
                    if(candidates.Count>0&&candidates.Count>=pageRows.Length)assisted.AddRange(candidates);}
            }
            // Every row on a page with assisted output is replaced. NeedsReview is then recounted
            // as the number of rows that are not High, in place of the earlier running
            // total.
            if(assisted.Count>0){var replaced=assisted.Select(row=>row.Values["__SourcePage"]).ToHashSet(StringComparer.Ordinal);var remaining=extraction.Preview.Rows.Where(row=>!replaced.Contains(row.Values.GetValueOrDefault("__SourcePage",""))).Concat(assisted).Select((row,index)=>row with{SourceRow=index+1}).ToArray();extraction=extraction with{Preview=extraction.Preview with{Rows=remaining},NeedsReview=remaining.Count(row=>row.Values.GetValueOrDefault("__ExtractionStatus","")!=DocumentExtractionConfidence.High.ToString())};}
        }
        // Even a committable profile cannot be committed when no rows were accepted.
        documentProfile=documentProfile with{CanCommit=documentProfile.CanCommit && extraction.Preview.Rows.Count>0};
        // An image is always Image. For a PDF, no scanned pages gives DigitalPdf, no digital pages
        // gives ScannedPdf, and a mix gives HybridPdf.
        var type=isImage?PriceListDocumentType.Image:scannedPages.Length==0?PriceListDocumentType.DigitalPdf:digitalPages.Count==0?PriceListDocumentType.ScannedPdf:PriceListDocumentType.HybridPdf;
        string providers=string.Join(" → ",pagesInOrder.Select(page=>page.Provider).Distinct(StringComparer.Ordinal));
        // Assisted rows are recognised only by "LOCAL AI" in their __ExtractionMethod value.
        int assistedRows=extraction.Preview.Rows.Count(row=>row.Values.GetValueOrDefault("__ExtractionMethod",string.Empty).Contains("LOCAL AI",StringComparison.OrdinalIgnoreCase));
        // Warnings are ordered as extractor warnings, then provider failures, then a summary line,
        // a local-model line and a closing notice.
        var messages=extraction.Preview.Warnings.Concat(failures).Concat(new[]{$"Document Intelligence: {type}; provider(s): {providers}; pages: {pagesInOrder.Length}; accepted rows: {extraction.Preview.Rows.Count}; needs review: {extraction.NeedsReview}; rejected non-price rows: {extraction.RejectedRows}.",_localIntelligence?.IsAvailable==true ? $"Local Intelligence: {_localIntelligence.Runtime}; model: {_localIntelligence.ModelVersion}; AI-assisted rows: {assistedRows}." : (_semantic?.IsAvailable==true?"Local semantic model is installed; it is invoked only for unresolved document structure.":"Local semantic model is not installed; uncertain records remain available for source review."),"Original source files remain unchanged. Uncertain values require engineer review."}).ToArray();
        // A Custom source type is replaced by the type derived from the detected document type.
        // Any other source type is kept.
        var finalPreview=extraction.Preview with{SourceType=sourceType==CostSourceType.Custom ? CommercialPriceIntelligenceEngine.SourceTypeFor(documentProfile.DocumentType,sourceType) : sourceType,Warnings=messages,DocumentProfile=documentProfile};
        // The High count is the accepted rows minus NeedsReview.
        var analysis=new PriceListDocumentAnalysis(finalPreview,new PriceListDocumentSummary(type,providers,pagesInOrder.Length,extraction.Preview.Rows.Count,extraction.Preview.Rows.Count-extraction.NeedsReview,extraction.NeedsReview,extraction.RejectedRows,hash,timer.Elapsed,assistedRows));
        // The analysis is written to a temporary file and moved over the cache file, so a reader
        // never opens half-written JSON.
        string temporary=cacheFile+".tmp"; await File.WriteAllTextAsync(temporary,JsonSerializer.Serialize(analysis,_json),cancellationToken); File.Move(temporary,cacheFile,true);progress?.Report(1); return analysis;
    }

    /// <summary>
    /// A page needs at least 12 words and 60 letters or digits to count as digital text. For
    /// example, 15 words with only 50 such characters sends the page to OCR.
    /// </summary>
    private static bool IsUsableTextPage(DocumentPageLayout page)=>page.Words.Count>=12 && page.RawText.Count(char.IsLetterOrDigit)>=60;
    private static LocalDocumentContext DocumentContext(string sourceFile,IReadOnlyList<DocumentPageLayout> pages,string text)
    {
        // Pages are treated as stacked vertically. The width is the first page's width, the height
        // is the sum of all page heights, and confidence is the mean over all words, or 0 when
        // there are none. The page is flagged as OCR when any provider name contains "OCR".
        var first=pages.FirstOrDefault();return new(sourceFile,0,"DOCUMENT",string.Empty,text,string.Empty,string.Empty,Array.Empty<string>(),new DocumentBoundingBox(0,0,first?.Width??0,pages.Sum(page=>page.Height)),first?.Width??0,pages.Sum(page=>page.Height),pages.Any(page=>page.Provider.Contains("OCR",StringComparison.OrdinalIgnoreCase)),pages.SelectMany(page=>page.Words).Select(word=>word.Confidence).DefaultIfEmpty(0).Average(),0m);
    }
    /// <summary>
    /// The deterministic profile wins wherever it has a value. Local results fill in only an
    /// Unknown type, a NotStated VAT status or a missing rate.
    /// </summary>
    private static CommercialDocumentProfile MergeProfile(CommercialDocumentProfile deterministic,LocalDocumentIntelligenceResult? local)
    {
        if(local is null)return deterministic;
        var type=deterministic.DocumentType==CommercialDocumentType.Unknown && local.DocumentType!=CommercialDocumentType.Unknown?local.DocumentType:deterministic.DocumentType;
        var vat=deterministic.VatStatus==CostVatStatus.NotStated?local.VatStatus:deterministic.VatStatus;
        decimal? rate=deterministic.VatPercentage ?? local.VatRate;
        // CanCommit is recomputed from the merged type alone, replacing the deterministic
        // profile's own CanCommit.
        bool commit=type is not CommercialDocumentType.Unknown and not CommercialDocumentType.TechnicalRequirement and not CommercialDocumentType.SpecificationPricingRequest;
        return deterministic with{DocumentType=type,VatStatus=vat,VatPercentage=rate,CanCommit=commit,Confidence=Math.Max(deterministic.Confidence,local.Confidence),ReviewMessage=commit?string.Empty:"Engineer confirmation is required; local inference cannot authorize a database commit."};
    }
    /// <summary>
    /// The file is streamed, not loaded whole, and the share flags let other processes keep writing
    /// or deleting it while it is hashed. The hex string is uppercase.
    /// </summary>
    private static async Task<string> FileHashAsync(string path,CancellationToken token){await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,131072,true);return Convert.ToHexString(await SHA256.HashDataAsync(stream,token));}

    /// <summary>
    /// The first Paddle provider's page timeout, or 55 seconds when there is no Paddle provider.
    /// </summary>
    internal int OcrPageTimeoutSeconds=>_ocrProviders.OfType<PaddleOcrProvider>().FirstOrDefault()?.PageTimeoutSeconds ?? 55;
    /// <summary>
    /// Returns the first Paddle provider's last metrics, or a new empty dictionary.
    /// </summary>
    internal IReadOnlyDictionary<string,double> OcrMetrics=>_ocrProviders.OfType<PaddleOcrProvider>().FirstOrDefault()?.LastMetrics ?? new Dictionary<string,double>();
    /// <summary>
    /// Returns null when there is no Paddle provider.
    /// </summary>
    public IDisposable? BeginOcrSession()=>_ocrProviders.OfType<PaddleOcrProvider>().FirstOrDefault()?.BeginSession();
    internal async Task<DocumentPageLayout> ReadOcrPageAsync(string file,string hash,int page,CancellationToken token)
    {
        // This per-page cache is separate from the analysis cache and ignores which providers are
        // configured.
        string cache=Path.Combine(_cacheRoot,hash,"reading-pages-v2",page+".json");
        if(File.Exists(cache))
        {
            // A null deserialization falls through to OCR.
            var fresh=JsonSerializer.Deserialize<DocumentPageLayout>(await File.ReadAllTextAsync(cache,token),_json);
            if(fresh is not null)return fresh;
        }
        var errors=new List<string>();
        foreach(var provider in _ocrProviders.Where(p=>p.IsConfigured))
        {
            try
            {
                using var budget=CancellationTokenSource.CreateLinkedTokenSource(token);
                // The linked source ends on the caller's token or on this provider's budget. The
                // budget is the Paddle page timeout plus 5 seconds, or 40 seconds for other
                // providers. The when filter below records budget expiry and moves on, while
                // caller cancellation is rethrown.
                budget.CancelAfter(TimeSpan.FromSeconds(provider is PaddleOcrProvider ? OcrPageTimeoutSeconds+5 : 40));
                var pages=await provider.ProcessAsync(new DocumentOcrRequest(file,DocumentIngestionPurpose.MaterialPriceList,hash,[page],240),null,budget.Token);
                var found=pages.FirstOrDefault(p=>p.PageNumber==page);
                if(found is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                    // The page is written to a side file and then moved, so the cache check above
                    // never reads a partial file.
                    string temp=cache+".writing";
                    await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(found,_json),token);
                    File.Move(temp,cache,true);
                    return found;
                }
                errors.Add(provider.Name+": no readable page returned.");
            }
            catch(OperationCanceledException) when(!token.IsCancellationRequested)
            {
                errors.Add(provider.Name+": page time budget exceeded; automatic fallback attempted.");
            }
            catch(OperationCanceledException){throw;}
            catch(Exception exception){errors.Add(provider.Name+": "+exception.Message);}
        }
        // Collected errors are joined with " | ". The separate message appears only when no
        // configured provider exists.
        throw new InvalidDataException(errors.Count==0 ? "No installed local OCR provider is available." : string.Join(" | ",errors));
    }
}
