/*
 * Turns a JSON array of supplier evidence entries into an in-memory procurement registry of
 * vendors, contacts and per-family capabilities. Import checks each entry against a fixed schema,
 * builds a key from country, web host and upper-cased name, and rejects entries that fail the
 * checks or repeat an earlier key. Every Guid is hashed from that key, so importing the same data
 * again gives the same ids. Bundled loads the embedded evidence pack, widens the approved families
 * with those from the embedded vendor directory, and throws if anything is rejected.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Persistence;

public static class SupplierEvidencePipeline
{
    /// <summary>
    /// Markets form the outer loop and families the inner one, so 2 markets and 3 families give 6
    /// phrases, grouped by market.
    /// </summary>
    public static IEnumerable<string> DiscoveryQueries(IEnumerable<string> families) =>
        ProcurementMarkets.All.SelectMany(m => families.Select(f => $"{m.Name} {f} supplier official sales email WhatsApp contact"));

    /// <summary>
    /// Passing at fixes the "now" used to reject future VerifiedAt values; it defaults to the
    /// current UTC time.
    /// </summary>
    public static Result Import(string json, IReadOnlySet<string> approvedFamilies, DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.UtcNow;
        var rejected = new List<string>();
        var registry = new ProcurementRegistryStore.Registry();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A JSON null array becomes an empty array, and a null Website, Email or WhatsApp becomes
        // an empty string, so the length checks below never see null.
        foreach (var entry in (JsonSerializer.Deserialize<Entry[]>(json) ?? []).Select(e => e with { Website = e.Website ?? "", Email = e.Email ?? "", WhatsApp = e.WhatsApp ?? "" }))
        {
            var country = ProcurementMarkets.Normalize(entry.Country);
            // Website may be empty only when ManufacturerLocator is set. Email and WhatsApp are
            // optional, but a non-empty value needs a usable format and an http(s) source. Every
            // family must be approved, and at least one is required.
            if (!ProcurementMarkets.All.Any(m => m.Iso == country) || string.IsNullOrWhiteSpace(entry.Name)
                || !Https(entry.Website) && (entry.Website.Length != 0 || !entry.ManufacturerLocator)
                || !Https(entry.MarketSource) || !Https(entry.ProductSource) || entry.Families.Length == 0
                || entry.Families.Any(f => !approvedFamilies.Contains(f)) || entry.VerifiedAt > now
                || entry.Email.Length > 0 && (!CountryAwareManufacturerVendorEngine.UsableEmail(entry.Email) || !Https(entry.EmailSource))
                || entry.AdditionalEmails.Any(c => !CountryAwareManufacturerVendorEngine.UsableEmail(c.Email) || !Https(c.SourceUrl))
                || entry.WhatsApp.Length > 0 && (!VendorContactPresentation.UsableWhatsApp(entry.WhatsApp) || !Https(entry.WhatsAppSource)))
            { rejected.Add($"{entry.Name} / {country}: invalid or incomplete evidence schema"); continue; }
            var key = $"{country}|{new Uri(entry.Website.Length > 0 ? entry.Website : entry.MarketSource).Host.ToLowerInvariant().Replace("www.", "", StringComparison.Ordinal)}|{entry.Name.Trim().ToUpperInvariant()}";
            // Keys compare ignoring case, so only the first entry with a given key is kept.
            if (!keys.Add(key)) { rejected.Add($"{entry.Name}: repeated supplier operation"); continue; }
            // Families that all start with "M-" map to Mechanical and all "E-" to Electrical;
            // mixed or other prefixes map to Utilities. VendorCode hashes the same "vendor" part
            // as Id, so it is the Id in N format.
            var vendor = new VendorRecord { Id = Id("vendor"), SupplierName = entry.Name.Trim(), Country = country, City = entry.City, Website = entry.Website, VendorCode = "EVID-" + Id("vendor").ToString("N"), VendorType = entry.VendorType, Currency = ProcurementMarkets.All.Single(m => m.Iso == country).Currency, Discipline = entry.Families.All(f => f.StartsWith("M-", StringComparison.Ordinal)) ? MepDiscipline.Mechanical : entry.Families.All(f => f.StartsWith("E-", StringComparison.Ordinal)) ? MepDiscipline.Electrical : MepDiscipline.Utilities, PackageScope = string.Join(", ", entry.Families), Evidence = Evidence(entry.MarketSource, "Local market presence"), UpdatedAtUtc = entry.VerifiedAt };
            // The primary contact is added even when Email is empty, and its email evidence is
            // then left empty.
            vendor.Contacts.Add(new VendorContact { Id = Id("contact:" + entry.Email.ToLowerInvariant()), VendorId = vendor.Id, VendorName = vendor.SupplierName, Country = country, City = entry.City, Name = "Official published business contact", Department = entry.Department, Email = entry.Email, Telephone = entry.Telephone, WhatsApp = entry.WhatsApp, ContactClassification = VendorContactClassification.BUSINESS_CONTACT, FirstSeenDate = entry.VerifiedAt, FamilyIds = entry.Families.ToList(), Evidence = entry.Email.Length > 0 ? Evidence(entry.EmailSource, "Official business email") : new(), WhatsAppEvidence = entry.WhatsApp.Length > 0 ? Evidence(entry.WhatsAppSource, "Explicit published business WhatsApp") : new() });
            // Extra emails are de-duplicated ignoring case and skip the primary email, so their
            // email-derived contact ids do not clash.
            foreach (var contact in entry.AdditionalEmails.DistinctBy(c => c.Email, StringComparer.OrdinalIgnoreCase).Where(c => !c.Email.Equals(entry.Email, StringComparison.OrdinalIgnoreCase)))
                vendor.Contacts.Add(new VendorContact { Id = Id("contact:" + contact.Email.ToLowerInvariant()), VendorId = vendor.Id, VendorName = vendor.SupplierName, Country = country, City = entry.City, Name = "Official published business contact", Department = contact.Purpose, Email = contact.Email, ContactClassification = VendorContactClassification.BUSINESS_CONTACT, FirstSeenDate = entry.VerifiedAt, FamilyIds = entry.Families.ToList(), Evidence = Evidence(contact.SourceUrl, contact.Purpose) });
            registry.Vendors.Add(vendor);
            // A family listed twice in one entry yields two capabilities with the same Id.
            foreach (var family in entry.Families) registry.Intelligence.Capabilities.Add(new VendorCapability { Id = Id("family:" + family), VendorId = vendor.Id, Market = country, FamilyId = family, Evidence = Evidence(entry.ProductSource, "Published product coverage") });
            // Marks all evidence as verified official with confidence 1, timestamped with the
            // entry's VerifiedAt.
            VerificationEvidence Evidence(string url, string purpose) => new() { Status = ContactVerification.VerifiedOfficial, IsOfficialSource = true, SourceKind = VendorSourceKind.OfficialWebsite, SourceType = entry.ManufacturerLocator ? "Official manufacturer partner locator" : "Reviewed official supplier website", SourceTitle = purpose, SourceUrl = url, SourceReference = "Public source verified; mailbox delivery and WhatsApp messaging not tested.", CapturedAtUtc = entry.VerifiedAt, LastVerifiedAtUtc = entry.VerifiedAt, ConfidenceScore = 1 };
            // Takes the first 16 bytes of a SHA-256 over a fixed prefix, the key and the part.
            Guid Id(string part) => new(SHA256.HashData(Encoding.UTF8.GetBytes($"MEPX:supplier-evidence:v1:{key}:{part}")).AsSpan(0, 16));
        }
        return new Result(registry, rejected);
    }

    public static ProcurementRegistryStore.Registry Bundled()
    {
        // A missing evidence resource stops the load with InvalidDataException.
        using var stream = typeof(SupplierEvidencePipeline).Assembly.GetManifestResourceStream("RenriRio.Infrastructure.Data.Seed.supplier-evidence.v1.json") ?? throw new InvalidDataException("Supplier evidence pack missing.");
        using var reader = new StreamReader(stream);
        var approved = new SelectedItemProcurementEngine().AvailableRfqFamilies.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        using var directory = typeof(SupplierEvidencePipeline).Assembly.GetManifestResourceStream("RenriRio.Infrastructure.Data.Seed.vendor-directory.v1.json")!;
        using var directoryDocument = JsonDocument.Parse(directory);
        // Approved families are the RFQ families plus every FamilyIds value in the directory's
        // Entries, compared ordinally.
        approved.UnionWith(directoryDocument.RootElement.GetProperty("Entries").EnumerateArray().SelectMany(e => e.GetProperty("FamilyIds").EnumerateArray().Select(f => f.GetString()!)));
        var result = Import(reader.ReadToEnd(), approved);
        // One rejected entry fails the whole bundled load, with all messages joined by semicolons.
        if (result.Rejected.Count > 0) throw new InvalidDataException(string.Join("; ", result.Rejected));
        return result.Registry;
    }
    /// <summary>
    /// Accepts any absolute URI whose scheme is http or https.
    /// </summary>
    internal static bool Https(string s) => Uri.TryCreate(s, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http";
    /// <summary>
    /// Optional fields have defaults, so JSON may leave them out.
    /// </summary>
    public sealed record Entry(string Name, string Country, string City, string Website, string MarketSource, string ProductSource, string[] Families, string Email, string EmailSource, string WhatsApp, string WhatsAppSource, DateTimeOffset VerifiedAt) { public string Telephone { get; init; } = ""; public string Department { get; init; } = "Commercial"; public string VendorType { get; init; } = "Supplier / official published evidence"; public bool ManufacturerLocator { get; init; } public BusinessEmail[] AdditionalEmails { get; init; } = []; }
    public sealed record BusinessEmail(string Email, string Purpose, string SourceUrl);
    public sealed record Result(ProcurementRegistryStore.Registry Registry, IReadOnlyList<string> Rejected);
}
