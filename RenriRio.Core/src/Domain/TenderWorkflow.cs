namespace RenriRio.Core.Domain;

public sealed record CompanyWorkbookSchema(int Version, string Fingerprint, IReadOnlyList<CompanySheetSchema> Sheets, IReadOnlyList<string> DefinedNames, IReadOnlyDictionary<string, string> ResourceHashes);
/// <summary>
/// Snapshots an item's eleven rate factors and overhead flag so they can be copied between
/// BoqItems; Freight pairs with TransportationRate and Site with HseQaQcBimRate.
/// </summary>
public sealed record TenderFactorValues(decimal Vat, decimal Freight, decimal Storage, decimal Waste, decimal Tools, decimal Plant, decimal Testing, decimal Site, decimal Risk, decimal Overhead, decimal Margin)
{
    /// <summary>
    /// Stays true when the record is built directly rather than through Capture.
    /// </summary>
    public bool HasConfiguredOverhead { get; init; } = true;

    public static TenderFactorValues Capture(BoqItem item) => new(item.VatRate, item.TransportationRate, item.StorageHandlingRate, item.WastageRate, item.ToolsRate, item.PlantEquipmentRate, item.TestingRate, item.HseQaQcBimRate, item.RiskContingencyRate, item.OverheadsRate, item.TargetProfitMarginRate)
    {
        HasConfiguredOverhead = item.HasConfiguredOverhead
    };

    /// <summary>
    /// Mirrors Capture field for field, so applying a captured value to another item makes its
    /// factors and overhead flag match the source item.
    /// </summary>
    public void Apply(BoqItem item)
    {
        item.VatRate = Vat;
        item.TransportationRate = Freight;
        item.StorageHandlingRate = Storage;
        item.WastageRate = Waste;
        item.ToolsRate = Tools;
        item.PlantEquipmentRate = Plant;
        item.TestingRate = Testing;
        item.HseQaQcBimRate = Site;
        item.RiskContingencyRate = Risk;
        item.OverheadsRate = Overhead;
        item.TargetProfitMarginRate = Margin;
        item.HasConfiguredOverhead = HasConfiguredOverhead;
    }
}
public sealed record ConstructionDocumentAssessment(string Category, string Discipline, string System, string Stage, decimal Confidence, bool Conflicting, bool NeedsContent, string Reason, string DocumentKind = "")
{
    /// <summary>
    /// Confidence 0.70 with a non-empty category and no conflict qualifies, while 0.69 or any
    /// conflict fails; NeedsContent is not checked.
    /// </summary>
    public bool CanOrganize => Category.Length > 0 && Confidence >= 0.70m && !Conflicting;
}
