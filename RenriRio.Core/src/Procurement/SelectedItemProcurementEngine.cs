/*
 * Turns selected bill-of-quantities rows into procurement lines and groups them into vendor
 * scopes. Each row in turn is filtered against hidden partitions, flattened into normalized text,
 * given a pricing context, classified into an RFQ family and parsed into technical attributes.
 * Those attributes are then extended with standards, a manufacturer, the specification and
 * knowledge attributes. The row's supply scope, review messages, size, grouping key, hashed
 * decision key and readiness flags follow from these results. Lines sharing a compatibility key
 * are merged into one scope. The family catalog chosen at construction feeds both the classifier
 * and the pricing context engine created on each Build call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
namespace RenriRio.Core.Procurement;
/// <summary>
/// The normalizer and parser instances are shared by every row and every Build call, while the
/// catalog and classifier are fixed at construction.
/// </summary>
public sealed class SelectedItemProcurementEngine{private readonly DynamicFamilyCatalog catalog;private readonly DynamicLanguageNormalizer normalizer=new();private readonly DynamicTechnicalParser parser=new();private readonly RfqCanonicalClassificationEngine rfqClassifier;
 /// <summary>
 /// Creates a procurement engine that uses the built-in dynamic MEP family catalog, optionally replaced or extended by the given definitions.
 /// </summary>
 public SelectedItemProcurementEngine(IEnumerable<DynamicFamilyDefinition>? extensions=null){
  var added=extensions?.ToArray()??Array.Empty<DynamicFamilyDefinition>();
  // Any extension with the same Id as a default definition replaces it, and the rest are appended.
  // For example, defaults A,B plus extensions B',C give A,B',C. A non-null but empty sequence
  // still builds a new catalog with the default definitions.
  catalog=extensions is null? DynamicFamilyCatalog.Default : new DynamicFamilyCatalog(DynamicFamilyCatalog.Default.Definitions.Where(d=>!added.Any(a=>a.Id==d.Id)).Concat(added));
  rfqClassifier=new RfqCanonicalClassificationEngine(catalog);
 }
 /// <summary>
 /// Returns the canonical RFQ families used by project taxonomy managers.
 /// </summary>
 public IReadOnlyList<(string Id,string Name,MepDiscipline Discipline)> AvailableRfqFamilies=>rfqClassifier.AvailableFamilies;
 /// <summary>
 /// Converts selected BoQ rows into deterministic procurement lines and vendor-ready scopes.
 /// </summary>
 /// <param name="selected">The BoQ items selected for procurement.</param>
 /// <param name="cancellationToken">A token that can cancel selection processing.</param>
 /// <param name="profile">The project profile used to resolve the pricing context.</param>
 /// <param name="rfqFamilyOverrides">Optional RFQ family identifier overrides keyed by BoQ item id.</param>
 /// <param name="rfqItemOverrides">Optional per-item overrides keyed by BoQ item id.</param>
 /// <param name="hiddenPartitionIds">Optional hidden partition ids excluded from export.</param>
 /// <returns>Procurement scopes grouped by compatibility key.</returns>
 public IReadOnlyList<ProcurementScope> Build(IEnumerable<BoqItem> selected,CancellationToken cancellationToken=default,QsProjectProfile? profile=null,IReadOnlyDictionary<Guid,string>? rfqFamilyOverrides=null,IReadOnlyDictionary<Guid,RfqItemOverride>? rfqItemOverrides=null,IReadOnlySet<string>? hiddenPartitionIds=null){
  // sourceGroups lives only for this call and caches the commercial and semantic descriptions by
  // content key, using ordinal comparison.
  var procurementLines=new List<ProcurementLine>();var sourceGroups=new Dictionary<string,(string commercial,string semantic)>(StringComparer.Ordinal);
  var contextEngine=new GlobalMepPricingContextEngine(profile,families:catalog);
  // Cancellation is checked once per row. A row is skipped only when hidden ids are given, it has
  // at least one source occurrence and none of them is export-eligible, so rows with no
  // occurrences are always kept.
  foreach(var row in selected){cancellationToken.ThrowIfCancellationRequested();if(hiddenPartitionIds is not null && row.SourceOccurrences.Count>0 && row.SourceOccurrences.All(source=>!SourcePartitionRegistry.ExportEligible(source,hiddenPartitionIds)))continue;
   var quantity=hiddenPartitionIds is null ? row.Quantity : SourcePartitionRegistry.ExportQuantity(row,hiddenPartitionIds);
   // Any other discipline throws and aborts the whole call, and no partial result is returned.
   if(row.Discipline is not(MepDiscipline.Mechanical or MepDiscipline.Electrical))throw new InvalidOperationException("Procurement scope requires a Mechanical or Electrical discipline.");
   // A row with an empty MEP engine version counts as validated without the RFQ validation flag.
   var enginesValidated=row.MepEngineVersion.Length==0||row.MepRfqValidated;
   var text=normalizer.Normalize(string.Join(" ",row.Description,row.GeneralDescription,row.SizeOrCapacity,row.PressureOrRating,row.Material,row.TechnicalQualifiers,row.Specification,row.Group,row.System));
   // For example, "ø 25" becomes "diameter 25 mm"; the match is limited to these two characters
   // followed by digits.
   text=Regex.Replace(text,@"[øØ]\s*(\d+)","diameter $1 mm");
   var unit=DynamicLanguageNormalizer.Unit(row.Unit);
   var resolvedPricingContext=contextEngine.Resolve(row,cancellationToken);
   var classification=rfqClassifier.Classify(row,text,unit,rfqFamilyOverrides?.GetValueOrDefault(row.Id),resolvedPricingContext);
   var parsedAttributes=parser.Parse(text,row);
   // The pattern has no ignore-case option, so only lowercase prefixes match. Spaces are removed
   // and the results are de-duplicated and sorted ordinally. For example, "iso 9001 … astm a53"
   // yields "astma53,iso9001", which overwrites any parser value for "standards".
   var standards=Regex.Matches(text,@"\b(?:astm|bs(?:\s+en)?|en|iso|iec|din|nfpa|ul)\s*[-:]?\s*[a-z]?\d+(?:[-./]\d+)*\b",RegexOptions.CultureInvariant).Select(m=>m.Value.Replace(" ","")).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
   if(standards.Length>0)parsedAttributes["standards"]=string.Join(",",standards);
   // The lazy capture stops at the first comma, semicolon, newline or end of text. For example,
   // "brand = x-100; 3 phase" gives "x-100".
   var manufacturer=Regex.Match(text,@"\b(?:manufacturer|brand|make)\s*[:=]\s*([\w -]+?)(?:[,;\n]|$)");
   if(manufacturer.Success)parsedAttributes["manufacturer"]=manufacturer.Groups[1].Value.Trim();
   if(!string.IsNullOrWhiteSpace(row.Specification))parsedAttributes["specification"]=normalizer.Normalize(row.Specification);
   // Keys are lowercased, so a later attribute whose key differs only in case overwrites an
   // earlier one. Blank values are skipped.
   foreach(var attribute in row.KnowledgeAttributes.Where(e=>!string.IsNullOrWhiteSpace(e.Value)))parsedAttributes["specified."+attribute.Key.ToLowerInvariant()]=normalizer.Normalize(attribute.Value);
   // Applicability states other than the three named ones fall through to the commercial scope,
   // giving "Supply only" for SupplyOnly and "Supply & install" otherwise.
   var supplyScope=resolvedPricingContext.Responsibilities["Supply"].State switch{Applicability.ByClient=>"Owner supplied",Applicability.ByOthers=>"By others",Applicability.NotApplicable=>"Installation only",_=>resolvedPricingContext.CommercialScope=="SupplyOnly"?"Supply only":"Supply & install"};
   var review=new List<string>();
   if(!enginesValidated)review.AddRange(row.MepRfqBlockingReasons.Count>0?row.MepRfqBlockingReasons:new[]{"Recommended Vendor routing requires validated MEP identity."});
   if(classification.Confidence==RfqClassificationConfidence.INSUFFICIENT)review.Add(classification.Reason);
   if(classification.FamilyId.Contains("COMPOSED",StringComparison.Ordinal))review.Add("Procurement family requires engineer review.");
   if(supplyScope is "Owner supplied" or "By others" or "Mixed scope")review.Add("Confirm procurement responsibility before preparing a supply enquiry.");
   if(quantity<=0||string.IsNullOrWhiteSpace(row.Unit))review.Add("A positive quantity and source unit are required.");
   // Any attribute value containing '+' is treated as a conflict.
   if(parsedAttributes.Any(a=>a.Value.Contains('+')))review.Add("Conflicting technical attributes require review.");
   // A blank SizeOrCapacity falls back to size.mm, and then to capacity and flow attributes
   // labelled by their second key segment. For example, capacity.kw=12 and flow.lps=3 give "12 kw
   // / 3 lps". The result is empty when none exist.
   var size=string.IsNullOrWhiteSpace(row.SizeOrCapacity)?parsedAttributes.TryGetValue("size.mm",out var mmSize)?$"{mmSize} mm":string.Join(" / ",parsedAttributes.Where(a=>a.Key.StartsWith("capacity.",StringComparison.Ordinal)||a.Key.StartsWith("flow.",StringComparison.Ordinal)).Select(a=>a.Value+" "+a.Key.Split('.')[1])):row.SizeOrCapacity;
   if(size.Length==0&&(classification.FamilyId.Contains("PIPE")||classification.FamilyId.Contains("CABLE")||classification.FamilyId.Contains("FAN")))review.Add("Size or capacity requires review.");
   var sourceTitle=RfqDescriptionGrouping.PreferredSourceDescription(row);
   // The unit and record separator characters keep field boundaries distinct. Attributes are
   // sorted by key, so the same content gives the same key whatever order the parser produced.
   var spec=string.Join('\u001f',sourceTitle,row.SizeOrCapacity,row.PressureOrRating,text,string.Join('\u001e',parsedAttributes.OrderBy(a=>a.Key,StringComparer.Ordinal).Select(a=>a.Key+"="+a.Value)));
   // Commercial and semantic descriptions are computed once per distinct source title, size,
   // rating, normalized text and parsed attributes, and every later row with the same values reuses
   // the first row's result.
   if(!sourceGroups.TryGetValue(spec,out var group))
   {
    var commercial=RfqDescriptionGrouping.CommercialBaseDescription(row,parsedAttributes);
    var normalizedTitle=normalizer.Normalize(sourceTitle);
    group=(commercial,RfqDescriptionGrouping.SemanticKey(normalizedTitle,row,parsedAttributes));
    sourceGroups[spec]=group;
   }
   var override_=rfqItemOverrides?.GetValueOrDefault(row.Id);
   // Rows with equal keys merge into one scope. The "manual" segment keeps a custom group apart
   // from a semantic group with the same text.
   var compatibilityKey=override_?.CustomGroupKey is{Length:>0}
    ? string.Join('|',row.Discipline,classification.Package,classification.FamilyId,supplyScope,"manual",override_.CustomGroupKey)
    : string.Join('|',row.Discipline,classification.Package,classification.FamilyId,supplyScope,group.semantic);
   var decisionKey=compatibilityKey;
   // Insufficient-confidence and composed rows get their own id appended, so they never share a
   // decision key. The key is then hashed with SHA-256 into 64 uppercase hex characters.
   if(classification.Confidence==RfqClassificationConfidence.INSUFFICIENT||classification.FamilyId.Contains("COMPOSED",StringComparison.Ordinal))decisionKey+="|review:"+row.Id;decisionKey=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(decisionKey)));
   // A trade-only item is commercially ready only through a manual family override. A zero or
   // negative quantity or a blank unit always blocks it.
   var commercialReady=(!row.IsTradeOnlyItem||classification.Source==RfqClassificationSource.MANUAL_OVERRIDE)&&classification.CanRecommend&&quantity>0&&!string.IsNullOrWhiteSpace(row.Unit);
   var requestReady=enginesValidated&&classification.Confidence!=RfqClassificationConfidence.LOW&&commercialReady;
   // Review messages are de-duplicated in first-seen order, and the raw source unit is stored
   // rather than the normalized one.
   procurementLines.Add(new(row.Id,row.Discipline,classification.Package,classification.FamilyId,classification.FamilyName,row.Description,text,row.GeneralDescription,group.commercial,size,row.Unit,quantity,decisionKey,parsedAttributes,supplyScope,requestReady,commercialReady,review.Distinct(StringComparer.Ordinal).ToArray(),
    classification.OriginalFamily,classification.OriginalPackage,classification.OriginalSystem,classification.Subfamily,classification.VendorCategory,classification.Confidence,classification.Source,classification.Reason,classification.VendorRoutes));
  }
  // Groups keep first-appearance order. Family, package, discipline and supply scope come from the
  // first line. The name comes from the first non-blank override group name among the group's
  // lines, or else from the first line's family name.
  return procurementLines.GroupBy(l=>l.CompatibilityKey).Select(g=>{var first=g.First();var labor=g.Select(l=>rfqItemOverrides?.GetValueOrDefault(l.BoqItemId)?.GroupName).FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n));var all=g.ToArray();return new ProcurementScope(g.Key,first.FamilyId,labor??first.FamilyName,first.Package,first.Discipline,first.SupplyScope,RfqDescriptionGrouping.CommonSourceDescription(all),all);}).ToArray();
 }
}
/// <summary>
/// As a positional record, equality compares the array references rather than their contents, and
/// the arrays stay mutable.
/// </summary>
public sealed record RfqRequirementProfile(string Id,string[] Families,string[] Requirements,string[] ArabicRequirements);
