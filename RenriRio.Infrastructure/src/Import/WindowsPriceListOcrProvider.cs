/*
 * Turns PDF pages or a single image into positioned words and page text using the Windows OCR
 * engines for Arabic, English and the user's profile language. For a PDF, each requested page is
 * rendered once to a PNG, cached by document hash, page number and DPI. The page is then decoded
 * and passed to every engine, both whole and as six overlapping tiles, and MergeWords keeps one
 * word per position, preferring tile results. Requests for organization document interpretation
 * instead try four rotations and keep the best one. Both entry points check the request purpose
 * with the access guard before touching any file.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using OcrEngine = Windows.Media.Ocr.OcrEngine;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Globalization;
namespace RenriRio.Infrastructure.Import;

public sealed class WindowsPriceListOcrProvider:IDocumentOcrProvider{
private readonly string _cacheRoot;
/// <summary>
/// The root is resolved once against the current directory, so later cache paths do not depend on
/// where the process runs afterwards.
/// </summary>
public WindowsPriceListOcrProvider(string cacheRoot){_cacheRoot=Path.GetFullPath(cacheRoot);}
public string Name=>"Windows OCR Arabic/English Region-Aware";
/// <summary>
/// Builds the engine list on every read; true when at least one Arabic, English or user-profile
/// engine can be created.
/// </summary>
public bool IsConfigured=>CreateEngines().Count>0;

public async Task<IReadOnlyList<DocumentPageLayout>> ProcessAsync(DocumentOcrRequest request,IProgress<double>? progress=null,CancellationToken cancellationToken=default){
PriceListOcrAccessGuard.Demand(request.Purpose);
var engines=CreateEngines();if(engines.Count==0)throw new NotSupportedException("No compatible Windows OCR language is installed. Install Arabic and English OCR language support or configure Azure Document Intelligence.");
var file=await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(request.SourceFile));
var document=await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
// Without explicit pages every page from 1 to PageCount is processed. Given pages are sorted but
// not deduplicated, so a repeated number is processed twice. The checked cast throws rather than
// wrapping if the count exceeds int range.
var pages=request.PageNumbers==null?Enumerable.Range(1,checked((int)document.PageCount)).ToArray():request.PageNumbers.Order().ToArray();
var result=new List<DocumentPageLayout>(pages.Length);
var cacheDirectory=Path.Combine(_cacheRoot,request.DocumentHash,"pages");
Directory.CreateDirectory(cacheDirectory);
for(var itemIndex=0;itemIndex<pages.Length;itemIndex++){
cancellationToken.ThrowIfCancellationRequested();
var pageNumber=pages[itemIndex];
// Out-of-range pages yield no layout and no progress report, so the result can be shorter than the
// request.
if(pageNumber<1||pageNumber>document.PageCount)continue;
// The DPI is part of the file name, so page 7 at 300 dpi is cached as page-00007-300dpi.png and
// renders at other resolutions never collide.
var imagePath=Path.Combine(cacheDirectory,$"page-{pageNumber:00000}-{request.RenderDpi}dpi.png");
// An existing PNG is reused as is; this relies on RenderAsync deleting any file whose render
// failed.
var imageFile=File.Exists(imagePath)?
await Windows.Storage.StorageFile.GetFileFromPathAsync(imagePath):
await RenderAsync(document,pageNumber,imagePath,request.RenderDpi,cancellationToken);
await using var stream=await imageFile.OpenStreamForReadAsync();
using var winrtStream=stream.AsRandomAccessStream();
var decoder=await BitmapDecoder.CreateAsync(winrtStream);
if(request.Purpose==DocumentIngestionPurpose.OrganizationDocumentInterpretation){
var parsed=await RecognizeOrganizationPageAsync(decoder,engines,pageNumber,imagePath,cancellationToken);
result.Add(parsed);progress?.Report((itemIndex+1d)/pages.Length);continue;
}
using(var softwareBitmap=await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied)){
var candidates=new List<OcrCandidate>();
foreach(var engine in engines){
cancellationToken.ThrowIfCancellationRequested();
candidates.Add(await RecognizeAsync(engine,softwareBitmap,0,0,1,false,false,cancellationToken));
}
// Scaling to the bitmap's own size leaves it unscaled, so each tile's Bounds, and the offsets
// passed to RecognizeAsync, are in full-page pixels and tile words land on page coordinates.
foreach(var bounds in Regions((uint)softwareBitmap.PixelWidth,(uint)softwareBitmap.PixelHeight)){
var transform=new BitmapTransform{Bounds=bounds,ScaledWidth=(uint)softwareBitmap.PixelWidth,ScaledHeight=(uint)softwareBitmap.PixelHeight};
using var region=await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,transform,ExifOrientationMode.IgnoreExifOrientation,ColorManagementMode.DoNotColorManage);
foreach(var engine in engines){
cancellationToken.ThrowIfCancellationRequested();
candidates.Add(await RecognizeAsync(engine,region,bounds.X,bounds.Y,1,true,false,cancellationToken));
}
}
var words=MergeWords(candidates);
// With two engines there are 2 whole-page plus 12 tile candidates. The text keeps at most 12
// distinct non-blank texts, highest score first.
var text=string.Join(Environment.NewLine,candidates.OrderByDescending(candidate=>candidate.Score).Select(candidate=>candidate.Text).Where(value=>!string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).Take(12));
var languages=string.Join('+',candidates.OrderByDescending(candidate=>candidate.Score).Select(candidate=>candidate.Language).Distinct(StringComparer.OrdinalIgnoreCase));
result.Add(new DocumentPageLayout(pageNumber,softwareBitmap.PixelWidth,softwareBitmap.PixelHeight,words,text,$"{Name} ({languages})",imagePath));
}
// Reports the fraction of requested pages done, e.g. after the third of four pages it reports
// 0.75.
progress?.Report((itemIndex+1d)/pages.Length);
}
return result;
}

/// <summary>
/// Treats the image as page 1 with no cache, no tiles and an empty image path.
/// </summary>
public async Task<IReadOnlyList<DocumentPageLayout>> ProcessImageAsync(DocumentOcrRequest request,CancellationToken token=default){
PriceListOcrAccessGuard.Demand(request.Purpose);
var engines=CreateEngines();if(engines.Count==0)throw new NotSupportedException("No local OCR language is installed.");
var file=await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(request.SourceFile));
using var stream=await file.OpenAsync(FileAccessMode.Read);
var decoder=await BitmapDecoder.CreateAsync(stream);
if(request.Purpose==DocumentIngestionPurpose.OrganizationDocumentInterpretation)return[await RecognizeOrganizationPageAsync(decoder,engines,1,"",token)];
// Shrinks only, never enlarges. An image whose longer side is twice the engine limit is halved on
// both sides, and each side is kept at least 1 pixel.
var scale=Math.Min(1d,(double)OcrEngine.MaxImageDimension/Math.Max(decoder.PixelWidth,decoder.PixelHeight));
var transform=new BitmapTransform{ScaledWidth=(uint)Math.Max(1,decoder.PixelWidth*scale),ScaledHeight=(uint)Math.Max(1,decoder.PixelHeight*scale)};
using var bitmap=await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,transform,ExifOrientationMode.RespectExifOrientation,ColorManagementMode.DoNotColorManage);
var candidates=new List<OcrCandidate>();
foreach(var engine in engines){token.ThrowIfCancellationRequested();
candidates.Add(await RecognizeAsync(engine,bitmap,0,0,1,false,false,token));
}
// Unlike ProcessAsync, the text joins every candidate in engine order, blanks and duplicates
// included.
return[new DocumentPageLayout(1,bitmap.PixelWidth,bitmap.PixelHeight,MergeWords(candidates),string.Join(Environment.NewLine,candidates.Select(c=>c.Text)),Name,"")];
}

/// <summary>
/// Callers only reach this with a non-empty engine list; Max over an empty candidate list would
/// throw.
/// </summary>
private async Task<DocumentPageLayout> RecognizeOrganizationPageAsync(BitmapDecoder decoder,IReadOnlyList<OcrEngine> engines,int page,string image,CancellationToken token){
var scale=Math.Min(1d,(double)OcrEngine.MaxImageDimension/Math.Max(decoder.PixelWidth,decoder.PixelHeight));
List<OcrCandidate> best=[];double bestScore=-1;BitmapRotation bestRotation=BitmapRotation.None;
int bestWidth=0,bestHeight=0;
// Rotations are tried in order. Width and height come from the rotated bitmap, so a 90 or 270
// degree winner reports them swapped.
foreach(var rotation in new[]{BitmapRotation.None,BitmapRotation.Clockwise90Degrees,BitmapRotation.Clockwise180Degrees,BitmapRotation.Clockwise270Degrees}){
token.ThrowIfCancellationRequested();
var transform=new BitmapTransform{ScaledWidth=(uint)Math.Max(1,decoder.PixelWidth*scale),ScaledHeight=(uint)Math.Max(1,decoder.PixelHeight*scale),Rotation=rotation};
using var bitmap=await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,transform,ExifOrientationMode.RespectExifOrientation,ColorManagementMode.DoNotColorManage);
var candidates=new List<OcrCandidate>();
foreach(var engine in engines){
token.ThrowIfCancellationRequested();
candidates.Add(await RecognizeAsync(engine,bitmap,0,0,1,false,preserveLines:true,token));
}
var text=string.Join("\n",candidates.OrderByDescending(c=>c.Score).Select(c=>c.Text));
var interpretation=ConstructionDocumentCatalog.Classify(new OrganizationDocumentContext("","","",text,[],[],text,"","",false));
// A classification confidence of at least 0.85 adds 4000 to the best engine score. Because the
// comparison is strict, a tie keeps the earlier rotation.
var score=candidates.Max(c=>c.Score)+(interpretation.Confidence>=.85m?4000:0);
if(score>bestScore){
bestScore=score;best=candidates;bestRotation=rotation;bestWidth=bitmap.PixelWidth;bestHeight=bitmap.PixelHeight;
}
// The first confidently classified rotation ends the search, so later rotations are never decoded.
if(interpretation.Confidence>=.85m)break;
}
return new(page,bestWidth,bestHeight,MergeWords(best),string.Join(Environment.NewLine,best.OrderByDescending(c=>c.Score).Select(c=>c.Text)),$"{Name}; orientation={bestRotation}",image);
}

private static IReadOnlyList<OcrEngine> CreateEngines(){
var engines=new List<OcrEngine>();var tags=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// Arabic tags are ordered before English, so Arabic engines come first in the list. That order
// carries into candidate order and into tie-breaks in MergeWords.
foreach(var language in OcrEngine.AvailableRecognizerLanguages.Where(language=>language.LanguageTag.StartsWith("ar",StringComparison.OrdinalIgnoreCase)||language.LanguageTag.StartsWith("en",StringComparison.OrdinalIgnoreCase)).OrderBy(language=>language.LanguageTag.StartsWith("ar",StringComparison.OrdinalIgnoreCase)?0:1)){
var engine=OcrEngine.TryCreateFromLanguage(language);if(engine!=null&&tags.Add(engine.RecognizerLanguage.LanguageTag))engines.Add(engine);
}
// The profile engine is added only if its language tag is not already in the list.
var user=OcrEngine.TryCreateFromUserProfileLanguages();if(user!=null&&tags.Add(user.RecognizerLanguage.LanguageTag))engines.Add(user);
return engines;
}

/// <summary>
/// Word confidence is a fixed value, 0.88 for tiles and 0.78 for whole pages. Boxes are shifted by
/// the tile offset and divided by scale.
/// </summary>
private static async Task<OcrCandidate> RecognizeAsync(OcrEngine engine,SoftwareBitmap bitmap,double offsetX,double offsetY,double scale,bool isRegion,bool preserveLines=false,CancellationToken token=default){
var result=await engine.RecognizeAsync(bitmap).AsTask(token);
var confidence=isRegion?.88m:.78m;
var words=result.Lines.SelectMany(line=>line.Words).Select(word=>new DocumentWord(word.Text,confidence,new DocumentBoundingBox(offsetX+word.BoundingRect.X/scale,offsetY+word.BoundingRect.Y/scale,word.BoundingRect.Width/scale,word.BoundingRect.Height/scale))).ToArray();
var normalized=MepDescriptionNormalizer.Normalize(result.Text);
// Counts how many of the ten terms appear at least once, not how many times, after normalizing
// both sides the same way.
var keywords=new[]{"price","rate","size","dimension","code","السعر","سعر","المقاس","القطر","الكود"}.Count(term=>normalized.Contains(MepDescriptionNormalizer.Normalize(term),StringComparison.Ordinal));
var digits=result.Text.Count(char.IsDigit);var letters=result.Text.Count(char.IsLetter);
// For example, a tile with 2 terms, 120 digits, 300 letters and 80 words scores 500+360+300+160+50
// = 1370.
var score=keywords*250+Math.Min(500,digits*3)+Math.Min(500,letters)+Math.Min(500,words.Length*2)+(isRegion?50:0);
return new(engine.RecognizerLanguage.LanguageTag,words,preserveLines?string.Join(Environment.NewLine,result.Lines.Select(l=>l.Text)):result.Text,score,isRegion);
}
/// <summary>
/// Splits the image into 2 columns by 3 rows and widens only the inner edges. For 1000x1500 the
/// overlaps are 25 and 30, so the top-left tile spans 0..525 by 0..530.
/// </summary>
private static IEnumerable<BitmapBounds> Regions(uint width,uint height){
uint overlapX=Math.Max(12,width/40),overlapY=Math.Max(12,height/50);
for(var row=0;row<3;row++)for(var column=0;column<2;column++){
// Products are computed in long, so column times width cannot wrap uint.
var left=(uint)(column*width/2L);var top=(uint)(row*height/3L);var right=(uint)((column+1)*width/2L);var bottom=(uint)((row+1)*height/3L);
if(column>0)left=left>overlapX?left-overlapX:0;if(column==0)right=Math.Min(width,right+overlapX);
if(row>0)top=top>overlapY?top-overlapY:0;if(row<2)bottom=Math.Min(height,bottom+overlapY);
yield return new(){X=left,Y=top,Width=right-left,Height=bottom-top};}
}
private static IReadOnlyList<DocumentWord> MergeWords(IEnumerable<OcrCandidate> candidates){
var selected=new List<PositionedWord>();
foreach(var candidate in candidates.OrderByDescending(candidate=>candidate.IsRegion).ThenByDescending(candidate=>candidate.Score))foreach(var word in candidate.Words.Where(word=>!string.IsNullOrWhiteSpace(word.Text))){
// Tile words get 100, plus 3 per letter or digit capped at 40, plus 12 for any Arabic-block
// character. Arabic "السعر" from a tile scores 127, and "12.5" from a whole page scores 9.
var quality=(candidate.IsRegion?100:0)+Math.Min(40,word.Text.Count(char.IsLetterOrDigit)*3)+(word.Text.Any(character=>character is>='\u0600'and<='\u06ff')?12:0);
var duplicate=selected.Select((value,index)=>(value,index)).Where(pair=>SamePosition(pair.value.Word.Bounds,word.Bounds)).OrderByDescending(pair=>pair.value.Quality).FirstOrDefault();
// Only the single highest-quality overlapping word is replaced, and only if the new one is
// strictly better; otherwise the new word is dropped.
if(duplicate.value is null)selected.Add(new(word,quality));else if(quality>duplicate.value.Quality)selected[duplicate.index]=new(word,quality);
}
return selected.Select(value=>value.Word).OrderBy(word=>word.Bounds.Top).ThenBy(word=>word.Bounds.Left).ToArray();
}
private static bool SamePosition(DocumentBoundingBox left,DocumentBoundingBox right){
// Two boxes match when their overlap covers at least 55% of the smaller area. A 10x10 box
// overlapping a 20x10 box by 6x10 gives 60/100, which counts as the same word.
var intersection=Math.Max(0,Math.Min(left.Right,right.Right)-Math.Max(left.Left,right.Left))*Math.Max(0,Math.Min(left.Bottom,right.Bottom)-Math.Max(left.Top,right.Top));
var smallest=Math.Min(left.Width*left.Height,right.Width*right.Height);
// Zero-area boxes never match anything, so each one is always kept as a separate word.
return smallest>0&&intersection/smallest>=.55;
}
private static async Task<StorageFile> RenderAsync(Windows.Data.Pdf.PdfDocument document,int pageNumber,string imagePath,int dpi,CancellationToken token){
using var page=document.GetPage((uint)pageNumber-1);
// The scale never drops below 2. At 300 dpi it is about 4.17, so a width of 595 renders near 2479
// pixels; each side is capped at the engine limit separately.
var scale=Math.Max(2,dpi/72d);
var maximum=Math.Max(1,OcrEngine.MaxImageDimension);
var options=new Windows.Data.Pdf.PdfPageRenderOptions{DestinationWidth=(uint)Math.Min(maximum,Math.Round(page.Size.Width*scale)),DestinationHeight=(uint)Math.Min(maximum,Math.Round(page.Size.Height*scale))};
var folder=await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(imagePath)!);
// ReplaceExisting overwrites any leftover file of the same name.
var file=await folder.CreateFileAsync(Path.GetFileName(imagePath),CreationCollisionOption.ReplaceExisting);
// Cancellation is checked only after the file is created. A file left by a failed render is deleted
// so it is not treated as a cached page on the next run.
try{
using(var stream=await file.OpenAsync(FileAccessMode.ReadWrite)){token.ThrowIfCancellationRequested();
// Flushing before the stream closes ensures ProcessAsync reopens a complete PNG.
await page.RenderToStreamAsync(stream,options);await stream.FlushAsync();}
return file;
}catch{
await file.DeleteAsync();throw;
}
}private sealed record OcrCandidate(string Language,IReadOnlyList<DocumentWord> Words,string Text,int Score,bool IsRegion);
/// <summary>
/// Pairs a kept word with the quality score that later words must beat to replace it.
/// </summary>
private sealed record PositionedWord(DocumentWord Word,int Quality);
}
