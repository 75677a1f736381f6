/*
 * Moves selected BoQ items between a project's mechanical and electrical lists, carries their
 * breakdown presentation families with them, and records both sides in a transaction that can be
 * undone or redone. Apply snapshots both lists and validates the selection. It groups the
 * selection into families, removes the moved ids from every context, then merges them into a
 * target-discipline family matched by package and transfer origin. Item changes then run through
 * EngineeringDisciplineTransfer, and SetCollections writes the after-state. Restore replays either
 * side of the same transaction.
 */
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class BreakdownDisciplineTransfer{
    public static DisciplineTransferTransaction Apply(ProjectState project,IReadOnlyList<BoqItem> selected,MepDiscipline from,string engineer){
        // These arrays are the transaction's "before" lists, taken before anything changes.
        var mechanical=project.MechanicalItems.ToArray();var electrical=project.ElectricalItems.ToArray();
        var source=from==MepDiscipline.Mechanical?mechanical:electrical;var target=from==MepDiscipline.Mechanical?electrical:mechanical;
        EngineeringDisciplineTransfer.Validate(source,target,selected,from);
        var to=from==MepDiscipline.Mechanical?MepDiscipline.Electrical:MepDiscipline.Mechanical;var ids=selected.Select(i=>i.Id).ToHashSet();
        var additions=ResolveFamilies(project,source,ids,from);
        var presentation=project.BreakdownPresentation;
        var families=Copy(presentation)?.Families??[];
        var touchedFamilies=additions.Where(f=>f.Items.Any(i=>ids.Contains(i.Id))).ToArray();
        var transferredFamilyItems=touchedFamilies.SelectMany(f=>f.Items).Where(i=>ids.Contains(i.Id)).ToArray();
        // Each selected id must appear exactly once among the touched families' items; for
        // example, three selected ids with only two found throws here.
        if(transferredFamilyItems.Length!=ids.Count||transferredFamilyItems.Select(i=>i.Id).Distinct().Count()!=ids.Count)throw new InvalidDataException("Transfer family coverage is incomplete; nothing was moved.");
        // Moved ids are stripped from every context of every family, whatever its discipline, so
        // below they land only in the target family.
        for(var i=0;i<families.Count;i++){families[i]=families[i] with{Contexts=families[i].Contexts.Select(c=>c with{ItemIds=c.ItemIds.Where(id=>!ids.Contains(id)).ToList()}).ToList()};}
        // Throwing here leaves the project untouched, because until SetCollections only local
        // copies have been edited.
        foreach(var family in touchedFamilies){var selectedFamilyItems=family.Items.Where(i=>ids.Contains(i.Id)).ToArray();var package=BreakdownPackagePresentation.Resolve(selectedFamilyItems[0]);if(selectedFamilyItems.Any(i=>BreakdownPackagePresentation.Resolve(i).Key!=package.Key))throw new InvalidDataException("A transfer family cannot cross source/package ownership.");
            var originFamily=presentation?.Families.SingleOrDefault(f=>f.Id==family.Key&&f.Discipline==from&&f.PackageId==package.Key);
            // Without a matching presentation family, the unselected members are kept as a
            // source-discipline family, and contexts left with no ids are dropped.
            if(originFamily==null&&family.Items.Any(i=>!ids.Contains(i.Id))){var remaining=(family.Contexts.Count>0?family.Contexts:new[]{family}).Select(c=>new BreakdownVisualContext(c.Key,c.Description,c.Items.Where(i=>!ids.Contains(i.Id)).Select(i=>i.Id).ToList())).Where(c=>c.ItemIds.Count>0).ToList();families.Add(new BreakdownVisualFamily(family.Key,from,package.Key,package.Title,family.Title,family.Description,family.System,remaining));}
            // A family that was itself transferred points back to its first origin, so a repeat
            // transfer of it reuses one target family instead of adding another.
            var origin=originFamily?.TransferOriginId??family.Key;
            var existing=families.SingleOrDefault(f=>f.Discipline==to&&f.PackageId==package.Key&&(f.Id==origin||f.TransferOriginId==origin));
            // The new id is a hash of the serialized target discipline, package key and origin, so
            // the same triple always yields the same id.
            var transferred=existing?.Id??$"TRANSFER-FAMILY:{EngineeringItemUnderstanding.Hash(JsonSerializer.Serialize(new object?[]{to,package.Key,origin}))}";
            var contexts=existing?.Contexts.Select(c=>c with{ItemIds=c.ItemIds.ToList()}).ToList()??[];
            // A family without contexts is treated as its single context, and a context's origin
            // follows the same back-pointer rule as its family.
            foreach(var context in family.Contexts.Count>0?family.Contexts:new[]{family}){var contextIds=context.Items.Where(i=>ids.Contains(i.Id)).Select(i=>i.Id).ToList();if(contextIds.Count==0)continue;var contextOrigin=originFamily?.Contexts.FirstOrDefault(c=>c.Id==context.Key)?.TransferOriginId??context.Key;var index=contexts.FindIndex(c=>c.Id==contextOrigin||c.TransferOriginId==contextOrigin);
                // Merged ids pass through Distinct, so moving an id already listed in a matched
                // context adds no duplicate.
                if(index<0)contexts.Add(new BreakdownVisualContext(transferred+":"+EngineeringItemUnderstanding.Hash(contextOrigin),context.Description,contextIds,contextOrigin));else contexts[index]=contexts[index] with{ItemIds=contexts[index].ItemIds.Concat(contextIds).Distinct().ToList()};}
            var transferredFamily=existing is null?new BreakdownVisualFamily(transferred,to,package.Key,package.Title,family.Title,family.Description,family.System,contexts,origin)
                :existing with{Contexts=contexts};
            // An existing family is replaced at its own index so family order is kept.
            if(existing is null)families.Add(transferredFamily);else families[families.IndexOf(existing)]=transferredFamily;
        }
        var after=new BreakdownPresentationState(families);
        // Item moves run only after the presentation state is built. The coverage check ensures
        // transferredFamilyItems holds exactly the selected ids.
        var changes=EngineeringDisciplineTransfer.Apply(source,target,transferredFamilyItems,from,engineer);
        var sourceAfter=source.Where(i=>!ids.Contains(i.Id)).ToArray();var targetAfter=target.Concat(transferredFamilyItems).ToArray();
        // Source and target lists are mapped back to the mechanical and electrical slots according
        // to the direction of the move.
        var transaction=new DisciplineTransferTransaction(changes,mechanical,electrical,from==MepDiscipline.Mechanical?sourceAfter:targetAfter,from==MepDiscipline.Mechanical?targetAfter:sourceAfter,Copy(presentation),after);
        SetCollections(project,transaction,false);
        return transaction;
    }
    public static void Restore(ProjectState project,DisciplineTransferTransaction transaction,bool undo){EngineeringDisciplineTransfer.Restore(transaction.Changes,undo);SetCollections(project,transaction,undo);}
    /// <summary>
    /// Uses presentation families of the source discipline, counting an item only if it is
    /// selected, present in source and resolves to the family's package. An item met twice throws.
    /// </summary>
    static IReadOnlyList<TenderFamilyGroup> ResolveFamilies(ProjectState project,IReadOnlyList<BoqItem> source,HashSet<Guid> selected,MepDiscipline from){var byId=source.ToDictionary(i=>i.Id);var seen=new HashSet<Guid>();var families=new List<TenderFamilyGroup>();
        foreach(var family in project.BreakdownPresentation?.Families.Where(f=>f.Discipline==from)??Array.Empty<BreakdownVisualFamily>()){var contexts=new List<TenderFamilyGroup>();foreach(var context in family.Contexts){var items=context.ItemIds.Where(selected.Contains).Where(byId.ContainsKey).Select(id=>byId[id]).Where(i=>BreakdownPackagePresentation.Resolve(i).Key==family.PackageId).ToArray();foreach(var i in items)if(!seen.Add(i.Id))throw new InvalidDataException("Duplicate source family membership; nothing was moved.");if(items.Length>0)contexts.Add(new TenderFamilyGroup(family.System,context.Id,"",family.Title,context.Description,items));}
            if(contexts.Count>0)families.Add(new TenderFamilyGroup(family.System,family.Id,"",family.Title,family.Description,contexts.SelectMany(c=>c.Items).ToArray()){Contexts=contexts,PresentationPackageId=family.PackageId});            
        }
        // When the presentation covers exactly the selection, its families are returned grouped by
        // package. Otherwise pricing families are built from the canonical binding of the whole
        // source list.
        return seen.SetEquals(selected)?families.GroupBy(f=>f.PresentationPackageId).SelectMany(g=>g).ToArray():BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(project,from,source,false),project);
    }
    /// <summary>
    /// The tree is cleared on every apply and restore, and the lists are copied so the project
    /// holds none of the transaction's arrays.
    /// </summary>
    static void SetCollections(ProjectState project,DisciplineTransferTransaction transaction,bool undo){project.MechanicalItems=((undo?transaction.MechanicalBefore:transaction.MechanicalAfter)).ToList();project.ElectricalItems=((undo?transaction.ElectricalBefore:transaction.ElectricalAfter)).ToList();project.BreakdownPresentation=Copy(undo?transaction.PresentationBefore:transaction.PresentationAfter);project.BreakdownTree=null;}
    /// <summary>
    /// Families, contexts and their id lists are all copied, so later edits never change a stored
    /// snapshot.
    /// </summary>
    static BreakdownPresentationState? Copy(BreakdownPresentationState? value)=>value is null?null:new(value.Families.Select(f=>f with{Contexts=f.Contexts.Select(c=>c with{ItemIds=c.ItemIds.ToList()}).ToList()}).ToList());
}
