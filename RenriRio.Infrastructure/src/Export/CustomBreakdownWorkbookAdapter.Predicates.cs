/*
 * Holds the state and predicates used to export a custom breakdown workbook by reading and
 * rewriting its SpreadsheetML parts. DependencyScope walks formula dependencies breadth-first:
 * AddRange expands each referenced range on a non-visible sheet into single addresses, records
 * them in required and queues any it has not seen. DependencySheetFilter then tests cells against
 * that required set. SheetPartResolver maps sheet names to worksheet part paths. BlockShiftScope
 * moves references and anchors inside the item block by offset, and SharedHelperScope gathers
 * helper cells while rejecting references to old item rows or blocks.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
namespace RenriRio.Infrastructure.Export;
internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Has no fields, so the one shared Instance can supply all of these predicates.
    /// </summary>
    [Serializable]
    private sealed class Lambdas
    {
        public static readonly Lambdas Instance = new Lambdas();
        /// <summary>
        /// Delegates to CompanyItemLayoutDetector.Term with the listed English and Arabic overhead
        /// and markup words, and Term decides how x is matched.
        /// </summary>
        internal bool IsOverheadTerm(string x) => CompanyItemLayoutDetector.Term(x,
            "overhead","overheads","o/h","profit","wastage","waste","transportation","handling",
            "storage","tools","equipments","testing","hse","risk","vat","ربح","هالك","مصاريف");
        internal bool IsIncluded(AnalysisComponentResult c) => c.Included;
        internal XElement CloneElement(XElement c) => new XElement(c);
        /// <summary>
        /// In SpreadsheetML, a defined name without localSheetId has workbook scope rather than
        /// sheet scope.
        /// </summary>
        internal bool HasNoLocalSheetId(XElement n) => n.Attribute("localSheetId") == null;
        internal string CellReference(XElement c) => (string)c.Attribute("r")!;
    }
    /// <summary>
    /// The queue holds (sheet, address) pairs still to visit, and required collects the addresses
    /// already reached on each sheet.
    /// </summary>
    private sealed class DependencyScope
    {
        public Dictionary<string,string> rels;
        public ZipArchive zip;
        public Dictionary<string,string> parts;
        public ISet<string> visibleSheets;
        public Dictionary<string,HashSet<string>> required;
        public Queue<(string,string)> queue;
        /// <summary>
        /// Resolves the sheet's relationship id through rels and throws KeyNotFoundException when
        /// the id is absent.
        /// </summary>
        internal string RelationshipTarget(XElement sheet) => rels[(string)sheet.Attribute(Office + "id")!];
        internal XDocument LoadPart(KeyValuePair<string,string> pair) => Load(zip, pair.Value);
        internal void AddRange(string sheetName, string first, string last) {
            // Sheets that have no part or are already visible need no per-cell tracking.
            if (!parts.ContainsKey(sheetName) || visibleSheets.Contains(sheetName)) return;
            // A single-cell reference passes a null last, so first serves as both corners.
            if (!TryA1(first, out var a) || !TryA1(last ?? first, out var b)) return;
            // The product is computed in long. A1:J1000 is exactly 10000 cells and passes, while
            // A1:Z500 is 13000 and throws.
            if ((long)(Math.Abs(a.Column - b.Column) + 1) * (Math.Abs(a.Row - b.Row) + 1) > 10000) throw new InvalidDataException("Template formula dependency range is too large for safe isolation: " + sheetName + "!" + first + (last==null?String.Empty:":" + last));
            if (!required.TryGetValue(sheetName,out var set)) required[sheetName] = set = new(StringComparer.OrdinalIgnoreCase);
            // Min and Max accept corners in either order. Only newly added addresses are queued,
            // so each cell is visited once and circular references terminate.
            for (int r = Math.Min(a.Row,b.Row); r <= Math.Max(a.Row,b.Row); r++) for (int c = Math.Min(a.Column,b.Column); c <= Math.Max(a.Column,b.Column); c++) { var address = Address(r,c); if (set.Add(address)) queue.Enqueue((sheetName,address)); }
        }
        internal bool IsVisibleOrRequired(KeyValuePair<string,string> pair) => visibleSheets.Contains(pair.Key)||required.ContainsKey(pair.Key);
    }
    private sealed class DependencySheetFilter
    {
        public string dependency;
        public DependencyScope scope;
        internal bool IsDependencySheet(XElement sheet) => string.Equals((string)sheet.Attribute("name")!, dependency, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Indexes required[dependency] directly, so it throws if that sheet was never added.
        /// </summary>
        internal bool IsNotRequired(XElement cell) => !scope.required[dependency].Contains((string)cell.Attribute("r")!);
    }
    private sealed class SheetPartResolver
    {
        public HashSet<string> names;
        /// <summary>
        /// Joins each sheet's r:id to a normalized relationship target and keeps only the sheets
        /// listed in names. Duplicate relationship Ids or duplicate sheet names make ToDictionary
        /// throw.
        /// </summary>
        internal Dictionary<string,string> ResolveSheetParts(ZipArchive zip) { var book = Load(zip,"xl/workbook.xml"); var rels = Load(zip,"xl/_rels/workbook.xml.rels"); var targets = rels.Root!.Elements(Package+"Relationship").ToDictionary(n=>(string)n.Attribute("Id")!,n=>NormalizeWorksheetTarget((string)n.Attribute("Target")!)); return book.Descendants(Main+"sheet").Where(sheet=>names.Contains((string)sheet.Attribute("name")!)).ToDictionary(sheet=>(string)sheet.Attribute("name")!,sheet=>targets[(string)sheet.Attribute(Office+"id")!],StringComparer.OrdinalIgnoreCase); }
    }
    private sealed class BlockShiftScope
    {
        public CompanyItemLayout layout;
        public ManualPricingResetPlan resetPlan;
        public int offset;
        public XElement data;
        /// <summary>
        /// Rows without r fail the check, and both block boundary rows count as inside.
        /// </summary>
        internal bool IsInBlock(XElement row) => row.Attribute("r") is not null && (int?)row.Attribute("r") >= layout.Block.FirstRow && (int?)row.Attribute("r") <= layout.Block.LastRow;
        /// <summary>
        /// A row moves by offset only when it lies inside the block and either ar is false or its
        /// address is in resetPlan.PerItem. For example, with block 10–20 and offset 11, row 12
        /// with ar false becomes row 23.
        /// </summary>
        internal string ShiftReference(int c, int r, bool ac, bool ar) => Address(((!ar || resetPlan.PerItem.Contains(Address(r,c))) && r >= layout.Block.FirstRow && r <= layout.Block.LastRow) ? r + offset : r, c, ac, ar);
        /// <summary>
        /// A null anchor writes nothing.
        /// </summary>
        internal void WriteAnchor(CompanyCell? anchor, string value) { if (anchor is not null) SetText(data, anchor.Row + offset, anchor.Column, value); }
    }
    private sealed partial class SharedHelperScope
    {
        public int prototype;
        public CompanyItemLayout layout;
        public HashSet<string> required;
        public Queue<string> queue;
        public string name;
        internal void RequireAddress(string address) {
            // Removing the dollar signs makes $B$5 and B5 share the same key.
            var parsed = QsFormula.ParseAddress(address.Replace("$","",StringComparison.Ordinal));
            if (parsed.Row == prototype) throw new InvalidDataException("Template shared helper depends on the old item. Review the representative block.");
            if (layout.OldBlocks.Any(block => block.Contains(parsed.Row, parsed.Column))) throw new InvalidDataException("Template formula references another old priced item. Review its calculation block.");
            string normalized = Address(parsed.Row, parsed.Column);
            // Only new addresses are queued, so each helper cell is processed once.
            if (required.Add(normalized)) queue.Enqueue(normalized);
        }
        /// <summary>
        /// A missing r casts to null, which never equals prototype.
        /// </summary>
        internal bool IsPrototypeRow(XElement row) => (int?)row.Attribute("r")==prototype;
        internal bool IsNamedSheet(XElement s) => string.Equals((string)s.Attribute("name")!,name,StringComparison.OrdinalIgnoreCase);
    }
}
