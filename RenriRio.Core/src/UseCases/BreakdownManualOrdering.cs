/*
 * Keeps a saved manual ordering of breakdown families, and of the items inside their contexts, for
 * each discipline. Move rebuilds one discipline's saved families from the grouping shown to the
 * user, then relocates an item or a whole family. RemoveEmptyFamilies drops selected saved
 * families once none of them holds a live item. Both return the state before and after the change.
 * Apply lays the saved order over an automatically computed grouping: saved families claim their
 * items first, leftover items stay in their automatic groups, and the result is gathered by
 * package and renumbered.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;
public static class BreakdownManualOrdering
{
    public static BreakdownOrderChange RemoveEmptyFamilies(ProjectState project, MepDiscipline discipline, IReadOnlySet<string> selected)
    {
        var before=project.BreakdownPresentation??BreakdownPresentationState.Empty;
        var source=discipline==MepDiscipline.Mechanical?project.MechanicalItems:project.ElectricalItems;
        var visible=BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(project,discipline,source),project);
        foreach(var id in selected)
        {
            // Each selected id must name a saved family of this discipline; otherwise the whole
            // removal fails before anything changes.
            var family=before.Families.SingleOrDefault(f=>f.Id==id && f.Discipline==discipline)??throw new InvalidOperationException("The selected family is no longer available.");
            var live=visible.SingleOrDefault(f=>f.Key==id);
            var liveIds=source.Select(i=>i.Id).ToHashSet();
            // A family counts as non-empty if its live grouping has items or if any saved context
            // still lists a current item id, so items hidden by filtering or collapsing still
            // block removal.
            if(live?.Items.Count>0 || family.Contexts.Any(c=>c.ItemIds.Any(liveIds.Contains))) throw new InvalidOperationException("This family still contains items; filtered or collapsed items are not empty.");
        }
        // Families of other disciplines and unselected families are kept as clones, so the new
        // state shares no item lists with the old one.
        return new(before,new(before.Families.Where(f=>f.Discipline!=discipline || !selected.Contains(f.Id)).Select(Clone).ToList()));
    }

    public static IReadOnlyList<TenderFamilyGroup> Apply(IReadOnlyList<TenderFamilyGroup> automatic,ProjectState project)
    {
        // With no saved families, the automatic grouping is returned as is.
        var saved=project?.BreakdownPresentation;if(saved?.Families is null||saved.Families.Count==0)return automatic;
        // ToDictionary throws if two automatic groups contain the same item id; used ensures each
        // item is placed at most once.
        var available=automatic.SelectMany(f=>f.Items).ToDictionary(i=>i.Id);var used=new HashSet<Guid>();
        var savedIds=saved.Families.SelectMany(f=>f.Contexts).SelectMany(c=>c.ItemIds).ToHashSet();
        var result=new List<TenderFamilyGroup>();
        var scopes=automatic.SelectMany(f=>f.Items).Select(i=>(i.Discipline,P:BreakdownPackagePresentation.Resolve(i).Key)).ToHashSet();
        var disciplines=scopes.Select(s=>s.Discipline).ToHashSet();
        var liveIds=project.MechanicalItems.Concat(project.ElectricalItems).Select(i=>i.Id).ToHashSet();
        // Saved families whose items are all gone stay in scope when their discipline is present,
        // so empty manual families still appear.
        scopes.UnionWith(saved.Families.Where(f=>disciplines.Contains(f.Discipline) && !f.Contexts.Any(c=>c.ItemIds.Any(liveIds.Contains))).Select(f=>(f.Discipline,f.PackageId)));
        foreach(var family in saved.Families.Where(f=>scopes.Contains((f.Discipline,f.PackageId))))
        {
            var contexts=new List<TenderFamilyGroup>();
            foreach(var context in family.Contexts)
            {
                // An item is taken only if it is still present, has the family's discipline and
                // package, and is not already used; used.Add returns false on a second claim, so
                // the first saved context wins.
                var items=context.ItemIds.Where(available.ContainsKey).Select(id=>available[id]).Where(i=>i.Discipline==family.Discipline && BreakdownPackagePresentation.Resolve(i).Key==family.PackageId && used.Add(i.Id)).ToArray();
                contexts.Add(new(family.System,context.Id,"",family.Title,context.Description,items){HasManualPresentation=true});
            }
            // Items that the automatic grouping placed under this family's key and that no saved
            // context has ever listed go into an extra context; for family "F1" it is keyed
            // "F1:new".
            var newItems=automatic.Where(f=>f.Key==family.Id).SelectMany(f=>f.Items).Where(i=>!used.Contains(i.Id) && !savedIds.Contains(i.Id)).ToArray();
            foreach(var i in newItems)used.Add(i.Id);
            if(newItems.Length>0)contexts.Add(new(family.System,family.Id+":new","",family.Title,family.Description,newItems){HasManualPresentation=true});
            result.Add(new(family.System,family.Id,"",family.Title,family.Description,contexts.SelectMany(c=>c.Items).ToArray()){Package=family.PackageTitle,PresentationPackageId=family.PackageId,HasManualPresentation=true,Contexts=contexts});
        }
        foreach(var group in automatic)
        {
            // Leftover items keep their automatic groups. A group without contexts is treated as
            // its own single context, and contexts or groups left empty are dropped.
            var contexts=(group.Contexts.Count>0?group.Contexts:new[]{group}).Select(c=>c with{Items=c.Items.Where(i=>used.Add(i.Id)).ToArray()}).Where(c=>c.Items.Count>0).ToArray();
            if(contexts.Length>0)result.Add(group with{Items=contexts.SelectMany(c=>c.Items).ToArray(),Contexts=contexts});
        }
        // GroupBy keeps first-appearance order, so packages A, B, A become A, A, B, numbered 1, 2,
        // 3. Families without items are grouped by their saved package id.
        return result.GroupBy(f=>{var i=f.Items.FirstOrDefault();return i is null?f.PresentationPackageId:BreakdownPackagePresentation.Resolve(i).Key;}).SelectMany(g=>g).Select((f,i)=>f with{Number=(i+1).ToString(System.Globalization.CultureInfo.InvariantCulture)}).ToArray();
    }

    public static BreakdownOrderChange Move(ProjectState project,IReadOnlyList<TenderFamilyGroup> visible,MepDiscipline discipline,string sourceFamily,Guid? itemId,string targetFamily,Guid? anchorId,bool after)
    {
        var before=project.BreakdownPresentation??BreakdownPresentationState.Empty;
        var suppliedItems=visible.SelectMany(f=>f.Items).ToArray();
        if(suppliedItems.Any(i=>i.Discipline!=discipline) || suppliedItems.Select(i=>i.Id).Distinct().Count()!=suppliedItems.Length)
            throw new InvalidDataException("A manual order must contain one discipline and unique item identities.");
        var source0=discipline==MepDiscipline.Mechanical?project.MechanicalItems:project.ElectricalItems;
        var suppliedIds=suppliedItems.Select(i=>i.Id).ToHashSet();
        // If the supplied grouping does not match this discipline's items exactly, or lacks either
        // family key, it is recomputed from the project.
        if(source0.Count>0 && (source0.Count!=suppliedIds.Count || source0.Any(i=>!suppliedIds.Contains(i.Id)) || !visible.Any(f=>f.Key==sourceFamily) || !visible.Any(f=>f.Key==targetFamily)))
            visible=BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(project,discipline,source0),project);
        var families=before.Families.Select(Clone).Where(f=>f.Discipline!=discipline).ToList();
        foreach(var family in visible)
        {
            // Families with no items and no saved entry are skipped; an empty saved family keeps
            // its saved package.
            var prior=before.Families.FirstOrDefault(f=>f.Id==family.Key && f.Discipline==discipline);var sample=family.Items.FirstOrDefault();if(sample is null && prior is null)continue;
            var package=sample is null?null:BreakdownPackagePresentation.Resolve(sample);
            // Saved transfer origins carry over by matching the context key.
            families.Add(new(family.Key,discipline,package?.Key??prior!.PackageId,package?.Title??prior!.PackageTitle,family.Title,family.Description,family.System,(family.Contexts.Count>0?family.Contexts:new[]{family}).Select(c=>new BreakdownVisualContext(c.Key,c.Description,c.Items.Select(i=>i.Id).ToList(),prior?.Contexts.FirstOrDefault(saved=>saved.Id==c.Key)?.TransferOriginId)).ToList(),prior?.TransferOriginId));
        }
        var source=families.Single(f=>f.Id==sourceFamily && f.Discipline==discipline);var target=families.Single(f=>f.Id==targetFamily && f.Discipline==discipline);
        if(source.PackageId!=target.PackageId)throw new InvalidOperationException("Reordering cannot cross project/package boundaries.");
        if(itemId is Guid id)
        {
            var context=source.Contexts.Single(c=>c.ItemIds.Contains(id));
            if(anchorId==id)return new(before,before);
            // With no anchor, the item goes to the end of the target's first context.
            var destination=anchorId is null?target.Contexts.First():target.Contexts.Single(c=>c.ItemIds.Contains(anchorId.Value));
            context.ItemIds.Remove(id);
            // Removing the item first makes the index reflect the shortened list: for [a,b,c],
            // moving a after c gives [b,c], index 1+1=2, then [b,c,a].
            var index=anchorId is null?destination.ItemIds.Count:destination.ItemIds.IndexOf(anchorId.Value)+(after?1:0);
            destination.ItemIds.Insert(index,id);
        }
        else
        {
            if(source==target)return new(before,before);
            families.Remove(source);
            // The family is removed first, so target's index is its position without the moved
            // family.
            families.Insert(families.IndexOf(target)+(after?1:0),source);
        }
        var ids=families.SelectMany(f=>f.Contexts).SelectMany(c=>c.ItemIds).ToArray();
        if(ids.Distinct().Count()!=ids.Length)throw new InvalidDataException("Duplicate item in manual Breakdown order.");
        return new(before,new(families));
    }
    /// <summary>
    /// Copies each context's item-id list so later edits leave the source family unchanged.
    /// </summary>
    private static BreakdownVisualFamily Clone(BreakdownVisualFamily f)=>f with{Contexts=f.Contexts.Select(c=>c with{ItemIds=c.ItemIds.ToList()}).ToList()};
}
