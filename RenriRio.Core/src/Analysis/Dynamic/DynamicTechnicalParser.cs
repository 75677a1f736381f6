/*
 * Turns an item's text into a sorted map of attribute keys to values. Parse normalises the text
 * and first reads compound sizes: cable cores × area, then width × height. It cuts each out before
 * running the single-value patterns, so their numbers are not read twice. Cores, phases, every
 * Numeric pattern and every Named pattern then run over the remaining text, each adding to a
 * per-key set. If the text names no material, the item's own Material is used. Cable materials are
 * then split into conductor and sheath, and each key's set is joined into one string.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Reads the technical values stated in item text into keyed attributes ("size.mm", "pn",
/// "flow.ls", "cores", "crosssection.mm2", "material" ...), the keys EngineeringParameterLabels
/// captions. Numbers are written in invariant form; a key stated with different values keeps them
/// all, joined by "+", so callers can see the conflict.
/// </summary>
public sealed partial class DynamicTechnicalParser
{
    /// <summary>
    /// An unsigned integer or point decimal; thousands commas are already gone, because the
    /// normaliser strips them.
    /// </summary>
    private const string Number = @"(\d+(?:\.\d+)?)";

    /// <summary>
    /// Every pattern runs over the same text, so one number can land under more than one key. The
    /// value is the first capture group that succeeded, which lets alternations put the number on
    /// either side of a word. For example, "20 mm thk" and "thk 20 mm" both give thickness.mm 20.
    /// The size.mm lookahead keeps that text out of size.mm.
    /// </summary>
    private static readonly (string Key, Regex Pattern)[] Numeric =
    [
        ("nominal.dn", Rx(@"\bdn\s*" + Number + @"\b")),
        ("size.mm", Rx(@"\b" + Number + @"\s*mm\b(?!\s*(?:2|x|thk|thick))")),
        ("size.in", Rx(@"(?<![\d/])(\d+\s+\d/\d+|\d+/\d+|\d+(?:\.\d+)?)\s*(?:""|''|inch(?:es)?\b|in\b)")),
        ("pn", Rx(@"\bpn\s*" + Number + @"\b")),
        ("sdr", Rx(@"\bsdr\s*" + Number + @"\b")),
        ("thickness.mm", Rx(Number + @"\s*mm\s*(?:thk|thick(?:ness)?)\b|\b(?:thk|thickness)\.?\s*" + Number + @"\s*mm\b")),
        ("capacity.tr", Rx(Number + @"\s*(?:tr|tons? of refrigeration|طن تبريد)\b")),
        ("capacity.l", Rx(Number + @"\s*(?:l|ltr|liters?|litres?|لتر)\b(?!\s*/)")),
        ("capacity.m3", Rx(Number + @"\s*m3\b(?!\s*/)")),
        ("capacity.ah", Rx(Number + @"\s*ah\b")),
        ("power.kw", Rx(Number + @"\s*kw\b(?!\s*h)")),
        ("power.w", Rx(Number + @"\s*(?:w|watts?)\b(?!\s*/)")),
        ("power.hp", Rx(Number + @"\s*hp\b")),
        ("power.kva", Rx(Number + @"\s*kva\b")),
        ("power.kvar", Rx(Number + @"\s*kvar\b")),
        ("energy.kwh", Rx(Number + @"\s*kwh\b")),
        ("flow.m3h", Rx(Number + @"\s*m3\s*/\s*(?:h|hr|hour)\b")),
        ("flow.ls", Rx(Number + @"\s*(?:l\s*/\s*s|lps)\b")),
        ("flow.lmin", Rx(Number + @"\s*(?:l\s*/\s*min|lpm)\b")),
        ("flow.cfm", Rx(Number + @"\s*cfm\b")),
        ("flow.gpm", Rx(Number + @"\s*(?:us)?gpm\b")),
        ("head.m", Rx(@"\bhead\s*(?:of\s*)?" + Number + @"\s*m\b|" + Number + @"\s*m\s*head\b")),
        ("pressure.bar", Rx(Number + @"\s*bar\b")),
        ("pressure.kpa", Rx(Number + @"\s*kpa\b")),
        ("pressure.pa", Rx(Number + @"\s*pa\b")),
        ("pressure.psi", Rx(Number + @"\s*psi\b")),
        ("voltage.kv", Rx(Number + @"\s*kv\b")),
        ("voltage.v", Rx(Number + @"\s*(?:v|volts?|vac|vdc)\b")),
        ("current.a", Rx(Number + @"\s*(?:a|amps?|ampere)\b")),
        ("breaking.ka", Rx(Number + @"\s*ka\b")),
        ("frequency.hz", Rx(Number + @"\s*hz\b")),
        ("lumens", Rx(Number + @"\s*(?:lm|lumens?)\b")),
        ("temperature.k", Rx(@"\b(\d{4})\s*k\b")),
        ("temperature.c", Rx(Number + @"\s*(?:°\s*c|deg(?:ree)?s?\s*c)\b")),
        ("ip", Rx(@"\bip\s*(\d{2})\b")),
        ("ik", Rx(@"\bik\s*(\d{2})\b")),
        ("fire.minutes", Rx(@"\b(\d+)\s*min(?:ute)?s?\s*fire|\bfire\s*(?:rated|rating)?\s*(\d+)\s*min")),
        ("fire.hours", Rx(@"\b(\d+)\s*(?:hr|hours?)\s*fire|\bfire\s*(?:rated|rating)?\s*(\d+)\s*(?:hr|hours?)\b")),
        ("length.m", Rx(@"\blength\s*(?:of\s*)?" + Number + @"\s*m\b|" + Number + @"\s*m\s*(?:long|length)\b")),
        ("poles", Rx(@"\b([1-4])\s*(?:p|poles?)\b")),
    ];

    /// <summary>
    /// An empty Value means the first captured group, upper-cased, is the value: "sch 10s" gives
    /// schedule "10S" and "r410a" gives refrigerant "410A". Otherwise the fixed label is stored.
    /// Several material patterns can match one text, leaving a "+"-joined conflict.
    /// </summary>
    private static readonly (string Key, string Value, Regex Pattern)[] Named =
    [
        ("schedule", "", Rx(@"\bsch(?:edule)?\.?\s*(\d+s?|std|xs|xxs)\b")),
        ("refrigerant", "", Rx(@"\br\s*-?\s*(22|32|134a|407c|410a|290|744)\b")),
        ("material", "copper", Rx(@"\bcopper\b|\bcu\b|نحاس")),
        ("material", "aluminium", Rx(@"\balumin(?:i)?um\b|\bal\b|المونيوم")),
        ("material", "stainless steel", Rx(@"\bstainless steel\b|\bs\.?s\.?\s*(?:304|316)\b|ستانلس")),
        ("material", "galvanized steel", Rx(@"\bgalvani[sz]ed(?: steel| iron)?\b|\bg\.?i\.?\b|مجلفن")),
        ("material", "carbon steel", Rx(@"\b(?:carbon|black|mild) steel\b|\bm\.?s\.?\b(?= (?:pipe|conduit|sheet))")),
        ("material", "ductile iron", Rx(@"\bductile iron\b|\bd\.?i\.?\b(?= pipe)")),
        ("material", "cast iron", Rx(@"\bcast iron\b|\bc\.?i\.?\b(?= pipe)")),
        ("material", "upvc", Rx(@"\bu\s*-?\s*pvc\b")),
        ("material", "cpvc", Rx(@"\bc\s*-?\s*pvc\b")),
        ("material", "pvc", Rx(@"(?<![uc]\s*-?\s*)\bpvc\b(?!\s*(?:insulated|sheath))")),
        ("material", "hdpe", Rx(@"\bhdpe\b")),
        ("material", "ppr", Rx(@"\bpp\s*-?\s*r\b")),
        ("material", "pex", Rx(@"\bpex\b")),
        ("material", "grp", Rx(@"\bgrp\b")),
        ("insulation", "xlpe", Rx(@"\bxlpe\b")),
        ("insulation", "pvc", Rx(@"\bpvc\s*(?:insulated|insulation)\b")),
        ("armour", "swa", Rx(@"\bswa\b|\bsteel wire armou?red\b")),
        ("armour", "sta", Rx(@"\bsta\b|\bsteel tape armou?red\b")),
        ("armour", "armoured", Rx(@"\barmou?red\b(?<!wire armou?red)(?<!tape armou?red)")),
        ("sheath", "lszh", Rx(@"\bls(?:zh|0h|oh)\b")),
        ("sheath", "pvc", Rx(@"\bpvc\s*sheath(?:ed)?\b")),
    ];

    /// <summary>
    /// "4x16 mm2" or "4c x 2.5 mm2": group 1 is the core count, group 2 the conductor area.
    /// </summary>
    [GeneratedRegex(@"\b(\d+)\s*(?:c|cores?)?\s*x\s*(\d+(?:\.\d+)?)\s*mm2\b", RegexOptions.CultureInvariant)]
    private static partial Regex Cable();
    /// <summary>
    /// The "(?!\s*x)" lookahead leaves "4c x ..." to Cable, so only a bare count such as "3 core"
    /// is read here.
    /// </summary>
    [GeneratedRegex(@"\b(\d+)\s*(?:c|cores?)\b(?!\s*x)", RegexOptions.CultureInvariant)]
    private static partial Regex Cores();
    /// <summary>
    /// "600x300 mm" or "600 mm x 300 mm"; the trailing "(?!\s*2)" keeps cable areas out.
    /// </summary>
    [GeneratedRegex(@"\b(\d+)\s*(?:mm)?\s*x\s*(\d+)\s*mm\b(?!\s*2)", RegexOptions.CultureInvariant)]
    private static partial Regex Dimensions();
    [GeneratedRegex(@"\b(single|three|1|3)\s*-?\s*(?:phase|ph)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Phases();

    /// <summary>
    /// Each table pattern gets a 200 ms match timeout; a slow match throws
    /// RegexMatchTimeoutException out of Parse.
    /// </summary>
    private static Regex Rx(string pattern) => new(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// item is read only for its Material, which fills in when the text states none.
    /// </summary>
    public SortedDictionary<string, string> Parse(string text, BoqItem item)
    {
        // Ordinal sorted sets drop repeated values and fix their order, so "pvc" then "copper"
        // always joins as "copper+pvc".
        var found = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        void Add(string key, string value)
        {
            // Skips an empty value, which is what a pattern gives when no capture group succeeded.
            if (value.Length == 0) return;
            if (!found.TryGetValue(key, out var values)) found[key] = values = new(StringComparer.Ordinal);
            values.Add(value);
        }

        // Patterns are written in lower case because the normalised text is lower case with
        // Western digits.
        var normalized = MepDescriptionNormalizer.Normalize(text);
        // A cable size ("4x16 mm2") gives cores and conductor area; a duct or panel size
        // ("600x300 mm") gives width and height. Both are removed before single sizes are read so
        // their numbers are not read again as diameters.
        foreach (Match match in Cable().Matches(normalized)) { Add("cores", Invariant(match.Groups[1].Value)); Add("crosssection.mm2", Invariant(match.Groups[2].Value)); }
        // Replacing with a space rather than nothing keeps word boundaries for the words on either
        // side.
        var remaining = Cable().Replace(normalized, " ");
        foreach (Match match in Dimensions().Matches(remaining)) { Add("width.mm", Invariant(match.Groups[1].Value)); Add("height.mm", Invariant(match.Groups[2].Value)); }
        remaining = Dimensions().Replace(remaining, " ");
        foreach (Match match in Cores().Matches(remaining)) Add("cores", Invariant(match.Groups[1].Value));
        // "single" or "1" gives "1"; "three" or "3" gives "3".
        foreach (Match match in Phases().Matches(remaining)) Add("phases", match.Groups[1].Value is "single" or "1" ? "1" : "3");
        foreach (var (key, pattern) in Numeric)
            foreach (Match match in pattern.Matches(remaining))
                Add(key, Invariant(match.Groups.Values.Skip(1).FirstOrDefault(group => group.Success)?.Value ?? ""));
        foreach (var (key, value, pattern) in Named)
            foreach (Match match in pattern.Matches(remaining))
                Add(key, value.Length > 0 ? value : match.Groups[1].Value.ToUpperInvariant());
        // Only when the text itself gave no material; the item's value is normalised like the
        // text.
        if (!found.ContainsKey("material") && !string.IsNullOrWhiteSpace(item.Material)) Add("material", MepDescriptionNormalizer.Normalize(item.Material));
        // In a cable, copper or aluminium is the conductor and PVC the sheath ("xlpe/swa/pvc"),
        // not a second material.
        if (found.ContainsKey("crosssection.mm2") && found.TryGetValue("material", out var material))
        {
            // Copper or aluminium is copied to material.conductor and also stays under material.
            foreach (var conductor in material.Where(static m => m is "copper" or "aluminium").ToArray()) Add("material.conductor", conductor);
            // PVC moves to sheath only when another material is present. "4x16 mm2 cu/xlpe/pvc"
            // gives material copper, material.conductor copper and sheath pvc, while a cable whose
            // sole material is pvc keeps it.
            if (material.Count > 1 && material.Remove("pvc")) Add("sheath", "pvc");
        }
        // Each key's values become one string, such as "16" or "25+32" for a stated conflict.
        return new(found.ToDictionary(static pair => pair.Key, static pair => string.Join('+', pair.Value)), StringComparer.Ordinal);
    }

    /// <summary>Writes a stated number invariantly: "1 1/2" becomes 1.5, "016" becomes 16.</summary>
    private static string Invariant(string value)
    {
        value = value.Trim();
        if (value.Length == 0) return "";
        decimal total = 0;
        // Each space-separated part is a fraction or a number, and the parts are summed.
        foreach (var part in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var fraction = part.Split('/');
            if (fraction.Length == 2 && decimal.TryParse(fraction[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var numerator)
                && decimal.TryParse(fraction[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var denominator) && denominator != 0)
                total += numerator / denominator;
            else if (decimal.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) total += number;
            else return value;
        }
        // Trailing zeros are dropped and rounding stops at four places: "2.50" becomes "2.5". A
        // part that is neither a number nor a fraction with a non-zero denominator, such as "1/0",
        // returns the trimmed text unchanged.
        return total.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
