/*
 * Loads market packs once from an embedded JSON resource, then maps free-text country input, or a
 * currency when no country is given, to a market ISO code.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json;
namespace RenriRio.Core.Procurement;
public sealed record MarketPack(string Iso,string Name,string ArabicName,string Currency,string[] Aliases);
public static class ProcurementMarkets {
 public static IReadOnlyList<MarketPack> All { get; } = Load();
 private static MarketPack[] Load(){
  // A missing resource throws here during the static initialization of All, so callers see a
  // TypeInitializationException.
  using var s = typeof(ProcurementMarkets).Assembly.GetManifestResourceStream("RenriRio.Core.Procurement.markets.v1.json") ?? throw new System.IO.InvalidDataException("Procurement market pack missing.");
  return JsonSerializer.Deserialize<MarketPack[]>(s) ?? Array.Empty<MarketPack>();
 }
 /// <summary>
 /// ISO, name and aliases match ignoring case, the Arabic name only exactly; input is not trimmed
 /// before matching, and unmatched input comes back trimmed and upper-cased, so " xx " gives "XX".
 /// </summary>
 public static string Normalize(string value)=>All.FirstOrDefault(m=>m.Iso.Equals(value,StringComparison.OrdinalIgnoreCase)||m.Name.Equals(value,StringComparison.OrdinalIgnoreCase)||m.ArabicName==value||m.Aliases.Contains(value??"",StringComparer.OrdinalIgnoreCase))?.Iso??(value??"").Trim().ToUpperInvariant();
 /// <summary>
 /// With a blank country, USD gives "", and other currencies give the first market using them, or
 /// "" if none.
 /// </summary>
 public static string Suggest(string country,string currency)=>string.IsNullOrWhiteSpace(country)?(currency.ToUpperInvariant()=="USD"?"":All.FirstOrDefault(m=>m.Currency==currency.ToUpperInvariant())?.Iso??""):Normalize(country);
}
