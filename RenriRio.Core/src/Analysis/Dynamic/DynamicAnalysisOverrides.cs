/*
 * Saves an engineer's override of a dynamic analysis for one BOQ item into the project's analyses
 * and audit trail. The draft is checked against a fresh resolve of the item, the project profile,
 * the template and the stored revision. Saved driver evidence is merged into the inputs, and
 * components and electrical ownership are validated. The calculator then runs, and the saved
 * instance replaces the existing analysis for that item, possibly splitting a shared analysis.
 * Both the previous state and the save are recorded as audit entries.
 */
using System.Globalization;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis.Dynamic;

/// Persists already validated values through the existing immutable project override model without embedding technology engineering rules.
public static class DynamicAnalysisOverrides
{
 public static ProjectAnalysisInstance Save(ProjectState project, BoqItem item, ProjectAnalysisInstance draft, AnalysisTemplateVersion template, ProjectAnalysisOverride inputs, string engineer, bool preserveShared = false)
 {
  // The item is resolved again here rather than trusting the draft, so the fingerprint check below
  // catches any change to the item or QS profile since the draft was opened.
  DynamicResolvedItem identity=new DynamicAnalysisTemplatesEngine().Resolve(item,project.QsProfile);
  if(draft.ProjectId!=project.ProjectId||draft.Currency!=project.PricingCurrency||draft.Discipline!=item.Discipline||template.Item.Discipline!=item.Discipline||draft.InputFingerprint!=identity.Identity.Fingerprint||draft.CanonicalItemId!=template.TemplateId||draft.TemplateVersion!=template.Version)throw new InvalidOperationException("The engineering identity or project profile changed. Reopen this analysis before saving.");
  if(string.IsNullOrWhiteSpace(engineer))throw new InvalidDataException("Engineer identity is required.");
  ProjectAnalysisInstance? existing=project.QsAnalyses.FirstOrDefault(a=>a.SourceBoqIds.Contains(item.Id));
  // Optimistic concurrency check: the stored analysis must have the same Id and Revision the draft
  // was loaded from, otherwise another save happened in between.
  if(existing!=null&&(existing.Id!=draft.Id||existing.Revision!=draft.Revision))throw new InvalidOperationException("This analysis was edited by another operation. Reload it before saving.");
  DynamicCompiledTemplate compiled=new DynamicTemplateCompiler().Compile(identity);
  // Copying the dictionary keeps the caller's inputs unchanged when evidence values are written
  // over it.
  Dictionary<string,decimal>drivers=new(inputs.Drivers);
  // Driver decisions with evidence priority 40 or higher override entered values. "driver.length"
  // becomes the semantic key "length", is mapped to its cell, and its value is parsed invariantly,
  // so a non-numeric value throws.
  foreach(var decision in identity.PricingContext.Decisions.Where(d=>d.Field.StartsWith("driver.",StringComparison.Ordinal)&&(int)d.Evidence.Priority>=40))if(compiled.DriverCells.TryGetValue(decision.Field[7..],out string?cell))drivers[cell]=decimal.Parse(decision.Value,CultureInfo.InvariantCulture);
  inputs=inputs with{Drivers=drivers,Engineer=engineer,SavedAtUtc=DateTimeOffset.UtcNow};
  // Manual inputs from the pricing context are applied only when the template has no build-up of
  // its own.
  if(template.BuildUp==null&&identity.PricingContext is{} savedContext)inputs=PricingContextApplication.ApplyManualInputs(savedContext,compiled,inputs);
  PricingContextApplication.ValidateComponents(template.BuildUp==null?identity.PricingContext:PricingContextApplication.BindSourceTemplate(identity.PricingContext,template,engineer),template);
  // Ownership is checked against every stored analysis that has a template snapshot, as (BOQ id,
  // snapshot) pairs, before anything is changed.
  ElectricalLengthAnalysis.ValidateOwnership(project.QsAnalyses.Where(a=>a.TemplateSnapshot is not null).SelectMany(a=>a.SourceBoqIds.Select(id=>(id,a.TemplateSnapshot!))),item.Id,template,item.Quantity,item.Unit);
  AnalysisCalculation calculation=QsAnalysisCalculator.Calculate(template,inputs);
  // The caller-owned draft remains mutable; the stored revision is a control-complete immutable snapshot.
  ProjectAnalysisInstance saved=draft with{
   Id=!preserveShared&&existing is{SourceBoqIds.Count:>1}?Guid.NewGuid():draft.Id,
   SourceBoqIds=preserveShared&&existing!=null?existing.SourceBoqIds.ToList():[item.Id],
   Overrides=inputs,
   SemanticDriverValues=compiled.DriverCells.Where(p=>inputs.Drivers.ContainsKey(p.Value)).ToDictionary(p=>p.Key,p=>inputs.Drivers[p.Value]),
   Revision=(existing?.Revision??draft.Revision)+1,CalculatedAtUtc=calculation.AtUtc,
  };
  // Existing analyses for the item are removed before the new one is added. A non-shared save
  // keeps the same Id, so removing first prevents duplicates.
  if(existing!=null){
   project.QsAnalysisAudit.Add(new AnalysisAuditRecord(Guid.NewGuid(),project.ProjectId,existing.Id,"Previous dynamic analysis",engineer,JsonSerializer.Serialize(existing),DateTimeOffset.UtcNow));
   // A private snapshot may share one deliberate legacy analysis. Only its BOQ source is removed; the shared revision remains intact for its other source items.
   project.QsAnalyses.Remove(existing);
   // Example: an analysis shared by three items is saved for one without preserveShared. The saved
   // copy gets a new Id and a single source, and the old revision is re-added with the other two
   // items.
   if(!preserveShared&&existing.SourceBoqIds.Count>1)project.QsAnalyses.Add(existing with{SourceBoqIds=existing.SourceBoqIds.Where(id=>id!=item.Id).ToList()});
  }
  saved=saved with{TemplateSnapshot=template};
  project.QsAnalyses.Add(saved);
  // This audit record stores only the BOQ item id, while the earlier record holds the full JSON of
  // the replaced analysis.
  project.QsAnalysisAudit.Add(new AnalysisAuditRecord(Guid.NewGuid(),project.ProjectId,saved.Id,"Save dynamic project override",engineer,item.Id.ToString(),DateTimeOffset.UtcNow));
  return saved;
 }
}
