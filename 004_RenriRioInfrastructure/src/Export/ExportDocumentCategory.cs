namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Enum values are ordered; appending keeps existing numeric values stable if categories are stored
/// or serialized as integers.
/// </summary>
public enum ExportDocumentCategory { Drawing, Specification, Vendor, Rfq, PriceList, Quotation }
