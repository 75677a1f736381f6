/*
 * Fetches update metadata and installer bytes over HTTPS with a client that follows no redirects
 * and sends no cookies or default credentials. Both paths validate the URL and read headers first.
 * DemandResponse then screens the response, and CopyBoundedAsync streams the body, throwing once
 * the running byte count passes a limit. Metadata is buffered in memory up to the metadata cap.
 * Installer bytes go to a new file and must match the signed release size exactly.
 */
using System.IO;
using System.Net;
using System.Net.Http;

namespace RenriRio.Updates;

public sealed class UpdateTransfer
{
    private readonly HttpClient client;
    public UpdateTransfer(HttpClient client) => this.client = client;

    /// <summary>
    /// The client timeout is infinite because the client-level default would cut off long
    /// downloads; each method sets its own deadline through a linked CancelAfter instead.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
        AutomaticDecompression = DecompressionMethods.None
    }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    public async Task<byte[]> MetadataAsync(Uri url, CancellationToken token = default)
    {
        // Throws before any request is made when the URL is not an allowed metadata location; the
        // returned Uri is not needed here.
        UpdateProtocol.TrustedUrl(url.AbsoluteUri, true);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on either the caller's token or after 20 seconds, and it
        // covers both the headers and the body.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        DemandResponse(response, UpdateProtocol.MaximumMetadataBytes);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var result = new MemoryStream();
        await CopyBoundedAsync(stream, result, UpdateProtocol.MaximumMetadataBytes, null, timeout.Token).ConfigureAwait(false);
        return result.ToArray();
    }

    public async Task DownloadAsync(VerifiedRelease verified, string temporaryPath, IProgress<double>? progress, CancellationToken token)
    {
        var release = verified.Release;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        using var response = await client.GetAsync(UpdateProtocol.TrustedUrl(release.Url, false), HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        // The limit is the signed size, so a declared Content-Length above it is rejected before
        // any body is read.
        DemandResponse(response, release.Bytes);
        // A missing Content-Length is allowed; the count check after copying then enforces the
        // size.
        if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
            throw new UpdateRejectedException("download_size_mismatch");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // CreateNew throws if temporaryPath already exists, so an earlier file is never appended
        // to or overwritten.
        await using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
        var count = await CopyBoundedAsync(input, output, release.Bytes, progress, timeout.Token).ConfigureAwait(false);
        await output.FlushAsync(timeout.Token).ConfigureAwait(false);
        // A body shorter than the signed size fails here; a longer one has already thrown inside
        // CopyBoundedAsync.
        if (count != release.Bytes)
            throw new EndOfStreamException("download_incomplete");
    }

    private static void DemandResponse(HttpResponseMessage response, long maximum)
    {
        // Any 4xx or 5xx status is reported as an HTTP failure carrying that status, kept apart
        // from rejections of a response that did arrive.
        if ((int)response.StatusCode >= 400)
            throw new HttpRequestException("update_service_unavailable", null, response.StatusCode);
        // Anything other than 200 is rejected, for example 204, 206 or an unfollowed 3xx, as are a
        // declared length above the limit and any Content-Encoding.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > maximum ||
            response.Content.Headers.ContentEncoding.Count != 0)
            throw new UpdateRejectedException("download_response_rejected");
    }

    private static async Task<long> CopyBoundedAsync(Stream input, Stream output, long maximum, IProgress<double>? progress, CancellationToken token)
    {
        var buffer = new byte[128 * 1024];
        long count = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (read == 0) break;
            // checked makes overflow throw instead of wrapping; the limit test comes before the
            // write, so output never receives more than maximum bytes.
            count = checked(count + read);
            if (count > maximum)
                throw new UpdateRejectedException("download_too_large");
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            // Progress is a fraction of the maximum: 32768 of 65536 bytes reports 0.5. For
            // downloads the maximum is the exact expected size, so 1.0 is reached only at the full
            // length.
            progress?.Report((double)count / maximum);
        }
        return count;
    }
}
