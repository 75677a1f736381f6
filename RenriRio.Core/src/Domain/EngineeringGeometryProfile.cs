/*
 * Holds geometry features in metres, each with optional length, area and evidence, and groups them
 * with a list of evidence still missing.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringGeometryFeature(
    string EntityId,
    EngineeringGeometryRole Role,
    string Name,
    IReadOnlyList<EngineeringPoint> MetrePoints,
    double? MeasuredLengthMetres,
    double? AreaSquareMetres,
    EngineeringEvidenceReference Evidence);

public sealed record EngineeringGeometryProfile(
    IReadOnlyList<EngineeringGeometryFeature> Features,
    IReadOnlyList<string> MissingEvidence)
{
    /// <summary>
    /// A single shared instance with two empty, non-null lists.
    /// </summary>
    public static EngineeringGeometryProfile Empty { get; } =
        new(Array.Empty<EngineeringGeometryFeature>(), Array.Empty<string>());
}
