/*
 * Reads the item-analysis workbook into one analysis template per item block found on sheets whose
 * names end in "Item Analysis". The workbook is either the embedded copy or a file at the given
 * path. Each block runs from a header row in column A down to the next "DIRECT ANALYSIS TOTAL"
 * row. From each block it collects formulas, numeric constants, driver inputs and component rows,
 * and it stamps every template with a SHA-256 hash of the raw workbook bytes. Missing labels,
 * cross-block references, unknown component types and duplicate IDs throw InvalidDataException.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace RenriRio.Infrastructure.Export.IndustrialQs;
/// <summary>Exact source/constant reader. Formatted values are masks only.</summary>

public static class QsAnalysisLibraryReader
{
    public static List<AnalysisTemplateVersion> Read(string? path = null,CancellationToken token = default)
    {
        using var book = path is null ? QsWorkbookPackage.Resource("IndustrialQs.AnalysisLibrary.xlsx") : QsWorkbookPackage.Open(path);
        string hash;
        // The hash comes from a second read of the same bytes, not from the opened package. The
        // resource is found by name suffix, and Single throws if zero or several names match.
        if(path is null){var assembly=Assembly.GetExecutingAssembly();using var stream=assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n=>n.EndsWith(".IndustrialQs.AnalysisLibrary.xlsx",StringComparison.Ordinal)))!;hash=Convert.ToHexString(SHA256.HashData(stream));}
        else{using var stream=File.OpenRead(path);hash=Convert.ToHexString(SHA256.HashData(stream));}
        XNamespace ns=QsWorkbookPackage.S; var styles=book.Xml("xl/styles.xml").Root!;
        // numFmts maps custom format ids to format codes, and cellXfs is indexed by a cell's s
        // attribute to reach its format id; both are used later to read driver labels.
        var formats=styles.Element(ns+"numFmts")!.Elements().ToDictionary(e=>(int)e.Attribute("numFmtId")!,e=>(string)e.Attribute("formatCode")!);
        var xfs=styles.Element(ns+"cellXfs")!.Elements().ToArray();
        var result=new List<AnalysisTemplateVersion>();
        foreach(var sheet in book.Sheets.Where(s=>s.Name.EndsWith("Item Analysis",StringComparison.Ordinal)))
        {
            token.ThrowIfCancellationRequested();
            var rows=book.Xml(sheet.XmlPath).Root!.Element(ns+"sheetData")!.Elements().ToArray();
            // Cell references must be unique within a sheet, or ToDictionary throws.
            var cells=rows.SelectMany(r=>r.Elements(ns+"c")).ToDictionary(c=>(string)c.Attribute("r")!);
            // Only the master cell of a shared formula carries its text, so masters are keyed by
            // their si group id to let dependent cells rebuild their formula.
            var shared=cells.Values.Where(c=>c.Element(ns+"f") is {} f && f.Value.Length>0 && (string?)f.Attribute("t")=="shared").ToDictionary(c=>(string)c.Element(ns+"f")!.Attribute("si")!,c=>(citation: (string)c.Attribute("r")! , f: c.Element(ns+"f")!.Value));
            string Text(int row,string col)=>cells.TryGetValue(col+row.ToString(CultureInfo.InvariantCulture),out var c)?book.Text(c):"";
            // A block header looks like "E-LTG-012 | name | ... | BOQ UNIT: m"; the leading M or E
            // later chooses Mechanical or Electrical.
            int[] starts=rows.Where(r=>Regex.IsMatch(Text(QsWorkbookPackage.RowNumber(r),"A"),@"^[ME]-[A-Z]{2,8}-\d{3}\s*\|",RegexOptions.CultureInvariant)).Select(QsWorkbookPackage.RowNumber).ToArray();
            foreach(int start in starts)
            {
                token.ThrowIfCancellationRequested();
                // First throws if no total row follows the header.
                int end=rows.Where(r=>QsWorkbookPackage.RowNumber(r)>start&&Text(QsWorkbookPackage.RowNumber(r),"A").Contains("DIRECT ANALYSIS TOTAL",StringComparison.OrdinalIgnoreCase)).Select(QsWorkbookPackage.RowNumber).First();
                var header=Text(start,"A").Split('|',StringSplitOptions.TrimEntries); string id=header[0];
                // Segment 1 fills both name arguments. Segment 2 and the text of column A on the
                // row just below the header each fill a pair with an empty second part. The last
                // segment, minus any "BOQ UNIT:" text, is the unit. A header with fewer than three
                // segments throws IndexOutOfRangeException.
                var item=new CanonicalItem(id,id[0]=='M'?MepDiscipline.Mechanical:MepDiscipline.Electrical,header[1],header[1],new(header[2],""),new(Text(start+1,"A"),""),header.Last().Replace("BOQ UNIT:","",StringComparison.OrdinalIgnoreCase).Trim());
                var drivers=new List<AnalysisDriver>(); var components=new List<AnalysisComponent>(); var formulas=new List<AnalysisFormula>(); var constants=new Dictionary<string,decimal>();
                // The end row is included so its E–H cells count as constants and formulas, but it
                // yields no component.
                for(int r=start+3;r<=end;r++)
                {
                    foreach(string col in new[]{"E","F","G","H"})
                    {
                        string cell=col+r.ToString(CultureInfo.InvariantCulture);
                        if(!cells.TryGetValue(cell,out var cd)) continue;
                        // Any cell whose text parses as an invariant decimal is recorded, whether
                        // or not it has a formula.
                        if(decimal.TryParse(book.Text(cd),NumberStyles.Float,CultureInfo.InvariantCulture,out decimal value)) constants[cell]=value;
                        if(cd.Element(ns+"f") is {} f)
                        {
                            // A dependent shared-formula cell has empty text, so the master's
                            // formula is shifted by the distance between them: master at E10 and
                            // cell E13 give a row offset of 3 and a column offset of 0.
                            string expr=f.Value; if(expr.Length==0&&(string?)f.Attribute("t")=="shared"){var src=shared[(string)f.Attribute("si")!];var (fromColumn,fromRow)=QsFormula.ParseAddress(src.citation);var (toColumn,toRow)=QsFormula.ParseAddress(cell);expr=QsFormula.Translate(src.f,toRow-fromRow,toColumn-fromColumn,false);}
                            if(expr.Length==0) throw new InvalidDataException("Missing source formula at "+sheet.Name+"!"+cell);
                            // Each reference must lie within the block's rows and have a column
                            // number of at most 8. The expression is compiled before it is
                            // recorded.
                            foreach(string r0 in QsFormula.References(expr)){var (column,row)=QsFormula.ParseAddress(r0);if(row<start||row>end||column>8)throw new InvalidDataException("Analysis references another block: "+id+" "+cell+" "+expr);}QsFormula.Compile(expr);formulas.Add(new(cell,expr));
                        }
                        // A driver is a typed number in column H with no formula. value still
                        // holds this cell's parse, because constants only contains the cell if
                        // this iteration parsed it. A missing style index defaults to 0.
                        if(col=="H"&&constants.ContainsKey(cell)&&cd.Element(ns+"f")==null&&xfs[(int?)cd.Attribute("s")??0] is {} st)
                        {
                            // Quoted literals in the format code supply the label: a format like
                            // "Length:" 0.00 "m" gives the name "Length" and the unit "m". With a
                            // single literal the unit is empty.
                            string[] labels=Regex.Matches(formats.GetValueOrDefault((int?)st.Attribute("numFmtId")??0,""),"\"([^\"]*)\"",RegexOptions.CultureInvariant).Select(m=>m.Groups[1].Value).ToArray();
                            string name=labels.FirstOrDefault()?.Trim().TrimEnd(':')??"";if(name.Length==0)throw new InvalidDataException("Missing driver label: "+id+" "+cell);
                            drivers.Add(new(cell,new(name,""),labels.Length>1?labels.Last().Trim():"",value,decimal.Zero));
                        }
                    }
                    if(r==end)continue; string label=Text(r,"B"); if(label.Length==0)continue;
                    string quantityCell="E"+r.ToString(CultureInfo.InvariantCulture);
                    // The lookup relies on this row's E formula having just been added to formulas
                    // in the column loop.
                    string quantity=formulas.FirstOrDefault(f=>f.Cell==quantityCell)?.Expression??"";
                    // The component id is the template id plus the row offset from the header, so
                    // header row 20 and row 24 give "-4". The quantity is Calculated when column E
                    // has a formula; otherwise it is Fixed, using E's constant, or 0 if E held no
                    // number.
                    string type=Text(r,"C"); components.Add(new(id+"-"+(r-start).ToString(CultureInfo.InvariantCulture),new(type,""),label,Bucket(label),Text(r,"D"),quantityCell,"F"+r.ToString(CultureInfo.InvariantCulture),"G"+r.ToString(CultureInfo.InvariantCulture),quantity.Length==0?AnalysisQuantityKind.Fixed:AnalysisQuantityKind.Calculated,constants.GetValueOrDefault(quantityCell),quantity,false,type.Contains("wastage",StringComparison.OrdinalIgnoreCase)));
                }
                // Version is the first 16 hex characters of the hash, so every template from one
                // workbook shares it.
                result.Add(new(){TemplateId=id,Version=hash[..16],Item=item,Drivers=drivers,Components=components,Formulas=formulas,Constants=constants,TotalCell="G"+end.ToString(CultureInfo.InvariantCulture),Recommendations=Text(end,"H"),SourceHash=hash,SourceSheet=sheet.Name,SourceStartRow=start,SourceEndRow=end});
            }
        }
        // At least one template must exist, and IDs must be unique across all sheets.
        if(result.Count==0||result.Select(t=>t.TemplateId).Distinct(StringComparer.Ordinal).Count()!=result.Count)throw new InvalidDataException("Missing or duplicated source analysis IDs.");
        return result;
    }
    /// <summary>
    /// Matching uses the trimmed text, exactly and case-sensitively. Accessory and Control share a
    /// bucket, and any other value throws.
    /// </summary>
    static ComponentCostBucket Bucket(string type)=>type.Trim() switch{"Material"=>ComponentCostBucket.Material,"Accessory" or "Control"=>ComponentCostBucket.Accessories,"Equipment"=>ComponentCostBucket.Equipment,"Installation/Labour"=>ComponentCostBucket.InstallationLabour,"Civil Works"=>ComponentCostBucket.CivilWorks,"Excavation"=>ComponentCostBucket.Excavation,"Backfilling"=>ComponentCostBucket.Backfilling,"Testing & Commissioning"=>ComponentCostBucket.TestingCommissioning,_=>throw new InvalidDataException("Unmapped source component type: "+type)};
}
