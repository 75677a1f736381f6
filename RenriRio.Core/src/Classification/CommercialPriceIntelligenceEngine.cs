/*
 * Classifies imported commercial documents and their rows using fixed keyword and
 * regular-expression rules, with no external calls. EnrichPreview drives the main path. It builds
 * sample text from the preview's columns and first rows, and gets a document profile from
 * ClassifyDocument unless one is already set. It then gives each row an identity from AnalyzeItem,
 * which combines ClassifyRole, DetectFamily, DetectVat and the size and rating extractors. All
 * matching runs on text passed through Normalize, and terms are normalized the same way when
 * compared. CanBeExactMatch, ValidateCommercialRow, SourceTypeFor and ExtractRequirements are
 * separate entry points that reuse the same helpers.
 */
using RenriRio.Core.Domain;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriRio.Core.Classification;

/// <summary>
/// Deterministic commercial intelligence for MEP material price extraction.
/// No OpenAI/provider dependency and no default network behavior.
/// </summary>
public static partial class CommercialPriceIntelligenceEngine
{
    /// <summary>
    /// Stamped into each TechnicalRequirement built by ExtractRequirements, so a stored requirement
    /// records which rule set produced it.
    /// </summary>
    public const string ParserVersion = "commercial-2026.09-v1";

    /// <summary>
    /// Returns a new preview built with `with` copies. Rows that already carry Intelligence keep
    /// it, but a Size column, the document VAT status, an extraction confidence or review issues
    /// can still adjust it. Warnings are deduplicated, so running it twice adds no repeated
    /// warning.
    /// </summary>
    public static CostImportPreview EnrichPreview(CostImportPreview preview)
    {
        // The sample joins column headers with cell values from the first 250 rows and stops at
        // 4000 strings, not characters. The same text is passed to AnalyzeItem as sourceText, so
        // document-wide VAT wording reaches every row.
        var aggregateText = string.Join(' ', preview.Columns.Concat(preview.Rows.Take(250).SelectMany(row => row.Values.Values)).Take(4000));
        // An existing DocumentProfile is reused untouched; only a missing one is classified, using
        // the full row count.
        var profile = preview.DocumentProfile ?? ClassifyDocument(preview.SourceFile, preview.SourceType, aggregateText, preview.Rows.Count);

        var rows = preview.Rows.Select(row =>
        {
            // Tries each key in turn with a case-insensitive name match and returns the first
            // non-blank cell. A missing key yields a default pair whose null value counts as
            // blank, so the result is empty, never null. Example: with "Description" blank and
            // "Item Description" set to "Gate valve", the call below returns "Gate valve".
            string Value(params string[] keys)
            {
                foreach (var key in keys)
                {
                    var match = row.Values.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(match.Value)) return match.Value;
                }
                return string.Empty;
            }

            // Section or System text becomes the family context, so a row whose description lacks
            // a family word can still get one from its section.
            var identity = row.Intelligence ?? AnalyzeItem(
                Value("Description", "Item Description", "الوصف", "البيان"),
                Value("Item Category", "Category", "Product Family", "Family", "الفئة", "عائلة المنتج"),
                Value("Section", "System", "القسم", "النظام"),
                aggregateText,
                profile.VatStatus,
                profile.VatPercentage);
            // An explicit size column overrides any size parsed from the description, even for
            // rows that arrived with Intelligence already set.
            var size = Value("Size", "Diameter", "DN", "المقاس", "القطر");
            if (size.Length > 0)
                identity = identity with { MainSize = CostTechnicalNormalizer.NormalizeSize(size) };
            // Only fills a gap: a row-level Included, Excluded or OtherRate status is never
            // replaced by the document's.
            if (identity.VatStatus == CostVatStatus.NotStated && profile.VatStatus != CostVatStatus.NotStated)
                identity = identity with { VatStatus = profile.VatStatus, VatPercentage = profile.VatPercentage };
            // The hidden extraction confidence can only lower the score. Identity 0.85 with
            // extraction 0.6 ends at 0.6, while an extraction of 0.9 leaves 0.85.
            var extractionConfidence = CostTechnicalNormalizer.ParseDecimal(Value("__ExtractionConfidence"));
            if (extractionConfidence.HasValue)
                identity = identity with { Confidence = Math.Min(identity.Confidence, extractionConfidence.Value) };
            // The hidden review-issue cell is appended as one entry and duplicates are removed, so
            // re-enriching a row does not repeat it.
            var reviewIssues = Value("__ReviewIssues");
            if (reviewIssues.Length > 0)
                identity = identity with { ReviewIssues = identity.ReviewIssues.Concat(new[] { reviewIssues }).Distinct().ToArray() };
            return row with { Intelligence = identity };
        }).ToArray();
        // Rows below 0.7 count toward the review figure. A row with family and role but no size or
        // rating scores 0.85 and is not counted; a row with only a role scores 0.57 and is.
        var review = rows.Count(row => row.Intelligence is null || row.Intelligence.Confidence < 0.7m);
        var classificationWarning = profile.CanCommit
            ? $"Commercial document classified as {profile.DocumentType}; {review:N0} row(s) require engineering review."
            : $"Document classified as {profile.DocumentType}. It cannot be committed as a Price List until the engineer explicitly reclassifies it.";

        return preview with
        {
            Rows = rows,
            DocumentProfile = profile,
            Warnings = preview.Warnings.Concat(new[] { classificationWarning }).Distinct().ToArray()
        };
    }

    /// <summary>
    /// Returns the first type that matches in a fixed priority chain. Specification, submittal,
    /// invoice, purchase order and payment order win when either the caller's sourceType names them
    /// or their phrases appear. Later types are inferred from phrases only. Specification,
    /// submittal, invoice and payment-order phrases are searched in the document text alone;
    /// purchase-order and later checks also search the file name. Example: text containing both
    /// "quote" and "price list" becomes a Quotation, because quotation terms are tested before
    /// price-list terms.
    /// </summary>
    public static CommercialDocumentProfile ClassifyDocument(string sourceFile, CostSourceType sourceType, string sourceText, int detectedRows)
    {
        var fileName = Path.GetFileNameWithoutExtension(sourceFile);
        var combined = Normalize($"{fileName} {sourceText}");
        // Specific types are tested before the generic lists that contain their words: datasheets
        // and technical catalogues come before CatalogueTerms. "commercial offer", itself a
        // quotation term, is separated from Quotation inside that branch. A table with description
        // and price headers becomes a PriceList only when nothing earlier matched.
        var type = sourceType == CostSourceType.Specification || Has(Normalize(sourceText), "technical specification", "approved manufacturers", "acceptable manufacturers", "المواصفات الفنيه", "المصنعين المعتمدين")
            ? CommercialDocumentType.Specification
            : sourceType == CostSourceType.TechnicalSubmittal || Has(Normalize(sourceText), "technical submittal", "material submittal", "اعتماد مواد")
                ? CommercialDocumentType.TechnicalSubmittal
                : sourceType == CostSourceType.Invoice || Has(Normalize(sourceText), "tax invoice", "invoice number", "invoice no", "فاتوره ضريبيه", "رقم الفاتوره")
                    ? CommercialDocumentType.Invoice
                    : sourceType == CostSourceType.PurchaseOrder || Has(combined, "purchase order", "po number", "po prices", "امر شراء", "أمر شراء")
                        ? CommercialDocumentType.PurchaseOrder
                        : sourceType == CostSourceType.PaymentOrder || Has(Normalize(sourceText), "payment order", "امر دفع", "مستند صرف")
                            ? CommercialDocumentType.PaymentOrder
                            : Has(combined, "purchase order", "po number", "امر شراء", "أمر شراء")
                                ? CommercialDocumentType.PurchaseOrder
                                : HasAny(combined, QuotationTerms)
                                    ? Has(combined, "commercial offer", "financial offer", "عرض فني ومالي") ? CommercialDocumentType.CommercialOffer : CommercialDocumentType.Quotation
                                    : Has(combined, "discount sheet", "discount list", "كشف خصم")
                                        ? CommercialDocumentType.DiscountSheet
                                        : Has(combined, "technical catalogue", "technical catalog", "technical handbook")
                                            ? CommercialDocumentType.TechnicalCatalogue
                                            : Has(combined, "data sheet", "datasheet", "tds")
                                                ? CommercialDocumentType.DataSheet
                                                : Has(combined, "product guide", "دليل المنتجات")
                                                    ? CommercialDocumentType.ProductGuide
                                                    : HasAny(combined, CatalogueTerms)
                                                        ? CommercialDocumentType.Catalogue
                                                        : HasAny(combined, PriceListTerms) || LooksLikePriceTable(sourceText)
                                                            ? CommercialDocumentType.PriceList
                                                            : CommercialDocumentType.Unknown;

        var (vatStatus, vatPercentage) = DetectVat(sourceText);
        // The first whole number from 1900 to 2099 is taken as the year, searching the file name
        // before the text; "price 2023 rev 2024" yields 2023.
        var effectiveDateMatch = YearRegex().Match(TextNormalizer.WesternizeDigits($"{fileName} {sourceText}"));
        var validYear = effectiveDateMatch.Success ? int.Parse(effectiveDateMatch.Value, CultureInfo.InvariantCulture) : (int?)null;
        // Commit is blocked only when the caller declared a material price list. In that case the
        // detected type must be one of the three price-list types and at least one row must exist.
        // Any other declared source type stays committable whatever was detected.
        var canCommit = sourceType != CostSourceType.MaterialPriceList
            || (type is CommercialDocumentType.PriceList or CommercialDocumentType.SupplierPriceList or CommercialDocumentType.ManufacturerPriceList);
        if (sourceType == CostSourceType.MaterialPriceList && detectedRows == 0)
            canCommit = false;
        // Scores 0.92 when the file name itself carries a price-list, quotation or catalogue term,
        // 0.76 when the type came only from text or source type, and 0.25 for Unknown.
        var confidence = type == CommercialDocumentType.Unknown ? 0.25m : HasAny(Normalize(fileName), PriceListTerms.Concat(QuotationTerms).Concat(CatalogueTerms)) ? 0.92m : 0.76m;
        // Only type, file name, year, VAT, commit flag and confidence are filled; the other
        // profile fields stay empty or null. The advice text is set only when commit is blocked.
        return new CommercialDocumentProfile(type, fileName, string.Empty, string.Empty, string.Empty, validYear, null, null, null, string.Empty, string.Empty, vatStatus, vatPercentage, canCommit, confidence, canCommit ? string.Empty : "Confirm the document type before committing. Catalogue, quotation, PO and unknown documents are not Price Lists.");
    }

    /// <summary>
    /// Builds one row's identity from the combined category, context and description; VAT detection
    /// also reads sourceText. A missing family, role or VAT statement each adds a review issue.
    /// Confidence is a sum of fixed weights: 0.35 base, 0.28 for a family, 0.22 for a known role,
    /// 0.08 for a main size and 0.07 for PN or SDR. With all present it reaches exactly 1.00.
    /// </summary>
    public static CostCommercialIdentity AnalyzeItem(
        string description,
        string category = "",
        string familyContext = "",
        string sourceText = "",
        CostVatStatus inheritedVatStatus = CostVatStatus.NotStated,
        decimal? inheritedVatPercentage = null)
    {
        var text = Normalize($"{category} {familyContext} {description}");
        var role = ClassifyRole(text);
        var family = DetectFamily(text);
        var parent = ParentFamily(role, family, text);
        // Testing, Installation and Labor roles fall to the default and get an Unknown
        // relationship.
        var relationship = role switch
        {
            CostItemRole.CoreItem or CostItemRole.Equipment => CostRelationshipType.Core,
            CostItemRole.Fitting => CostRelationshipType.FittingFor,
            CostItemRole.Accessory => CostRelationshipType.AccessoryOf,
            CostItemRole.Component => CostRelationshipType.ComponentOf,
            CostItemRole.SparePart => CostRelationshipType.SpareFor,
            CostItemRole.Consumable => CostRelationshipType.UsedWith,
            CostItemRole.Assembly => CostRelationshipType.PartOf,
            _ => CostRelationshipType.Unknown
        };
        var sizes = StructuredSizes(text);
        var vatFromRow = DetectVat($"{sourceText} {description}");
        // Row wording overrides the inherited status, and the inherited percentage is used only
        // when the row gives no rate. So a row saying "vat excluded" with no rate, under a
        // document at 14%, reports Excluded with 14.
        var vatStatus = vatFromRow.Status == CostVatStatus.NotStated ? inheritedVatStatus : vatFromRow.Status;
        var vatPercentage = vatFromRow.Percentage ?? inheritedVatPercentage;
        var issues = new List<string>();
        if (family.Length == 0) issues.Add("Product family not verified");
        if (role == CostItemRole.Unknown) issues.Add("Item role not verified");
        if (vatStatus == CostVatStatus.NotStated) issues.Add("VAT not stated by source");
        // Examples: family and role without size or rating give 0.35 + 0.28 + 0.22 = 0.85; role
        // alone gives 0.57. The clamp never alters these sums.
        var confidence = Math.Clamp(
            0.35m +
            (family.Length > 0 ? 0.28m : 0m) +
            (role != CostItemRole.Unknown ? 0.22m : 0m) +
            (sizes.Main.Length > 0 ? 0.08m : 0m) +
            (Pn(text).Length > 0 || Sdr(text).Length > 0 ? 0.07m : 0m),
            0m,
            1m);
        // SubFamily and SpecificType hold the same detected value, and AccessoryFor repeats the
        // parent. CompatibilityFamily falls back to the item's own family when no parent is found.
        // Ratings are uppercased with spaces removed, so "schedule 40" becomes "SCH40" and "ip 65"
        // becomes "IP65".
        return new CostCommercialIdentity
        {
            ProductFamily = family,
            SubFamily = DetectSpecificType(text),
            ItemRole = role,
            ParentProductFamily = parent,
            RelationshipType = relationship,
            AccessoryFor = parent,
            CompatibilityFamily = parent.Length > 0 ? parent : family,
            SpecificType = DetectSpecificType(text),
            CanonicalEnglishDescription = CanonicalEnglish(family, role, sizes.Main, Pn(text), Sdr(text)),
            MainSize = sizes.Main,
            BranchSize = sizes.Branch,
            ConnectionSize = sizes.Connection,
            Pn = Pn(text),
            Sdr = Sdr(text),
            TechnicalClass = Find(ClassRegex(), text).ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal),
            Schedule = Find(ScheduleRegex(), text).ToUpperInvariant().Replace("SCHEDULE", "SCH", StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal),
            Current = Find(CurrentRegex(), text).ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal),
            BreakingCapacity = Find(BreakingCapacityRegex(), text).ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal),
            IpRating = Find(IpRegex(), text).ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal),
            VatStatus = vatStatus,
            VatPercentage = vatPercentage,
            Confidence = confidence,
            ReviewIssues = issues
        };
    }

    public static CostItemRole ClassifyRole(string description)
    {
        // The tests run in priority order and the first hit wins. Services, spares, consumables
        // and assemblies are tested before fittings, and fittings before equipment and core items.
        // So "pump spare part" is a SparePart and "pipe elbow" is a Fitting. Matching is by
        // substring, so short terms such as "fan" also match inside longer words; "tee" must be a
        // whole word, so "steel" is no tee.
        var text = Normalize(description);
        if (Has(text, "testing service", "commissioning service", "خدمات الاختبار")) return CostItemRole.Testing;
        if (Has(text, "installation service", "اعمال التركيب")) return CostItemRole.Installation;
        if (Has(text, "labor only", "labour only", "مصنعيه فقط")) return CostItemRole.Labor;
        if (Has(text, "spare part", "replacement part", "قطع غيار", "قطعه غيار")) return CostItemRole.SparePart;
        if (Has(text, "consumable", "refrigerant", "sealant", "adhesive", "freon", "فريون", "لاصق")) return CostItemRole.Consumable;
        if (Has(text, "assembly", "complete set", "طقم كامل", "مجموعه كامله")) return CostItemRole.Assembly;
        // Boxes are settled as Component before the fitting and core checks, so "valve box" never
        // becomes a CoreItem valve.
        if (Has(text, "junction box", "back box", "valve box", "terminal box", "علبه توصيل", "بوكس محبس", "صندوق محبس")) return CostItemRole.Component;
        if (HasToken(text, "tee") || HasToken(text, "tees") || Has(text, "elbow", "reducer", "socket", "coupler", "coupling", "bend", "union", "nipple", "cross fitting", "كوع", "مشترك", "جلبه", "جلبة", "لاكور", "نقاص", "رديوسر", "وصله مواسير", "طبه", "طبة", "سداده", "سدادة", "تي لحام"))
            return CostItemRole.Fitting;
        // Accessories are decided before equipment, so "pump anti vibration" is an Accessory; the
        // bare word "accessory" catches remaining cases.
        if (Has(text, "cable gland", "cable lug", "termination kit", "cable joint", "pipe clamp", "tray support", "fixing kit", "anti vibration", "flexible connector", "conduit accessory", "tray accessory", "جلاند", "ترامل", "قفيز", "حامل", "طقم تثبيت", "اكسسوار", "accessory"))
            return CostItemRole.Accessory;
        if (Has(text, "pump", "fan", "fcu", "ahu", "air handling unit", "chiller", "boiler", "distribution board", "panel", "transformer", "generator", "مضخه", "مروحه", "لوحه كهرباء"))
            return CostItemRole.Equipment;
        // Both this check and the next return CoreItem, and both run only after equipment, so
        // "panel switch" is Equipment.
        if (Has(text, "mccb", "mcb", "contactor", "circuit breaker", "switch", "socket outlet", "قاطع", "كونتاكتور"))
            return CostItemRole.CoreItem;
        if (Has(text, "valve", "damper", "pipe", "cable", "conduit", "cable tray", "duct", "wc", "basin", "mixer", "fixture", "fire extinguisher", "محبس", "صمام", "ماسور", "مواسير", "انبوب", "انابيب", "كابل", "مواسير كهرباء", "تراي", "دكت", "حوض", "خلاط", "طفايه"))
            return CostItemRole.CoreItem;
        return CostItemRole.Unknown;
    }

    /// <summary>
    /// Compares only what both sides carry: an unknown role or an empty attribute on either side
    /// never blocks a match, and text compares case-insensitively. Checking stops at the first
    /// conflict, which alone is reported; a match leaves reason empty. Example: MainSize "25 mm"
    /// passes against "" but fails against "32 mm". Connection size, schedule, current, breaking
    /// capacity and IP rating are not compared.
    /// </summary>
    public static bool CanBeExactMatch(CostCommercialIdentity query, CostCommercialIdentity candidate, out string reason)
    {
        if (query.ItemRole != CostItemRole.Unknown && candidate.ItemRole != CostItemRole.Unknown && query.ItemRole != candidate.ItemRole)
        { reason = $"Item role conflict: {query.ItemRole} != {candidate.ItemRole}."; return false; }
        if (Different(query.ProductFamily, candidate.ProductFamily)) { reason = $"Product family conflict: {query.ProductFamily} != {candidate.ProductFamily}."; return false; }
        if (Different(query.MainSize, candidate.MainSize)) { reason = $"Main size conflict: {query.MainSize} != {candidate.MainSize}."; return false; }
        if (Different(query.BranchSize, candidate.BranchSize)) { reason = $"Branch size conflict: {query.BranchSize} != {candidate.BranchSize}."; return false; }
        if (Different(query.Pn, candidate.Pn)) { reason = $"PN conflict: {query.Pn} != {candidate.Pn}."; return false; }
        if (Different(query.Sdr, candidate.Sdr)) { reason = $"SDR conflict: {query.Sdr} != {candidate.Sdr}."; return false; }
        if (Different(query.TechnicalClass, candidate.TechnicalClass)) { reason = $"Class conflict: {query.TechnicalClass} != {candidate.TechnicalClass}."; return false; }
        reason = string.Empty; return true;
    }

    /// <summary>
    /// Wording is read from Normalize output. The rate is read from a separate copy that is
    /// compatibility-folded, has its digits westernized and is lowercased; the rate pattern itself
    /// allows either letter form in its Arabic words. Inclusion wins when both inclusion and
    /// exclusion appear. A rate with no wording gives OtherRate, e.g. "vat 5%" yields (OtherRate,
    /// 5); neither gives (NotStated, null).
    /// </summary>
    public static (CostVatStatus Status, decimal? Percentage) DetectVat(string value)
    {
        var text = Normalize(value);
        // The full Arabic VAT phrase, or all three listed fragments anywhere in the text, marks
        // that VAT is discussed. Only then do the general qualifiers below count toward inclusion
        // or exclusion.
        var vatWithAmount = Has(text, "ضريبه القيمه المضافه") || (Has(text, "ضريبه") && Has(text, "قيمه") && Has(text, "مضاف"));
        var hasExcludedQualifier = vatWithAmount && Has(text, "غير شامل", "لا تشمل", "بدون ضريبه");
        // Each negated Arabic phrase contains its positive form as a substring, so the positive
        // forms are ignored when a negated form is present.
        var included = Has(text, "vat included", "including vat", "inclusive of vat", "الاسعار شامله الضريبه") || (Has(text, "شامل ضريبه", "شامله ضريبه") && !Has(text, "غير شامل ضريبه", "غير شامله ضريبه")) || (vatWithAmount && Has(text, "شامل", "شامله") && !hasExcludedQualifier);
        var excluded = Has(text, "vat excluded", "excluding vat", "exclusive of vat", "غير شامل ضريبه", "غير شامله ضريبه", "لا تشمل ضريبه", "الاسعار غير شامله الضريبه") || hasExcludedQualifier;
        var normalizedValue = TextNormalizer.WesternizeDigits(value.Normalize(NormalizationForm.FormKC)).ToLowerInvariant();
        var rateMatch = VatRateRegex().Match(normalizedValue);
        // Parsing is culture-invariant, so "14.5" reads as 14.5 in any locale; a failed parse
        // leaves the percentage null.
        decimal? percentage = rateMatch.Success && decimal.TryParse(rateMatch.Groups["rate"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) ? rate : null;
        if (included) return (CostVatStatus.Included, percentage);
        if (excluded) return (CostVatStatus.Excluded, percentage);
        return percentage.HasValue ? (CostVatStatus.OtherRate, percentage) : (CostVatStatus.NotStated, null);
    }

    /// <summary>
    /// The first match wins, so specific families come before the generic words inside them. "cable
    /// tray" and cable accessories are tested before "cable", PPR before the bare "pp" token, and
    /// "fan coil" and "air handling" before "fan". "copper pipe" comes before the final catch-all
    /// "pipe". An empty result makes AnalyzeItem record that the family is not verified.
    /// </summary>
    private static string DetectFamily(string text)
    {
        if (Has(text, "mccb", "moulded case circuit breaker", "molded case circuit breaker")) return "MCCB";
        if (Has(text, "mcb", "miniature circuit breaker")) return "MCB";
        if (Has(text, "contactor", "كونتاكتور")) return "CONTACTOR";
        if (Has(text, "fire alarm", "كاشف دخان", "انذار حريق")) return "FIRE ALARM";
        if (Has(text, "cctv", "surveillance camera", "كاميرا مراقبه")) return "CCTV";
        if (Has(text, "cable gland", "cable lug", "termination kit", "cable joint", "جلاند", "ترامل")) return "CABLE ACCESSORY";
        if (Has(text, "cable tray", "tray bend", "tray tee", "تراي")) return "CABLE TRAY";
        if (Has(text, "conduit", "electrical pipe", "مواسير كهرباء")) return "CONDUIT";
        if (Has(text, "cable", "كابل")) return "CABLE";
        if (Has(text, "ppr", "pp-r", "pp r", "polypropylene", "بولي بروبلين", "بولى بروبلين", "بروبلين بولي", "بروبلين بولى")) return "PPR PIPE SYSTEM";
        // "pp" must be a whole token and must appear with a pipe or fitting word, so it is not
        // picked out of longer words.
        if (HasToken(text, "pp") && Has(text, "pipe", "ماسور", "مواسير", "انبوب", "انابيب", "كوع", "مشترك", "جلبه", "جلبة", "وصله")) return "PP PIPE SYSTEM";
        if (Has(text, "upvc", "u.p.v.c")) return "UPVC PIPE SYSTEM";
        if (Has(text, "hdpe")) return "HDPE PIPE SYSTEM";
        if (Has(text, "copper pipe", "copper tube", "ماسوره نحاس", "مواسير نحاس")) return "COPPER PIPE SYSTEM";
        if (Has(text, "valve", "محبس", "صمام")) return "VALVE";
        if (Has(text, "duct", "دكت")) return "DUCT SYSTEM";
        if (Has(text, "fan coil", "fcu")) return "FCU";
        if (Has(text, "air handling", "ahu")) return "AHU";
        if (Has(text, "fan", "مروحه")) return "FAN";
        if (Has(text, "pump", "مضخه")) return "PUMP";
        if (Has(text, "distribution board", "panel", "لوحه كهرباء")) return "DISTRIBUTION BOARD";
        if (Has(text, "wc", "water closet", "basin", "mixer", "sanitary fixture", "حوض", "خلاط", "مرحاض")) return "SANITARY FIXTURE";
        if (Has(text, "pipe", "ماسور", "مواسير", "انبوب", "انابيب")) return "PIPE SYSTEM";
        return string.Empty;
    }

    /// <summary>
    /// Core items and equipment are their own parent. For other roles the parent comes from context
    /// words, e.g. "cable gland" belongs to CABLE and anything mentioning "tray" to CABLE TRAY.
    /// Pipe-system families keep their own family, and the family is also the final fallback.
    /// </summary>
    private static string ParentFamily(CostItemRole role, string family, string text)
    {
        if (role is CostItemRole.CoreItem or CostItemRole.Equipment) return family;
        if (Has(text, "cable gland", "cable lug", "termination kit", "cable joint", "جلاند", "ترامل")) return "CABLE";
        if (Has(text, "tray", "تراي")) return "CABLE TRAY";
        if (Has(text, "conduit", "junction box", "علبه توصيل")) return "CONDUIT";
        if (family.EndsWith("PIPE SYSTEM", StringComparison.Ordinal)) return family;
        if (Has(text, "duct", "damper", "flexible connector", "دكت")) return "DUCT SYSTEM";
        if (Has(text, "fixture", "basin", "wc", "حوض", "مرحاض")) return "SANITARY FIXTURE";
        return family;
    }

    /// <summary>
    /// Checks the table in order and returns the first type with a matching term. The text is
    /// padded with spaces so " tee " matches a whole word even at the start or end. Terms are
    /// compared ordinally as written, not through Normalize.
    /// </summary>
    private static string DetectSpecificType(string text)
    {
        foreach (var (type, terms) in new[]
        {
            ("90 DEGREE ELBOW", new[] { "90 elbow", "elbow 90", "كوع 90" }),
            ("45 DEGREE ELBOW", new[] { "45 elbow", "elbow 45", "كوع 45" }),
            ("TEE", new[] { " tee ", "مشترك" }),
            ("REDUCER", new[] { "reducer", "نقاص", "رديوسر" }),
            ("COUPLER", new[] { "coupler", "coupling", "جلبه", "جلبة" }),
            ("CABLE GLAND", new[] { "cable gland", "جلاند" }),
            ("CABLE LUG", new[] { "cable lug", "ترامل" }),
            ("JUNCTION BOX", new[] { "junction box", "علبه توصيل" }),
            ("BUTTERFLY VALVE", new[] { "butterfly valve", "محبس فراشه" }),
            ("GATE VALVE", new[] { "gate valve", "محبس بوابه" }),
            ("CHECK VALVE", new[] { "check valve", "non return valve", "محبس عدم رجوع" })
        })
            if (terms.Any(term => $" {text} ".Contains(term, StringComparison.Ordinal))) return type;
        return string.Empty;
    }

    /// <summary>
    /// Patterns run from most to least specific. Fractions go first because MultiSizeRegex also
    /// accepts "/" and would read "3/4 inch" as two sizes. Examples: "110 x 1/2"" gives main "110
    /// mm" and branch "1/2 in"; "3/4 inch" gives main "3/4 in"; "110 x 90 x 63" gives three mm
    /// sizes. Otherwise up to three distinct sizes with units are taken in order of appearance.
    /// </summary>
    private static (string Main, string Branch, string Connection) StructuredSizes(string text)
    {
        var mixed = MixedMetricFractionRegex().Match(text);
        if (mixed.Success) return (Size(mixed.Groups["a"].Value, "mm"), mixed.Groups["fraction"].Value.Replace(" ", string.Empty, StringComparison.Ordinal) + " in", string.Empty);
        var fractionalInches = FractionalInchRegex().Match(text);
        if (fractionalInches.Success) return (fractionalInches.Groups["fraction"].Value.Replace(" ", string.Empty, StringComparison.Ordinal) + " in", string.Empty, string.Empty);
        var multi = MultiSizeRegex().Match(text);
        if (multi.Success)
            return (Size(multi.Groups["a"].Value, multi.Groups["ua"].Value), Size(multi.Groups["b"].Value, multi.Groups["ub"].Value), Size(multi.Groups["c"].Value, multi.Groups["uc"].Value));
        var values = SingleSizeRegex().Matches(text).Select(match => Size(match.Groups["value"].Value, match.Groups["unit"].Value)).Distinct(StringComparer.Ordinal).Take(3).ToArray();
        return (values.ElementAtOrDefault(0) ?? string.Empty, values.ElementAtOrDefault(1) ?? string.Empty, values.ElementAtOrDefault(2) ?? string.Empty);
    }
    /// <summary>
    /// Any unit other than inch or a double quote, empty included, is reported as mm: ("25", "")
    /// gives "25 mm", while ("2", "\"") gives "2 in".
    /// </summary>
    private static string Size(string value, string unit) => ($"{value} {(unit.Contains("inch", StringComparison.OrdinalIgnoreCase) || unit.Contains('"') ? "in" : "mm")}").Trim();
    private static string Pn(string text) => Find(PnRegex(), text).ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
    private static string Sdr(string text) => Find(SdrRegex(), text).ToUpperInvariant().Replace(" ", string.Empty, StringComparison.Ordinal);
    /// <summary>
    /// Joins family, role name and attributes, dropping empties; CoreItem adds no role word.
    /// Examples: VALVE, CoreItem, "50 mm", "PN16" gives "VALVE 50 mm PN16"; a PPR Fitting at "25
    /// mm" gives "PPR PIPE SYSTEM FITTING 25 mm".
    /// </summary>
    private static string CanonicalEnglish(string family, CostItemRole role, params string[] attributes)
        => string.Join(' ', new[] { family, role == CostItemRole.CoreItem ? string.Empty : role.ToString().ToUpperInvariant() }.Concat(attributes).Where(value => value.Length > 0));

    private static bool LooksLikePriceTable(string text)
    {
        var normalized = Normalize(text);
        return Has(normalized, "description", "item", "الوصف", "البيان") && Has(normalized, "price", "rate", "السعر", "سعر الوحده");
    }
    /// <summary>
    /// An empty value on either side is treated as unknown and never counts as a difference.
    /// </summary>
    private static bool Different(string left, string right) => left.Length > 0 && right.Length > 0 && !left.Equals(right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Terms are normalized on each call so they match text that went through Normalize; this is an
    /// ordinal substring test, not a word test.
    /// </summary>
    private static bool HasAny(string text, IEnumerable<string> values) => values.Any(value => text.Contains(Normalize(value), StringComparison.Ordinal));
    private static bool Has(string text, params string[] values) => values.Any(value => text.Contains(Normalize(value), StringComparison.Ordinal));
    /// <summary>
    /// Matches the normalized term only as a whole whitespace-delimited token. A match running past
    /// 200 ms throws a timeout exception instead of hanging.
    /// </summary>
    private static bool HasToken(string text, string value) => Regex.IsMatch(text, $@"(?:^|\s){Regex.Escape(Normalize(value))}(?:\s|$)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
    private static string Find(Regex regex, string text) => regex.Match(text).Value;
    /// <summary>
    /// Digits are westernized before the description normalizer runs. Then ة is replaced by ه and
    /// whitespace runs collapse to one space, so terms and text compare in the same form.
    /// </summary>
    private static string Normalize(string value)
        => Regex.Replace(MepDescriptionNormalizer.Normalize(TextNormalizer.WesternizeDigits(value)).Replace("ة", "ه", StringComparison.Ordinal), @"\s+", " ").Trim();

    /// <summary>
    /// All patterns here use a 200 ms match timeout.
    /// </summary>
    [GeneratedRegex(@"\b(?:19|20)\d{2}\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex YearRegex();
    [GeneratedRegex(@"\bpn\s*\d+(?:\.\d+)?\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex PnRegex();
    [GeneratedRegex(@"\bsdr\s*\d+(?:\.\d+)?\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex SdrRegex();
    [GeneratedRegex(@"\bclass\s*[a-z0-9.]+\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex ClassRegex();
    [GeneratedRegex(@"\b(?:sch|schedule)\s*\d+(?:\.\d+)?\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex ScheduleRegex();
    /// <summary>
    /// Current and breaking capacity differ by the "k". "63 a" is a current. In "25 ka" the "k"
    /// sits between number and "a", so it reads only as a breaking capacity.
    /// </summary>
    [GeneratedRegex(@"\b\d+(?:\.\d+)?\s*a\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex CurrentRegex();
    [GeneratedRegex(@"\b\d+(?:\.\d+)?\s*ka\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex BreakingCapacityRegex();
    [GeneratedRegex(@"\bip\s*\d{2,3}\b", RegexOptions.IgnoreCase, 200)]
    private static partial Regex IpRegex();
    /// <summary>
    /// Two alternatives share the rate group. One is a VAT word, optionally the full Arabic phrase,
    /// then up to 30 non-digit characters, a number and %. The other is a number and % followed
    /// within 10 non-letter, non-digit characters by a VAT word. So "vat @ 14%" and "14% vat" both
    /// yield 14. NonBacktracking keeps matching time linear.
    /// </summary>
    [GeneratedRegex(@"(?:(?:vat|ضريب[هة](?: القيم[هة] المضاف[هة])?)[^0-9]{0,30}(?<rate>\d+(?:\.\d+)?)\s*%|(?<rate>\d+(?:\.\d+)?)\s*%[^\p{L}\d]{0,10}(?:vat|ضريب[هة]))", RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, 200)]
    private static partial Regex VatRateRegex();
    [GeneratedRegex(@"(?<a>\d+(?:\.\d+)?)\s*(?<ua>mm|inch|"")?\s*[x×/]\s*(?<b>\d+(?:\.\d+)?)\s*(?<ub>mm|inch|"")?(?:\s*[x×/]\s*(?<c>\d+(?:\.\d+)?)\s*(?<uc>mm|inch|"")?)?", RegexOptions.IgnoreCase, 200)]
    private static partial Regex MultiSizeRegex();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?<unit>mm|inch|"")", RegexOptions.IgnoreCase, 200)]
    private static partial Regex SingleSizeRegex();
    [GeneratedRegex(@"(?<a>\d+(?:\.\d+)?)\s*(?:mm)?\s*[x×]\s*(?<fraction>\d+\s*/\s*\d+)\s*(?:""|inch)", RegexOptions.IgnoreCase, 200)]
    private static partial Regex MixedMetricFractionRegex();
    [GeneratedRegex(@"(?<fraction>\d+\s*/\s*\d+)\s*(?:""|inch)", RegexOptions.IgnoreCase, 200)]
    private static partial Regex FractionalInchRegex();

    /// <summary>
    /// Collects every problem instead of stopping at the first. With any issue the confidence is
    /// capped at 0.59, below the 0.8 threshold, so review is always required. Without issues it is
    /// clamped to 0–1 and still flagged below 0.8.
    /// </summary>
    public static CommercialValidationResult ValidateCommercialRow(
        string description,
        string unit,
        string currency,
        decimal? quantity,
        decimal? rate,
        decimal? amount,
        decimal? vat,
        decimal confidence,
        string sourceText = "")
    {
        var issues = new List<string>();

        if (string.IsNullOrWhiteSpace(description))
            issues.Add("Description is missing.");

        if (!rate.HasValue)
            issues.Add("Unit price is missing or ambiguous.");

        // A null rate makes this comparison false, so a missing price is reported only once.
        // Negative prices pass when the source text mentions a credit note.
        if (rate < 0 && !Normalize(sourceText).Contains("credit", StringComparison.Ordinal) && !Normalize(sourceText).Contains("اشعار دائن", StringComparison.Ordinal))
            issues.Add("Negative unit price without an explicit credit note.");

        if (quantity < 0)
            issues.Add("Negative quantity requires review.");

        // Null VAT is accepted; only a supplied value outside 0–100 is reported.
        if (vat.HasValue && (vat < 0 || vat > 100))
            issues.Add("VAT percentage is outside 0–100%.");

        if (quantity.HasValue && rate.HasValue && amount.HasValue)
        {
            var expected = quantity.Value * rate.Value;
            // The allowed gap is 0.5% of the expected total, never below 0.02. Example: 10 × 12.50
            // = 125 with tolerance 0.625, so a source total of 125.50 passes and 126 is reported.
            var tolerance = Math.Max(0.02m, Math.Abs(expected) * 0.005m);
            if (Math.Abs(expected - amount.Value) > tolerance)
            {
                issues.Add(
                    $"Quantity × unit price = {expected.ToString("0.##", CultureInfo.InvariantCulture)}, but the source line total is {amount.Value.ToString("0.##", CultureInfo.InvariantCulture)}. Check discount/tax and row association.");
            }
        }

        // Only these ten codes, after NormalizeCurrency, count as recognized.
        var normalizedCurrency = CostTechnicalNormalizer.NormalizeCurrency(currency);
        if (normalizedCurrency is not ("EGP" or "EUR" or "SAR" or "AED" or "USD" or "KWD" or "QAR" or "OMR" or "BHD" or "GBP"))
            issues.Add("Currency is missing or not recognized.");

        if (string.IsNullOrWhiteSpace(unit))
            issues.Add("Unit is missing.");

        // Example: 0.95 with one issue becomes 0.59, and 1.2 with no issues becomes 1. The cap
        // only lowers values, so a negative confidence with issues stays negative.
        var clamped = issues.Count > 0
            ? Math.Min(confidence, 0.59m)
            : Math.Clamp(confidence, 0m, 1m);

        return new CommercialValidationResult(
            clamped,
            issues,
            issues.Count > 0 || clamped < 0.8m);
    }

    /// <summary>
    /// DiscountSheet, Unknown and any type not listed return the caller's fallback.
    /// </summary>
    public static CostSourceType SourceTypeFor(CommercialDocumentType type, CostSourceType fallback)
        => type switch
        {
            CommercialDocumentType.PriceList or CommercialDocumentType.ManufacturerPriceList or CommercialDocumentType.SupplierPriceList => CostSourceType.MaterialPriceList,
            CommercialDocumentType.Quotation => CostSourceType.Quotation,
            CommercialDocumentType.CommercialOffer => CostSourceType.SupplierOffer,
            CommercialDocumentType.Invoice => CostSourceType.Invoice,
            CommercialDocumentType.PaymentOrder => CostSourceType.PaymentOrder,
            CommercialDocumentType.PurchaseOrder => CostSourceType.PurchaseOrder,
            CommercialDocumentType.Specification => CostSourceType.Specification,
            CommercialDocumentType.TechnicalSubmittal => CostSourceType.TechnicalSubmittal,
            CommercialDocumentType.Catalogue or CommercialDocumentType.TechnicalCatalogue or CommercialDocumentType.DataSheet or CommercialDocumentType.ProductGuide => CostSourceType.ProductCatalogue,
            _ => fallback
        };

    /// <summary>
    /// Rebuilds text lines from word positions on each page and keeps each line that names a
    /// requirement category, as one record per line. Each record gets a fresh random id, so
    /// repeated runs on the same file produce different ids.
    /// </summary>
    public static IReadOnlyList<TechnicalRequirement> ExtractRequirements(string file, string hash, IEnumerable<DocumentPageLayout> pages)
    {
        var requirements = new List<TechnicalRequirement>();
        foreach (var page in pages)
        {
            // Words are bucketed by Top/8 rounded to the nearest integer, with ties to even, then
            // sorted left to right. Tops 96 and 99 give 12 and 12.375, both rounding to 12, so
            // they share a line. Top 101 gives 12.625, which rounds to 13 and starts a new line.
            var lines = page.Words
                .GroupBy(word => Math.Round(word.Bounds.Top / 8d))
                .OrderBy(group => group.Key)
                .Select(group => string.Join(' ', group.OrderBy(word => word.Bounds.Left).Select(word => word.Text)))
                .ToArray();
            // A page without positioned words falls back to its raw text split on line breaks,
            // with blank lines dropped.
            if (lines.Length == 0) lines = page.RawText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index];
                var normalized = Normalize(line);
                // Categories are tested in order and the first wins, so a line about pressure
                // testing is Testing, not Pressure Class. "iso " needs its trailing space, so
                // "isolation" is not taken as a standard.
                var type =
                    Has(normalized, "approved manufacturers", "acceptable manufacturers", "approved brands", "المصنعين المعتمدين", "الماركات المعتمده") ? "Approved Manufacturers" :
                    Has(normalized, "testing", "commissioning", "اختبار", "اختبارات") ? "Testing" :
                    Has(normalized, "insulation", "العزل") ? "Insulation" :
                    Has(normalized, "fire rating", "fire resistance", "مقاومه الحريق") ? "Fire Rating" :
                    Has(normalized, "standard", "astm", "bs en", "iso ", "nfpa", "المواصفات") ? "Standard" :
                    Has(normalized, "pressure", "pn ", "pn20", "ضغط") ? "Pressure Class" :
                    Has(normalized, "shall", "must", "يجب", "يلزم") ? "Technical Requirement" : "";
                if (type.Length == 0) continue;
                // An approved-manufacturers heading keeps itself and the next three lines, joined
                // by newlines. Those following lines are still examined on their own later in the
                // loop.
                if (type == "Approved Manufacturers") line = string.Join("\n", lines.Skip(index).Take(4));
                // The family comes from this line's text alone, and the parser version tags every
                // record.
                requirements.Add(new(Guid.NewGuid().ToString("N"), file, hash, page.PageNumber, type, line, DetectFamily(Normalize(line)), ParserVersion));
            }
        }

        return requirements;
    }

    /// <summary>
    /// Terms are stored raw and normalized when compared. They serve both type detection and the
    /// file-name confidence in ClassifyDocument.
    /// </summary>
    private static readonly string[] PriceListTerms = ["price list", "pricelist", "قائمه اسعار", "قائمة اسعار", "قائمة الأسعار", "لائحه اسعار"];
    private static readonly string[] QuotationTerms = ["quotation", "quote", "commercial offer", "financial offer", "عرض سعر", "عرض اسعار"];
    private static readonly string[] CatalogueTerms = ["catalogue", "catalog", "product guide", "technical handbook", "data sheet", "datasheet", "كتالوج", "دليل المنتجات"];
}
