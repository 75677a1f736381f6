/*
 * Nested helper classes hold the state that the workbook export's lambdas share. They evaluate
 * company rate cells and defined names across sheets, appending labelled rate columns to a data
 * sheet, and building item and component XML. They also check commercial factor cells and remap
 * and evaluate formulas in a copied sample block. Each evaluating method passes itself or its
 * siblings back into CompanyFormulaEvaluator.Evaluate as callbacks for local references,
 * sheet-qualified references and names, so recursion runs through the evaluator. Computed results
 * are written back into the cell as a fresh v element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    private sealed partial class RequiredRow
    {
        /// <summary>
        /// Keeps the row's attributes and only those c children whose reference is required, each
        /// passed through CopyCell; any other child elements of the row are dropped.
        /// </summary>
        internal XElement Copy(XElement row)=>new XElement(Main+"row",row.Attributes(),row.Elements(Main+"c").Where(IsRequired).Select(CopyCell));

        internal bool IsRequired(XElement c)=>@required.Contains((string)c.Attribute("r"));
    }

    /// <summary>
    /// Resolves cells and defined names of a company workbook on demand, loading each sheet part
    /// the first time a reference reaches it.
    /// </summary>
    private sealed class CompanyRateContext
    {
        public Dictionary<string,string> parts;
        public string[] sheetOrder;
        public XDocument book;
        public HashSet<string> visiting;
        public CancellationToken token;
        /// <summary>
        /// Memo of finished cell results keyed by "sheet!address" after dollar signs are stripped;
        /// names are not memoized.
        /// </summary>
        public Dictionary<string,decimal> values;
        /// <summary>
        /// Per-sheet cell index by r attribute, case-insensitive, filled lazily by Ref.
        /// </summary>
        public Dictionary<string,Dictionary<string,XElement>> lookup;
        public Dictionary<string,string> sheets;
        public ZipArchive zip;
        public Dictionary<string,XDocument> documents;

        /// <summary>
        /// Dictionary indexer: an unknown relationship id throws KeyNotFoundException.
        /// </summary>
        internal string S(XElement s)=>parts[(string)s.Attribute(Office+"id")];

        internal decimal Name(string sheet,string name)
        {
            // A sheet absent from sheetOrder gives -1, so only a workbook-global definition can
            // match below.
            int local=Array.FindIndex(sheetOrder,s=>s.Equals(sheet,StringComparison.OrdinalIgnoreCase));
            var all=book.Descendants(Main+"definedName").Where(n=>string.Equals((string)n.Attribute("name"),name,StringComparison.OrdinalIgnoreCase)).ToArray();
            // A definition scoped to the sheet wins over a global one. SingleOrDefault throws if
            // two definitions share the same scope, and no match in either scope throws.
            var node=all.SingleOrDefault(n=>(int?)n.Attribute("localSheetId")==local)??all.SingleOrDefault(n=>n.Attribute("localSheetId")==null) ?? throw new InvalidDataException("Unresolved company named factor: "+name);
            // Names and cells count against the same 256-entry limit.
            string key=sheet+"!@"+name;if(visiting.Count>=256 || !visiting.Add(key)) throw new InvalidDataException("Circular or excessive named company dependency.");
            // Unqualified references inside the name resolve on the calling sheet. The finally
            // releases the key even when evaluation throws.
            try{return CompanyFormulaEvaluator.Evaluate(node.Value,a=>Ref(sheet,a),Ref,v=>Name(sheet,v));}finally{visiting.Remove(key);}
        }

        internal decimal Ref(string sheet,string address)
        {
            // Stripping dollar signs makes $A$1, A$1 and A1 share one cache key.
            token.ThrowIfCancellationRequested();address=address.Replace("$","",StringComparison.Ordinal);
            // The cache is consulted before the cycle guard, so a value already computed is reused
            // without re-entering visiting.
            string key=sheet+"!"+address;if(values.TryGetValue(key,out decimal cached))return cached;
            if(visiting.Count>=256) throw new InvalidDataException("Company rate dependency chain exceeds the safe calculation depth. Review the template.");
            if(!visiting.Add(key)) throw new InvalidDataException("Circular company rate dependency: "+key);
            if(!lookup.TryGetValue(sheet,out var cells))
            {
                if(!sheets.TryGetValue(sheet,out var path))throw new InvalidDataException("Missing company rate dependency sheet: "+sheet);
                // ToDictionary throws if two cells on the sheet share a reference, compared
                // case-insensitively.
                var dependent=Load(zip,path);documents.Add(sheet,dependent);lookup.Add(sheet,cells=dependent.Descendants(Main+"c").ToDictionary(x=>(string)x.Attribute("r"),StringComparer.OrdinalIgnoreCase));
            }
            // A reference to a cell that does not exist evaluates to 0.
            decimal total=0;
            if(cells.TryGetValue(address,out var cell))
            {
                var f=cell.Element(Main+"f");
                if(f!=null)
                {
                    // An f element without text, as a shared-formula follower carries, has nothing
                    // to evaluate here and is rejected.
                    if(string.IsNullOrWhiteSpace(f.Value))throw new InvalidDataException("Unresolved shared company formula: "+key);
                    total=CompanyFormulaEvaluator.Evaluate(f.Value,a=>Ref(sheet,a),Ref,v=>Name(sheet,v));
                    // The computed total replaces any stored cached value on the cell.
                    cell.Elements(Main+"v").Remove();cell.Add(new XElement(Main+"v",total.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    // String-typed cells count as 0, and so does an unparsable v, because TryParse
                    // sets total to 0 on failure.
                    var t=(string)cell.Attribute("t");if(t!="s"&&t!="inlineStr"&&t!="str")decimal.TryParse(cell.Element(Main+"v")?.Value,NumberStyles.Any,CultureInfo.InvariantCulture,out total);
                }
            }
            visiting.Remove(key);values[key]=total;return total;
        }
    }

    /// <summary>
    /// Appends one labelled column per rate to the data sheet: the label goes in row 1, the value
    /// or formula in the shared row, and column advances after each call.
    /// </summary>
    private sealed class RateColumns
    {
        public Dictionary<string,string> parts;
        public XElement data;
        public int column;
        public int row;
        public Dictionary<string,string> refs;
        public CustomTemplateRateTarget target;
        public XDocument document;
        public Placement placement;

        internal string SheetPath(XElement s)=>parts[(string)s.Attribute(Office+"id")];

        /// <summary>
        /// Returns the relative address of the new value cell. Reusing a label writes a new column
        /// and repoints refs to it.
        /// </summary>
        internal string Put(string label,decimal value=0m,string? formula=null)
        {
            int c=column++;
            SetText(data,1,c,label);
            refs[label]=Address(row,c,false,false);
            if(formula==null) SetNumber(data,row,c,value);
            else
            {
                var cell=EnsureCell(data,row,c);
                ClearCell(cell);
                cell.Add(new XElement(Main+"f",formula));
            }
            return refs[label];
        }

        internal string PutCost(string label,string bucket,decimal value)
        {
            // In a horizontal layout, a bucket with its own cost column other than the final-rate
            // column gets its value written on the target sheet. The data column then only links
            // to it by formula.
            if(placement.Layout.Horizontal && placement.Layout.CostColumns.TryGetValue(bucket,out int c) && c!=placement.Layout.FinalRate.Column)
            {
                // Item2 of ParseAddress is the row number.
                int targetRow=QsFormula.ParseAddress(target.CellReference).Item2;
                SetNumber(document.Root!.Element(Main+"sheetData")!,targetRow,c,value);
                // Apostrophes in the sheet name are doubled inside the quotes, so a sheet Q'1 is
                // referenced as 'Q''1'!.
                return Put(label,0m,"'"+target.SheetName.Replace("'","''",StringComparison.Ordinal)+"'!"+Address(targetRow,c,false,false));
            }
            return Put(label,value);
        }
    }

    private sealed class ItemExport
    {
        public CustomBreakdownTemplateDefinition definition;
        public CancellationToken token;
        public DynamicAnalysisBatch batch;

        internal Placement Place(DynamicGeneratedItem i)=>new Placement(i,SelectLayout(i,definition.Mapping.CompanyLayouts));

        /// <summary>
        /// Only components accepted by IsExportedComponent are exported; each component's label is
        /// rendered in the batch language.
        /// </summary>
        internal XElement Item(DynamicGeneratedItem i)=>new XElement(Mepx+"item",
            new XAttribute("id",i.Source.Id),
            new XAttribute("family",i.Resolved.Family.Id),
            new XAttribute("scope",i.Resolved.Identity.Scope),
            new XAttribute("country",i.Resolved.Identity.Country),
            new XAttribute("stage",i.Resolved.Identity.WorkStage),
            new XAttribute("directCost",i.Analysis.Calculation.DirectTotal),
            i.Analysis.Calculation.Components.Where(IsExportedComponent).Select(Component));

        internal XElement Component(AnalysisComponentResult c)=>new XElement(Mepx+"component",
            new XAttribute("id",c.Component.Id),
            new XAttribute("quantity",c.Quantity),
            new XAttribute("rate",c.UnitRate),
            c.Component.Label.Display(batch.Language));
    }

    private sealed class ArchiveScope
    {
        public ZipArchive zip;
        public ItemExport export;

        /// <summary>
        /// The pair's key is ignored; only the part path in Value is loaded.
        /// </summary>
        internal XDocument LoadPart(KeyValuePair<string,string> p)=>Load(zip,p.Value);
    }

    /// <summary>
    /// Validates the constant cells a company formula ultimately depends on, treating them as
    /// commercial factors.
    /// </summary>
    private sealed class FactorScope
    {
        public Dictionary<string,string> parts;
        public Dictionary<string,Dictionary<string,XElement>> sourceCells;
        public HashSet<(string,string)> visiting;
        public string[] strings;
        /// <summary>
        /// Collects every factor cell that was resolved without error.
        /// </summary>
        public HashSet<(string,string)> retained;
        public ArchiveScope archive;

        internal string SheetPath(XElement e)=>parts[(string)e.Attribute(Office+"id")];

        /// <summary>
        /// Unlike CompanyRateContext.Ref, a missing sheet or cell throws rather than yielding 0,
        /// results are not cached, and no name resolver is passed to the evaluator.
        /// </summary>
        internal decimal Factor(string sheet,string address)
        {
            archive.export.token.ThrowIfCancellationRequested();
            address=address.Replace("$","",StringComparison.Ordinal);
            var key=(sheet,address);
            if(!sourceCells.TryGetValue(sheet,out var cells) || !cells.TryGetValue(address,out var cell))
                throw new InvalidDataException("Missing company factor dependency: "+sheet+"!"+address);
            if(!visiting.Add(key)) throw new InvalidDataException("Circular company factor dependency.");
            decimal result;
            var f=cell.Element(Main+"f");
            if(f!=null) result=CompanyFormulaEvaluator.Evaluate(f.Value,a=>Factor(sheet,a),Factor,null);
            else
            {
                // A literal must parse and lie within 0 to 1 inclusive: 0.15 passes, while 15 or
                // 1.5 is rejected as a quantity or price.
                if(!decimal.TryParse(CellText(cell,strings),NumberStyles.Any,CultureInfo.InvariantCulture,out result) || result<0m || result>1m)
                    throw new InvalidDataException("Company formula depends on an old quantity/price instead of a commercial factor: "+sheet+"!"+address);
                var coordinate=QsFormula.ParseAddress(address);
                // Item1 is the column and Item2 the row, so label candidates are the two cells to
                // the left in the same row and the two cells above in the same column. For D10
                // that is B10, C10, D8 and D9.
                var labels=cells.Values.Where(x=>
                {
                    var a=QsFormula.ParseAddress((string)x.Attribute("r"));
                    return a.Item2==coordinate.Item2 && a.Item1<coordinate.Item1 && a.Item1>=coordinate.Item1-2 || a.Item1==coordinate.Item1 && a.Item2<coordinate.Item2 && a.Item2>=coordinate.Item2-2;
                }).Select(Text);
                // At least one nearby cell's text must be recognised by IsOverheadTerm.
                if(!labels.Any(Lambdas.Instance.IsOverheadTerm))
                    throw new InvalidDataException("Unidentified company factor at "+sheet+"!"+address+". Confirm its label in Advanced Setup.");
            }
            visiting.Remove(key);
            retained.Add(key);
            return result;
        }

        internal string Text(XElement x)=>CellText(x,strings);
    }

    private sealed class SheetGroupScope
    {
        public IGrouping<string,Placement> group;
        public FactorScope factors;

        /// <summary>
        /// Uses ordinal, case-sensitive string equality.
        /// </summary>
        internal bool IsGroupTarget(CustomTemplateRateTarget t)=>t.SheetName==group.Key;
    }

    /// <summary>
    /// Tracks the row where the template block begins, its header row and the row where the next
    /// item is written.
    /// </summary>
    private sealed class BlockScope
    {
        public int start;
        public int header;
        public int position;
        public SheetGroupScope sheet;

        internal bool RowFromStart(XElement r)=>(int?)r.Attribute("r")>=start;

        internal bool OutsideHeader(XElement c)=>QsFormula.ParseAddress((string)c.Attribute("r")).Item2!=header;

        /// <summary>
        /// A merge is kept if it ends at or after start, so merges straddling start are included.
        /// </summary>
        internal bool MergeEndsFromStart(XElement m)=>ParseRange((string)m.Attribute("ref")).LastRow>=start;

        internal bool FromStart(int r)=>r>=start;
    }

    private sealed class ItemScope
    {
        public CompanyItemLayout l;
        public AnalysisComponentResult[] components;
        public Dictionary<string,XElement> generatedCells;
        public HashSet<string> active;
        public HashSet<string> calculated;
        public BlockScope block;

        internal bool IsFirstRow(XElement r)=>(int?)r.Attribute("r")==l.Block.FirstRow;

        /// <summary>
        /// Only references to the sample's first row move. With FirstRow 12 and position 40, B12
        /// becomes B40 and B13 stays B13.
        /// </summary>
        internal string Shift(int column,int row,bool ac,bool ar)=>Address(row==l.Block.FirstRow?block.position:row,column,ac,ar);

        internal bool IsComponentCell(XElement c)
        {
            int row=QsFormula.ParseAddress((string)c.Attribute("r")).Item2;
            // Inclusive on both ends: position 40 with 3 components covers rows 40 to 43, the item
            // row plus one row per component.
            return row>=block.position && row<=block.position+components.Length;
        }

        internal decimal Value(string address)
        {
            address=address.Replace("$","",StringComparison.Ordinal);
            // Addresses outside the generated cells are resolved as factor cells on the group's
            // sheet, with Factor's checks.
            if(!generatedCells.TryGetValue(address,out var cell)) return block.sheet.factors.Factor(block.sheet.group.Key,address);
            var f=cell.Element(Main+"f");
            // A plain cell yields its parsed v, or 0 if that is missing or unparsable.
            if(f==null) return decimal.TryParse(cell.Element(Main+"v")?.Value,NumberStyles.Any,CultureInfo.InvariantCulture,out var raw)?raw:0m;
            if(!active.Add(address)) throw new InvalidDataException("Circular company calculation at "+address);
            var result=CompanyFormulaEvaluator.Evaluate(f.Value,Value,block.sheet.factors.Factor,null);
            // Results are not memoized, so a cell referenced twice is evaluated twice. Still,
            // calculated records it so IsPending no longer reports it.
            active.Remove(address);calculated.Add(address);cell.Element(Main+"v")?.Remove();
            cell.Add(new XElement(Main+"v",result.ToString(CultureInfo.InvariantCulture)));
            return result;
        }

        internal bool IsPending(XElement c)=>c.Element(Main+"f")!=null && !calculated.Contains((string)c.Attribute("r"));
    }

    private sealed class ExpansionScope
    {
        public Dictionary<CompanyComponentRegion,List<AnalysisComponentResult>> componentAssignments;
        public Dictionary<int,int> expansions;
        public int destination;
        public CompanyItemLayout l;
        public XElement data;
        public Dictionary<string,XElement> values;
        public XDocument original;
        public string[] strings;
        public HashSet<string> visiting;

        internal int ExtraRows(IGrouping<int,CompanyComponentRegion> g)=>g.Max(Overflow);

        /// <summary>
        /// Components beyond the region's height: 7 components in a 5-row region give 2, and 3 give
        /// 0.
        /// </summary>
        internal int Overflow(CompanyComponentRegion r)=>Math.Max(0,componentAssignments[r].Count-r.Range.Height);

        /// <summary>
        /// With FirstRow 10, destination 50 and expansions {12:2}, row 11 maps to 51 and row 14
        /// maps to 14+2+50-10 = 56. An expansion keyed at the row itself does not shift it.
        /// </summary>
        internal int Target(int row)=>row+expansions.Where(p=>p.Key<row).Sum(p=>p.Value)+destination-l.Block.FirstRow;

        internal string Rewrite(string f)=>RewriteFormula(f,(col,row,ac,ar)=>
        {
            // References inside the sample block move with it. Absolute-row references and rows
            // above the block stay as written, while a relative-row reference at or after the
            // block that falls outside it is rejected.
            if(l.Block.Contains(row,col)) return Address(Target(row),col,ac,ar);
            if(!ar && row>=l.Block.FirstRow) throw new InvalidDataException("Company formula points to a different old item; choose a self-contained sample block.");
            return Address(row,col,ac,ar);
        });

        internal void PutText(CompanyCell p,string value)
        {
            // A null cell position is skipped silently.
            if(p is not null) SetText(data,Target(p.Row),p.Column,value);
        }

        internal void PutNumber(CompanyCell p,decimal value)
        {
            if(p is not null) SetNumber(data,Target(p.Row),p.Column,value);
        }

        /// <summary>
        /// Spans the larger of the region's height and its component count. A region mapped to row
        /// 20 with height 5 and 7 components sums rows 20 to 26.
        /// </summary>
        internal string SumFormula(KeyValuePair<CompanyComponentRegion,List<AnalysisComponentResult>> p)=>
            $"SUM({Address(Target(p.Key.Range.FirstRow),p.Key.AmountColumn,false,false)}:{Address(Target(p.Key.Range.FirstRow)+Math.Max(p.Key.Range.Height,p.Value.Count)-1,p.Key.AmountColumn,false,false)})";

        internal decimal Value(string address)
        {
            address=address.Replace("$","",StringComparison.Ordinal);
            if(!values.TryGetValue(address,out var cell))
            {
                // The only reference allowed outside the block is one to a cell that does not
                // exist, which counts as 0. Formulas, numbers and text there all throw.
                var source=original.Descendants(Main+"c").FirstOrDefault(c=>(string)c.Attribute("r")==address);
                if(source==null) return 0m;
                if(source.Element(Main+"f")!=null) throw new InvalidDataException("Company total depends on a formula outside the sample block.");
                if(decimal.TryParse(CellText(source,strings),NumberStyles.Any,CultureInfo.InvariantCulture,out _))
                    throw new InvalidDataException("Include commercial factor cells inside the selected sample block before exporting.");
                throw new InvalidDataException("Company total depends on old data outside the sample block.");
            }
            var f=cell.Element(Main+"f");
            if(f==null) return decimal.TryParse(cell.Element(Main+"v")?.Value,NumberStyles.Any,CultureInfo.InvariantCulture,out var raw)?raw:0m;
            if(!visiting.Add(address)) throw new InvalidDataException("Circular company formula at "+address);
            // No cross-sheet or name resolver is given, so totals must be computable from the
            // block itself.
            var result=CompanyFormulaEvaluator.Evaluate(f.Value,Value,null,null);
            visiting.Remove(address);
            cell.Element(Main+"v")?.Remove();
            cell.Add(new XElement(Main+"v",result.ToString(CultureInfo.InvariantCulture)));
            return result;
        }
    }

    private sealed partial class FormulaScope
    {
        public Dictionary<int,XElement> byRow;
        public string[] shared;
        public HashSet<string> perItem;
        public XElement[] rows;
        public CompanyItemLayout layout;
    }
}
