/*
 * Finds repeating cost-item layouts in the visible sheets of an .xlsx workbook, using
 * already-parsed sheet data plus the raw sheet XML read from the same zip package. Each sheet
 * first tries DetectHorizontal, which looks for a continuous Section/Description/Unit/Rate table.
 * Failing that, it anchors on "direct cost" labels, looks below each one for a final-rate label
 * and above it for a header row and a description label, and treats the rows between as one item
 * block. AnalyzeSample reads each block, and a SHA-256 fingerprint of the block's style, formula
 * shape, row heights and merges folds identical blocks into one layout. Term does all label
 * matching as case-insensitive whole-word tests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;
public static class CompanyItemLayoutDetector
{
    static List<CompanyItemLayout> DetectColumnItems(WorkbookSheetData sheet)
    =>[];

    public static List<CompanyItemLayout> Detect(string path, WorkbookData workbook, CancellationToken token = default)
    {
        // The package stays open for the whole run and is disposed when Detect returns; only the
        // anchor path reads sheet XML from it.
        using var archive=ZipFile.OpenRead(path);
        var layouts=new List<CompanyItemLayout>();
        foreach(var sheet in workbook.Sheets.Where(s=>s.IsVisible))
        {
            token.ThrowIfCancellationRequested();
            var verticalLayouts=DetectColumnItems(sheet);
            if(verticalLayouts.Count>0){layouts.AddRange(verticalLayouts);continue;}
            // A sheet that yields a continuous table skips the anchor search entirely.
            var horizontal=DetectHorizontal(sheet);
            if(horizontal.Count>0){layouts.AddRange(horizontal);continue;}

            // Anchors are every cell whose text holds a direct-cost term, paired with its row so
            // later steps can bound searches by row.
            var anchors=sheet.Rows.SelectMany(r=>r.Cells.Values.Select(c=>(r.RowIndex,Cell:c)))
                .Where(p=>Term(p.Cell.Value,"direct cost","total direct","التكلفة المباشرة","تكلفة مباشرة")).ToArray();
            if(anchors.Length==0)continue;
            using var stream=archive.GetEntry(sheet.PackageEntry)!.Open();
            var xml=XDocument.Load(stream);
            var ns=xml.Root!.Name.Namespace;
            foreach(var cost in anchors)
            {
                // The nearest earlier anchor within three columns caps the upward search, so a
                // block cannot borrow the header of the block above. With anchors at rows 20 and
                // 45 in column 5, row 45 gets previous=20 and row 20 gets 0.
                int previous=anchors.Where(p=>p.RowIndex<cost.RowIndex&&Math.Abs(p.Cell.ColumnIndex-cost.Cell.ColumnIndex)<4).Select(p=>p.RowIndex).DefaultIfEmpty(0).Max();
                // Searches rows cost+1 to cost+31, at or right of two columns before the anchor.
                // An anchor at row 20, column 5 scans rows 21–51 from column 3 on.
                var rate=sheet.Rows.Where(r=>r.RowIndex>cost.RowIndex&&r.RowIndex<cost.RowIndex+32).SelectMany(r=>r.Cells.Values.Select(c=>(r.RowIndex,Cell:c)))
                    .FirstOrDefault(p=>p.Cell.ColumnIndex>=Math.Max(1,cost.Cell.ColumnIndex-2)&&Term(p.Cell.Value,"final unit rate","final rate","unit price","سعر الوحدة","السعر النهائي"));
                // When nothing matches, FirstOrDefault returns a default tuple whose Cell is null.
                if(rate.Cell is null)continue;
                // Takes the header row nearest the anchor that has description, quantity and rate
                // labels all together.
                var header=sheet.Rows.Where(r=>r.RowIndex>previous&&r.RowIndex<cost.RowIndex)
                    .LastOrDefault(r=>r.Cells.Values.Any(c=>Term(c.Value,"description","الوصف","بيان"))&&r.Cells.Values.Any(c=>Term(c.Value,"qty","quantity","كمية","الكمية"))&&r.Cells.Values.Any(c=>Term(c.Value,"rate","price","سعر")));
                if(header is null)continue;
                var description=sheet.Rows.Where(r=>r.RowIndex>previous&&r.RowIndex<header.RowIndex).SelectMany(r=>r.Cells.Values.Select(c=>(r.RowIndex,Cell:c)))
                    .Where(p=>Term(p.Cell.Value,"item description","description","وصف البند","بيان البند","البند")).LastOrDefault();
                if(description.Cell is null)continue;
                // Columns run from the leftmost of the description label and header cells to the
                // last header cell. A label in column 2 with header cells 3–9 gives columns 2–9.
                int firstColumn=Math.Min(description.Cell.ColumnIndex,header.Cells.Keys.Min()),lastColumn=header.Cells.Keys.Max();
                var block=new CompanyRange(description.RowIndex,rate.RowIndex,firstColumn,lastColumn);
                var detected=AnalyzeSample(sheet,block);
                // These replace what AnalyzeSample found with the cell right of each anchor label,
                // kept inside the block's last column.
                detected.DirectCost=ValueBeside(sheet,cost.RowIndex,cost.Cell.ColumnIndex,lastColumn);
                detected.FinalRate=ValueBeside(sheet,rate.RowIndex,rate.Cell.ColumnIndex,lastColumn);
                // Per row in the block, joins each in-block cell's style attribute and digit-free
                // formula, then the row height. Blocks built the same way at different rows give
                // equal text, because "=SUM(D12:D15)" and "=SUM(D40:D43)" both become
                // "=SUM(D#:D#)".
                var signature=xml.Descendants(ns+"row").Where(r=>(int?)r.Attribute("r")>=block.FirstRow&&(int?)r.Attribute("r")<=block.LastRow)
                    .Select(r=>string.Join(",",r.Elements(ns+"c").Where(c=>InColumns(c,block)).Select(c=>$"{c.Attribute("s")}/{NormalizeFormula(c.Element(ns+"f")?.Value??"")}"))+"h="+r.Attribute("ht"));
                // Merges lying wholly inside the block are written relative to its first row, as
                // row offset, row span and column span. A null merge list adds nothing.
                string value=string.Join("|",signature)+string.Join("|",sheet.MergedRanges?.Where(m=>m.StartRow>=block.FirstRow&&m.EndRow<=block.LastRow)
                    .Select(m=>$"{m.StartRow-block.FirstRow},{m.EndRow-m.StartRow},{m.EndColumn-m.StartColumn}")??[]);
                detected.PatternFingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
                detected.LayoutType=detected.Size is not null?"HeaderDescriptionSizes":"RepeatingItemBlock";
                // Spans from A1 to whichever is larger: the block's end or the last row and widest
                // column holding data on the sheet.
                detected.UsedRange=new CompanyRange(1,Math.Max(block.LastRow,sheet.Rows.LastOrDefault()?.RowIndex??block.LastRow),1,Math.Max(block.LastColumn,sheet.Rows.SelectMany(row=>row.Cells.Keys).DefaultIfEmpty(block.LastColumn).Max()));
                detected.DynamicRegions=[block];
                detected.Evidence.Add("Direct cost → company factors → final rate chain");
                // Overwrites AnalyzeSample's 0.65 with 0.85 when a description and at least one
                // component area were found, otherwise 0.45.
                detected.Confidence=detected.Description is not null&&detected.Components.Count>0?0.85m:0.45m;
                // A matching fingerprint on the same sheet means another copy of a known block, so
                // it joins that layout's OldBlocks and raises its confidence.
                var existing=layouts.FirstOrDefault(l=>l.SheetName==sheet.Name&&l.PatternFingerprint==detected.PatternFingerprint);
                if(existing is not null)
                {
                    existing.OldBlocks.Add(block);existing.Confidence=.95m;existing.Evidence.Add("Repeated formula/style/row-height/merge pattern");
                }
                else
                {
                    detected.OldBlocks.Add(block);layouts.Add(detected);
                }
            }
        }
        // Marks the first layout of each discipline, in detection order, as the default; the rest
        // keep whatever IsDefault they already had.
        foreach(var group in layouts.GroupBy(l=>l.Discipline))group.First().IsDefault=true;
        return layouts;
    }

    public static CompanyItemLayout AnalyzeSample(WorkbookSheetData sheet,CompanyRange block)
    {
        // If a continuous table on the sheet has an item row inside this range, that layout is
        // returned unchanged.
        if(DetectHorizontal(sheet).FirstOrDefault(l=>l.OldBlocks.Any(b=>b.FirstRow>=block.FirstRow&&b.LastRow<=block.LastRow))is {} concrete) return concrete;
        var cells=sheet.Rows.Where(r=>r.RowIndex>=block.FirstRow&&r.RowIndex<=block.LastRow).SelectMany(r=>r.Cells.Values.Where(c=>block.Contains(r.RowIndex,c.ColumnIndex)).Select(c=>(r.RowIndex,c))).ToArray();
        // Discipline text is the sheet name plus the values of the first eight rows in the Rows
        // sequence.
        string all=sheet.Name+" "+string.Join(" ",sheet.Rows.Take(8).SelectMany(r=>r.Cells.Values).Select(c=>c.Value));
        // Having both disciplines, or neither, gives Unknown.
        bool electrical=Regex.IsMatch(all,"electrical|power|lighting|كهرب|إنارة",RegexOptions.IgnoreCase),mechanical=Regex.IsMatch(all,"mechanical|plumbing|hvac|ميكاني|سباك|تكييف",RegexOptions.IgnoreCase);
        // Returns the position of the value beside the first in-block label that matches, or null
        // when no label matches.
        CompanyCell? Find(params string[] terms)=>cells.FirstOrDefault(p=>Term(p.c.Value,terms)) is var found&&found.c is not null?ValueBeside(sheet,found.RowIndex,found.c.ColumnIndex,block.LastColumn):null;
        var layout=new CompanyItemLayout{SheetName=sheet.Name,Block=block,UsedRange=block,DynamicRegions=[block],
            Discipline=electrical&&!mechanical?MepDiscipline.Electrical:mechanical&&!electrical?MepDiscipline.Mechanical:MepDiscipline.Unknown,
            Description=Find("item description","description","وصف البند","بيان البند"),Unit=Find("unit","uom","الوحدة","وحدة"),
            Quantity=Find("quantity","qty","الكمية","كمية"),ItemCode=Find("item code","item no","رقم البند"),Size=Find("size","capacity","المقاس"),
            DirectCost=Find("direct cost","total direct","التكلفة المباشرة"),FinalRate=Find("final unit rate","final rate","unit price","سعر الوحدة","السعر النهائي")};
        layout.LayoutType=layout.Size is null?"RepeatingItemBlock":"HeaderDescriptionSizes";
        // Header rows are block rows whose in-block cells carry description, quantity and rate
        // labels together; each becomes a set of component areas.
        var headers=sheet.Rows.Where(r=>r.RowIndex>=block.FirstRow&&r.RowIndex<=block.LastRow).Select(r=>(r,Cells:r.Cells.Values.Where(c=>block.Contains(r.RowIndex,c.ColumnIndex)).ToArray()))
            .Where(p=>p.Cells.Any(c=>Term(c.Value,"description","الوصف","بيان"))&&p.Cells.Any(c=>Term(c.Value,"qty","quantity","الكمية","كمية"))&&p.Cells.Any(c=>Term(c.Value,"rate","price","سعر"))).ToArray();
        foreach(var header in headers)
        {
            // Each description label in a header starts its own component area.
            var components=header.Cells.Where(c=>Term(c.Value,"description","الوصف","بيان")).OrderBy(c=>c.ColumnIndex).ToArray();
            foreach(var desc in components)
            {
                // An area ends one column before the next description label, or at the block's
                // last column. Labels in columns 2 and 8 with the block ending at 12 give areas
                // 2–7 and 8–12.
                var rightCell=components.FirstOrDefault(c=>c.ColumnIndex>desc.ColumnIndex);int right=rightCell?.ColumnIndex-1??block.LastColumn;
                var cols=header.Cells.Where(c=>c.ColumnIndex>=desc.ColumnIndex&&c.ColumnIndex<=right).ToArray();
                // The area stops above the next header row, or above the first subtotal or total
                // label in its columns before the direct-cost row, whichever is higher. Header 10,
                // next header 20 and subtotal 16 give stop=min(19,15)=15, so rows 11–15.
                int stop=Math.Min(headers.Where(p=>p.r.RowIndex>header.r.RowIndex&&p.r.RowIndex<block.LastRow+1).Select(p=>p.r.RowIndex).DefaultIfEmpty(block.LastRow+1).Min()-1,cells.Where(p=>p.RowIndex>header.r.RowIndex&&p.RowIndex<(layout.DirectCost?.Row??block.LastRow)&&p.c.ColumnIndex>=desc.ColumnIndex&&p.c.ColumnIndex<=right&&Term(p.c.Value,"subtotal","sub total","total material","total labor","total labour","إجمالي","المجموع")).Select(p=>p.RowIndex).DefaultIfEmpty(layout.DirectCost?.Row??block.LastRow).Min()-1);
                // The header row and the two rows above it, limited to the area's columns, supply
                // the text used to pick a bucket.
                string rowText=string.Join(" ",sheet.Rows.Where(r=>r.RowIndex>=header.r.RowIndex-2&&r.RowIndex<=header.r.RowIndex).SelectMany(r=>r.Cells.Values.Where(c=>c.ColumnIndex>=desc.ColumnIndex&&c.ColumnIndex<=right)).Select(c=>c.Value));
                // Labour, equipment and accessories are picked by label. Otherwise the area is
                // Material when there are several areas or headers, or All when it is the only
                // one.
                string bucket=Term(rowText,"labor","labour","عمالة","عماله")?"InstallationLabour":Term(rowText,"equipment","معدات")?"Equipment":Term(rowText,"accessor","ملحقات")?"Accessories":components.Length>1||headers.Length>1?"Material":"All";
                var region=new CompanyComponentRegion
                {
                    Range=new(header.r.RowIndex+1,stop,desc.ColumnIndex,right),Bucket=bucket,DescriptionColumn=desc.ColumnIndex,
                    UnitColumn=cols.FirstOrDefault(c=>Term(c.Value,"unit","uom","الوحدة","وحدة"))?.ColumnIndex??0,
                    QuantityColumn=cols.FirstOrDefault(c=>Term(c.Value,"quantity","qty","الكمية","كمية"))?.ColumnIndex??0,
                    RateColumn=cols.FirstOrDefault(c=>Term(c.Value,"rate","price","سعر"))?.ColumnIndex??0,
                    AmountColumn=cols.FirstOrDefault(c=>Term(c.Value,"amount","cost","total","قيمة","القيمة","إجمالي"))?.ColumnIndex??0
                };
                // Column fields left at 0 mean no label was found. The unit column may be 0, but
                // quantity, rate and amount are required.
                if(region.Range.Height>0&&region.QuantityColumn>0&&region.RateColumn>0&&region.AmountColumn>0)layout.Components.Add(region);
            }
        }
        // On rows at or below the direct-cost row, an overhead- or profit-style label records each
        // formula-free cell to its right whose value parses to a number from 0 to 1.
        foreach(var label in cells.Where(p=>layout.DirectCost is not null&&p.RowIndex>=layout.DirectCost.Row&&Term(p.c.Value,"overhead","profit","waste","shipping","storage","risk","oh","ربح","هالك","مصاريف")))
            foreach(var cc in cells.Where(c=>c.RowIndex==label.RowIndex&&c.c.ColumnIndex>label.c.ColumnIndex&&string.IsNullOrEmpty(c.c.Formula)&&decimal.TryParse(c.c.Value,NumberStyles.Any,CultureInfo.InvariantCulture,out var n)&&n>=0&&n<=1))
                layout.CommercialInputs.Add(new(cc.RowIndex,cc.c.ColumnIndex));
        layout.Name=$"Layout {block.FirstRow} · {layout.Components.Count} component area(s)";
        // Detect overwrites this fixed confidence for blocks it builds itself.
        layout.Confidence=.65m;return layout;
    }

    /// <summary>
    /// Finds where a label's value sits. Scanning starts past the label's merge, if the label
    /// starts one, and returns the first cell present up to maxColumn. If none is present, it
    /// returns the start column capped at maxColumn. A label in column 3 merged to 5, with a cell
    /// in column 7, gives column 7; with no cells it gives 6.
    /// </summary>
    static CompanyCell ValueBeside(WorkbookSheetData sheet,int row,int column,int maxColumn)
    {
        var merge=sheet.MergedRanges?.FirstOrDefault(m=>m.StartRow==row&&m.StartColumn==column);
        int next=merge is null?column+1:merge.EndColumn+1;
        var candidate=sheet.Rows.FirstOrDefault(r=>r.RowIndex==row)?.Cells.Values
            .Where(c=>c.ColumnIndex>=next&&c.ColumnIndex<=maxColumn).OrderBy(c=>c.ColumnIndex).FirstOrDefault();
        return new(row,candidate?.ColumnIndex??Math.Min(next,maxColumn));
    }

    /// <summary>
    /// Compares the column parsed from the cell's "r" reference with the block's columns; a missing
    /// reference is passed as an empty string.
    /// </summary>
    static bool InColumns(XElement c,CompanyRange block)
    {int n=Workbooks.OpenXmlWorkbookProbeService.ColumnIndex((string?)c.Attribute("r")??"");return n>=block.FirstColumn&&n<=block.LastColumn;}
    /// <summary>
    /// Replaces every digit run with '#', so references and constants are ignored: "D12*1.15"
    /// becomes "D#*#.#".
    /// </summary>
    static string NormalizeFormula(string formula)=>Regex.Replace(formula,@"\d+","#");
    /// <summary>
    /// A term matches only where no letter of any script sits directly before or after it. So
    /// "rate" matches "Unit Rate:" but not "separate", and a null value is matched as empty.
    /// </summary>
    internal static bool Term(string value,params string[] terms)=>terms.Any(t=>Regex.IsMatch(value??"","(?<![\\p{L}])"+Regex.Escape(t)+"(?![\\p{L}])",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant));

    /// <summary>Corporate BOQ layout whose item rows continue
    /// <c>Section | Description | Unit | Qty | Unit Rate</c> across the
    /// sheet instead of repeating a block at a fixed row interval.</summary>
    static List<CompanyItemLayout> DetectHorizontal(WorkbookSheetData sheet)
    {
        var layouts=new List<CompanyItemLayout>();
        // Each row with a description label and a rate-like label is tried as a header, so one
        // sheet can give several layouts.
        foreach(var header in sheet.Rows.Where(row=>row.Cells.Values.Any(cell=>Term(cell.Value,"description","الوصف","بيان"))
            &&row.Cells.Values.Any(cell=>Term(cell.Value,"unit rate","final rate","unit price","rate","سعر الوحدة","السعر"))))
        {
            int section=Column(new[]{"section","القسم"});
            int description=Column(new[]{"description","الوصف","بيان"});
            // The unit column needs a whole cell of unit labels, such as "UOM", "U.O.M." or "Unit
            // / الوحدة" with an optional trailing colon. A plain term test would also hit "Unit
            // Rate" or "Unit Price".
            int unit=header.Cells.Values.FirstOrDefault(cell=>Regex.IsMatch(cell.Value.Trim(),@"^(?:unit|u\.?o\.?m\.?|unit of measur(?:e|ement)|الوحدة|وحدة)(?:\s*[/|\r\n]\s*(?:unit|u\.?o\.?m\.?|unit of measur(?:e|ement)|الوحدة|وحدة))*\s*[:：]?$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant))?.ColumnIndex??0;
            int quantity=Column(new[]{"quantity","qty","الكمية"});
            int code=Column(new[]{"item code","item no","item number","رقم البند"});
            int size=Column(new[]{"size","capacity","المقاس","السعة"});
            // Final-rate labels win over unit-rate labels, which win over plain rate or price; the
            // first group that finds a column is used.
            int rate=new[]{new[]{"final unit rate","final rate","selling rate","final price","السعر النهائي"},
                new[]{"unit rate","unit price","سعر الوحدة"},new[]{"rate","price","السعر"}}.Select(Column).FirstOrDefault(column=>column>0);
            int direct=Column(new[]{"total direct cost","direct cost","التكلفة المباشرة"});
            if(description==0||rate==0)continue;
            int tableLastColumn=header.Cells.Keys.Max();
            // Item rows lie below the header and have a description that is neither blank nor a
            // header or total label. They also need a unit value or a rate cell holding a formula
            // or a parsable number.
            var rows=sheet.Rows.Where(row=>row.RowIndex>header.RowIndex&&row.Cells.TryGetValue(description,out var text)&&!string.IsNullOrWhiteSpace(text.Value)
                &&!Term(text.Value,"description","general description","total","subtotal","الوصف","الإجمالي","المجموع")
                &&((unit>0&&row.Cells.TryGetValue(unit,out var unitCell)&&!string.IsNullOrWhiteSpace(unitCell.Value))
                  ||(row.Cells.TryGetValue(rate,out var rateCell)&&(!string.IsNullOrWhiteSpace(rateCell.Formula)||decimal.TryParse(rateCell.Value,NumberStyles.Any,CultureInfo.InvariantCulture,out _))))).ToArray();
            if(rows.Length==0)continue;
            int first=rows[0].RowIndex,last=rows.Max(row=>row.RowIndex);
            // Direct-cost and final-rate labels below the header mark a block-style sheet, which
            // is left for Detect's anchor path.
            bool detailed=sheet.Rows.Any(row=>row.RowIndex>header.RowIndex&&row.Cells.Values.Any(cell=>Term(cell.Value,"direct cost","total direct cost","التكلفة المباشرة")))
                &&sheet.Rows.Any(row=>row.RowIndex>header.RowIndex&&row.Cells.Values.Any(cell=>Term(cell.Value,"final unit rate","final rate","السعر النهائي")));
            if(detailed)continue;
            // An "item description" label above the header with a final-rate label below it is
            // also left for the anchor path.
            if(sheet.Rows.Any(row=>row.RowIndex<header.RowIndex&&row.Cells.Values.Any(cell=>Term(cell.Value,"item description","وصف البند")))
                &&sheet.Rows.Any(row=>row.RowIndex>header.RowIndex&&row.Cells.Values.Any(cell=>Term(cell.Value,"final unit rate","final rate","السعر النهائي"))))continue;
            string corpus=sheet.Name+" "+string.Join(" ",sheet.Rows.Where(row=>row.RowIndex<header.RowIndex).SelectMany(row=>row.Cells.Values).Select(cell=>cell.Value));
            bool electrical=Regex.IsMatch(corpus,"electrical|power|lighting|كهرب|إنارة|اضاءة",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant),mechanical=Regex.IsMatch(corpus,"mechanical|plumbing|hvac|water supply|drainage|ميكاني|سباك|تكييف|صرف",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            var discipline=electrical&&!mechanical?MepDiscipline.Electrical:mechanical&&!electrical?MepDiscipline.Mechanical:MepDiscipline.Unknown;
            // Block and the cell positions point at the first item row, while OldBlocks holds one
            // full-width range per item row. Confidence is 0.97 with more than one item row and
            // 0.88 with exactly one.
            var layout=new CompanyItemLayout{SheetName=sheet.Name,Name="Continuous company BOQ Breakdown",Discipline=discipline,Horizontal=true,HeaderRow=header.RowIndex,LayoutType="HeaderDescriptionSizes",
                Block=new CompanyRange(first,first,1,tableLastColumn),UsedRange=new CompanyRange(1,sheet.Rows.LastOrDefault()?.RowIndex??last,1,tableLastColumn),
                FixedRegions=header.RowIndex > 1 ? [new CompanyRange(1,header.RowIndex,1,tableLastColumn)] : new List<CompanyRange>(),DynamicRegions=[new(header.RowIndex+1,last,1,tableLastColumn)],
                Header=new CompanyCell(header.RowIndex,description),Section=section>0?new CompanyCell(first,section):null,Description=new CompanyCell(first,description),
                Unit=unit>0?new CompanyCell(first,unit):null,Quantity=quantity>0?new CompanyCell(first,quantity):null,
                ItemCode=code>0?new CompanyCell(first,code):null,Size=size>0?new CompanyCell(first,size):null,
                DirectCost=direct>0?new CompanyCell(first,direct):null,FinalRate=new CompanyCell(first,rate),
                Confidence=rows.Length>1?.97m:.88m,OldBlocks=rows.Select(row=>new CompanyRange(row.RowIndex,row.RowIndex,1,tableLastColumn)).ToList()};
            // Records a bucket's cost column only when a header label for it exists.
            void Comp(string bucket,params string[] terms){int c=Column(terms);if(c>0)layout.CostColumns[bucket]=c;}
            Comp("Material","material supply","material rate","تكلفة المواد");Comp("InstallationLabour","installation","labour","labor","عمالة");Comp("Accessories","accessories","ملحقات");Comp("TestingCommissioning","testing","commissioning","اختبار");
            layout.Evidence.Add("Detected the company's existing continuous Section/Description/Unit/Unit Rate BOQ table.");
            layouts.Add(layout);
            // Column searches the current header row, giving the first matching cell's column or
            // 0.
            int Column(string[] terms)=>header.Cells.Values.FirstOrDefault(cell=>Term(cell.Value,terms))?.ColumnIndex??0;
        }
        return layouts;
    }
}
