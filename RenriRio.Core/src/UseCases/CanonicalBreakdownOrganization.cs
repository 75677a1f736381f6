/*
 * Builds a per-state tree of priced items, nested by discipline, package, system, family, variant
 * and description, and projects it back into display groups. Prepare rebuilds the tree only when
 * the version or a SHA-256 fingerprint of the items and tender context changes, and it stores the
 * tree under a per-state lock. ForRendering sends states that hold no tree through a shadow state
 * instead. Validate checks each build and each cache hit, and Bind walks one discipline's branch,
 * keeping only the selected items.
 */
using RenriRio.Core.Domain;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.Core.Diagnostics;
namespace RenriRio.Core.UseCases;

public static class BreakdownScopeText
{
    public static string Canonical(string source)
    {
        var text = EngineeringItemUnderstanding.CanonicalScope(source).Trim();
        // Words are runs of letters or digits, so punctuation between repeats is ignored. Matching
        // that overruns the 100 ms timeout throws.
        var words = System.Text.RegularExpressions.Regex.Matches(text,@"[\p{L}\p{N}]+",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
        // Text with fewer than eight words is never treated as repeated.
        if (words.Count < 8) return text;
        var values = words.Select(w=>w.Value.ToUpperInvariant()).ToArray(); var failure = new int[values.Length];
        for(int i=1;i<values.Length;i++){int k=failure[i-1];while(k>0 && values[i]!=values[k])k=failure[k-1];if(values[i]==values[k])k++;failure[i]=k;}
        var period = values.Length-failure[^1];
        // A prefix-function pass over the upper-cased words gives the shortest period, so case is
        // ignored. For A B C D A B C D, failure[^1] is 4 and the period 4 divides 8, so text up to
        // the fifth word is kept. A period under four words keeps the full text.
        return period >= 4 && period != values.Length && values.Length % period == 0 ? text[..words[period].Index].Trim() : text;
    }
}

/// <summary>Internal canonical commercial tree and the deterministic discipline-filtered display projection.</summary>
public static class CanonicalBreakdownOrganization
{
    private static readonly ConditionalWeakTable<ProjectState,object> Gates=new();
    /// <summary>
    /// Each caller state gets a shadow state, which receives the built tree so the caller's own
    /// state stays untouched.
    /// </summary>
    private static readonly ConditionalWeakTable<ProjectState,ProjectState> LegacyViews=new();
    public const string Version="canonical-tree-scope-2";
    public static CanonicalBreakdownTree ForRendering(ProjectState state,CancellationToken token=default)
    {
        if(state.BreakdownTree is not null)return Prepare(state,token);
        // Report views are value objects: reading item/context properties
        // must not inject a tree into the state. Display callers use this
        // compatibility-cache projection instead.
        var source=LegacyViews.GetValue(state,_=>new ProjectState());
        // Copying and building share the shadow's lock, so concurrent readers of one state do not
        // interleave them.
        lock(source){source.MechanicalItems=state.MechanicalItems;source.ElectricalItems=state.ElectricalItems;source.ConfirmedTenderContext=state.ConfirmedTenderContext;return Prepare(source,token);}
    }
    public static CanonicalBreakdownTree Prepare(ProjectState state,CancellationToken token=default,IReadOnlyList<BoqItem>? currentItems=null)
    {
        var items=currentItems??state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // The hash is taken outside the lock, and cancellation is checked again once the lock is
        // held.
        BreakdownScopeClassifier.Assign(items,true); var fingerprint=Fingerprint(state,items,token);
        lock(Gates.GetValue(state,_=>new object())){token.ThrowIfCancellationRequested();
        // A cached tree needs a matching version and fingerprint, and it is still revalidated
        // against the current items.
        if(state.BreakdownTree is {} cached && cached.Version==Version && cached.Fingerprint==fingerprint){Validate(cached,items);return cached;}
        using var timing=PipelineTiming.Measure("Hierarchy tree materialization");
        var roots=new List<CanonicalBreakdownNode>();
        foreach(var discipline in new[]{MepDiscipline.Mechanical,MepDiscipline.Electrical})
        {var groups=BreakdownHierarchy.Project(items,discipline,false);if(groups.Count==0)continue;
            // Labels come from the first group in each bucket. Each scope group yields one variant
            // with a single description child, whose leaves carry the item IDs.
            roots.Add(Node(BreakdownRowRole.Discipline,discipline.ToString(),discipline.ToString(),groups.GroupBy(f=>BreakdownPackagePresentation.Resolve(f.Items[0]).Key).Select(package=>Node(BreakdownRowRole.Package,package.Key,package.First().Package,
                package.GroupBy(f=>BreakdownHierarchy.Key(f.System)).Select(system=>Node(BreakdownRowRole.System,system.Key,system.First().System,
                system.GroupBy(f=>BreakdownHierarchy.Key(f.Title)).Select(family=>Node(BreakdownRowRole.Family,family.Key,family.First().Title,family.Select(scope=>new CanonicalBreakdownNode(BreakdownRowRole.Variant,scope.Key,scope.Variant,new[]{new CanonicalBreakdownNode(BreakdownRowRole.GeneralDescription,scope.Key,scope.Description,scope.Items.Select(item=>new CanonicalBreakdownNode(BreakdownRowRole.PricedItem,item.Id.ToString("N"),"",Array.Empty<CanonicalBreakdownNode>(),item.Id)).ToArray(),null,scope.Items.SelectMany(OriginalScopes).Where(s=>s.Length>0).Distinct(StringComparer.Ordinal).ToArray())},null,null,scope.Key,scope.Number)).ToArray())).ToArray())).ToArray())).ToArray()));}
        // Cancellation is checked before assignment, so a cancelled build leaves the previous tree
        // in place.
        var tree=new CanonicalBreakdownTree(Version,fingerprint,roots.ToArray(),items.Count); Validate(tree,items);token.ThrowIfCancellationRequested();state.BreakdownTree=tree;return tree;}
    }
    static string Fingerprint(ProjectState state,IReadOnlyList<BoqItem> items,CancellationToken token)
    {
        // The JSON is hashed as it is written, and the output itself is discarded into
        // Stream.Null.
        using var sha=SHA256.Create();using var stream=new CryptoStream(Stream.Null,sha,CryptoStreamMode.Write);
        using var json=new Utf8JsonWriter(stream); json.WriteStartArray(); json.WriteStringValue(Version);
        JsonSerializer.Serialize<object>(json,state.ConfirmedTenderContext);json.WriteStartArray();
        // Sorting by Id makes the hash independent of input order. Item fields not serialized here
        // never invalidate the cache.
        foreach(var item in items.OrderBy(item=>item.Id))
        {   token.ThrowIfCancellationRequested();
            JsonSerializer.Serialize(json,new object[]{item.Id,BreakdownHierarchy.EvidenceKey(item),item.BreakdownHierarchy,item.SizeOrCapacity,item.WorkingFamilyTitle,item.WorkingFamilyScope,item.WorkingDescription});
            if(json.BytesPending>=64*1024)json.Flush();
        }
        // Disposing the writer pushes its last bytes before FlushFinalBlock finalizes the digest
        // that sha.Hash reads.
        json.WriteEndArray();json.WriteEndArray();json.Dispose();stream.FlushFinalBlock();
        return Convert.ToHexString(sha.Hash!);
    }
    static CanonicalBreakdownNode Node(BreakdownRowRole role,string key,string label,CanonicalBreakdownNode[] children)=>new(role,key,label,children);
    /// <summary>
    /// Empty strings, including a null working scope, are filtered out by the caller.
    /// </summary>
    static IEnumerable<string> OriginalScopes(BoqItem item)=>new[]{item.GeneralDescription,item.WorkingFamilyScope??""}.Concat(item.SourceOccurrences.SelectMany(s=>s.OriginalHierarchy??[]));

    /// <summary>Validates that every item appears exactly once, under its own discipline.</summary>
    public static void Validate(CanonicalBreakdownTree tree,IReadOnlyList<BoqItem> items)
    { var ids=items.ToDictionary(i=>i.Id,i=>i.Discipline); var seen=new HashSet<Guid>();
      void Visit(CanonicalBreakdownNode node,MepDiscipline discipline)
      {if(node.Role==BreakdownRowRole.PricedItem)
        {if(node.ItemId is not {} id||!ids.TryGetValue(id,out var owner)||owner!=discipline||!seen.Add(id)||node.Children.Length>0)throw new InvalidDataException("Canonical tree item identity/discipline validation failed.");}
       else if(node.ItemId!=null)throw new InvalidDataException("Structural node cannot own a commercial ID.");
       foreach(var child in node.Children)Visit(child,discipline);}
      foreach(var root in tree.Roots){if(root.Role!=BreakdownRowRole.Discipline||!Enum.TryParse(root.Key,out MepDiscipline d)||d is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))throw new InvalidDataException("Invalid tree discipline.");Visit(root,d);}
      // The coverage check runs last. Duplicate IDs in items already throw earlier, in
      // ToDictionary.
      if(seen.Count!=items.Count||tree.ItemCount!=items.Count)throw new InvalidDataException("Canonical tree coverage mismatch.");
    }

    /// <summary>Binds the selected items of one discipline to the canonical tree for rendering.</summary>
    public static IReadOnlyList<TenderFamilyGroup> Bind(ProjectState state,MepDiscipline discipline,IEnumerable<BoqItem>? selected=null,bool assignDisplayFields=false)
    { var tree=ForRendering(state);
      return Bind(tree,selected??state.MechanicalItems.Concat(state.ElectricalItems),discipline,assignDisplayFields);
    }
    public static IReadOnlyList<TenderFamilyGroup> Bind(CanonicalBreakdownTree tree,IEnumerable<BoqItem> selected,MepDiscipline discipline,bool assignDisplayFields=false)
    { var byId=selected.Where(i=>i.Discipline==discipline).ToDictionary(i=>i.Id);var groups=new List<TenderFamilyGroup>();
      // The walk descends six fixed levels, so groups and items follow tree order, not selection
      // order.
      foreach(var root in tree.Roots.Where(r=>r.Key==discipline.ToString()))foreach(var packageNode in root.Children)foreach(var system in packageNode.Children)foreach(var family in system.Children)foreach(var variant in family.Children)foreach(var description in variant.Children)
      {var items=description.Children.Select(n=>n.ItemId is {} id? byId.GetValueOrDefault(id):null).OfType<BoqItem>().ToArray();
       // Empty descriptions yield no group. With assignDisplayFields, a variant numbered 4 gives
       // its items 4.1, 4.2 and so on.
       if(items.Length==0)continue; if(assignDisplayFields)for(int i=0;i<items.Length;i++){ items[i].TenderSequence=variant.Number+"."+(i+1);items[i].TenderFamilyGroupKey=variant.GroupKey;}
       groups.Add(new(system.Label,variant.GroupKey,variant.Number,family.Label,description.Label,items){Package=packageNode.Label,Variant=variant.Label,IsPlanned=true});
      }
      // A selected item of this discipline that the tree lacks makes the totals differ and throws.
      if(groups.Sum(g=>g.Items.Count)!=byId.Count)throw new InvalidDataException("Renderer selected IDs absent from canonical tree.");
      return groups;
    }
}
