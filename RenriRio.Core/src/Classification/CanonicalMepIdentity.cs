/*
 * An immutable record holding one MEP item's canonical key and its descriptive parts, compared by
 * value.
 */
namespace RenriRio.Core.Classification;

public sealed record CanonicalMepIdentity(
    string CanonicalKey,
    string System,
    string Section,
    string Family,
    string ItemType,
    string Material,
    string Application,
    string SizeOrCapacity,
    string PressureOrRating,
    string TechnicalQualifiers,
    string NormalizedDescription);
