/*
 * Finds a price table in the top part of a native-PDF page by matching header words against known
 * column labels, then builds one preview row for each numeric price found under the chosen price
 * heading. Header matches are collected first, and each Rate heading is then tried in turn,
 * highest priority first. A Rate heading is used only if it has a Description heading on the same
 * header line and at least two aligned price values below it. Each price value marks a horizontal
 * band, and the other column cells and the description words are taken from inside that band. The
 * first Rate heading that produces any rows wins.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Import;

internal static class CommercialNativeTableReader
{
 /// <summary>
 /// Each entry is a target field, a label phrase and a priority. When several labels match the same
 /// field on one header line, the highest priority is kept.
 /// </summary>
 private static readonly (string F,string P,int S)[] Labels = {("Rate","u/p",60),("Rate","u/p egp",65),("Rate","unit price",60),("Rate","sale price",60),("Rate","سعر البيع",60),("Rate","السعر",45),("Rate","سعر",10),("Rate","price",30),("Rate","dealer price",65),("Description","description",60),("Description","اسم المنتج",60),("Description","أسم المنتج",60),("Description","الصنف",20),("Description","model",50),("Description","item description",65),("ProductCode","part #",60),("ProductCode","part number",60),("ProductCode","code",55),("ProductCode","item code",65),("ProductCode","رقم الصنف",65),("ProductCode","كود",55),("Size","المقاس",55),("Size","size",55),("Size","size / dn",60),("PackQuantity","عدد",20),("PackQuantity","pack qty",55),("PackQuantity","pack quantity",55),("Quantity","qty",50),("Quantity","quantity",50),("Quantity","الكمية",50),("VatAmount","ضريبه",30),("VatAmount","ضريبة",30),("VatAmount","vat",30),("Amount","total",50),("Amount","amount",50),("Amount","الاجمالي",50),("Amount","الإجمالي",50),("Amount","جماليﻷا",50),("Unit","unit",50),("Unit","الوحدة",50),("Index","م",5)};

 /// <summary>
 /// X is the average horizontal centre of the matched words and Bottom is their lowest edge; both
 /// are used later to align cells and group headings into one line.
 /// </summary>
 private sealed record Header(string Field,double X,double Bottom,int Priority);
 /// <summary>
 /// Normalizes both labels and page text the same way before comparing them. It applies NFKC,
 /// replaces ta marbuta with ha, turns each run of characters other than letters, digits, '/' and
 /// '#' into one space, and trims the result.
 /// </summary>
 private static string Norm(string value)=>Regex.Replace(TextNormalizer.Normalize(value.Normalize(System.Text.NormalizationForm.FormKC)).Replace("ة","ه",StringComparison.Ordinal),@"[^\p{L}\p{N}/#]+"," ").Trim();

 internal static IReadOnlyList<CostImportPreviewRow> Extract(DocumentPageLayout page,string hash)
 {
  // Only layouts from a native text provider are handled; any other provider gives no rows.
  if(!page.Provider.Contains("Native",StringComparison.OrdinalIgnoreCase)) return Array.Empty<CostImportPreviewRow>();
  var allWords=page.Words;
  // Header labels are only searched in the top 42% of the page.
  var words=allWords.Where(w=>w.Bounds.Top<page.Height*.42).OrderBy(w=>w.Bounds.Top).ThenBy(w=>w.Bounds.Left).ToArray();
  var headers=new List<Header>();
  foreach(DocumentWord word in words)
  {
   // Include a bounded multi-word row chunk; every known-label match is recorded and the highest priority wins later.
   var row=words.Where(w=>Math.Abs(w.Bounds.CenterY-word.Bounds.CenterY)<Math.Max(5,word.Bounds.Height*.8)&&w.Bounds.Left>=word.Bounds.Left-1).OrderBy(w=>w.Bounds.Left).Take(4).ToArray();
   // Tries growing prefixes of up to four words to the right of the current word, so multi-word
   // labels such as "unit price" can match.
   for(int n=1;n<=row.Length;n++)
   {
    var prefix=row.Take(n).ToArray();
    // A horizontal gap of more than 22 between neighbouring words ends the phrase, so words from
    // separate columns are not joined.
    if(prefix.Zip(prefix.Skip(1)).Any(pair=>pair.Item2.Bounds.Left-pair.Item1.Bounds.Right>22)) break;
    // Each phrase is tried both left-to-right and reversed, so Arabic labels match when the words
    // are stored in visual order.
    string[] candidates=new[]{string.Join(' ',prefix.Select(w=>w.Text)),string.Join(' ',prefix.AsEnumerable().Reverse().Select(w=>w.Text))};
    for(int c=0;c<candidates.Length;c++)
    {
     string phrase=candidates[c];
     foreach(var label in Labels.Where(l=>Norm(l.P)==Norm(phrase)))
      headers.Add(new Header(label.F,prefix.Average(w=>w.Bounds.CenterX),prefix.Max(w=>w.Bounds.Bottom),label.S));
    }
   }
  }
  foreach(var priceHeader in headers.Where(c=>c.Field=="Rate").OrderByDescending(c=>c.Priority).ThenBy(c=>c.Bottom))
  {
   // Headings whose bottoms are within 26 of the price heading count as the same header line.
   var rowHeaders=headers.Where(c=>Math.Abs(c.Bottom-priceHeader.Bottom)<=26).ToArray();
   if(!rowHeaders.Any(c=>c.Field=="Description")) continue;
   var columns=rowHeaders.GroupBy(c=>c.Field).Select(g=>g.OrderByDescending(c=>c.Priority).First()).ToList();
   // A Description heading within 20 of the ProductCode heading is treated as the same column and
   // dropped, so the code value is not also read as a description.
   if(columns.Any(c=>c.Field=="ProductCode")) columns.RemoveAll(c=>c.Field=="Description"&&Math.Abs(c.X-columns.First(k=>k.Field=="ProductCode").X)<20);
   if(!columns.Any(c=>c.Field=="Description")) continue;
   double headerBottom=rowHeaders.Max(c=>c.Bottom);
   // A narrow Total VAT heading in a wide Total column is not its price cell.
   columns.RemoveAll(c=>c.Field=="VatAmount"&&Math.Abs(c.X-priceHeader.X)<page.Width*.085);
   // Anchor on the numeric column's right edge or centre, whichever lines up more values.
   var priceAnchors=allWords.Where(w=>w.Bounds.Top>headerBottom+2&&Math.Abs(w.Bounds.CenterX-priceHeader.X)<page.Width*.105&&PriceListNumericParser.Parse(w.Text).Value is not null
    &&columns.Where(c=>c.Field is not "Rate" and not "Description" and not "Unit").All(c=>Math.Abs(w.Bounds.CenterX-priceHeader.X)<Math.Abs(w.Bounds.CenterX-c.X))).ToArray();
   // Price values must be numeric and closer to the price heading than to any other column except
   // Description and Unit.
   if(priceAnchors.Length<2) continue;
   // Values are bucketed into 12-unit bins by right edge and by centre. Centre alignment is used
   // only when its largest bin is strictly bigger, so a tie keeps right alignment.
   var rightAligned=priceAnchors.GroupBy(w=>(int)Math.Round(w.Bounds.Right/12.0)).OrderByDescending(g=>g.Count()).First();
   var centerAligned=priceAnchors.GroupBy(w=>(int)Math.Round(w.Bounds.CenterX/12.0)).OrderByDescending(g=>g.Count()).First();
   bool centered=centerAligned.Count()>rightAligned.Count();
   var anchorGroup=centered?centerAligned:rightAligned;
   double axis=anchorGroup.Average(w=>centered?w.Bounds.CenterX:w.Bounds.Right);
   // Only values within 14 of the averaged axis are kept. This drops stray numbers that fell into
   // the search window.
   var rates=priceAnchors.Where(w=>Math.Abs((centered?w.Bounds.CenterX:w.Bounds.Right)-axis)<14).OrderBy(w=>w.Bounds.CenterY).ToArray();
   if(rates.Length<2) continue;
   var rows=new List<CostImportPreviewRow>();
   for(int i=0;i<rates.Length;i++)
   {
    // The gap to the next price, or to the previous one for the last row, sets the half-height of
    // the outer bands.
    var rate=rates[i]; double nextGap=i+1<rates.Length?rates[i+1].Bounds.CenterY-rate.Bounds.CenterY:i>0?rate.Bounds.CenterY-rates[i-1].Bounds.CenterY:20;
    // Inner band edges are midpoints between neighbouring prices. For example, with prices centred
    // at 200, 230 and 260, the middle band runs from 215 to 245.
    double top=i==0?Math.Max(headerBottom+1,rate.Bounds.CenterY-Math.Min(16,nextGap/2)):(rates[i-1].Bounds.CenterY+rate.Bounds.CenterY)/2;
    double bottom=i==rates.Length-1?rate.Bounds.CenterY+Math.Min(16,nextGap/2):(rate.Bounds.CenterY+rates[i+1].Bounds.CenterY)/2;
    // A band taller than 100 is cut to 25 below the price centre, so one sparse gap cannot take in
    // a large part of the page.
    if(bottom-top>100) bottom=rate.Bounds.CenterY+25;
    var band=allWords.Where(w=>w.Bounds.CenterY>=top&&w.Bounds.CenterY<bottom).ToArray();
    var used=new HashSet<DocumentWord>{rate}; var values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["Rate"]=PriceListNumericParser.Parse(rate.Text).Value!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)};
    foreach(var column in columns.Where(c=>c.Field is not "Rate" and not "Description"))
    {
     var match=band.Where(w=>!used.Contains(w)&&Math.Abs(w.Bounds.CenterX-column.X)<page.Width*.075);
     // Numeric columns accept only words that parse as numbers, and product codes must contain a
     // digit and no space.
     if(column.Field is "Quantity" or "PackQuantity" or "VatAmount" or "Amount" or "Index") match=match.Where(w=>PriceListNumericParser.Parse(w.Text).Value.HasValue);
     if(column.Field=="ProductCode") match=match.Where(w=>w.Text.Any(char.IsDigit)&&!w.Text.Contains(' '));
     var selected=match.OrderBy(w=>Math.Abs(w.Bounds.CenterX-column.X)).FirstOrDefault();
     // The nearest word wins and is marked used. Index cells are consumed but not stored, which
     // keeps row numbers out of the description.
     if(selected is not null){ used.Add(selected); if(column.Field!="Index") values[column.Field]=selected.Text; }
    }
    // Description words must be within 36% of the page width from the Description heading. They
    // must also be more than 15 from every other column and more than 35 from the price heading.
    var descWords=band.Where(w=>!used.Contains(w)&&Math.Abs(w.Bounds.CenterX-columns.First(c=>c.Field=="Description").X)<page.Width*.36
      &&columns.Where(c=>c.Field is not "Rate" and not "Description").All(c=>Math.Abs(w.Bounds.CenterX-c.X)>15)&&Math.Abs(w.Bounds.CenterX-priceHeader.X)>35)
     .OrderBy(w=>w.Bounds.Top).ThenBy(w=>w.Bounds.Left).ToArray();
    // A band without any letter-bearing leftover word is skipped. Rows are still numbered without
    // gaps because the row number comes from rows.Count.
    if(descWords.Length==0||!descWords.Any(w=>w.Text.Any(char.IsLetter))) continue;
    values["Description"]=PdfNativeLayoutProvider.JoinInReadingOrder(descWords);
    // A size is derived from the description only when no Size column value was found.
    values.TryAdd("Size",CommercialPriceIntelligenceEngine.AnalyzeItem(values["Description"],"","","",default(CostVatStatus),null).MainSize);
    values["Currency"]=Regex.IsMatch(page.RawText,@"(?i)\bEGP\b|جنيه")?"EGP":"";
    values.TryAdd("Unit","");
    values["__VatAmount"]=values.GetValueOrDefault("VatAmount","");
    // A separate VAT column means the row total already includes VAT. The "Included" check below
    // runs last, so it overrides both "Excluded" settings.
    if(values.ContainsKey("VatAmount")){values["VatStatus"]="Excluded";values["__TotalIncludesVat"]="true";}
    if(Regex.IsMatch(page.RawText,@"(?is)Excluding.{0,30}14%|14%.{0,30}VAT")){values["VatStatus"]="Excluded";values["VatPercentage"]="14";}
    if((page.RawText.Contains("شامل",StringComparison.Ordinal)&&page.RawText.Contains("الضريبة",StringComparison.Ordinal))||Regex.IsMatch(page.RawText,@"(?is)Inclu\w*.{0,30}14%.{0,30}VAT"))values["VatStatus"]="Included";
    values["__SourcePage"]=page.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
    values["__SourceLocation"]=$"Page {page.PageNumber}, price row {i+1}";
    // The row id combines the page number and the top of the price value, to three decimals.
    values["__RowId"]=$"{page.PageNumber}:{rate.Bounds.Top:0.###}";
    values["__WorkbookHash"]=hash;
    values["__RawSourceText"]=string.Join(' ',band.Select(w=>w.Text));
    values["__OriginalRateText"]=rate.Text;
    values["__SourceBounds"]=System.Text.Json.JsonSerializer.Serialize(new DocumentBoundingBox(0,top,page.Width,bottom-top));
    values["__RateBounds"]=System.Text.Json.JsonSerializer.Serialize(rate.Bounds);
    values["__ExtractionMethod"]="Native PDF price-anchored table";
    values["__ExtractionProvider"]=page.Provider;
    values["__ExtractionConfidence"]="0.92";
    values["__ExtractionStatus"]=DocumentExtractionConfidence.High.ToString();
    rows.Add(new CostImportPreviewRow(rows.Count+1,values,null));
   }
   // Returns the rows from the first price heading that yields any. Otherwise the next candidate
   // heading is tried, and if none yields rows the result is empty.
   if(rows.Count>0) return rows;
  }
  return Array.Empty<CostImportPreviewRow>();
 }
}
