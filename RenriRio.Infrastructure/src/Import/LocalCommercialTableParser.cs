/*
 * Turns table rows proposed by two local extractors into preview rows. The extractors' output is
 * either a JSON "rows" list or HTML tables inside layout blocks labelled "table". Both entry
 * points build a case-insensitive field dictionary keyed by canonical header names and hand it to
 * Ground. Ground accepts a row only if the page's OCR words show its description, with the price
 * on the same visual line. It then blanks fields it cannot find, adds provenance metadata, and
 * numbers accepted rows consecutively.
 */
using System.Globalization; using System.Net; using System.Text.Json; using System.Text.RegularExpressions; using RenriRio.Core.Classification; using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

internal static class LocalCommercialTableParser {
    internal static IReadOnlyList<CostImportPreviewRow> FromQwen(JsonElement json,DocumentPageLayout page,string hash){
        // A missing or non-array "rows" property yields an empty list, not an error.
        if(!json.TryGetProperty("rows",out var rows)||rows.ValueKind!=JsonValueKind.Array)return[];
        var result=new List<CostImportPreviewRow>();
        // At most 2000 entries are read; any beyond that are ignored.
        foreach(var c in rows.EnumerateArray().Take(2000)){
            var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
                ["Description"]=Value(c,"description"),["Size"]=Value(c,"size"),["Unit"]=Value(c,"unit"),["Quantity"]=Value(c,"quantity"),["Rate"]=Value(c,"unitPrice"),["Amount"]=Value(c,"amount"),["ProductCode"]=Value(c,"productCode"),["Brand"]=Value(c,"brand"),["Manufacturer"]=Value(c,"manufacturer"),["Currency"]=Value(json,"currency"),["Supplier"]=Value(json,"supplier"),["Year"]=Value(json,"year")};
            // The sequence counts only rows already accepted, so rejected rows leave no gaps in
            // numbering.
            var row=Ground(fields,page,hash,"Qwen3-VL-4B-Instruct-Q4_K_M-b10857-v1",result.Count+1);
            if(row is not null)result.Add(row);
        }
        return result;
    }
    internal static IReadOnlyList<CostImportPreviewRow> FromPaddleLayout(JsonElement json,DocumentPageLayout page,string hash){
        var result=new List<CostImportPreviewRow>();
        if(!json.TryGetProperty("pages",out var pages))return result;
        foreach(var p in pages.EnumerateArray()){
            // Accepts pages either wrapped in a "res" object or holding "parsing_res_list"
            // directly.
            var res=p.TryGetProperty("res",out var nested)?nested:p;
            if(!res.TryGetProperty("parsing_res_list",out var blocks))continue;
            foreach(var b in blocks.EnumerateArray()){
                if(Value(b,"block_label")!="table")continue;
                var html=Value(b,"block_content");
                // Tables over 500000 characters are skipped whole.
                if(html.Length>500000)continue;
                var headers=new List<string>();
                foreach(Match tr in Regex.Matches(html,"<tr\\b[^>]*>(.*?)</tr>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1))){
                    // Inner tags become spaces, entities are decoded and the text is trimmed,
                    // giving one plain string per td or th cell.
                    var cells=Regex.Matches(tr.Groups[1].Value,"<t[dh]\\b[^>]*>(.*?)</t[dh]>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(1)).Select(cell=>WebUtility.HtmlDecode(Regex.Replace(cell.Groups[1].Value,"<[^>]+>"," ")).Trim()).ToArray();
                    // A span of 2 to 9 breaks the column alignment, so the current headers are
                    // dropped and later rows are ignored until a new header row appears.
                    if(Regex.IsMatch(tr.Value,"(?:colspan|rowspan)\\s*=\\s*['\"]?[2-9]",RegexOptions.IgnoreCase)){headers.Clear();continue;}
                    var parsedHeaders=cells.Select(Header).ToArray();
                    // A row counts as a header when its cells map to at least Description and
                    // Rate; it sets the columns and is not emitted itself.
                    if(parsedHeaders.Contains("Description")&&parsedHeaders.Contains("Rate")){headers=parsedHeaders.ToList();continue;}
                    // Data rows must have exactly as many cells as the header row.
                    if(headers.Count!=cells.Length||headers.Count==0)continue;
                    var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                    // Unrecognised columns map to an empty name and are dropped; a repeated header
                    // name keeps the later column's cell.
                    for(var i=0;i<headers.Count;i++)if(headers[i].Length>0)fields[headers[i]]=cells[i];
                    var row=Ground(fields,page,hash,"PaddleOCR-VL-1.5 / PP-DocLayoutV3",result.Count+1);
                    if(row is not null)result.Add(row);
                }
            }
        }
        return result;
    }
    private static CostImportPreviewRow? Ground(Dictionary<string,string>fields,DocumentPageLayout page,string hash,string provider,int sequence){
        var desc=fields.GetValueOrDefault("Description","");var rate=fields.GetValueOrDefault("Rate","");
        var price=CostTechnicalNormalizer.ParseDecimal(rate);
        // Descriptions under 3 characters, or a rate that does not parse, reject the row.
        if(desc.Length<3||price is null)return null;
        var normalized=TextNormalizer.Normalize(desc);
        // An anchor is a word equal to the normalized description, or, for descriptions of 8 or
        // more characters, a word containing it.
        var anchors=page.Words.Where(w=>TextNormalizer.Normalize(w.Text)==normalized||(normalized.Length>=8&&TextNormalizer.Normalize(w.Text).Contains(normalized,StringComparison.Ordinal))).ToArray();
        if(anchors.Length==0)return null;
        foreach(var anchor in anchors){
            var center=anchor.Bounds.Top+anchor.Bounds.Height/2.0;
            // Same-line test: for an anchor with top 100 and height 10 (centre 105), a word with
            // top 110 and height 10 (centre 115) is 10 away, within 1.2 × 10 = 12.
            var line=page.Words.Where(w=>Math.Abs(w.Bounds.Top+w.Bounds.Height/2.0-center)<=Math.Max(anchor.Bounds.Height,w.Bounds.Height)*1.2).ToArray();
            if(line.All(w=>CostTechnicalNormalizer.ParseDecimal(w.Text)!=price))continue;
            var text=string.Join(" | ",line.OrderBy(w=>w.Bounds.Left).Select(w=>w.Text));
            // Quantity and amount are optional, but when given they must also appear on the line,
            // or the next anchor is tried.
            if(new[]{"Quantity","Amount"}.Any(key=>fields.TryGetValue(key,out var raw)&&!string.IsNullOrWhiteSpace(raw)&&!line.Any(w=>CostTechnicalNormalizer.ParseDecimal(w.Text)==CostTechnicalNormalizer.ParseDecimal(raw))))continue;
            if(fields.TryGetValue("Size",out var size)&&size.Length>0&&!line.Any(w=>CostTechnicalNormalizer.NormalizeSize(w.Text)==CostTechnicalNormalizer.NormalizeSize(size))){continue;}
            // These fields are checked against the whole page text, and a missing one is blanked
            // rather than rejecting the row.
            foreach(var header in new[]{"Supplier","Currency","Year","Brand","Manufacturer","ProductCode"})
                if(fields.TryGetValue(header,out var raw)&&raw.Length>0&&!TextNormalizer.Normalize(page.RawText).Contains(TextNormalizer.Normalize(raw),StringComparison.Ordinal))fields[header]="";
            if(fields.TryGetValue("Unit",out var unit)&&unit.Length>0&&!line.Any(w=>CostTechnicalNormalizer.NormalizeUnit(w.Text)==CostTechnicalNormalizer.NormalizeUnit(unit)))fields["Unit"]="";
            var left=line.Min(w=>w.Bounds.Left);
            var top=line.Min(w=>w.Bounds.Top);
            // The box is the union of all words on the corroborated line.
            var box=new DocumentBoundingBox(left,top,line.Max(w=>w.Bounds.Left+w.Bounds.Width)-left,line.Max(w=>w.Bounds.Top+w.Bounds.Height)-top);
            fields["__RawSourceText"]=text;fields["__OriginalDescription"]=desc;fields["__OriginalRateText"]=rate;fields["__WorkbookHash"]=hash;fields["__SourcePage"]=page.PageNumber.ToString(CultureInfo.InvariantCulture);
            fields["__SourceBounds"]=box.ToString();fields["__RenderedPage"]=page.RenderedPagePath;fields["__SourceLocation"]=$"Page {page.PageNumber} · OCR bounds {box}";
            fields["__ExtractionProvider"]=provider;fields["__ExtractionMethod"]="LOCAL MODEL + OCR corroboration";fields["__ExtractionConfidence"]="0.70";fields["__ExtractionStatus"]=DocumentExtractionConfidence.NeedsReview.ToString();
            // Page 3 with a top of 412.37 gives "P3-Y412.4".
            fields["__RowId"]=$"P{page.PageNumber}-Y{top:0.0}";fields["__ParserVersion"]="commercial-2026.09-v1";fields["__SourceWidth"]=page.Width.ToString(CultureInfo.InvariantCulture);fields["__SourceHeight"]=page.Height.ToString(CultureInfo.InvariantCulture);
            return new CostImportPreviewRow(sequence,fields);
        }
        return null;
    }
    /// <summary>
    /// Null or undefined properties become ""; other values use the element's ToString text.
    /// </summary>
    private static string Value(JsonElement e,string key)=>e.TryGetProperty(key,out var value)&&value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined?value.ToString():"";
    /// <summary>
    /// Maps English and Arabic header text to canonical field names; anything else becomes "",
    /// which FromPaddleLayout skips.
    /// </summary>
    private static string Header(string text)=>TextNormalizer.Normalize(text).Trim() switch{"description" or "item description" or "product" or "الوصف" or "البيان"=>"Description","price" or "السعر" or "unit price" or "سعر الوحده" or "سعر الوحدة" or "rate"=>"Rate","size dn" or "القطر" or "المقاس" or "size" or "diameter"=>"Size","الوحده" or "الوحدة" or "unit" or "uom"=>"Unit","الكميه" or "الكمية" or "quantity" or "qty"=>"Quantity","total" or "amount" or "الاجمالي"=>"Amount","الكود" or "code" or "product code"=>"ProductCode",_=>""};
}
