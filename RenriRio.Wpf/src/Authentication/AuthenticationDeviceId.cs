using System.Security.Cryptography;

namespace RenriRio.Wpf.Authentication;

// A durable per-installation handle, separate from Auth0 identity. It proves nothing by itself and
// is deliberately never derived from a user, email, hostname, or local username.
public static class AuthenticationDeviceId
{
    public static string Create()
    {
        // 32 random bytes encode to 44 Base64 characters ending in one '=' pad. Trimming the pad
        // and swapping '+' and '/' leaves 43 URL-safe characters, which is exactly the form
        // IsValid accepts.
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    /// <summary>
    /// Accepts only the 43-character unpadded URL-safe form that Create produces. Null, padded or
    /// standard-Base64 text fails.
    /// </summary>
    public static bool IsValid(string? value) =>
        value is { Length: 43 } && value.All(static character =>
            character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
}
