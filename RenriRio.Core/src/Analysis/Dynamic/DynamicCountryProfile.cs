using System.Text.Json.Serialization;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Country/market configuration.
/// </summary>
public sealed record DynamicCountryProfile(
    string Iso,
    string Version,
    BilingualText Name,
    string Market,
    string DefaultCurrency,
    string UnitConvention,
    string ProductivityProfile,
    Dictionary<string, string> Practices,
    Dictionary<string, decimal> Climate,
    Dictionary<string, string> Authorities,
    List<string> CodeFamilies,
    decimal? VatRate = null);
