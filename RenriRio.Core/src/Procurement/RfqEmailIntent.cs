namespace RenriRio.Core.Procurement;

/// <summary>
/// Content for one quotation request email; size range and quantity are free text, so a range or a
/// catalogue code both fit.
/// </summary>
public sealed record RfqEmailIntent(
    string ProcurementFamily,
    string TechnicalQualifier,      // e.g. "chilled-water centrifugal chiller"
    string SizeRange,               // e.g. "CYL41" or "200-400 USRt"
    string QuantitySummary,         // e.g. "2 EA"
    string[] RequiredInformation,
    string ProjectName,
    string Currency,
    string VendorName,
    string ContactName,
    string Language
);
