namespace RenriRio.Core.Classification;

/// <summary>Normalized technical attributes of one cost line.</summary>
public sealed record CostTechnicalAttributes(string NormalizedDescription,string Material,string Size,string Capacity,
    string Rating,string Voltage,string Power,string Unit,string Currency);
