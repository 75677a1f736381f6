using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// An item's procurement-facing description.
/// The override beats the original description, which beats the export description;
/// the remaining technical fields are appended once, comparing case-insensitively
/// against what is already there.
/// </summary>
public static class RfqItemContent
{
    public static string Description(RfqItemRecord item)
    {
        string value = (string.IsNullOrWhiteSpace(item.RfqDescriptionOverride)
            ? (string.IsNullOrWhiteSpace(item.OriginalDescription) ? item.ExportDescription : item.OriginalDescription)
            : item.RfqDescriptionOverride).Trim();
        // Identical extras are added once, and any already contained in the text, ignoring case,
        // are skipped.
        foreach (string extra in new[] { item.EffectiveRfqSize, item.Material, item.PressureOrRating, item.Specification, item.TechnicalNotes, item.ManufacturerPreference, item.BrandPreference }.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal))
            if (!value.Contains(extra.Trim(), StringComparison.OrdinalIgnoreCase)) value += "\n" + extra.Trim();
        return value;
    }
}
