/*
 * Reads PDF pages or raster images with the Windows OCR engine and turns the recognized words into
 * positioned text labels for an engineering drawing snapshot. Each selected page is rendered or
 * decoded into a bitmap no larger than the OCR limit, then passed through every available
 * recognizer. Duplicate words are merged and a shared entity cap is kept across pages. Setup and
 * read errors come back as failure snapshots, but cancellation is rethrown.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Engineering;

public sealed class RasterPdfEngineeringProvider : IEngineeringDrawingProvider
{
    public string Name => "Windows drawing OCR";
    /// <summary>
    /// Matching ignores case and needs the leading dot, so "PDF" without a dot is rejected.
    /// </summary>
    public bool Supports(string extension) => new[] { ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp" }.Contains(extension, StringComparer.OrdinalIgnoreCase);
    public async Task<EngineeringDrawingSnapshot> ReadAsync(EngineeringDrawingReadRequest request, CancellationToken cancellationToken=default)
    {
        var fingerprint=await EngineeringDrawingSafety.FingerprintAsync(request,cancellationToken);
        // English and Arabic recognizers are used, and languages whose engine cannot be created
        // are dropped.
        var engines=Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.Where(language=>language.LanguageTag.StartsWith("en",StringComparison.OrdinalIgnoreCase)||language.LanguageTag.StartsWith("ar",StringComparison.OrdinalIgnoreCase)).Select(Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage).Where(engine=>engine!=null).ToList();
        // The user's profile languages are tried only when no English or Arabic engine exists.
        if(engines.Count==0){var profile=Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();if(profile!=null)engines.Add(profile);}
        if(engines.Count==0)return EngineeringDrawingSnapshot.Failure(request.FilePath,Name,"Windows OCR language support is unavailable; link native CAD/PDF evidence or enter an engineer-verified input.");
        try
        {
            var storageFile=await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(request.FilePath));
            Windows.Data.Pdf.PdfDocument? pdf=Path.GetExtension(request.FilePath).Equals(".pdf",StringComparison.OrdinalIgnoreCase)?await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(storageFile):null;
            // Requested pages are deduplicated, sorted and capped before the range check; for
            // example Pages {3,1,3,9} with MaximumPages 2 gives {1,3}. Images count as one page.
            var pages=(request.Pages??Enumerable.Range(1,pdf==null?1:checked((int)pdf.PageCount)).ToArray()).Distinct().Order().Take(request.MaximumPages).ToArray();
            var resultPages=new List<EngineeringDrawingPage>();var labels=new List<EngineeringDrawingLabel>();var warnings=new List<string>{"OCR labels and pixel locations are approximate. Raster geometry is not a measured route or a validated physical scale."};
            foreach(var pageNumber in pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Image files only have page 1, so any other number is reported and skipped.
                if(pageNumber<1||pageNumber>(pdf?.PageCount??1u)){warnings.Add($"Page {pageNumber} is unavailable.");continue;}
                using var stream=new Windows.Storage.Streams.InMemoryRandomAccessStream();
                if(pdf!=null)using(var page=pdf.GetPage((uint)(pageNumber-1)))
                {
                    // The longest side is sized toward the OCR limit, but small pages are enlarged
                    // at most threefold.
                    var scale=Math.Min(3.0,Windows.Media.Ocr.OcrEngine.MaxImageDimension/Math.Max(page.Size.Width,page.Size.Height));
                    await page.RenderToStreamAsync(stream,new Windows.Data.Pdf.PdfPageRenderOptions{DestinationWidth=(uint)Math.Max(1,page.Size.Width*scale),DestinationHeight=(uint)Math.Max(1,page.Size.Height*scale)});
                }
                else
                {
                    using var input=await storageFile.OpenReadAsync();await Windows.Storage.Streams.RandomAccessStream.CopyAsync(input,stream);
                }
                stream.Seek(0);var decoder=await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                // This factor never enlarges; it only shrinks images that exceed the OCR limit.
                double ocrScale=Math.Min(1.0,(double)Windows.Media.Ocr.OcrEngine.MaxImageDimension/Math.Max(decoder.PixelWidth,decoder.PixelHeight));
                using var softwareBitmap=await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,new Windows.Graphics.Imaging.BitmapTransform{ScaledWidth=(uint)Math.Max(1,decoder.PixelWidth*ocrScale),ScaledHeight=(uint)Math.Max(1,decoder.PixelHeight*ocrScale)},Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
                // Page bounds are in pixels of the scaled bitmap, and the scale is marked as not
                // valid.
                resultPages.Add(new EngineeringDrawingPage(pageNumber,$"Page {pageNumber}","OCR pixels",new EngineeringDrawingScale(null,false,0,"Raster OCR does not supply exact geometry."),new EngineeringPoint(0,0,0),new EngineeringPoint(softwareBitmap.PixelWidth,softwareBitmap.PixelHeight,0)));
                // The set is rebuilt for each page, so it only merges words that several engines
                // find on the same page.
                var seen=new HashSet<string>(StringComparer.Ordinal);
                foreach(var engine in engines)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var result=await engine.RecognizeAsync(softwareBitmap);
                    foreach(var word in result.Lines.SelectMany(line=>line.Words))
                    {
                        // This break only ends the current engine's word loop; the check after the
                        // engine loop ends the page loop.
                        if(labels.Count>=request.MaximumEntities)break;
                        // Positions are bucketed into 4-pixel cells, so X 12 and X 13 both give 3
                        // and the same word is kept once.
                        var key=$"{word.Text}|{Math.Round(word.BoundingRect.X/4)}|{Math.Round(word.BoundingRect.Y/4)}";
                        if(!seen.Add(key))continue;
                        // The id uses the running label count, so ids stay unique across pages.
                        labels.Add(new EngineeringDrawingLabel($"{pageNumber}/ocr/{labels.Count}",pageNumber,"OCR",word.Text,new EngineeringPoint(word.BoundingRect.X,word.BoundingRect.Y,0),true));
                    }
                }
                if(labels.Count>=request.MaximumEntities){warnings.Add("OCR entity limit reached.");break;}
            }
            // Only labels are produced, so paths, symbols and dimensions are empty.
            return new EngineeringDrawingSnapshot(request.FilePath,fingerprint,Name,true,false,resultPages,Array.Empty<EngineeringDrawingPath>(),labels,Array.Empty<EngineeringDrawingSymbol>(),Array.Empty<EngineeringDrawingDimension>(),warnings);
        }
        catch(Exception error) when(error is not OperationCanceledException){return EngineeringDrawingSnapshot.Failure(request.FilePath,Name,error.Message);}
    }
}
