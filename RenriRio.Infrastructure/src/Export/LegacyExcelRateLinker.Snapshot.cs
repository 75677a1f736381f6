/*
 * Captures workbook state as an ordered string array: the file format first, then two entries per
 * worksheet, so a three-sheet book yields seven strings. Each sheet's used range is read as
 * spreadsheet XML and normalized. Cells that the patches touch lose both formula and value, while
 * other formula cells keep only their formula. Each sheet's page setup is recorded as a second
 * entry. Every intermediate COM object is passed through scope.Keep.
 */
using System.Globalization;
using RenriRio.Core.Diagnostics;
using Microsoft.CSharp.RuntimeBinder;
using System.IO.Compression;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class LegacyExcelRateLinker
{
    private static string[] Snapshot(object book, IReadOnlyList<Patch> patches, ComScope scope)
               {
                       using var snapshotTiming = PipelineTiming.Measure("Legacy Excel full preservation snapshot");
                       XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
                       // Each patch contributes up to three (sheet, row, column) keys: its source
                       // row at Column and at AmountColumn, and its added header row at
                       // AmountColumn; duplicates collapse in the set.
                       var sourceCells = patches.SelectMany(p => new[] { (p.Source.SourceSheet, p.Source.SourceRow, p.Column), (p.Source.SourceSheet, p.Source.SourceRow, p.AmountColumn), (p.Source.SourceSheet, p.AddedHeaderRow, p.AmountColumn) }).ToHashSet();
                       var originals = new List<string>();
                       dynamic sheets = scope.Keep(((dynamic)book).Worksheets);
                       originals.Add(Convert.ToString(((dynamic)book).FileFormat, CultureInfo.InvariantCulture));
                       // Sheet indexing is 1-based, so the loop runs from 1 to Count inclusive.
                       var count = (int)sheets.Count;
                       for (var sheetNumber = 1; sheetNumber <= count; sheetNumber++)
                       {
                                   dynamic sheet = scope.Keep(sheets[sheetNumber]);
                                   dynamic used = scope.Keep(sheet.UsedRange);
                                   var sheetName = (string)sheet.Name;
                                   XDocument document;
                                   using (PipelineTiming.Measure("Legacy Excel preservation XML read"))
                                   {
                                           document = XDocument.Parse((string)used.Value[11]);
                                   }
                                   NormalizeDefinedNameOrder(document, ss);
                                   NormalizeStyleIdentifiers(document, ss);
                                   // Both start one above the used range so unindexed rows and
                                   // cells advance to absolute positions; a range starting at C3
                                   // gives offsets 2 and 2.
                                   var rowIndex = (int)used.Row - 1;
                                   var rowOffset = (int)used.Row - 1;
                                   var columnOffset = (int)used.Column - 1;
                                   foreach (var row in document.Descendants(ss + "Row"))
                                   {
                                           // A missing Index makes the nullable sum null, so the
                                           // row falls back to previous plus one; Index 5 with
                                           // offset 2 gives row 7.
                                           rowIndex = (int?)row.Attribute(ss + "Index") + rowOffset ?? rowIndex + 1;
                                           var column = columnOffset;
                                           foreach (var cell in row.Elements(ss + "Cell"))
                                           {
                                                   column = (int?)cell.Attribute(ss + "Index") + columnOffset ?? column + 1;
                                                   if (sourceCells.Contains((sheetName, rowIndex, column)))
                                                   {
                                                               // Patched cells are stripped completely, so their
                                                               // content does not enter the snapshot.
                                                               cell.Attribute(ss + "Formula")?.Remove();
                                                               cell.Elements(ss + "Data").Remove();
                                                   }
                                                   else if (cell.Attribute(ss + "Formula") != null) cell.Elements(ss + "Data").Remove();
                                           }
                                   }
                                   // The Styles and Worksheet elements are serialized without
                                   // formatting and appended after the name and visibility.
                                   originals.Add(sheetName + "|" + sheet.Visible + "|" + string.Join("", document.Root.Elements().Where(element => element.Name == ss + "Styles" || element.Name == ss + "Worksheet").Select(element => element.ToString(SaveOptions.DisableFormatting))));
                                   dynamic setup = scope.Keep(sheet.PageSetup);
                                   // The page settings are joined in a fixed order, so the same
                                   // entry position always holds the same property.
                                   originals.Add(string.Join("|", new object[] { setup.PrintArea, setup.PrintTitleRows, setup.PrintTitleColumns, setup.Orientation, setup.PaperSize, setup.Zoom, setup.FitToPagesWide, setup.FitToPagesTall, setup.LeftMargin, setup.RightMargin, setup.TopMargin, setup.BottomMargin }));
                       }
                       return originals.ToArray();
               }
}
