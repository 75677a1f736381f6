/*
 * Builds an in-memory procurement registry from a JSON vendor directory embedded in the assembly.
 * Entries are grouped by manufacturer. Each group yields one manufacturer record. Each entry and
 * market pair yields a vendor with that market's contacts and one capability per family id. All
 * ids are hashed from fixed strings, so every call produces the same ids and later merges can
 * match on them. Finally the bundled supplier evidence is merged in, with the registry's own
 * vendor list and intelligence object passed as the merge target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
namespace RenriRio.Infrastructure.Persistence;
public static class BuiltInVendorDirectory
{
    public static ProcurementRegistryStore.Registry Create()
    {
        // Deserialize yields null only for a literal JSON null, which is turned into an error
        // here. The text comes from the Lazy field, so the resource is read once and then reused
        // by later calls.
        var pack = JsonSerializer.Deserialize<Pack>(Json.Value) ?? throw new InvalidDataException("Invalid vendor directory.");
        // Every evidence record gets confidence 1 and takes its captured and verified times from
        // the pack. Contacts adjust some of these fields afterwards with a with-expression.
        VerificationEvidence Evidence(string url, string reference) => new()
        {
            SourceType = "Official manufacturer directory", SourceKind = VendorSourceKind.OfficialBusinessRegistry,
            SourceTitle = "Official product / market directory", IsOfficialSource = true, ConfidenceScore = 1,
            SourceUrl = url, SourceReference = reference, CapturedAtUtc = pack.VerifiedAtUtc,
            LastVerifiedAtUtc = pack.VerifiedAtUtc, Status = ContactVerification.VerifiedOfficial
        };
        var registry = new ProcurementRegistryStore.Registry();
        // An entry with an empty ManufacturerKey forms its own group under its Key. For example,
        // entries "a" and "b" with ManufacturerKey "x" become one manufacturer, "manufacturer:x".
        // An entry "c" with no ManufacturerKey becomes "manufacturer:c".
        foreach (var manufacturerEntries in pack.Entries.GroupBy(e => e.ManufacturerKey.Length == 0 ? e.Key : e.ManufacturerKey))
        {
            // The group's first entry alone supplies the name, website and logo. Brands are
            // deduplicated ignoring case, while family ids and markets are deduplicated ordinally.
            var first = manufacturerEntries.First();
            var manufacturerId = Id($"manufacturer:{manufacturerEntries.Key}");
            registry.Intelligence.Manufacturers.Add(new ManufacturerRecord
            {
                Id = manufacturerId, Name = first.Name, NormalizedName = first.Name.ToUpperInvariant(),
                OfficialWebsite = first.ProductUrl,
                LogoPath = first.LogoAsset.Length > 0 ? $"pack://application:,,,/Assets/Vendors/{first.LogoAsset}" : "",
                LogoSource = first.LogoAsset.Length > 0 ? "Official company website" : "",
                LogoSourceUrl = first.LogoSourceUrl,
                LogoVerificationStatus = first.LogoAsset.Length > 0 ? VendorVerificationStatus.OfficialEvidence : VendorVerificationStatus.NeedsReview,
                Brands = [.. manufacturerEntries.SelectMany(e => e.Brands).Distinct(StringComparer.OrdinalIgnoreCase)],
                FamilyIds = [.. manufacturerEntries.SelectMany(e => e.FamilyIds).Distinct()],
                SupportedMarkets = [.. manufacturerEntries.SelectMany(e => e.Markets).Select(m => m.Market).Distinct()],
                Evidence = Evidence(first.ProductUrl, $"Bundled directory {pack.Version}; product-family evidence.")
            });
            // One vendor is made per entry per market, so an entry listing three markets gives
            // three vendors.
            foreach (var entry in manufacturerEntries)
            foreach (var market in entry.Markets)
            {
                var vendorId = Id($"vendor:{entry.Key}:{market.Market}");
                // Currency uses Single, which throws if the market's ISO code is absent from
                // ProcurementMarkets.All or appears there twice. Discipline is Mechanical when
                // every family id starts with "M-". It is Electrical when every one starts with
                // "E-", and Unknown when they are mixed. An entry with no family ids counts as
                // Mechanical, because All is true on an empty set.
                var vendor = new VendorRecord
                {
                    Id = vendorId, VendorCode = $"DIR-{entry.Key.ToUpperInvariant()}-{market.Market}",
                    SupplierName = entry.Name, Country = market.Market,
                    City = entry.Contacts.FirstOrDefault(c => c.Market == market.Market)?.City ?? "",
                    Website = market.Url, VendorType = entry.VendorType,
                    Currency = ProcurementMarkets.All.Single(m => m.Iso == market.Market).Currency,
                    Brands = string.Join(", ", entry.Brands), PackageScope = string.Join(", ", entry.FamilyIds),
                    Discipline = entry.FamilyIds.All(f => f.StartsWith("M-", StringComparison.Ordinal)) ? MepDiscipline.Mechanical : entry.FamilyIds.All(f => f.StartsWith("E-", StringComparison.Ordinal)) ? MepDiscipline.Electrical : MepDiscipline.Unknown,
                    CoverageArea = "Official market directory; confirm the exact product, local seller and availability.",
                    Evidence = Evidence(market.Url, $"Market listing; product evidence: {entry.ProductUrl}"),
                    UpdatedAtUtc = pack.VerifiedAtUtc
                };
                // Only contacts tagged with this market are attached. The contact id includes the
                // email, so two contacts in one market with the same email get the same id.
                foreach (var c in entry.Contacts.Where(c => c.Market == market.Market))
                    vendor.Contacts.Add(new VendorContact
                    {
                        Id = Id($"contact:{entry.Key}:{market.Market}:{c.Email}"), Email = c.Email,
                        Country = market.Market, VendorId = vendorId, VendorName = entry.Name, Manufacturer = first.Name,
                        City = c.City, FirstSeenDate = pack.VerifiedAtUtc, ContactClassification = VendorContactClassification.BUSINESS_CONTACT,
                        Name = $"Published {c.Department}", Department = c.Department, Telephone = c.Telephone,
                        Region = c.City, FamilyIds = [.. entry.FamilyIds], Evidence = Evidence(c.SourceUrl, "Public business contact on the official website; mailbox delivery is not tested.") with { SourceKind = VendorSourceKind.ExplicitPublicWebBusinessEmail, SourceTitle = "Official business contacts", CapturedAtUtc = c.VerifiedAt ?? pack.VerifiedAtUtc, LastVerifiedAtUtc = c.VerifiedAt ?? pack.VerifiedAtUtc }
                    });
                registry.Vendors.Add(vendor);
                // One capability is made per family id. Materials are copied only for the "M-PIPE"
                // family.
                foreach (var family in entry.FamilyIds)
                    registry.Intelligence.Capabilities.Add(new VendorCapability
                    {
                        Id = Id($"capability:{entry.Key}:{market.Market}:{family}"), VendorId = vendorId,
                        FamilyId = family, Market = market.Market, ManufacturerId = manufacturerId,
                        SupportedMaterials = family == "M-PIPE" ? [.. entry.Materials] : [],
                        Evidence = Evidence(entry.ProductUrl, $"Market evidence: {market.Url}; directory {pack.Version}")
                    });
            }
        }
        var local = SupplierEvidencePipeline.Bundled();
        ProcurementRegistryStore.MergeInto(new ProjectState { Vendors = registry.Vendors, Procurement = new() { Intelligence = registry.Intelligence } }, local);
        return registry;
    }
    /// <summary>
    /// Takes the first 16 bytes of a SHA-256 of the prefixed UTF-8 text as the Guid. Equal inputs
    /// always give equal ids, and the prefix keeps these ids apart from other hashed ids.
    /// </summary>
    private static Guid Id(string value) => new(SHA256.HashData(Encoding.UTF8.GetBytes("MEPX:vendor-directory:v1:" + value)).AsSpan(0, 16));
    /// <summary>
    /// Throws InvalidDataException when the embedded resource name does not resolve.
    /// </summary>
    private static readonly Lazy<string> Json = new(() => { using var s = typeof(BuiltInVendorDirectory).Assembly.GetManifestResourceStream("RenriRio.Infrastructure.Data.Seed.vendor-directory.v1.json") ?? throw new InvalidDataException("The bundled vendor directory is missing."); using var r = new StreamReader(s); return r.ReadToEnd(); });
    /// <summary>
    /// These are JSON shapes read with default options, so property names must match
    /// case-sensitively. Properties missing from the JSON keep the defaults set here.
    /// </summary>
    private sealed class Pack { public string Version { get; set; } = ""; public DateTimeOffset VerifiedAtUtc { get; set; } public Entry[] Entries { get; set; } = []; }
    private sealed class Entry { public string Key { get; set; } = ""; public string ManufacturerKey { get; set; } = ""; public string Name { get; set; } = ""; public string VendorType { get; set; } = "Manufacturer / official market directory"; public string LogoAsset { get; set; } = ""; public string LogoSourceUrl { get; set; } = ""; public string ProductUrl { get; set; } = ""; public string[] Brands { get; set; } = []; public string[] FamilyIds { get; set; } = []; public string[] Materials { get; set; } = []; public MarketEntry[] Markets { get; set; } = []; public ContactEntry[] Contacts { get; set; } = []; }
    private sealed class MarketEntry { public string Market { get; set; } = ""; public string Url { get; set; } = ""; }
    /// <summary>
    /// Department defaults to "Sales". A null VerifiedAt falls back to the pack's VerifiedAtUtc.
    /// </summary>
    private sealed class ContactEntry { public string Market { get; set; } = ""; public string Email { get; set; } = ""; public string Department { get; set; } = "Sales"; public string Telephone { get; set; } = ""; public string City { get; set; } = ""; public string SourceUrl { get; set; } = ""; public DateTimeOffset? VerifiedAt { get; set; } }
}
