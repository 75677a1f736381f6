/*
 * Computes a versioned 128-bit fingerprint for an item from its legacy canonical identity and its
 * engineering profile. Non-metric measures are serialized, deduplicated and sorted with ordinal
 * ordering, so the order of the profile's measures cannot change the result. All parts are joined
 * in a fixed order and hashed with SHA-256. Because Version is the first part, changing it changes
 * every fingerprint.
 */
using RenriRio.Core.Domain;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RenriRio.Core.Classification;

public static class EngineeringItemIdentityEngine
{
    public const string Version = "2.0.0-engineering";

    /// <summary>Fingerprint over every engineering fact a commercial line
    /// depends on, plus every non-metric measure (voltage, pressure, poles,
    /// IP, power and the like). A 32-hex (128-bit) digest is still collision
    /// resistant for this task.</summary>
    public static string Build(CanonicalMepIdentity legacy, EngineeringItemProfile profile)
    {
        // Each measure becomes Kind:Unit:Value:SecondValue, formatted with "G29" under the
        // invariant culture so the text does not depend on the machine's locale. A measure with no
        // second value ends in a trailing colon.
        var extraMeasures = profile.Measures
            .Where(value => value.Kind != EngineeringMeasureKind.MetricSize)
            .Select(value => string.Join(':', value.Kind, value.Unit,
                value.Value.ToString("G29", CultureInfo.InvariantCulture),
                value.SecondValue?.ToString("G29", CultureInfo.InvariantCulture) ?? ""))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        var parts = new[]
        {
            Version, profile.PrimaryDiscipline.ToString(), profile.System, profile.Subsystem,
            legacy.ItemType, profile.Family, legacy.Material, legacy.Application, legacy.SizeOrCapacity,
            legacy.PressureOrRating, legacy.TechnicalQualifiers,
            legacy.ItemType == "GENERIC" || (legacy.SizeOrCapacity.Length == 0 &&
            legacy.Material.Length == 0 && legacy.PressureOrRating.Length == 0 &&
            legacy.TechnicalQualifiers.Length == 0) ? legacy.NormalizedDescription : "",
            profile.Unit.Symbol, profile.Unit.Dimension.ToString(), profile.CommercialScope.ToString(),
            profile.CommercialStatus.ToString(), profile.WorkStage.ToString(), profile.SystemRole.ToString(),
            profile.Material, profile.Standard, profile.PressureClass, profile.ScheduleClass,
            profile.ConnectionType, profile.CableCores?.ToString(CultureInfo.InvariantCulture) ?? "",
            profile.ConductorAreaMm2?.ToString("G29", CultureInfo.InvariantCulture) ?? "",
            profile.ConductorMaterial, profile.CableInsulation, profile.CableArmour, profile.CableSheath,
            profile.VoltageClass, TextNormalizer.Normalize(profile.Insulation),
            TextNormalizer.Normalize(profile.Specification),
            string.Join(';', extraMeasures),
            EmbeddedClause(profile.NormalizedDescription)
        };
        // The U+001F separator keeps neighbouring parts from running together, so "ab"+"c" and
        // "a"+"bc" hash differently. The 32 hex characters are the first 16 bytes of the digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001f', parts)))).Substring(0, 32);
    }

    /// <summary>
    /// Returns the normalized tail of the description, starting at the earliest marker. If no
    /// marker appears, start stays at the end of the string and the tail is empty.
    /// </summary>
    private static string EmbeddedClause(string description)
    {
        // The surrounding spaces let a marker match as a whole word even at the start or end of
        // the text.
        var padded = " " + description + " ";
        var start = padded.Length;
        foreach (var marker in new[] { "complete with", "including", "with", "شامل", "شامله" })
        {
            var index = padded.IndexOf(" " + marker + " ", StringComparison.Ordinal);
            // The earliest match wins. In " pipe complete with fittings ", " complete with " is
            // found at 5 and " with " at 14, so the clause is "complete with fittings".
            if (index >= 0) start = Math.Min(start, index);
        }
        return TextNormalizer.Normalize(padded[start..]);
    }
}
