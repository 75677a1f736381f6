/*
 * Stores a vendor registry as JSON under the root's Data folder. Every read overlays the built-in
 * vendor directory on what was loaded. A static semaphore serializes loads and saves. A save
 * re-reads the file, replaces one vendor along with its capabilities and channels, bumps the
 * revision, then writes a temp file and moves it over the target. MergeInto reconciles incoming
 * vendors and manufacturers with existing ones and remaps ids, so capabilities and channels point
 * at the surviving records.
 */
using System.IO;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

namespace RenriRio.Infrastructure.Persistence;
public sealed class ProcurementRegistryStore
{
    /// <summary>
    /// Gate is static, so it is shared by every instance in the process, even those with different
    /// roots.
    /// </summary>
    private readonly string _root; private static readonly SemaphoreSlim Gate = new(1, 1);
    public ProcurementRegistryStore(string root) => _root = root;
    private string FilePath => Path.Combine(_root, "Data", "procurement-registry-v1.json");
    public async Task<Registry> LoadAsync(CancellationToken token = default) { await Gate.WaitAsync(token); try { return await ReadAsync(token); } finally { Gate.Release(); } }
    private async Task<Registry> ReadAsync(CancellationToken token)
    {
        Registry data;
        // With no file, the registry starts empty but still receives the built-in directory below.
        if (!File.Exists(FilePath)) data = new();
        else
        {
            await using var input = File.OpenRead(FilePath);
            data = await JsonSerializer.DeserializeAsync<Registry>(input, cancellationToken: token) ?? throw new InvalidDataException("Vendor registry is empty or unreadable.");
        }
        // The directory is rebuilt and merged on every read. Because the merge targets the loaded
        // data, saves also write the directory vendors to disk.
        MergeInto(new ProjectState { Vendors = data.Vendors, Procurement = new() { Intelligence = data.Intelligence } }, BuiltInVendorDirectory.Create());
        return data;
    }

    public async Task SaveVendorAsync(VendorRecord vendor, VendorIntelligenceData data, CancellationToken token = default)
    {
        // The wait happens before try, so a cancelled wait never reaches Release. The Guid in the
        // name keeps concurrent temp files distinct, which FileMode.CreateNew below relies on.
        await Gate.WaitAsync(token); var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var registry = await ReadAsync(token);
            registry.Vendors.RemoveAll(v => v.Id == vendor.Id); registry.Vendors.Add(vendor);
            foreach (var source in data.Manufacturers)
            {
                var old = registry.Intelligence.Manufacturers.FirstOrDefault(m => m.Id == source.Id); if (old is not null) registry.Intelligence.Manufacturers.Remove(old); registry.Intelligence.Manufacturers.Add(source);
            }
            // Only capabilities and channels belonging to this vendor are taken from data. Those
            // of other vendors are ignored.
            registry.Intelligence.Capabilities.RemoveAll(c => c.VendorId == vendor.Id); registry.Intelligence.Capabilities.AddRange(data.Capabilities.Where(c => c.VendorId == vendor.Id));
            registry.Intelligence.Channels.RemoveAll(c => c.VendorId == vendor.Id); registry.Intelligence.Channels.AddRange(data.Channels.Where(c => c.VendorId == vendor.Id));
            registry.Intelligence.Revision++;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The using block closes the stream before the Move. Without that, the file would
            // still be open when it is replaced.
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) await JsonSerializer.SerializeAsync(output, registry, cancellationToken: token);
            // Replaces the target in one move. The finally block then deletes the temp file only
            // if the move did not happen.
            File.Move(temp, FilePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); Gate.Release(); }
    }
    public static void MergeInto(ProjectState state, Registry registry)
    {
        var vendorIds = new Dictionary<Guid, Guid>();
        foreach (var vendor in registry.Vendors)
        {
            var existing = state.Vendors.FirstOrDefault(v => v.Id == vendor.Id || ProcurementMarkets.Normalize(v.Country) == ProcurementMarkets.Normalize(vendor.Country) && v.SupplierName.Trim().Equals(vendor.SupplierName.Trim(), StringComparison.OrdinalIgnoreCase) && Host(v.Website).Length > 0 && Host(v.Website) == Host(vendor.Website));
            // Records which id survives, so capabilities and channels can be remapped below.
            vendorIds[vendor.Id] = existing?.Id ?? vendor.Id;
            if (existing is null) { state.Vendors.Add(vendor); continue; }
            foreach (var contact in vendor.Contacts)
            {
                var existingContact = existing.Contacts.FirstOrDefault(c => c.Id == contact.Id || (c.Email.Length > 0 && c.Email.Equals(contact.Email, StringComparison.OrdinalIgnoreCase)));
                if (existingContact is null) { contact.VendorId = existing.Id; existing.Contacts.Add(contact); continue; }
                // An existing contact only gains WhatsApp details when it has none, nothing is
                // overridden, removed or marked do-not-contact, and both readiness checks pass.
                // Its other fields are never changed here.
                if (!existing.ManualOverride && !existingContact.ManualOverride && !existingContact.RemovedByUser && !existingContact.DoNotContact &&
                    SupplierReadiness.Local(existingContact, existing, ProcurementMarkets.Normalize(contact.Country)) &&
                    existingContact.WhatsApp.Length == 0 && SupplierReadiness.WhatsApp(contact, DateTimeOffset.UtcNow))
                { existingContact.WhatsApp = contact.WhatsApp; existingContact.WhatsAppEvidence = contact.WhatsAppEvidence; }
            }
        }
        var intelligence = state.Procurement.Intelligence;
        var manufacturerIds = new Dictionary<Guid, Guid>();
        foreach (var manufacturer in registry.Intelligence.Manufacturers)
        {
            // Manufacturers match by id or by trimmed name ignoring case.
            var existing = intelligence.Manufacturers.FirstOrDefault(m => m.Id == manufacturer.Id || m.Name.Trim().Equals(manufacturer.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            manufacturerIds[manufacturer.Id] = existing?.Id ?? manufacturer.Id;
            if (existing is null) intelligence.Manufacturers.Add(manufacturer);
        }
        foreach (var capability in registry.Intelligence.Capabilities)
        {
            // The vendor id is remapped before the duplicate check, so even skipped incoming
            // capabilities are modified.
            capability.VendorId = vendorIds.GetValueOrDefault(capability.VendorId, capability.VendorId);
            var alreadyKnown = intelligence.Capabilities.Any(c => c.Id == capability.Id);
            if (alreadyKnown) continue;
            if (capability.ManufacturerId is { } manufacturerId) capability.ManufacturerId = manufacturerIds.GetValueOrDefault(manufacturerId, manufacturerId);
            intelligence.Capabilities.Add(capability);
        }
        foreach (var channel in registry.Intelligence.Channels)
        {
            channel.VendorId = vendorIds.GetValueOrDefault(channel.VendorId, channel.VendorId);
            var alreadyKnown = intelligence.Channels.Any(c => c.Id == channel.Id);
            if (alreadyKnown) continue;
            channel.ManufacturerId = manufacturerIds.GetValueOrDefault(channel.ManufacturerId, channel.ManufacturerId);
            intelligence.Channels.Add(channel);
        }
    }
    internal static string Host(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant().Replace("www.", "", StringComparison.Ordinal) : "";
    public sealed class Registry { public int SchemaVersion { get; set; } = 1; public List<VendorRecord> Vendors { get; set; } = []; public VendorIntelligenceData Intelligence { get; set; } = new(); }
}
