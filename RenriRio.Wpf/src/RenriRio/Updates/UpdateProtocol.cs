/*
 * Checks and fetches application updates. A trust configuration is validated, and a signed JSON
 * envelope is fetched from one pinned HTTPS origin. Its RSA-PSS signature and release fields are
 * checked, and the release is selected only if its four-part version is above the installed one
 * and not below the highest one accepted before. UpdateSession drives these steps, using
 * UpdateTransfer for size- and time-bounded HTTP reads and UpdateProtocol for every check. Its
 * steps run in order: CheckAsync sets Available, DownloadAsync needs Available and sets
 * InstallerPath and MetadataPath, and LockReadyInstallerAsync needs both paths.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
namespace RenriRio.Updates;
public static class UpdateProtocol
{
    /// <summary>
    /// Upper bound for an envelope or release document: Read rejects anything larger, and
    /// MetadataAsync stops reading once a body passes it.
    /// </summary>
    public const int MaximumMetadataBytes = 64 * 1024;
    /// <summary>
    /// One gibibyte ceiling on the installer size a release may declare; the long literal keeps the
    /// product in 64-bit arithmetic.
    /// </summary>
    public const long MaximumInstallerBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Web defaults bind property names case-insensitively. With Disallow, any property the target
    /// type doesn't declare makes deserialization throw. MaxDepth matches the reader limit in
    /// Read's pre-scan.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 12 };

    /// <summary>
    /// Parses metadata in two passes. A Utf8JsonReader walk first rejects any object that repeats a
    /// property name, compared case-insensitively to match the case-insensitive binding.
    /// JsonSerializer then binds the same bytes with the strict Json options.
    /// </summary>
    public static T Read<T>(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumMetadataBytes) { throw new UpdateRejectedException("metadata_size"); }
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 12 });
        // One name set per open object, so only a repeat inside a single object is refused:
        // {"a":{"a":1}} passes, while {"a":1,"A":2} fails.
        var fields = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            // Arrays push no set. Property names only occur inside objects, so Peek always finds
            // the set of the innermost object.
            if (reader.TokenType == JsonTokenType.StartObject) { fields.Push(new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
            else if (reader.TokenType == JsonTokenType.EndObject) { fields.Pop(); }
            else if (reader.TokenType == JsonTokenType.PropertyName && !fields.Peek().Add(reader.GetString()!))
            { throw new UpdateRejectedException("duplicate_metadata_field"); }
        }
        // A document that is the literal null deserializes to null and is reported as empty.
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new UpdateRejectedException("metadata_empty");
    }

    public static Version TechnicalVersion(string value)
    {
        if (value is null || value.Length > 48 || value.Split('.').Length != 4 ||
            !value.All(c => char.IsAsciiDigit(c) || c == '.') || !Version.TryParse(value, out var version) ||
            version.Build < 0 || version.Revision < 0 || version.ToString(4) != value)
        { throw new UpdateRejectedException("version_invalid"); }
        return version;
    }

    /// <summary>
    /// Pins a URL to one HTTPS host on the default port, under a fixed path prefix, ending in .json
    /// for metadata or .exe otherwise. Percent signs, backslashes, user info, queries, fragments
    /// and surrounding whitespace are refused. The final AbsoluteUri comparison rejects any text
    /// Uri would rewrite, such as "/updates/customer/../x.exe", so the accepted string is exactly
    /// what gets requested.
    /// </summary>
    public static Uri TrustedUrl(string value, bool metadata)
    {
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Contains('%') || value.Contains('\\') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || !url.IsDefaultPort ||
            url.Host != "vendor-downloads.example" || url.UserInfo.Length != 0 || url.Query.Length != 0 || url.Fragment.Length != 0 ||
            !url.AbsolutePath.StartsWith("/updates/customer/", StringComparison.Ordinal) ||
            !url.AbsolutePath.EndsWith(metadata ? ".json" : ".exe", StringComparison.Ordinal) || url.AbsoluteUri != value)
        { throw new UpdateRejectedException("update_origin_invalid"); }
        return url;
    }

    /// <summary>
    /// Rejects a configuration unless it has schema 1, one of two channel names, one to four
    /// metadata keys and one of two installer modes. It may hold at most four certificate pins,
    /// with at least one required for pinned-authenticode.
    /// </summary>
    public static void ValidateTrust(UpdateTrust trust)
    {
        if (trust.Schema != 1 || trust.Channel is not ("customer-stable" or "customer-internal") ||
            trust.MetadataKeys is not { Count: > 0 and <= 4 } || trust.InstallerTrust is not ("signed-metadata" or "pinned-authenticode") ||
            trust.InstallerCertificateSha256 is null || trust.InstallerCertificateSha256.Length > 4 ||
            (trust.InstallerTrust == "pinned-authenticode" && trust.InstallerCertificateSha256.Length == 0))
        { throw new UpdateRejectedException("update_trust_not_configured"); }
        TrustedUrl(trust.MetadataUrl, true);
        foreach (var key in trust.MetadataKeys)
        {
            // Key IDs are 1 to 64 ASCII letters, digits, hyphens or underscores.
            if (key.Key.Length is < 1 or > 64 || !key.Key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            { throw new UpdateRejectedException("key_id_invalid"); }
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Value), out var read);
            // The bytes-read comparison rejects a value that carries trailing data after the
            // encoded key. The size test demands RSA keys of at least 3072 bits.
            if (read != Convert.FromBase64String(key.Value).Length || rsa.KeySize < 3072)
            { throw new UpdateRejectedException("metadata_key_invalid"); }
        }
        // Each pin must have the form of a hex SHA-256 digest.
        if (trust.InstallerCertificateSha256.Any(v => !IsHash(v))) { throw new UpdateRejectedException("publisher_pin_invalid"); }
    }

    /// <summary>
    /// False for null or any length other than 64; upper- and lower-case hex are both accepted.
    /// </summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Looks up the signer by key ID and checks the Base64 payload with RSA-PSS over SHA-256, and
    /// only then parses the payload as the release. With historical set, only the comparisons
    /// against now are skipped. The issued-before-expiry rule and the seven-day span rule still
    /// apply.
    /// </summary>
    public static VerifiedRelease Verify(byte[] envelopeBytes, UpdateTrust trust, DateTimeOffset now, bool historical = false)
    {
        // The trust is revalidated on every call, so a caller holding a changed configuration is
        // checked again.
        ValidateTrust(trust);
        var envelope = Read<UpdateEnvelope>(envelopeBytes);
        if (envelope.Schema != 1 || envelope.KeyId is null ||
            !trust.MetadataKeys.TryGetValue(envelope.KeyId, out var publicKey))
        { throw new UpdateRejectedException("unknown_metadata_signer"); }
        // The release is read from these exact signed bytes, never from re-serialized text.
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        using var rsa = RSA.Create();
        // The key was already checked for trailing bytes in ValidateTrust, so the count is
        // discarded here.
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        { throw new UpdateRejectedException("metadata_signature_invalid"); }
        var release = Read<UpdateRelease>(payload);
        // The release must have schema 1, the fixed product name and the trust's channel, and
        // declare a size from 1 byte to the installer maximum. It also needs a hash-shaped Sha256
        // and both notes present at up to 4000 characters each.
        if (release.Schema != 1 || release.Product != "MEP RalviNo" || release.Channel != trust.Channel ||
            release.Bytes is <= 0 or > MaximumInstallerBytes || !IsHash(release.Sha256) ||
            release.NotesEn is null || release.NotesAr is null || release.NotesEn.Length > 4000 || release.NotesAr.Length > 4000)
        { throw new UpdateRejectedException("release_invalid"); }
        TechnicalVersion(release.Version);
        TrustedUrl(release.Url, false);
        // Issued Monday 10:00 and expiring the next Monday 10:00 passes the span rule, while eight
        // days fails. Against now, issuance up to five minutes ahead is tolerated, and an expiry
        // equal to now counts as expired.
        if (release.IssuedAt >= release.ExpiresAt || release.ExpiresAt - release.IssuedAt > TimeSpan.FromDays(7) ||
            (!historical && (release.IssuedAt > now.AddMinutes(5) || release.ExpiresAt <= now)))
        { throw new UpdateRejectedException("metadata_expired_or_future"); }
        // ToArray copies the envelope, so later changes to the caller's array don't alter the
        // stored copy.
        return new VerifiedRelease(release, envelopeBytes.ToArray());
    }

    public static void RequireNewer(VerifiedRelease release, Version installed, Version? highest)
    {
        var candidate = TechnicalVersion(release.Release.Version);
        if (candidate <= installed || highest is not null && candidate < highest)
        { throw new UpdateRejectedException("downgrade_or_replay_rejected"); }
    }
}

/// <summary>
/// Each request runs under its own timeout linked to the caller's token. Bodies are copied through
/// a counting loop, so a missing or wrong Content-Length cannot push past the limit.
/// </summary>
public sealed class UpdateTransfer
{
    private HttpClient _client;
    public UpdateTransfer(HttpClient client) => _client = client;
    /// <summary>
    /// Redirects are off, so a 3xx reaches DemandResponse as a non-200 status and is rejected.
    /// Decompression is off, so ContentEncoding shows the server's header. The infinite client
    /// timeout leaves each request's linked token as the only limit.
    /// </summary>
    public static HttpClient CreateClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false,
        AutomaticDecompression = DecompressionMethods.None
    }){ Timeout = Timeout.InfiniteTimeSpan };

    public async Task<byte[]> MetadataAsync(Uri url, CancellationToken token)
    {
        // The URL is rechecked here even though callers build it from validated trust.
        UpdateProtocol.TrustedUrl(url.AbsoluteUri, true);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // Reading only headers first lets status and declared length be checked before any body
        // bytes are buffered.
        using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        DemandResponse(response, UpdateProtocol.MaximumMetadataBytes);
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        using var result = new MemoryStream();
        await CopyBoundedAsync(input, result, UpdateProtocol.MaximumMetadataBytes, null, timeout.Token).ConfigureAwait(false);
        return result.ToArray();
    }

    /// <summary>
    /// Streams the installer into temporaryPath within 30 minutes. CreateNew makes the call fail if
    /// that file already exists, and the declared size must be matched exactly.
    /// </summary>
    public async Task DownloadAsync(VerifiedRelease verified, string temporaryPath, IProgress<double>? progress, CancellationToken token)
    {
        var release = verified.Release;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(30));
        using var response = await _client.GetAsync(UpdateProtocol.TrustedUrl(release.Url, false), HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        DemandResponse(response, release.Bytes);
        // A declared length must equal the release size. When the header is absent, only the byte
        // count after copying enforces it.
        if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
        { throw new UpdateRejectedException("download_size_mismatch"); }
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        await using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
        var count = await CopyBoundedAsync(input, output, release.Bytes, progress, timeout.Token).ConfigureAwait(false);
        await output.FlushAsync(timeout.Token).ConfigureAwait(false);
        // A short body fails here, after flushing, and leaves the partial file for the caller to
        // remove.
        if (count != release.Bytes) { throw new EndOfStreamException("download_incomplete"); }
    }

    /// <summary>
    /// Statuses of 400 and up raise HttpRequestException carrying the status. Any other non-200
    /// status, a declared length above maximum, or any Content-Encoding is a rejection. A missing
    /// ContentLength compares false here, so the copy loop must bound it.
    /// </summary>
    private static void DemandResponse(HttpResponseMessage response, long maximum)
    {
        if ((int)response.StatusCode >= 400)
        { throw new HttpRequestException("update_service_unavailable", null, response.StatusCode); }
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength > maximum ||
            response.Content.Headers.ContentEncoding.Count != 0)
        { throw new UpdateRejectedException("download_response_rejected"); }
    }

    /// <summary>
    /// Returns the total byte count. It throws once the running count exceeds maximum, before that
    /// chunk is written, so output never holds more than maximum bytes. Progress is count over
    /// maximum: 64 KiB of a 256 KiB release reports 0.25. The checked addition throws on overflow.
    /// </summary>
    private static async Task<long> CopyBoundedAsync(Stream input, Stream output, long maximum, IProgress<double>? progress, CancellationToken token)
    {
        var buffer = new byte[128 * 1024]; long count = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) { break; }
            count = checked(count + read);
            if (count > maximum) { throw new UpdateRejectedException("download_too_large"); }
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            progress?.Report((double)count / maximum);
        }
        return count;
    }
}

public static class UpdateRecovery
{
    public const string StartupProbeVariable = "MEPX_UPDATE_LAUNCH_RECEIPT";
    public const string PendingFileName = "MEP RalviNo.update-pending.json";
    /// <summary>
    /// The Local\ prefix names the event in the current session; format "N" gives 32 hex digits
    /// without hyphens.
    /// </summary>
    public static string StartupEvent(Guid probe) => @"Local\MEP-RalviNo-UpdateReady-" + probe.ToString("N");

    /// <summary>
    /// Clears the variable right after reading it, so processes started later don't inherit it. An
    /// event is returned only when the value is a 32-digit GUID and an event with that name already
    /// exists; otherwise it returns null.
    /// </summary>
    public static EventWaitHandle? TakeStartupReceipt()
    {
        var raw = Environment.GetEnvironmentVariable(StartupProbeVariable);
        Environment.SetEnvironmentVariable(StartupProbeVariable, null);
        return Guid.TryParseExact(raw, "N", out var probe) && EventWaitHandle.TryOpenExisting(StartupEvent(probe), out var opened)
            ? opened : null;
    }

    public static FileStream AcquireInstallationLock(string installRoot)
    {
        // The lock file sits beside the install directory, so C:\App\ becomes C:\App.install-lock.
        // FileShare.None makes a second open fail with IOException while the returned stream stays
        // open.
        var path = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar) + ".install-lock";
        UpdateFiles.NoReparse(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public static bool InstallationPending(string installRoot)
    {
        var path = Path.Combine(installRoot, PendingFileName); UpdateFiles.NoReparse(path);
        return File.Exists(path);
    }
}

/// <summary>
/// Check, download and lock share Available, InstallerPath and MetadataPath, and each step verifies
/// the envelope again against the current time. CheckAsync keeps the envelope of the newest
/// accepted release in the History file under the cache root.
/// </summary>
public sealed class UpdateSession
{
    private UpdateTrust _trust;
    private Version _installed;
    private string _cacheRoot;
    private IInstallerAuthenticity _authenticity;
    private readonly UpdateTransfer _transfer;
    public UpdateSession(UpdateTrust trust, Version installed, string cacheRoot, HttpClient client, IInstallerAuthenticity authenticity)
    { _trust = trust; _installed = installed; _cacheRoot = cacheRoot; _authenticity = authenticity; _transfer = new UpdateTransfer(client); }
    /// <summary>
    /// Hex SHA-256 of the raw envelope bytes, set before verification, so it exists even when the
    /// envelope is rejected.
    /// </summary>
    public string? CheckedEnvelopeHash { get; private set; }
    public VerifiedRelease? LastVerified { get; private set; }
    public VerifiedRelease? Available { get; private set; }
    public string? InstallerPath { get; private set; }
    public string? MetadataPath { get; private set; }
    private string History => Path.Combine(_cacheRoot, "highest-accepted.json");

    public async Task<VerifiedRelease?> CheckAsync(DateTimeOffset now, CancellationToken token)
    {
        // Selection and paths are cleared first, so a failing check leaves nothing stale;
        // LastVerified is kept.
        Available = null; CheckedEnvelopeHash = MetadataPath = InstallerPath = null; UpdateProtocol.ValidateTrust(_trust);
        UpdateFiles.NoReparse(_cacheRoot);
        var bytes = await _transfer.MetadataAsync(new Uri(_trust.MetadataUrl), token).ConfigureAwait(false);
        CheckedEnvelopeHash = Convert.ToHexString(SHA256.HashData(bytes));
        var next = UpdateProtocol.Verify(bytes, _trust, now);
        // The history lock is held until the method ends, so reading, comparing and saving the
        // highest release form one step.
        await using var historyLock = await UpdateHistory.AcquireAsync(_cacheRoot, token).ConfigureAwait(false);
        var highest = await UpdateHistory.ReadAndCheckAsync(_cacheRoot, next, _trust, now, token).ConfigureAwait(false);
        var highestVersion = highest is null ? null : UpdateProtocol.TechnicalVersion(highest.Release.Version);
        var nextVersion = UpdateProtocol.TechnicalVersion(next.Release.Version);
        if (highestVersion is not null && nextVersion < highestVersion) { throw new UpdateRejectedException("metadata_rollback_rejected"); }
        LastVerified = next;
        // A release equal to or older than the installed version is recorded in LastVerified but
        // changes neither Available nor the history.
        if (nextVersion <= _installed) { Available = null; MetadataPath = InstallerPath = null; return null; }
        UpdateProtocol.RequireNewer(next, _installed, highestVersion);
        await UpdateFiles.SaveAtomicAsync(History, bytes, token).ConfigureAwait(false);
        Available = next; MetadataPath = InstallerPath = null;
        return next;
    }

    /// <summary>
    /// Downloads into a cache folder named by the lower-case hash, through a random .partial file
    /// that is moved to the fixed installer name after being checked. An existing installer is
    /// reused but checked again under the cache lock. A hash or size failure deletes it, so the
    /// next call downloads it again.
    /// </summary>
    public async Task DownloadAsync(IProgress<double>? progress, CancellationToken token)
    {
        var release = Available ?? throw new UpdateRejectedException("no_update_selected");
        UpdateProtocol.Verify(release.Envelope, _trust, DateTimeOffset.UtcNow);
        var directory = Path.Combine(_cacheRoot, release.Release.Sha256.ToLowerInvariant()); UpdateFiles.NoReparse(directory);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, "MEP RalviNo Update.exe");
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
        // The finally below removes the .partial on every path; after a successful Move it no
        // longer exists.
        try
        {
            if (!File.Exists(target))
            {
                await _transfer.DownloadAsync(release, temporary, progress, token).ConfigureAwait(false);
                // The empty using block opens the file only for its checks, so a failing file is
                // never moved into place.
                await using (await UpdateFiles.OpenVerifiedAsync(temporary, release, _trust, _authenticity, token).ConfigureAwait(false)) { }
                // If a concurrent download already placed the target, the IOException is ignored
                // and that file is checked next.
                try { File.Move(temporary, target, false); }
                catch (IOException) when (File.Exists(target)) { }
            }
            await using (var cacheLock = await UpdateHistory.AcquireAsync(_cacheRoot, token).ConfigureAwait(false))
            {
                // Other rejections propagate without deleting the installer.
                try { await using (await UpdateFiles.OpenVerifiedAsync(target, release, _trust, _authenticity, token).ConfigureAwait(false)) { } }
                catch (UpdateRejectedException ex) when (ex.Message is "installer_hash_invalid" or "installer_size_invalid")
                { UpdateFiles.NoReparse(target); File.Delete(target); throw; }
            }
            // Writes a Zone.Identifier alternate data stream carrying the release URL, on Windows
            // only.
            if (OperatingSystem.IsWindows())
            { await File.WriteAllTextAsync(target + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + release.Release.Url + "\r\n", token).ConfigureAwait(false); }
            var metadata = Path.Combine(directory, "release.json");
            // The envelope is staged beside the installer for LockReadyInstallerAsync to verify
            // again.
            await UpdateFiles.SaveAtomicAsync(metadata, release.Envelope, token).ConfigureAwait(false);
            InstallerPath = target; MetadataPath = metadata;
        }
        finally { if (File.Exists(temporary)) { File.Delete(temporary); } }
    }

    /// <summary>
    /// Holding the history lock, it rereads the staged envelope and verifies it against now. It
    /// requires a version above the installed one, != equality with Available's release, a history
    /// record, and then opens the installer. On success the lock and stream pass to the returned
    /// lease. On any failure the lock is released and the exception rethrown.
    /// </summary>
    public async Task<VerifiedInstallerLease> LockReadyInstallerAsync(CancellationToken token)
    {
        if (InstallerPath is null || MetadataPath is null) { throw new UpdateRejectedException("update_not_downloaded"); }
        var history = await UpdateHistory.AcquireAsync(_cacheRoot, token).ConfigureAwait(false);
        try
        {
            UpdateFiles.NoReparse(MetadataPath);
            // The length is checked before the whole file is read into memory.
            if (new FileInfo(MetadataPath).Length > UpdateProtocol.MaximumMetadataBytes)
            { throw new UpdateRejectedException("metadata_size"); }
            var fresh = UpdateProtocol.Verify(await File.ReadAllBytesAsync(MetadataPath, token).ConfigureAwait(false), _trust, DateTimeOffset.UtcNow);
            UpdateProtocol.RequireNewer(fresh, _installed, null);
            if (Available?.Release != fresh.Release)
            { throw new UpdateRejectedException("staged_metadata_changed"); }
            if (await UpdateHistory.ReadAndCheckAsync(_cacheRoot, fresh, _trust, DateTimeOffset.UtcNow, token).ConfigureAwait(false) is null)
            { throw new UpdateRejectedException("history_missing"); }
            var installer = await UpdateFiles.OpenVerifiedAsync(InstallerPath, fresh, _trust, _authenticity, token).ConfigureAwait(false);
            return new VerifiedInstallerLease(installer, history);
        }
        catch { await history.DisposeAsync().ConfigureAwait(false); throw; }
    }
}

/// <summary>
/// Passes when WinVerifyTrust accepts the file's Authenticode signature and the SHA-256 of the
/// signer certificate's raw bytes matches one pin, ignoring case. Without Windows or pins it
/// rejects before any native call.
/// </summary>
public sealed class WindowsInstallerAuthenticity : IInstallerAuthenticity
{
    public void Verify(string path, IReadOnlyList<string> certificateSha256)
    {
        if (!OperatingSystem.IsWindows() || certificateSha256.Count == 0)
        { throw new UpdateRejectedException("publisher_not_configured"); }
        // The structure is copied to unmanaged memory because TrustData holds a pointer to it;
        // StructureToPtr also allocates the native Path string.
        var fileInfo = new FileInfoNative { Size = (uint)Marshal.SizeOf<FileInfoNative>(), Path = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoNative>());
        Marshal.StructureToPtr(fileInfo, filePtr, false);
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, Revocation = 1, UnionChoice = 1,
            File = filePtr, StateAction = 1, ProviderFlags = 0x00002000, UiContext = 1
        };
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try
        {
            // Only a zero result counts as trusted.
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (result != 0) { throw new UpdateRejectedException("authenticode_untrusted"); }
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var sha256 = Convert.ToHexString(SHA256.HashData(certificate.RawData));
            if (!certificateSha256.Contains(sha256, StringComparer.OrdinalIgnoreCase))
            { throw new UpdateRejectedException("publisher_pin_mismatch"); }
        }
        finally
        {
            // Runs even when a check throws. A second call with the changed StateAction comes
            // before the native string and the block are freed, since data.File still points at
            // that block.
            data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.DestroyStructure<FileInfoNative>(filePtr); Marshal.FreeHGlobal(filePtr);
        }
    }

    [System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Sequential layouts map fields by position, so field order and types must stay as they are;
    /// each Size field is set from Marshal.SizeOf.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct FileInfoNative { public uint Size; [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string Path; public IntPtr File, KnownSubject; }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct TrustData { public uint Size; public IntPtr Policy, Sip; public uint UiChoice, Revocation, UnionChoice; public IntPtr File; public uint StateAction; public IntPtr StateData, UrlReference; public uint ProviderFlags, UiContext; public IntPtr SignatureSettings; }
}
