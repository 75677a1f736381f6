/*
 * Turns raw sign-in and registration field values into checked strings, throwing
 * AuthenticationUiException with a short error code on any failure. Each method works on its own
 * input alone and shares no state. Countries builds a sorted list of two-letter region codes with
 * display names, and CountryChoice is the item shown for each.
 */
using System.Globalization;
using System.Net.Mail;
using System.Text;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.Authentication;

// Validates first-party request values before anything can reach the identity provider or API. We
// deliberately avoid a permissive client-side email heuristic; Auth0 remains the identity authority.
public static class AuthenticationInputValidator
{
    public static string NormalizeEmail(string? value)
    {
        var normalized = (value ?? "").Trim();
        if (normalized.Length is < 3 or > 254 || normalized.Any(char.IsControl)) { throw new AuthenticationUiException("invalid_email"); }
        try
        {
            var address = new MailAddress(normalized);
            // Comparing the parsed Address with the whole input rejects display-name forms such as
            // a name followed by an angle-bracketed address, and the dot rule rejects inputs with
            // no dot anywhere, such as a@b.
            if (!address.Address.Equals(normalized, StringComparison.OrdinalIgnoreCase) || !normalized.Contains('.'))
            { throw new AuthenticationUiException("invalid_email"); }
        }
        catch (FormatException) { throw new AuthenticationUiException("invalid_email"); }
        return normalized.ToLowerInvariant();
    }
    public static string RequiredName(string? value, string code, int maximumCodePoints)
    {
        var normalized = (value ?? "").Trim();
        // The limit counts runes, not UTF-16 chars, so a character outside the Basic Multilingual
        // Plane counts once; the error code comes from the caller.
        if (normalized.Length == 0 || normalized.Any(char.IsControl) || normalized.EnumerateRunes().Count() > maximumCodePoints)
        { throw new AuthenticationUiException(code); }
        return normalized;
    }
    public static string Password(string? value)
    {
        // A password is never trimmed, so leading or trailing spaces count toward the 15 to 128
        // code-point range; null becomes empty and fails it.
        value ??= "";
        var codePoints = value.EnumerateRunes().Count();
        if (codePoints is < 15 or > 128 || Encoding.UTF8.GetByteCount(value) > 512 || value.Any(char.IsControl))
        { throw new AuthenticationUiException("invalid_password"); }
        return value;
    }
    public static string Country(string? value)
    {
        // Lowercase input is rejected rather than uppercased, and the code is not checked against
        // the Countries list.
        if (value is not { Length: 2 } || value.Any(static c => c is < 'A' or > 'Z'))
        { throw new AuthenticationUiException("invalid_country"); }
        return value;
    }
    public static string VerificationCode(IEnumerable<string?> digits)
    {
        // Null entries join as empty and the split does not matter: three entries of two digits
        // pass just as six single digits do, while five digits in total fail.
        var value = string.Concat(digits);
        if (value.Length != 6 || value.Any(static c => c is < '0' or > '9'))
        { throw new AuthenticationUiException("invalid_code"); }
        return value;
    }

    // ISO 3166-1 two-letter subtags supplied by the installed Windows globalization data. We keep a
    // regional access gate, but never invent country names and never expose no-region culture IDs.
    public static IReadOnlyList<CountryChoice> Countries(AppLanguage language)
    {
        // The display culture sets only the sort order and the right-to-left flag, which is the
        // same for every returned choice.
        var culture = language == AppLanguage.Arabic ? CultureInfo.GetCultureInfo("ar-EG") : CultureInfo.GetCultureInfo("en-US");
        // Several cultures share a region, so grouping keeps one entry per code, and the filter
        // drops any code that is not two ASCII capitals.
        return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(static item => new RegionInfo(item.Name))
            .GroupBy(static region => region.TwoLetterISORegionName, StringComparer.Ordinal)
            .Select(static group => group.First())
            .Where(static region => region.TwoLetterISORegionName.Length == 2 && region.TwoLetterISORegionName.All(static c => c is >= 'A' and <= 'Z'))
            .Select(region => new CountryChoice(region.TwoLetterISORegionName,
                language == AppLanguage.Arabic ? new RegionInfo("ar-" + region.TwoLetterISORegionName).NativeName : region.EnglishName,
                culture.TextInfo.IsRightToLeft))
            .OrderBy(static choice => choice.DisplayName, StringComparer.Create(culture, ignoreCase: true))
            .ToArray();
    }
}

public sealed record CountryChoice(string Code, string DisplayName, bool IsRightToLeft)
{
    /// <summary>
    /// Returning the name lets list controls that fall back to ToString show it.
    /// </summary>
    public override string ToString() => DisplayName;
}
