/*
 * Rebuilds price-list table rows from positioned words on PDF pages and turns them into cost
 * import preview rows. Each page's words are grouped into text lines by vertical position. A line
 * whose words match known column labels becomes the current header; it yields anchors (column
 * positions) split into cards, one per rate column. Each later line's words are assigned to the
 * nearest anchor, and each rate cell that parses yields one scored, validated row with its source
 * geometry and provenance. The active header and the section title carry over to the next page
 * when the page width matches. At the end, rows are deduplicated and wrapped with fixed column and
 * mapping lists.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Abstractions;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Import;

internal static class PriceListLayoutTableExtractor
{
    /// <summary>
    /// Walks the pages in order and returns the deduplicated preview, the count of kept rows that
    /// are not High confidence, and the count of parsed prices rejected by IsPriceItem. The
    /// optional local intelligence is only consulted per row when it reports itself available. The
    /// semantic parameter is not read in this method.
    /// </summary>
    public static PriceListExtraction Extract(
        string sourceFile,
        IReadOnlyList<DocumentPageLayout> pages,
        string hash,
        CommercialDocumentProfile documentProfile,
        ILocalDocumentIntelligence? localIntelligence = null,
        QwenLocalDocumentProvider? semantic = null)
    {
        // Rows collect here first and are only deduplicated after every page has been processed.
        var pending = new List<CostImportPreviewRow>();
        var skippedCount = 0;
        var reviewCount = 0;
        var cardCount = 0;
        // The header anchors and page width from the previous page; they start empty, so the first
        // page must find its own header.
        IReadOnlyList<Anchor>? inheritedCards = null;
        var inheritedCardsWidth = 0d;
        // The last section title line seen; it is used as a description when a row has a size but
        // a blank description cell.
        var section = "";
        foreach (var page in pages)
        {
            var lines = Lines(page).ToArray();
            // Per-page working copy of the section; it is written back after the page so titles
            // carry over into the next page.
            var section1 = section;
            // The previous page's header is reused only when both pages are less than one unit
            // apart in width, since anchor X positions are absolute page coordinates.
            var cards = Math.Abs(page.Width - inheritedCardsWidth) < 1 ? inheritedCards : null;
// Decimal convention for the current table; reset whenever a new header is found and then detected
// once from the first data line.
char? separator = null;
var tableIndex = 0;
            // Starts far enough back that the first header on a page can never count as a stacked
            // continuation (index minus -10 is at least 10).
            var lastHeaderIndex = -10;
            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index];
                var headerAnchors = HeaderAnchors(lines, index);
                if (IsHeader(headerAnchors))
                {
                    // A second header line counts as a continuation of the current one only when
                    // it sits at most two lines below the last header and its rate columns match
                    // in count and position. Such a line is merged into the current anchors and
                    // keeps the table index unchanged.
                    var stackedContinuation = cards is not null && index - lastHeaderIndex <= 2 && SameCardColumns(cards, headerAnchors);
                    cards = stackedContinuation ? MergeHeaders(cards!, headerAnchors) : headerAnchors;
                    if (!stackedContinuation) tableIndex++;
                    lastHeaderIndex = index;
                    separator = null;
                    continue;
                }
                // Before any header is known, lines are only candidates for the section title.
                if (cards is null)
                {
                    section1 = UpdateSection(section1, line.Text);
                    continue;
                }
                // Gives every anchor key the text of the words nearest to it on this line; anchors
                // with no words get an empty string.
                var assigned = Assign(line, cards);
                var rates = cards.Where(anchor => anchor.Field == "Rate").OrderBy(anchor => anchor.X).ToArray();
                if (rates.Length == 0) continue;
                // The convention comes from all rate cells of the first data line after a header,
                // and is then reused for every later line of that table.
                separator ??= PriceListNumericParser.DetectDecimalConvention(rates.Select(anchor => assigned.GetValueOrDefault(anchor.Key, string.Empty)));
                var emittedForLine = 0;
                // Each rate column (card) on the line can emit its own row, so a line under a
                // two-card header can yield two priced rows.
                foreach (var rate in rates)
                {
                    var priceText = assigned.GetValueOrDefault(rate.Key, string.Empty);
                    var parsedPrice = PriceListNumericParser.Parse(priceText, separator);
                    // A cell that does not parse as a price produces no row and is not counted as
                    // skipped.
                    if (!parsedPrice.Value.HasValue) continue;
var description = ValueFor(assigned, cards, rate, "Description");
                    var size = ValueFor(assigned, cards, rate, "Size");
                    var productCode = ValueFor(assigned, cards, rate, "ProductCode");
                    // A blank description is filled from the section title only when a size cell
                    // is present, so size-only rows under a title still get a name.
                    if (description.Length == 0 && section1.Length > 0 && size.Length > 0) description = section1;
                    var header = rate.Label;
                    var normalizedDescription = MepDescriptionNormalizer.RestoreArabicPresentationOrder(description);
                    var normalizedHeader = MepDescriptionNormalizer.RestoreArabicPresentationOrder(header);
                    // The display text joins description, rate label and size, leaving out any
                    // empty parts, e.g. "PPR Pipe", "PN 20" and "25" become "PPR Pipe PN 20 25".
                    var displayText = string.Join(' ', new[] { normalizedDescription, normalizedHeader, size }.Where(value => value.Length > 0));
                    // Boilerplate lines and lines without letters or digits are counted as skipped
                    // here.
                    if (!IsPriceItem(displayText, line.Text)) { skippedCount++; continue; }
                    var unit = DetectUnit(ValueFor(assigned, cards, rate, "Unit"), displayText, page.RawText);
                    var currency = DetectCurrency(ValueFor(assigned, cards, rate, "Currency"), line.Text, page.RawText);
                    var identity0 = CommercialPriceIntelligenceEngine.AnalyzeItem(displayText, "", normalizedHeader, page.RawText, documentProfile.VatStatus, documentProfile.VatPercentage);
                    var hasExplicitSizeColumn = cards.Any(anchor => anchor.Field == "Size");
                    var hasExplicitProductCodeColumn = cards.Any(anchor => anchor.Field == "ProductCode");
                    // A value in the Size cell, or a Size column that is present but blank,
                    // overrides whatever size the analyzer found in the combined text.
                    var identity = ApplyExplicitRowSize(identity0, size, hasExplicitSizeColumn);
                    // This is the mean recognition confidence of every word on the line, not only
                    // the price word; a line without words scores 0.
                    var rateConfidence = line.Words.Count == 0 ? 0m : line.Words.Average(word => word.Confidence);
                    // With a size cell, its shape decides; without one, the analyzer's main size
                    // counts as valid.
                    var sizeLooksValid = size.Length > 0 ? LooksLikeSizeCell(size) : identity.MainSize.Length > 0;
                    // Score on a 0-100 scale. For example, a line with mean word confidence 0.9
                    // gives 31 + 18, and with every bonus present (12 + 8 + 8 + 7 + 10 + 8)
                    // reaches 102 before the penalties below.
                    var confidence = 31m + Math.Min(20m, rateConfidence * 20m) + (description.Length > 2 || header.Length > 2 ? 12m : 0m) + (sizeLooksValid ? 8m : 0m) + (unit.Length > 0 ? 8m : 0m) + (currency.Length > 0 ? 7m : 0m) + (identity.ProductFamily.Length > 0 ? 10m : 0m) + ((LooksLikeProductCode(productCode) || identity.Pn.Length > 0) ? 8m : 0m);
                    // The penalties below stack. A score of 102 with an OCR-confused price and a
                    // blank rate label on a multi-rate header drops to 102 - 35 - 20 = 47, which
                    // is NeedsReview.
                    if (parsedPrice.ContainsOcrConfusion) confidence -= 35m;
                    if (rates.Length > 1 && header.Length == 0) confidence -= 20m;
                    if (!sizeLooksValid && (size.Length > 0 || hasExplicitSizeColumn)) confidence -= 12m;
                    if (hasExplicitProductCodeColumn && !LooksLikeProductCode(productCode)) confidence -= 18m;
                    if (parsedPrice.Value.Value <= 0m) confidence -= 35m;
                    // A price read by OCR as a bare run of four or more digits, such as "12500",
                    // is penalized.
                    if (page.Provider.Contains("OCR", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(priceText.Trim(), @"^\d{4,}$")) confidence -= 12m;
                    var labelOnly = IsCommercialLabelOnly(normalizedDescription);
                    if (displayText.Length > 220) confidence -= 10m;
                    // Website or email text in the row strongly suggests a header or footer line
                    // rather than an item.
                    if (Regex.IsMatch(displayText, @"(?i)(?:www|\S+@\S+|\b\S+\.com\b)")) confidence -= 25m;
                    if (labelOnly) confidence -= 40m;
                    if (identity.ItemRole == CostItemRole.Unknown) confidence -= 12m;
                    var bounds = line.Bounds;
                    LocalDocumentIntelligenceResult? local = null;
                    // The local analyzer is only called for OCR pages or rows that are weak,
                    // unclassified or without a rate label; confident native rows skip it.
                    if (localIntelligence is not null && localIntelligence.IsAvailable && (page.Provider.Contains("OCR", StringComparison.OrdinalIgnoreCase) || confidence < 82m || identity.ProductFamily.Length==0 || identity.ItemRole==CostItemRole.Unknown || header.Length==0))
                    {
                        var regionId = $"P{page.PageNumber}-T{tableIndex}-C{rate.Card + 1}";
                        // The context passes up to three lines above and below, the column fields,
                        // page geometry and a prior of 0.92 when the size is valid and a rate
                        // label exists, or 0.62 otherwise.
                        local = localIntelligence.AnalyzeRegion(new LocalDocumentContext(sourceFile, page.PageNumber, $"P{page.PageNumber}-RG{tableIndex}", regionId, line.Text, NearbyLines(lines, index), header, cards.Select(anchor => anchor.Field).Distinct().ToArray(), bounds, page.Width, page.Height, page.Provider.Contains("OCR", StringComparison.OrdinalIgnoreCase), rateConfidence, sizeLooksValid && header.Length > 0 ? 0.92m : 0.62m, page.RenderedPagePath));
                        identity = MergeIdentity(identity, local);
                        // Only a local result that resolved an ambiguity with at least 0.72
                        // confidence adds 5 points; the merge itself happens either way.
                        if (local.ResolvedAmbiguity && local.Confidence >= 0.72m) confidence += 5m;
                    }
                    // A bare rate label used as the description always needs review. Otherwise 82
                    // and above is High and 65 to 81.99 is Medium, so the example score of 102 is
                    // High and 47 is NeedsReview.
                    var status = labelOnly ? DocumentExtractionConfidence.NeedsReview : confidence >= 82m ? DocumentExtractionConfidence.High : confidence >= 65m ? DocumentExtractionConfidence.Medium : DocumentExtractionConfidence.NeedsReview;
                    if (status != DocumentExtractionConfidence.High) reviewCount++;
                    // Card ids are 1-based, e.g. page 3, second table, first card gives
                    // "P3-T2-C1"; the row id below adds the 1-based line index.
                    var cardId = $"P{page.PageNumber}-T{tableIndex}-C{rate.Card + 1}";
                    var method = page.Provider.Contains("OCR", StringComparison.OrdinalIgnoreCase) ? "OCR + GEOMETRY" : "NATIVE";
                    var extractionMethod = local is null ? method : method + " + LOCAL AI ASSISTED";
                    // The dictionary is case-insensitive. The Description falls back to the rate
                    // label when the description cell is empty, while the untouched cell text is
                    // kept under __OriginalDescription.
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["Description"] = normalizedDescription.Length > 0 ? normalizedDescription : normalizedHeader,
                        ["ProductCode"] = productCode,
                        ["Size"] = size,
                        ["Unit"] = unit,
                        ["Rate"] = parsedPrice.Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Currency"] = currency,
                        ["Quantity"] = ValueFor(assigned, cards, rate, "Quantity"),
                        ["Amount"] = ValueFor(assigned, cards, rate, "Amount"),
                        ["__SourceWidth"] = page.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["__SourceHeight"] = page.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Brand"] = ValueFor(assigned, cards, rate, "Brand"),
                        ["__RawSourceText"] = line.Text,
                        ["__OriginalRateText"] = priceText,
                        ["__SourcePage"] = page.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["__SourceTable"] = cardId,
                        ["__SourceBounds"] = bounds.ToString(),
                        ["__ExtractionProvider"] = page.Provider,
                        ["__ExtractionConfidence"] = Math.Clamp(confidence / 100m, 0m, 1m).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                        ["__ExtractionStatus"] = status.ToString(),
                        ["__SourceLocation"] = $"Page {page.PageNumber} • bbox {bounds}",
                        ["__WorkbookHash"] = hash,
                        ["__RegionId"] = $"P{page.PageNumber}-RG{tableIndex}",
                        ["__CardId"] = cardId,
                        ["__RowId"] = $"{cardId}-R{index + 1}",
                        ["__ColumnId"] = cardId + "-RATE",
                        ["__OriginalHeader"] = header,
                        ["__OriginalDescription"] = description,
                        ["__OriginalSize"] = size,
                        ["__OriginalCode"] = productCode,
                        ["__ExtractionMethod"] = extractionMethod,
                        ["__LocalIntelligence"] = local is null ? string.Empty : local.ModelVersion + "; " + local.Explanation,
                        ["__RenderedPage"] = page.RenderedPagePath
                        };
                    // Commercial row review: price parsing, OCR risk, unit/currency and technical family.
                    var sourceWords = line.Words
                        .Where(w => priceText.Contains(w.Text, StringComparison.Ordinal))
                        .ToArray();
                    // Price confidence is the weakest word whose text occurs inside the price
                    // cell; if no word matches, the whole-line mean is used.
                    var priceConfidence = sourceWords.Length == 0
                        ? rateConfidence
                        : sourceWords.Min(w => w.Confidence);

                    // On OCR pages the validator receives the lower of the row score and the
                    // price-character confidence, e.g. min(0.95, 0.80) = 0.80.
                    var validation = CommercialPriceIntelligenceEngine.ValidateCommercialRow(
                        values["Description"],
                        unit,
                        currency,
                        CostTechnicalNormalizer.ParseDecimal(values["Quantity"]),
                        parsedPrice.Value,
                        CostTechnicalNormalizer.ParseDecimal(values["Amount"]),
                        identity.VatPercentage,
                        page.Provider.Contains("OCR", StringComparison.OrdinalIgnoreCase)
                            ? Math.Min(confidence / 100m, priceConfidence)
                            : confidence / 100m,
                        line.Text);

                    // Copied into a list so the OCR warning below can be added to the validator's
                    // issues.
                    var issues = validation.Issues.ToList();

                    // This warning alone forces the row into review, since any issue triggers the
                    // downgrade below.
                    if (page.Provider.Contains("OCR", StringComparison.OrdinalIgnoreCase) && priceConfidence < 0.90m)
                    {
                        issues.Add("Low-confidence price characters: compare decimals and zeros against the original source before approval.");
                    }

                    // Any issue overrides the status computed earlier: the row becomes
                    // NeedsReview, and both the stored confidence and the identity confidence are
                    // capped at 0.59.
                    if (validation.RequiresReview || issues.Count > 0)
                    {
                        values["__ExtractionStatus"] = DocumentExtractionConfidence.NeedsReview.ToString();
                        values["__ExtractionConfidence"] = Math.Min(0.59m, validation.Confidence).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        values["__ReviewIssues"] = string.Join(" ", issues);
                        identity = identity with
                        {
                            Confidence = Math.Min(0.59m, validation.Confidence),
                            ReviewIssues = identity.ReviewIssues
                                .Concat(issues)
                                .Distinct()
                                .ToArray()
                        };
                    }
                    // The price cell's own box is recorded only when some word could be matched to
                    // it.
                    if (sourceWords.Length > 0) values["__RateBounds"] = Union(sourceWords.Select(w => w.Bounds)).ToString();
                    // The counter is shared across pages, so every pending row gets a distinct,
                    // increasing number in emission order.
                    pending.Add(new CostImportPreviewRow(++cardCount, values, identity));
                    emittedForLine++;
                }
                // Only lines that produced no row can change the section, so a priced item line
                // never becomes a title.
                if (emittedForLine == 0) section1 = UpdateSection(section1, line.Text);
            }
            // The last header of this page and this page's width are what the next page may
            // inherit.
            inheritedCards = cards;
            inheritedCardsWidth = page.Width;
            section = section1;
        }
        // Rows sharing a duplicate key collapse to the one with the highest stored confidence,
        // then the longest description. The survivors are put back into source order.
        var rows = pending.GroupBy(DuplicateKey, StringComparer.Ordinal).Select(group => group.OrderByDescending(ExtractionConfidence).ThenByDescending(row => row.Values.GetValueOrDefault("Description", string.Empty).Length).First()).OrderBy(row => row.SourceRow).ToArray();
        // Recounted over the kept rows only, so the running count from the loop is replaced here.
        reviewCount = rows.Count(row => !row.Values.GetValueOrDefault("__ExtractionStatus", string.Empty).Equals(DocumentExtractionConfidence.High.ToString(), StringComparison.Ordinal));
        var baseColumns = new[] { "ProductCode", "Description", "Size", "Unit", "Quantity", "Rate", "Amount", "Currency", "Brand" };
        var documentColumns = new[] { "__RawSourceText", "__OriginalRateText", "__SourcePage", "__SourceTable", "__SourceBounds", "__ExtractionProvider", "__ExtractionConfidence", "__ExtractionStatus", "__SourceLocation", "__WorkbookHash", "__RegionId", "__CardId", "__RowId", "__ColumnId", "__OriginalHeader", "__OriginalDescription", "__OriginalSize", "__OriginalCode", "__ExtractionMethod", "__LocalIntelligence", "__RenderedPage" };
        var columns = baseColumns.Concat(documentColumns).ToArray();
        // The base fields map onto same-named columns, and the extra fields are listed with an
        // empty source column.
        var mappings = baseColumns.Select(column => new CostColumnMapping(column, column)).Concat(new[] { "Material", "Capacity", "Rating", "Voltage", "Power", "Model", "Supplier", "Project", "Discipline", "System", "Specification", "Notes", "Date", "NetRate" }.Select(field => new CostColumnMapping(field, string.Empty))).ToArray();
        // The preview carries one issue message only when no row survived.
        var previewIssues = rows.Length == 0 ? new[] { "No trustworthy Description ↔ Rate table rows were reconstructed. No prices were invented." } : Array.Empty<string>();
        return new PriceListExtraction(new CostImportPreview(sourceFile, CostSourceType.Pdf, "PDF Document Intelligence", columns, rows, mappings, previewIssues), reviewCount, skippedCount);
    }

    /// <summary>
    /// Builds the key from the page, row id, normalized code (or description when the code is
    /// empty), normalized size and the invariant rate text, joined with "|".
    /// </summary>
    private static string DuplicateKey(CostImportPreviewRow row)
    {
        var v = row.Values;
        var page = v.GetValueOrDefault("__SourcePage", string.Empty);
        var code = Normalize(v.GetValueOrDefault("ProductCode", string.Empty));
        var size = Normalize(v.GetValueOrDefault("Size", string.Empty));
        var price = v.GetValueOrDefault("Rate", string.Empty);
        var family = code.Length > 0 ? code : Normalize(v.GetValueOrDefault("Description", string.Empty));
        return $"{page}|{v.GetValueOrDefault("__RowId", string.Empty)}|{family}|{size}|{price}";
    }

    /// <summary>
    /// Reads the stored 0-1 confidence back; a missing or unparseable value ranks as 0.
    /// </summary>
    private static decimal ExtractionConfidence(CostImportPreviewRow row) =>
        decimal.TryParse(row.Values.GetValueOrDefault("__ExtractionConfidence", "0"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0m;

    /// <summary>
    /// Header labels with their target fields. Priority settles competing matches at one position,
    /// e.g. "net price" (60) wins over a nearby "price" (25). Arabic labels come in spelling
    /// variants for the same field.
    /// </summary>
    private static readonly Alias[] Aliases =
    [
        new("Description", "description", 10), new("Description", "item description", 20), new("Description", "material name", 20), new("Description", "product name", 20), new("Description", "product", 8), new("Description", "material", 8), new("Description", "الوصف", 20), new("Description", "البيان", 15), new("Description", "الصنف", 18), new("Description", "اسم الصنف", 25),
        new("ProductCode", "item code", 20), new("ProductCode", "product code", 20), new("ProductCode", "material number", 25), new("ProductCode", "sku", 15), new("ProductCode", "model", 12), new("ProductCode", "code", 8), new("ProductCode", "الكود", 20), new("ProductCode", "رقم الصنف", 25),
        new("Size", "size / dn", 25), new("Size", "size/dn", 25), new("Size", "size dn", 25), new("Size", "size", 15), new("Size", "diameter", 15), new("Size", "dimension", 15), new("Size", "dn", 12), new("Size", "od", 10), new("Size", "المقاس", 20), new("Size", "القطر", 20),
        new("Unit", "unit", 20), new("Unit", "uom", 20), new("Unit", "الوحده", 20), new("Unit", "الوحدة", 20),
        new("Rate", "net price", 60), new("Rate", "contractor price", 55), new("Rate", "dealer price", 50), new("Rate", "unit price", 45), new("Rate", "price/mtr", 45), new("Rate", "final price", 45), new("Rate", "list price", 40), new("Rate", "price list", 42), new("Rate", "retail price", 35), new("Rate", "lp m/pc", 55), new("Rate", "m/pc", 45), new("Rate", "lp", 30), new("Rate", "price", 25), new("Rate", "rate", 20), new("Rate", "السعر الصافي", 60), new("Rate", "سعر الوحدة", 50), new("Rate", "السعر شامل الضريبه", 45), new("Rate", "السعر", 30),
        new("Quantity", "qty", 25), new("Quantity", "quantity", 25), new("Quantity", "الكمية", 25), new("Quantity", "الكميه", 25),
        new("Amount", "line total", 30), new("Amount", "amount", 20), new("Amount", "total", 10), new("Amount", "القيمة", 25), new("Amount", "الاجمالي", 20),
        new("Currency", "currency", 20), new("Currency", "curr", 12), new("Currency", "العملة", 20), new("Brand", "brand", 20), new("Brand", "division", 8), new("Brand", "الماركة", 20)
    ];

    private sealed record Alias(string Field, string Text, int Priority);
    /// <summary>
    /// Key is "Field:X" from candidate matching and "Field:card:X" once a card is assigned. Card is
    /// the 0-based rate column group, and Label is only filled for rate anchors.
    /// </summary>
    private sealed record Anchor(string Key, string Field, double X, int Priority, string Label, int Card);
    private sealed record Line(int Page, IReadOnlyList<DocumentWord> Words, double Top)
    {
        /// <summary>
        /// Words are joined in left-to-right order regardless of the order in which they were
        /// stored.
        /// </summary>
        public string Text => string.Join(' ', Words.OrderBy(word => word.Bounds.Left).Select(word => word.Text));
        public DocumentBoundingBox Bounds => Union(Words.Select(word => word.Bounds));
    }

    /// <summary>
    /// Decides the row's technical size from the explicit Size cell rather than from the free text.
    /// </summary>
    private static CostCommercialIdentity ApplyExplicitRowSize(CostCommercialIdentity identity, string rawSize, bool hasSizeColumn)
    {
        if (string.IsNullOrWhiteSpace(rawSize))
        {
            // A source that exposes a Size column is authoritative. Do not
            // synthesize a size from the price-list package title or a long
            // combined description when the actual Size cell is blank.
            return hasSizeColumn
                ? identity with { MainSize = string.Empty, BranchSize = string.Empty, ConnectionSize = string.Empty }
                : identity;
        }

        // Guard against coordinate misassignment: price/code/description
        // values are never allowed to become a technical size.
        if (!LooksLikeSizeCell(rawSize))
        {
            return identity with { MainSize = string.Empty, BranchSize = string.Empty, ConnectionSize = string.Empty };
        }

        // Width-normalizes the text, converts digits to Western form and turns "×" and "*" into
        // "x", so "25×20" becomes "25x20".
        var normalizedRaw = TextNormalizer.WesternizeDigits(rawSize.Normalize(System.Text.NormalizationForm.FormKC))
            .Replace('×', 'x')
            .Replace('*', 'x')
            .Trim();
        // Only a cell made of digits, lookalike letters, separators and the listed unit letters
        // gets letter-to-digit repair, e.g. "1O0" becomes "100".
        if (Regex.IsMatch(normalizedRaw, @"^[\dOoIlxX/.""'\s\-–—ممملم]+$"))
            normalizedRaw = normalizedRaw.Replace('O', '0').Replace('o', '0').Replace('I', '1').Replace('l', '1').Replace('X', 'x');

        // A bare number under a pipe, valve or conduit family is a nominal
        // size in millimetres.
        if (Regex.IsMatch(normalizedRaw, @"^\d+(?:\.\d+)?$")
            && (identity.ProductFamily.Contains("PIPE", StringComparison.OrdinalIgnoreCase)
                || identity.ProductFamily.Contains("VALVE", StringComparison.OrdinalIgnoreCase)
                || identity.ProductFamily.Contains("CONDUIT", StringComparison.OrdinalIgnoreCase)))
        {
            // For example, "110" in a PIPE family becomes "110 mm".
            normalizedRaw += " mm";
        }

        // Reuses the item analyzer on the size text alone to split main, branch and connection
        // sizes.
        var normalized = CommercialPriceIntelligenceEngine.AnalyzeItem(normalizedRaw, string.Empty, string.Empty, string.Empty, CostVatStatus.NotStated);
        // Inch sizes bypass the analyzer split and go through the size normalizer, filling only
        // MainSize.
        if (Regex.IsMatch(normalizedRaw, "(?i)(?:inch|in\\b|بوص|\")"))
        {
            return identity with { MainSize = CostTechnicalNormalizer.NormalizeSize(normalizedRaw) };
        }
        // When the analyzer finds no size, the repaired cell text itself becomes the main size.
        if (normalized.MainSize.Length == 0)
        {
            return identity with { MainSize = normalizedRaw };
        }

        return identity with { MainSize = normalized.MainSize, BranchSize = normalized.BranchSize, ConnectionSize = normalized.ConnectionSize };
    }
    /// <summary>
    /// Lets the local result fill only gaps in the rule-based identity. Family, role and parent are
    /// taken only when empty or Unknown locally and the local confidence is at least 0.72.
    /// </summary>
    private static CostCommercialIdentity MergeIdentity(CostCommercialIdentity deterministic, LocalDocumentIntelligenceResult local)
    {
        var family = deterministic.ProductFamily.Length == 0 && local.Confidence >= 0.72m ? local.ProductFamily : deterministic.ProductFamily;
        var role = deterministic.ItemRole == CostItemRole.Unknown && local.Confidence >= 0.72m ? local.ItemRole : deterministic.ItemRole;
        var related = deterministic.ParentProductFamily.Length == 0 && local.Confidence >= 0.72m ? local.RelatedTo : deterministic.ParentProductFamily;
        // An unknown relationship is derived from the resulting role, e.g. Flange gives Flange and
        // FittingOrAccessory or Other gives Accessory.
        CostRelationshipType relationship = deterministic.RelationshipType;
        if (relationship == CostRelationshipType.Unknown)
            relationship = role switch
            {
                CostItemRole.FittingOrAccessory or CostItemRole.Other => CostRelationshipType.Accessory,
                CostItemRole.TransportOrLaborAccessory => CostRelationshipType.LaborOrTest,
                CostItemRole.SpecialLiner => CostRelationshipType.SpecialLiner,
                CostItemRole.Flange => CostRelationshipType.Flange,
                CostItemRole.Gasket => CostRelationshipType.Gasket,
                CostItemRole.Bolt => CostRelationshipType.Bolt,
                CostItemRole.Coating => CostRelationshipType.Coating,
                _ => CostRelationshipType.Unknown
            };
        // Review issues about family, role or VAT are dropped once that gap is filled; VAT counts
        // as filled whenever the local VAT status is stated.
        var issues = deterministic.ReviewIssues.Where(issue => !(family.Length > 0 && issue.Contains("family", StringComparison.OrdinalIgnoreCase)) && !(role != CostItemRole.Unknown && issue.Contains("role", StringComparison.OrdinalIgnoreCase)) && !(local.VatStatus != CostVatStatus.NotStated && issue.Contains("VAT", StringComparison.OrdinalIgnoreCase))).ToArray();
        // VAT status and rate come from the local result only when the rule-based identity has
        // none, and the merged confidence is the higher of the two.
        return deterministic with
        {
            ProductFamily = family,
            ItemRole = role,
            ParentProductFamily = related,
            AccessoryFor = related,
            CompatibilityFamily = related.Length > 0 ? related : family,
            RelationshipType = relationship,
            CanonicalEnglishDescription = deterministic.CanonicalEnglishDescription.Length > 0 ? deterministic.CanonicalEnglishDescription : string.Join(' ', new[] { family, role == CostItemRole.Unknown ? string.Empty : role.ToString() }.Where(value => value.Length > 0)),
            VatStatus = deterministic.VatStatus == CostVatStatus.NotStated ? local.VatStatus : deterministic.VatStatus,
            VatPercentage = deterministic.VatPercentage ?? local.VatRate,
            Confidence = Math.Max(deterministic.Confidence, local.Confidence),
            ReviewIssues = issues
        };
    }


    private static string NearbyLines(IReadOnlyList<Line> lines, int index)
    {
        var indexes = Enumerable.Range(Math.Max(0, index - 3), Math.Min(lines.Count, index + 4) - Math.Max(0, index - 3)).Where(value => value != index);
        return string.Join(' ', indexes.Select(value => lines[value].Text));
    }
    /// <summary>
    /// Groups a page's non-blank words into visual text lines.
    /// </summary>
    private static IEnumerable<Line> Lines(DocumentPageLayout page)
    {
        var words = page.Words.Where(word => word.Text.Trim().Length > 0).OrderBy(word => word.Bounds.Top).ThenBy(word => word.Bounds.Left).ToArray();
        if (words.Length == 0) yield break;
        // Median word height, with each height floored at 1; it sets how far a word's centre may
        // drift from a line's centre.
        var median = words.Select(word => Math.Max(1d, word.Bounds.Height)).Order().ElementAt(words.Length / 2);
        // For example, a median height of 10 gives a tolerance of 6.5, and the tolerance is never
        // below 2.
        var tolerance = Math.Max(2d, median * 0.65);
        var groups = new List<List<DocumentWord>>();
        foreach (var word in words)
        {
            var row = groups.LastOrDefault();
            // Words are sorted by top, so each word is only compared with the most recent group's
            // mean centre Y; a larger gap starts a new line.
            if (row is null || Math.Abs(row.Average(item => item.Bounds.CenterY) - word.Bounds.CenterY) > tolerance) { row = []; groups.Add(row); }
            row.Add(word);
        }
        // Each line's words are re-sorted left to right, and its Top is the highest word top.
        foreach (var group in groups) yield return new Line(page.PageNumber, group.OrderBy(word => word.Bounds.Left).ToArray(), group.Min(word => word.Bounds.Top));
    }

    /// <summary>
    /// Returns an empty list when the line has no label match. Otherwise it returns the anchors
    /// clustered per field and split into cards, with each rate anchor labelled from the text above
    /// it.
    /// </summary>
    private static IReadOnlyList<Anchor> HeaderAnchors(IReadOnlyList<Line> lines, int index)
    {
        var primaryLine = lines[index];
        var anchors = FindHeaderCandidates(primaryLine);
        if (anchors.Count == 0) return Array.Empty<Anchor>();

        // OCR often separates the technical title from the column labels by a
        // wide horizontal margin, or puts a shortened header label above the
        // actual merged header (e.g. "CODE" above "Item Code / رقم الصنف").
        // Include only vertically adjacent sibling lines.
        foreach (var nearIndex in new[] { index - 1, index + 1 }.Where(value => value >= 0 && value < lines.Count))
        {
            var nearby = lines[nearIndex];
            // A neighbour counts as adjacent only when the centre distance is within 2.5 times the
            // taller of the two line heights.
            if (Math.Abs(nearby.Bounds.CenterY - primaryLine.Bounds.CenterY) > Math.Max(primaryLine.Bounds.Height, nearby.Bounds.Height) * 2.5) continue;
            var nearbyAnchors = FindHeaderCandidates(nearby);
            // A neighbour that is a complete header on its own stands alone and lends no columns.
            if (IsHeader(nearbyAnchors)) continue;
            anchors.AddRange(nearbyAnchors);
        }
        // Within each field, matches closer than 28 units collapse to the highest-priority one.
        var selected = anchors
            .GroupBy(candidate => candidate.Field, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => Cluster(group.OrderBy(item => item.X).ToArray(), 28))
            .OrderBy(anchor => anchor.X)
            .ToArray();
        var rates = selected.Where(anchor => anchor.Field == "Rate").OrderBy(anchor => anchor.X).ToArray();
        // Without a rate column there are no cards, so the anchors are returned unkeyed and
        // IsHeader will reject them.
        if (rates.Length == 0) return selected;
        var cards = new Dictionary<Anchor, int>();
        foreach (var group in selected.GroupBy(a => a.Field))
        {
            var ordered = group.OrderBy(a => a.X).ToArray();
            // When a field has as many anchors as there are rates, the i-th from the left goes to
            // card i. Otherwise each anchor joins the card of the nearest rate. With rates at X
            // 300 and 600, a lone Description at 100 goes to card 0.
            for (int i = 0; i < ordered.Length; i++) cards[ordered[i]] = ordered.Length == rates.Length ? i : Array.IndexOf(rates, rates.OrderBy(rate => Math.Abs(rate.X - ordered[i].X)).First());
        }
        // Each card holds at least its own rate anchor, so these Min and Max calls always have
        // input.
        var starts = Enumerable.Range(0, rates.Length).Select(c => selected.Where(a => cards[a] == c).Min(a => a.X)).ToArray();
        var ends = Enumerable.Range(0, rates.Length).Select(c => selected.Where(a => cards[a] == c).Max(a => a.X)).ToArray();
        var result = new List<Anchor>(selected.Length);
        foreach (var anchor in selected)
        {
            var card = cards[anchor];
            // Card lanes split at the midpoint between one card's rightmost anchor and the next
            // card's leftmost. The outer cards extend to infinity.
            var left = card == 0 ? double.NegativeInfinity : (ends[card - 1] + starts[card]) / 2;
            var right = card == rates.Length - 1 ? double.PositiveInfinity : (ends[card] + starts[card + 1]) / 2;
            var label = anchor.Field == "Rate" ? ContextLabel(lines, index, left, right) : string.Empty;
            result.Add(anchor with { Key = $"{anchor.Field}:{card}:{anchor.X:0.###}", Label = label, Card = card });
        }
        return result.OrderBy(anchor => anchor.X).ToArray();
    }

    
    /// <summary>
    /// Matches header labels on one line, including labels split across up to four words.
    /// </summary>
    private static List<Anchor> FindHeaderCandidates(Line line)
    {
        var anchors = new List<Anchor>();
        // OCR / layout providers can split header labels into separate boxes
        // (for example "ITEM" + "CODE" or "Item" + "name"). Merge a small
        // set of adjacent pieces before matching aliases so
        // all header labels are preserved as columns.
        var taken = new HashSet<int>();
        for (int start = 0; start < line.Words.Count; start++)
        {
            // Tries phrases of four down to one adjacent words starting at each word. The words of
            // a matched label set no wider apart than their height feed no shorter anchor, so
            // "Unit" in "Unit Price" is no Unit column.
            for (int width = Math.Min(4, line.Words.Count - start); width >= 1; width--)
            {
                // Spans whose words all belong to an already matched close-set label are skipped;
                // partly overlapping spans are still tried.
                if (Enumerable.Range(start, width).All(taken.Contains)) continue;
                var segment = line.Words.Skip(start).Take(width).ToArray();
                var phrase = NormalizeHeader(string.Join(' ', segment.Select(word => word.Text)));
                // Phrase and alias go through the same normalization, so "Size / DN" and "size/dn"
                // compare equal. One phrase can match several aliases.
                foreach (var alias in Aliases.Where(alias => phrase == NormalizeHeader(alias.Text)))
                {
                    var x = segment.Average(word => word.Bounds.CenterX);
                    anchors.Add(new Anchor($"{alias.Field}:{x:0.###}", alias.Field, x, alias.Priority, string.Empty, 0));
                    // A single word always marks itself taken, since there are no gaps to test. A
                    // multi-word match only does so when no gap exceeds the taller neighbouring
                    // word height.
                    if (segment.Zip(segment.Skip(1)).All(pair => pair.Second.Bounds.Left - pair.First.Bounds.Right <= Math.Max(pair.First.Bounds.Height, pair.Second.Bounds.Height))) taken.UnionWith(Enumerable.Range(start, width));
                }
            }
        }
        return anchors;
    }



    /// <summary>
    /// Removes the spaces around slashes after general normalization, so "size / dn" and "size/dn"
    /// become identical.
    /// </summary>
    private static string NormalizeHeader(string value) =>
        Regex.Replace(Normalize(value), @"\s*/\s*", "/");
    /// <summary>
    /// Expects anchors sorted by X. An anchor farther than the tolerance from the running mean X
    /// closes the cluster. Ties in priority keep the leftmost anchor, since OrderByDescending is
    /// stable.
    /// </summary>
    private static IEnumerable<Anchor> Cluster(IReadOnlyList<Anchor> anchors, double tolerance)
    {
        var cluster = new List<Anchor>();
        foreach (var anchor in anchors)
        {
            if (cluster.Count > 0 && Math.Abs(cluster.Average(item => item.X) - anchor.X) > tolerance) { yield return cluster.OrderByDescending(item => item.Priority).First(); cluster.Clear(); }
            cluster.Add(anchor);
        }
        if (cluster.Count > 0) yield return cluster.OrderByDescending(item => item.Priority).First();
    }
    /// <summary>
    /// A header needs a rate column plus a description or size column.
    /// </summary>
    private static bool IsHeader(IReadOnlyList<Anchor> anchors) => anchors.Any(anchor => anchor.Field == "Rate") && anchors.Any(anchor => anchor.Field is "Description" or "Size") && anchors.Select(anchor => anchor.Field).Distinct().Count() >= 2;

    /// <summary>
    /// Every anchor key gets an entry, and each word goes to exactly one anchor, the one whose X is
    /// closest to the word's centre.
    /// </summary>
    private static Dictionary<string, string> Assign(Line line, IReadOnlyList<Anchor> anchors)
    {
        var buckets = anchors.ToDictionary(anchor => anchor.Key, _ => new List<DocumentWord>(), StringComparer.OrdinalIgnoreCase);
        foreach (var word in line.Words)
        {
            var nearest = anchors.OrderBy(anchor => Math.Abs(anchor.X - word.Bounds.CenterX)).First();
            buckets[nearest.Key].Add(word);
        }
        return buckets.ToDictionary(pair => pair.Key, pair => string.Join(' ', pair.Value.OrderBy(word => word.Bounds.Left).Select(word => word.Text)), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Picks the anchor of the requested field in the rate's own card that is closest to the rate,
    /// and returns its trimmed cell text, or empty when the card has no such column.
    /// </summary>
    private static string ValueFor(IReadOnlyDictionary<string, string> assigned, IReadOnlyList<Anchor> anchors, Anchor rate, string field)
    {
        var owner = anchors.Where(item => item.Field == field && item.Card == rate.Card).OrderBy(item => Math.Abs(item.X - rate.X)).FirstOrDefault();
        return owner is null ? string.Empty : assigned.GetValueOrDefault(owner.Key, string.Empty).Trim();
    }
    /// <summary>
    /// Two headers share columns when they have the same non-zero number of rate anchors and each
    /// sorted pair lies within 35 units.
    /// </summary>
    private static bool SameCardColumns(IReadOnlyList<Anchor> left, IReadOnlyList<Anchor> right)
    {
        var leftRates = left.Where(anchor => anchor.Field == "Rate").Select(anchor => anchor.X).Order().ToArray();
        var rightRates = right.Where(anchor => anchor.Field == "Rate").Select(anchor => anchor.X).Order().ToArray();
        return leftRates.Length == rightRates.Length && leftRates.Length > 0 && leftRates.Zip(rightRates).All(pair => Math.Abs(pair.First - pair.Second) <= 35d);
    }
    /// <summary>
    /// When priorities tie, the anchor already in the current header wins, because it comes first
    /// in the concatenation and the sort is stable.
    /// </summary>
    private static IReadOnlyList<Anchor> MergeHeaders(IReadOnlyList<Anchor> current, IReadOnlyList<Anchor> incoming)
    {
        // A stacked source header may repeat only the fields visible on that fragment.
        // Merge by field and card, keeping the highest-priority match while never losing
        // an explicit column that appears on the second header line.
        return current
            .Concat(incoming)
            .GroupBy(anchor => (anchor.Field, anchor.Card))
            .Select(group => group.OrderByDescending(anchor => anchor.Priority).First())
            .OrderBy(anchor => anchor.X)
            .ToArray();
    }
    /// <summary>
    /// Builds a rate card's label from the text in its lane on up to eight lines above the header.
    /// </summary>
    private static string ContextLabel(IReadOnlyList<Line> lines, int headerIndex, double left, double right)
    {
        var labels = new List<string>();
        for (var i = headerIndex - 1; i >= Math.Max(0, headerIndex - 8); i--)
        {
            var text = string.Join(' ', lines[i].Words.Where(word => word.Bounds.CenterX >= left && word.Bounds.CenterX < right).OrderBy(word => word.Bounds.Left).Select(word => word.Text)).Trim();
            if (text.Length == 0) continue;
            // Lines without letters, lines that read like header labels and contact lines are
            // passed over, but the scan keeps going upward.
            if (!text.Any(char.IsLetter) || IsHeaderText(text) || IsContextGarbage(text)) continue;
            // Technical descriptions can occupy a short scanned lane; never
            // turn a heavily numeric spec line into a card label.
            if (Regex.Matches(TextNormalizer.WesternizeDigits(text), @"\d[\d.,/\-]*").Count >= 3) break;
            // At most three lines are kept; they are reversed below so the label reads top to
            // bottom.
            labels.Add(text);
            if (labels.Count == 3) break;
        }
        labels.Reverse();
        var ownLabel = string.Join(' ', labels).Trim();
        var technicalLabel = TechnicalHeaderLabel(lines, headerIndex, left, right, ownLabel);
        // Appends standard or class tokens found above the lane that are not already in the label;
        // an identical second part is dropped case-insensitively.
        return string.Join(' ', new[] { ownLabel, technicalLabel }.Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)).Trim();
    }


    private static string TechnicalHeaderLabel(IReadOnlyList<Line> lines, int headerIndex, double left, double right, string existingLabel)
    {
        // Gathers the lane's words from up to twelve lines above the header, and the header line
        // itself, ordered top to bottom.
        var context = TextNormalizer.WesternizeDigits(string.Join(' ', Enumerable.Range(Math.Max(0, headerIndex - 12), headerIndex - Math.Max(0, headerIndex - 12) + 1)
            .SelectMany(lineIndex => lines[lineIndex].Words)
            .Where(word => word.Bounds.CenterX >= left && word.Bounds.CenterX < right)
            .OrderBy(word => word.Bounds.Top).ThenBy(word => word.Bounds.Left)
            .Select(word => word.Text)).Normalize(System.Text.NormalizationForm.FormKC));
        var existingCompact = Regex.Replace(existingLabel, @"\s+", string.Empty).ToUpperInvariant();

        // Keep this extraction deliberately conservative: only explicit
        // technical standard/class tokens are promoted. Generic sentences such
        // as "Water use" remain non-comparable and cannot create accidental
        // catalog groupings.
        var technicalTokens = Regex.Matches(context,
                @"(?i)\b(?:PN\s*\d+(?:\.\d+)?|SDR\s*\d+(?:\.\d+)?|SCH(?:EDULE)?\s*\d+[A-Z]?|CLASS\s*[A-Z0-9.]+)\b")
            .Select(match => Regex.Replace(match.Value.Trim(), @"\s+", " ").ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(token => !existingCompact.Contains(Regex.Replace(token, @"\s+", string.Empty), StringComparison.OrdinalIgnoreCase));
        // Tokens are uppercased with single spaces, e.g. "pn  16" becomes "PN 16", and are skipped
        // when the existing label already contains them ignoring spaces.
        return string.Join(' ', technicalTokens);
    }

    /// <summary>
    /// Text counts as header text when it equals a label, or contains two or more labels as
    /// space-bounded words, e.g. "qty amount".
    /// </summary>
    private static bool IsHeaderText(string value)
    {
        var normalized = Normalize(value);
        var headerMatches = Aliases
            .Select(alias => Normalize(alias.Text))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(alias => normalized.Equals(alias, StringComparison.OrdinalIgnoreCase)
                            || normalized.Contains(alias + " ", StringComparison.OrdinalIgnoreCase)
                            || normalized.Contains(" " + alias, StringComparison.OrdinalIgnoreCase));
        return headerMatches >= 2 || Aliases.Any(alias => normalized.Equals(Normalize(alias.Text), StringComparison.OrdinalIgnoreCase));
    }
    private static bool IsContextGarbage(string value) { var n = Normalize(value); return new[] { "website", "www", "email", "telephone", "hotline", "address", "تليفون", "العنوان" }.Any(term => n.Contains(Normalize(term), StringComparison.Ordinal)); }
    /// <summary>
    /// True only when the description is nothing but a rate label such as "price/mtr", which
    /// becomes "price mtr" after slashes are turned into spaces.
    /// </summary>
    private static bool IsCommercialLabelOnly(string value)
    {
        static string LabelKey(string text) => Regex.Replace(Normalize(text).Replace('/', ' '), @"\s+", " ").Trim();
        var normalized = LabelKey(value);
        string[] rateLabels =
        [
            "price", "rate", "unit price", "price per pipe", "price per meter", "price mtr",
            "السعر", "سعر الوحدة", "جنيه ماسورة", "جنيه متر", "جنيه قطعة", "جنيه للقطعة"
        ];
        return rateLabels.Select(LabelKey).Contains(normalized, StringComparer.Ordinal);
    }
    /// <summary>
    /// Accepts a compact code such as "AB-1234": at most two tokens, each containing a digit when
    /// there are two, plain ASCII only, 4 to 24 characters without spaces, and at least three
    /// digits.
    /// </summary>
    private static bool LooksLikeProductCode(string value)
    {
        var normalized = TextNormalizer.WesternizeDigits(value).Trim();
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A legitimate SKU/model/part number is a compact atomic identifier,
        // never prose or concatenated table cells that merely contain a letter
        // and several digits.
        if (tokens.Length > 2 || (tokens.Length > 1 && tokens.Any(token => !token.Any(char.IsDigit)))) return false;
        if (normalized.Any(character => character is >= '\u0600' and <= '\u06FF') || !Regex.IsMatch(normalized, @"^[A-Za-z0-9./_\- ]+$"))
            return false;
        var compact = normalized.Replace(" ", string.Empty, StringComparison.Ordinal);
        var length = compact.Length;
        if (length is < 4 or > 24) return false;

        var digits = compact.Count(char.IsDigit);
        if (digits < 3) return false;

        // Also rejects double spaces and a space followed by two or more digits, so "AB 1234"
        // fails.
        return !Regex.IsMatch(value.Trim(), @"\s{2,}|\s+\d{2,}", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Accepts short size-shaped text such as "110 x 90 mm" or "DN 100", and rejects label text and
    /// longer strings.
    /// </summary>
    private static bool LooksLikeSizeCell(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32 || !value.Any(char.IsDigit) || IsHeaderText(value)) return false;
        var normalized = TextNormalizer.WesternizeDigits(value.Normalize(System.Text.NormalizationForm.FormKC)).Trim();
        // A diameter sign followed by a single digit, e.g. "Ø5", is rejected.
        if (Regex.IsMatch(normalized, @"^[Øø]\d$")) return false;
        var numbers = Regex.Matches(normalized, @"\d+(?:[.,]\d+)?");
        // One to three numbers, each at most four digits once separators are removed, so "12500"
        // fails as price-like.
        if (numbers.Count is < 1 or > 3 || numbers.Cast<Match>().Any(match => match.Value.Replace(".", string.Empty, StringComparison.Ordinal).Replace(",", string.Empty, StringComparison.Ordinal).Length > 4)) return false; // price-like number, not Size
        // Passes only if nothing remains after removing unit words, the listed unit tokens,
        // digits, lookalike letters, separators and diameter signs.
        return Regex.Replace(normalized, @"(?i)(?:dn|mm|inch|in|مم|ملم|[0-9OoIlx×*/.,\s""'Øø\-–—])", string.Empty).Length == 0;
    }
    /// <summary>
    /// Replaces the section title only with a line of 4 to 140 normalized characters holding at
    /// most three digits that the entity parser classifies or that names a known product group;
    /// otherwise the current title stays.
    /// </summary>
    private static string UpdateSection(string current, string text)
    {
        var normalized = Normalize(text);
        if (normalized.Length < 4 || normalized.Length > 140 || (text.Any(char.IsDigit) && text.Count(char.IsDigit) > 3)) return current;
        var identity = new MepStructuredEntityExtractor().Parse(text, string.Empty, string.Empty);
        return identity.Family.Length > 0 || identity.Material.Length > 0 || normalized.Contains("valve") || normalized.Contains("pipes") || normalized.Contains("cable") || normalized.Contains("grille") ? text.Trim() : current;
    }
    /// <summary>
    /// Requires a description of at least three normalized characters with a letter, none of the
    /// boilerplate terms, and at least one digit in the raw line.
    /// </summary>
    private static bool IsPriceItem(string description, string raw)
    {
        var n = Normalize(description);
        if (n.Length < 3 || !n.Any(char.IsLetter)) return false;
        if (new[] { "terms and conditions", "telephone", "website", "email", "address", "page ", "vat note", "discount note", "الضريبيه", "العنوان", "تليفون" }.Any(term => n.Contains(Normalize(term), StringComparison.Ordinal))) return false;
        return raw.Count(char.IsDigit) >= 1;
    }
    /// <summary>
    /// A recognized unit in the cell wins. Then unit phrases in the row text or page text, checked
    /// in the array order, give "m" or "ea", e.g. "EGP/m" gives "m" and "EGP/PC" gives "ea".
    /// </summary>
    private static string DetectUnit(string cell, string description, string page)
    {
        var normalizedCell = CostTechnicalNormalizer.NormalizeUnit(cell);
        if (normalizedCell is "ea" or "m²" or "m³" or "kg" or "LS" or "m" or "t") return normalizedCell;

        foreach (var phrase in new[] { "EGP/m", "price/mtr", "per meter", "جنيه/متر", "EGP/PC", "per piece", "للقطعه", "جنيه/ماسوره", "جنيه/ماسورة" })
        {
            if ((description + " " + page).Contains(phrase, StringComparison.OrdinalIgnoreCase)) return phrase.Contains("m", StringComparison.OrdinalIgnoreCase) || phrase.Contains("متر", StringComparison.Ordinal) ? "m" : "ea";
        }
        // Price-list pages labelled "M/pc" price pipes and tubes per metre
        // and everything else per piece.
        if (page.Contains("M/PC", StringComparison.OrdinalIgnoreCase))
        {
            var normalized = Normalize(description);
            return normalized.Contains("pipe", StringComparison.Ordinal) || normalized.Contains("tube", StringComparison.Ordinal) || normalized.Contains("ppr sdr", StringComparison.Ordinal) ? "m" : "ea";
        }
        return string.Empty;
    }
    /// <summary>
    /// Sources are checked cell, row, then page, and the first one with any marker decides. Within
    /// a source EGP is tested first, and a bare "$" counts only in the cell or the row.
    /// </summary>
    private static string DetectCurrency(string cell, string row, string page)
    {
        foreach (var source in new[] { (cell, false), (row, false), (page, true) })
        {
            var original = source.Item1;
            var value = MepDescriptionNormalizer.Normalize(original);
            if (value.Contains("egp") || value.Contains("l.e") || value.Contains("جنيه") || value.Contains("ج.م")) return "EGP";
            if (value.Contains("usd") || (!source.Item2 && original.Contains('$'))) return "USD";
            if (value.Contains("sar") || value.Contains("ر.س")) return "SAR";
            if (value.Contains("aed") || value.Contains("د.ا")) return "AED";
            if (value.Contains("eur") || original.Contains('€')) return "EUR";
        }
        return string.Empty;
    }
    /// <summary>
    /// Folds one Arabic letter variant onto another so spelling variants such as the two Unit
    /// aliases compare equal, then turns every run of characters other than letters, digits, "/"
    /// and "+" into a single space.
    /// </summary>
    private static string Normalize(string value)
    {
        var normalized = MepDescriptionNormalizer.Normalize(value)
            .Replace("ة", "ه", StringComparison.Ordinal);
        return Regex.Replace(normalized, @"[^\p{L}\p{N}/+]+", " ").Trim();
    }
    /// <summary>
    /// An empty set yields a zero box; otherwise the box spans the lowest left and top to the
    /// highest right and bottom.
    /// </summary>
    private static DocumentBoundingBox Union(IEnumerable<DocumentBoundingBox> boxes) { var list = boxes.ToArray(); if (list.Length == 0) return new DocumentBoundingBox(0,0,0,0); var l=list.Min(box=>box.Left); var t=list.Min(box=>box.Top); var r=list.Max(box=>box.Right); var b=list.Max(box=>box.Bottom); return new DocumentBoundingBox(l,t,r-l,b-t); }
}
