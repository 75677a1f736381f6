using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// A manufacturer in the vendor intelligence: its brands, the product families it makes, the
/// markets it sells in, its official website and logo, and the evidence behind them.
/// </summary>
public sealed class ManufacturerRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string NormalizedName { get; set; } = "";
    public List<string> Brands { get; set; } = [];
    public List<string> FamilyIds { get; set; } = [];
    public List<string> SupportedMarkets { get; set; } = [];
    public string OfficialWebsite { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string LogoSource { get; set; } = "";
    public string LogoSourceUrl { get; set; } = "";
    public VendorVerificationStatus LogoVerificationStatus { get; set; }
    public VerificationEvidence Evidence { get; set; } = new();
    public bool IsActive { get; set; } = true;
}
