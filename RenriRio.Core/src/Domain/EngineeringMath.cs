namespace RenriRio.Core.Domain;

/// <summary>
/// Z defaults to 0, so points built from X and Y alone lie on a flat plane.
/// </summary>
public readonly record struct EngineeringPoint(double X, double Y, double Z = 0);

/// <summary>Scale provenance. Unknown or estimated scale must not be treated as validated pipe geometry.</summary>
public sealed record EngineeringDrawingScale(double? MetresPerDrawingUnit, bool Validated, double Confidence, string Evidence);
