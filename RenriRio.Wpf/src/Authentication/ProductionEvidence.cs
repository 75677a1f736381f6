/*
 * Guards the desktop client's authentication responses and local files. ProductionEvidencePath
 * accepts a new .json receipt path only when it lies outside the sandbox, production and shared
 * runtime folders. SandboxResponse turns an HTTP response into a JsonDocument that has passed
 * size, depth and duplicate-name checks, and maps rejected responses to AuthenticationUiException
 * codes. SandboxDesktopConfiguration fixes the sandbox endpoints and builds its on-disk paths and
 * stores. SandboxLegalMaterial checks that legal version strings are well formed and that document
 * links point at the approved gateway origin.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace RenriRio.Wpf.Authentication;

internal static class ProductionEvidencePath
{
    /// <summary>
    /// Returns true only for a fully qualified .json path that does not exist yet and lies outside
    /// all three approved runtime roots, so a receipt can neither overwrite a file nor land inside
    /// those data folders.
    /// </summary>
    public static bool IsSafeNewReceipt(string path)
    {
        try
        {
            if (!Path.IsPathFullyQualified(path) ||
                Path.GetExtension(path) != ".json" ||
                File.Exists(path))
            {
                return false;
            }
            // GetFullPath resolves segments such as "..", so a path that climbs back into a root
            // is still caught by the prefix test below.
            var full = Path.GetFullPath(path);
            var approved = new[]
            {
                SandboxDesktopConfiguration.RuntimeRoot,
                ProductionDesktopConfiguration.RuntimeRoot,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sample Vendor", "MEP RalviNo"),
            };
            // The separator is appended so a sibling such as "MEP RalviNo Sandbox2" is not
            // taken as inside "MEP RalviNo Sandbox"; the root itself is matched by the Equals
            // test.
            return !approved.Any(
                root =>
                    full.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(
                        root.TrimEnd(Path.DirectorySeparatorChar) +
                            Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                NotSupportedException or
                PathTooLongException)
        {
            // Paths that the path APIs reject count as unsafe instead of letting the exception
            // escape.
            return false;
        }
    }
}

public sealed record SandboxRecoveryChallenge(
    string RecoveryId,
    DateTimeOffset ExpiresAt);

public sealed record SandboxRecoveryDevice(
    string DeviceId,
    DateTimeOffset ActivatedAt)
{
    /// <summary>
    /// Shows only the last six characters of the id; an id shorter than six characters makes the
    /// range throw ArgumentOutOfRangeException.
    /// </summary>
    public override string ToString() =>
        $"Device …{DeviceId[^6..]} — {ActivatedAt:d}";
}

internal static class SandboxResponse
{
    /// <summary>
    /// These are the error codes the server may pass through to the UI. The match is ordinal, so
    /// case must be exact, and any other code collapses to service_unavailable.
    /// </summary>
    private static readonly HashSet<string> Codes = new(StringComparer.Ordinal)
    {
        "profile_required",
        "email_not_verified",
        "session_invalid",
        "session_revoked",
        "device_limit_reached",
        "device_not_authorized",
        "legal_versions_changed",
        "recovery_code_invalid",
        "recent_password_required",
        "recovery_unavailable",
        "rate_limited",
        "human_verification_failed",
        "human_verification_unavailable",
        "operation_closed",
        "service_unavailable",
        "owner_step_up_required",
        "owner_recovery_required",
        "owner_device_approval_required",
    };

    /// <summary>
    /// The caller owns the returned document and must dispose it. Cancellation from token or from
    /// the internal deadline surfaces as OperationCanceledException and is not mapped to a UI code.
    /// </summary>
    public static async Task<JsonDocument> ReadAsync(
        HttpResponseMessage response,
        CancellationToken token)
    {
        var status = (int)response.StatusCode;
        // Redirects are never followed into a body and are treated as an unavailable service.
        if (status is >= 300 and < 400)
        {
            throw new AuthenticationUiException(
                "service_unavailable",
                retryable: false);
        }
        // A 404 is decided before the body is read, so its content is ignored.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new AuthenticationUiException(
                "customer_services_closed",
                retryable: false);
        }
        using var deadline =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 20-second limit covers both opening and reading the stream, in addition to any
        // cancellation of token.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        await using var stream = await response.Content
            .ReadAsStreamAsync(deadline.Token)
            .ConfigureAwait(false);
        using var bounded = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token)
            .ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so a body of exactly 32,768 bytes passes and one more
            // byte throws. For example, eight full 4096-byte chunks reach 32,768, and any ninth
            // read fails.
            if (checked(bounded.Length + read) > 32_768)
            {
                throw new AuthenticationUiException(
                    "service_unavailable",
                    retryable: false);
            }
            bounded.Write(buffer, 0, read);
        }

        JsonDocument document;
        try
        {
            // MaxDepth 12 turns deeper nesting into a JsonException, which becomes
            // service_unavailable like any other malformed JSON.
            document = JsonDocument.Parse(
                bounded.ToArray(),
                new JsonDocumentOptions { MaxDepth = 12 });
        }
        catch (JsonException)
        {
            throw new AuthenticationUiException(
                "service_unavailable",
                retryable: false);
        }
        try
        {
            // Error bodies are checked for duplicates too, before their error code is read.
            RejectDuplicates(document.RootElement);
            if (!response.IsSuccessStatusCode)
            {
                // The code is taken only when error is a JSON string; a number, null or missing
                // property leaves it null.
                var error = document.RootElement.TryGetProperty(
                        propertyName: "error",
                        out var e) &&
                    e.ValueKind == JsonValueKind.String
                        ? e.GetString()
                        : null;
                throw new AuthenticationUiException(
                    error is not null && Codes.Contains(error)
                        ? error
                        : "service_unavailable",
                    retryable: false);
            }
            return document;
        }
        catch
        {
            // Any exception after parsing releases the document before it is rethrown unchanged.
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Walks the whole tree depth-first. Parse accepts repeated names, so without this a body such
    /// as {"a":1,"a":2} would pass.
    /// </summary>
    internal static void RejectDuplicates(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new AuthenticationUiException(
                        "service_unavailable",
                        retryable: false);
                }
                RejectDuplicates(property.Value);
            }
        }
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in value.EnumerateArray())
            {
                RejectDuplicates(child);
            }
        }
    }

    public static string Opaque(JsonElement value, string name)
    {
        // A missing name throws KeyNotFoundException and a non-string value throws from GetString;
        // neither is mapped.
        var text = value.GetProperty(name).GetString();
        if (!Base64Url.IsDigest(text))
        {
            throw new AuthenticationUiException(
                "service_unavailable",
                retryable: false);
        }
        // The null-forgiving operator relies on IsDigest having accepted text.
        return text!;
    }
}

public static class SandboxDesktopConfiguration
{
    public const string EnvironmentId =
        "mepx-auth0-billing-sandbox-v1";
    public const string Issuer =
        "https://YOUR_AUTH0_TENANT.us.auth0.com/";
    public const string ClientId =
        "YOUR_AUTH0_CLIENT_ID";
    public const string ApiOrigin =
        "https://sandbox-billing.renririo.example/";
    public const string CallbackUrl =
        "http://127.0.0.1:49173/callback/";
    public const string LogoutUrl =
        "http://127.0.0.1:49173/logout/";

    /// <summary>
    /// A new Uri is built from ApiOrigin on every access.
    /// </summary>
    public static Uri GatewayOrigin => new(ApiOrigin);

    /// <summary>
    /// ProductionEvidencePath also treats this folder as off-limits for receipts.
    /// </summary>
    public static string RuntimeRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Sample Vendor",
        "MEP RalviNo Sandbox");

    public static string CredentialPath => Path.Combine(
        RuntimeRoot,
        "Authentication",
        "refresh-session.v1.bin");

    public static string DeviceMetadataPath => Path.Combine(
        RuntimeRoot,
        "DeviceAuthorization",
        "device-identity.v1.bin");

    public static LazyWindowsDeviceIdentity CreateDeviceIdentity() =>
        new(
            DeviceMetadataPath,
            true,
            true,
            EnvironmentId,
            false,
            true);

    public static DpapiRefreshCredentialStore CreateCredentialStore() =>
        new(CredentialPath, EnvironmentId);

    public static bool IsInternalBuild => false;
}

public sealed record SandboxLegalMaterial(
    string TermsVersion,
    string PrivacyVersion,
    Uri TermsUri,
    Uri PrivacyUri)
{
    /// <summary>
    /// Defaults to the sandbox gateway; init lets a caller supply another origin for the URI check.
    /// </summary>
    internal Uri ApprovedOrigin { get; init; } =
        SandboxDesktopConfiguration.GatewayOrigin;

    public bool IsApprovedConfiguration =>
        ValidVersion(TermsVersion) &&
        ValidVersion(PrivacyVersion) &&
        ValidUri(TermsUri) &&
        ValidUri(PrivacyUri);

    /// <summary>
    /// "3.1" passes, while "3.1-Draft" fails the case-insensitive draft test; an empty or
    /// 129-character value fails the length range.
    /// </summary>
    private static bool ValidVersion(string value) =>
        value.Length is > 0 and <= 128 &&
        !value.Any(char.IsControl) &&
        !value.Contains("draft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comparing GetLeftPart(Authority) covers scheme, host and any non-default port, so a link on
    /// another host or port fails. Credentials and fragments are rejected, while path and query are
    /// unrestricted.
    /// </summary>
    private bool ValidUri(Uri value) =>
        value.IsAbsoluteUri &&
        value.Scheme == Uri.UriSchemeHttps &&
        value.GetLeftPart(UriPartial.Authority) ==
            ApprovedOrigin.GetLeftPart(UriPartial.Authority) &&
        string.IsNullOrEmpty(value.UserInfo) &&
        string.IsNullOrEmpty(value.Fragment);
}
