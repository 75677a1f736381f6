/*
 * Vendor data model in which a vendor record owns a list of contacts, and its contact-facing
 * properties are computed from whichever contact counts as primary instead of being stored.
 * System.Text.Json skips those computed members, so only the contact list and the plain fields are
 * persisted, and each read recomputes the values from the current list. Contacts carry their own
 * flags, evidence and market lists alongside the record's, and nothing in these classes keeps the
 * two levels in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using RenriRio.Core.Procurement;

namespace RenriRio.Core.Domain;

public sealed class VendorContact
{
    /// <summary>
    /// Every new instance gets a fresh Guid, and a deserialiser that sets Id replaces it with the
    /// stored value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string JobTitle { get; set; } = string.Empty;
    public string Telephone { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = "";
    public string VendorName { get; set; } = "";
    public bool IsPrimary { get; set; }
    public string City { get; set; } = "";
    public VendorContactClassification ContactClassification { get; set; }
    /// <summary>
    /// New contacts start as business communication contacts and as active unless a caller or
    /// stored data sets otherwise.
    /// </summary>
    public string ContactType { get; set; } = "Business communication";
    public string WhatsApp { get; set; } = "";
    public VerificationEvidence WhatsAppEvidence { get; set; } = new();
    public Guid VendorId { get; set; }
    public DateTimeOffset? FirstSeenDate { get; set; }
    public string Country { get; set; } = "";
    public string Region { get; set; } = "";
    public string Department { get; set; } = "";
    public string SecondaryEmail { get; set; } = "";
    public List<string> FamilyIds { get; set; } = new();
    public List<string> Brands { get; set; } = new();
    public string Language { get; set; } = "";
    public List<string> CoverageMarkets { get; set; } = new();
    public bool IsActive { get; set; } = true;
    public bool ManualOverride { get; set; }
    public bool RemovedByUser { get; set; }
    public bool DoNotContact { get; set; }
    public VerificationEvidence Evidence { get; set; } = new();
    public bool IsGlobal { get; set; }
}

public sealed class VendorRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string VendorCode { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public MepDiscipline Discipline { get; set; }
    public string PackageScope { get; set; } = string.Empty;
    public string Brands { get; set; } = string.Empty;
    public List<VendorContact> Contacts { get; set; } = new();

    [JsonIgnore]
    public VendorContact? PrimaryContact => Contacts.FirstOrDefault(contact => contact.IsPrimary) ?? Contacts.FirstOrDefault();

    /// <summary>
    /// Gives an empty string instead of null when there is no contact, and the telephone, mobile
    /// and email accessors below use the same fallback.
    /// </summary>
    [JsonIgnore]
    public string ContactPerson => PrimaryContact?.Name ?? string.Empty;
    /// <summary>The form two addresses are compared in: trimmed and lower case.</summary>
    public static string NormalisedEmail(string? email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    [JsonIgnore]
    public string Telephone => PrimaryContact?.Telephone ?? string.Empty;

    [JsonIgnore]
    public string Mobile => PrimaryContact?.Mobile ?? string.Empty;

    [JsonIgnore]
    public string Email => PrimaryContact?.Email ?? string.Empty;

    /// <summary>
    /// Text form of IsActive: true gives Active and false gives Inactive.
    /// </summary>
    [JsonIgnore]
    public string StatusText => IsActive ? "Active" : "Inactive";

    public bool DoNotContact { get; set; }
    public bool ManualOverride { get; set; }
    public string Website { get; set; } = string.Empty;

    public string Country { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// New records start with EGP as their currency, while stored records keep the code they were
    /// saved with.
    /// </summary>
    public string Currency { get; set; } = "EGP";
    public string PaymentTerms { get; set; } = string.Empty;
    public string TypicalDeliveryPeriod { get; set; } = string.Empty;
    public string QuotationValidity { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public List<string> SourceDocumentPaths { get; set; } = new();
    public List<VendorDataIssue> DataIssues { get; set; } = new();
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Both timestamps are taken when the object is constructed, so a new record starts with nearly
    /// equal created and updated times, and nothing here moves UpdatedAtUtc on later edits.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string LogoSource { get; set; } = "";
    public string LogoSourceUrl { get; set; } = "";
    public VendorVerificationStatus LogoVerificationStatus { get; set; }
    public string LegalName { get; set; } = "";
    public string VendorType { get; set; } = "Supplier";
    public string Region { get; set; } = "";
    public List<string> CoverageMarkets { get; set; } = new();
    public string CoverageArea { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public VerificationEvidence Evidence { get; set; } = new();
    public Guid? ParentVendorId { get; set; }
    public bool EngineerPreferred { get; set; }
    public DateTimeOffset? DeletedAtUtc { get; set; }
    public List<QuotationAuditEntry> AuditTrail { get; set; } = new();
}
