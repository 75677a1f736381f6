/*
 * These helpers carry pricing-context data for bill-of-quantities items and for a project's
 * pricing profile. Engineers can set per-field overrides and restore them from a snapshot.
 * Re-imported items get back the overrides, commercial configuration and completeness reviews of
 * their matching earlier items. Project document paths are screened before automatic reading, and
 * the contract pricing type is detected from "label: value" lines. Profile changes go through
 * Preview and then Apply, and Apply is refused unless a fingerprint of the project's id, currency
 * and profile is still the same as when the preview was taken.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

public sealed record PricingChangeImpact(Guid[] MechanicalItems, Guid[] ElectricalItems, string[] Packages, string[] Families, Guid[] Analyses, string[] Components, IReadOnlyDictionary<Guid,ResolvedItemPricingContext> UpdatedContexts);
public static class PricingContextOverrideService
{
    /// <summary>
    /// Keeps at most one override per field: any existing entry for the same field is dropped and
    /// the new one is appended last. Blank engineer, reason or field throws, but a blank value is
    /// accepted.
    /// </summary>
    public static IReadOnlyList<EngineerContextOverride> Set(BoqItem item, string field, string value, string engineer, string reason)
    {
        if(string.IsNullOrWhiteSpace(engineer)||string.IsNullOrWhiteSpace(reason)||string.IsNullOrWhiteSpace(field)) throw new ArgumentException("Engineer, reason and field are required.");
        // The snapshot is taken before the list is reassigned, so passing it to Restore undoes
        // exactly this call.
        var snapshot=item.PricingContextOverrides.ToArray(); item.PricingContextOverrides=item.PricingContextOverrides.Where(o=>o.Field!=field).Append(new EngineerContextOverride(field,value,engineer,DateTimeOffset.UtcNow,reason)).ToList(); return snapshot;
    }
    public static void Restore(BoqItem item,IReadOnlyList<EngineerContextOverride> snapshot)=>item.PricingContextOverrides=snapshot.ToList();
}
public static class PricingDocumentPolicy
{
    /// <summary>
    /// The byte limit works out to 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    public const int MaximumAutomaticDocuments=32; public const long MaximumAutomaticBytes=16*1024*1024;
    /// <summary>
    /// The extension test is case-insensitive. The name pattern is run on the whole normalized
    /// relative path, so a matching folder name also excludes a file. Each regex check has a 100 ms
    /// timeout and throws if it runs past it.
    /// </summary>
    public static bool IsCandidate(string relativePath)
    {
        var e=Path.GetExtension(relativePath).ToLowerInvariant();
        if(e is not (".pdf" or ".doc" or ".docx" or ".txt" or ".md" or ".eml" or ".rtf")) return false;
        var n=Path.GetFileName(relativePath);
        // Names starting with "~$" or "." are rejected, so "~$Spec.docx" and ".notes.md" both
        // return false.
        return !n.StartsWith("~$",StringComparison.Ordinal)&&!n.StartsWith(".",StringComparison.Ordinal)&&!System.Text.RegularExpressions.Regex.IsMatch(ScopeRuleProvider.Normalize(relativePath),"catalog(?:ue)?|price[ _-]*list|product[ _-]*guide|data[ _-]*sheet|كتالوج|قائمه[ _-]*اسعار",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
    }
}
public static class PricingImportContext
{
    /// <summary>
    /// Only earlier items carrying engineer data are indexed. A match by Id wins. Otherwise the
    /// first source occurrence whose file|sheet|row key (compared case-insensitively) hits an
    /// earlier item is used. Incoming items with no match keep their own values.
    /// </summary>
    public static void RestoreOverrides(IReadOnlyList<BoqItem> previous,IReadOnlyList<BoqItem> incoming)
    {
        // When several earlier items share a source key, the first one in the previous list is
        // used.
        var bySource=previous.Where(i=>i.PricingContextOverrides.Count>0||i.CommercialTcConfiguration!=null||i.EngineeringCompletenessReviews.Count>0).SelectMany(i=>i.SourceOccurrences.Select(o=>(Key:o.SourceFile+"|"+o.SourceSheet+"|"+o.SourceRow,Value:i))).GroupBy(x=>x.Key,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First().Value,StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two indexed earlier items share an Id.
        var byId=previous.Where(i=>i.PricingContextOverrides.Count>0||i.CommercialTcConfiguration!=null||i.EngineeringCompletenessReviews.Count>0).ToDictionary(i=>i.Id);
        foreach(var item in incoming){var prior=byId.GetValueOrDefault(item.Id)??item.SourceOccurrences.Select(o=>bySource.GetValueOrDefault(o.SourceFile+"|"+o.SourceSheet+"|"+o.SourceRow)).FirstOrDefault(i=>i!=null);if(prior!=null){item.PricingContextOverrides=prior.PricingContextOverrides.ToList();item.CommercialTcConfiguration=prior.CommercialTcConfiguration;item.EngineeringCompletenessReviews=prior.EngineeringCompletenessReviews.ToList();}}
    }
    public static void Capture(BoqItem item,BoqItem? prior=null)
    {
        // Evidence is rebuilt from scratch each time. The item description gets Item priority,
        // while the general description and group get Section priority.
        var target=new ContextTarget(item.Discipline,"","",item.Section,item.Id);
        var evidence=new PricingEvidence(item.SourceFile,item.Description,item.SourceSheet,null,item.SourceRow,item.Section,"",EvidencePriority.Item,EvidenceConfidence.Explicit,KnowledgeStatus.ProjectSpecified,"1");
        item.PricingContextEvidence=ScopeRuleProvider.Extract(item.Description,target,evidence).Concat(ScopeRuleProvider.Extract(item.GeneralDescription,target,evidence with{Priority=EvidencePriority.Section})).Concat(ScopeRuleProvider.Extract(item.Group,target,evidence with{Priority=EvidencePriority.Section})).ToList();
        if(prior is not null){item.PricingContextOverrides=prior.PricingContextOverrides.ToList();item.CommercialTcConfiguration=prior.CommercialTcConfiguration;item.EngineeringCompletenessReviews=prior.EngineeringCompletenessReviews.ToList();}
    }
}
public static class PricingTerminologyProvider
{
    /// <summary>
    /// Order matters to Normalize, because the first pattern that matches gives the type.
    /// </summary>
    static readonly (string Type,string Pattern)[] Types=[
        ("Lump Sum","\\blump[ -]*sum\\b|مقطوعيه|مقطوعه|مقطوع"),("Re-measurement","re[ -]*measurement|اعاده[ ]*القياس"),("Schedule of Rates","schedule[ ]+of[ ]+rates"),("Cost Plus","cost[ -]*plus|التكلفه[ ]*مضاف"),("BOQ Unit Rate","(?:boq[ ]+)?unit[ -]*(?:rate|price)|سعر[ ]*الوحده"),("Mixed","mixed[ ]*(?:pricing|contract|basis)|(?:pricing|contract)[ ]*(?:basis)?[ ]*mixed")];
    /// <summary>
    /// When no pattern matches, FirstOrDefault returns a default tuple whose Type is null, so the
    /// original value is returned unchanged.
    /// </summary>
    public static string Normalize(string value){var n=ScopeRuleProvider.Normalize(value);return Types.FirstOrDefault(t=>System.Text.RegularExpressions.Regex.IsMatch(n,t.Pattern,System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))).Type??value;}
    /// <summary>
    /// Each line must begin with a contract or pricing label followed by ":" or "=". Values
    /// containing negations or conditions are skipped. A value is also skipped when it matches two
    /// or more types, for example both the lump-sum and the re-measurement patterns. Each accepted
    /// line yields one PricingType requirement with High confidence and the raw line as its
    /// original text.
    /// </summary>
    public static IReadOnlyList<ContextRequirement> Detect(string text,ContextTarget target,PricingEvidence evidence)
    {
        List<ContextRequirement> result=[];
        foreach(var raw in text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries)){
            var n=ScopeRuleProvider.Normalize(raw);
            var m=System.Text.RegularExpressions.Regex.Match(raw.Trim(),@"^(?:contract(?: type| pricing(?: basis)?)?|pricing(?: basis| type| method)?|tender basis|نوع العقد|اساس التسعير)\s*[:=]\s*(.+)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
            if(!m.Success)continue;
            var value=ScopeRuleProvider.Normalize(m.Groups[1].Value);
            if(System.Text.RegularExpressions.Regex.IsMatch(value,@"\b(?:not|except|excluding|if|unless)\b|ليس|عدا|بدون",System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)))continue;
            var matches=Types.Where(t=>System.Text.RegularExpressions.Regex.IsMatch(value,t.Pattern,System.Text.RegularExpressions.RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))).ToArray(); if(matches.Length!=1)continue;
            var type=matches[0].Type; result.Add(new("PricingType",type,target,evidence with{OriginalText=raw,Confidence=EvidenceConfidence.High}));
        }
        return result;
    }
}
public sealed record PricingProfileReview(Guid ProjectId,string BaselineFingerprint,QsProjectProfile Proposed,PricingChangeImpact Impact);
public static class PricingProfileReviewService
{
    /// <summary>
    /// Hashing id, currency and profile together means a change to any of them makes an earlier
    /// review stale.
    /// </summary>
    static string Baseline(Domain.ProjectState state)=>GlobalMepPricingContextEngine.Hash(new{state.ProjectId,state.PricingCurrency,state.QsProfile});
    public static PricingProfileReview Preview(Domain.ProjectState state,QsProjectProfile proposed,CancellationToken token=default)
    {
        // The JSON round trip separates the reviewed profile from the caller's object, so later
        // edits to that object do not change the review.
        var copy=System.Text.Json.JsonSerializer.Deserialize<QsProjectProfile>(System.Text.Json.JsonSerializer.Serialize(proposed))!;
        var baseline=Baseline(state);
        var impact=PricingContextImpactService.Preview(state,copy,token:token);
        token.ThrowIfCancellationRequested();
        // Re-hashing after the impact calculation detects a profile change that happened while the
        // preview was being computed.
        if(baseline!=Baseline(state))throw new InvalidOperationException("Project profile changed during review.");
        return new(state.ProjectId,baseline,copy,impact);
    }
    public static void Apply(Domain.ProjectState state,PricingProfileReview review,string engineer)
    {
        // Both the project id and the fingerprint must match, so a review can be applied only to
        // the same unchanged project state it was previewed on.
        if(state.ProjectId!=review.ProjectId||Baseline(state)!=review.BaselineFingerprint)throw new InvalidOperationException("Pricing review is stale or belongs to another project.");
        PricingContextImpactService.ApplyReviewedProfile(state,review.Proposed,review.Impact,engineer);
    }
}
