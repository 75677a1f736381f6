/*
 * Reads a PDF drawing's native text words and stroked vector lines into an engineering drawing
 * snapshot without rendering. ReadAsync fingerprints the file first and then runs the synchronous
 * Read on the thread pool, turning non-cancellation failures into a failure snapshot. Read walks
 * the chosen pages in order, sharing one entity counter between words and path commands, so the
 * MaximumEntities cap covers both together. Anything skipped or unsupported, such as missing
 * pages, the cap, curves or raster images, clears the complete flag and adds a limitation note
 * rather than inventing geometry.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace RenriRio.Infrastructure.Engineering;

public sealed class VectorPdfEngineeringProvider : IEngineeringDrawingProvider
{
    public string Name => "PDF native text and vectors";
    public bool Supports(string extension) => extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public async Task<EngineeringDrawingSnapshot> ReadAsync(EngineeringDrawingReadRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            string fingerprint = await EngineeringDrawingSafety.FingerprintAsync(request, cancellationToken);
            // The fingerprint is passed into Read because each page's scale is looked up from it
            // together with the request calibrations.
            return await Task.Run(() => Read(request, fingerprint, cancellationToken), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates to the caller; any other
            // exception becomes a failure snapshot carrying the exception message.
            return EngineeringDrawingSnapshot.Failure(request.FilePath, Name, exception.Message);
        }
    }

    private EngineeringDrawingSnapshot Read(
        EngineeringDrawingReadRequest request, string fingerprint, CancellationToken token)
    {
        using PdfDocument document = PdfDocument.Open(request.FilePath);
        // Requested pages are de-duplicated and sorted, so [3, 1, 3] becomes [1, 3]; with no list,
        // every page from 1 to the page count is used.
        int[] pageNumbers = (request.Pages ?? Enumerable.Range(1, document.NumberOfPages).ToArray()).Distinct().Order().ToArray();
        // Extra pages beyond the cap are dropped by Take below, so with 5 pages and MaximumPages 4
        // the result is marked incomplete up front.
        bool complete = pageNumbers.Length <= request.MaximumPages;
        List<EngineeringDrawingPage> pages = [];
        List<EngineeringDrawingPath> paths = [];
        List<EngineeringDrawingLabel> labels = [];
        List<string> limitations = [];
        int count = 0;

        foreach (int pageNumber in pageNumbers.Take(request.MaximumPages))
        {
            token.ThrowIfCancellationRequested();
            // Out-of-range page numbers are skipped with a note instead of failing the whole read.
            if (pageNumber is < 1 || pageNumber > document.NumberOfPages) { complete = false; limitations.Add($"Page {pageNumber} is unavailable."); continue; }
            Page page = document.GetPage(pageNumber);
            pages.Add(new EngineeringDrawingPage(
                pageNumber, $"Page {pageNumber}", "PDF coordinate", EngineeringDrawingSafety.PdfScale(fingerprint, pageNumber, request.Calibrations),
                new EngineeringPoint(0, 0), new EngineeringPoint(page.Width, page.Height)));
            foreach (Word word in page.GetWords())
            {
                token.ThrowIfCancellationRequested();
                // The counter is pre-incremented, so it ends one above the cap when the break
                // happens here; the >= checks used for paths still stop at that point.
                if (++count > request.MaximumEntities) { complete = false; break; }
                labels.Add(new EngineeringDrawingLabel($"{pageNumber}/text/{count}", pageNumber, "PDF",
                    word.Text, new EngineeringPoint(word.BoundingBox.Left, word.BoundingBox.Bottom)));
            }
            foreach (PdfPath path in page.Paths.Where(path => path.IsStroked))
            {
                token.ThrowIfCancellationRequested();
                if (count >= request.MaximumEntities) { complete = false; break; }
                foreach (PdfSubpath subpath in path)
                {
                    List<EngineeringDrawingSegment> segments = [];
                    // Start tracks the last move point and cursor tracks the current pen position,
                    // which a Close command needs to draw its closing segment.
                    PdfPoint? start = null; PdfPoint? cursor = null;
                    foreach (PdfSubpath.IPathCommand command in subpath.Commands)
                    {
                        // Each command counts as one entity, so a long subpath can hit the cap
                        // partway and keep only the segments read so far.
                        if (++count > request.MaximumEntities) { complete = false; break; }
                        if (command is PdfSubpath.Line line)
                        {
                            segments.Add(new EngineeringDrawingSegment(
                                new EngineeringPoint(line.From.X, line.From.Y), new EngineeringPoint(line.To.X, line.To.Y), line.Length));
                            cursor = line.To;
                        }
                        else if (command is PdfSubpath.Move move) { start = cursor = move.Location; }
                        else if (command is PdfSubpath.Close && start is not null && cursor is not null && start != cursor)
                            segments.Add(new EngineeringDrawingSegment(
                                new EngineeringPoint(cursor.Value.X, cursor.Value.Y), new EngineeringPoint(start.Value.X, start.Value.Y),
                                Math.Sqrt(Math.Pow(start.Value.X - cursor.Value.X, 2) + Math.Pow(start.Value.Y - cursor.Value.Y, 2))));
                        else if (command is not PdfSubpath.Close) { complete = false; cursor = null; }
                    }
                    // The path id uses the running count, so ids are unique across the page;
                    // subpaths that yield no line segments are dropped.
                    if (segments.Count > 0) paths.Add(new EngineeringDrawingPath($"{pageNumber}/path/{count}", pageNumber, "PDF", segments, subpath.IsClosed()));
                    if (count >= request.MaximumEntities) break;
                }
            }
            // Images on a page make the result incomplete even when every vector was read, because
            // native vectors cannot account for raster content.
            if (page.NumberOfImages > 0) { complete = false; limitations.Add($"Page {pageNumber} contains raster content; native vectors alone cannot establish complete drawing geometry."); }
            if (count >= request.MaximumEntities) break;
        }
        if (!complete) limitations.Add("Partial extraction: a page/entity limit, raster content, or unsupported curve requires review. No missing geometry was substituted.");
        // No symbols or dimensions are produced; the true flag marks a read that succeeded, while
        // complete records whether any content was dropped.
        return new EngineeringDrawingSnapshot(request.FilePath, fingerprint, Name, true, complete, pages, paths, labels,
            Array.Empty<EngineeringDrawingSymbol>(), Array.Empty<EngineeringDrawingDimension>(), limitations);
    }
}
