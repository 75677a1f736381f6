/*
 * Holds per-item edits keyed by BoqItemId: one type reassigns an item's family with a reason, the
 * other overrides its group, description, size, quantity, notes and preferences.
 */
using System;

namespace RenriRio.Core.Procurement;

public sealed class RfqFamilyOverride
{
    public Guid BoqItemId { get; set; }
    public string FamilyId { get; set; } = "";
    public string Reason { get; set; } = "Engineer RFQ correction";
    /// <summary>
    /// Set once when the object is created; later property changes leave it untouched.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class RfqItemOverride
{
    public Guid BoqItemId { get; set; }
    public string GroupName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Size { get; set; } = "";
    /// <summary>
    /// Nullable, so an unset quantity stays distinct from zero.
    /// </summary>
    public decimal? Quantity { get; set; }
    public string TechnicalNotes { get; set; } = "";
    public string SupplierNotes { get; set; } = "";
    public string ManufacturerPreference { get; set; } = "";
    public string BrandPreference { get; set; } = "";
    public string CustomGroupKey { get; set; } = "";
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
