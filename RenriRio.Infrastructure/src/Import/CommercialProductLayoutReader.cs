/*
 * Turns one laid-out document page into cost preview rows by matching word positions rather than
 * table cells. Extract drops pages that look like invoices and otherwise prefers
 * CommercialRtlTableReader. Failing that, it finds price headers and positive numbers below them,
 * groups numbers sharing a baseline into lines, then gives each line a product code, a bounded
 * description, a size and a price variant. Each row goes through Trace for provenance and
 * CostReadingRules.Structure. When no priced row survives and unpriced rows are allowed, the two
 * catalogue readers emit rows with an empty Rate and zero price confidence.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Import;
public static class CommercialProductLayoutReader
{
 /// <summary>
 /// Entries are compared with Plain output, so a heading such as "Unit Price" matches "unitprice";
 /// three of them double as the currency-unit words checked beside numbers.
 /// </summary>
 private static readonly string[] PriceNames={"price","unitprice","listprice","dealerprice","saleprice","rate","lp","le","egp","sar"};
 /// <summary>
 /// Top is the bottom edge of the header word, or -1 when a currency unit beside the number
 /// replaces the column header.
 /// </summary>
 private sealed record PriceHeader(DocumentWord Word,string Label,double Top);
 /// <summary>
 /// Each "Model No." heading, ordered left to right, opens a column band that starts 4.5% of page
 /// width left of it and stops 4.5% left of the next heading, or at 96% of the width. Every
 /// six-digit word below the heading in that band becomes one row. The row's words within 13 points
 /// vertically supply the code (from the cell to the band edge), a description (between 6% and 30%
 /// of the width) and a size (from 38% of the width to the band). Rows whose description has no
 /// letter are dropped.
 /// </summary>
 private static IReadOnlyList<CostImportPreviewRow> CatalogueTableRows(DocumentPageLayout page,string hash,CommercialDocumentProfile profile){var w=page.Words; var codes=w.Where(x=>Plain(x.Text)=="modelno").OrderBy(x=>x.Bounds.Left).ToArray();var rows=new List<CostImportPreviewRow>();foreach(var model in codes){var nextModel=codes.FirstOrDefault(m=>m.Bounds.Left>model.Bounds.Left+10);double left=model.Bounds.Left-page.Width*.045,right=nextModel==null?page.Width*.96:nextModel.Bounds.Left-page.Width*.045;var cells=w.Where(x=>x.Bounds.Top>model.Bounds.Bottom+15&&x.Bounds.Top<page.Height*.94&&x.Bounds.Left>=left&&x.Bounds.Right<right&&Regex.IsMatch(x.Text,@"^\d{6}$")).OrderBy(x=>x.Bounds.Top).ToArray();foreach(var code in cells){var rowWords=w.Where(x=>Math.Abs(x.Bounds.CenterY-code.Bounds.CenterY)<13).ToArray();var before=rowWords.Where(x=>x.Bounds.Left>=code.Bounds.Left-1&&x.Bounds.Right<=right).OrderBy(x=>x.Bounds.Left).ToArray();var dim=Read(rowWords.Where(x=>x.Bounds.Left<page.Width*.3&&x.Bounds.Left>page.Width*.06));if(!dim.Any(char.IsLetter))continue;var size=Read(rowWords.Where(x=>x.Bounds.Left>=page.Width*.38&&x.Bounds.Right<left));var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["ProductCode"]=Read(before),["Description"]=dim,["Size"]=size,["Rate"]="",["Currency"]=Currency(page,profile),["__PriceConfidence"]="0"};Trace(fields,page,hash,new DocumentBoundingBox(page.Width*.06,code.Bounds.Top-10,page.Width*.9,code.Bounds.Height+25),"",null,$"catalogue-table:{code.Bounds.Top:0.##}:{code.Bounds.Left:0.##}");rows.Add(new CostImportPreviewRow(rows.Count+1,CostReadingRules.Structure(new CostImportPreviewRow(rows.Count+1,fields,null),profile),null));}}return rows;}
 /// <summary>
 /// Keeps only letters and digits and lowercases, so "Model No." becomes "modelno" and "L.E."
 /// becomes "le".
 /// </summary>
 private static string Plain(string s)=>Regex.Replace(s,@"[^\p{L}\p{N}]","").ToLowerInvariant();
 /// <summary>
 /// A price cell must parse to a value above zero and hold nothing but digits, spaces and Western
 /// or Arabic separators, so "1,250" qualifies while "LE1250" or "12 mm" do not.
 /// </summary>
 private static bool Number(DocumentWord w){var n=PriceListNumericParser.Parse(w.Text).Value;return n is> 0m&&Regex.IsMatch(TextNormalizer.WesternizeDigits(w.Text),@"^[\d\s.,٬٫]+$");}
 /// <summary>
 /// A product code is at least five letters, digits, dots or hyphens with at least one digit,
 /// optionally after "#". "AB-1234" and "123456" match, while the five-digit "12345" does not,
 /// since a digit-only code needs six to thirteen digits.
 /// </summary>
 private static bool Code(string s)=>Regex.IsMatch(s,@"^(?:#\s*)?(?=[A-Z\d.\-]{5,}$)(?=.*\d)(?:[A-Z]+[A-Z\d.\-]+|\d+[A-Z][A-Z\d.\-]+|\d{3}\.\d{3}\.\w{2}\.\d|\d{6,13})$",RegexOptions.IgnoreCase);

 /// <summary>
 /// Words are used as given by the layout; any exception from the helpers (for example the Rate
 /// parse) propagates to the caller.
 /// </summary>
 public static IReadOnlyList<CostImportPreviewRow> Extract(DocumentPageLayout page,string hash,CommercialDocumentProfile profile,bool allowUnpriced=true)
 {
  // A page with any of these accounting words in its top 32% is treated as an invoice and yields
  // nothing, unless its text contains "Dealer" followed somewhere by "Guide".
  if(!Regex.IsMatch(page.RawText,"(?i)Dealer.*Guide",RegexOptions.Singleline)
   && page.Words.Any(w=>w.Bounds.Top<page.Height*.32 && Plain(w.Text) is "sap" or "vat" or "quantity" or "qty" or "amount" or "subtotal"))return Array.Empty<CostImportPreviewRow>();
  // Rows from the right-to-left reader win outright, and no geometry below runs.
  var rtl=CommercialRtlTableReader.Extract(page,hash,profile);if(rtl.Count>0)return rtl;
  // Words outside the page, with 2 points of slack on the right and bottom, are dropped; fewer
  // than four words cannot form a header, price and code.
  var words=page.Words.Where(w=>
   w.Bounds.Left>=0&&w.Bounds.Right<=page.Width+2&&w.Bounds.Top>=0&&w.Bounds.Bottom<=page.Height+2).ToArray();if(words.Length<4)return Array.Empty<CostImportPreviewRow>();

  // Each price heading becomes a column header. Its label is rebuilt from stacked words at most
  // 5.5% of page width off its centre and up to 24 points above, so a two-line "Dealer / Price"
  // heading is labelled by its upper word.
  var headers=new List<PriceHeader>();
  foreach(var w in words)
  {
   var p=Plain(w.Text);
   if(PriceNames.Contains(p))
   {
    var label=Read(words.Where(n=>
     Math.Abs(n.Bounds.CenterX-w.Bounds.CenterX)<page.Width*.055&&
     n.Bounds.Top>w.Bounds.Top-24&&
     n.Bounds.Bottom<w.Bounds.Bottom+6));
    // Labels are normalised so dealer and end-user columns can be told apart later; any other
    // heading keeps its own text as the label.
    if(Regex.IsMatch(label,"(?i)dealer"))label="Dealer Price";
    else if(Regex.IsMatch(label,"(?i)guide|end\\s*user"))label="End User Guide Price";
    else label=w.Text;
    headers.Add(new(w,label,w.Bounds.Bottom));
   }
  }
  // Colour or "white" words on a model header's line and to its right also become headers, so
  // per-colour price columns still find a header.
  var modelHeaders=words.Where(w=>Regex.IsMatch(Plain(w.Text),"^(modelno|model|productcode|code|partno)$")).ToArray();
  foreach(var m in modelHeaders)
   foreach(var w in words.Where(w=>w.Bounds.Left>m.Bounds.Right&&Math.Abs(w.Bounds.Top-m.Bounds.Top)<7&&
    Regex.IsMatch(Plain(w.Text),"^(white|colour|color)$")))
    headers.Add(new(w,w.Text,w.Bounds.Bottom));

  var rows=new List<(DocumentWord number,PriceHeader header)>();
  // For every candidate price, a currency unit directly right of it (gap under 22 points, same
  // line within 8) takes precedence over the column header.
  foreach(var number in words.Where(Number))
  {
   var unit=words.FirstOrDefault(w=>
    Plain(w.Text)is"le"or"egp"or"sar"&&Math.Abs(w.Bounds.CenterY-number.Bounds.CenterY)<8&&
    w.Bounds.Left>=number.Bounds.Right-2&&w.Bounds.Left-number.Bounds.Right<22);
   // The chosen header is the lowest one above the number within 8% of page width horizontally;
   // ties go to the closest centre.
   var header=headers
    .Where(h=>number.Bounds.Top>h.Top+1&&Math.Abs(number.Bounds.CenterX-h.Word.Bounds.CenterX)<page.Width*.08)
    .OrderByDescending(h=>h.Top).ThenBy(h=>Math.Abs(number.Bounds.CenterX-h.Word.Bounds.CenterX)).FirstOrDefault();
   if(unit!=null)header=new(unit,unit.Text,-1);
   // Numbers in the top 6% or bottom 4% of the page are dropped. So is a number nearer to a model
   // header above it than to its own header, which keeps model numbers from being read as prices.
   if(header==null||number.Bounds.Top>page.Height*.96||number.Bounds.Top<page.Height*.06||
    modelHeaders.Any(m=>m.Bounds.Top<number.Bounds.Top&&Math.Abs(number.Bounds.CenterX-m.Bounds.CenterX)<Math.Abs(number.Bounds.CenterX-header.Word.Bounds.CenterX)))continue;
   // Without a currency unit, a number needs a model header above it or a code on its row.
   if(unit==null && !modelHeaders.Any(m=>m.Bounds.Top<number.Bounds.Top)
    && !words.Any(w=>CommercialProductLayoutReader.Code(w.Text)&&Math.Abs(w.Bounds.CenterY-number.Bounds.CenterY)<12))continue;
   // With a unit and no model headers, a code must stand left of the number.
   if(unit!=null && !modelHeaders.Any()
    && !words.Any(w=>CommercialProductLayoutReader.Code(w.Text)&&w.Bounds.Left<number.Bounds.Left&&Math.Abs(w.Bounds.CenterY-number.Bounds.CenterY)<10))continue;
   rows.Add((number,header));
  }
  // Numbers whose centres fall in the same 3-point grid cell are read once, and the rest are put
  // in reading order for line grouping.
  rows=rows.GroupBy(r=>(Math.Round(r.number.Bounds.CenterY/3),Math.Round(r.number.Bounds.CenterX/3))).Select(g=>g.First())
   .OrderBy(r=>r.number.Bounds.Top).ThenBy(r=>r.number.Bounds.Left).ToList();

  var result=new List<CostImportPreviewRow>();
  // Numbers join the current line while their centre stays within 6 points of that line's first
  // number; otherwise they start a new line.
  var entries=new List<List<(DocumentWord number,PriceHeader header)>>();
  foreach(var r in rows)
  {
   var current=entries.LastOrDefault();
   if(current==null || Math.Abs(current[0].number.Bounds.CenterY-r.number.Bounds.CenterY)>6)
    entries.Add(new(){r});
   else current.Add(r);
  }
  // Most price lines carry a plain text label well left of their numbers.
  bool columnar=entries.Count>0 && entries.Count(l=>words.Any(w=>w.Bounds.Left>page.Width*.18&&w.Bounds.Right<l.Min(x=>x.number.Bounds.Left)-60&&
   Math.Abs(w.Bounds.CenterY-l[0].number.Bounds.CenterY)<7&&Regex.IsMatch(w.Text,"^[A-Za-z]{4,}$")&&
   !words.Any(f=>f.Text.Equals("for",StringComparison.OrdinalIgnoreCase)&&Math.Abs(f.Bounds.CenterY-w.Bounds.CenterY)<6&&f.Bounds.Left<w.Bounds.Left)))>entries.Count*.65;
  // Each line becomes one row, or one row per price when it carries several prices.
  for(int n=0;n<entries.Count;n++)
  {
  var line=entries[n];
  // cy is the mean baseline of the line's prices and is the reference for every row-level search
  // below.
  double cy=line.Average(r=>r.number.Bounds.CenterY);
  var first=line.MinBy(r=>r.number.Bounds.Left);
  // Candidate codes lie on the row and left of the first price, ordered right to left, so the
  // first is the code nearest the prices.
  var codes=words.Where(w=>Math.Abs(w.Bounds.CenterY-cy)<10&&w.Bounds.Left<first.Item1.Bounds.Left-8&&Code(w.Text)).OrderByDescending(w=>w.Bounds.Left).ToArray();
  var model=modelHeaders.Where(m=>m.Bounds.Top<cy).OrderByDescending(m=>m.Bounds.Top).FirstOrDefault();
  // compact pages mention both Dealer and Guide; there the longest hyphenated code of ten or more
  // characters is taken. Otherwise the code closest to the model column wins, or the rightmost one
  // without a model header.
  bool compact=Regex.IsMatch(page.RawText,"(?i)Dealer")&&Regex.IsMatch(page.RawText,"(?i)Guide");
  var code=compact
   ? codes.Where(w=>w.Text.Contains('-')&&w.Text.Length>=10).OrderByDescending(w=>w.Text.Length).FirstOrDefault()
   : model!=null?codes.OrderBy(w=>Math.Abs(w.Bounds.CenterX-model.Bounds.CenterX)).FirstOrDefault():codes.FirstOrDefault();
  if(code==null&&model!=null)
  {
   // Some price cards split the model number into several numeric cells.
   var row=words.Where(w=>Math.Abs(w.Bounds.CenterY-cy)<8&&w.Bounds.Left>model.Bounds.Left-page.Width*.08&&
    w.Bounds.Right<first.Item1.Bounds.Left-8&&Regex.IsMatch(w.Text,@"^\d{2,4}$")).OrderBy(w=>w.Bounds.Left).ToArray();
   // Two to five cells of 2 to 4 digits that together hold six or more digits count as one code;
   // the first cell anchors it, and the product code is read later from the whole cell run up to
   // the prices.
   if(row.Length>=2&&row.Length<=5&&Read(row).Replace(" ","",StringComparison.Ordinal).Length>=6)code=row[0];
  }
  if(code==null)continue;

  double codeX=code.Bounds.Left;
  // previous and next are the price lines just above and below, falling back to the lowest header
  // or 4% of the height, and to 94% of the height.
  double previous=n==0?Math.Max(page.Height*.04,line.Max(r=>r.header.Top)):entries[n-1].Max(r=>r.number.Bounds.Bottom);
  double next=n+1<entries.Count?entries[n+1].Min(r=>r.number.Bounds.Top):page.Height*.94;
  // columnar is true when more than 65% of lines have a word of four or more letters right of 18%
  // of the width and 60 points left of their prices, with no "for" before it. Then the text box
  // runs from 9 above the line down to 9 above the next line, for example cy 200 and next 230 give
  // 191 to 221. Otherwise it runs from just under the previous line to 8 below cy.
  double top=columnar?cy-9:previous+1,bottom=columnar?next-9:cy+8;
  // Keeps cy inside the box whenever the first rule would put it outside.
  if(top>=cy)top=previous+1;if(bottom<=cy)bottom=cy+8;

  // sectionContext is the nearest heading-like line above the model header, or above the box top,
  // and is the fallback description.
  var sectionContext=Section(words,page,model?.Bounds.Top??top);
  // Without a Description heading beside the model header, the search starts 20 points above that
  // header instead.
  if(model!=null&&descriptionHeaderMissing(words,model))sectionContext=Section(words,page,model.Bounds.Top-20);
  // Size is part of identity and has its own header left of Model No.
  var sizeHeader=model==null?null:words.Where(w=>Plain(w.Text) is "mm" or "size" && w.Bounds.Left<model.Bounds.Left&&Math.Abs(w.Bounds.Top-model.Bounds.Top)<30).OrderByDescending(w=>w.Bounds.Left).FirstOrDefault();
  var size=sizeHeader==null?Array.Empty<DocumentWord>():words.Where(w=>w.Bounds.Left<codeX-3&&w.Bounds.Right>sizeHeader.Bounds.Left-page.Width*.045&&Math.Abs(w.Bounds.CenterY-cy)<8).OrderBy(w=>w.Bounds.Left).ToArray();
  // Words with letters other than units are not product dimensions.
  size=size.Where(w=>!Regex.IsMatch(w.Text,@"[\p{L}]")||Regex.IsMatch(w.Text,@"^(?:mm|cm|m|inch|in|x|مم|سم|ملم)$",RegexOptions.IgnoreCase)).ToArray();
  // A size with no digit, such as a lone "mm", is dropped.
  string sizeText=Read(size);if(!sizeText.Any(char.IsDigit))sizeText="";
  double left=page.Width*.12;
  // Description column is geometrically bounded by its header and
  // the later Size/Price headers.
  var descriptionHeader=words.Where(w=>Plain(w.Text)=="description"&&w.Bounds.Top<cy).OrderByDescending(w=>w.Bounds.Top).FirstOrDefault();
  if(descriptionHeader!=null){
   // headingLeft cannot be empty because descriptionHeader itself matches; left starts 2% of width
   // before the heading, but never left of 10% of the page.
   double headingLeft=words.Where(w=>Math.Abs(w.Bounds.CenterY-descriptionHeader.Bounds.CenterY)<8 && Plain(w.Text) is "description" or "التوصيف" or "الوصف").Min(w=>w.Bounds.Left);
   // The heading rule and text start are the geometric left edge.  There is
   // usually a small line inset before the text, so do not shift inward.
   left=Math.Max(page.Width*.10,headingLeft-page.Width*.02);
   // Only rulings wider than 20% of the page that span the Description heading and end before the
   // code are kept, ordered top to bottom.
   var ruleBounds=(page.Rulings??Array.Empty<DocumentBoundingBox>()).Where(r=>r.Width>page.Width*.20&&r.Left<=descriptionHeader.Bounds.Left&&r.Right>=descriptionHeader.Bounds.Right&&r.Right<codeX+8).OrderBy(r=>r.Top).ToArray();
   // When rules enclose the code above and below, their tops replace the box top and bottom.
   var aboveDescription=ruleBounds.LastOrDefault(r=>r.Top<code.Bounds.Top-1);
   var belowDescription=ruleBounds.FirstOrDefault(r=>r.Top>code.Bounds.Bottom+1);
    // Fix the text envelope to the enclosing Description rules.
    if(aboveDescription!=null&&belowDescription!=null){top=aboveDescription.Top;bottom=belowDescription.Top;}
  }else if(model==null)left=codeX>page.Width*.4?codeX-6:page.Width*.08;
  // The right edge of the description is the first price when there is no model header, else the
  // first size word, else the code, else 4.5% of width before the size header.
  double descriptionRight=model==null?first.Item1.Bounds.Left-5:size.Length>0?size.Min(w=>w.Bounds.Left)-2:sizeHeader==null?codeX-5:sizeHeader.Bounds.Left-page.Width*.045;
  // Rows under a "for ..." family heading span from the nearest heading
  // in the Description column above them to the one above the next row.
  if(model!=null&&descriptionHeader!=null&&words.Any(w=>w.Text.Equals("for",StringComparison.OrdinalIgnoreCase)&&Math.Abs(w.Bounds.CenterY-cy)<8&&w.Bounds.Left<codeX-page.Width*.20))
  {
   // Heading returns the top of the lowest four-letter word aligned with the Description heading
   // between priorY and rowY, or priorY when none exists.
   double Heading(double rowY,double priorY)=>words.Where(w=>w.Bounds.Top>priorY&&w.Bounds.Top<rowY&&Math.Abs(w.Bounds.Left-descriptionHeader!.Bounds.Left)<8&&Regex.IsMatch(w.Text,"^[A-Za-z]{4,}$")).OrderByDescending(w=>w.Bounds.Top).FirstOrDefault()?.Bounds.Top??priorY;
   top=Heading(cy,n>0?entries[n-1][0].number.Bounds.CenterY:model.Bounds.Bottom)-2;
   bottom=n+1<entries.Count?Heading(entries[n+1][0].number.Bounds.CenterY,cy)-2:Math.Min(page.Height*.84,cy+50);
  }
  // Words in the box whose centres fall between top and bottom make up the description; this
  // line's prices, the code, column headings and unit words are excluded.
  var description=Read(words.Where(w=>w.Bounds.CenterY>=top&&w.Bounds.CenterY<=bottom&&w.Bounds.Left>=left&&w.Bounds.Right<descriptionRight&&!line.Any(r=>r.number==w)&&w!=code)
   .Where(w=>!Regex.IsMatch(Plain(w.Text),"^(description|modelno|le|egp|white|colour|ملليميتر|الصنف)$")));
  // Without a Description heading near the model header, or with text shorter than five characters
  // or lacking letters, the section heading is used; if that too has no letter, the code text is.
  if(model!=null&&descriptionHeaderMissing(words,model)||!description.Any(char.IsLetter)||description.Length<5)description=sectionContext;
  if(!description.Any(char.IsLetter))description=code.Text;
  var codeLine=words.Where(w=>Math.Abs(w.Bounds.CenterY-code.Bounds.CenterY)<7&&w.Bounds.Left>=codeX-1&&w.Bounds.Right<first.Item1.Bounds.Left-4).OrderBy(w=>w.Bounds.Left).ToArray();
  // Cards with no model header and a code in the left 40% of the page take their description from
  // the caption block above the code, reading 35 points down from its first line.
  if(model==null&&codeX<page.Width*.40){var caption=words.Where(w=>w.Bounds.Top>=previous&&w.Bounds.Bottom<code.Bounds.Top-12&&w.Bounds.Left<page.Width*.62&&w.Bounds.Height>=5&&Regex.IsMatch(w.Text,"[A-Za-z]")&&!w.Text.Contains("instruction",StringComparison.OrdinalIgnoreCase)).ToArray();if(caption.Length>0){double captionTop=caption.Min(w=>w.Bounds.Top);description=Read(words.Where(w=>w.Bounds.Top>=captionTop-2&&w.Bounds.Top<captionTop+35&&w.Bounds.Right<page.Width*.62));}}
  var productCode=Read(codeLine.Where(w=>{var p=Plain(w.Text);return !(p=="egp"||p=="le"||p=="sar");}));
  // An empty code line, one over 55 characters, or any compact page falls back to the single code
  // word.
  if((productCode.Length>55||productCode.Length==0)|| compact){
   productCode=code.Text;
  }
  // Compact pages describe a row by the nearest heading above its model header (or above 40% of
  // the height), skipping code words.
  if(compact){description=Section(words.Where(w=>!Code(w.Text)).ToArray(),page,model?.Bounds.Top??page.Height*.4);if(description.Length<5)description=code.Text;}
  // On compact pages a line with several prices produces one row that carries all of them rather
  // than one row per price.
  var dual=compact&&line.Count>1?line.ToArray():Array.Empty<(DocumentWord number,PriceHeader header)>();
  foreach(var price in dual.Length<=1?line:line.Take(1))
  {
   var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
   {["Description"]=description,["ProductCode"]=productCode,["Model"]=Regex.IsMatch(code.Text,"[A-Z]",RegexOptions.IgnoreCase)?code.Text:"",["Size"]=sizeText,["Rate"]=PriceListNumericParser.Parse(price.number.Text).Value!.Value.ToString(CultureInfo.InvariantCulture),["Currency"]=Currency(page,profile),["Quantity"]="",["__SectionContext"]=sectionContext,["PriceVariant"]=line.Count>1?price.header.Label:""};
   // The first price becomes DealerPrice and every later one writes EndUserPrice; Rate is emptied
   // so the price basis has to be chosen.
   if(dual.Length>1){foreach(var item in dual)fields[item.number==dual[0].number&&item.header==dual[0].header?"DealerPrice":"EndUserPrice"]=PriceListNumericParser.Parse(item.number.Text).Value!.Value.ToString(CultureInfo.InvariantCulture);fields["Rate"]="";fields["__PriceAmbiguity"]="Dealer Price and End User Guide Price are both present. Choose the intended price basis.";}
   // When all price columns share one label, colour numbers below the
   // model header name the variant of each column.
   if(line.Count>1&&dual.Length==0&&line.Select(r=>r.header.Label).Distinct().Count()==1)
   {
    int at=line.IndexOf(price);
    var centers=line.Select(r=>r.number.Bounds.CenterX).ToArray();
    // Each column owns the span halfway to its neighbours, or 35 points past an outer column; with
    // centres 300, 360 and 420, the middle column covers 330 to 390.
    double from=at==0?centers[at]-35:(centers[at-1]+centers[at])/2;
    double to=at==line.Count-1?centers[at]+35:(centers[at]+centers[at+1])/2;
    // Candidates are one- or two-digit numbers or dashes 8 to 60 points under the model header
    // within that span; there are none when there is no model header.
    var candidates=words.Where(w=>model!=null&&w.Bounds.Top>model.Bounds.Bottom+8&&w.Bounds.Top<model.Bounds.Bottom+60&&w.Bounds.CenterX>=from&&w.Bounds.CenterX<to&&Regex.IsMatch(w.Text,@"^(?:\d{1,2}|[-–])$")).ToArray();
    // Exactly two numeric candidates name a colour; any other count leaves the column numbered and
    // flagged.
    if(candidates.Count(w=>w.Text.Any(char.IsDigit))==2)fields["PriceVariant"]="Colour "+Read(candidates);
    else {fields["PriceVariant"]="Price column "+(at+1);fields["__PriceAmbiguity"]="Multiple price columns require a confirmed variant or price basis.";}
   }
   // The source box runs from the description left edge to the page's right side, with a height of
   // at least 1 point.
   var sourceRect=new DocumentBoundingBox(Math.Max(0,left),top,page.Width-left,Math.Max(1,bottom-top));
   Trace(fields,page,hash,sourceRect,price.number.Text,price.number.Bounds,$"card:{cy:0.##}:{price.number.Bounds.CenterX:0.##}");
   // Price confidence is the number's own confidence capped at 0.98.
   fields["__PriceConfidence"]=Math.Min(.98m,price.number.Confidence).ToString(CultureInfo.InvariantCulture);
   result.Add(new(result.Count+1,CostReadingRules.Structure(new(result.Count+1,fields,null),profile),null));
  }
 }
   // Catalogue table rows are tried first; marker cards are read only when the table reader also
   // finds nothing.
   if(result.Count==0&&allowUnpriced)
   {
    var catalogue=CatalogueTableRows(page,hash,profile);
    result.AddRange(catalogue);
    if(result.Count==0)result.AddRange(CatalogueRows(page,hash,profile));
   }
   return result;
 }
 // Some catalogues have no price and one card per model. Each number column
 // is a catalogue entry, not a duplicate row for one material.
 private static IReadOnlyList<CostImportPreviewRow> CatalogueRows(DocumentPageLayout page,string hash,CommercialDocumentProfile profile)
 {
  var words=page.Words;
  // Markers are words starting with "#" that contain three digits, or a bare "#" whose following
  // words supply the digits.
  var markers=words.Where(w=>(w.Text.StartsWith('#')&&Regex.IsMatch(w.Text,@"\d{3}"))||w.Text=="#")
    .OrderBy(w=>w.Bounds.Top).ThenBy(w=>w.Bounds.Left).ToArray();
  var rows=new List<CostImportPreviewRow>();
  foreach(var marker in markers)
  {
   // The strip is the marker's row across a quarter of the page width and must hold three digits
   // to count as a product number.
   var strip=Read(words.Where(w=>Math.Abs(w.Bounds.CenterY-marker.Bounds.CenterY)<8&&
    w.Bounds.Left>=marker.Bounds.Left&&w.Bounds.Left<marker.Bounds.Left+page.Width*.25).OrderBy(w=>w.Bounds.Left).ToArray());
   if(!Regex.IsMatch(strip,@"\d{3}"))continue;
   // The description can sit more than 45pt above the product-number rule.
   double top=Math.Max(0,marker.Bounds.Top-65),left=Math.Max(0,marker.Bounds.Left-20),
    right=Math.Min(page.Width,left+page.Width*.36);
   // The card box reaches 65 points above the marker and 36% of the page wide, and only words
   // ending above the marker belong to it.
   var boxWords=words.Where(w=>w.Bounds.Top>=top&&w.Bounds.Bottom<marker.Bounds.Top&&w.Bounds.Left>=left&&w.Bounds.Right<=right).ToArray();
   string dim=Read(boxWords);
   Dictionary<string,string> fields;
   // Ceramics prospectuses present a formatted specification table before
   // every product reference. Use its table boundaries to preserve material,
   // dimension and use beneath a vertical Description rule.
   if(words.Any(w=>w.Text.Equals("Identification",StringComparison.OrdinalIgnoreCase))&&words.Any(w=>w.Text.Equals("Description",StringComparison.OrdinalIgnoreCase)))
   {
    // The nearest Description word above the marker bounds the specification, which ends 15 points
    // above the marker.
    var rule=words.Where(w=>w.Text.Equals("Description",StringComparison.OrdinalIgnoreCase)&&w.Bounds.Top<marker.Bounds.Top).OrderByDescending(w=>w.Bounds.Top).FirstOrDefault();
    if(rule!=null){
     // heading is the page title band between 9% and 20% of the height and is put in front of
     // every specification on the page.
     string heading=Read(words.Where(w=>w.Bounds.Top>page.Height*.09&&w.Bounds.Bottom<page.Height*.20));
     string spec=Read(words.Where(w=>w.Bounds.Top>rule.Bounds.Bottom&&w.Bounds.Bottom<marker.Bounds.Top-15&&
      !w.Text.Equals("Identification",StringComparison.OrdinalIgnoreCase)&&!w.Text.Equals("Product",StringComparison.OrdinalIgnoreCase)));
     dim=heading+" "+spec;
    }
   }
   // A card without letters takes the nearest section heading above the marker, and the card is
   // skipped if that has no letter either.
   if(!dim.Any(char.IsLetter))dim=Section(words.ToArray(),page,marker.Bounds.Top);
   if(dim.Any(char.IsLetter))
   {
    // The product code is the strip with leading "#" and spaces removed.
    fields=new(StringComparer.OrdinalIgnoreCase){["Description"]=dim,["ProductCode"]=strip.TrimStart('#',' '),["Rate"]="",
     ["Currency"]=Currency(page,profile),["__PriceConfidence"]="0"};
    Trace(fields,page,hash,new(left,top,right-left,marker.Bounds.Bottom-top),"",null,$"catalogue:{marker.Bounds.Top:0.##}:{marker.Bounds.Left:0.##}");
    rows.Add(new(rows.Count+1,CostReadingRules.Structure(new(rows.Count+1,fields,null),profile),null));
   }
  }
  return rows;
 }
 /// <summary>
 /// True when no Description word sits within 30 points vertically of the model header.
 /// </summary>
 private static bool descriptionHeaderMissing(DocumentWord[] words,DocumentWord model)=>
  !words.Any(w=>Plain(w.Text)=="description"&&Math.Abs(w.Bounds.Top-model.Bounds.Top)<30);
 /// <summary>
 /// EGP is chosen when the page text shows EGP, LE or L.E, or the Arabic phrasing in the pattern;
 /// otherwise the profile currency applies.
 /// </summary>
 private static string Currency(DocumentPageLayout page,CommercialDocumentProfile profile)=>
  Regex.IsMatch(page.RawText,"(?i)\\bEGP\\b|\\bL\\.?E\\.?\\b|جنيه\\s+مصري|مصري\\s+جنيه")?"EGP":profile.Currency;
 private static string Section(DocumentWord[] words,DocumentPageLayout page,double before)=>
  words.Where(w=>w.Bounds.Top<before&&w.Bounds.Left<page.Width*.65&&w.Bounds.Top>page.Height*.04).GroupBy(w=>Math.Round(w.Bounds.CenterY/6))
   .OrderByDescending(g=>g.Key).Select(g=>Read(g)).FirstOrDefault(t=>Regex.IsMatch(t,"[A-Za-z]{4}")&&!Regex.IsMatch(t,"(?i)description|model-no|price|duravit.com|page|guide|www\\.|telephone|reserve|rights|copyright|contents"))??"";
 /// <summary>
 /// Words are read in 5-point rows from top to bottom, each row left to right, joined by single
 /// spaces.
 /// </summary>
 private static string Read(IEnumerable<DocumentWord> words)=>string.Join(" ",words.OrderBy(w=>Math.Round(w.Bounds.CenterY/5)).ThenBy(w=>w.Bounds.Left).Select(w=>w.Text));
 /// <summary>
 /// Writes page, location, row id, hash, bounds and the raw text whose word centres fall inside the
 /// bounds. Extraction confidence is 0.96 for providers whose name contains "Native" and 0.82
 /// otherwise, every row is marked NeedsReview, and rate bounds are recorded only when a price cell
 /// exists.
 /// </summary>
 private static void Trace(Dictionary<string,string> v,DocumentPageLayout p,string hash,DocumentBoundingBox bounds,string price,DocumentBoundingBox? rate,string id){v["__SourcePage"]=p.PageNumber.ToString(CultureInfo.InvariantCulture);v["__SourceLocation"]=$"Page {p.PageNumber}, {id}";v["__RowId"]=$"{p.PageNumber}:{id}";v["__WorkbookHash"]=hash;v["__SourceBounds"]=bounds.ToString();v["__SourceWidth"]=p.Width.ToString(CultureInfo.InvariantCulture);v["__SourceHeight"]=p.Height.ToString(CultureInfo.InvariantCulture);v["__RawSourceText"]=Read(p.Words.Where(w=>w.Bounds.CenterY>=bounds.Top&&w.Bounds.CenterY<=bounds.Bottom&&w.Bounds.CenterX>=bounds.Left&&w.Bounds.CenterX<=bounds.Right));v["__RenderedPage"]=p.RenderedPagePath;v["__OriginalRateText"]=price;v["__ExtractionProvider"]=p.Provider;v["__ExtractionMethod"]="Product card / matrix coordinates";v["__ExtractionConfidence"]=p.Provider.Contains("Native",StringComparison.OrdinalIgnoreCase)?.96m.ToString(CultureInfo.InvariantCulture):.82m.ToString(CultureInfo.InvariantCulture);v["__ExtractionStatus"]="NeedsReview";if(rate!=null)v["__RateBounds"]=rate.ToString();}
}
