/*
 * Reads text and layout from PDF, TIFF or other image pages by writing a JSON request file for a
 * local worker program and parsing the JSON response file it writes back. ProcessAsync has
 * PreparePagesAsync render PDF pages to PNG files, sends each page through RunAsync, and re-reads
 * weak PDF pages at a higher resolution. RunAsync reuses successful responses cached per document
 * hash, mode, page and resolution, and runs workers one at a time through a static semaphore.
 * After BeginSession, OCR requests go to one long-running worker over standard input; layout
 * requests still start a new process each time.
 */
using System.Diagnostics;
using System.Threading;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Import;
public sealed class PaddleOcrProvider(LocalModelManager models,string cacheRoot):IDocumentOcrProvider
{
 /// <summary>
 /// One slot shared by every instance, so at most one worker run is in flight per process; cache
 /// hits return before waiting on it.
 /// </summary>
 private static readonly SemaphoreSlim Queue=new(1,1);
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 private LocalModelManager modelManager=models;
 private string cachePath=cacheRoot;
 private WorkerSession? activeSession;
 internal IReadOnlyDictionary<string,double> LastMetrics{get;private set;}=new Dictionary<string,double>();
 /// <summary>
 /// Replaces LastMetrics on every RunAsync result, so it describes only the most recent page: a
 /// cache hit reports zero startup and one hit, otherwise startup comes from the response's
 /// modelStartupSeconds (0 if absent).
 /// </summary>
 private JsonDocument Track(JsonDocument doc,bool cached){LastMetrics=new Dictionary<string,double>{["OCR model startup"]=cached?0:doc.RootElement.TryGetProperty("modelStartupSeconds",out var startup)?startup.GetDouble():0,["OCR cache hits"]=cached?1:0};return doc;}
 public string Name=>"PaddleOCR PP-OCRv5 Arabic / English (local)";
 public bool IsConfigured=>modelManager.HasOcr;
 public bool HasLayout=>modelManager.HasLayout;
 public string CapabilityKey=>modelManager.CapabilityKey;
 public Task<IReadOnlyList<DocumentPageLayout>> ProcessAsync(DocumentOcrRequest request,IProgress<double>? progress=null,CancellationToken cancellationToken=default)
  =>Task.Run(()=>ProcessCoreAsync(request,progress,cancellationToken),cancellationToken);
 private async Task<IReadOnlyList<DocumentPageLayout>> ProcessCoreAsync(DocumentOcrRequest request,IProgress<double>? progress,CancellationToken cancellationToken)
 {
  PriceListOcrAccessGuard.Demand(request.Purpose);
 if(!IsConfigured)throw new NotSupportedException("Local document reading model is not installed.");
 // The first pass renders PDFs at 160 DPI and caches them under resolution key 160; images are not
 // rendered, ignore RenderDpi and use key 0.
 var isPdf=Path.GetExtension(request.SourceFile).Equals(".pdf",StringComparison.OrdinalIgnoreCase);var renderRequest=request with{RenderDpi=160};var images=await PreparePagesAsync(renderRequest,cancellationToken);
 var pages=new List<DocumentPageLayout>();
 foreach(var(number,path) in images)
 {
  var result=await RunAsync(path,request.DocumentHash,number,"ocr",cancellationToken,isPdf?160:0);
  var root=result.RootElement;
  var words=JsonSerializer.Deserialize<DocumentWord[]>(root.GetProperty("words"),Json)??[];
  // A PDF page is retried when it yields fewer than 12 words or a mean confidence under 0.65; an
  // empty result hits the first test, so Average never sees an empty array.
  if(isPdf&&(words.Length<12||words.Average(w=>w.Confidence)<0.65m))
  {
   // A retry timeout is swallowed only when the first pass already had at least 12 words;
   // otherwise it, like any other error, fails the whole call.
   try
   {
    var highResolutionPages=await PreparePagesAsync(request with{PageNumbers=[number],RenderDpi=240},cancellationToken);
    // highResolution is disposed when the try block ends, so a chosen result is re-parsed from its
    // raw text into a document that outlives it.
    using var highResolution=await RunAsync(highResolutionPages[0].Path,request.DocumentHash,number,"ocr",cancellationToken,240);
    root=highResolution.RootElement;
    var highResolutionWords=JsonSerializer.Deserialize<DocumentWord[]>(root.GetProperty("words"),Json)??[];
    // The retry wins with more words, or with higher mean confidence. Example: 20 words at 0.60
    // against 18 at 0.80 picks the retry; an empty first pass averages as 0 through the
    // zero-confidence default word.
    if(highResolutionWords.Length>words.Length
     ||highResolutionWords.Length>0&&highResolutionWords.Average(w=>w.Confidence)>words.DefaultIfEmpty(new DocumentWord("",0,new DocumentBoundingBox(0,0,0,0))).Average(w=>w.Confidence))
    {result.Dispose();root=highResolution.RootElement;result=JsonDocument.Parse(root.GetRawText());words=highResolutionWords;}
   }
   catch(TimeoutException) when(words.Length>=12){}
  }
  // root may still point into the disposed retry document, so it is re-read from the kept result.
  root=result.RootElement;
  pages.Add(new DocumentPageLayout(number,root.GetProperty("width").GetDouble(),root.GetProperty("height").GetDouble(),words,
   root.GetProperty("rawText").GetString()??"",Name,root.GetProperty("workingImage").GetString()??path));
  // Reports the fraction of pages done, e.g. 3 of 4 pages gives 0.75.
  progress?.Report((double)pages.Count/images.Count);
  result.Dispose();
 }
 return pages;
 }
 public Task<JsonDocument> AnalyzeLayoutAsync(string image,string hash,int page,CancellationToken token)
  {if(!modelManager.HasLayout)throw new NotSupportedException("Local advanced layout model is not installed.");return Task.Run(()=>RunAsync(image,hash,page,"layout",token),token);}
 private async Task<JsonDocument> RunAsync(string image,string hash,int page,string mode,CancellationToken token,int resolution=0)
 {
  // The installed component is checked before any cache lookup or worker run.
  await modelManager.VerifyComponentAsync(mode=="layout"?"layout":"ocr",token);
  var folder=Path.Combine(cachePath,hash,"local-v6");
  Directory.CreateDirectory(folder);
  // Cache file name combines mode, page and resolution, e.g. ocr-3-240.json, so each DPI pass of a
  // page is cached apart.
  var response=Path.Combine(folder,$"{mode}-{page}-{resolution}.json");
  if(File.Exists(response))
  {
    var cachedDocument=JsonDocument.Parse(await File.ReadAllTextAsync(response,token));
    var cachedRoot=cachedDocument.RootElement;
    // Only responses marked successful are reused; a cached failure is discarded and the page is
    // run again, overwriting it.
    if(cachedRoot.TryGetProperty("success",out var cachedSuccess)&&cachedSuccess.GetBoolean())return Track(cachedDocument,true);
    cachedDocument.Dispose();
  }
  await Queue.WaitAsync(token);
  try
  {
   var request=Path.Combine(folder,$"{mode}-{page}-{resolution}-request.json");
   // For TIFF input in OCR mode RenderedPageIndex is the zero-based frame (page 3 gives 2); PDF
   // pages arrive as one-page PNGs, so they get 0.
   await File.WriteAllTextAsync(request,JsonSerializer.Serialize(new{SourcePath=image,ModelRoot=modelManager.ModelRoot,Mode=mode,DisableHighlightNeutralizer=true,
    RenderedPageIndex=mode=="ocr"&&Path.GetExtension(image).ToLowerInvariant() is ".tif" or ".tiff"?page-1:0},Json),token);
   // In session mode the time limit is the session's 55 or 90 second budget, not the per-process
   // limits below.
   if(mode=="ocr"&&activeSession is{} session)
   {
    await session.ProcessAsync(request,response,token);
    var sessionResult=JsonDocument.Parse(await File.ReadAllTextAsync(response,token));
    if(!sessionResult.RootElement.GetProperty("success").GetBoolean())
    {var error=sessionResult.RootElement.GetProperty("error").GetString();sessionResult.Dispose();throw new InvalidDataException(error);}
    return Track(sessionResult,false);
   }
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
   // A fresh process gets three minutes for OCR and six for layout, counted together with the
   // caller's token.
   timeout.CancelAfter(TimeSpan.FromMinutes(mode=="ocr"?3:6));
   using var process=new Process{StartInfo=new(modelManager.WorkerPath)
   {UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=folder}};
   if(modelManager.WorkerScript.Length>0)process.StartInfo.ArgumentList.Add(modelManager.WorkerScript);
   process.StartInfo.ArgumentList.Add("--request");process.StartInfo.ArgumentList.Add(request);
   process.StartInfo.ArgumentList.Add("--response");process.StartInfo.ArgumentList.Add(response);
   // The Hugging Face offline switches keep the worker from fetching models over the network.
   process.StartInfo.Environment["HF_HUB_OFFLINE"]="1";process.StartInfo.Environment["TRANSFORMERS_OFFLINE"]="1";
   process.Start();
   // Setting priority throws if the process has already exited; the run still goes on.
   try{process.PriorityClass=ProcessPriorityClass.BelowNormal;}
   catch(InvalidOperationException){}
   // Both redirected pipes are read and discarded so a chatty worker cannot stall on a full pipe
   // buffer.
   var output=DrainAsync(process.StandardOutput,timeout.Token);
   var errors=DrainAsync(process.StandardError,timeout.Token);
   // Only the internal time limit becomes TimeoutException; cancellation by the caller's token
   // propagates as OperationCanceledException.
   try
   {
    await process.WaitForExitAsync(timeout.Token);
    await Task.WhenAll(output,errors);
   }
   catch(OperationCanceledException) when(!token.IsCancellationRequested)
   {
    throw new TimeoutException("Local page analysis exceeded its time limit. The source is unchanged and can be reviewed manually.");
   }
   finally
   {
    // Whatever ends the wait, a still-running worker and its child processes are killed.
    if(!process.HasExited)process.Kill(true);
   }
   // The worker reports through the response file only, so its absence is treated as a failed
   // page.
   if(!File.Exists(response))
    throw new InvalidDataException("The local document worker could not complete this page. Check the local engine installation.");
   var document=JsonDocument.Parse(await File.ReadAllTextAsync(response,token));
   if(!document.RootElement.GetProperty("success").GetBoolean())
   {var error=document.RootElement.GetProperty("error").GetString();document.Dispose();throw new InvalidDataException(error);}
   return Track(document,false);
 }finally{Queue.Release();}
  }
 /// <summary>
 /// Reads until end of stream and keeps nothing.
 /// </summary>
 private static async Task DrainAsync(StreamReader reader,CancellationToken token)
 {var buffer=new char[4096];while(await reader.ReadAsync(buffer,token)>0){}}
 internal static async Task<int> ImagePageCountAsync(string path,CancellationToken token)
 {
  var extension=Path.GetExtension(path).ToLowerInvariant();
  // Non-TIFF images always count as one page.
  if(extension is not(".tif" or ".tiff"))return 1;
  var file=await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask(token);
  using var stream=await file.OpenReadAsync().AsTask(token);
  var decoder=await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask(token);
  if(decoder.FrameCount>2000)throw new InvalidDataException("TIFF exceeds the 2,000-page processing limit.");
  return checked((int)decoder.FrameCount);
 }
 private async Task<IReadOnlyList<(int Number,string Path)>> PreparePagesAsync(DocumentOcrRequest request,CancellationToken token)
 {
 if(!Path.GetExtension(request.SourceFile).Equals(".pdf",StringComparison.OrdinalIgnoreCase))
 {
  var imageCount=await ImagePageCountAsync(request.SourceFile,token);
  // Requested numbers outside 1..count are dropped silently here, while the PDF path throws for
  // them.
  return Enumerable.Range(1,imageCount).Where(n=>request.PageNumbers is null||request.PageNumbers.Contains(n))
   .Select(n=>(n,request.SourceFile)).ToArray();
 }
 var file=await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(request.SourceFile));
 var pdf=await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
 if(pdf.PageCount>2000)throw new InvalidDataException("PDF exceeds the 2,000-page processing limit.");
 // A null PageNumbers means every page of the PDF, in order.
 var pageNumbers=request.PageNumbers??Enumerable.Range(1,(int)pdf.PageCount).ToArray();
 var result=new List<(int Number,string Path)>();
 var cacheDirectory=Path.Combine(cachePath,request.DocumentHash,"rendered");Directory.CreateDirectory(cacheDirectory);
 foreach(var number in pageNumbers)
 {
  token.ThrowIfCancellationRequested();
  if(number<1||number>pdf.PageCount)throw new InvalidDataException("Invalid source page.");
  var output=Path.Combine(cacheDirectory,$"{number}-{request.RenderDpi}.png");
  if(!File.Exists(output))
  {
   using var page=pdf.GetPage((uint)(number-1));
   // Scale is DPI/96 capped so the longer side stays at most 4000 units. Example: a 612x792 page
   // at 160 DPI uses 1.667 (4000/792 is about 5.05), giving about 1020x1320 pixels.
   var scale=Math.Min(request.RenderDpi/96.0,4000/Math.Max(page.Size.Width,page.Size.Height));
   using var stream=new Windows.Storage.Streams.InMemoryRandomAccessStream();
   await page.RenderToStreamAsync(stream,new(){DestinationWidth=(uint)(page.Size.Width*scale),DestinationHeight=(uint)(page.Size.Height*scale)}).AsTask(token);
   stream.Seek(0);
   using var reader=new Windows.Storage.Streams.DataReader(stream);
   await reader.LoadAsync((uint)stream.Size).AsTask(token);
   // Writing to a side file and moving it keeps a half-written PNG from appearing under the name
   // the existence check treats as cached.
   var bytes=new byte[(int)stream.Size];reader.ReadBytes(bytes);await File.WriteAllBytesAsync(output+".writing",bytes,token);File.Move(output+".writing",output,true);
  }
  result.Add((number,output));
 }
 return result;
}
 internal int PageTimeoutSeconds=>activeSession?.HasStarted==true?55:90;
 /// <summary>
 /// Starting a new session disposes the previous one; the lease clears activeSession only while it
 /// still holds its own session, so closing an old lease leaves a newer one in place.
 /// </summary>
 public IDisposable BeginSession()
 {activeSession?.Dispose();var session=new WorkerSession(modelManager.WorkerPath,modelManager.WorkerScript);activeSession=session;
  return new SessionLease(()=>{if(ReferenceEquals(activeSession,session))activeSession=null;session.Dispose();});}
 private sealed class SessionLease(Action close):IDisposable{public void Dispose()=>close();}
 private sealed class WorkerSession(string executable,string script):IDisposable
 {
  public bool HasStarted=>process is{HasExited:false};Process? process;Task? errorDrain;
  public async Task ProcessAsync(string request,string response,CancellationToken token)
  {
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
   // 55 seconds when the worker is already running, 90 when this call must also start it.
   var budget=HasStarted?55:90;
   timeout.CancelAfter(TimeSpan.FromSeconds(budget));
   try
   {
    if(process is null||process.HasExited)
    {
     process?.Dispose();
     process=new Process{StartInfo=new(executable)
     {UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=Path.GetDirectoryName(request)!}};
     if(script.Length>0)process.StartInfo.ArgumentList.Add(script);
     process.StartInfo.ArgumentList.Add("--session");
     process.StartInfo.Environment["HF_HUB_OFFLINE"]="1";process.StartInfo.Environment["TRANSFORMERS_OFFLINE"]="1";
     process.Start();
     try{process.PriorityClass=ProcessPriorityClass.BelowNormal;}
     catch(InvalidOperationException){}
     // Standard error is drained in the background for the life of the process, because standard
     // output carries the one-line replies.
     errorDrain=DrainAsync(process.StandardError,CancellationToken.None);
    }
    // Each page is one JSON line naming the request and response files; the reply line must echo
    // the same response path.
    await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new{Request=request,Response=response}).AsMemory(),timeout.Token);
    await process.StandardInput.FlushAsync(timeout.Token);
    var line=await process.StandardOutput.ReadLineAsync(timeout.Token)??throw new IOException("Local OCR session exited before returning a page.");
    using var document=JsonDocument.Parse(line);
    if(document.RootElement.GetProperty("response").GetString()!=response)
     throw new InvalidDataException("Local OCR returned a response for another page.");
   }
   catch(OperationCanceledException)
   {
    // Any failure tears the worker down, so the next page starts a fresh one under the 90 second
    // budget.
    Dispose();
    if(!token.IsCancellationRequested)throw new TimeoutException(
     $"OCR page exceeded its {budget}-second budget (including first-use startup when needed); continue with the next page.");
    throw;
   }
   catch{Dispose();throw;}
  }
  /// <summary>
  /// Kills the worker tree if running and forgets it; once process is null, further calls do
  /// nothing.
  /// </summary>
  public void Dispose(){if(process is{} running){try{if(!running.HasExited)running.Kill(true);}catch(InvalidOperationException){}running.Dispose();process=null;}}
 }
}
