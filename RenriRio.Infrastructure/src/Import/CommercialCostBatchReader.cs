/*
 * Reads a batch of discovered commercial files one at a time and turns each into a file report,
 * with a cost-row preview held for engineer review. ReadAsync pauses on the import control before
 * each file, settles errors, unsupported types and same-hash duplicates without reading, and sends
 * the rest to ReadFileAsync. ReadFileAsync screens the file, reuses a cached report keyed by
 * content hash when one exists, and otherwise reads workbooks, images or PDF pages. For PDFs it
 * reads native page text first and runs local OCR only on sparse pages, then merges technical and
 * purchase-order fields into the rows. Results and stage timings are saved as JSON beside the
 * cache and reported through progress.
 */
using RenriRio.Core.Classification; using RenriRio.Core.Domain; using System.Diagnostics; using System.IO.Compression; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace RenriRio.Infrastructure.Import;
public sealed class CommercialCostBatchReader(CostImportPreviewService previews,string cacheRoot)
{ CostImportPreviewService previewService=previews;string cacheDirectory=cacheRoot;const string Version="commercial-batch-10";
 /// <summary>
 /// Hands out the preview service's OCR session so a caller can hold one session across several
 /// ReadFileAsync calls.
 /// </summary>
 public IDisposable BeginOcrSession()=>previewService.BeginOcrSession();
 /// <summary>
 /// Returns one report per input file, in input order; progress may receive several interim reports
 /// for the same file.
 /// </summary>
 public async Task<IReadOnlyList<CommercialFileReport>> ReadAsync(IReadOnlyList<CommercialDiscoveredFile> files,CommercialImportControl control,IProgress<CommercialFileReport>? progress=null,bool deepScan=false,CancellationToken token=default)
 { List<CommercialFileReport> reports=[];Dictionary<string,string> hashes=new(StringComparer.OrdinalIgnoreCase);using var ocrSession=previewService.BeginOcrSession();
  // Each file first gets a NeedsReview "Discovered" report, which the checks below replace before
  // it is added to the results.
  foreach(var file in files){await control.WaitAsync(token);token.ThrowIfCancellationRequested();var report=new CommercialFileReport(file,CommercialFileCategory.NeedsReview,"Discovered","","","","",null,0,0,0,0,0,0,0,"",null,null);progress?.Report(report);
   if(file.Error.Length>0){report=report with{Status="Needs Review",Reason=file.Error};reports.Add(report);progress?.Report(report);continue;}
   if(!file.Supported){report=report with{Category=CommercialFileCategory.Unsupported,Status="Unsupported",Reason="Unsupported document extension: "+file.Extension};reports.Add(report);progress?.Report(report);continue;}
   // Only the first file seen with a given hash is read; later ones point back to it through
   // DuplicateOf. Hash keys are compared ignoring case.
   if(hashes.TryGetValue(file.Hash,out var first)){report=report with{Category=CommercialFileCategory.Duplicate,Status="Duplicate",DuplicateOf=first,Reason="Exact SHA-256 duplicate; reading was not repeated."};reports.Add(report);progress?.Report(report);continue;}hashes[file.Hash]=file.Archive+" / "+file.RelativePath;
   // Cancellation from the caller's token ends the whole batch; any other exception, including a
   // timeout, marks just this file Needs Review and the loop goes on.
   try{report=await ReadFileAsync(report,control,progress,deepScan,token);}catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
   catch(Exception exception){report=report with{Status="Needs Review",Reason=exception.Message};}reports.Add(report);progress?.Report(report);}return reports;}

 public async Task<CommercialFileReport> ReadFileAsync(CommercialFileReport initial,CommercialImportControl control,IProgress<CommercialFileReport>? progress,bool deepScan,CancellationToken token)
 { CommercialDiscoveredFile file=initial.Source;
   // Extraction and hashing times come from discovery; every other stage starts at zero so each
   // report carries the same set of keys.
   Dictionary<string,double> times=new(){["Extraction"]=file.ExtractionSeconds,["Duplicate detection / SHA-256"]=file.HashSeconds};
   foreach(string stage in new[]{"Classification","Native PDF extraction","Excel parsing","OCR model startup","OCR page processing","Table reconstruction + value normalization","Preview generation","Database staging"})times[stage]=0;
   // Reports get a copy of the timings, so later changes to times do not alter reports already
   // sent through progress.
   CommercialFileReport report=initial with{Status="Classifying",Timings=new Dictionary<string,double>(times)};var timer=Stopwatch.StartNew();progress?.Report(report);
   // Narrow first-page commercial-purpose uncertainty only. The pre-check cannot certify or stage price rows;
   // every ambiguous file continues to the same cached native/OCR reading path.
   if(file.Extension==".pdf" && await CommercialPdfPrecheck.SkipAsync(file,token))
   {times["Classification"]=timer.Elapsed.TotalSeconds;report=report with{Category=CommercialDocumentClassifier.Classify(file.FileName,"",file.Extension),Status="Skipped",Reason="SKIPPED_NOT_COMMERCIAL_PRICE_SOURCE",Method="Filename / first-page commercial-purpose pre-check",Timings=new Dictionary<string,double>(times)};progress?.Report(report);return report;}
   // Cached reports live under hash and Version, and deep and normal scans use separate files, so
   // one never serves the other.
   string directory=Path.Combine(cacheDirectory,file.Hash,Version);Directory.CreateDirectory(directory);string file2=Path.Combine(directory,deepScan?"deep-preview.json":"preview.json");
   if(File.Exists(file2))
   {var cached=JsonSerializer.Deserialize<CommercialFileReport>(await File.ReadAllTextAsync(file2,token),Json)!;var cachedPreview=cached.Preview is null?null:ApplyOrigin(cached.Preview with{SourceFile=file.SourceFile},file);times["Cached preview"]=timer.Elapsed.TotalSeconds;return cached with{Source=file,Preview=cachedPreview,CacheHits=cached.CacheHits+1,Timings=new Dictionary<string,double>(times),Reason=cached.Reason.Length==0?"Unchanged content reused its cached preview.":cached.Reason};}
   // The sheet count is zero for anything but .xlsx and .xlsm.
   int workbookSheets=NativeSheetCount(file.SourceFile);var category=CommercialDocumentClassifier.Classify(file.FileName,"",file.Extension);
   // Handbooks and supplier databases are classified by name alone, cached as Needs Review, and
   // never read for rows.
   if(category is CommercialFileCategory.EngineeringHandbook or CommercialFileCategory.SupplierDatabase)
   {times["Classification"]=timer.Elapsed.TotalSeconds;report=report with{Category=category,Pages=workbookSheets,Status="Needs Review",Reason=category==CommercialFileCategory.SupplierDatabase?"Supplier/contact database; no cost records were staged. Open Source to review supplier information.":"Engineering handbook; price import is not appropriate. Deep reading requires an explicit request.",Method="Filename and document-purpose screening",Timings=new Dictionary<string,double>(times)};
    await SaveAsync(file2,report,token);return report;}
   if(file.Extension!=".pdf")
   {
    // Image attachments whose names match invitation wording are only read on a deep scan.
    if(category==CommercialFileCategory.ImageAttachment && !deepScan && Regex.IsMatch(file.FileName,"(?i)invitation|دعوه|دعوة"))
    {
     times["Classification"]=timer.Elapsed.TotalSeconds;report=report with{Category=category,Pages=workbookSheets,Status="Needs Review",Method="Image attachment screening",Reason="Invitation/attachment has no declared pricing purpose; choose Deep scan to read it.",Timings=new Dictionary<string,double>(times)};await SaveAsync(file2,report,token);return report;}
    progress?.Report(report with{Category=category,Status="Reading",Method=file.Extension is ".xlsx" or ".xlsm" or ".xls" or ".csv" or ".tsv"?"Native workbook / delimited text":"Local OCR"});
    // The linked source lets a time limit cancel this read without cancelling the caller's token.
    using var operation=CancellationTokenSource.CreateLinkedTokenSource(token);
    bool image=file.Extension is ".png" or ".jpg" or ".bmp" or ".tif" or ".jpeg" or ".webp" or ".tiff";
    // Only basic image reads on a normal scan get the per-page OCR time limit; deep scans and
    // workbooks have none.
    if(image && !deepScan)operation.CancelAfter(TimeSpan.FromSeconds(previewService.OcrPageTimeoutSeconds));
    // Cancellation while the caller's token is still live can only come from the time limit, so it
    // becomes a TimeoutException that ReadAsync records as Needs Review.
    CostImportPreview single;try{single=image && !deepScan
        ? await previewService.BuildBasicImagePreviewAsync(file.SourceFile,operation.Token)
        : await previewService.BuildPreviewAsync(file.SourceFile,CostSourceType.Untyped,token);}catch(OperationCanceledException) when(!token.IsCancellationRequested)
    {throw new TimeoutException("Image OCR exceeded its bounded reading/startup budget. The source is unchanged; request Deep scan or review the original.");}
    times[file.Extension is ".xlsx" or ".xlsm" or ".xls" or ".csv" or ".tsv"?"Excel parsing":"OCR / preview generation"]=timer.Elapsed.TotalSeconds;
    // Pages is at least 1, so images and delimited text report one page.
    single=ApplyOrigin(single,file);report=Finish(report with{Category=category},single,category,workbookSheets>0?"Native Excel · "+single.SheetName:single.SheetName,Math.Max(1,workbookSheets),times);await SaveAsync(file2,report,token);return report;}
   // Cache native extracted page text/layout independently of currencies or full OCR previews.
   string nativeCache=Path.Combine(directory,"native-pages.json");IReadOnlyList<DocumentPageLayout> pages;
   // Native page layouts are cached apart from reports, so a deep scan can reuse what a normal
   // scan extracted, and the other way round.
   if(File.Exists(nativeCache)){pages=JsonSerializer.Deserialize<DocumentPageLayout[]>(await File.ReadAllTextAsync(nativeCache,token),Json)!;report=report with{CacheHits=report.CacheHits+1};}
   else{pages=await new PdfNativeLayoutProvider().ProcessAsync(new DocumentOcrRequest(file.SourceFile,DocumentIngestionPurpose.CommercialPriceBatch,file.Hash,null,350),null,token);string nativeTemp=nativeCache+".writing";await File.WriteAllTextAsync(nativeTemp,JsonSerializer.Serialize(pages,Json),token);token.ThrowIfCancellationRequested();File.Move(nativeTemp,nativeCache,true);}
   times["Native PDF extraction"]=timer.Elapsed.TotalSeconds;
   // Content classification uses only the first three pages; the timer restarts so Classification
   // measures this step alone.
   string sampleText=string.Join('\n',pages.Take(3).Select(p=>p.RawText));timer.Restart();category=CommercialDocumentClassifier.Classify(file.FileName,sampleText,file.Extension);
   // When the profile finds no currency but the full text has Egyptian pound wording, EGP is set.
   var profile=CommercialReadingMetadata.Enrich(CommercialPriceIntelligenceEngine.ClassifyDocument(file.FileName,CostSourceType.Untyped,string.Join("\n",pages.Select(CommercialReadingMetadata.TextFor)),-1),file.FileName,string.Join("\n",pages.Select(CommercialReadingMetadata.TextFor)));if(profile.Currency.Length==0&&Regex.IsMatch(string.Join("\n",pages.Select(CommercialReadingMetadata.TextFor)),@"(?i)\bEGP\b|Egyptian\s+Pounds|\bL\.?E\.?(?:\s|$)|جنيه\s+مصري"))profile=profile with{Currency="EGP"};times["Classification"]=timer.Elapsed.TotalSeconds;
   List<CostImportPreviewRow> rows=[];List<string> warnings=[];HashSet<string> pageHashes=new(StringComparer.Ordinal);List<DocumentPageLayout> ocrPages=[];int rejected=0;report=report with{Category=category,Pages=pages.Count,Supplier=profile.Supplier,Brand=profile.Brand,Year=profile.Year,Timings=new Dictionary<string,double>(times)};
   foreach(var source in pages)
   {await control.WaitAsync(token);token.ThrowIfCancellationRequested();timer.Restart();var page=source;
    report=report with{CurrentPage=page.PageNumber,Status="Reading",Method="Native PDF text"};progress?.Report(report);
    string pageHash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(page.RawText)));
    // Pages with more than 50 characters whose text matches an earlier page are skipped as
    // repeats; short or blank pages are never deduplicated.
    if(page.RawText.Length>50 && !pageHashes.Add(pageHash)){report=report with{CacheHits=report.CacheHits+1};continue;}
    // OCR only pages whose native text layer is too sparse to read.
    if(page.Words.Count<12 || page.RawText.Count(char.IsLetterOrDigit)<60)
    {
     // On a normal scan a sparse first page is treated as a cover and skipped when any later page
     // has native text.
     if(!deepScan && page.PageNumber==1 && pages.Skip(1).Any(p=>p.Words.Count>=12)){warnings.Add("Page 1: cover inspected; following pages contain native product text.");continue;}
     report=report with{Method="Local OCR"};progress?.Report(report);try
     {var ocr=await previewService.ReadOcrPageAsync(file.SourceFile,file.Hash,page.PageNumber,token);page=ocr;double startupSeconds=previewService.OcrMetrics.GetValueOrDefault("OCR model startup");times["OCR model startup"]+=startupSeconds;times["OCR page processing"]+=Math.Max(0,timer.Elapsed.TotalSeconds-startupSeconds);report=report with{CacheHits=report.CacheHits+(int)previewService.OcrMetrics.GetValueOrDefault("OCR cache hits")};}
     catch(OperationCanceledException) when(!token.IsCancellationRequested){warnings.Add($"Page {page.PageNumber}: OCR page timeout; later pages continued.");rejected++;continue;}catch(OperationCanceledException){throw;}catch(Exception exception){warnings.Add($"Page {page.PageNumber}: {exception.Message}");rejected++;continue;}
    }
    ocrPages.Add(page);timer.Restart();
    // The product-band reader goes first; the layout table extractor runs only when it finds
    // nothing, and the plain native table reader only when both are empty.
    IReadOnlyList<CostImportPreviewRow> pageRows=CommercialProductLayoutReader.Extract(page,file.Hash,profile,true);
    // Tables outside headerless product bands must still be read if the group-preserving band reader misses them.
    PriceListExtraction? table=pageRows.Count==0?PriceListLayoutTableExtractor.Extract(file.SourceFile,[page],file.Hash,profile):null;
    IReadOnlyList<CostImportPreviewRow> structured=pageRows.Count>0?pageRows:table!.Preview.Rows.Count>0?table.Preview.Rows:CommercialNativeTableReader.Extract(page,file.Hash);
    // A native page that gave no rows but has price-table words and more than 8 digit-bearing
    // words is tried again through OCR.
    if(structured.Count==0 && page.Provider.Contains("Native",StringComparison.OrdinalIgnoreCase)
       && Regex.IsMatch(page.RawText,@"(?i)model|product\s*code|unit\s*price|سعر")
       && page.Words.Count(w=>w.Text.Any(char.IsDigit))>8)
    {
     try{var ocr=await previewService.ReadOcrPageAsync(file.SourceFile,file.Hash,page.PageNumber,token);
      IReadOnlyList<CostImportPreviewRow> ocrRows=CommercialProductLayoutReader.Extract(ocr,file.Hash,profile,true);
      // OCR rows from the band reader win; otherwise the table extractor's rows are used, even if
      // empty.
      if(ocrRows.Count==0)ocrRows=PriceListLayoutTableExtractor.Extract(file.SourceFile,[ocr],file.Hash,profile).Preview.Rows;structured=ocrRows;}
     catch(OperationCanceledException) when(!token.IsCancellationRequested){warnings.Add($"Page {page.PageNumber}: native table fallback timed out; source review required.");}catch(OperationCanceledException){throw;}
     catch(Exception exception){warnings.Add($"Page {page.PageNumber}: fallback: {exception.Message}");}
    }
    structured=structured.Select(r=>r with{Values=CostReadingRules.Structure(r,profile)}).ToArray();
    // Page-local row numbers are shifted by the rows already collected: with 10 rows before, page
    // row 3 becomes 13. Rejected rows from the table extractor count only when the band reader
    // found nothing.
    int offset=rows.Count;rows.AddRange(structured.Select(r=>r with{SourceRow=offset+r.SourceRow}));rejected+=pageRows.Count==0?(table?.RejectedRows ?? 0):0;
    times["Table reconstruction + value normalization"]+=timer.Elapsed.TotalSeconds;report=report with{Extracted=rows.Count,Review=rows.Count,Rejected=rejected,Status=rows.Count>0?"Preview ready · reading continues":"Reading",Timings=new Dictionary<string,double>(times)};progress?.Report(report);}
   // The full text adds OCR text only for pages not marked native, so native pages are not counted
   // twice.
   string fullText=string.Join("\n",pages.Select(CommercialReadingMetadata.TextFor))+"\n"+string.Join("\n",ocrPages.Where(p=>!p.Provider.Contains("Native",StringComparison.OrdinalIgnoreCase)).Select(CommercialReadingMetadata.TextFor));
   profile=CommercialReadingMetadata.Enrich(profile,file.FileName,fullText);var orderFields=CommercialReadingMetadata.PurchaseOrderFields(fullText);
   // Values are rebuilt with the enriched profile, and purchase-order fields fill only keys that
   // are missing or empty.
   rows=rows.Select(row=>{var values=CostReadingRules.Structure(row,profile);foreach(var pair in orderFields)if(!values.TryGetValue(pair.Key,out var current)||current.Length==0)values[pair.Key]=pair.Value;return row with{Values=values};}).ToList();
   // Priced rows take missing technical cells from the unique same-model technical row of this source.
   var technical=rows.Where(r=>r.Values.GetValueOrDefault("Rate","").Length==0&&r.Values.GetValueOrDefault("WorkingPressure","").Length>0).GroupBy(CommercialCostBatchReader.ProductKey).Where(g=>g.Key.Length>0&&g.Count()==1).ToDictionary(g=>g.Key,g=>g.First());
   // A priced row whose key matches a technical row takes from it each listed technical field it
   // lacks, and never overwrites one it already has.
   rows=rows.Select(row=>{if(row.Values.GetValueOrDefault("Rate","").Length>0&&technical.TryGetValue(CommercialCostBatchReader.ProductKey(row),out var related)){var values=new Dictionary<string,string>(row.Values,StringComparer.OrdinalIgnoreCase);
       foreach(var key in new[]{"Material","OriginalMaterial","Pressure","WorkingPressure","TestPressure","Pn","Sdr","TechnicalClass","Schedule","Capacity"})
       if(values.GetValueOrDefault(key,"").Length==0&&related.Values.GetValueOrDefault(key,"").Length>0)values[key]=related.Values[key];
       // The description becomes the technical description, then " | ", then the priced row's own
       // description, for example "PPR pipe PN20 | 25 mm".
       values["Description"]=related.Values["Description"]+" | "+values.GetValueOrDefault("Description","");values["OriginalDescription"]=values["Description"];values["CleanDescription"]=values["Description"];
       // The technical row's location and bounds are kept so a reviewer can find both source rows.
       values["__RelatedSourceReference"]=related.Values.GetValueOrDefault("__SourceLocation","");values["__RelatedSourceBounds"]=related.Values.GetValueOrDefault("__SourceBounds","");
       return row with{Values=values};}return row;}).ToList();
   // Rejected is set again after Finish, and any warnings replace Finish's reason, joined with " |
   // ".
   var preview=MakePreview(file,profile,rows,warnings);var final=Finish(report,preview,category,"Native PDF / selective local OCR",pages.Count,times) with{Rejected=rejected};if(warnings.Count>0)final=final with{Reason=string.Join(" | ",warnings)};await SaveAsync(file2,final,token);return final;}

 /// <summary>
 /// Web defaults mean camel-case property names and case-insensitive reading for cached reports and
 /// page layouts.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 /// <summary>
 /// Strips everything but letters and digits and then uppercases, so "ab-12 x" and "AB12X" match; a
 /// missing ProductCode gives an empty key.
 /// </summary>
 internal static string ProductKey(CostImportPreviewRow row)=>Regex.Replace(row.Values.GetValueOrDefault("ProductCode",""),@"[^\p{L}\p{N}]","").ToUpperInvariant();
 static int NativeSheetCount(string file)
 {if(Path.GetExtension(file).ToLowerInvariant() is not (".xlsx" or ".xlsm"))return 0;
  // A workbook without xl/workbook.xml counts as zero sheets.
  using var archive=ZipFile.OpenRead(file);if(archive.GetEntry("xl/workbook.xml") is not ZipArchiveEntry entry)return 0;
  // Counts every element named "sheet" at any depth, ignoring its namespace.
  using var stream=entry.Open();return System.Xml.Linq.XDocument.Load(stream).Descendants().Count(n=>n.Name.LocalName=="sheet");}
 static CostImportPreview MakePreview(CommercialDiscoveredFile source,CommercialDocumentProfile profile,IReadOnlyList<CostImportPreviewRow> rows,IReadOnlyList<string> warnings)
 {var fields=rows.SelectMany(r=>r.Values.Keys).Where(k=>!k.StartsWith("__",StringComparison.Ordinal)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  // CanCommit is true only when rows exist. The engineer still has to confirm before anything is
  // imported. NetRate, which the review dialog reads, is mapped to nothing when no row has one.
  return ApplyOrigin(new(source.SourceFile,CommercialPriceIntelligenceEngine.SourceTypeFor(profile.DocumentType,CostSourceType.Untyped),"PDF Document Intelligence",fields,rows.ToArray(),fields.Select(f=>new CostColumnMapping(f,f)).Append(new("NetRate","")).DistinctBy(m=>m.Field,StringComparer.OrdinalIgnoreCase).ToArray(),warnings.ToArray(),profile with{CanCommit=rows.Count>0},null),source);}
 /// <summary>
 /// Profile values override the report's Supplier, Brand and Year only when the preview has a
 /// profile; Status and Reason depend only on whether any rows exist.
 /// </summary>
 static CommercialFileReport Finish(CommercialFileReport report,CostImportPreview preview,CommercialFileCategory category,string method,int pages,Dictionary<string,double> times)=>
  report with{Supplier=preview.DocumentProfile?.Supplier??report.Supplier,Brand=preview.DocumentProfile?.Brand??report.Brand,Year=preview.DocumentProfile?.Year??report.Year,Preview=preview,Category=category,Method=method,Pages=pages,CurrentPage=pages,
   Extracted=preview.Rows.Count,Review=preview.Rows.Count,Status=preview.Rows.Count>0?"Preview ready":"Needs Review",Reason=preview.Rows.Count>0?"Engineer review and explicit import confirmation required.":"No price rows detected. Open Source, adjust mapping or request Deep scan; no cost records were inserted.",Timings=new Dictionary<string,double>(times)};
 /// <summary>
 /// Each row gets a new dictionary holding archive, relative path and file name, with existing
 /// values copied across, so the rows passed in are not changed.
 /// </summary>
 static CostImportPreview ApplyOrigin(CostImportPreview preview,CommercialDiscoveredFile source)=>preview with{Rows=preview.Rows.Select(row=>{var values=new Dictionary<string,string>(row.Values,StringComparer.OrdinalIgnoreCase){["__ArchiveOrigin"]=source.Archive,["__ArchiveRelativePath"]=source.RelativePath,["__OriginalFileName"]=source.FileName};return row with{Values=values};}).ToArray()};
 /// <summary>
 /// The report is written to a temporary ".writing" file and moved over the target only if not
 /// cancelled, so readers see either the old file or the whole new one.
 /// </summary>
 static async Task SaveAsync(string file,CommercialFileReport report,CancellationToken token){string temp=file+".writing";await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(report,Json),token);token.ThrowIfCancellationRequested();File.Move(temp,file,true);}}
