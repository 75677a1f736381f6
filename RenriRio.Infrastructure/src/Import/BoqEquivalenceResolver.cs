/*
 * Links incoming bill-of-quantities items to earlier non-manual items that have source
 * occurrences, then asks the semantic analyzer whether each pair is equivalent. Earlier items are
 * grouped once by technical bucket. Each incoming item's candidates come from its own bucket,
 * filtered by canonical key, match key or a near-identical core description. Only the first
 * candidate is asked about. Unasked pairs are batched under size limits, and accepted verdicts are
 * cached by key pair for the life of the instance.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using System.Text.Json;

namespace RenriRio.Infrastructure.Import;
public sealed class BoqEquivalenceResolver
{
    /// <summary>
    /// Keys join the two canonical keys with a NUL character, so a pair answered on one call is
    /// skipped on later calls to the same instance.
    /// </summary>
    private IBoqSemanticAnalyzer? analyzer; private readonly Dictionary<string,BoqEquivalenceResult> cache;
    public BoqEquivalenceResolver(IBoqSemanticAnalyzer? analyzer=null){this.analyzer=analyzer; cache=new();}
    /// <summary>
    /// Requests counts incoming items that had at least one candidate, Sent counts batches
    /// dispatched, and ValidatedResponses counts cached equivalent verdicts.
    /// </summary>
    public int Requests{get;private set;} public int Sent{get;private set;} public int ValidatedResponses{get;private set;}
    public async Task ResolveAsync(IReadOnlyList<BoqItem> incoming, IEnumerable<BoqItem> previous, CancellationToken token)
    {
        if(analyzer is null)return;
        var identities=new Dictionary<BoqItem,EngineeringItemIdentity>();
        // Each item is described once per call, even though it is used both for bucketing and for
        // repeated comparisons.
        EngineeringItemIdentity Identity(BoqItem x)=>identities.TryGetValue(x,out var known)?known:identities[x]=EngineeringItemUnderstanding.Describe(x);
        var prior=previous.Where(x=>!x.IsManual && x.SourceOccurrences.Count>0)
            .GroupBy(x=>TechnicalBucket(x,Identity(x))).ToDictionary(x=>x.Key,x=>x.ToList());
        foreach(var item in incoming)
        {
            var identity=Identity(item);
            var matches=prior.TryGetValue(TechnicalBucket(item,identity),out var list)?list.Where(x=>x.CanonicalKey==item.CanonicalKey || Identity(x).MatchKey==identity.MatchKey || SafeTechnicalPair(item,x) && Similar(identity.CoreDescription,Identity(x).CoreDescription)).ToList():new();
            if(matches.Count==0)continue;
            Requests++; var rows=new List<(BoqItem,BoqItem,BoqEquivalenceInput,string)>{(item,matches[0],new(item.Id.ToString("N"),item.Description,identity.Unit,item.GeneralDescription,matches[0].Description,matches[0].GeneralDescription),$"{item.CanonicalKey}\0{matches[0].CanonicalKey}")};
            foreach(var batch in Batches(rows.Where(x=>!cache.ContainsKey(x.Item4))))
            {
                Sent++;
                // An analyzer that does not serve equivalence leaves the pairs unresolved.
                IReadOnlyList<BoqEquivalenceResult> results;
                // The return ends the whole call, so later incoming items are not asked about
                // either.
                try{results=await analyzer.CompareAsync(batch.Select(x=>x.Item3).ToArray(),token).ConfigureAwait(false);}catch(NotSupportedException){return;}
                foreach(var result in results)
                {
                    // Results are matched to rows by SourceId, which is the incoming item's Id in
                    // "N" format. Unknown ids are ignored, and a row with no result stays
                    // uncached, so it is asked again later.
                    var index=Array.FindIndex(batch,x=>x.Item3.SourceId==result.SourceId); if(index<0)continue;
                    var row=batch[index]; var verdict=result.Decision?.Trim().ToLowerInvariant();
                    // A negative answer is cached unless its verdict is "not_required".
                    // Such pairs are asked again on a later run.
                    if(verdict!="equivalent"){if(verdict!="not_required")cache[row.Item4]=result;continue;}
                    // Positive answers need confidence of at least 0.98. Otherwise nothing is cached.
                    if(result.Confidence<.98)continue;
                    cache[row.Item4]=result; ValidatedResponses++;
                }
            }
        }
    }
    private static IEnumerable<(BoqItem,BoqItem,BoqEquivalenceInput,string)[]> Batches(IEnumerable<(BoqItem,BoqItem,BoqEquivalenceInput,string)> rows)
    {
        // The running total starts at 100 as an allowance for the request envelope, and each row
        // adds its serialized size plus 2.
        var batch=new List<(BoqItem,BoqItem,BoqEquivalenceInput,string)>();int bytes=100;
        foreach(var row in rows)
        {
            int size=System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(row.Item3))+2;
            // An oversized row is flagged for review instead of being sent, and it stays uncached.
            if(size>28000)row.Item1.UnderstandingReviewReason="Comparison evidence exceeds safe request limit; engineer review required.";
            else
            {
                // A batch is flushed at 10 rows or when it would pass 28000 bytes. For example, a
                // batch at 27000 bytes plus a 1500-byte row gives 28500, so the batch is flushed
                // and the next one starts at 1600.
                if(batch.Count>0 && (batch.Count==10 || bytes+size>28000)){yield return batch.ToArray();batch.Clear();bytes=100;}
                batch.Add(row);bytes+=size;
            }
        }
        if(batch.Count>0)yield return batch.ToArray();
    }
    public static bool SafeTechnicalPair(BoqItem a,BoqItem b)
    {
        var left=EngineeringItemUnderstanding.Describe(a);var right=EngineeringItemUnderstanding.Describe(b);
        return TechnicalBucket(a,left)==TechnicalBucket(b,right);
    }
    private static string TechnicalBucket(BoqItem item,EngineeringItemIdentity identity)
    {
        string Fields(EngineeringItemIdentity x)=>string.Join('|',x.Attributes.Where(v=>v.Name!="atom").Select(v=>v.Name+"="+v.Value).Order(StringComparer.Ordinal));
        string Numbers(string text)=>string.Join('|',EngineeringItemUnderstanding.Normalize(text).Split(' ').Where(x=>x.Any(char.IsDigit)).Order(StringComparer.Ordinal));
        // Items are compared only when discipline, unit, work stage, normalized system, scope key,
        // the sorted attributes other than "atom" and the sorted digit-bearing words all agree.
        return string.Join('\x1f',item.Discipline,identity.Unit,item.WorkStage,EngineeringItemUnderstanding.Normalize(item.System),identity.ScopeKey,Fields(identity),Numbers(identity.CoreDescription));
    }
    private static bool Similar(string a,string b)
    {
        var left=EngineeringItemUnderstanding.Normalize(a).Split(' ').ToHashSet(StringComparer.Ordinal);var right=EngineeringItemUnderstanding.Normalize(b).Split(' ').ToHashSet(StringComparer.Ordinal);
        // Both normalized word sets need more than one word and a shared-to-union ratio of at
        // least 0.5. For example, "steel pipe fittings" against "steel pipe fitting" shares 2 of 4
        // words, which gives 0.5.
        if(left.Count<=1 || right.Count<=1 || left.Intersect(right).Count()/(double)left.Union(right).Count()<.5)return false;
        // Every left-over word must have a spelling variant among the other side's left-over
        // words.
        var l=left.Except(right).ToArray();var r=right.Except(left).ToArray();return l.Length==r.Length && l.All(x=>r.Any(y=>SurfaceVariant(x,y)));
    }
    private static bool SurfaceVariant(string a,string b)
    {
        // Words containing digits must match exactly, so sizes and ratings never count as
        // variants.
        if(a.Any(char.IsDigit)||b.Any(char.IsDigit))return false;
        if((a.EndsWith("ies",StringComparison.Ordinal)&&a[..^3]+"y"==b)||(b.EndsWith("ies",StringComparison.Ordinal)&&b[..^3]+"y"==a))return true;
        if(a.TrimEnd('s')==b.TrimEnd('s'))return true;
        if(Math.Min(a.Length,b.Length)>=3 && (a.StartsWith(b,StringComparison.Ordinal)||b.StartsWith(a,StringComparison.Ordinal)))return true;
        if(Math.Abs(a.Length-b.Length)>1)return false;int i=0,j=0,edits=0;
        // Allows at most one insertion, deletion or substitution. For example, "colour" against
        // "color" mismatches at 'u', skips it and ends with one edit.
        while(i<a.Length && j<b.Length){if(a[i]==b[j]){i++;j++;continue;}if(++edits>1)return false;if(a.Length>=b.Length)i++;if(b.Length>=a.Length)j++;}
        return edits+(a.Length-i)+(b.Length-j)<=1;
    }
}
