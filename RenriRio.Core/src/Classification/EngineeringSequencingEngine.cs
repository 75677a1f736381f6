/*
 * Puts bill-of-quantities items into an engineering order by building one composite string key per
 * item and sorting the keys ordinally, with Id breaking ties. The key joins fixed-width segments
 * with U+001F: discipline, system rank, subsystem, family rank, family name, role rank, material,
 * pressure class, a family-specific block of size or capacity values joined by U+001E, and the
 * description. Numbers are zero-padded, and digit runs are rewritten by Natural, so that comparing
 * the strings character by character gives numeric order.
 */
using System.Globalization;
using System.Text;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public static class EngineeringSequencingEngine
{
    /// <summary>
    /// Each key is computed once per item, before sorting; ThenBy on Id gives items with identical
    /// keys a fixed order.
    /// </summary>
    public static List<BoqItem> Order(IEnumerable<BoqItem> items)
        => items.Select(item => (Item: item, Key: Key(item)))
            .OrderBy(row => row.Key, StringComparer.Ordinal)
            .ThenBy(row => row.Item.Id)
            .Select(row => row.Item)
            .ToList();

    public static string Key(BoqItem item)
    {
        var profile = item.Engineering;
        var text = TextNormalizer.NormalizeForDiscipline(item.Description);
        // Profile values win whenever a profile exists and the field is non-null; otherwise the
        // item's own fields are used.
        var familyName = profile?.Family ?? item.ItemType;
        var family = TextNormalizer.NormalizeForDiscipline(familyName);
        var system = profile?.System ?? item.System;
        var electrical = item.Discipline == MepDiscipline.Electrical;
        // Non-electrical systems other than the three named ones rank 90, after HVAC, plumbing and
        // fire fighting.
        var systemOrder = electrical
            ? ElectricalOrder(system, text)
            : system switch
            {
                "HVAC" => 10,
                "PLUMBING" => 20,
                "FIRE_FIGHTING" => 30,
                _ => 90,
            };
        var familyOrder = FamilyOrder(family, text, electrical);
        // Testing and commissioning items are forced to 990 so they follow every other family in
        // the same system, since FamilyOrder returns at most 100.
        if (item.WorkStage == WorkStage.TestingCommissioning || Has(text, "testing and commissioning", "testing only"))
            familyOrder = 990;

        var values = new List<string>();

        // Each call appends exactly two segments, unit then value, with "~" where no measure of
        // those kinds exists, so value blocks of similar items line up position by position; the
        // first matching measure in profile order is taken.
        void AddMeasure(params EngineeringMeasureKind[] kinds)
        {
            var measure = profile?.Measures.FirstOrDefault(value => kinds.Contains(value.Kind));
            values.Add(measure?.Unit ?? "~");
            values.Add(Number(measure?.Value));
        }

        // Branches are tried in order, so a cable whose description also mentions a panel still
        // takes the cable branch.
        if (Has(family, "cable") || item.ItemType == "CABLE")
        {
            values.Add(Number(profile?.CableCores));
            values.Add(Number(profile?.ConductorAreaMm2));
            values.Add(profile?.ConductorMaterial ?? "");
            values.Add(profile?.CableInsulation ?? "");
            values.Add(profile?.CableArmour ?? "");
            values.Add(profile?.CableSheath ?? "");
            values.Add(Natural(profile?.VoltageClass ?? ""));
        }
        else if (Has(text, "mdb", "smdb", "db", "distribution board", "panel"))
        {
            // Ranks main boards 0, sub-main boards 1 and other boards 2; the sub-main test runs
            // first, so text naming both ranks as sub-main.
            values.Add(Has(text, "smdb", "sub main distribution board") ? "1"
                : Has(text, "mdb", "main distribution board") ? "0" : "2");
            values.Add(Natural(item.Description));
        }
        else if (Has(family, "pump"))
        {
            AddMeasure(EngineeringMeasureKind.Flow);
            AddMeasure(EngineeringMeasureKind.Head);
            AddMeasure(EngineeringMeasureKind.Power);
        }
        else if (Has(family, "ahu", "air handling unit", "fan", "fan coil unit"))
        {
            AddMeasure(EngineeringMeasureKind.Airflow, EngineeringMeasureKind.Flow);
            AddMeasure(EngineeringMeasureKind.CoolingCapacity);
            AddMeasure(EngineeringMeasureKind.Power);
        }
        else if (Has(family, "air conditioning", "ac unit", "chiller"))
        {
            AddMeasure(EngineeringMeasureKind.CoolingCapacity);
            AddMeasure(EngineeringMeasureKind.Power);
        }
        else
        {
            // Fallback for pipework and similar items: with no size measure, the kind defaults to
            // "MetricSize" and the value comes from NaturalSortValue.
            var size = profile?.Measures.FirstOrDefault(value => value.Kind is EngineeringMeasureKind.NominalDN
                or EngineeringMeasureKind.NominalNB
                or EngineeringMeasureKind.OutsideDiameter
                or EngineeringMeasureKind.InchSize
                or EngineeringMeasureKind.MetricSize
                or EngineeringMeasureKind.Dimensions);
            values.Add(size?.Kind.ToString() ?? "MetricSize");
            values.Add(Number(size?.Value ?? CanonicalMepItemEngine.NaturalSortValue(item)));
            values.Add(Number(size?.SecondValue));
        }

        // Both separators are control characters below every printable one, so a segment that is a
        // prefix of another sorts first, for example "AB" before "ABC".
        return string.Join('\u001F', new[]
        {
            ((int)item.Discipline).ToString("D3", CultureInfo.InvariantCulture),
            systemOrder.ToString("D3", CultureInfo.InvariantCulture),
            Natural(profile?.Subsystem ?? ""),
            familyOrder.ToString("D3", CultureInfo.InvariantCulture),
            familyName,
            RoleOrder(profile?.SystemRole ?? EngineeringSystemRole.Unknown).ToString("D2", CultureInfo.InvariantCulture),
            profile?.Material ?? item.Material,
            Natural(profile?.PressureClass ?? item.PressureOrRating),
            string.Join('\u001E', values),
            Natural(item.Description),
        });
    }

    /// <summary>
    /// Replaces each digit run with '#', its length as four digits, then the digits without leading
    /// zeros, after uppercasing and westernizing. "DN50" becomes "DN#000250" and "DN100" becomes
    /// "DN#0003100"; because "0002" is less than "0003", 50 sorts before 100. "007" becomes
    /// "#00017".
    /// </summary>
    public static string Natural(string text)
    {
        var builder = new StringBuilder(text.Length + 20);
        var upper = TextNormalizer.WesternizeDigits(text).ToUpperInvariant();
        var index = 0;
        while (index < upper.Length)
        {
            if (!char.IsAsciiDigit(upper[index]))
            {
                builder.Append(upper[index++]);
                continue;
            }
            var end = index + 1;
            while (end < upper.Length && char.IsAsciiDigit(upper[end]))
                end++;
            var digits = upper[index..end].TrimStart('0');
            if (digits.Length == 0)
                digits = "0";
            builder.Append('#').Append(digits.Length.ToString("D4", CultureInfo.InvariantCulture)).Append(digits);
            index = end;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Pads to 29 integer and 10 decimal digits so that non-negative values compare correctly as
    /// strings; null becomes "~", which sorts after every digit.
    /// </summary>
    private static string Number(decimal? value)
        => value?.ToString("00000000000000000000000000000.0000000000", CultureInfo.InvariantCulture) ?? "~";

    /// <summary>
    /// Lower ranks sort first; unknown roles come after final connections.
    /// </summary>
    private static int RoleOrder(EngineeringSystemRole role) => role switch
    {
        EngineeringSystemRole.Main => 0,
        EngineeringSystemRole.Header => 1,
        EngineeringSystemRole.Riser => 2,
        EngineeringSystemRole.Branch => 3,
        EngineeringSystemRole.Drop => 4,
        EngineeringSystemRole.FinalConnection => 5,
        _ => 9,
    };

    /// <summary>
    /// Electrical items are ranked from description keywords, and other items mostly from the
    /// family name. The first matching test wins: an electrical item whose family contains "cable"
    /// gets 50 even if the text also says "cable tray".
    /// </summary>
    private static int FamilyOrder(string family, string text, bool electrical)
    {
        if (electrical)
        {
            if (Has(text, "transformer", "mv")) return 0;
            if (Has(text, "generator")) return 10;
            if (Has(text, "ups")) return 20;
            if (Has(text, "mdb", "smdb", "db", "distribution board", "panel")) return 30;
            if (Has(text, "busway", "busbar")) return 40;
            if (Has(family, "cable")) return 50;
            if (Has(text, "cable tray", "ladder", "trunking", "conduit")) return 60;
            return 80;
        }
        if (Has(family, "pump", "tank", "ahu", "air handling unit", "fan coil unit", "fan", "chiller", "air conditioning")) return 10;
        if (Has(family, "pipe", "pipework")) return 30;
        if (Has(family, "duct", "ductwork")) return 40;
        if (Has(family, "valve", "gate valve", "butterfly valve", "check valve")) return 50;
        if (Has(family, "elbow", "tee", "reducer", "coupling", "fitting")) return 60;
        if (Has(text, "insulation")) return 70;
        if (Has(text, "support", "hanger")) return 80;
        if (Has(family, "diffuser", "grille", "sprinkler", "fixture")) return 90;
        return 100;
    }

    /// <summary>
    /// Unknown electrical systems rank 900, or 990 when the description mentions testing or
    /// commissioning, which places them after every named system.
    /// </summary>
    private static int ElectricalOrder(string system, string text) => system.ToUpperInvariant() switch
    {
        "POWER" or "ELECTRICAL" => 10,
        "LIGHTING" => 20,
        "EARTHING" => 30,
        "LIGHTNING_PROTECTION" => 40,
        "FIRE_ALARM" => 50,
        "DATA" => 60,
        "TELEPHONE" => 70,
        "CCTV" => 80,
        "ACCESS_CONTROL" => 90,
        "PUBLIC_ADDRESS" => 100,
        "SMATV" => 110,
        "INTERCOM" => 120,
        "BMS" => 130,
        _ => Has(text, "testing", "commissioning") ? 990 : 900,
    };

    /// <summary>
    /// True when ContainsPhrase finds any one of the terms in the text.
    /// </summary>
    private static bool Has(string text, params string[] terms)
        => terms.Any(term => TextNormalizer.ContainsPhrase(text, term));
}
