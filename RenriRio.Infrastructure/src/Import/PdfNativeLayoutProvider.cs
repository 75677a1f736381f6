/*
 * Turns a PDF's embedded text into per-page layouts. Each layout holds words with boxes measured
 * from the top of the page, a reading-order text string, and thin, wide drawn shapes collected as
 * line boxes. ProcessAsync does the work on a worker thread, calls the access guard before opening
 * the file, and reports progress after each page. Arabic runs in each word are reversed before
 * use, and JoinInReadingOrder builds the page text from the finished words.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using UglyToad.PdfPig;

namespace RenriRio.Infrastructure.Import;

public sealed class PdfNativeLayoutProvider : IDocumentOcrProvider
{
    public string Name => "PdfPig Native Text + Coordinates";
    public bool IsConfigured => true;

    public Task<IReadOnlyList<DocumentPageLayout>> ProcessAsync(
        DocumentOcrRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<DocumentPageLayout>>(() =>
        {
            // For a purpose outside the guard's allowed set this throws
            // UnauthorizedAccessException before the file is opened.
            PriceListOcrAccessGuard.Demand(request.Purpose);
            using PdfDocument document = PdfDocument.Open(request.SourceFile);
            // Null means every page is processed. Duplicate numbers collapse in the set, and
            // numbers outside 1..NumberOfPages are simply never matched.
            var selectedPages = request.PageNumbers is null ? null : request.PageNumbers.ToHashSet();
            var pages = new List<DocumentPageLayout>(document.NumberOfPages);
            for (var pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (selectedPages is not null && !selectedPages.Contains(pageNumber)) continue;
                var page = document.GetPage(pageNumber);
                var words = page.GetWords()
                    .Select(word =>
                    {
                        var rectangle = word.BoundingBox;
                        return new DocumentWord(
                            RepairArabicGlyphOrder(word.Text),
                            1m,
                            new DocumentBoundingBox(
                                rectangle.Left,
                                page.Height - rectangle.Top,
                                rectangle.Width,
                                rectangle.Height));
                    })
                    .Where(word => word.Text.Length > 0)
                    .ToArray();

                var text = JoinInReadingOrder(words);
                // A shape counts only if it is wider than 18% of the page (107.1 on a 595-wide
                // page) and under 3 units tall. Its stored height is raised to at least 0.1 so
                // zero-height strokes keep a positive box.
                var minimumWidth = page.Width * 0.18;
                var lines = page.Paths
                    .SelectMany(path => path)
                    .SelectMany(subpath => subpath.Commands)
                    .Select(command => command.GetBoundingRectangle())
                    .Where(box => box.HasValue
                        && box.Value.Width > minimumWidth
                        && box.Value.Height < 3)
                    .Select(box => new DocumentBoundingBox(
                        box!.Value.Left,
                        page.Height - box.Value.Top,
                        box.Value.Width,
                        Math.Max(.1d, box.Value.Height)))
                    .ToArray();
                pages.Add(new DocumentPageLayout(
                    pageNumber,
                    page.Width,
                    page.Height,
                    words,
                    text,
                    Name,
                    "",
                    lines));
                // The fraction is page number over total page count, so with a page selection it
                // advances in jumps.
                progress?.Report(pageNumber / (double)document.NumberOfPages);
            }
            return pages;
        }, cancellationToken);
    }

    private static string RepairArabicGlyphOrder(string value)
    {
        // Non-Arabic strings and strings shorter than two characters come back unchanged.
        if (!MepDescriptionNormalizer.ContainsArabic(value) || value.Length < 2) return value;
        // Each maximal run of characters in these Arabic blocks is reversed on its own, so
        // characters outside the blocks keep their positions.
        return Regex.Replace(
            value,
            @"[\u0600-\u06FF\u0750-\u077F\u08A0-\u08FF]+",
            match =>
            {
                var characters = match.Value.ToCharArray();
                Array.Reverse(characters);
                return new string(characters);
            });
    }

    internal static string JoinInReadingOrder(IReadOnlyList<DocumentWord> words)
    {
        // Words whose vertical centre falls within the first word of a line belong to that line.
        var lines = new List<List<DocumentWord>>();
        double lineBottom = 0d;
        // Example: a first word with Top 100 and Height 10 closes its line at 110. A later word
        // centred at 108 joins that line, while one centred at 112 opens a new line. Empty input
        // yields an empty string.
        foreach (var word in words.OrderBy(word => word.Bounds.Top + word.Bounds.Height / 2))
        {
            var center = word.Bounds.Top + word.Bounds.Height / 2;
            if (lines.Count == 0 || center > lineBottom)
            {
                lines.Add(new List<DocumentWord>());
                lineBottom = word.Bounds.Top + word.Bounds.Height;
            }
            lines[^1].Add(word);
        }
        // Words are ordered left to right within each line, and all lines are joined with single
        // spaces and no line breaks.
        return string.Join(' ', lines
            .SelectMany(line => line.OrderBy(word => word.Bounds.Left))
            .Select(word => word.Text));
    }
}
