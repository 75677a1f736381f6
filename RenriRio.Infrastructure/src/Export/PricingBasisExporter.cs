/*
 * Loads country pack data from a JSON root and turns a country and language request into one
 * selection. Parse reads the "files" and "country_profiles" objects into two case-insensitive
 * dictionaries held by a catalogue. Resolve then normalises the country to a code, picks "ar" or
 * "en", and combines that code's profile into a CountryPackSelection with a generated workbook
 * file name.
 */
using System.Text.Json;

namespace RenriRio.Infrastructure.Export;

public sealed record PricingBasisResult(
    string CountryCode, string Language, string DefaultCurrency, string SheetName, string TemplateResource);

/// <summary>
/// Values for one resolved code and language, with the name and tax treatment already chosen in
/// that language.
/// </summary>
internal sealed record CountryPackSelection(
    string CountryCode, string Language, string ResourceFileName, string DisplayName,
    string DefaultCurrency, string FuelUnit, string DefaultTaxTreatment, string TaxReference,
    string CustomsPolicy, string EscalationDefault);

internal sealed record CountryProfileData(
    string NameEn, string NameAr, string DefaultCurrency, string FuelUnit,
    string DefaultTaxTreatment, string DefaultTaxTreatmentAr, string TaxReference,
    string CustomsPolicy, string EscalationDefault);

internal sealed class CountryPackCatalogue
{
    /// <summary>
    /// Matched case-insensitively after Resolve trims and uppercases the input, and used only when
    /// the key is not itself a files entry.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [""] = "INT", ["NOT_SPECIFIED"] = "INT", ["EGYPT"] = "EG", ["SAUDI ARABIA"] = "SA",
        ["UNITED ARAB EMIRATES"] = "AE", ["UAE"] = "AE", ["KUWAIT"] = "KW", ["UNITED STATES"] = "US",
        ["USA"] = "US", ["QATAR"] = "QA", ["BAHRAIN"] = "BH", ["OMAN"] = "OM", ["INTERNATIONAL"] = "INT",
    };

    private readonly Dictionary<string, Dictionary<string, string>> files;
    private readonly Dictionary<string, CountryProfileData> profiles;

    public CountryPackCatalogue(Dictionary<string, Dictionary<string, string>> files, Dictionary<string, CountryProfileData> profiles)
    {
        this.files = files;
        this.profiles = profiles;
    }

    public CountryPackSelection Resolve(string? country, string? language)
    {
        var key = (country ?? "").Trim().ToUpperInvariant();
        // Keys that are neither a files entry nor an alias fall back to "INT"; " uae " becomes
        // "UAE", which maps to "AE" unless "UAE" is itself a files key.
        var code = files.ContainsKey(key) ? key : Aliases.GetValueOrDefault(key, "INT");
        // Any value starting with "ar", such as "ar-EG", selects Arabic; null or anything else
        // selects English.
        var lang = (language ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase) ? "ar" : "en";
        // Throws KeyNotFoundException when the resolved code has no profile, including the "INT"
        // fallback.
        var profile = profiles[code];
        files[code][lang].Replace('/', '.');
        // For "AE" and "ar" the file name is "Tender_Pricing_Basis_AE_AR.xlsx".
        return new CountryPackSelection(
            code, lang, $"Tender_Pricing_Basis_{code}_{lang.ToUpperInvariant()}.xlsx",
            lang == "ar" ? profile.NameAr : profile.NameEn, profile.DefaultCurrency,
            profile.FuelUnit, lang == "ar" ? profile.DefaultTaxTreatmentAr : profile.DefaultTaxTreatment,
            profile.TaxReference, profile.CustomsPolicy, profile.EscalationDefault);
    }

    public static CountryPackCatalogue Parse(JsonElement root)
    {
        var files = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in root.GetProperty("files").EnumerateObject())
        {
            // Maps language keys to strings, with JSON null becoming ""; ToDictionary throws if
            // two keys differ only by case.
            files[c.Name] = c.Value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "", StringComparer.OrdinalIgnoreCase);
        }
        var profiles = new Dictionary<string, CountryProfileData>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in root.GetProperty("country_profiles").EnumerateObject())
        {
            var e = c.Value;
            // GetProperty throws when a field is missing; JSON nulls fall back to the country key
            // for names, "USD" for currency and "" for the rest.
            profiles[c.Name] = new CountryProfileData(
                e.GetProperty("name_en").GetString() ?? c.Name, e.GetProperty("name_ar").GetString() ?? c.Name,
                e.GetProperty("default_currency").GetString() ?? "USD", e.GetProperty("fuel_unit").GetString() ?? "",
                e.GetProperty("default_tax_treatment").GetString() ?? "", e.GetProperty("default_tax_treatment_ar").GetString() ?? "",
                e.GetProperty("tax_reference").GetString() ?? "", e.GetProperty("customs_import_policy").GetString() ?? "",
                e.GetProperty("escalation_default").GetString() ?? "");
        }
        return new(files, profiles);
    }
}
