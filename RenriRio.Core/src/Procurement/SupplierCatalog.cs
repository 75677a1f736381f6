/*
 * Composes single-vendor RFQ email drafts and cleans up their text, and builds a searchable
 * supplier directory from contacts and capabilities backed by official, current evidence. It also
 * holds plain records for country compliance settings and reported vendor data problems.
 * Requirement profiles are loaded once, from an embedded JSON resource, when the composer type is
 * first initialized. SupplierReadiness predicates decide which contacts and capabilities a
 * directory entry may expose. SupplierDirectoryIndex builds every entry once in its constructor
 * and groups the entries by normalized country, and Search only filters those prebuilt entries.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

// Language-aware, selected-item-only, single-vendor email composer.
public sealed class SelectedItemsRFQEmailComposer{private static RfqRequirementProfile[] Load(){using var s=typeof(SelectedItemsRFQEmailComposer).Assembly.GetManifestResourceStream("RenriRio.Core.Procurement.email-profiles.v1.json")??throw new InvalidDataException("RFQ requirement profiles missing.");return JsonSerializer.Deserialize<RfqRequirementProfile[]>(s)??[];} public static IReadOnlyList<RfqRequirementProfile> Profiles{get;}=Load();
/// <summary>
/// Arabic is used only when language is exactly "ar"; any other value gives English text. The body
/// comes from RfqGeneratedContent.Initialize, and the signature is added after a newline only when
/// it is non-empty.
/// </summary>
public RfqEmailDraft Compose(RfqRecord rfq,ProcurementScope scope,RfqRecipient recipient,string language){bool ar=language=="ar";
// Source item ids are the distinct BOQ ids across all RFQ items, so an id shared by two items is
// listed once.
var draft=new RfqEmailDraft{RfqId=rfq.Id,Recipient=recipient,Language=language,Subject=(ar?"طلب عرض فني ومالي":"Request for Technical & Commercial Quotation")+" — "+rfq.Reference,GeneratedSourceItemIds=rfq.Items.SelectMany(i=>i.BoqItemIds).Distinct().ToList(),Audit=[new QuotationAuditEntry{Action="EMAIL_GENERATED",Details=rfq.Reference+"; family="+scope.FamilyId+"; one vendor recipient"}]};
RfqGeneratedContent.Initialize(draft,RfqGeneratedContent.Section(rfq,scope,language),RfqGeneratedContent.Prefix(language),RfqGeneratedContent.Suffix(language)+(RfqGeneratedContent.Signature(rfq).Length>0?"\n"+RfqGeneratedContent.Signature(rfq):"")); return draft;}
/// <summary>
/// Requirements takes the first profile whose Families contains the family and falls back to the
/// last profile. In ExpandTemplate, a blank SupplierName or ContactName becomes the language's
/// salutation fallback, and other null values become empty, so "Dear {{ContactName}}," with ""
/// becomes "Dear Sir/Madam,".
/// </summary>
public static string[] Requirements(string family,string language="en"){var profile=Profiles.FirstOrDefault(p=>p.Families.Contains(family))??Profiles.Last();return language=="ar"?profile.ArabicRequirements:profile.Requirements;} public static string ExpandTemplate(string value,IReadOnlyDictionary<string,string> replacements,string language){string fallback=language=="ar"?"السادة / السيدات":"Sir/Madam";foreach(var item in replacements){var replacement=item.Value;if((item.Key.Equals("SupplierName",StringComparison.OrdinalIgnoreCase)||item.Key.Equals("ContactName",StringComparison.OrdinalIgnoreCase))&&string.IsNullOrWhiteSpace(replacement))replacement=fallback;value=value.Replace("{{"+item.Key+"}}",replacement??string.Empty,StringComparison.Ordinal);}
 // Any placeholder left without a matching key is removed, leaving its surrounding spaces behind.
 value=System.Text.RegularExpressions.Regex.Replace(value,@"\{\{[^{}]+\}\}",string.Empty,System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 // Removes spaces or tabs before punctuation, including the Arabic comma, so the "Dear ," left by
 // step 16 becomes "Dear,".
 value=System.Text.RegularExpressions.Regex.Replace(value,@"[ \t]+([,.;:،])","$1",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 // Case-insensitive and per line, this turns a bare "Dear," into a greeting using the fallback,
 // and it also drops the line's leading whitespace.
 value=System.Text.RegularExpressions.Regex.Replace(value,@"(?im)^\s*Dear\s*,","Dear "+fallback+",",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 // Only lines that end in spaces or tabs are trimmed and rewritten with Environment.NewLine; other
 // line endings stay as they are.
 value=System.Text.RegularExpressions.Regex.Replace(value,@"[ \t]+\r?\n",Environment.NewLine,System.Text.RegularExpressions.RegexOptions.CultureInvariant);
 return value.Trim();}
/// <summary>
/// The check also matches the appended sentences themselves, so calling this twice adds the
/// sentence only once.
/// </summary>
public static string EnsureAttachmentSentence(string body,string language){string sentence=language=="ar"?"مرفق ملف طلب الأسعار الذي يحتوي على البنود المحددة.":"Please find attached the RFQ workbook containing the selected items.";return body.Contains("RFQ workbook",StringComparison.OrdinalIgnoreCase)||body.Contains("ملف طلب الأسعار",StringComparison.Ordinal)?body:body.TrimEnd()+Environment.NewLine+Environment.NewLine+sentence;}
/// <summary>
/// Placeholders are replaced first. Then the literal text of rfq.CreatedBy is replaced by the
/// identity's name, or by its DisplayLine when the RFQ has no company, and then rfq.Company is
/// replaced. The length checks matter because string.Replace throws on an empty old value.
/// </summary>
public static void ApplyIdentity(RfqEmailDraft draft,RfqRecord rfq,EngineerIdentity identity){string Refresh(string value){value=value.Replace("{{EngineerName}}",identity.FullName,StringComparison.Ordinal).Replace("{{CompanyName}}",identity.CompanyName,StringComparison.Ordinal);if(rfq.CreatedBy.Length>0)value=value.Replace(rfq.CreatedBy,rfq.Company.Length==0?identity.DisplayLine:identity.FullName,StringComparison.Ordinal);if(rfq.Company.Length>0)value=value.Replace(rfq.Company,identity.CompanyName,StringComparison.Ordinal);return value;}
 // An incomplete identity leaves the draft unchanged; otherwise both the plain and the HTML bodies
 // are rewritten.
 if(!identity.IsComplete)return;draft.Body=Refresh(draft.Body);draft.BodyHtml=Refresh(draft.BodyHtml);}}

/// <summary>
/// Evidence counts as official only when it is verified-official, comes from an official source, is
/// current at the given time, and has an absolute http or https URL.
/// </summary>
public static class SupplierReadiness{public static bool Official(VerificationEvidence e,DateTimeOffset at)=>e.Status==ContactVerification.VerifiedOfficial&&e.IsOfficialSource&&e.IsCurrent(at)&&Uri.TryCreate(e.SourceUrl,UriKind.Absolute,out var u)&&u.Scheme is"http"or"https";
 /// <summary>
 /// A contact with no country inherits the vendor's country before normalizing, and the result is
 /// compared against the already-normalized country.
 /// </summary>
 public static bool Local(VendorContact c,VendorRecord v,string country)=>ProcurementMarkets.Normalize(c.Country.Length>0?c.Country:v.Country)==country; public static bool Active(VendorContact c)=>c.IsActive&&!c.RemovedByUser&&!c.DoNotContact&&c.ContactClassification==VendorContactClassification.BUSINESS_CONTACT;
 /// <summary>
 /// Each channel needs its own evidence: email uses Evidence and WhatsApp uses WhatsAppEvidence.
 /// </summary>
 public static bool Email(VendorContact c,DateTimeOffset at)=>Active(c)&&CountryAwareManufacturerVendorEngine.UsableEmail(c.Email)&&Official(c.Evidence,at); public static bool WhatsApp(VendorContact c,DateTimeOffset at)=>Active(c)&&VendorContactPresentation.UsableWhatsApp(c.WhatsApp)&&Official(c.WhatsAppEvidence,at);}
/// <summary>
/// Ready needs both channels. The index leaves both blank unless the vendor evidence is official
/// and at least one family exists, so Ready implies both conditions too.
/// </summary>
public sealed record SupplierDirectoryEntry(VendorRecord Vendor,string Country,string[] Families,string Email,string WhatsApp,string Evidence,string SearchText)
{public bool Ready=>Email.Length>0&&WhatsApp.Length>0;public string Status=>Ready?"RFQ-ready · official email + WhatsApp":"Research candidate · incomplete contact verification";
 public string Name=>Vendor.SupplierName;public string FamilyText=>string.Join(" · ",Families);}
public sealed class SupplierDirectoryIndex
{public IReadOnlyList<SupplierDirectoryEntry> Entries{get;} private readonly Dictionary<string,SupplierDirectoryEntry[]> _markets;
 /// <summary>
 /// Priority ranks quotation or project departments 0, sales or commercial 1, and everything else
 /// 2; the first test wins, so "Project Sales" ranks 0. Only capabilities with official evidence
 /// are kept, and they are grouped by vendor id.
 /// </summary>
 public SupplierDirectoryIndex(IEnumerable<VendorRecord> vendors,VendorIntelligenceData intelligence,DateTimeOffset? at=null){static int Priority(VendorContact c)=>c.Department.Contains("quotation",StringComparison.OrdinalIgnoreCase)||c.Department.Contains("project",StringComparison.OrdinalIgnoreCase)?0:c.Department.Contains("sales",StringComparison.OrdinalIgnoreCase)||c.Department.Contains("commercial",StringComparison.OrdinalIgnoreCase)?1:2;var now=at??DateTimeOffset.UtcNow;var capabilities=intelligence.Capabilities.Where(c=>SupplierReadiness.Official(c.Evidence,now)).ToLookup(c=>c.VendorId);
 // Inactive, deleted and do-not-contact vendors are skipped. Email comes from the best-ranked
 // qualifying local contact (ties keep contact order), and WhatsApp from the first qualifying one.
 // Families are the distinct, sorted ids in the vendor's own market. The evidence text lists
 // source URLs and dates for the vendor and the chosen contacts, then one line per
 // email-qualifying contact. SearchText is uppercased so Search can compare ordinally.
 Entries=[.. vendors.Where(v=>v.IsActive&&v.DeletedAtUtc is null&&!v.DoNotContact).Select(v=>{var country=ProcurementMarkets.Normalize(v.Country);var localContacts=v.Contacts.Where(c=>SupplierReadiness.Local(c,v,country)).ToArray();var c=localContacts.Where(c=>SupplierReadiness.Email(c,now)).OrderBy(Priority).FirstOrDefault();var wa=localContacts.FirstOrDefault(c=>SupplierReadiness.WhatsApp(c,now));var families=capabilities[v.Id].Where(c=>ProcurementMarkets.Normalize(c.Market)==country).Select(c=>c.FamilyId).Distinct().Order().ToArray();bool ready=SupplierReadiness.Official(v.Evidence,now)&&families.Length>0;return new SupplierDirectoryEntry(v,country,families,ready?c?.Email??"":"",ready?wa?.WhatsApp??"":"",string.Join("\n",new[]{v.Evidence,c?.Evidence,wa?.WhatsAppEvidence}.Where(e=>e is not null).Select(e=>$"{e!.SourceUrl} · {e.LastVerifiedAtUtc:yyyy-MM-dd}"))+"\n"+
string.Join("\n",localContacts.Where(c=>SupplierReadiness.Email(c,now)).OrderBy(Priority).Select(c=>$"{c.Department}: {c.Email} · {c.Telephone} · {c.Evidence.SourceUrl} · {c.Evidence.LastVerifiedAtUtc:yyyy-MM-dd}")),string.Join(" ",new[]{v.SupplierName,v.Brands,v.City,v.Website,string.Join(" ",localContacts.Select(c=>c.Email)),string.Join(" ",families),string.Join(" ",families.Select(id=>DynamicFamilyCatalog.Default.ById(id)).Where(d=>d is not null).Select(d=>string.Join(" ",d!.Name.En,d.Name.Ar,string.Join(" ",d.Aliases))))}).ToUpperInvariant());}).OrderBy(v=>v.Name,StringComparer.CurrentCultureIgnoreCase)];
 // Market lookup ignores case on top of normalization.
 _markets=Entries.GroupBy(e=>e.Country).ToDictionary(g=>g.Key,g=>g.ToArray(),StringComparer.OrdinalIgnoreCase);}
 /// <summary>
 /// An unknown country yields an empty result rather than all entries. Query terms are split on
 /// spaces and each must appear in SearchText, so an empty query filters nothing. Discipline
 /// matches family ids that start with the discipline plus a hyphen, such as "X" matching "X-1".
 /// The limit applies after filtering and keeps name order.
 /// </summary>
 public IReadOnlyList<SupplierDirectoryEntry> Search(string country="",string family="",string discipline="",string query="",bool readyOnly=false,int limit=int.MaxValue){var scope=country.Length>0?_markets.GetValueOrDefault(ProcurementMarkets.Normalize(country))??[]:Entries;var terms=query.ToUpperInvariant().Split(' ',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);return scope.Where(e=>(!readyOnly||e.Ready)&&(family.Length==0||e.Families.Contains(family,StringComparer.Ordinal))&&(discipline.Length==0||e.Families.Any(f=>f.StartsWith(discipline+"-",StringComparison.Ordinal)))&&terms.All(t=>e.SearchText.Contains(t,StringComparison.Ordinal))).Take(limit).ToArray();}}
public sealed class CountryComplianceProfile
{
    public string Country { get; set; } = "";
    public bool AllowNamedCorporateDefault { get; set; }
    public bool AllowUnknownVerifiedDefault { get; set; } = true;
    /// <summary>
    /// Defaults to one year of contact retention.
    /// </summary>
    public int ContactRetentionDays { get; set; } = 365;
    public bool RequireOfficialBusinessSource { get; set; }
    public bool RequireLogoProvenance { get; set; } = true;
    public bool SeparateVendorEmails { get; set; } = true;
    public bool EngineerControlsSending { get; set; } = true;
}

public sealed class VendorDataIssue
{
    /// <summary>
    /// Each new instance gets a fresh id, and ReportedAtUtc is stamped with the UTC time of
    /// construction unless it is set afterward.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid VendorId { get; set; }
    public string Reason { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTimeOffset ReportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Source { get; set; } = "Engineer Entry";
}
