/*
 * Sends batches of bill-of-quantities text to a remote semantic endpoint and returns parsed
 * results that are checked against the inputs. The context, header and partition methods validate
 * their items, then pass a mode string to PostContextAsync. It serializes the items, authorizes
 * the request, sends it with a 30-second limit, checks the response model header and reads a
 * size-capped body for a validation class to parse. Instances come from CreateProduction, which
 * requires an HTTPS endpoint on the client's gateway origin and an authorization callback.
 * AnalyzeAsync builds and sends its own request, with a larger response cap.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Abstractions;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Import;

public sealed partial class RemoteBoqSemanticAnalyzer : IBoqSemanticAnalyzer
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    /// <summary>
    /// Applies credentials to each outgoing request; when it is set, PostContextAsync also limits
    /// which calls may be sent.
    /// </summary>
    private readonly Func<HttpClient, HttpRequestMessage, CancellationToken, Task>? _authorizeRequest;
    /// <summary>
    /// Bearer value used by AuthorizeAsync only when no authorization callback is present.
    /// </summary>
    private readonly string? _temporaryTestToken;
    public async Task<IReadOnlyList<BoqContextResult>> AnalyzeContextAsync(IReadOnlyList<BoqContextInput> items, CancellationToken token)
    {
        ValidateBatch(items.Select(x => x.SourceId), items.Count);
        // Description must be non-blank and at most 2000 characters; the other fields may be empty
        // but not null. One bad item rejects the whole batch.
        if (items.Any(x => !Text(x.Description, 2000, true) || !Text(x.Unit, 40) || !Text(x.Section, 600) || !Text(x.GeneralDescription, 2000) || !Text(x.PreviousText, 600) || !Text(x.NextText, 600))) throw new ArgumentException("Invalid context input.");
        return SemanticContextValidation.ParseContext(await PostContextAsync("boq-context-v2", items, token), items);
    }
    public async Task<IReadOnlyList<TemplateHeaderResult>> AnalyzeHeadersAsync(IReadOnlyList<TemplateHeaderInput> items, CancellationToken token)
    {
        ValidateBatch(items.Select(x => x.SourceId), items.Count);
        if (items.Any(x => !Text(x.Text, 160, true) || !Text(x.Neighbours, 1000))) throw new ArgumentException("Invalid template input.");
        return SemanticContextValidation.ParseHeaders(await PostContextAsync("template-headers-v2", items, token), items);
    }
    /// <summary>
    /// This is the only caller that passes a privacy policy, so it is the only one PostContextAsync
    /// lets through when a callback is set. It skips the per-field checks done by
    /// AnalyzeHeadersAsync.
    /// </summary>
    internal async Task<IReadOnlyList<TemplateHeaderResult>> PostApprovedHeadersAsync(TemplateHeaderInput[] headers, ProjectPrivacyPolicy privacy, CancellationToken token)
    {
        if (_authorizeRequest is null) throw new InvalidOperationException("Authenticated CUSTOMER transport required.");
        return SemanticContextValidation.ParseHeaders(await PostContextAsync("template-headers-v2", headers, token, privacy), headers);
    }
    /// <summary>
    /// A null value fails, and length must not exceed max; required also rejects whitespace-only
    /// text. For example, Text("  ", 10, true) is false.
    /// </summary>
    static bool Text(string value, int max, bool required = false) => value is not null && value.Length <= max && (!required || !string.IsNullOrWhiteSpace(value));
    /// <summary>
    /// A batch needs 1 to 10 items with non-blank ids of at most 80 characters, all distinct. For
    /// example, ids a, b, a give 2 distinct against a count of 3, which throws.
    /// </summary>
    static void ValidateBatch(IEnumerable<string> sourceIds, int count) { var ids=sourceIds.ToArray(); if(count<1||count>10||ids.Any(x=>!Text(x,80,true))||ids.Distinct().Count()!=count) throw new ArgumentException("Invalid context batch."); }
    async Task<string> PostContextAsync<T>(string mode, IReadOnlyList<T> items, CancellationToken token, ProjectPrivacyPolicy? privacy = null)
    {
        // With a callback set, only mode template-headers-v2 accompanied by a privacy policy gets
        // past this point; every other combination throws.
        if (_authorizeRequest is not null && (privacy is null || mode != "template-headers-v2")) throw new InvalidOperationException("Automatic project processing is local.");
        // The endpoint's scheme, host and port must match the client's base address, compared
        // case-insensitively; a missing base address also fails.
        if (_authorizeRequest is not null && (_http.BaseAddress is null || !string.Equals(_endpoint.GetLeftPart(UriPartial.Authority), _http.BaseAddress.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Unapproved context destination.");
        // Web defaults produce camelCase names, so the body has the form {"mode": ..., "items":
        // [...]}.
        var body = JsonSerializer.Serialize(new { mode, items }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The limit counts UTF-8 bytes (32768), not characters, so multibyte text reaches it
        // sooner.
        if (Encoding.UTF8.GetByteCount(body) > 32 * 1024) throw new InvalidDataException("Context batch exceeds safe limit.");
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (privacy is not null) request.Headers.Add("X-MEPX-Template-Booster", "headers-v1");
        await AuthorizeAsync(request, token).ConfigureAwait(false);
        // The linked token cancels on either caller cancellation or 30 seconds, whichever comes
        // first, and it covers both sending and reading the body.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // When a privacy policy is given, the policy performs the send instead of the client.
        using var response = await (privacy is null ? _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token) : privacy.Send(_http, request, timeout.Token)).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        ValidateSemanticModel(response);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token); using var buffer = new MemoryStream(); var chunk = new byte[4096]; int read;
        // Reads in 4 KiB chunks and stops as soon as the total would pass 65536 bytes, so an
        // oversized body is never fully buffered. Sixteen full chunks are accepted; one more byte
        // throws.
        while ((read = await stream.ReadAsync(chunk, timeout.Token)) > 0) { if (buffer.Length + read > 64 * 1024) throw new InvalidDataException("Classification response exceeds safe limit."); buffer.Write(chunk, 0, read); }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
    /// <summary>
    /// The provider label depends only on the endpoint path.
    /// </summary>
    public string ContextProvider => _endpoint.AbsolutePath == "/api/semantic/boq" ? "Luna / gpt-6-luna" : "Private semantic test endpoint (model unverified)";
    private RemoteBoqSemanticAnalyzer(HttpClient http, Uri endpoint, Func<HttpClient, HttpRequestMessage, CancellationToken, Task>? authorizeRequest)
    {
        _http = http;
        _endpoint = endpoint;
        _authorizeRequest = authorizeRequest ?? throw new ArgumentNullException(nameof(authorizeRequest));
    }

    /// <summary>
    /// Requires HTTPS, the exact path /api/semantic/boq, no query or fragment, and an authority
    /// equal to the client's base address. A null callback is rejected by the constructor.
    /// </summary>
    public static RemoteBoqSemanticAnalyzer CreateProduction(HttpClient http, Uri endpoint, Func<HttpClient, HttpRequestMessage, CancellationToken, Task> authorizeRequest)
    {
        ArgumentNullException.ThrowIfNull(http); ArgumentNullException.ThrowIfNull(endpoint);
        if (http.BaseAddress is null || endpoint.Scheme != Uri.UriSchemeHttps || endpoint.AbsolutePath != "/api/semantic/boq" || !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment) || !string.Equals(endpoint.GetLeftPart(UriPartial.Authority), http.BaseAddress.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Production semantic endpoint must share the configured gateway origin.", nameof(endpoint));
        return new RemoteBoqSemanticAnalyzer(http, endpoint, authorizeRequest);
    }

    /// <summary>
    /// This public constructor always throws.
    /// </summary>
    public RemoteBoqSemanticAnalyzer(HttpClient http, Uri endpoint, string temporaryToken) => throw new InvalidOperationException("Developer semantic transport is unavailable in CUSTOMER releases.");

    /// <summary>
    /// Unlike the batch methods, this path has no item-count limit, allows descriptions up to 500
    /// characters and compares ids ordinally. It sends explicit property names and no mode.
    /// </summary>
    public async Task<IReadOnlyList<BoqSemanticItem>> AnalyzeAsync(IReadOnlyList<BoqSemanticInput> items, CancellationToken cancellationToken)
    {
        if (items.Any(item => string.IsNullOrWhiteSpace(item.SourceId) || item.SourceId.Length > 80 || string.IsNullOrWhiteSpace(item.Description) || item.Description.Length > 500 || item.Unit is null || item.Unit.Length > 40)) throw new ArgumentException("Invalid semantic input.", nameof(items));
        var ids = items.Select(item => item.SourceId).ToArray(); if (ids.Length != ids.Distinct(StringComparer.Ordinal).Count()) throw new ArgumentException("Duplicate semantic input.", nameof(items));
        var body = JsonSerializer.Serialize(new { items = items.Select(item => new { sourceId = item.SourceId, description = item.Description, unit = item.Unit }) }, new JsonSerializerOptions { WriteIndented = false });
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        await AuthorizeAsync(request, cancellationToken);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        ValidateSemanticModel(response);
        await using var buffer = new MemoryStream(); await response.Content.CopyToAsync(buffer, timeout.Token);
        // The 512 KiB cap is checked only after the whole body has been copied into memory.
        if (buffer.Length > 512 * 1024) throw new InvalidDataException("Semantic classification response exceeds safe limit.");
        buffer.Position = 0; return BoqSemanticValidation.Parse(Encoding.UTF8.GetString(buffer.ToArray()), items);
    }

    /// <summary>
    /// Enforced only for the production path. Exactly one header value must equal the expected
    /// model; taking two values is enough to detect a repeated header.
    /// </summary>
    private void ValidateSemanticModel(HttpResponseMessage response)
    {
        if (_endpoint.AbsolutePath != "/api/semantic/boq") return;
        var values = response.Headers.TryGetValues("X-MEPX-Semantic-Model", out var found) ? found.Take(2).ToArray() : Array.Empty<string>();
        if (values.Length != 1 || values[0] != "gpt-6-luna") throw new InvalidDataException("Production semantic model was not verified.");
    }

    /// <summary>
    /// The callback takes precedence; otherwise a Bearer header is set directly.
    /// </summary>
    private Task AuthorizeAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (_authorizeRequest is not null) return _authorizeRequest(_http, request, cancellationToken);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _temporaryTestToken);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<SourcePartitionSemanticResult>> InterpretSourcePartitionsAsync(IReadOnlyList<SourcePartitionSemanticInput> items, CancellationToken token)
    {
        ValidateBatch(items.Select(item => item.SourceId), items.Count);
        // Each item may carry at most 8 headings of 160 characters or fewer; names, worksheet,
        // section and context may be empty but not null.
        if (items.Any(i => !Text(i.SourceName, 160) || !Text(i.Worksheet, 160) || !Text(i.Section, 300) || !Text(i.Context, 900) || i.Headings.Count > 8 || i.Headings.Any(h => !Text(h, 160)))) throw new ArgumentException("Invalid source partition context.");
        return SourcePartitionSemanticValidation.Parse(await PostContextAsync("source-partitions-v1", items, token), items);
    }
}
