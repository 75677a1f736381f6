/*
 * Defines the signed update metadata and the checks applied to it. Verify validates the configured
 * trust, parses a JSON envelope, and checks an RSA-PSS SHA-256 signature over the base64 payload
 * with the key named by its key id. It then parses the release and checks product, channel, size,
 * hash format, note lengths, version, download URL and a validity window of at most seven days.
 * Read rejects oversized input and duplicate property names before deserializing. RequireNewer
 * compares the offered version with the installed and highest-seen versions.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriRio.Updates;

public sealed record UpdateRelease(
    int Schema, string Product, string Channel, string Version, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt,
    string Url, long Bytes, string Sha256, string NotesEn, string NotesAr);
public sealed record VerifiedRelease(UpdateRelease Release, byte[] Envelope);

/// <summary>
/// The rejection code travels as the exception message and is read back through Code.
/// </summary>
public sealed class UpdateRejectedException(string code) : Exception(code)
{
    public string Code => Message;
}

public static class UpdateProtocol
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching; Disallow makes any JSON
    /// member with no matching property fail deserialization.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };
    public const int MaximumMetadataBytes = 64 * 1024;
    public const long MaximumInstallerBytes = 1024L * 1024L * 1024L;

    public static T Read<T>(byte[] bytes)
    {
        if (bytes.Length == 0 || bytes.Length > MaximumMetadataBytes)
            throw new UpdateRejectedException("metadata_size");
        var reader = new Utf8JsonReader(bytes.AsSpan(), new JsonReaderOptions { MaxDepth = 12 });
        // Keeps one case-insensitive name set per open object, matching the serializer's case
        // rules, so {"url":1,"URL":2} is rejected even though both names would bind to Url.
        var stack = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject) stack.Push(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            else if (reader.TokenType == JsonTokenType.EndObject) stack.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName && !stack.Peek().Add(reader.GetString()!))
                throw new UpdateRejectedException("duplicate_metadata_field");
        }
        // A JSON null literal deserializes to null and is reported as metadata_empty.
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new UpdateRejectedException("metadata_empty");
    }

    public static Version TechnicalVersion(string value)
    {
        if (value is null || value.Length is > 48 || value.Split('.').Length != 4 ||
            value.Any(c => !char.IsAsciiDigit(c) && c != '.') || !Version.TryParse(value, out var version) ||
            version.Build < 0 || version.Revision < 0 || $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}" != value)
            throw new UpdateRejectedException("version_invalid");
        return version;
    }

    public static Uri TrustedUrl(string value, bool metadata)
    {
        // Padded input fails here. Rejecting '%' and '\' and requiring AbsoluteUri to equal the
        // input accepts only strings that Uri leaves unchanged.
        var trimmed = !string.IsNullOrWhiteSpace(value) && value == value.Trim();
        // Also requires https on its default port, the single allowed host, no user info, query or
        // fragment, and a path under /updates/customer/ ending in .json for metadata or .exe for
        // installers.
        if (!trimmed || value.Contains('%') || value.Contains('\\') || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.Host != "downloads.example" ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/updates/customer/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(metadata ? ".json" : ".exe", StringComparison.Ordinal) ||
            uri.AbsoluteUri != value)
            throw new UpdateRejectedException("update_origin_invalid");
        return uri;
    }

    public static void ValidateTrust(UpdateTrust trust)
    {
        bool channel = trust.Schema == 1 &&
            (trust.Channel == "customer-stable" || trust.Channel == "customer-internal");
        // Requires one to four metadata keys and one of two installer trust modes, with at most
        // four certificate pins and at least one pin when pinned-authenticode is chosen.
        if (!channel || trust.MetadataKeys is null || trust.MetadataKeys.Count is < 1 or > 4 ||
            trust.InstallerTrust is not ("signed-metadata" or "pinned-authenticode") ||
            trust.InstallerCertificateSha256 is null || trust.InstallerCertificateSha256.Length > 4 ||
            (trust.InstallerTrust == "pinned-authenticode" && trust.InstallerCertificateSha256.Length == 0))
            throw new UpdateRejectedException("update_trust_not_configured");
        TrustedUrl(trust.MetadataUrl, true);
        foreach (var key in trust.MetadataKeys)
        {
            if (key.Key is not { Length: >= 1 and <= 64 } || key.Key.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
                throw new UpdateRejectedException("key_id_invalid");
            using var rsa = RSA.Create();
            // read must equal the decoded length so bytes trailing the key structure are refused,
            // and keys below 3072 bits fail; malformed base64 or key data throws the decoder's or
            // importer's own exception.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Value), out var read);
            if (read != Convert.FromBase64String(key.Value).Length || rsa.KeySize < 3072)
                throw new UpdateRejectedException("metadata_key_invalid");
        }
        if (trust.InstallerCertificateSha256.Any(value => !IsHash(value)))
            throw new UpdateRejectedException("publisher_pin_invalid");
    }

    /// <summary>
    /// True only for exactly 64 hex characters, the hex length of a SHA-256 digest; either letter
    /// case passes.
    /// </summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    public static VerifiedRelease Verify(byte[] envelopeBytes, UpdateTrust trust, DateTimeOffset now, bool historical = false)
    {
        // Trust is validated on every call, so a bad configuration rejects each envelope before it
        // is parsed.
        ValidateTrust(trust);
        var envelope = Read<UpdateEnvelope>(envelopeBytes);
        // The envelope's key id selects the public key, and ids absent from MetadataKeys are
        // rejected.
        if (envelope.Schema != 1 || envelope.KeyId is null || !trust.MetadataKeys.TryGetValue(envelope.KeyId, out var publicKey))
            throw new UpdateRejectedException("unknown_metadata_signer");
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // The signature covers the decoded payload bytes, and the release is parsed only from
        // bytes that verified.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new UpdateRejectedException("metadata_signature_invalid");
        var release = Read<UpdateRelease>(payload);
        if (release.Schema != 1 || release.Product != "MEP RalviNo" || release.Channel != trust.Channel ||
            release.Bytes is <= 0 or > MaximumInstallerBytes || !IsHash(release.Sha256) ||
            release.NotesEn is null || release.NotesAr is null ||
            release.NotesEn.Length > 4000 || release.NotesAr.Length > 4000)
            throw new UpdateRejectedException("release_invalid");
        TechnicalVersion(release.Version);
        TrustedUrl(release.Url, false);
        // The window must be positive and at most seven days. Unless historical, issue time may
        // run ahead of now by up to five minutes and expiry must come after now. With now at
        // 10:00, an issue time of 10:04 passes and 10:06 fails. Historical skips only the
        // comparisons against now.
        if (release.IssuedAt >= release.ExpiresAt || release.ExpiresAt - release.IssuedAt > TimeSpan.FromDays(7) ||
            (!historical && (release.IssuedAt > now.AddMinutes(5) || release.ExpiresAt <= now)))
            throw new UpdateRejectedException("metadata_expired_or_future");
        // The envelope is copied, so later changes to the caller's array do not alter the returned
        // record.
        return new VerifiedRelease(release, envelopeBytes.ToArray());
    }

    public static void RequireNewer(VerifiedRelease release, Version installed, Version? highest = null)
    {
        var offered = TechnicalVersion(release.Release.Version);
        if (offered <= installed || (highest is not null && offered < highest))
            throw new UpdateRejectedException("downgrade_or_replay_rejected");
    }
}
