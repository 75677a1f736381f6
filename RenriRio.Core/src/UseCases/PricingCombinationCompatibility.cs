/*
 * Builds normalized comparison keys for BOQ items and decides whether a set of items may be
 * combined for pricing. Text is the shared normalizer behind Description, Unit and the JSON
 * snapshots in Engineering and Pricing, so two items compare equal when their serialized strings
 * match. Fingerprint joins all four keys into one string. Validate applies the rules in a fixed
 * order and throws PricingCombinationException, which carries an English and an Arabic message, at
 * the first rule that fails. Directed mode skips the engineering, pricing and existing-group
 * checks.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.UseCases;

public sealed class PricingCombinationException : InvalidOperationException
{
    /// <summary>
    /// The English text becomes Message, and the Arabic text is kept in its own property for
    /// display.
    /// </summary>
    public PricingCombinationException(string english, string arabic) : base(english) => Arabic = arabic;
    public string Arabic { get; }
}

public static class PricingCombinationCompatibility
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.CultureInvariant);
    private static readonly Regex SeparatorSpace = new(@"\s*([×/,:;،؛])\s*", RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookarounds require digits on both sides without consuming them, so "100 x 200" becomes
    /// "100×200" but a lone letter x is left alone.
    /// </summary>
    private static readonly Regex Dimensions = new(@"(?<=\d)\s*[xX×]\s*(?=\d)", RegexOptions.CultureInvariant);

    public static string Text(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Unicode hyphen variants and the Arabic comma and semicolon are mapped to ASCII so that
        // equivalent text compares equal.
        var normalized = value.Normalize().Trim()
            .Replace('‐', '-').Replace('‑', '-').Replace('،', ',').Replace('؛', ';');
        // Arabic-Indic and Extended Arabic-Indic digits are mapped to ASCII by offset, so '٣'
        // becomes '3'. The Arabic decimal separator is only replaced when such a digit is present.
        if (normalized.Any(c => c is >= '٠' and <= '٩' or >= '۰' and <= '۹'))
        {
            normalized = string.Concat(normalized.Select(c => c switch
            {
                >= '٠' and <= '٩' => (char)('0' + c - '٠'),
                >= '۰' and <= '۹' => (char)('0' + c - '۰'),
                '٫' => '.',
                _ => c
            }));
        }
        // The steps run in order: collapse whitespace, drop the spaces around separators, join
        // dimensions, then uppercase. For example, "100 x 200 mm" becomes "100×200 MM".
        var spaced = Whitespace.Replace(normalized, " ");
        var separators = SeparatorSpace.Replace(spaced, "$1");
        return Dimensions.Replace(separators, "×").ToUpperInvariant();
    }

    public static string Description(BoqItem item) => Text(item.TenderVariant);

    public static string Unit(BoqItem item)
    {
        // A recognized unit is reduced to its canonical symbol, so different spellings of the same
        // unit match. Any other unit falls back to its normalized raw text.
        var unit = EngineeringUnitNormalizer.Normalize(item.Unit);
        return Text(unit.IsKnown ? unit.Symbol : item.Unit);
    }

    /// <summary>
    /// The anonymous type fixes the property order. Overrides and attributes are sorted so that
    /// list order does not change the JSON. Attributes keyed "UNIT" are left out because units are
    /// compared separately through Unit.
    /// </summary>
    public static string Engineering(BoqItem i) =>
        JsonSerializer.Serialize(new
        {
            i.Discipline, i.WorkStage,
            Specification = Text(i.Specification), System = Text(i.System), Family = Text(i.Family),
            ItemType = Text(i.ItemType), Size = Text(i.SizeOrCapacity), Material = Text(i.Material),
            Pressure = Text(i.PressureOrRating), MepSystem = Text(i.MepSystem),
            MepFamily = Text(i.MepFamily), MepSubfamily = Text(i.MepSubfamily),
            MepProductType = Text(i.MepProductType), MepKey = Text(i.MepCanonicalIdentity),
            MepDiscipline = i.MepValidatedDiscipline, ProductScope = i.ScopePackageIncludedInExport,
            Application = Text(i.Application), Qualifiers = Text(i.TechnicalQualifiers),
            WorkingScope = Text(i.WorkingFamilyScope ?? i.GeneralDescription), ScopeKey = Text(i.ScopePackageKey),
            i.Engineering?.CommercialStatus,
            Overrides = i.PricingContextOverrides.OrderBy(static o => o.Field).Select(static o => new { o.Field, o.Value }),
            MepAttributes = i.MepTechnicalAttributes.Where(static p => Text(p.Key) != "UNIT")
                .OrderBy(static p => p.Key).Select(static p => new { Key = Text(p.Key), Value = Text(p.Value) })
        });

    /// <summary>
    /// Manual inputs are sorted by ordinal key for a stable result. Of the entered rate, only the
    /// unit rate takes part.
    /// </summary>
    public static string Pricing(BoqItem i) =>
        JsonSerializer.Serialize(new
        {
            i.FinalUnitRate, i.MaterialSupplyRate, i.InstallationLabour, i.PlantAndEquipment,
            i.Accessories, i.CivilWorks, i.Excavation, i.Backfilling, i.VatRate, i.TransportationRate,
            i.StorageHandlingRate, i.WastageRate, i.ToolsRate, i.PlantEquipmentRate, i.TestingRate,
            i.HseQaQcBimRate, i.RiskContingencyRate, i.OverheadsRate, i.TargetProfitMarginRate,
            i.CommercialTcConfiguration, i.EngineeringAnalysis, i.QsAppliedCosts, i.Supplier, i.PoNumber,
            EnteredRate = i.EnteredRate?.UnitRate,
            ManualInputs = i.ManualNumericInputs.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
        });

    public static string Fingerprint(BoqItem i) =>
        JsonSerializer.Serialize(new
        {
            Description = Description(i), Unit = Unit(i), Engineering = Engineering(i), Pricing = Pricing(i)
        });

    /// <summary>
    /// Each Distinct().Count() == 1 check requires every item to match the first. Empty units and
    /// descriptions fail before equality is checked, so all-blank items cannot pass as identical.
    /// </summary>
    public static void Validate(IReadOnlyList<BoqItem> items, bool directed = false)
    {
        static void Require(bool valid, string en, string ar)
        {
            if (!valid) throw new PricingCombinationException(en, ar);
        }
        Require(items.Count >= 2, "Select 2 or more items", "اختر بندين أو أكثر");
        // Negative quantities and quantities still unresolved from the source block combining.
        Require(items.All(static i => i.Quantity >= 0 && !i.HasUnresolvedSourceQuantity),
            "Confirm valid quantities first", "أكد الكميات الصحيحة أولاً");
        Require(items.Select(static i => i.Discipline).Distinct().Count() == 1,
            "Different disciplines", "التخصصات مختلفة");
        Require(items.All(static i => Unit(i).Length > 0) && items.Select(Unit).Distinct().Count() == 1,
            "Different units", "الوحدات مختلفة");
        Require(items.All(static i => Description(i).Length > 0) && items.Select(Description).Distinct().Count() == 1,
            "Different current descriptions", "الأوصاف الحالية مختلفة");
        if (!directed)
            Require(items.Select(Engineering).Distinct().Count() == 1,
                "Different specifications or scope", "المواصفات أو نطاق العمل مختلف");
        if (!directed)
            Require(items.Select(Pricing).Distinct().Count() == 1,
                "Different pricing or analysis", "الأسعار أو التحليل غير متوافقة");
        // Items already in an explicit combined group can only be regrouped in directed mode.
        if (!directed)
            Require(items.All(static i => !i.CombinedPricingGroupId.HasValue),
                "Automatic matching cannot alter an explicit combined group", "المطابقة التلقائية لا تعدل مجموعة دمج يدوية");
    }
}
