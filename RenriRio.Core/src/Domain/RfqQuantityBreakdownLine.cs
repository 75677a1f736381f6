/*
 * Mutable row that links one BOQ item to the file, sheet and row it was read from, and carries its
 * location, unit and quantity for an RFQ breakdown.
 */
using System;

namespace RenriRio.Core.Domain;

public sealed class RfqQuantityBreakdownLine
{
    public Guid BoqItemId { get; set; }
    public string SourceFile { get; set; } = string.Empty;
    public string SourceRelativePath { get; set; } = string.Empty;
    public string SourceSheet { get; set; } = string.Empty;
    public int SourceRow { get; set; }
    public string Location { get; set; } = string.Empty;
    public string BoqItemNumber { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string Remarks { get; set; } = string.Empty;
}
