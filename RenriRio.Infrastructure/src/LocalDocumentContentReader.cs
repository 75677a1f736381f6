/*
 * Reads a project file into a size-bounded ProjectDocumentEvidence record for document
 * classification, caching successful results as JSON. ReadAsync hashes the file, tries the cache,
 * then picks a native probe by extension: PDF pages, Office Open XML parts, binary Excel, plain
 * text, mail, archive listings or CAD headers. When that yields no readable text, PDFs and images
 * can go through OCR, one job at a time per instance. Title, headings, table headers, reference
 * and revision are then derived from the collected text. One FileStream serves both hashing and
 * probing, so its position must be reset between them.
 */
using System;
using System.Collections.Generic;
using System.IO;using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;
using ExcelDataReader;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;using RenriRio.Core.Domain;using RenriRio.Infrastructure.Import;
using RenriRio.LocalBridge;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;namespace RenriRio.Infrastructure.Organization;

/// <summary>
/// allowOcr false turns OCR off entirely; allowNamedOcr false skips OCR only for files whose name
/// and folder already classify with confidence of at least .70.
/// </summary>
public sealed class LocalDocumentContentReader(string cacheRoot, IDocumentOcrProvider? localOcr = null, bool allowOcr = true, bool allowNamedOcr = true) : ILocalDocumentContentReader
{
    /// <summary>
    /// Version is part of every cache key, so changing it makes all earlier cache files
    /// unreachable; MaxText caps collected text at 16000 characters.
    /// </summary>
    public const string Version = "content-probe-5"; private const int MaxText = 16000; private readonly string _cache = Path.GetFullPath(cacheRoot);
    /// <summary>
    /// _ocrQueue admits one OCR job at a time across concurrent ReadAsync calls on this instance.
    /// </summary>
    private readonly IDocumentOcrProvider _ocr = localOcr ?? new WindowsPriceListOcrProvider(Path.Combine(BridgePaths.DataRoot, "Ocr", "DocumentUnderstanding"));readonly SemaphoreSlim _ocrQueue=new(1,1);
    public async Task<ProjectDocumentEvidence> ReadAsync(ProjectFileMetadata file, bool needDeepReading, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();BridgePaths.RejectLinks(file.Path);
        // Hashing reads the whole stream to its end, which is why the position is set back to zero
        // before any probe runs.
        using var input=new FileStream(file.Path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan); string hash=Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input,token));
        // The key mixes content hash, modification ticks and extension, so touching a file's
        // timestamp forces a fresh probe even if its bytes are unchanged.
        string cacheKey=$"{Version}-{"purpose-1"}-{hash}-{file.ModifiedUtc.Ticks}-{file.Extension}.json"; string cachePath=Path.Combine(_cache,cacheKey);
        // A cached entry is reused only with nonempty text and a Failure that is exactly empty; a
        // null Failure fails the check. DependencySensitive is recomputed because sibling
        // attachment files may have appeared since caching. IO or JSON errors fall through to a
        // fresh probe.
        try{if(File.Exists(cachePath)){var cached=BridgePaths.Read<ProjectDocumentEvidence>(cachePath); if(cached is not null && cached.ProbePerformed && cached.Text?.Length>0 && cached.Failure?.Length==0){return cached with{FromCache=true,DependencySensitive=cached.DependencySensitive||cached.AttachmentNames.Any(n=>n==Path.GetFileName(n)&&File.Exists(Path.Combine(file.Parent,n)))};}}}catch(Exception exception) when(exception is IOException or System.Text.Json.JsonException){} input.Position=0;
        // method keeps "Metadata/hash" for extensions that no case handles.
        string text="",title="",method="Metadata/hash",failure=""; bool containsNestedDocuments=false,usedOcr=false,readable=false; List<string> headings=new(),tables=new(); List<int> pagesRead=new(); string[] attachments=[]; int pdfPages=0;
        // Out-of-range and already-read pages are ignored, so the overlapping calls below never
        // read a page twice; text is capped after each append.
        void ReadPdfPage(int n, PdfDocument pdf){
            if(n<1||n>pdfPages||pagesRead.Contains(n))return;token.ThrowIfCancellationRequested();pagesRead.Add(n);text=Limit(text+"\n"+ContentOrderTextExtractor.GetText(pdf.GetPage(n)));
        }
        try
        {
        switch (file.Extension)
        {
            case ".pdf":
                method = "PDF native text/title/representative pages";
                using (PdfDocument pdf = PdfDocument.Open(input))
                {
                    // The embedded PDF title is kept only when the catalog classifies it with
                    // confidence of at least .7; otherwise a title is derived from the text later.
                    pdfPages=pdf.NumberOfPages; title = pdf.Information.Title ?? ""; if(ConstructionDocumentCatalog.Classify(new(file.Name,file.Extension,"",title,[],[],"","","",false)).Confidence<.7m)title="";ReadPdfPage(1,pdf);
                    // Pages are sampled as first, then second and last, then middle for more than
                    // four pages, stopping once the purpose is known; a 9-page file reads pages 1,
                    // 2, 9, then 5.
                    if(!PurposeKnown(text)){ReadPdfPage(2,pdf);if(pdfPages>2)ReadPdfPage(pdfPages,pdf);}
                    if(!PurposeKnown(text)&&pdfPages>4)ReadPdfPage((pdfPages+1)/2,pdf);
                }
                break;
            case ".xlsx":
            case ".xlsm":
            case ".docx":
            case ".pptx":
            {
                // leaveOpen is true because the outer using owns and disposes the FileStream.
                using var zip=new ZipArchive(input,ZipArchiveMode.Read,true);var entries=zip.Entries;
                // External workbook links or data connections mark the file as depending on other
                // documents; Word and PowerPoint packages lack these parts and stay false.
                containsNestedDocuments=entries.Any(e=>e.FullName.StartsWith("xl/externalLinks/",StringComparison.OrdinalIgnoreCase)||e.FullName.Equals("xl/connections.xml",StringComparison.OrdinalIgnoreCase));
                var core=ReadXml(zip.GetEntry("docProps/core.xml"));title=core?.Descendants().FirstOrDefault(e=>e.Name.LocalName=="title")?.Value??"";
                if(file.Extension==".docx")
                {
                    method="Word title/headings/paragraphs/tables/headers/footers";
                    // The main body is ordered first, then header and footer parts, with at most
                    // seven parts read.
                    foreach(var part in entries.Where(e=>e.FullName=="word/document.xml" || Regex.IsMatch(e.FullName,@"^word/(header|footer)\d+\.xml$")).OrderBy(e=>e.FullName=="word/document.xml"?0:1).Take(7))
                    {
                        var doc=ReadXml(part);if(doc is null)continue;
                        foreach(var p in doc.Descendants().Where(e=>e.Name.LocalName=="p").Take(100))
                        {
                            string line=string.Join(" ",p.Descendants().Where(e=>e.Name.LocalName=="t").Select(e=>e.Value));
                            text=Limit(text+"\n"+line);
                            // A paragraph counts as a heading when any pStyle attribute contains
                            // "Heading" or equals "Title".
                            if(p.Descendants().Any(e=>e.Name.LocalName=="pStyle" && e.Attributes().Any(a=>a.Value.Contains("Heading",StringComparison.OrdinalIgnoreCase) || a.Value=="Title"))) headings.Add(line);
                        }
                        // Only the first row of each table, up to six tables per part, is kept as
                        // its header.
                        tables.AddRange(doc.Descendants().Where(e=>e.Name.LocalName=="tbl").Take(6).Select(t=>string.Join(" | ",t.Descendants().FirstOrDefault(e=>e.Name.LocalName=="tr")?.Descendants().Where(e=>e.Name.LocalName=="t").Select(e=>e.Value)??[])));
                    }
                }
                else if(file.Extension==".pptx")
                {
                    method="PowerPoint title/representative slides";
                    // Slides are ordered by the number in the part name, so slide10 follows slide2
                    // instead of sorting before it as a string.
                    var slides=entries.Where(e=>Regex.IsMatch(e.FullName,@"^ppt/slides/slide\d+\.xml$")).OrderBy(e=>int.Parse(Regex.Match(e.FullName,@"\d+").Value)).ToArray();
                    // The first three slides plus the last; Distinct stops a repeat when there are
                    // three or fewer.
                    foreach(var part in slides.Take(3).Concat(slides.TakeLast(1)).Distinct())
                    {
                        var doc=ReadXml(part); var lines=doc?.Descendants().Where(e=>e.Name.LocalName=="p").Select(e=>string.Join(" ",e.Descendants().Where(a=>a.Name.LocalName=="t").Select(b=>b.Value))).ToArray()??[];
                        headings.AddRange(lines.Take(2));text=Limit(text+"\n"+string.Join("\n",lines));
                    }
                }
                else
                {
                    method="Excel sheet names/named tables/header rows/cached values";
                    var workbook=ReadXml(zip.GetEntry("xl/workbook.xml"));
                    var names=workbook?.Descendants().Where(e=>e.Name.LocalName=="sheet").Select(e=>e.Attribute("name")?.Value??"").ToArray()??[];
                    // Sheet names double as headings and as the opening lines of text.
                    headings.AddRange(names);if(names.Length > 0)text=string.Join("\n",names);
                    // Shared strings are kept by position, up to 20000 items; phonetic rPh runs
                    // are excluded so each item joins only its visible text runs.
                    var strings=ReadBoundedXml(zip.GetEntry("xl/sharedStrings.xml"),"si",20_000)?.Descendants().Where(e=>e.Name.LocalName=="si").Select(e=>string.Concat(e.Descendants().Where(a=>a.Name.LocalName=="t"&&a.Parent?.Name.LocalName!="rPh").Select(b=>b.Value))).ToArray()??[];
                    // Up to six worksheet parts, ordered by the number in their part name.
                    foreach(var part in entries.Where(e=>Regex.IsMatch(e.FullName,@"^xl/worksheets/sheet\d+\.xml$")).OrderBy(e=>int.Parse(Regex.Match(e.FullName,@"\d+").Value)).Take(6))
                    {
                        var doc=ReadBoundedXml(part,"row",35); if(doc is null) continue;
                        // Only rows holding a value or inline text count, up to 35 per sheet.
                        foreach(var row in doc.Descendants().Where(e=>e.Name.LocalName=="row").Where(e=>e.Descendants().Any(c=>c.Name.LocalName=="v" || c.Name.LocalName=="t")).Take(35))
                        {
                            // Up to 24 cells per row; when t is "s" the raw value is a
                            // shared-string index, so raw "3" becomes strings[3], while an
                            // unparsable or out-of-range index keeps the raw text.
                            string[] cells=[.. row.Elements().Where(e=>e.Name.LocalName=="c").Take(24).Select(c=>{string raw=c.Elements().FirstOrDefault(e=>e.Name.LocalName=="v")?.Value??string.Concat(c.Descendants().Where(e=>e.Name.LocalName=="t"&&e.Parent?.Name.LocalName!="rPh").Select(e=>e.Value));return c.Attribute("t")?.Value=="s" && int.TryParse(raw,out int i) && i is>=0 && i<strings.Length?strings[i]:raw;})];
                            // Every sampled row feeds text, but only the first 12 become table
                            // headers.
                            string line=string.Join(" | ",cells);text=Limit(text+"\n"+line);if(tables.Count<12)tables.Add(line);
                        }
                    }
                    foreach(var part in entries.Where(e=>e.FullName.StartsWith("xl/tables/",StringComparison.Ordinal)&&e.FullName.EndsWith(".xml",StringComparison.Ordinal)).Take(12))
                    {var doc=ReadXml(part);if(doc is not null)tables.Add(string.Join(" | ",doc.Descendants().Attributes().Where(a=>a.Name.LocalName is"name" or"displayName").Select(a=>a.Value)));}
                }
                break;
            }
        case ".xls":
            method="Excel binary sheet names/header rows/cached values";
            containsNestedDocuments=true;
            // ExcelDataReader needs the code-page encodings for legacy binary workbooks on .NET
            // Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using(var book=ExcelReaderFactory.CreateReader(input,new ExcelReaderConfiguration{LeaveOpen=true}))
            {
                List<string> lines=[];
                // At most six sheets, 35 rows and 24 columns each; book.Name is the current
                // sheet's name and NextResult moves to the next sheet.
                for(int sheet=0;sheet<6;sheet++)
                {
                    headings.Add(book.Name);lines.Add(book.Name);
                    for(int row=0;row<35 && book.Read();row++)
                    {
                        string line=string.Join(" | ",Enumerable.Range(0,Math.Min(book.FieldCount,24)).Select(c=>book.GetValue(c)?.ToString()??""));
                        lines.Add(line);if(tables.Count<12)tables.Add(line);
                    }
                    if(!book.NextResult())break;
                }
                text=Limit(string.Join('\n',lines));
            }
            break;
        case ".txt":
        case ".csv":
        case ".xml":
        case ".rtf":
        case ".xer":
        case ".md":
            method="Read-only bounded text";
            // Only the first 16000 characters are read, with the encoding taken from any
            // byte-order mark.
            text=await ReadTextAsync(input,token);
            if(file.Extension==".xer") containsNestedDocuments=true;
            break;
        case ".eml":
            method="MIME subject/addresses/date/body/attachment names";
            // Mail gets a 65,536-character read so the body and attachment parts past the headers
            // are reached.
            string emailText = await ReadTextAsync(input,token,65_536);
            var email=OrganizationEmailProbe.ReadMime(emailText);
            text=email.Joined;attachments=email.Attachments;break;
        case ".msg":
        case ".doc":
            method="OLE structured storage document/message streams";
            var structured=OrganizationEmailProbe.ReadCompound(input,file.Extension==".msg");
            text=structured.Joined;attachments=structured.Logical;break;
        case ".zip":
            method="ZIP internal listing (no extraction)";
            using(var z=new ZipArchive(input,ZipArchiveMode.Read,true))
                text=Limit(string.Join('\n',z.Entries.Take(160).Select(e=>e.FullName)));
            break;
        case ".rar":
        case ".7z":
            method="Local archive internal listing (no extraction)";
            text=await OrganizationArchiveProbe.ListAsync(file.Path,token);
            break;
        case ".ifc":
        case ".dxf":
            method="CAD/BIM bounded native text metadata";
            text=await ReadTextAsync(input,token);containsNestedDocuments=true;break;
        case ".dwg":
        case ".dwf":
        case ".rvt":
        case ".rfa":
        case ".nwd":
        case ".nwc":
        case ".xref":
        case ".mpp":
             method="CAD/BIM binary header and companion metadata";
             containsNestedDocuments=true;
             byte[] header=new byte[512];int headerBytes=await input.ReadAsync(header,token);
             // The first 32 of up to 512 header bytes form the signature, with NULs shown as
             // spaces, followed by up to 40 sibling file names.
             text="Signature: "+Encoding.ASCII.GetString(header,0,Math.Min(headerBytes,32)).Replace('\0',' ')+"\nCompanions: "+string.Join(" ",Directory.EnumerateFiles(file.Parent).Take(40).Select(Path.GetFileName));break;
        case ".png":
        case ".jpg":
        case ".jpeg":
        case ".tif":
        case ".tiff":
        case ".bmp":
             // Images have no native text, so readable stays false and they reach the OCR branch.
             method="Image header/local OCR";break;
        default:
             break;
        }
        // readable is only set when the probe finishes without throwing.
        readable=Readable(text);
        }catch(OperationCanceledException){throw;}
        catch(Exception ex) when(ex is not OutOfMemoryException)
        {
            failure="Native probe failed ("+ex.GetType().Name+"): "+ex.Message;
            // Spreadsheets whose probe failed are still marked as containing nested documents.
            if(file.Extension is".xlsx" or ".xlsm" or ".xls")containsNestedDocuments=true;}
        // routine judges only the file name, extension and parent folder, not the content.
        bool routine=ConstructionDocumentCatalog.Classify(new(file.Name,file.Extension,file.Parent,"",[],[],"","","",false)).Confidence>=.70m;
        if(allowOcr&&(allowNamedOcr||!routine)&&!readable&&file.Extension is ".pdf" or ".png" or ".jpg" or ".tif" or ".bmp" or ".jpeg" or ".tiff")
        {
            await _ocrQueue.WaitAsync(token);
            try
            {
                if(_ocr.IsConfigured)
                {
                    usedOcr=true;method+=" + Windows OCR orientation sampling";
                    var request=new DocumentOcrRequest(file.Path,DocumentIngestionPurpose.OfferPriceList,hash,new[]{1},180);
                    // For images the Windows provider's image path is used when available; other
                    // providers get the generic call.
                    var first=file.Extension==".pdf"?await _ocr.ProcessAsync(request,cancellationToken:token):
                        _ocr is WindowsPriceListOcrProvider windows?await windows.ProcessImageAsync(request,token):await _ocr.ProcessAsync(request,cancellationToken:token);
                    // OCR text replaces any native text instead of being appended to it.
                    text=Limit(string.Join('\n',first.Select(p=>p.RawText)));
                    if(!pagesRead.Contains(1))pagesRead.Add(1);
                    if(file.Extension==".pdf"&&!PurposeKnown(text))
                    {
                        // Candidate pages are 2, last and middle, kept only within 2..pdfPages and
                        // deduplicated; a 3-page PDF gives [2, 3] and a 1-page PDF gives none.
                        int[] dpi=new[]{2,pdfPages,(pdfPages+1)/2}.Where(ReadablePage).Distinct().Take(3).ToArray();
                        foreach(int p in dpi)
                        {
                            token.ThrowIfCancellationRequested();
                            var selected=await _ocr.ProcessAsync(request with{PageNumbers=new[]{p}},
                                cancellationToken:token);
                            text=Limit(text+"\n"+string.Join('\n',selected.Select(r=>r.RawText)));
                            if(!pagesRead.Contains(p))pagesRead.Add(p);
                            // Sampling stops as soon as the accumulated text identifies the
                            // purpose.
                            if(PurposeKnown(text))break;
                        }
                    }
                    // Readable OCR text clears the whole failure, including any earlier
                    // native-probe message; otherwise a note is appended.
                    failure=Readable(text)?"":failure+" OCR produced insufficient readable text; purpose remains unconfirmed.";
                }else failure+=" Local OCR language support is unavailable.";
            }
            catch(OperationCanceledException){throw;}
            catch(Exception ex) when(ex is not OutOfMemoryException)
            {failure+=" Local OCR failed ("+ex.GetType().Name+"): "+ex.Message;}
            finally{_ocrQueue.Release();}
        }
        // Lines are trimmed and empty lines dropped before the fallbacks below use them.
        text=Limit(text); var lines2=text.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        // Fallback title is the first of the first eight lines classifying at .9 or higher, else
        // the first line, else empty.
        if(title.Length==0)title=lines2.Take(8).FirstOrDefault(line=>ConstructionDocumentCatalog.Classify(new("","","",line,[],[],line,"","",false)).Confidence>=.9m)??lines2.FirstOrDefault()??"";
        // Fallback table headers are lines containing a pipe or one of the listed English or
        // Arabic keywords, up to ten.
        if(headings.Count==0)headings.AddRange(lines2.Take(6));if(tables.Count==0)tables.AddRange(lines2.Where(l=>l.Contains('|')||Regex.IsMatch(l,@"(?i)quantity|description|invoice no|reference|supplier|الكميه|الموضوع")).Take(10));
        // Only attachment names without any path part that exist beside the file count as nested
        // documents.
        if(attachments.Any(a=>a==Path.GetFileName(a)&&File.Exists(Path.Combine(file.Parent,a))))containsNestedDocuments=true;
        // Reference and Revision take the first regex match in the text, or empty; title, headings
        // and table headers are capped at 800, 400 and 500 characters.
        var result=new ProjectDocumentEvidence(text,hash,containsNestedDocuments,usedOcr,false,failure)
        {Extractor=method,ProbePerformed=true,NativeTextFound=readable,Title=Limit(title,800),Headings=[..headings.Take(12).Select(h=>Limit(h,400))],TableHeaders=[..tables.Take(16).Select(h=>Limit(h,500))],PagesRead=[.. pagesRead],AttachmentNames=attachments,Reference=Regex.Match(text,@"(?im)(?:reference|ref\.?|(?:VO|IR|MIR|RFI|invoice)\s*(?:no\.?|number)?|رقم المرجع)\s*[:#-]?\s*[A-Z0-9][A-Z0-9/_-]{1,40}").Value,Revision=Regex.Match(text,@"(?im)(?:revision|rev\.?|اصدار)\s*[:#-]?\s*[A-Z0-9]{1,8}").Value};token.ThrowIfCancellationRequested();
        // The write condition mirrors the cache-read check, so failed or empty results are probed
        // again next time.
        if(failure.Length==0&&text.Length>0)BridgePaths.Write(cachePath,result);
        return result;
        // Readable needs 12 letters, two runs of two or more letters, and fewer replacement or
        // non-whitespace control characters than max(2, length/30); a 300-character text may hold
        // at most nine.
        static bool Readable(string text)=>text.Count(char.IsLetter)>=12 && Regex.Matches(text,@"[\p{L}]{2,}").Count>=2 && text.Count(c=>c==65533 || (char.IsControl(c) && c is not('\r'or'\n'or'\t')))<Math.Max(2,text.Length/30);
        // Pages from 2 through pdfPages qualify; page 1 is always read first.
        bool ReadablePage(int n)=>n is>1 and <= int.MaxValue && n <= pdfPages;
        // The first three lines act as title and the whole text as body; confidence of at least
        // .85 counts as known.
        static bool PurposeKnown(string text)=>ConstructionDocumentCatalog.Classify(new(string.Empty,string.Empty,string.Empty,string.Join('\n',text.Split('\n').Take(3)),[],[],text,string.Empty,string.Empty,false)).Confidence>=.85m;
    }
    /// <summary>
    /// Streams the part and keeps up to count non-empty elements with the given name; empty
    /// shared-string items (si) are kept too, so cell indexes stay aligned. It stops
    /// early once about 1 MiB of element text has been kept. DTDs are prohibited and no external
    /// resolver is used.
    /// </summary>
    static XDocument? ReadBoundedXml(ZipArchiveEntry? entry,string element,int count)
    {
        if(entry is null)return null; using var input=entry.Open();
        var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=32L*1024*1024};
        using var reader=XmlReader.Create(input,settings);var sample=new XElement("sample");int kept=0;
        // XNode.ReadFrom leaves the reader on the following node, so adjacent siblings are taken
        // by the inner loop; ReadToFollowing would move past an element the reader already sits
        // on.
        while(count>0&&reader.ReadToFollowing(element)){var node=(XElement)XNode.ReadFrom(reader);int len=node.Value.Length;if(len==0){if(element=="si")sample.Add(node);continue;}
            sample.Add(node);count--;kept+=len;if(kept>1_048_576)break;
            while(count>0 && reader.NodeType==XmlNodeType.Element && reader.LocalName==element){var more=(XElement)XNode.ReadFrom(reader);if(more.Value.Length==0){if(element=="si")sample.Add(more);continue;}sample.Add(more);count--;kept+=more.Value.Length;if(kept>1_048_576)return new XDocument(sample);}}
        return new XDocument(sample);
    }
    static XDocument? ReadXml(ZipArchiveEntry? entry)
    {
        // Parts over 16 MiB throw InvalidDataException, which ReadAsync records as a native probe
        // failure.
        if(entry is null)return null;if(entry.Length>16_777_216)throw new InvalidDataException("XML part exceeds the bounded probe limit.");
        using var input=entry.Open();var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=16_777_216};using var reader=XmlReader.Create(input,settings);return XDocument.Load(reader);
    }
    static async Task<string> ReadTextAsync(Stream input,CancellationToken token,int limit=MaxText)
    { using var reader=new StreamReader(input,Encoding.UTF8,true,4096,leaveOpen:true);char[] buffer=new char[limit];int count=await reader.ReadBlockAsync(buffer,token);return new string(buffer,0,count); }
    /// <summary>
    /// Longer text is cut to its first max characters.
    /// </summary>
    static string Limit(string text,int max=MaxText)=>text.Length<=max?text:text[..max];
}
