/*
 * Keeps and evaluates the cached rate formulas of a company workbook, working directly on the
 * package XML inside the zip archive. When item rows are about to be rewritten,
 * PreserveDisplacedTemplateInputs copies every same-sheet cell that the prototype row's formulas
 * reach inside the replaced rows onto a new very-hidden worksheet. CalculateCompanyRateCaches
 * walks each final-rate cell's precedents through a shared CompanyRateContext and can write the
 * refreshed worksheet parts back. ValidateCompanyRateSchema runs the same evaluation on a
 * read-only archive with persisting turned off, after checking signatures and final-rate formulas.
 */
using System.IO.Compression;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ExcelDataReader;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Export;
internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// For horizontal layouts, collects every cell outside the prototype row that the prototype's
    /// formulas reach, directly or through chains of helper formulas, in rows between the first and
    /// last item region. It then copies those cells into a new very-hidden sheet and registers that
    /// sheet in the workbook, its relationships and the content types. It returns the new sheet's
    /// name, or null when nothing has to be kept. The archive and the book and rels documents are
    /// changed in place.
    /// </summary>
    private static string? PreserveDisplacedTemplateInputs(
        ZipArchive zip,XDocument book,XDocument rels,XDocument sheet,CompanyItemLayout layout,ManualPricingResetPlan? resetPlan=null)
    {
        if (!layout.Horizontal) return null;
        var rows=sheet.Descendants(Main+"row").ToArray();
        // Cells are keyed by their r attribute, case-insensitively; a duplicate address makes
        // ToDictionary throw.
        var cells=rows.SelectMany(row=>row.Elements(Main+"c")).ToDictionary(
            cell=>(string?)cell.Attribute("r")!, StringComparer.OrdinalIgnoreCase);
        // The replacement span uses dynamic regions when there are any, otherwise old blocks, and
        // collapses to the prototype row when both are empty; regions on rows 10–14 and 20–22 give
        // first 10 and last 22.
        int prototype=layout.Description.Row,first=(layout.DynamicRegions.Count>0?layout.DynamicRegions:layout.OldBlocks)
            .Select(r=>r.FirstRow).DefaultIfEmpty(prototype).Min(),last=(layout.DynamicRegions.Count>0?layout.DynamicRegions:layout.OldBlocks)
            .Select(r=>r.LastRow).DefaultIfEmpty(prototype).Max();
        var required=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue=new Queue<string>();
        // First throws when no row carries the prototype number, so the layout's description row
        // must exist in the sheet.
        foreach(var cell in rows.First(r=>(int?)r.Attribute("r")==prototype).Elements(Main+"c"))
        {
            var f=cell.Element(Main+"f");
            if(f is null)continue;
            // Only references without a sheet qualifier are followed, so cells on other sheets are
            // never copied.
            foreach(var reference in FormulaReferences(ResolvePrototypeFormula(rows,cell,f,prototype,ColumnIndex((string?)cell.Attribute("r")!))).Where(r=>r.Sheet is null))
            {
                var a=QsFormula.ParseAddress(reference.First.Replace("$",string.Empty,StringComparison.Ordinal));
                var b=QsFormula.ParseAddress((reference.Last??reference.First).Replace("$",string.Empty,StringComparison.Ordinal));
                // With prototype 12 and span 10–22, D15 qualifies while D12 and D30 do not; a
                // range such as D5:D30 also passes this test and is then rejected below.
                if((a.Row!=prototype||b.Row!=prototype)&&
                   (a.Row>=first||b.Row>=first)&&(a.Row<=last||b.Row<=last))
                {
                    if(reference.Last is not null)throw new InvalidDataException(
                        "Template range crosses the item replacement area. Review its calculation block.");
                    Enqueue(reference.First);
                }
            }
        }
        while(queue.TryDequeue(out var reference))
        {
            // The bound is checked on the size of the collected set, so an oversized dependency
            // graph stops with an error instead of building an unbounded hidden sheet.
            if(required.Count>10000)throw new InvalidDataException("Template helper graph exceeds the safe bound.");
            // Addresses with no cell or with a constant stay in the required set but are not
            // expanded further; only formulas contribute new references.
            if(!cells.TryGetValue(reference,out var source)||source.Element(Main+"f") is not {} formula)continue;
            foreach(var next in FormulaReferences(formula.Value).Where(r=>r.Sheet is null))
            {
                if(next.Last is not null)throw new InvalidDataException("Shared helper ranges require template review.");
                Enqueue(next.First);
            }
        }
        if(required.Count==0)return null;
        int suffix=1;
        string name;
        // The suffix counts up until the name is unused, so with "MEPX Template Inputs 1" present
        // the new sheet becomes number 2.
        do name="MEPX Template Inputs "+suffix++;while(book.Descendants(Main+"sheet")
            .Any(s=>(string?)s.Attribute("name")==name));
        // The GUID-based part name also serves as the relationship Id, and the target path is
        // written relative to xl/ for the relationship entry.
        string part="mepxInputs"+Guid.NewGuid().ToString("N"),target="xl/worksheets/"+part+".xml";
        // Each source row keeps its attributes but holds deep copies of only its required cells,
        // and rows left without cells are dropped.
        var data=new XElement(Main+"sheetData",rows.Select(Shell).Where(row=>row.Elements().Any()));
        if(resetPlan is not null)foreach(var key in resetPlan.DetachedPrices.Keys ?? Enumerable.Empty<string>())
        {
            var address=QsFormula.ParseAddress(key);
            // Detached prices are zeroed only in the hidden copy, and only for keys that are part
            // of the required set.
            if(required.Contains(key))SetNumber(data,address.Row,address.Column,0m);
        }
        Replace(zip,target,new XDocument(new XElement(Main+"worksheet",data)));
        var sheets=book.Root!.Element(Main+"sheets")!;
        // The new sheetId is one more than the largest existing id, so it cannot clash with the
        // workbook's current sheets.
        sheets.Add(new XElement(Main+"sheet",new XAttribute("name",name),new XAttribute("state","veryHidden"),
            new XAttribute("sheetId",sheets.Elements().Max(s=>(uint?)s.Attribute("sheetId")??0)+1),new XAttribute(Office+"id",part)));
        rels.Root!.Add(new XElement(Package+"Relationship",new XAttribute("Id",part),new XAttribute("Type",
            WorksheetRelationship),new XAttribute("Target",target[3..])));
        var content=Load(zip,"[Content_Types].xml");
        content.Root!.Add(new XElement(ContentTypes+"Override",new XAttribute("PartName","/"+target),
            new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
        Replace(zip,"[Content_Types].xml",content);return name;
        XElement Shell(XElement row)=>new(Main+"row",row.Attributes(),
            row.Elements(Main+"c").Where(c=>required.Contains((string?)c.Attribute("r")??string.Empty)).Select(c=>new XElement(c)));
        void Enqueue(string address)
        {
            // This skips the prototype row, skips addresses outside the Excel grid and skips
            // repeats; cells in rows the items will rewrite are exactly the ones to keep. Because
            // required.Add is the only duplicate check, each helper cell is queued at most once,
            // which also ends cycles. Cells are keyed by their plain address, as their r attribute is.
            address=address.Replace("$",string.Empty,StringComparison.Ordinal);
            if(!Address(address,out var parsed)||parsed.Row==prototype||!required.Add(address))return;
            queue.Enqueue(address);
        }
    }
    /// <summary>
    /// Rejects signed packages and layouts whose calculation block has formulas or commercial
    /// inputs but no formula in the final-rate cell. It then evaluates every final rate without
    /// persisting, so evaluation failures surface here. Single throws when a layout names no sheet
    /// or a sheet name that occurs more than once.
    /// </summary>
    internal static void ValidateCompanyRateSchema(string path,IReadOnlyList<CompanyItemLayout> layouts,CancellationToken token){
        using var z=ZipFile.OpenRead(path);
        if(z.Entries.Any(e=>e.FullName.StartsWith("_xmlsignatures/",StringComparison.Ordinal)))
            throw new InvalidDataException("Signed company workbooks require an unsigned working copy.");
        var wb=Load(z,"xl/workbook.xml"); var wr=Load(z,"xl/_rels/workbook.xml.rels");
        var partByRel=wr.Root!.Elements(Package+"Relationship").ToDictionary(
            r=>(string?)r.Attribute("Id")!,r=>NormalizeWorksheetTarget((string?)r.Attribute("Target")));
        foreach(var layout in layouts){token.ThrowIfCancellationRequested();
            var sheet=wb.Descendants(Main+"sheet").Single(s=>(string?)s.Attribute("name")==layout.SheetName);
            var doc=Load(z,partByRel[(string?)sheet.Attribute(Office+"id")!]);
            var final=doc.Descendants(Main+"c").FirstOrDefault(c=>(string?)c.Attribute("r")==Address(layout.FinalRate.Row,layout.FinalRate.Column,false,false));
            if(final?.Element(Main+"f")is null&&(layout.CommercialInputs.Count>0||doc.Descendants(Main+"c").Any(c=>{
                var parsed=QsFormula.ParseAddress((string?)c.Attribute("r")!);
                return layout.Block.Contains(parsed.Row,parsed.Column)&&c.Element(Main+"f")is not null;}))){
                throw new InvalidDataException("Company calculation exists but its Final Rate formula is missing. Confirm the final output cell.");}}
        // The Guid keys are throwaway and the cached rate starts at zero; only the evaluation's
        // side effects matter here.
        var targets=layouts.ToDictionary(
            _=>Guid.NewGuid(),l=>new CustomTemplateRateTarget(l.SheetName,
                Address(l.FinalRate.Row,l.FinalRate.Column,false,false),l.Discipline,0m));
        CalculateCompanyRateCaches(z,wb,wr,targets,token,false);
    }
    /// <summary>
    /// Evaluates each target's final-rate cell and stores the result in that target's CachedRate.
    /// When persist is set, every worksheet document loaded during evaluation is written back to
    /// its part. Sheet lookups ignore case.
    /// </summary>
    private static void CalculateCompanyRateCaches(
        ZipArchive zip,XDocument book,XDocument rels,IDictionary<Guid,CustomTemplateRateTarget> targets,
        CancellationToken token,bool persist=true)
    {
        var parts=rels.Root!.Elements(Package+"Relationship").ToDictionary(
            r=>(string?)r.Attribute("Id")!,r=>NormalizeWorksheetTarget((string?)r.Attribute("Target")));
        var sheets=book.Descendants(Main+"sheet").ToDictionary(
            s=>(string?)s.Attribute("name")!,s=>parts[(string?)s.Attribute(Office+"id")!],StringComparer.OrdinalIgnoreCase);
        var sheetOrder=book.Descendants(Main+"sheet").Select(s=>(string?)s.Attribute("name")??string.Empty).ToArray();
        // Each final-rate cell is evaluated through its precedents, across sheets and defined
        // names; every formula cell reached gets its cached value rewritten.
        var context=new CompanyRateContext{parts=parts,sheetOrder=sheetOrder,book=book,token=token,zip=zip,sheets=sheets,
            visiting=new(StringComparer.OrdinalIgnoreCase),values=new(StringComparer.OrdinalIgnoreCase),
            lookup=new(StringComparer.OrdinalIgnoreCase),documents=new(StringComparer.OrdinalIgnoreCase)};
        decimal Value(string sheet,string address)=>context.Ref(sheet,address);
        var documents=context.documents;
        // Entries are read from a copied array because each one is replaced in the same
        // dictionary.
        foreach(var entry in targets.ToArray())
            targets[entry.Key]=entry.Value with{
                CachedRate=Value(entry.Value.SheetName,entry.Value.CellReference)};
        // The context fills the documents cache while resolving references, so only sheets
        // actually touched by an evaluation are rewritten.
        if(persist)foreach(var document in documents)Replace(zip,sheets[document.Key],document.Value);
    }
    private static readonly XNamespace Main="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Office="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Package="http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace ContentTypes="http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Mepx="urn:mep-ralvino:custom-breakdown:item-map:v1";
    /// <summary>
    /// Matches one-cell references of one to three uppercase column letters and a row, with
    /// optional $ signs, that are not preceded by a letter, digit or underscore; in =B2*$C$3 it
    /// finds B2 and $C$3.
    /// </summary>
    private static readonly Regex CellReference=new(@"(?<![A-Za-z0-9_])(?<column>\$?[A-Z]{1,3})(?<row>\$?\d+)",
        RegexOptions.Compiled|RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits A1:$B$10 into left A, leftRow 1, right $B and rightRow $10, keeping any $ inside the
    /// groups.
    /// </summary>
    private static readonly Regex RangeReference=new(@"(?<left>\$?[A-Z]{1,3})(?<leftRow>\$?\d+):(?<right>\$?[A-Z]{1,3})(?<rightRow>\$?\d+)",
        RegexOptions.Compiled|RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches label text case-insensitively. The English terms need word boundaries, while the
    /// terms after them are matched anywhere in the text.
    /// </summary>
    private static readonly Regex PricingInputRole=new(
        @"\b(?:rate|price|cost|amount|quotation|quote|material|labou?r|installation|equipment|transport|accessories|subcontractor|civil|excavation|backfilling|testing|commissioning)\b|سعر|تكلفة|تكلفه|ثمن|قيمة|عمالة|معدات|حفر|ردم|مدني",
        RegexOptions.IgnoreCase|RegexOptions.Compiled|RegexOptions.CultureInvariant);
    private static readonly Regex ConfigurationInputRole=new(
        @"\b(?:factor|coefficient|efficiency|productivity|wastage|waste|overhead|profit|margin|markup|percentage|percent|vat|tax|ratio|dimension|length|width|height|diameter|quantity|qty|consumption|inch|inches)\b|معامل|نسبة|هالك|ربح|ضريبة|كمية|الكمية|طول|عرض|ارتفاع|البوصة",
        RegexOptions.IgnoreCase|RegexOptions.Compiled|RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips $ signs and accepts only addresses within the worksheet grid of 16384 columns and
    /// 1048576 rows. Parse failures of the two caught kinds return false, and other exceptions
    /// still propagate.
    /// </summary>
    internal static bool Address(string reference,out (int Column,int Row) address)
    {
        try{address=QsFormula.ParseAddress(reference.Replace("$",string.Empty,StringComparison.Ordinal));return address.Column>=1&&address.Column<=16384&&address.Row>=1&&address.Row<=1048576;}
        catch(InvalidDataException){address=default;return false;}
        catch(OverflowException){address=default;return false;}
    }
    /// <summary>
    /// Pairs a generated item with the company layout it is placed into.
    /// </summary>
    private sealed record Placement(DynamicGeneratedItem Item,CompanyItemLayout Layout);
    /// <summary>
    /// Groups items by their target region and keeps the items that matched no region apart.
    /// </summary>
    private sealed record AssignmentResult(
        Dictionary<CustomBreakdownItemRegion,List<BoqItem>> ByRegion,List<BoqItem> Unmapped);
}
