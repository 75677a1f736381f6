/*
 * Finds testing concepts in free-text scope notes and resolves an applicability for each one.
 * Definitions are loaded once from an embedded JSON resource, with one compiled regex per Id.
 * Extract turns pattern hits into context requirements. Resolve combines the resolved decisions
 * with responsibility decisions, and an excluding responsibility overrides the concept's own
 * state.
 */
using RenriRio.Core.Analysis.Dynamic;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RenriRio.Core.PricingIntelligence;
public sealed record TestingConceptDecision(string Id, string Name, string Operation, Applicability State, PricingEvidence Evidence);
public static class TestingConceptProvider
{
    public const string Version = "1";
    private static readonly TestingConceptDefinition[] Definitions = Load();
    /// <summary>
    /// ToDictionary throws during type initialization if two definitions share an Id. The 100 ms
    /// timeout makes a runaway pattern throw RegexMatchTimeoutException instead of hanging.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Regex> Patterns = Definitions.ToDictionary(d=>d.Id,d=>new Regex(d.Pattern,RegexOptions.Compiled|RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100)));
    private static TestingConceptDefinition[] Load() { using var s=typeof(TestingConceptProvider).Assembly.GetManifestResourceStream("RenriRio.Core.PricingIntelligence.testing-concepts.v1.json"); return JsonSerializer.Deserialize<TestingConceptDefinition[]>(s!)!; }
    private static bool Match(string text,string pattern)=>Regex.IsMatch(text,pattern,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
    public static bool HasNamedConcept(string normalized)=>Definitions.Any(d=>d.Operation=="Testing"&&Patterns[d.Id].IsMatch(normalized));
    /// <summary>
    /// Each clause, split on semicolon, line break or Arabic comma, is normalized and tested
    /// against every definition. The state checks run in order and the first hit wins: by-others,
    /// included-elsewhere, excluded or not-required, then any conditional word gives
    /// ReviewRequired, otherwise Applicable. So "testing by others if required" yields ByOthers.
    /// </summary>
    public static IReadOnlyList<ContextRequirement> Extract(string text,ContextTarget target,PricingEvidence evidence)
    { if(string.IsNullOrWhiteSpace(text))return Array.Empty<ContextRequirement>();var requirements=new List<ContextRequirement>();foreach(var part in Regex.Split(text,@"[;\n\r،]")){var value=ScopeRuleProvider.Normalize(part);foreach(var d in Definitions.Where(d=>Patterns[d.Id].IsMatch(value)))
 { var state=Match(value,$"(?:{d.Pattern})\\s*(?:is|shall be)?\\s*(?:by others|بواسطه الغير)")?"ByOthers":Match(value,$"(?:{d.Pattern}).{{0,20}}(?:included elsewhere|included in.{{0,35}}(?:quotation|package)|ضمن عرض)")?"IncludedElsewhere":Match(value,$"(?:excluding|without|بدون)\\s*(?:{d.Pattern})|(?:{d.Pattern})\\s*(?:is\\s*)?(?:not required|غير مطلوب)")?"NotApplicable":Match(value,@"\b(?:if|may|not|unless)\b|عند الحاجه")?"ReviewRequired":"Applicable";
 // An empty target family fans out to every family of the definition. Applicable also adds a copy
 // keyed by the operation name.
 foreach(var family in d.Families.Where(f=>target.Family.Length==0||target.Family==f)){ var requirement=new ContextRequirement("Test."+d.Id,state,target with{Family=family},evidence with{OriginalText=part,Confidence=EvidenceConfidence.Explicit});requirements.Add(requirement); if(state=="Applicable")requirements.Add(requirement with{Field=d.Operation});}}}
      return requirements; }
    /// <summary>
    /// Throws if responsibilities lacks the operation key. The last Test.Id decision wins, and a
    /// missing or unparsable value becomes ReviewRequired. A ByOthers, IncludedElsewhere,
    /// NotApplicable or InsufficientEvidence responsibility replaces both state and evidence.
    /// </summary>
    public static IReadOnlyList<TestingConceptDecision> Resolve(MepItemSemanticContext semantic,IReadOnlyList<ResolvedPricingDecision> decisions,IReadOnlyDictionary<string,ResponsibilityDecision> responsibilities)
    { var values=new List<TestingConceptDecision>(); foreach(var d in Definitions.Where(d=>d.Families.Any(f=>DynamicFamilyCatalog.MatchesRuleFamily(semantic.Family,f))))
        { var responsibility=responsibilities[d.Operation]; var decision=decisions.LastOrDefault(r=>r.Field=="Test."+d.Id); var state=decision!=null&&Enum.TryParse<Applicability>(decision.Value,out var p)?p:Applicability.ReviewRequired; var evidence=decision?.Evidence??new PricingEvidence("General family suggestion — not a code requirement","","",null,null,"",d.Id,EvidencePriority.General,EvidenceConfidence.Low,KnowledgeStatus.Suggested,"1"); if(responsibility.State is Applicability.ByOthers or Applicability.IncludedElsewhere or Applicability.NotApplicable or Applicability.InsufficientEvidence){state=responsibility.State;evidence=responsibility.Evidence;}values.Add(new TestingConceptDecision(d.Id,d.Name,d.Operation,state,evidence));}
      return values; }
}
