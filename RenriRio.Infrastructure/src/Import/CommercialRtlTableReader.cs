/*
 * Turns one laid-out document page into cost-import preview rows by finding repeated product
 * tables printed right to left, using the positions of label words rather than ruled lines. Each
 * code-label header anchors a table: nearby price and size labels fix its columns, neighbouring
 * headers fix its horizontal span, and the next header below fixes its bottom. Each 6–12 digit
 * word in the header's column becomes one row whose rate, size and description are chosen by
 * geometric proximity, then passed through CostReadingRules.Structure with the profile. Rows are
 * finally de-duplicated by a page/table/code position key.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
namespace RenriRio.Infrastructure.Import;
public static class CommercialRtlTableReader
{
    public static IReadOnlyList<CostImportPreviewRow> Extract(DocumentPageLayout page, string hash, CommercialDocumentProfile profile)
    {
        var words = page.Words;
        // Header and price labels must match a whole word, whereas the size label below is matched
        // by substring.
        var headers = words.Where(w => Regex.IsMatch(w.Text, @"^(?:الكود|كود)$", RegexOptions.IgnoreCase)).ToArray();
        var prices = words.Where(w => Regex.IsMatch(w.Text, @"^(?:السعر|سعر)$", RegexOptions.IgnoreCase)).ToArray();
        var rows = new List<CostImportPreviewRow>();
        foreach (var header in headers)
        {
            // The row includes the header itself, so a lone table gives length 1 and two
            // side-by-side tables give length 2.
            var row = headers.Where(c => Math.Abs(c.Bounds.Top - header.Bounds.Top) < page.Height * .025).OrderBy(c => c.Bounds.Left).ToArray();
            var price = prices.Where(p => Math.Abs(p.Bounds.CenterY - header.Bounds.CenterY) < page.Height * .01 && Math.Abs(p.Bounds.CenterX - header.Bounds.CenterX) < page.Width * .4)
                .OrderBy(p => Math.Abs(p.Bounds.CenterX - header.Bounds.CenterX)).FirstOrDefault();
            // A header with no price label within 1% of page height vertically is skipped, so
            // tables without a price column yield no rows.
            if (price is null) continue;
            var size = words.Where(w => w.Text.Contains("المقاس", StringComparison.Ordinal) && Math.Abs(w.Bounds.CenterY - header.Bounds.CenterY) < page.Height * .03 && Math.Abs(w.Bounds.CenterX - header.Bounds.CenterX) < page.Width * .3)
                .OrderBy(w => Math.Abs(w.Bounds.CenterX - header.Bounds.CenterX)).FirstOrDefault();
            // The closest other header on the line sets one boundary at the midpoint of the two
            // header centres, on the neighbour's side; the other side stays at the page edge.
            // Example: centre 700 and neighbour 300 give left 500 and right at page width.
            var other = row.Where(c => c != header).OrderBy(c => Math.Abs(c.Bounds.Left - header.Bounds.Left)).FirstOrDefault();
            var left = other is not null && other.Bounds.Left < header.Bounds.Left ? (other.Bounds.CenterX + header.Bounds.CenterX) / 2 : 0;
            var right = other is not null && other.Bounds.Left > header.Bounds.Left ? (other.Bounds.CenterX + header.Bounds.CenterX) / 2 : page.Width;
            // With exactly two tables on the line, the span becomes the page half holding the
            // header's centre.
            if (row.Length == 2)
            {
                left = header.Bounds.CenterX < page.Width / 2 ? 0 : page.Width / 2;
                right = header.Bounds.CenterX < page.Width / 2 ? page.Width / 2 : page.Width;
            }
            // The table ends at the next header more than 2.5% of page height below in roughly the
            // same column, or at 96% of page height when there is none.
            double end = headers.Where(c => c.Bounds.Top > header.Bounds.Bottom + page.Height * .025 && Math.Abs(c.Bounds.CenterX - header.Bounds.CenterX) < page.Width * .1)
                .OrderBy(c => c.Bounds.Top).FirstOrDefault()?.Bounds.Top ?? page.Height * .96;
            // Words just above the header within the span, minus pure numbers and label words, are
            // grouped into lines by rounding Top/10 and read right to left. The query is deferred
            // and runs again at each string.Join.
            var description = words.Where(w => w.Bounds.Top < header.Bounds.Top - 3 && w.Bounds.Bottom > header.Bounds.Top - Math.Max(header.Bounds.Height * 3, page.Height * .03)
                && w.Bounds.CenterX > left && w.Bounds.CenterX < right && !Regex.IsMatch(w.Text, @"^[\d\s.,×x]+$|NEW|الكود|المقاس|السعر", RegexOptions.IgnoreCase))
                .OrderBy(w => Math.Round(w.Bounds.Top / 10)).ThenByDescending(w => w.Bounds.Left).Select(w => w.Text);
            foreach (var code in words.Where(w => w.Bounds.Top > header.Bounds.Bottom && w.Bounds.Bottom < end && Math.Abs(w.Bounds.CenterX - header.Bounds.CenterX) < page.Width * .07
                && Regex.IsMatch(TextNormalizer.WesternizeDigits(w.Text), @"^\d{6,12}$")))
            {
                // The row band is 0.8 times the code height (at least 3), capped at 43% of the gap
                // to the nearest other code in the column, ignoring gaps under 0.4 times the
                // height. Example: height 10 gives 8, and a neighbour 14 below caps it at 6.02.
                // With no neighbour the cap is huge and the first term wins.
                var tolerance = Math.Min(Math.Max(code.Bounds.Height * .8,3),words.Where(w => Math.Abs(w.Bounds.CenterX - header.Bounds.CenterX) < page.Width * .04
                    && Regex.IsMatch(TextNormalizer.WesternizeDigits(w.Text), @"^\d{6,12}$") && w != code).Select(w => Math.Abs(w.Bounds.CenterY - code.Bounds.CenterY)).Where(d => d > code.Bounds.Height * .4).DefaultIfEmpty(double.MaxValue).Min()*.43);
                var rowWords = words.Where(w => Math.Abs(w.Bounds.CenterY - code.Bounds.CenterY) < tolerance && w.Bounds.CenterX > left && w.Bounds.CenterX < right).ToArray();
                // The price radius is 4.5% of page width, narrowed to 45% of the size-to-price
                // label distance so it cannot reach the size column. Example: width 1000 gives 45,
                // labels 80 apart give 36.
                var columnRadius = Math.Min(page.Width * .045, size is null ? double.MaxValue : Math.Abs(size.Bounds.CenterX - price.Bounds.CenterX) * .45);
                var rate = rowWords.Where(w => w != code && Math.Abs(w.Bounds.CenterX - price.Bounds.CenterX) < columnRadius)
                    .OrderBy(w => Math.Abs(w.Bounds.CenterX - price.Bounds.CenterX)).FirstOrDefault();
                // The rate word is excluded, so no word serves as both rate and size.
                var sizeValue = size is null ? null : rowWords.Where(w => w != code && w != rate && Math.Abs(w.Bounds.CenterX - size.Bounds.CenterX) < page.Width * .04)
                    .OrderBy(w => Math.Abs(w.Bounds.CenterX - size.Bounds.CenterX)).FirstOrDefault();
                // Depends only on the page's raw text, so every row on the page gets the same
                // section context.
                var section = Regex.IsMatch(page.RawText,@"بولي\s*بروبلين|بولى\s*بروبلين|\bPPR\b",RegexOptions.IgnoreCase)?"بولي بروبلين":"";
                // Rate holds the parsed value in invariant culture, or empty; __SourceBounds spans
                // the column with 8 units of padding around the code; __RowId is the
                // de-duplication key.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProductCode"]=TextNormalizer.WesternizeDigits(code.Text), ["Description"]=string.Join(" ",description),
                    ["Size"]=sizeValue?.Text??"", ["Rate"]=rate is null?"":PriceListNumericParser.Parse(rate.Text).Value?.ToString(CultureInfo.InvariantCulture)??"",
                    ["Currency"]=profile.Currency, ["Quantity"]="", ["__SectionContext"]=section,
                    ["__SourcePage"]=page.PageNumber.ToString(CultureInfo.InvariantCulture),
                    ["__SourceLocation"]=$"Page {page.PageNumber}, table {header.Bounds.Top:0}, code {code.Text}",
                    ["__RowId"]=$"{page.PageNumber}:{header.Bounds.Top:0}:{code.Bounds.Top:0}",
                    ["__WorkbookHash"]=hash,["__RawSourceText"]=string.Join(" ",rowWords.OrderByDescending(w=>w.Bounds.Left).Select(w=>w.Text)),
                    ["__OriginalRateText"]=rate?.Text??"",["__SourceBounds"]=new DocumentBoundingBox(left,code.Bounds.Top-8,right-left,code.Bounds.Height+16).ToString(),
                    ["__SourceWidth"]=page.Width.ToString(CultureInfo.InvariantCulture),["__SourceHeight"]=page.Height.ToString(CultureInfo.InvariantCulture),
                    ["__RenderedPagePath"]=page.RenderedPagePath,["__ExtractionMethod"]="Repeated RTL product table",
                    ["__ExtractionProvider"]=page.Provider,["__ExtractionConfidence"]="0.85",["__PriceConfidence"]=(rate?.Confidence??0).ToString(CultureInfo.InvariantCulture)
                };
                // Even after a successful parse, a rate word holding anything besides digits,
                // spaces and Western or Arabic separators clears Rate and flags the row.
                if (rate is not null && !Regex.IsMatch(TextNormalizer.WesternizeDigits(rate.Text), @"^[\d\s.,٬٫]+$"))
                {
                    values["Rate"] = "";
                    values["__PriceAmbiguity"] = "Printed price cell needs source verification.";
                }
                // A size must be digits with separators, fraction, dimension or quote marks and an
                // optional mm/cm/inch suffix; otherwise it is cleared and flagged.
                if (sizeValue is not null && !Regex.IsMatch(TextNormalizer.WesternizeDigits(sizeValue.Text),@"^[\d\s.,/×xX\-–'""°]+(?:mm|cm|inch)?$",RegexOptions.IgnoreCase))
                {
                    values["Size"]="";values["__RowAssociationIssue"]="Printed size needs source verification.";
                }
                // The unit is set only when that word stands as a whole token in the description.
                if (Regex.IsMatch(string.Join(" ",description),@"(?:^|\s)متر(?:\s|$)"))
                    values["Unit"]="m";
                // Numbers are 1-based in append order, and the row passed to Structure and the
                // wrapping row get the same number.
                rows.Add(new CostImportPreviewRow(rows.Count + 1, CostReadingRules.Structure(new CostImportPreviewRow(rows.Count + 1, values), profile)));
            }
        }
        // Keeps the first row for each __RowId; kept rows are not renumbered, so dropped
        // duplicates leave gaps.
        return rows.GroupBy(r => r.Values["__RowId"]).Select(g => g.First()).ToArray();
    }
}
