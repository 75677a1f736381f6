using System;using System.Collections.Generic;using System.Linq;using System.Runtime.InteropServices;using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class GenericBoqReuse
{
 public static GenericReuseReport Align(IReadOnlyList<BoqItem> incoming,IEnumerable<BoqItem> previous)
 {
  // Only previous rows with source proof and a non-empty canonical key can donate an identity.
  var old=previous.Where(x=>x.SourceOccurrences.Count>0 && x.CanonicalKey.Length>0).ToArray();
  var byMain=old.GroupBy(x=>EngineeringItemUnderstanding.Describe(x).MatchKey).ToDictionary(g=>g.Key,g=>g.ToList(),StringComparer.Ordinal);
  // A retained/manual identity may carry edited descriptive fields. The main discipline/stage/install/package
  // surfaces are retained source proof, never commercial engineer overrides.
  var byLineage=old.GroupBy(x=>x.CanonicalKey,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Select(x=>EngineeringItemUnderstanding.Describe(x).MatchKey).ToHashSet(StringComparer.Ordinal),StringComparer.Ordinal);
  var unitByNarrative=old.GroupBy(x=>Core(x,EngineeringItemUnderstanding.Describe(x))).ToDictionary(g=>g.Key,g=>g.Select(x=>EngineeringItemUnderstanding.UnitKey(x.Unit)).ToHashSet(StringComparer.Ordinal),StringComparer.Ordinal);
  int reused=0,sources=0,created=0,review=0;
  foreach(var item in incoming)
  {
   var id=EngineeringItemUnderstanding.Describe(item);item.EngineeringUnderstanding=id;
   // Skipped rows still receive their understanding, but manual, overridden or rate-entered rows
   // keep their own identity.
   if(item.SourceOccurrences.Count==0 || item.IsManual || item.HasEngineeringOverrides || item.HasEnteredRate)continue;
   // The project engineer owns rates: a reimported equivalent source row keeps its captured trade-rate
   // proposal but never inherits a different line's applied/manual rate after a same-engine reopen.
   var narrative=Core(item,id);
   // If the same narrative was already seen with another unit, the row is flagged and left out of
   // all lookups.
   if(unitByNarrative.TryGetValue(narrative,out var knownUnits) && !knownUnits.Contains(id.Unit)){item.UnderstandingReviewReason="Equivalent source description has conflicting units; engineer review required.";review++;continue;}
   // A new narrative registers its unit, so later rows in this same batch are checked against the
   // first one seen.
   knownUnits??=unitByNarrative[narrative]=new HashSet<string>{id.Unit};
   if(byMain.TryGetValue(id.MatchKey,out var reusableRows))
   {
    // The file name compares case-insensitively, while the sheet compares ordinally.
    var exactSources=reusableRows.Where(o=>o.SourceOccurrences.Any(old=>item.SourceOccurrences.Any(s=>old.SourceFile.Equals(s.SourceFile,StringComparison.OrdinalIgnoreCase)&&old.SourceSheet==s.SourceSheet&&old.SourceRow==s.SourceRow))).ToArray();
    // An exact source match wins. Otherwise a key with a single owner is reused, and several
    // owners without one exact match go to review.
    var old0=exactSources.Length==1?exactSources[0]:reusableRows.Count==1?reusableRows[0]:null;
    if(old0 is null){item.UnderstandingReviewReason="Equivalent item has multiple existing rate owners; engineer review required.";review++;continue;}
    item.CanonicalKey=old0.CanonicalKey;item.TechnicalFingerprint=old0.TechnicalFingerprint;
    if(item.HasValidatedMepIdentity)item.MepCanonicalIdentity=old0.CanonicalKey;
    reused++;sources+=item.SourceOccurrences.Count;continue;
   }
   if(byLineage.TryGetValue(item.CanonicalKey,out var existingIntents) && !existingIntents.Contains(id.MatchKey))
   {
    // Two different normalized real-world lines cannot share a physical ownership key merely because
    // an older generation had to force-split them. Preserve earlier identities and let current evidence own this line.
    item.CanonicalKey=EngineeringItemUnderstanding.Hash(item.CanonicalKey+"|post-import|"+id.MatchKey);item.TechnicalFingerprint=item.CanonicalKey;
    if(item.HasValidatedMepIdentity)item.MepCanonicalIdentity=item.CanonicalKey;
   }
   // Recording the intent lets later rows in the batch detect a conflict on this key.
   if(!byLineage.TryGetValue(item.CanonicalKey,out var lineageIntents))lineageIntents=byLineage[item.CanonicalKey]=new(StringComparer.Ordinal);lineageIntents.Add(id.MatchKey);
   // Replacing the bucket makes later equivalent rows in the batch reuse this row as their only
   // owner.
   byMain[id.MatchKey]=new List<BoqItem>(1){item};created++;
  }
  return new(reused,sources,created,review);
 }
 internal static string Core(BoqItem item,EngineeringItemIdentity identity)=>
   $"{item.Discipline}|{item.WorkStage}|{EngineeringItemUnderstanding.Normalize(identity.CoreDescription)}|{identity.TechnicalKey}|{identity.ScopeKey}";
}
public sealed record GenericReuseReport(int ExactReused,int SourcesAggregated,int NewUnique,int ReviewConflicts);
