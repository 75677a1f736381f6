/*
 * Builds one combined approval preview for every BOQ item that shares a QS analysis with the
 * edited item, so a change to that shared analysis is confirmed for all its members together. The
 * members come from the project analysis whose source ids include the edited item, or are just
 * that item. Each member is checked against the edited item's discipline and resolved scope, then
 * previewed through AnalysisApproval.Preview with the full shared id list. Their fingerprints are
 * folded into one SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>Combined preview/confirmation proof for a shared assignment.</summary>
public static class SharedAnalysisApproval
{
    /// <summary>Previews shared membership.</summary>
    public static SharedAnalysisPreview Preview(ProjectState project, BoqItem editedItem, ProjectAnalysisInstance draft, AnalysisTemplateVersion template, ProjectAnalysisOverride inputs)
    {
        // SingleOrDefault throws if more than one analysis lists this item.
        var existing = project.QsAnalyses.SingleOrDefault(a => a.SourceBoqIds.Contains(editedItem.Id))?.SourceBoqIds;
        IReadOnlyList<Guid> currentIds = existing ?? new List<Guid> { editedItem.Id };
        // ToDictionary throws if an id appears twice across the mechanical and electrical lists.
        var items = project.MechanicalItems.Concat(project.ElectricalItems).ToDictionary(i => i.Id);
        var engine = new DynamicAnalysisTemplatesEngine(null);
        var editedScope = engine.Resolve(editedItem, project.QsProfile).Identity.Scope;
        var peers = new List<(BoqItem Item, AnalysisApprovalPreview Preview)>();
        // Sorting the ids keeps the combined fingerprint independent of stored order.
        foreach (var id in currentIds.Order())
        {
            if (!items.TryGetValue(id, out var peer)) throw new InvalidOperationException("A shared analysis item is missing from this project.");
            // The edited item stands in for its stored copy, so its unsaved edits are previewed.
            var effective = id == editedItem.Id ? editedItem : peer;
            if (effective.Discipline != editedItem.Discipline || engine.Resolve(effective, project.QsProfile).Identity.Scope != editedScope)
                throw new InvalidOperationException("Shared items have different pricing scopes. Keep their shared analysis or explicitly create a local exception.");
            var sharedDraft = draft with { SourceBoqIds = currentIds.ToList() };
            var preview = AnalysisApproval.Preview(project, effective, sharedDraft, template, inputs);
            peers.Add((peer, preview));
        }
        // For peers A and B the hashed text is "A:fa|B:fb", so any change to one member preview
        // changes the hash.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", peers.Select(p => p.Item.Id + ":" + p.Preview.Fingerprint)))));
        return new SharedAnalysisPreview(fingerprint, peers);
    }
}
