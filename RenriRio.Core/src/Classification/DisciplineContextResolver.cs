/*
 * Turns BOQ sheet names and section headings into a discipline context that later rows inherit.
 * FromSource seeds the context once per sheet. It tries the sheet name as a heading first, then
 * falls back to workbook and import-target hints, which it returns with the flag false.
 * FromHeading is then called for each heading row with the running context. It parses any CSI
 * number or letter ordinal and matches the label against exact phrases and keyword lists. It then
 * replaces the context, resets it to Unknown, or returns the current one unchanged.
 */
using System.Text.RegularExpressions;
using System.Linq;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Classification;

/// <summary>
/// Resolves explicit BOQ hierarchy only. Descriptions, standards, fixture names,
/// and ordinary item text never assert a mechanical or electrical scope by themselves.
/// </summary>
public static class DisciplineContextResolver
{
    // Civil terms deliberately take precedence over MEP resource names: civil works can
    // consume MEP resources but must remain civil in the resource-discipline matrix.
    private static readonly string[] Civil = ["civil works", "civil work", "civil and architectural", "civil and arch work", "civil arch work", "concrete works", "concrete elements", "plain concrete", "blockwork", "masonry works", "masonary", "earthworks", "hardscape", "planting", "landscape", "existing conditions", "اعمال مدنية", "الأعمال المدنية", "خرسانة", "مباني بلوك"];
    /// <summary>
    /// Checked before Civil in ResolveAuthoritative, so "reinforced concrete works" resolves to
    /// Structural even though Civil lists "concrete works".
    /// </summary>
    private static readonly string[] Structural = ["structural works", "reinforced concrete", "structural concrete", "steel structure", "metals", "الاعمال الانشائية", "الأعمال الإنشائية", "خرسانة مسلحة"];
    /// <summary>
    /// Checked after Structural and Civil, so a heading naming both civil works and finishing works
    /// stays Civil.
    /// </summary>
    private static readonly string[] Architectural = ["architectural works", "finishing works", "finishes", "glass works", "glazing works", "glass", "glazing", "doors and windows", "openings", "wood and plastics", "thermal and moisture protection", "specialties", "furnishings", "الاعمال المعمارية", "الأعمال المعمارية", "التشطيبات"];
    /// <summary>
    /// Mechanical is tried before Electrical, so a heading containing both "plumbing works" and
    /// "electrical works" resolves to Mechanical.
    /// </summary>
    private static readonly string[] Mechanical = ["mechanical works", "mechanical boq", "hvac works", "heating ventilating", "plumbing works", "drainage works", "fire fighting works", "fire suppression", "sanitary fixtures", "irrigation", "أعمال ميكانيكية", "الاعمال الميكانيكية", "الأعمال الميكانيكية"];
    private static readonly string[] Electrical = ["electrical works", "electrical work", "electrical boq", "power works", "lighting works", "lighting fixtures", "lighting fixtrues", "wiring network", "low current works", "communications", "telecommunications", "electronic safety", "أعمال كهربائية", "الاعمال الكهربائية", "الأعمال الكهربائية"];
    /// <summary>
    /// Tried last; conveying maps to Other, in line with CSI major 14.
    /// </summary>
    private static readonly string[] Other = ["conveying", "conveying equipment"];
    /// <summary>
    /// Takes an optional "Div", "Division" or "Section" prefix, an optional bracket, and a one- or
    /// two-digit major that is not followed by a third digit. Sub-numbers joined by dots, dashes or
    /// spaces may follow, and the rest is the label. For example, "Division 23.05 - HVAC" gives
    /// named "Division", major 23, sub ".05" and label "HVAC".
    /// </summary>
    private static readonly Regex CsiHeading = new(@"^\s*(?:(?<named>div(?:ision)?|section)\s*\.?\s*)?[\(\[]?(?<major>\d{1,2})(?!\d)(?<sub>(?:(?:[.\-]\s*|\s+)\d{1,2})*)[\)\]]?\s*(?:[:.\-]\s*)?(?<label>.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a single letter followed by a bracketed number, such as "B(2.1) Finishes", and keeps
    /// the text after it as the label.
    /// </summary>
    private static readonly Regex AlphaOrdinalHeading = new(@"^\s*[A-Z]\s*[\(\[]\s*\d+(?:[.\-]\d+)*\s*[\)\]]\s*(?:[:.\-]\s*)?(?<label>.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static DisciplineContext FromSource(string filePath, string workbookName, string sheetName,
        Core.Domain.MepDiscipline workbookDiscipline, Core.Domain.MepDiscipline requested)
    {
        // The sheet name is parsed in sheet-identity mode, so a bare "23 Pumps" with no Division
        // prefix still resolves to Mechanical through its CSI major.
        var sheet = FromHeading(new DisciplineContext(Core.Domain.MepDiscipline.Unknown, false, string.Empty), sheetName, isSheetIdentity: true);
        // A sheet name that resolves wins outright, and its evidence is prefixed with "sheet: " to
        // record where it came from.
        if (sheet.Discipline is not Core.Domain.MepDiscipline.Unknown) return sheet with { Evidence = "sheet: " + sheet.Evidence };
        // A workbook-level MEP hint is not authoritative at row level; a mixed BOQ must
        // only start from Unknown until another explicit hierarchy source resolves it.
        if (workbookDiscipline is Core.Domain.MepDiscipline.Mixed)
            return new DisciplineContext(workbookDiscipline, false, "workbook classification hint; row resolution required");
        if (workbookDiscipline is Core.Domain.MepDiscipline.Mechanical or Core.Domain.MepDiscipline.Electrical)
            return new DisciplineContext(workbookDiscipline, false, "workbook classification hint; row resolution required");
        // The requested import target is used only when neither the sheet nor the workbook gave
        // Mechanical, Electrical or Mixed.
        if (requested is Core.Domain.MepDiscipline.Mechanical or Core.Domain.MepDiscipline.Electrical)
            return new DisciplineContext(requested, false, "explicit import target; awaiting authoritative hierarchy");
        // Nothing applies here, so the sheet starts from Unknown.
        return new DisciplineContext(Core.Domain.MepDiscipline.Unknown, false, "no authoritative source context");
    }

    /// <summary>
    /// The checks run in a fixed order. A clash between label and number resets to Unknown before
    /// either can win, and an exact label beats a CSI number. A CSI number counts only with a
    /// Division or Section prefix, or on a sheet name. Mixed-service and neutral headings reset the
    /// context, and keyword lists are tried last. Plain text that matches nothing returns current,
    /// so ordinary rows keep the inherited context.
    /// </summary>
    public static DisciplineContext FromHeading(DisciplineContext current, string heading, bool isSheetIdentity = false)
    {
        var parsed = ParseStructuralHeading(heading);
        var text = parsed.Label;
        var exact = ResolveExact(text);
        var csi = ResolveCsiMajor(parsed.CsiMajor);
        // For example, a label resolving to Mechanical under major 26, which maps to Electrical,
        // asserts nothing and returns Unknown.
        if (exact is not Core.Domain.MepDiscipline.Unknown
            && csi is not Core.Domain.MepDiscipline.Unknown
            && NormalizeMep(exact) != NormalizeMep(csi))
            return new DisciplineContext(Core.Domain.MepDiscipline.Unknown, false, "conflicting CSI number and section label");
        if (exact is not Core.Domain.MepDiscipline.Unknown)
            return new DisciplineContext(exact, true, "explicit section heading");
        // A bare leading number on an ordinary row does not set the discipline; it needs the named
        // prefix or the sheet context.
        if (csi is not Core.Domain.MepDiscipline.Unknown && (parsed.NamedCsi || isSheetIdentity))
            return new DisciplineContext(csi, true, "standard CSI division heading");
        // These labels reset to Unknown instead of inheriting, so no single-trade context carries
        // across a combined section.
        if (text is "electromechanical" or "mep" or "mep works" or "mixed services")
            return new DisciplineContext(Core.Domain.MepDiscipline.Unknown, false, "mixed discipline section heading");
        if (IsNeutralSectionBoundary(text))
            return new DisciplineContext(Core.Domain.MepDiscipline.Unknown, false, "neutral section boundary");
        // Keyword search over all lists; the label is padded with a space on each side before
        // matching.
        var authoritative = ResolveAuthoritative(" " + text + " ");
        if (authoritative.Discipline is not Core.Domain.MepDiscipline.Unknown)
            return authoritative;
        // Unmatched text with no number or letter ordinal keeps the running context. A structured
        // but unrecognised heading returns Unknown, so the previous section's discipline does not
        // carry into it.
        if (!parsed.NamedCsi && !parsed.AlphaOrdinal) return current;
        return new DisciplineContext(Core.Domain.MepDiscipline.Unknown, false, "unresolved structural section heading");
    }

    /// <summary>
    /// Any Division- or Section-prefixed heading counts, and so does any letter-ordinal heading. A
    /// bare number counts only with a non-empty label that either matches an exact phrase or
    /// carries a mapped CSI major. For example, "23 Pumps" qualifies through major 23, but "40
    /// Pumps" does not.
    /// </summary>
    public static bool IsNumberedSectionHeading(string text)
    {
        var parsed = ParseStructuralHeading(text);
        return parsed.NamedCsi || parsed.AlphaOrdinal || (parsed.BareCsi
            && parsed.Label.Length > 0
            && (ResolveExact(parsed.Label) is not Core.Domain.MepDiscipline.Unknown
                || ResolveCsiMajor(parsed.CsiMajor) is not Core.Domain.MepDiscipline.Unknown));
    }

    public static bool IsNeutralSectionBoundary(string heading)
    {
        var normalized = TextNormalizer.NormalizeForDiscipline(heading).Trim();
        return normalized is "miscellaneous" or "general miscellaneous" or "general items";
    }

    /// <summary>
    /// Maps the CSI majors that decide a trade: 5 structural, 6 architectural, 14 conveying, 21–23 mechanical,
    /// 26–28 electrical. Every other major gives Unknown.
    /// </summary>
    private static Core.Domain.MepDiscipline ResolveCsiMajor(int? major) => major switch
    {
        5 => Core.Domain.MepDiscipline.Structural,
        6 => Core.Domain.MepDiscipline.Architectural,
        14 => Core.Domain.MepDiscipline.Other,
        21 or 22 or 23 => Core.Domain.MepDiscipline.Mechanical,
        26 or 27 or 28 => Core.Domain.MepDiscipline.Electrical,
        _ => Core.Domain.MepDiscipline.Unknown
    };

    /// <summary>
    /// Folds Mixed into Other before the conflict check in FromHeading.
    /// </summary>
    private static Core.Domain.MepDiscipline NormalizeMep(Core.Domain.MepDiscipline value)
        => value is Core.Domain.MepDiscipline.Mixed
            ? Core.Domain.MepDiscipline.Other : value;

    /// <summary>
    /// Holds the normalized label and the CSI major if a number was found. It also records whether
    /// a Division or Section prefix was present (NamedCsi) or absent (BareCsi), and whether the
    /// heading was a letter ordinal.
    /// </summary>
    private readonly record struct StructuralHeading(string Label, int? CsiMajor, bool NamedCsi, bool BareCsi, bool AlphaOrdinal);

    private static StructuralHeading ParseStructuralHeading(string heading)
    {
        var trimmed = heading?.Trim() ?? string.Empty;
        // A letter-ordinal match carries no CSI major, so its label alone decides the discipline.
        var ordinal = AlphaOrdinalHeading.Match(trimmed);
        if (ordinal.Success)
            return new StructuralHeading(TextNormalizer.NormalizeForDiscipline(ordinal.Groups["label"].Value).Trim(), null, false, false, true);
        var match = CsiHeading.Match(trimmed);
        // Text with no leading number comes back as a plain label with no structural flags.
        if (!match.Success)
            return new StructuralHeading(TextNormalizer.NormalizeForDiscipline(trimmed).Trim(), null, false, false, false);
        var label = TextNormalizer.NormalizeForDiscipline(match.Groups["label"].Value).Trim();
        // If the captured label itself starts with a digit, or with a slash and a digit, the
        // leading number was part of a value. For example, "3/4 inch" captures "/4 inch" and "12
        // 500" captures "0". Both fall back to plain text with no major.
        if (Regex.IsMatch(label, @"^[\/]?\s*\d", RegexOptions.CultureInvariant))
            return new StructuralHeading(TextNormalizer.NormalizeForDiscipline(trimmed).Trim(), null, false, false, false);
        // The major group holds at most two digits, so int.Parse cannot overflow here.
        var major = int.Parse(match.Groups["major"].Value, System.Globalization.CultureInfo.InvariantCulture);
        var named = match.Groups["named"].Success;
        return new StructuralHeading(label, major, named, !named, false);
    }

    /// <summary>
    /// Whole-label lookup: the normalized label must equal one of these phrases exactly, unlike the
    /// phrase search in ResolveAuthoritative. Front-matter labels such as cover, summary or lists
    /// of drawings map to Other.
    /// </summary>
    private static Core.Domain.MepDiscipline ResolveExact(string text) => text switch
    {
        "mechanical boq" or "جدول كميات الاعمال الميكانيكيه" => Core.Domain.MepDiscipline.Mechanical,
        "electrical boq" or "جدول كميات الاعمال الكهربائيه" => Core.Domain.MepDiscipline.Electrical,
        "mechanical" or "irrigation" or "hvac" or "heating ventilating" or "sanitary appliances"
            or "heating ventilating and air conditioning" or "plumbing" or "drainage" or "sanitary"
            or "fire fighting" or "fire protection" or "fire suppression" or "sanitary fixtures"
            or "sleeves irrigation" => Core.Domain.MepDiscipline.Mechanical,
        "electrical" or "elec" or "lighting" or "lighting works" or "lighting fixtrues"
            or "wiring" or "wiring network" or "telecommunications" or "power" or "communications"
            or "elv" or "bms" or "low current" or "access control system"
            or "structured cabling system" or "fire alarm system" or "intercom system"
            or "electronic safety"
            or "electrical work" or "electrical works"
            or "lighting fixtures" => Core.Domain.MepDiscipline.Electrical,
        "civil" or "civil works" or "civil boq" or "earthwork" or "earthworks" or "masonry" or "masonary"
            or "hardscape" or "landscape" or "planting" or "existing condition" or "existing conditions"
            or "civil arch" or "civil and arch" or "civil and arch work" or "civil arch work"
            or "civil work" => Core.Domain.MepDiscipline.Civil,
        "structural" or "structural boq" or "structural works" or "concrete" or "metals" => Core.Domain.MepDiscipline.Structural,
        "architectural" or "architectural boq" or "architectural works" or "finishes"
            or "glass" or "glass work" or "glass works" or "glazing" or "glazing work" or "glazing works"
            or "furnishing" or "furnishings" or "specialties" or "openings"
            or "wood plastics" or "wood and plastics" or "thermal moisture"
            or "thermal and moisture protection" => Core.Domain.MepDiscipline.Architectural,
        "conveying" or "conveying equipment" or "abbreviations" or "cover" or "drawing register"
            or "list of drawing" or "list of drawings" or "lookup values" or "preamble to bill of quantities"
            or "summary" => Core.Domain.MepDiscipline.Other,
        _ => Core.Domain.MepDiscipline.Unknown
    };

    /// <summary>
    /// The first matching list wins, in the order Structural, Civil, Architectural, Mechanical,
    /// Electrical, Other. No match gives Unknown with an empty reason and the flag false.
    /// </summary>
    private static DisciplineContext ResolveAuthoritative(string text)
    {
        if (HasAny(text, Structural)) return new(Core.Domain.MepDiscipline.Structural, true, "structural heading");
        if (HasAny(text, Civil)) return new(Core.Domain.MepDiscipline.Civil, true, "civil heading");
        if (HasAny(text, Architectural)) return new(Core.Domain.MepDiscipline.Architectural, true, "architectural heading");
        if (HasAny(text, Mechanical)) return new(Core.Domain.MepDiscipline.Mechanical, true, "mechanical heading");
        if (HasAny(text, Electrical)) return new(Core.Domain.MepDiscipline.Electrical, true, "electrical heading");
        if (HasAny(text, Other)) return new(Core.Domain.MepDiscipline.Other, true, "non-MEP conveying heading");
        return new(Core.Domain.MepDiscipline.Unknown, false, string.Empty);
    }

    /// <summary>
    /// On every call, each term is normalized the same way as headings and trimmed, then matched as
    /// a phrase with MepDisciplineTaxonomyIndex.ContainsPhrase.
    /// </summary>
    private static bool HasAny(string text, IEnumerable<string> terms)
        => terms.Select(TextNormalizer.NormalizeForDiscipline).Any(term => MepDisciplineTaxonomyIndex.ContainsPhrase(text, term.Trim()));
}
