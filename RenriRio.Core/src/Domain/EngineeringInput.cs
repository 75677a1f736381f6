namespace RenriRio.Core.Domain;

/// <summary>
/// One engineering input with its source evidence attached.
/// </summary>
public sealed record EngineeringInput(
    string Key,
    decimal? Value,
    string Unit,
    EngineeringEvidenceReference Evidence,
    string Assumption = "");
