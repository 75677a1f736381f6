namespace RenriRio.Core.Analysis;

/// <summary>
/// A group of electrical points as priced in the BOQ (unit and quantity), with the
/// number of physical points it stands for and where it sits (building, floor, zone).
/// </summary>
public sealed record ElectricalPointGroup(
    string Id,
    string Name,
    string BoqUnit,
    decimal BoqQuantity,
    int PhysicalPoints,
    string Building,
    string Floor,
    string Zone);
