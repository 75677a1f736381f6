/*
 * Resolves a country code to its currency from the runtime's culture data and formats rates for
 * display.
 */
using System.Globalization;
namespace RenriRio.Infrastructure.Tools;
public sealed record ToolCurrency(string Code,string Name,string Countries,int? MinorDigits){public string DisplayName=>Code+" · "+Name;public override string ToString()=>$"{Code} · {Name} · {Countries}";}
public static class ToolCurrencyContext
{
 /// Determinstic country currency only; ambiguous/unknown sources leave the configured default unchanged.
 public static string Resolve(string? country,string configuredCurrency)=>!string.IsNullOrWhiteSpace(country)&&Regions.TryGetValue(country.Trim(),out var c)&&c.Length==1?c[0]:configuredCurrency;
 /// <summary>
 /// Rates of 1 or more keep 2–4 decimals, so 1.5 becomes "1.50". Smaller rates get five decimals,
 /// so 0.12345678 becomes "0.12346".
 /// </summary>
 public static string Display(decimal rate)=>rate.ToString(rate>=1?"0.00##":"0.00000",CultureInfo.InvariantCulture);
 /// <summary>
 /// Cultures whose RegionInfo throws are skipped. Regions shared by several cultures keep distinct
 /// currency codes.
 /// </summary>
 static readonly IReadOnlyDictionary<string,string[]> Regions=CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c=>{try{return new RegionInfo(c.Name);}catch(ArgumentException){return null;}}).OfType<RegionInfo>().GroupBy(r=>r.TwoLetterISORegionName,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.Select(r=>r.ISOCurrencySymbol).Distinct().ToArray(),StringComparer.OrdinalIgnoreCase);
}
