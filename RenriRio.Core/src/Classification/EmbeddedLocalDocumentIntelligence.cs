/*
 * Classifies commercial price documents and regions within them offline by running five small text
 * models, each built from the labelled English and Arabic phrases below when an instance is
 * constructed. AnalyzeDocument and AnalyzeRegion build one feature string from the context, ask
 * the relevant models for a label and confidence, and keep each label only when it clears a fixed
 * threshold. An explicit VAT statement found by CommercialPriceIntelligenceEngine.DetectVat always
 * overrides the VAT model. After construction, prediction only reads the model dictionaries, so
 * calls do not depend on order or on earlier calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// Real, compact, offline CPU n-gram classifier. Weights are embedded in source,
/// inference is deterministic, no native DLL/CUDA/model file is required.
/// </summary>
public sealed partial class EmbeddedLocalDocumentIntelligence : ILocalDocumentIntelligence
{
    /// <summary>
    /// Reported as ModelVersion and written into every result, so one string identifies which
    /// embedded weights produced it.
    /// </summary>
    public const string Version = "mep-document-cosine-bilingual-2026.09-v1";
    public string Runtime => "Managed CPU cosine n-gram inference";
    public string ModelVersion => Version;
    /// <summary>
    /// The total covers only the per-label feature tables, at about 2 bytes per key character plus
    /// 8 per entry, so it is an estimate and not measured memory.
    /// </summary>
    public long ApproximateModelSizeBytes => _regions.SizeBytes + _documents.SizeBytes + _families.SizeBytes + _roles.SizeBytes + _vat.SizeBytes;
    public bool IsAvailable => true;

    /// <summary>
    /// Document scope leaves region, family, role and relation empty or Unknown. The document type
    /// is kept only at 0.68 or above, and the result confidence is the larger of the document and
    /// VAT confidences.
    /// </summary>
    public LocalDocumentIntelligenceResult AnalyzeDocument(LocalDocumentContext context)
    {
        var text = FeatureText(context, documentScope: true);
        var document = _documents.Predict(text);
        var vat = _vat.Predict(text);
        // Header text is left out of rule-based detection here, unlike region scope. The VAT
        // percentage always comes from this detection, even when the model supplies the status.
        var detectedVat = CommercialPriceIntelligenceEngine.DetectVat(context.RawText + " " + context.NearbyText);
        // If detection finds nothing, the model's VAT label is used only at 0.84 or above. For
        // example, Included at 0.90 is kept, while Included at 0.80 becomes NotStated.
        var finalVat = detectedVat.Status != CostVatStatus.NotStated
            ? detectedVat.Status
            : vat.Confidence >= 0.84m ? vat.Label : CostVatStatus.NotStated;
        return new LocalDocumentIntelligenceResult(
            LocalDocumentRegionKind.Unknown,
            document.Confidence >= 0.68m ? document.Label : CommercialDocumentType.Unknown,
            string.Empty,
            CostItemRole.Unknown,
            string.Empty,
            finalVat,
            detectedVat.Percentage,
            Math.Max(document.Confidence, vat.Confidence),
            document.Confidence >= 0.68m || finalVat != CostVatStatus.NotStated,
            ModelVersion,
            $"document={document.Label}:{document.Confidence:0.000}; vat={finalVat}:{vat.Confidence:0.000}");
    }

    /// <summary>
    /// Region scope runs all five models on text that carries position and layout marker tokens.
    /// Its document (0.72) and VAT (0.86) thresholds are stricter than at document scope.
    /// </summary>
    public LocalDocumentIntelligenceResult AnalyzeRegion(LocalDocumentContext context)
    {
        var text = FeatureText(context, documentScope: false);
        var region = _regions.Predict(text);
        var document = _documents.Predict(text);
        var family = _families.Predict(text);
        var role = _roles.Predict(text);
        var vat = _vat.Predict(text);
        var detectedVat = CommercialPriceIntelligenceEngine.DetectVat(
            context.RawText + " " + context.HeaderText + " " + context.NearbyText);
        // A family below 0.70 yields an empty name, which also makes RelatedTo return empty
        // whatever the role.
        var familyName = family.Confidence >= 0.70m ? FamilyName(family.Label) : string.Empty;
        var localRole = role.Confidence >= 0.62m ? role.Label : CostItemRole.Unknown;
        var relatedTo = RelatedTo(localRole, familyName);
        var finalVat = detectedVat.Status != CostVatStatus.NotStated
            ? detectedVat.Status
            : vat.Confidence >= 0.86m ? vat.Label : CostVatStatus.NotStated;
        // Region, document and VAT confidences do not feed the overall confidence.
        var overall = Math.Max(family.Confidence, role.Confidence);
        // This is true only when something was recognised and the layout is weak. For example, a
        // family found on a native page with geometry 0.95 and header text "Size" gives false,
        // while the same page with geometry 0.75 gives true.
        var fallback = (familyName.Length > 0 || localRole != CostItemRole.Unknown || finalVat != CostVatStatus.NotStated)
            && (context.IsScanned || context.GeometryConfidence < 0.80m || context.HeaderText.Length == 0);
        return new LocalDocumentIntelligenceResult(
            region.Confidence >= 0.62m ? region.Label : LocalDocumentRegionKind.Unknown,
            document.Confidence >= 0.72m ? document.Label : CommercialDocumentType.Unknown,
            familyName,
            localRole,
            relatedTo,
            finalVat,
            detectedVat.Percentage,
            overall,
            fallback,
            ModelVersion,
            $"region={region.Label}:{region.Confidence:0.000}; family={family.Label}:{family.Confidence:0.000}; role={role.Label}:{role.Confidence:0.000}");
    }

    /// <summary>
    /// Each instance trains its own five models once from the static phrase tables.
    /// </summary>
    private readonly CategoricalTextModel<LocalDocumentRegionKind> _regions = new(RegionTraining());
    private readonly CategoricalTextModel<CommercialDocumentType> _documents = new(DocumentTraining());
    private readonly CategoricalTextModel<LocalFamily> _families = new(FamilyTraining());
    private readonly CategoricalTextModel<CostItemRole> _roles = new(RoleTraining());
    private readonly CategoricalTextModel<CostVatStatus> _vat = new(VatTraining());

    /// <summary>
    /// Text, header, nearby text and column names are joined with spaces. Region scope also appends
    /// marker words matching those used in the training phrases, so layout can sway the scores.
    /// </summary>
    private static string FeatureText(LocalDocumentContext context, bool documentScope)
    {
        var builder = new StringBuilder();
        builder.Append(context.RawText).Append(' ')
            .Append(context.HeaderText).Append(' ')
            .Append(context.NearbyText).Append(' ')
            .AppendJoin(' ', context.ColumnNames);
        if (!documentScope)
        {
            // A non-positive page height gives a ratio of 0, which counts as top. For example,
            // CenterY 100 on a height of 800 gives 0.125, which is below 0.18, so the region is
            // top.
            var vertical = context.PageHeight <= 0 ? 0 : context.Bounds.CenterY / context.PageHeight;
            builder.Append(vertical < 0.18 ? " __top_region__" : vertical > 0.84 ? " __bottom_region__" : " __middle_region__");
            builder.Append(context.IsScanned ? " __scanned__" : " __native__");
            builder.Append(context.ColumnNames.Count >= 2 ? " __columns_present__" : " __columns_missing__");
            // Any two digits anywhere in the raw text mark a numeric row. For example, "25 mm"
            // qualifies.
            builder.Append(context.RawText.Count(char.IsDigit) >= 2 ? " __numeric_row__" : " __text_row__");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Core, equipment, fitting, accessory, component and spare-part roles all relate to the
    /// detected family name. Consumable, assembly and unknown roles relate to nothing.
    /// </summary>
    private static string RelatedTo(CostItemRole role, string family) => role switch
    {
        CostItemRole.CoreItem or CostItemRole.Equipment => family,
        CostItemRole.Fitting or CostItemRole.Accessory or CostItemRole.Component or CostItemRole.SparePart => family,
        _ => string.Empty
    };

    /// <summary>
    /// Unknown maps to an empty string, which callers treat as no family.
    /// </summary>
    private static string FamilyName(LocalFamily family) => family switch
    {
        LocalFamily.Ppr => "PPR PIPE SYSTEM",
        LocalFamily.Upvc => "UPVC PIPE SYSTEM",
        LocalFamily.Hdpe => "HDPE PIPE SYSTEM",
        LocalFamily.CopperPipe => "COPPER PIPE SYSTEM",
        LocalFamily.Valve => "VALVE",
        LocalFamily.Cable => "CABLE",
        LocalFamily.CableTray => "CABLE TRAY",
        LocalFamily.Conduit => "CONDUIT",
        LocalFamily.HvacEquipment => "HVAC EQUIPMENT",
        LocalFamily.FireEquipment => "FIRE PROTECTION EQUIPMENT",
        LocalFamily.SanitaryFixture => "SANITARY FIXTURE",
        _ => string.Empty
    };

    /// <summary>
    /// Used only as the family model's label and turned into display text through FamilyName.
    /// </summary>
    private enum LocalFamily { Unknown, Ppr, Upvc, Hdpe, CopperPipe, Valve, Cable, CableTray, Conduit, HvacEquipment, FireEquipment, SanitaryFixture }

    /// <summary>
    /// Each tuple is one training document. The marker words must match those FeatureText appends,
    /// because a marker that is never appended contributes nothing to a score.
    /// </summary>
    private static IEnumerable<(LocalDocumentRegionKind Label, string Text)> RegionTraining() =>
    [
        (LocalDocumentRegionKind.DocumentTitle, "price list catalogue quotation product guide company edition revision __top_region__"),
        (LocalDocumentRegionKind.DocumentTitle, "قائمة اسعار كتالوج عرض سعر اصدار __top_region__"),
        (LocalDocumentRegionKind.CommercialNote, "prices include vat tax included valid until discount commercial terms"),
        (LocalDocumentRegionKind.CommercialNote, "الاسعار شاملة ضريبة القيمة المضافة صالح حتى خصم"),
        (LocalDocumentRegionKind.SectionHeader, "cold water drainage fire fighting air conditioning electrical system section"),
        (LocalDocumentRegionKind.SectionHeader, "مياه باردة صرف صحي حريق تكييف كهرباء قسم"),
        (LocalDocumentRegionKind.ProductCardHeader, "ppr pipes pn16 sdr7.4 dimensions product family __text_row__"),
        (LocalDocumentRegionKind.ProductCardHeader, "مواسير مياه باردة pn10 sdr11 منتج"),
        (LocalDocumentRegionKind.TableHeader, "description code size unit price rate dimension __columns_present__"),
        (LocalDocumentRegionKind.TableHeader, "الوصف الكود المقاس الوحدة السعر"),
        (LocalDocumentRegionKind.ItemRow, "elbow 25 mm 040905051 56.30 ea __numeric_row__ __middle_region__"),
        (LocalDocumentRegionKind.ItemRow, "كوع 50 مم 040905052 77.50 قطعة __numeric_row__"),
        (LocalDocumentRegionKind.Footer, "page telephone website address email __bottom_region__"),
        (LocalDocumentRegionKind.Footer, "صفحة العنوان تليفون بريد __bottom_region__"),
    ];

    /// <summary>
    /// This model also sees region text at region scope. Marker words appear in none of these
    /// phrases, so they only enlarge the input norm and lower the cosine.
    /// </summary>
    private static IEnumerable<(CommercialDocumentType Label, string Text)> DocumentTraining() =>
    [
        (CommercialDocumentType.PriceList, "price list unit price rate effective date retail contractor price"),
        (CommercialDocumentType.PriceList, "قائمة اسعار سعر الوحدة اعتبارا من"),
        (CommercialDocumentType.ManufacturerPriceList, "manufacturer factory product price list dimensions model code"),
        (CommercialDocumentType.SupplierPriceList, "supplier distributor dealer price list sales contact"),
        (CommercialDocumentType.Quotation, "quotation quote number customer project subtotal total validity payment terms"),
        (CommercialDocumentType.Quotation, "عرض سعر العميل المشروع الاجمالي شروط الدفع"),
        (CommercialDocumentType.CommercialOffer, "commercial offer financial offer scope exclusions tender proposal"),
        (CommercialDocumentType.Catalogue, "catalogue catalog product range features dimensions accessories"),
        (CommercialDocumentType.TechnicalCatalogue, "technical catalogue engineering handbook technical data performance curve"),
        (CommercialDocumentType.DataSheet, "data sheet datasheet technical specification operating pressure standard"),
        (CommercialDocumentType.DiscountSheet, "discount sheet discount percentage net price"),
        (CommercialDocumentType.ProductGuide, "product guide selection guide application installation"),
        (CommercialDocumentType.PurchaseOrder, "purchase order po number vendor delivery quantity unit rate")
    ];

    /// <summary>
    /// Brand and material words share one vector per family, so a phrase matching several families
    /// is scored by overlap alone.
    /// </summary>
    private static IEnumerable<(LocalFamily Label, string Text)> FamilyTraining() =>
    [
        (LocalFamily.Ppr, "ppr pp-r polypropylene pipe elbow tee socket pn20 sdr6"),
        (LocalFamily.Ppr, "بولي بروبلين مواسير كوع مشترك"),
        (LocalFamily.Upvc, "upvc pvc drainage pipe fitting socket"),
        (LocalFamily.Upvc, "مواسير ووصلات بلاستيك صرف"),
        (LocalFamily.Hdpe, "hdpe polyethylene pipe electrofusion butt fusion"),
        (LocalFamily.CopperPipe, "copper pipe tube refrigerant coil"),
        (LocalFamily.CopperPipe, "مواسير نحاس تكييف"),
        (LocalFamily.Valve, "gate valve butterfly valve check valve ball valve"),
        (LocalFamily.Valve, "محبس صمام بوابة فراشة"),
        (LocalFamily.Cable, "power cable control cable low voltage wire"),
        (LocalFamily.CableTray, "cable tray ladder tray bend support"),
        (LocalFamily.Conduit, "electrical conduit coupler junction box"),
        (LocalFamily.HvacEquipment, "air conditioner split unit chiller ahu fcu fan coil carrier midea"),
        (LocalFamily.FireEquipment, "fire extinguisher hose reel sprinkler fire pump"),
        (LocalFamily.SanitaryFixture, "water closet basin mixer bathtub shower sanitary")
    ];

    /// <summary>
    /// Valve appears under CoreItem and "valve box" under Component, so the bigram feature is what
    /// separates them.
    /// </summary>
    private static IEnumerable<(CostItemRole Label, string Text)> RoleTraining() =>
    [
        (CostItemRole.CoreItem, "pipe cable conduit tray valve duct core product"),
        (CostItemRole.CoreItem, "مواسير كابل محبس دكت"),
        (CostItemRole.Fitting, "elbow tee reducer socket coupler bend union fitting"),
        (CostItemRole.Fitting, "كوع مشترك جلبة وصلة نقاص"),
        (CostItemRole.Accessory, "clamp support hanger cable gland lug accessory fixing kit"),
        (CostItemRole.Accessory, "قفيز حامل جلاند اكسسوار"),
        (CostItemRole.Component, "junction box valve box terminal box control module component"),
        (CostItemRole.Equipment, "pump fan air handling unit chiller boiler panel transformer generator equipment"),
        (CostItemRole.Consumable, "sealant adhesive refrigerant gas tape consumable"),
        (CostItemRole.SparePart, "spare part replacement part service kit"),
        (CostItemRole.Assembly, "assembly complete set package kit")
    ];

    /// <summary>
    /// The NotStated phrases let plain technical text win as NotStated instead of falling to the
    /// nearest VAT statement.
    /// </summary>
    private static IEnumerable<(CostVatStatus Label, string Text)> VatTraining() =>
    [
        (CostVatStatus.Included, "prices include vat vat included including value added tax inclusive"),
        (CostVatStatus.Included, "الاسعار شاملة ضريبة القيمة المضافة"),
        (CostVatStatus.Excluded, "prices exclude vat vat excluded excluding value added tax exclusive"),
        (CostVatStatus.Excluded, "الاسعار غير شاملة ضريبة القيمة المضافة"),
        (CostVatStatus.NotStated, "product dimensions code size material technical data"),
        (CostVatStatus.NotStated, "الوصف الكود المقاس الخامة")
    ];

    /// <summary>
    /// Confidence is clamped to the range 0 to 0.99 before it reaches callers.
    /// </summary>
    private sealed record Prediction<T>(T Label, decimal Confidence);

    /// <summary>
    /// A per-label bag of word, character n-gram and word-pair features, scored by cosine
    /// similarity against the input's feature counts.
    /// </summary>
    private sealed class CategoricalTextModel<T> where T : struct, Enum
    {
        /// <summary>
        /// Maps each label to a table that counts, for each feature, how many of that label's
        /// training phrases contain it.
        /// </summary>
        private readonly Dictionary<T, Dictionary<string, int>> _counts = new();
        private readonly Dictionary<T, int> _documents = new();
        private readonly HashSet<string> _vocabulary = new(StringComparer.Ordinal);
        private readonly int _documentCount;

        public CategoricalTextModel(IEnumerable<(T Label, string Text)> training)
        {
            var rows = training.ToArray();
            _documentCount = rows.Length;
            foreach (var row in rows)
            {
                // Distinct makes a feature repeated within one phrase count once. For example,
                // "valve" occurs four times in the first Valve phrase but adds 1.
                if (!_counts.TryGetValue(row.Label, out var features)) _counts[row.Label] = features = new Dictionary<string, int>(StringComparer.Ordinal);
                _documents[row.Label] = _documents.GetValueOrDefault(row.Label) + 1;
                foreach (var feature in Features(row.Text).Distinct(StringComparer.Ordinal))
                {
                    features[feature] = features.GetValueOrDefault(feature) + 1;
                    _vocabulary.Add(feature);
                }
            }
        }

        /// <summary>
        /// Counts an entry per label and feature, so a feature shared by two labels is counted
        /// twice.
        /// </summary>
        public long SizeBytes => _counts.Sum(label => label.Value.Sum(value => value.Key.Length * 2L + 8));

        /// <summary>
        /// Input features keep their repeat counts, unlike training features. Each label's cosine
        /// then feeds both a sharpened softmax and a linear calibration, and the larger of the two
        /// is returned.
        /// </summary>
        public Prediction<T> Predict(string value)
        {
            var input = Features(value).GroupBy(feature => feature, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
            var scores = new List<(T Label, double Score)>();
            foreach (var label in _counts.Keys)
            {
                var labelVector = _counts[label];
                var dot = input.Sum(feature => feature.Value * labelVector.GetValueOrDefault(feature.Key));
                var inputNorm = Math.Sqrt(input.Sum(feature => feature.Value * feature.Value));
                var labelNorm = Math.Sqrt(labelVector.Sum(feature => feature.Value * feature.Value));
                // Empty or all single-character input has no features, so every cosine is 0.
                var cosine = inputNorm <= 0 || labelNorm <= 0 ? 0 : dot / (inputNorm * labelNorm);
                scores.Add((label, cosine));
            }
            // This is reached only when the training set had no rows.
            if (scores.Count == 0) return new Prediction<T>(default, 0m);
            var ordered = scores.OrderByDescending(item => item.Score).ToArray();
            // Subtracting the scaled top score keeps every exponent at or below zero.
            var max = ordered[0].Score * 12;
            var denominator = ordered.Sum(item => Math.Exp(item.Score * 12 - max));
            // With two labels scoring 0.5 and 0.2, the posterior is 1 / (1 + e^-3.6), which is
            // about 0.973.
            var posterior = denominator <= 0 ? 0 : Math.Exp(ordered[0].Score * 12 - max) / denominator;
            var secondScore = ordered.Length > 1 ? ordered[1].Score : 0;
            // Top 0.2 and second 0.15 give 0.25 + 0.27 + 0.11 = 0.63. When every score is 0 the
            // result is 0.25, which is below every caller threshold, so the label becomes Unknown.
            // Among tied labels, the stable sort keeps dictionary order.
            var calibrated = 0.25 + ordered[0].Score * 1.35 + Math.Max(0, ordered[0].Score - secondScore) * 2.2;
            return new Prediction<T>(ordered[0].Label, (decimal)Math.Clamp(Math.Max(posterior, calibrated), 0, 0.99));
        }

        /// <summary>
        /// Digits are made Western and the text is normalized before tokens are taken. Each word
        /// yields a word feature plus 3- and 4-character grams of the word padded with ^ and $, so
        /// "tee" gives ^te, tee, ee$, ^tee and tee$.
        /// </summary>
        private static IEnumerable<string> Features(string value)
        {
            var normalized = MepDescriptionNormalizer.Normalize(TextNormalizer.WesternizeDigits(value));
            // The regex keeps underscores inside tokens, so marker words stay single tokens.
            // One-character tokens are dropped before the 800-token cap is applied.
            var words = TokenRegex().Matches(normalized).Select(match => match.Value).Where(token => token.Length > 1).Take(800).ToArray();
            foreach (var word in words)
            {
                yield return "w:" + word;
                var padded = "^" + word + "$";
                for (var n = 3; n <= 4; n++)
                    for (var index = 0; index <= padded.Length - n; index++)
                        yield return "c:" + padded.Substring(index, n);
            }
            // Pairs are built from the filtered list, so the two words either side of a dropped
            // one-character token become adjacent.
            for (var index = 0; index + 1 < words.Length; index++)
                yield return "b:" + words[index] + "_" + words[index + 1];
        }
    }

    /// <summary>
    /// The 200 ms match timeout makes an over-long match throw RegexMatchTimeoutException instead
    /// of running on.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}_]+", RegexOptions.CultureInvariant, 200)]
    private static partial Regex TokenRegex();
}
