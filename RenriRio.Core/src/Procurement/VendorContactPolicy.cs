/*
 * Decides whether a vendor contact may be used automatically, turns verification evidence into a
 * status and a display label, and builds the contact block shown for a vendor recommendation.
 * Create filters the vendor's contacts and keeps only details whose evidence is current at one
 * shared instant. Summary then renders those fields as display text.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;
public static class VendorContactPolicy

{

 /// <summary>
 /// Checks run in order and any failure returns false. Personal contacts are always refused.
 /// Named-corporate and unknown contacts need the profile's matching allowance. If the profile
 /// requires an official source, vendor-provided evidence also passes.
 /// </summary>
 public static bool CanAutoRoute(VendorRecord vendor, VendorContact contact, CountryComplianceProfile profile)

 { if (vendor.DoNotContact || contact.DoNotContact || contact.RemovedByUser || !contact.IsActive) return false; if (contact.ContactClassification==VendorContactClassification.PERSONAL_CONTACT) return false; if (contact.ContactClassification==VendorContactClassification.NAMED_CORPORATE_CONTACT && !profile.AllowNamedCorporateDefault) return false; if (contact.ContactClassification==VendorContactClassification.UNKNOWN_CONTACT && !profile.AllowUnknownVerifiedDefault) return false; if (profile.RequireOfficialBusinessSource && !contact.Evidence.IsOfficialSource && !contact.Evidence.IsVendorProvided) return false; return true; }

 /// <summary>
 /// Unverified evidence scoring 0.60 or more becomes LIKELY_VERIFIED, so 0.59 stays UNVERIFIED.
 /// Verified evidence is checked against the given time, defaulting to now.
 /// </summary>
 public static VendorVerificationStatus Status(VerificationEvidence evidence,bool removed=false,DateTimeOffset? at=null)

 { if(removed)return VendorVerificationStatus.REMOVED; if(!evidence.IsVerified) return evidence.ConfidenceScore>=0.60m?VendorVerificationStatus.LIKELY_VERIFIED:VendorVerificationStatus.UNVERIFIED; return evidence.IsCurrent(at??DateTimeOffset.UtcNow)?VendorVerificationStatus.VERIFIED:VendorVerificationStatus.OUTDATED; }

 /// <summary>
 /// Engineer-sourced evidence gets its own label before Status is consulted, and both
 /// LIKELY_VERIFIED and UNVERIFIED show as "Source not verified". EngineerEntry builds evidence of
 /// that engineer kind, marked as imported but unverified.
 /// </summary>
 public static string DisplayStatus(VerificationEvidence evidence,bool removed=false)

 => removed ? "Removed" : evidence.SourceKind==VendorSourceKind.ENGINEER_MANUAL_ENTRY || evidence.SourceType.Contains("Engineer",StringComparison.OrdinalIgnoreCase) ? evidence.IsVerified ? "Engineer-confirmed contact" : "Engineer-added contact · Needs verification" : Status(evidence) switch { VendorVerificationStatus.VERIFIED=>"Verified", VendorVerificationStatus.OUTDATED=>"Needs verification", _=>"Source not verified" }; public static VerificationEvidence EngineerEntry(string reference="Engineer Entry")=>new(){SourceType="Engineer Entry",SourceKind=VendorSourceKind.ENGINEER_MANUAL_ENTRY,SourceReference=reference,SourceTitle="Engineer Entry",Status=ContactVerification.ImportedUnverified}; }

 public sealed record VendorContactPresentation(string Email,string WhatsApp,string Office,string Mobile,string Website,string Source)

 {

  /// <summary>
  /// Only e-mail and WhatsApp count as contact routes here, so an office number alone still
  /// produces the notice.
  /// </summary>
  public string Missing => Email.Length>0||WhatsApp.Length>0?"":"NO VERIFIED CONTACT AVAILABLE";

  /// <summary>
  /// Empty parts are dropped, and the notice sits between the WhatsApp and Office lines.
  /// </summary>
  public string Summary => string.Join("\n",new[]{Email.Length>0?$"E-Mail · {Email}  •  RFQ default":"",WhatsApp.Length>0?$"WhatsApp · {WhatsApp}  •  optional":"",Missing,Office.Length>0?$"Office · {Office}":"",Mobile.Length>0?$"Mobile · {Mobile}":"",Website.Length>0?$"Website · {Website}":""}.Where(s=>s.Length>0));

  /// <summary>
  /// Needs exactly one '+', at the start, and 8 to 15 digits. For example, "+49 (30) 123-4567" has
  /// 11 digits and passes.
  /// </summary>
  public static bool UsableWhatsApp(string value) => value.StartsWith('+') && Enumerable.Count(value,char.IsAsciiDigit) is >= 8 and <= 15 && value.All(c=>char.IsAsciiDigit(c) || c is '+' or '-' or ' ' or '(' or ')') && value.Count(c=>c=='+')==1;



  public static VendorContactPresentation Create(VendorRecommendation result,DateTimeOffset? at=null)

  { var now=at??DateTimeOffset.UtcNow;

   // Evidence counts only if it is current and names a URL or reference.
   bool Current(VerificationEvidence e)=>e.IsCurrent(now)&&(!string.IsNullOrWhiteSpace(e.SourceUrl)||!string.IsNullOrWhiteSpace(e.SourceReference));

   // A contact with no family ids serves every family. It matches the market through its own
   // country, falling back to the vendor's, through its coverage markets, or by being global.
   var contacts=result.Vendor.Contacts.Where(c=>!result.Vendor.DoNotContact&&!c.DoNotContact&&!c.RemovedByUser&&c.ContactClassification!=VendorContactClassification.PERSONAL_CONTACT&&c.IsActive&&(c.FamilyIds.Count==0||c.FamilyIds.Contains(result.FamilyId)||c.FamilyIds.Contains(result.MatchedFamilyId))&&(ProcurementMarkets.Normalize(c.Country.Length>0?c.Country:result.Vendor.Country)==result.Market||c.CoverageMarkets.Select(ProcurementMarkets.Normalize).Contains(result.Market)||c.IsGlobal)).ToArray();

   // The recommended contact's e-mail is shown only if that contact survived the filter above.
   var selected=result.Contact!=null&&contacts.Contains(result.Contact)&&Current(result.Contact.Evidence)&&CountryAwareManufacturerVendorEngine.UsableEmail(result.Contact.Email)?result.Contact.Email:"";

   var withVerifiedWhatsApp=contacts.FirstOrDefault(c=>Current(c.WhatsAppEvidence)&&UsableWhatsApp(c.WhatsApp));

   // The recommended contact is sorted first, so its phone numbers win over other contacts'.
   var sameContactDetails=contacts.Where(c=>Current(c.Evidence)).OrderByDescending(c=>c==result.Contact).ToArray();

   var website=Current(result.Vendor.Evidence)&&Uri.TryCreate(result.Vendor.Website,UriKind.Absolute,out var site)&&site.Scheme is "https" or "http"?result.Vendor.Website:"";

   // Source lines come from every contact with current main or WhatsApp evidence, and duplicate
   // lines are removed.
   return new(selected,withVerifiedWhatsApp?.WhatsApp??"",sameContactDetails.FirstOrDefault(c=>c.Telephone.Length>0)?.Telephone??"",sameContactDetails.FirstOrDefault(c=>c.Mobile.Length>0)?.Mobile??"",website,string.Join("\n",contacts.Where(c=>Current(c.Evidence)||Current(c.WhatsAppEvidence)).Select(c=>$"{c.Department} · {c.Evidence.SourceReference} {c.Evidence.SourceUrl} · {c.Evidence.LastVerifiedAtUtc:yyyy-MM-dd}"+(c.WhatsApp.Length>0?$"\nWhatsApp evidence: {c.WhatsAppEvidence.SourceReference} {c.WhatsAppEvidence.SourceUrl} · {c.WhatsAppEvidence.LastVerifiedAtUtc:yyyy-MM-dd}":"")).Distinct()));

  }

 }
