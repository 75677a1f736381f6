/*
 * Prepares RFQ email content and the state behind it. It cleans HTML bodies against a fixed
 * allow-list, builds table markup whose exact style strings the cleaner accepts, and ranks and
 * inserts recipients in a separator-delimited address field. It also copies a project state down
 * to the selected items and tracks the current RFQ context through revision counters and a SHA-256
 * input fingerprint. Start and Add change the context, and Matches later checks a result against
 * its id, revision and fingerprint.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Net;using System.Net.Mail;using System.Text;using System.Text.RegularExpressions;using System.Xml;using System.Xml.Linq;using RenriRio.Core.Domain;
namespace RenriRio.Core.Procurement;
public static class RfqSafeHtml
{
 /// <summary>
 /// The fragment is wrapped in a root element so it parses as XML, and &amp;nbsp; is rewritten
 /// because the XML parser does not know that entity. Any other HTML-only entity or malformed tag
 /// throws XmlException, which leads to the fallback: the encoded plain text with &lt;br /&gt; line
 /// breaks, marked rtl only when language is "ar".
 /// </summary>
 public static string Clean(string? html, string? plainText, string language){if(string.IsNullOrWhiteSpace(html))return Fallback(); try{var root=XElement.Parse("<root>"+html.Replace("&nbsp;","&#160;")+"</root>",LoadOptions.PreserveWhitespace);
 var allow=new HashSet<string>{"div","section","span","p","br","h1","h2","h3","h4","h5","h6","strong","b","em","i","u","ul","ol","li","a","table","thead","tbody","tr","th","td"};
 // The descendants are copied to an array first because removing elements during live enumeration
 // would break it. Removing a disallowed or namespaced element also drops its text and children.
 foreach(var element in root.Descendants().ToArray()){var n=element.Name.LocalName.ToLowerInvariant();if(!allow.Contains(n)||element.Name.NamespaceName.Length>0){element.Remove();continue;}element.Name=n;
  // An attribute survives only when it has no namespace and matches one exact rule. Style must
  // equal the margin string or one of RfqScheduleHtml's constants, and href must be an absolute
  // http, https or mailto URI on an a tag.
  foreach(var a in element.Attributes().ToArray()){var name=a.Name.LocalName.ToLowerInvariant();var value=a.Value;bool ok=a.Name.NamespaceName.Length==0&&((name=="data-rfq-engineering"&&n=="section"&&value=="1")||(name=="dir"&&(value=="rtl"||value=="ltr"))||(name=="align"&&(value is "left" or "center" or "right" or "justify"))||(name=="style"&&(value=="margin:0 0 8px 0"||RfqScheduleHtml.SafeStyle(n,value)))||(name=="href"&&n=="a"&&Uri.TryCreate(value,UriKind.Absolute,out var uri)&&uri.Scheme is "https" or "http" or "mailto"));if(!ok)a.Remove();}}
 // Only the root's children are serialized, so the wrapper element never appears in the output.
 var r=string.Concat(root.Nodes().Select(n=>n.ToString(SaveOptions.DisableFormatting)));return r;}catch(XmlException){return Fallback();}string Fallback()=>$"<div dir=\"{(language=="ar"?"rtl":"ltr")}\">{WebUtility.HtmlEncode(plainText??"").Replace("\n","<br />")}</div>";}
}
public static class RfqPreparationSnapshot
{
 /// <summary>
 /// The trimmed state is round-tripped through JSON, so the result holds new objects rather than
 /// references into the live lists. Rfqs keep only Reference and Revision, batches keep only Id,
 /// and overrides keep only the chosen item ids. OutputIdentity is assigned after the round trip.
 /// </summary>
 public static ProjectState Create(ProjectState state,IReadOnlySet<Guid>ids){
  var r=System.Text.Json.JsonSerializer.Deserialize<ProjectState>(System.Text.Json.JsonSerializer.Serialize(new ProjectState{ProjectId=state.ProjectId,ProjectName=state.ProjectName,PricingCurrency=state.PricingCurrency,QsProfile=state.QsProfile,SourcePartitions=state.SourcePartitions,MechanicalItems=state.MechanicalItems.Where(i=>ids.Contains(i.Id)).ToList(),ElectricalItems=state.ElectricalItems.Where(i=>ids.Contains(i.Id)).ToList(),Rfqs=state.Rfqs.Select(r=>new RfqRecord{Reference=r.Reference,Revision=r.Revision}).ToList(),Procurement=new ProcurementWorkspaceState{Market=state.Procurement.Market,EmailLanguage=state.Procurement.EmailLanguage,Batches=state.Procurement.Batches.Select(b=>new RfqBatch{Id=b.Id}).ToList(),RfqFamilyOverrides=state.Procurement.RfqFamilyOverrides.Where(o=>ids.Contains(o.BoqItemId)).ToList(),RfqItemOverrides=state.Procurement.RfqItemOverrides.Where(o=>ids.Contains(o.BoqItemId)).ToList(),Intelligence=new VendorIntelligenceData{CountryComplianceProfiles=state.Procurement.Intelligence.CountryComplianceProfiles}}}))!;
  r.OutputIdentity=state.OutputIdentity;return r;}
}
public sealed record RfqRecipientSuggestion(string Email,string Name,bool Recent,DateTimeOffset LastUsed,int Uses);
public static class RfqRecipientSuggestions
{
 static readonly char[]Separators=[',',';','\n'];
 /// <summary>
 /// History entries rank as recent, and contacts count only if their whole address field is valid,
 /// with each address becoming its own suggestion. An empty query matches everything. Sorting
 /// happens before DistinctBy, so the best-ranked entry per email wins, and at most 12 are
 /// returned.
 /// </summary>
 public static IReadOnlyList<RfqRecipientSuggestion>Find(string query,IEnumerable<RfqRecipientHistoryEntry>history,IEnumerable<(string Addresses,string DisplayName)>contacts,IEnumerable<string>alreadySelected){
  query=query.Trim();var excluded=alreadySelected.Select(e=>e.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
  return history.Select(h=>new RfqRecipientSuggestion(h.Email,h.DisplayName,true,h.LastUsedAtUtc,h.UseCount)).Concat(contacts.Where(c=>RfqMailDraftPolicy.ValidRecipients(c.Addresses)).SelectMany(c=>RfqMailDraftPolicy.Addresses(c.Addresses).Select(e=>new RfqRecipientSuggestion(e,c.DisplayName,false,default,0)))).Where(s=>!excluded.Contains(s.Email)&&(s.Email.Contains(query,StringComparison.OrdinalIgnoreCase)||s.Name.Contains(query,StringComparison.OrdinalIgnoreCase))).OrderByDescending(s=>s.Email.Equals(query,StringComparison.OrdinalIgnoreCase)).ThenByDescending(s=>s.Email.StartsWith(query,StringComparison.OrdinalIgnoreCase)).ThenByDescending(s=>s.Recent).ThenByDescending(s=>s.LastUsed.UtcDateTime.Date).ThenByDescending(s=>s.Uses).ThenByDescending(s=>s.LastUsed).ThenBy(s=>s.Email).DistinctBy(s=>s.Email,StringComparer.OrdinalIgnoreCase).Take(12).ToArray();
 }
 public static (int Start,int End)EditingToken(string text,int caret){caret=Math.Clamp(caret,0,text.Length);var start=caret==0?0:text.LastIndexOfAny(Separators,caret-1)+1;var end=text.IndexOfAny(Separators,caret);return(start,end<0?text.Length:end);}
 public static string Query(string value)=>value[EditingToken(value,value.Length).Start..].Trim();
 public static string Insert(string current,string email)=>Insert(current,email,current.Length);
 /// <summary>
 /// Trailing separators before the token are stripped so the policy appends cleanly. If the token
 /// ran to the end, "; " is added for the next entry; otherwise the text from the following
 /// separator is kept.
 /// </summary>
 public static string Insert(string current,string email,int caret){var(start,end)=EditingToken(current,caret);var v=RfqMailDraftPolicy.AppendRecipient(current[..start].TrimEnd([' ',',',';','\n']),email);return end==current.Length?v+"; ":v+current[end..];}
}
public static class RfqScheduleHtml
{
 public const string TableStyle="border-collapse:collapse;width:100%;margin:0 0 12px 0",CellStyle="padding:7px 8px;border-bottom:1px solid #dce2ea;vertical-align:top",HeaderStyle="padding:7px 8px;border-bottom:1px solid #dce2ea;vertical-align:top;background-color:#f3f5f8;font-weight:bold",IsolateStyle="unicode-bidi:isolate";
 /// <summary>
 /// Any character in U+0600–U+08FF makes the value rtl.
 /// </summary>
 public static string Direction(string value)=>value.Any(c=>c is>= '\u0600' and<= '\u08FF')?"rtl":"ltr";
 public static string Text(string value){var encoded=WebUtility.HtmlEncode(value).Replace("\n","<br />");if(Direction(value)!="rtl")return encoded;
  // The capturing group puts Latin and digit runs at odd indices. Each run is wrapped in an
  // isolated ltr span so numbers and units keep their order inside Arabic text, and the span style
  // equals IsolateStyle so it survives Clean.
  return string.Concat(Regex.Split(value,"([A-Za-z0-9][A-Za-z0-9 .,()/°%×+²³µΩ\\-]*[A-Za-z0-9²³%)]|[A-Za-z0-9])").Select((part,i)=>i%2==1?"<span dir=\"ltr\" style=\"unicode-bidi:isolate\">"+WebUtility.HtmlEncode(part)+"</span>":WebUtility.HtmlEncode(part).Replace("\n","<br />")));
 }
 public static string OpenTable(bool ar)=>$"<table dir=\"{(ar?"rtl":"ltr")}\" style=\"{TableStyle}\">";
 /// <summary>
 /// Content is inserted unencoded, so callers pass markup that is already encoded, such as Text
 /// output.
 /// </summary>
 public static string Cell(string content,string direction,string alignment,bool header=false)=>$"<{(header?"th":"td")} style=\"{(header?HeaderStyle:CellStyle)}\"><p dir=\"{direction}\" align=\"{alignment}\">{content}</p></{(header?"th":"td")}>";
 public static bool SafeStyle(string tag,string value)=>(tag=="table"&&value==TableStyle)||((tag=="td"||tag=="th")&&(value==CellStyle||value==HeaderStyle))||(tag=="span"&&value==IsolateStyle);
}
public sealed class RfqWorkspaceContext
{
 /// <summary>
 /// Inclusion records per item whether it was last requested, and InputFingerprint and Failure are
 /// cleared whenever the item set changes.
 /// </summary>
 public Guid Id{get;set;}=Guid.NewGuid();public Guid ProjectId{get;set;}public long Revision{get;set;}public long HandoffRevision{get;set;}public Guid? BatchId{get;set;}public List<Guid>ItemIds{get;set;}=[];public RfqPreparationStatus Status{get;set;}public bool AutoRefreshAttachments{get;set;}public Dictionary<Guid,bool>Inclusion{get;set;}=[];public string InputFingerprint{get;set;}="";public string Failure{get;set;}="";
 /// <summary>
 /// For the same project, the inherited ids are the items marked included plus current items with
 /// no exclusion entry, and the new ids are added to them.
 /// </summary>
 public static void Add(ProjectState state,IEnumerable<Guid>ids)
  {var current=state.Procurement.CurrentRfq;var inherited=current?.ProjectId==state.ProjectId?current.Inclusion.Where(pair=>pair.Value).Select(pair=>pair.Key).Concat(current.ItemIds.Where(id=>current.Inclusion.GetValueOrDefault(id,true))):[];Start(state,inherited.Concat(ids).Distinct().ToArray());}
 public static void Start(ProjectState state,IEnumerable<Guid>ids){
  // Ids are deduplicated and sorted, and Guid.Empty is dropped, so the comparison below ignores
  // order.
  var requested=ids.Where(id=>id!=Guid.Empty).Distinct().Order().ToList();var current=state.Procurement.CurrentRfq;
  if(current?.ProjectId==state.ProjectId&&current.ItemIds.Order().SequenceEqual(requested))return;
  if(current?.ProjectId==state.ProjectId)
  {
   // Every known id is rewritten, including previous keys, current items and quotation-center
   // items, so anything not requested is marked excluded rather than forgotten.
   foreach(var id in current.Inclusion.Keys.Concat(current.ItemIds).Concat(state.Procurement.QuotationCenterItems.Select(i=>i.CanonicalItemId)).Concat(requested).Distinct().ToArray())
    current.Inclusion[id]=requested.Contains(id);
   // Bumping Revision and clearing the fingerprint make earlier results fail Matches. The
   // increments wrap on overflow. An empty selection goes to Idle, any other to Stale.
   current.ItemIds=requested;current.HandoffRevision=unchecked(current.HandoffRevision+1);current.Revision=unchecked(current.Revision+1);current.InputFingerprint="";current.Failure="";current.Status=requested.Count==0?RfqPreparationStatus.Idle:RfqPreparationStatus.Stale;return;
  }
  // A missing context or one from another project is replaced, and the batch and vendor selections
  // are reset.
  state.Procurement.CurrentRfq=new RfqWorkspaceContext{ProjectId=state.ProjectId,ItemIds=requested};state.Procurement.ActiveBatchId=null;state.Procurement.SelectedVendorIds.Clear();state.Procurement.SelectedVendorFamilyKeys.Clear();
 }
 public static string Fingerprint(ProjectState state,IEnumerable<Guid>ids,IEnumerable<string>vendors)
 {
  var selected=ids.Distinct().Order().ToArray();
  // Ids, vendors and overrides are sorted before serializing, so the uppercase hex hash does not
  // depend on input order.
  return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new{source=PrepareRFQFromSelectedItemsEngine.SourceFingerprint(state,selected),selected,market=state.Procurement.Market,language=state.Procurement.EmailLanguage,vendors=vendors.Order().ToArray(),identity=state.OutputIdentity,families=state.Procurement.RfqFamilyOverrides.Where(o=>selected.Contains(o.BoqItemId)).OrderBy(o=>o.BoqItemId),items=state.Procurement.RfqItemOverrides.Where(o=>selected.Contains(o.BoqItemId)).OrderBy(o=>o.BoqItemId)}))));
 }
 /// <summary>
 /// True only while this object is still the current context and its id, revision and fingerprint
 /// all match.
 /// </summary>
 public bool Matches(ProjectState state,Guid contextId,long revision,string fingerprint)=>state.Procurement.CurrentRfq==this&&ProjectId==state.ProjectId&&Id==contextId&&Revision==revision&&InputFingerprint==fingerprint;
}
