/*
 * Sends a PDF to the Azure AI Document Intelligence prebuilt-layout model and turns the finished
 * analysis into per-page word layouts. The endpoint and key are read from environment variables
 * when the object is built. ProcessAsync submits the file, takes the operation URL from the
 * response headers, and polls that URL until the analysis succeeds, fails or runs out of attempts.
 * On success, Parse keeps only the requested pages and uses Bounds to turn each word's polygon
 * into a box.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

public sealed class AzureDocumentIntelligenceOcrProvider : IDocumentOcrProvider
{
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _key;

    public AzureDocumentIntelligenceOcrProvider(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(8) };
        _endpoint = (Environment.GetEnvironmentVariable("MEP_RALVINO_AZURE_DOCUMENT_ENDPOINT") ?? string.Empty).TrimEnd('/');
        _key = Environment.GetEnvironmentVariable("MEP_RALVINO_AZURE_DOCUMENT_KEY") ?? string.Empty;
    }

    public string Name => "Azure AI Document Intelligence prebuilt-layout";
    public bool IsConfigured { get { return false; } }

    public async Task<IReadOnlyList<DocumentPageLayout>> ProcessAsync(
        DocumentOcrRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The access check runs before the configuration check, so a caller who lacks permission
        // gets the guard's error and not the configuration error.
        PriceListOcrAccessGuard.Demand(request.Purpose);
        if (!IsConfigured) throw new InvalidOperationException("Azure Document Intelligence is not configured.");
        var url = $"{_endpoint}/documentintelligence/documentModels/prebuilt-layout:analyze?_overload=analyzeDocument&api-version=2024-11-30&outputContentFormat=text";
        using var submit = new HttpRequestMessage(HttpMethod.Post, url);
        submit.Headers.Add("Ocp-Apim-Subscription-Key", _key);
        var file = new FileStream(request.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 131_072, true);
        submit.Content = new StreamContent(file);
        submit.Content!.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        // Only the headers are needed here, because the result is fetched later from the
        // Operation-Location URL.
        using var submitResponse = await _http.SendAsync(submit, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        submitResponse.EnsureSuccessStatusCode();
        if (!submitResponse.Headers.TryGetValues("Operation-Location", out var locations)) throw new InvalidDataException("Azure Document Intelligence did not return an operation location.");
        var operation = locations.First();
        // Each attempt first waits: the first five wait 1 second and the other 145 wait 2 seconds.
        // That is at most 295 seconds of waiting, plus request time, before the TimeoutException.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(attempt < 5 ? 1 : 2), cancellationToken);
            using var status = new HttpRequestMessage(HttpMethod.Get, operation);
            status.Headers.Add("Ocp-Apim-Subscription-Key", _key);
            using var response = await _http.SendAsync(status, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            var state = document.RootElement.GetProperty("status").GetString();
            if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Azure Document Intelligence reported a failed analysis.");
            // Progress rises from 0.1 at attempt 0 by 1/170 per attempt and is capped at 0.9 from
            // attempt 136 on. Only success reports 1.
            if (!string.Equals(state, "succeeded", StringComparison.OrdinalIgnoreCase)) { progress?.Report(Math.Min(0.9, .1 + attempt / 170.0)); continue; }
            progress?.Report(1);
            return Parse(document.RootElement.GetProperty("analyzeResult"), request.PageNumbers);
        }
        throw new TimeoutException("Azure Document Intelligence analysis did not complete within the allowed time.");
    }

    private IReadOnlyList<DocumentPageLayout> Parse(JsonElement result, IReadOnlyCollection<int>? selectedPages)
    {
        // A null selection keeps every page the service returned, and the set makes each
        // membership check cheap.
        var selected = selectedPages?.ToHashSet();
        var pages = new List<DocumentPageLayout>();
        foreach (var page in result.GetProperty("pages").EnumerateArray())
        {
            var pageNumber = page.GetProperty("pageNumber").GetInt32();
            if (selected != null && !selected.Contains(pageNumber)) continue;
            var words = new List<DocumentWord>();
            if (page.TryGetProperty("words", out var rawWords))
                foreach (var word in rawWords.EnumerateArray())
                {
                    var content = word.GetProperty("content").GetString() ?? string.Empty;
                    // Words that come back without a confidence value get 0.8.
                    var confidence = word.TryGetProperty("confidence", out var value) ? value.GetDecimal() : .8M;
                    var bounds = Bounds(word.GetProperty("polygon"));
                    words.Add(new DocumentWord(content, confidence, bounds));
                }
            // Page text joins the words in reading order, sorted by the exact top edge and then by
            // the left edge. Words whose tops differ even slightly are ordered by their top edge.
            var text = string.Join(' ', words.OrderBy(word => word.Bounds.Top).ThenBy(word => word.Bounds.Left).Select(word => word.Text));
            pages.Add(new DocumentPageLayout(
                pageNumber,
                page.TryGetProperty("width", out var width) ? width.GetDouble() : 0,
                page.TryGetProperty("height", out var height) ? height.GetDouble() : 0,
                words,
                text,
                Name));
        }
        return pages;
    }

    /// <summary>
    /// The polygon is a flat list of x,y pairs. For example, [1,2,5,2,5,4,1,4] gives the x values
    /// 1,5,5,1 and the y values 2,2,4,4, which makes a box at (1,2) with width 4 and height 2.
    /// </summary>
    private static DocumentBoundingBox Bounds(JsonElement polygon)
    {
        var values = polygon.EnumerateArray().Select(value => value.GetDouble()).ToArray();
        // A polygon with fewer than four points gives an empty box at the origin.
        if (values.Length < 8) return new DocumentBoundingBox(0, 0, 0, 0);
        var xs = values.Where((_, index) => index % 2 == 0).ToArray();
        var ys = values.Where((_, index) => index % 2 == 1).ToArray();
        return new DocumentBoundingBox(xs.Min(), ys.Min(), xs.Max() - xs.Min(), ys.Max() - ys.Min());
    }
}
