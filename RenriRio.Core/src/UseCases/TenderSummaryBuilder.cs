/*
 * Accumulates each added file's identity and qualifying description text, and counts visible
 * sheets. Build then fingerprints the sorted identities.
 */
using RenriRio.Core.Domain;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

public sealed class TenderSummaryBuilder
{
 private readonly List<string>identities=[],text=[];
 private int sheets;
 public void Add(PackageFileCandidate file,WorkbookProbeResult probe)
 {
  // Path, length and UTC timestamp form the identity. Build sorts these, so the order of Add calls
  // does not change the fingerprint.
  identities.Add($"{file.FullPath.ToUpperInvariant()}|{file.Length}|{file.LastWriteTimeUtc:O}");foreach(var s in probe.Sheets.Where(x=>x.IsVisible)){sheets++;foreach(var raw in s.TenderDescriptionEvidence){var v=raw.Trim();
  if(text.Count>=24)break;
  // Keeps at most 24 distinct lines of 12 to 220 characters, made only of letters and basic
  // punctuation with no digits.
  if(v.Length is<12 or>220 || v.Any(char.IsDigit)||v.Contains('=')||v.Contains('@')||v.Contains('\\')||v.Contains("://")||!Regex.IsMatch(v,@"^[\p{L}\p{M}\s.,;:/()&'\-]+$")||text.Contains(v,StringComparer.OrdinalIgnoreCase))continue;text.Add(v);}}
 }
 public TenderSourceSummary Build()=>
 new(EngineeringItemUnderstanding.Hash(string.Join('\n',identities.Order(StringComparer.Ordinal))),identities.Count,sheets,string.Join('\n',text));
}
