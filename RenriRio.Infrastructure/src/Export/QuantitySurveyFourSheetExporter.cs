/*
 * Writes one quantity survey package to a four-sheet SpreadsheetML workbook, building each XML
 * part by hand and handing it to QsWorkbookPackage to save. Export checks and normalizes the
 * package, then for each sheet filters rows by discipline and calls CreateSheet. CreateSheet lays
 * out a six-row header, the body rows and manual page breaks based on estimated row heights.
 * Sheets one and two list items with unit and quantity, grouped under headings from BuildContent;
 * sheets three and four list package, description and location for each row. The workbook,
 * relationship, content-type, style and provenance parts are written after the loop, because each
 * needs entries gathered from all four sheets.
 */
using System.Globalization;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

public static class QuantitySurveyFourSheetExporter
{
    /// <summary>
    /// Row holding the column headings. Print_Titles, the frozen pane and the AddPageBreak guard
    /// all refer to it, so it must equal the number of rows CreateSheet adds before the body.
    /// </summary>
    private const int ColumnHeaderRow = 6;
    private static readonly XNamespace S = QsWorkbookPackage.S;
    private static readonly XNamespace R = QsWorkbookPackage.R;
    /// <summary>
    /// Namespace of the .rels parts.
    /// </summary>
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Namespace of the [Content_Types].xml part.
    /// </summary>
    private static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    public static void Export(ProjectState state, IReadOnlyList<QuantitySurveyPackage> packages, string path, bool arabic, CancellationToken token = default)
    {
        // One package per workbook, because all four sheets, the header and the provenance part
        // read packages[0].
        if (packages.Count != 1) throw new InvalidDataException("A Quantity Survey workbook must represent exactly one logical package.");
        QuantitySurveyIntegrity.Validate(packages);
        // Validation runs on the input as given; the normalized list then replaces it, so every
        // sheet and the provenance part see the normalized descriptions.
        packages = QuantitySurveyIntegrity.NormalizeDescriptions(packages);
        var package = packages[0];
        // Indexes 0 to 3 are read from names, so SheetNames must return at least four entries.
        var book = QsWorkbookPackage.Create(); string[] names = QuantitySurveyWorkbookPresentation.SheetNames(arabic);
        var sheets = new XElement(S+"sheets"); var defined=new XElement(S+"definedNames"); var rels=new XElement(P+"Relationships");
        // The Default entry for the xml extension also covers customXml/qs-provenance.xml, which
        // gets no Override.
        var types = new XElement(C+"Types", new XElement(C+"Default", new XAttribute("Extension","rels"), new XAttribute("ContentType","application/vnd.openxmlformats-package.relationships+xml")), new XElement(C+"Default", new XAttribute("Extension","xml"), new XAttribute("ContentType","application/xml")));
        // Collects one content-type Override per part. It must run for every part before types is
        // written after the loop.
        void ov(string part,string kind)=>types.Add(new XElement(C+"Override", new XAttribute("PartName","/"+part), new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.spreadsheetml."+kind+"+xml")));
        ov("xl/workbook.xml","sheet.main"); ov("xl/styles.xml","styles");
        for(int index=0; index<4; index++)
        {
            token.ThrowIfCancellationRequested();
            // Sheets alternate mechanical, electrical, mechanical, electrical; index>=2 in the
            // CreateSheet call switches the last two to the source layout.
            int id=index+1; string name=names[index]; var discipline=index%2==0?MepDiscipline.Mechanical:MepDiscipline.Electrical;
            var rows=package.Rows.Where(row=>row.Discipline==discipline).ToArray();
            // The progress value steps 78, 82, 86, 90 across the four sheets, ahead of the 96
            // reported before saving.
            OperationExecution.Report("Writing QS worksheets", name, 78+index*4, index, 4, "files");
            var sheet=CreateSheet(state.ProjectName,state.OutputIdentity,package.Name,QuantitySurveyWorkbookPresentation.Title(index,arabic),rows,index>=2,arabic,token,out int last);
            book.AddXml($"xl/worksheets/sheet{id}.xml",new XDocument(sheet)); ov($"xl/worksheets/sheet{id}.xml","worksheet");
            sheets.Add(new XElement(S+"sheet",new XAttribute("name",name),new XAttribute("sheetId",id),new XAttribute(R+"id","rId"+id)));
            rels.Add(new XElement(P+"Relationship",new XAttribute("Id","rId"+id),new XAttribute("Type",R.NamespaceName+"/worksheet"),new XAttribute("Target",$"worksheets/sheet{id}.xml")));
            // localSheetId is zero-based while sheetId and rId are one-based. The print area runs
            // to the last row CreateSheet returned through last.
            defined.Add(new XElement(S+"definedName",new XAttribute("name","_xlnm.Print_Area"),new XAttribute("localSheetId",index),$"'{name}'!$A$1:$C${last}"));
            // Repeats the column-heading row at the top of every printed page. AddPageBreak's
            // reset to 30 relies on this.
            defined.Add(new XElement(S+"definedName",new XAttribute("name","_xlnm.Print_Titles"),new XAttribute("localSheetId",index),$"'{name}'!${ColumnHeaderRow}:${ColumnHeaderRow}"));
        }
        rels.Add(new XElement(P+"Relationship",new XAttribute("Id","styles"),new XAttribute("Type",R.NamespaceName+"/styles"),new XAttribute("Target","styles.xml")));
        // Target is relative to xl/, so it resolves to customXml/qs-provenance.xml at the package
        // root.
        rels.Add(new XElement(P+"Relationship",new XAttribute("Id","provenance"),new XAttribute("Type",R.NamespaceName+"/customXml"),new XAttribute("Target","../customXml/qs-provenance.xml")));
        book.AddXml("xl/workbook.xml",new XDocument(new XElement(S+"workbook",sheets,defined))); book.AddXml("xl/_rels/workbook.xml.rels",new XDocument(rels));
        book.AddXml("_rels/.rels",new XDocument(new XElement(P+"Relationships",new XElement(P+"Relationship",new XAttribute("Id","office"),new XAttribute("Type",R.NamespaceName+"/officeDocument"),new XAttribute("Target","xl/workbook.xml"))))); book.AddXml("[Content_Types].xml",new XDocument(types));
        book.AddXml("xl/styles.xml",Styles(arabic));
        XNamespace ns="urn:mep-ralvino:qs-source-provenance:v2";
        // Takes every row of the package, not one discipline. Each item lists each contributing
        // source line with its file, sheet, row and quantity.
        book.AddXml("customXml/qs-provenance.xml",new XDocument(new XElement(ns+"quantitySurvey",new XElement(ns+"package",new XAttribute("id",package.Id),package.Rows.Select(row=>new XElement(ns+"item",new XAttribute("id",row.Id),row.Sources.Select(source=>new XElement(ns+"source",new XAttribute("id",source.SourceBoqItemId),new XAttribute("file",source.SourceFile),new XAttribute("sheet",source.SourceSheet),new XAttribute("row",source.SourceRow),new XAttribute("quantity",source.Quantity)))))))));
        OperationExecution.Report("Saving QS workbook", Path.GetFileName(path), 96, 4, 4, "files");
        QuantitySurveyWorkbookPresentation.Apply(book, arabic);
        book.Save(path,token,verify:true);
    }
    /// <summary>
    /// One rendered body line. Unit stays empty and Quantity stays null for heading rows, and
    /// Quantity is also null for items with an unresolved source quantity.
    /// </summary>
    private sealed record ContentRow(PresentationRow Kind, string Description, string Unit="", decimal? Quantity=null);
    private enum PresentationRow
    {
        Hierarchy,
        Description,
        Item
    }
    private static XElement CreateSheet(string project, EngineerIdentity identity, string package, string name, IReadOnlyList<QuantitySurveyRow> items, bool sources, bool arabic, CancellationToken token, out int last)
    {
        var data=new XElement(S+"sheetData"); var merges=new XElement(S+"mergeCells"); int rowNumber=0;
        // Column widths in character units. The source layout totals 146 and the quantity layout
        // 116, and Measure uses these to estimate wrapping.
        var pageBreaks=new List<int>(); double pageHeight=0; double[] widths=sources?[24,68,54]:[86,12,18];
        // Estimated printable height per page in points. It is smaller for the landscape source
        // sheets.
        double printablePageHeight=sources?500d:650d;
        // Appends the next row with fixed height. styles[Math.Min(column, Length-1)] lets a
        // one-entry array style all three cells, and a non-null quantity makes column C numeric.
        // The row's height is added to pageHeight for break decisions.
        int Add(string[] values,int[] styles,double height,bool mergeFromA=false,bool mergeFromB=false,decimal? quantity=null)
        {
            int r=++rowNumber; var row=new XElement(S+"row",new XAttribute("r",r),new XAttribute("ht",height.ToString("0.##",CultureInfo.InvariantCulture)),new XAttribute("customHeight",1));
            for(int column=0;column<3;column++){var cell=new XElement(S+"c",new XAttribute("r",$"{(char)('A'+column)}{r}"),new XAttribute("s",styles[Math.Min(column,styles.Length-1)]));
            // When quantity is null, column C falls back to values[2] text, which is empty for
            // item rows, so an unresolved quantity prints blank.
            if(quantity!=null&&column==2)QsWorkbookPackage.SetNumber(cell,quantity);else QsWorkbookPackage.SetText(cell,column<values.Length?values[column]:"");row.Add(cell);}
            if(mergeFromA)merges.Add(new XElement(S+"mergeCell",new XAttribute("ref",$"A{r}:C{r}"))); if(mergeFromB)merges.Add(new XElement(S+"mergeCell",new XAttribute("ref",$"B{r}:C{r}")));
            data.Add(row); pageHeight+=height; return r;
        }
        void AddPageBreak()
        {
            // Never breaks inside the header block, because a break there would split the title
            // from the first data rows.
            if(rowNumber<=ColumnHeaderRow) return;
            // The break is recorded after the last written row, so the row about to be added
            // starts the new page.
            pageBreaks.Add(rowNumber);
            // The column header is repeated on every continuation page.
            pageHeight=30;
        }
        Add([name],[1],29,mergeFromA:true);
        // The label sits in A and the value is merged across B:C. Its height is therefore measured
        // against the combined width of B and C, with a 24-point floor.
        Add([arabic?"اسم المشروع":"Project Name",project],[2,3,3],Measure(project,widths[1]+widths[2],24,409),false,true);
        Add([arabic?"المهندس / الشركة":"Engineer / Company",identity.DisplayLine],[2,3,3],Measure(identity.DisplayLine,widths[1]+widths[2],24,409),false,true);
        Add([arabic?"الحزمة":"Package",package],[2,3,3],Measure(package,widths[1]+widths[2],24,409),false,true);
        // A thin 7-point spacer row. Style 11 has no border.
        Add([""],[11],7,mergeFromA:true);
        Add(sources?[arabic?"الحزمة":"PACKAGE NAME",arabic?"وصف البند":"ITEM DESCRIPTION",arabic?"الموقع":"LOCATION"]:[arabic?"وصف البند":"ITEM DESCRIPTION",arabic?"الوحدة":"UNIT",arabic?"إجمالي الكمية":"TOTAL QUANTITY"],sources?[4,4,4]:[4,4,4],30);
        if(sources)
        {
            foreach(var source in items)
            {
                token.ThrowIfCancellationRequested();
                var cells=new[]{source.PackageName,source.Description,Locations(source)};
                // The tallest wrapped cell decides the row height. For example, a 130-character
                // description in the 68-wide column gives ceil(130/62.56)=3 lines, so
                // 3*14.5+8=51.5.
                double h=Math.Max(25,cells.Select((value,index)=>Measure(value,widths[index],25,409)).Max());
                // Checked before Add so that a row which would overflow moves whole onto the next
                // page.
                if(pageHeight+h>printablePageHeight) AddPageBreak();
                Add(cells,[7,7,10],h);
            }
        }
        else
        {
            var content=BuildContent(items);
            for(int rowIndex=0;rowIndex<content.Count;rowIndex++)
            {
                token.ThrowIfCancellationRequested();
                var row=content[rowIndex];
                // Heading rows span all three merged columns, so they are measured on the full
                // width. Item rows wrap only in column A.
                double h=row.Kind switch
                {
                    PresentationRow.Hierarchy=>Measure(row.Description,widths.Sum(),25,409),
                    PresentationRow.Description=>Measure(row.Description,widths.Sum(),32,409),
                    _=>Measure(row.Description,widths[0],25,409)
                };
                if(row.Kind is PresentationRow.Hierarchy or PresentationRow.Description)
                {
                    double blockHeight=h;
                    // Keep-with-next lookahead: adds up to the next two rows, stopping at the next
                    // hierarchy heading or after the first item. For example, a 25-point heading
                    // followed by a 32-point description and a 25-point item needs 82 points, so
                    // at pageHeight 600 of 650 the break comes before the heading.
                    for(int next=rowIndex+1;next<content.Count&&content[next].Kind!=PresentationRow.Hierarchy&&next<=rowIndex+2;next++)
                    {
                        var upcoming=content[next];
                        blockHeight+=upcoming.Kind==PresentationRow.Description?Measure(upcoming.Description,widths.Sum(),32,409):Measure(upcoming.Description,widths[0],25,409);
                        if(upcoming.Kind==PresentationRow.Item) break;
                    }
                    if(pageHeight+blockHeight>printablePageHeight) AddPageBreak();
                }
                else if(pageHeight+h>printablePageHeight) AddPageBreak();
                if(row.Kind==PresentationRow.Hierarchy) Add([row.Description],[5],h,mergeFromA:true);
                else if(row.Kind==PresentationRow.Description) Add([row.Description],[6],h,mergeFromA:true);
                else Add([row.Description,row.Unit,""],[7,8,9],h,quantity:row.Quantity);
            }
        }
        // Returned so Export can set the print area to this sheet's own length.
        last=rowNumber;
        // Child order follows the SpreadsheetML worksheet schema: sheetPr, dimension, sheetViews,
        // sheetFormatPr, cols, sheetData, then mergeCells, print settings and rowBreaks.
        // Reordering these appends breaks the schema order.
        var sheet=new XElement(S+"worksheet", new XElement(S+"sheetPr",new XElement(S+"pageSetUpPr",new XAttribute("fitToPage",1))), new XElement(S+"dimension",new XAttribute("ref",$"A1:C{last}")), new XElement(S+"sheetViews",new XElement(S+"sheetView",new XAttribute("workbookViewId",0),new XAttribute("rightToLeft",arabic?1:0),new XElement(S+"pane",new XAttribute("ySplit",ColumnHeaderRow),new XAttribute("topLeftCell",$"A{ColumnHeaderRow+1}"),new XAttribute("activePane","bottomLeft"),new XAttribute("state","frozen")),new XElement(S+"selection",new XAttribute("pane","bottomLeft"),new XAttribute("activeCell",$"A{ColumnHeaderRow+1}"),new XAttribute("sqref",$"A{ColumnHeaderRow+1}")))),
            new XElement(S+"sheetFormatPr",new XAttribute("defaultRowHeight",25)), new XElement(S+"cols",widths.Select((width,index)=>new XElement(S+"col",new XAttribute("min",index+1),new XAttribute("max",index+1),new XAttribute("width",width),new XAttribute("customWidth",1)))), data);
        if(merges.HasElements) sheet.Add(merges);
        // paperSize 9 is A4. fitToWidth 1 with fitToHeight 0 scales each page to one page wide
        // while allowing any number of pages.
        sheet.Add(
            new XElement(S+"printOptions",new XAttribute("horizontalCentered",1),new XAttribute("gridLines",0)),
            new XElement(S+"pageMargins",new XAttribute("left",0.30),new XAttribute("right",0.30),new XAttribute("top",0.45),new XAttribute("bottom",0.45),new XAttribute("header",0.20),new XAttribute("footer",0.20)),
            new XElement(S+"pageSetup",new XAttribute("paperSize",9),new XAttribute("orientation",sources?"landscape":"portrait"),new XAttribute("fitToWidth",1),new XAttribute("fitToHeight",0),new XAttribute("horizontalDpi",600),new XAttribute("verticalDpi",600)),
            new XElement(S+"headerFooter",new XElement(S+"oddFooter",arabic?"&Cصفحة &P من &N":"&CPage &P of &N")));
        if(pageBreaks.Count>0)
        {
            // One manual break per entry of pageBreaks, each placed after the recorded row.
            sheet.Add(new XElement(S+"rowBreaks",new XAttribute("count",pageBreaks.Count),new XAttribute("manualBreakCount",pageBreaks.Count),pageBreaks.Distinct().Select(row=>new XElement(S+"brk",new XAttribute("id",row),new XAttribute("min",0),new XAttribute("max",2),new XAttribute("man",1)))));
        }
        return sheet;
    }
    private static IReadOnlyList<ContentRow> BuildContent(IReadOnlyList<QuantitySurveyRow> items)
    {
        var rows=new List<ContentRow>();
        // Starts empty so the first item emits its whole hierarchy and its general description.
        string[] previousHierarchy=[]; string previousGeneral="";
        foreach(var item in items)
        {
            // Drops blank levels and levels that repeat the item's own description or general
            // description, so no heading duplicates the text beneath it.
            var hierarchy=item.Hierarchy.Where(text=>!string.IsNullOrWhiteSpace(text)&&text!=item.Description&&text!=item.GeneralDescription).ToArray();
            int common=0;
            while(common<previousHierarchy.Length&&common<hierarchy.Length&&previousHierarchy[common]==hierarchy[common])common++;
            for(int i=common;i<hierarchy.Length;i++) rows.Add(new(PresentationRow.Hierarchy,hierarchy[i]));
            // The general description repeats when its text changes or when the hierarchy differs
            // in any way. In the [A,B] to [A,C] case, common 1 < 2, so it is shown again under C
            // even if its text is unchanged.
            if(!string.IsNullOrWhiteSpace(item.GeneralDescription)&&(previousGeneral!=item.GeneralDescription||common<Math.Max(previousHierarchy.Length,hierarchy.Length))) rows.Add(new(PresentationRow.Description,item.GeneralDescription));
            previousHierarchy=hierarchy;previousGeneral=item.GeneralDescription;
            // A single unresolved source blanks the whole item's quantity instead of showing a
            // partial total.
            rows.Add(new(PresentationRow.Item,item.Description,item.Unit,item.Sources.Any(s=>s.QuantityUnresolved)?null:item.Quantity));
        }
        return rows;
    }
    private static string Locations(QuantitySurveyRow item)
    {
        return QuantitySurveyLocations.Summary(item);
    }
    internal static double Measure(string text, double width, double minimum, double maximum = 409)
    {
        // Treats 92% of the column width as the characters per line and gives each
        // newline-separated line at least one line. For example, width 86 gives 79.12, so a
        // 200-character line takes ceil(2.53)=3 lines.
        double safeWidth=Math.Max(8,width*.92); int lines=(text??string.Empty).Replace("\r",string.Empty,StringComparison.Ordinal).Split('\n').Sum(line=>Math.Max(1,(int)Math.Ceiling(Math.Max(1,line.Length)/safeWidth)));
        // Each line takes 14.5 points plus 8 points of padding. The result is clamped, with the
        // 409 ceiling matching Excel's maximum row height.
        return Math.Clamp(lines*14.5+8,minimum,maximum);
    }
    private static XDocument Styles(bool arabic)
    {
        XElement Fill(string color)=>new(S+"fill",new XElement(S+"patternFill",new XAttribute("patternType","solid"),new XElement(S+"fgColor",new XAttribute("rgb",color)),new XElement(S+"bgColor",new XAttribute("indexed",64))));
        // Font indexes 0 to 5 are referenced by position in cellXfs below, so reordering them
        // changes every style that uses them.
        var fonts=new XElement(S+"fonts",new XAttribute("count",6),Font(false,"FF17395C"),Font(true,"FFFFFFFF",15),Font(true,"FF17395C"),Font(true,"FFFFFFFF"),Font(true,"FF17395C",11),Font(false,"FF315A7C",italic:true));
        // The first two fills, none and gray125, are the reserved entries SpreadsheetML expects.
        // Solid fills start at index 2.
        var fills=new XElement(S+"fills",new XAttribute("count",6),new XElement(S+"fill",new XElement(S+"patternFill",new XAttribute("patternType","none"))),new XElement(S+"fill",new XElement(S+"patternFill",new XAttribute("patternType","gray125"))),Fill("FF123F63"),Fill("FFEAF3FA"),Fill("FF2A6592"),Fill("FFF4F8FC"));
        var borders=new XElement(S+"borders",new XAttribute("count",3),new XElement(S+"border",new XElement(S+"left"),new XElement(S+"right"),new XElement(S+"top"),new XElement(S+"bottom"),new XElement(S+"diagonal")),Border(),Border(true));
        // The position of each Xf is the style number used in CreateSheet: 1 title, 2 label, 3
        // value, 4 column header, 5 hierarchy, 6 description, 7 to 9 item text, unit and quantity,
        // 10 location, 11 spacer. count must stay at 12 to match.
        var cellXfs=new XElement(S+"cellXfs",new XAttribute("count",12),Xf(0,0),Xf(1,2,horizontal:"center"),Xf(2,3,1),Xf(0,0,1),Xf(3,2,1,horizontal:arabic?"right":"center"),Xf(3,4,2),Xf(5,5,1,horizontal:"left",indent:1),Xf(0,0,1),Xf(0,0,1,horizontal:"center"),Xf(2,0,1,format:164,horizontal:"center"),Xf(0,0,1),Xf(0,0,0));
        var cellStyleXfs=new XElement(S+"cellStyleXfs",new XAttribute("count",1),Xf(0,0));
        var cellStyles=new XElement(S+"cellStyles",new XAttribute("count",1),new XElement(S+"cellStyle",new XAttribute("name","Normal"),new XAttribute("xfId",0),new XAttribute("builtinId",0)));
        // Custom format 164 shows two decimals with thousands separators and shows zero as a dash.
        return new(new XElement(S+"styleSheet",new XElement(S+"numFmts",new XAttribute("count",1),new XElement(S+"numFmt",new XAttribute("numFmtId",164),new XAttribute("formatCode","#,##0.00;-#,##0.00;-"))),fonts,fills,borders,cellStyleXfs,cellXfs,cellStyles));
    }
    /// <summary>
    /// Null children are ignored by XElement, so b and i appear only when requested. The child
    /// order b, i, sz, color, name, family follows the schema.
    /// </summary>
    internal static XElement Font(bool bold,string color,double size=10.5,bool italic=false)=>new(S+"font",bold?new XElement(S+"b"):null,italic?new XElement(S+"i"):null,new XElement(S+"sz",new XAttribute("val",size.ToString(CultureInfo.InvariantCulture))),new XElement(S+"color",new XAttribute("rgb",color)),new XElement(S+"name",new XAttribute("val","Aptos")),new XElement(S+"family",new XAttribute("val",2)));
    /// <summary>
    /// Sides are written in schema order: left, right, top, bottom, diagonal. Left comes from Side
    /// and the others are built inline with the same style and colour.
    /// </summary>
    internal static XElement Border(bool strong=false)=>new(S+"border",Side(strong?"medium":"thin",strong?"FF2A6592":"FFD7E3F0"),new XElement(S+"right",new XAttribute("style",strong?"medium":"thin"),new XElement(S+"color",new XAttribute("rgb",strong?"FF2A6592":"FFD7E3F0"))),new XElement(S+"top",new XAttribute("style",strong?"medium":"thin"),new XElement(S+"color",new XAttribute("rgb",strong?"FF2A6592":"FFD7E3F0"))),new XElement(S+"bottom",new XAttribute("style",strong?"medium":"thin"),new XElement(S+"color",new XAttribute("rgb",strong?"FF2A6592":"FFD7E3F0"))),new XElement(S+"diagonal"));
    internal static XElement Side(string style="thin",string color="FFD7E3F0")=>new(S+"left",new XAttribute("style",style),new XElement(S+"color",new XAttribute("rgb",color)));
    /// <summary>
    /// Every style wraps text and centres vertically, which the heights estimated by Measure
    /// assume. applyBorder and applyNumberFormat are set only when a non-default border or format
    /// is given.
    /// </summary>
    internal static XElement Xf(int font,int fill,int border=0,int format=0,string horizontal="left",int indent=0)=>new XElement(S+"xf",new XAttribute("numFmtId",format),new XAttribute("fontId",font),new XAttribute("fillId",fill),new XAttribute("borderId",border),new XAttribute("xfId",0),new XAttribute("applyAlignment",1),new XAttribute("applyBorder",border>0?1:0),new XAttribute("applyNumberFormat",format>0?1:0),new XElement(S+"alignment",new XAttribute("horizontal",horizontal),new XAttribute("vertical","center"),new XAttribute("wrapText",1),indent>0?new XAttribute("indent",indent):null));
}
