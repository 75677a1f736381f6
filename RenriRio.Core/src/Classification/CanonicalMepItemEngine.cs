/*
 * Builds stable identity keys and fingerprints for bill-of-quantities MEP items. Analyze
 * normalises the description, pulls out size, rating and electrical or fire qualifiers with the
 * regexes at the bottom, and infers system and application from keywords. It then SHA-256 hashes a
 * pipe-joined payload of those fields. ApplyIdentity writes the result onto a BoqItem, either
 * copying an already validated MEP identity or combining Analyze with engineering overrides. A
 * stored stamp lets it skip work when nothing relevant changed. Separate helpers hash source
 * locations, row content and whole files, and file hashes are cached by path, length and write
 * time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Classification;

public static partial class CanonicalMepItemEngine
{
    /// <summary>
    /// Entries are keyed by file metadata, so an edited file gets a new key and is hashed again.
    /// Lazy makes concurrent callers for one key share a single read of the file. Entries for older
    /// versions of a file are not removed.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<SourceFileFingerprintCacheKey, Lazy<string>> SourceFileFingerprintCache = new();
    private readonly record struct SourceFileFingerprintCacheKey(string FullPath, long Length, long LastWriteTimeUtcTicks);
    private static readonly MEPItemSemanticNormalizer SemanticNormalizer = new();

    public static CanonicalMepIdentity Analyze(
        MepDiscipline discipline,
        string section,
        string generalDescription,
        string description,
        string unit,
        WorkStage workStage = WorkStage.Unclassified)
    {
        // This NFKC-folded description feeds only size extraction and the description key, so
        // sizes are never taken from the section or general description.
        var rawDescription = TextNormalizer.WesternizeDigits(description.Normalize(NormalizationForm.FormKC));
        // The combined text lets system, application, rating and qualifier keywords match in any
        // of the three fields.
        var raw = $"{section} {generalDescription} {description}";
        var text = TextNormalizer.Normalize(raw);

        var family = FamilyKeyBuilder.Build(description, discipline);
        var normalizedSection = NormalizeSection(section);

        var system = InferSystem(text, discipline);
        var application = InferApplication(text);

        var itemType = family.ItemType;
        var material = family.Material;

        var size = BuildSizeOrCapacity(rawDescription, family.SizeOrCapacity);
        var pressureRating = BuildRating(raw, family.Rating);
        var technicalQualifiers = BuildCriticalQualifiers(raw);

        var normalizedUnit = NormalizeUnit(unit);

        // For example, material "PVC" with item type "PIPE" gives "PVC PIPE". Empty parts and the
        // GENERIC placeholder are dropped, so a generic item with no material yields an empty
        // family.
        var family0 = string.Join(' ', new[] { material, itemType }.Where(x => x != "" && x != "GENERIC"));

        // When the item has a concrete type and at least one extracted attribute, the description
        // text is left out of the hash. Wording differences then collapse to one key. Otherwise
        // the normalised description is the only thing separating similar items.
        var hasTechnicallyAttachedValues =
            itemType != "GENERIC" &&
            (size.Length > 0 || material.Length > 0 || pressureRating.Length > 0 || technicalQualifiers.Length > 0);

        var descriptionKey = NormalizeDescription(rawDescription);
        var exactIdentity = hasTechnicallyAttachedValues ? string.Empty : descriptionKey;

        // Field order is part of the key, so reordering or inserting a field changes every key.
        // Empty fields still add a separator, which keeps positions fixed.
        var payload = string.Join('|',
            discipline.ToString().ToUpperInvariant(),
            workStage.ToString().ToUpperInvariant(),
            system,
            normalizedSection,
            itemType,
            material,
            application,
            size,
            pressureRating,
            technicalQualifiers,
            normalizedUnit,
            exactIdentity);

        // Keeps the first 32 upper-case hex characters, which is 128 bits of the digest.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).Substring(0, 32);

        return new CanonicalMepIdentity(
            CanonicalKey: hash,
            System: system,
            Section: section.Trim(),
            Family: family0,
            ItemType: itemType,
            Material: material,
            Application: application,
            SizeOrCapacity: size,
            PressureOrRating: pressureRating,
            TechnicalQualifiers: technicalQualifiers,
            NormalizedDescription: descriptionKey);
    }

    public static void ApplyIdentity(BoqItem item)
    {
        // Runs before the branch, so both paths see whatever it applies to the item.
        EngineeringOverrideService.ApplyInputs(item);
        // A validated MEP identity is used as is. Its canonical identity becomes both CanonicalKey
        // and TechnicalFingerprint, which is exactly what HasCurrentIdentity checks for this case.
        if (item.HasValidatedMepIdentity)
        {
            item.EngineSuggestion = SemanticNormalizer.Normalize(item);
            item.Engineering = EngineeringOverrideService.ApplyProfile(item, item.EngineSuggestion);
            item.CanonicalKey = item.MepCanonicalIdentity;
            item.TechnicalFingerprint = item.MepCanonicalIdentity;
            item.System = EngineeringOverrideService.Value(item, EngineeringOverrideField.System) ?? item.MepSystem;
            item.Family = item.MepFamily;
            item.ItemType = item.MepProductType;
            // Empty parts are skipped so no stray " | " separators appear.
            item.FamilyKey = string.Join(" | ", new[] { item.Discipline.ToString(), item.MepSystem, item.MepFamily, item.MepSubfamily, item.MepProductType }.Where(value => value.Length != 0));
            item.EngineeringIdentityStamp = item.MepEngineVersion + "|" + item.MepCanonicalIdentity;
            return;
        }
        var stamp = IdentityStamp(item);
        // Returns early when a profile and key exist and the stamp still matches. Unchanged items
        // therefore skip analysis, normalisation and profile building.
        if (item.Engineering is not null && item.CanonicalKey.Length != 0 && item.EngineeringIdentityStamp == stamp) return;

        var identity = Analyze(item.Discipline, item.Section, item.GeneralDescription, item.Description, item.Unit, item.WorkStage);
        item.EngineSuggestion = SemanticNormalizer.Normalize(item);
        item.Engineering = EngineeringOverrideService.ApplyProfile(item, item.EngineSuggestion);
        var engineeringSize = EngineeringOverrideService.Value(item, EngineeringOverrideField.Size);
        // An engineering Size override replaces the extracted size before the key is built, so
        // overriding the size changes CanonicalKey.
        if (engineeringSize is not null) identity = identity with { SizeOrCapacity = MepDescriptionNormalizer.Normalize(engineeringSize).ToUpperInvariant() };
        // The stored key comes from EngineeringItemIdentityEngine using the identity and the
        // profile, not from the CanonicalKey hash that Analyze computed.
        item.CanonicalKey = EngineeringItemIdentityEngine.Build(identity, item.Engineering);

        item.TechnicalFingerprint = item.CanonicalKey;
        item.System = item.Engineering.System;
        item.Family = identity.Family;
        item.ItemType = identity.ItemType;
        item.Material = identity.Material;
        item.Application = identity.Application;
        item.SizeOrCapacity = identity.SizeOrCapacity;
        item.PressureOrRating = identity.PressureOrRating;
        item.TechnicalQualifiers = identity.TechnicalQualifiers;

        // Discipline and work stage are upper-cased here. Blank parts and GENERIC are filtered
        // out.
        item.FamilyKey = string.Join(" | ", new[]
        {
            item.Discipline.ToString().ToUpperInvariant(),
            item.WorkStage.ToString().ToUpperInvariant(),
            item.ItemType,
            item.Material,
            item.SizeOrCapacity,
            item.PressureOrRating,
            item.TechnicalQualifiers
        }.Where(part => !string.IsNullOrWhiteSpace(part) && part != "GENERIC"));

        // Computed after every assignment above, so the early-return check on the next call
        // compares against the item as it was finally written.
        item.EngineeringIdentityStamp = IdentityStamp(item);
    }

    /// <summary>
    /// Mirrors the two branches of ApplyIdentity: validated items compare keys, all other items
    /// compare the stored stamp.
    /// </summary>
    public static bool HasCurrentIdentity(BoqItem item)
    {
        if (item.HasValidatedMepIdentity) return item.CanonicalKey == item.MepCanonicalIdentity;
        return item.Engineering is not null && item.CanonicalKey.Length != 0 && item.EngineeringIdentityStamp == IdentityStamp(item);
    }

    private static string IdentityStamp(BoqItem item)
    {
        // Overrides are sorted by field, so the order in which entries were added does not change
        // the stamp.
        var overrides = string.Join(';', item.EngineeringOverrides.OrderBy(entry => entry.Field).Select(entry => $"{entry.Field}:{entry.Value}"));
        // Changing the constant prefix makes every stored stamp stale, forcing a full recompute on
        // the next ApplyIdentity.
        return Hash(string.Join('|', "2.0.0-engineering", MEPItemSemanticNormalizer.FingerprintFor(item), overrides));
    }

    /// <summary>
    /// Path and sheet are upper-cased, so differences in case alone map to the same identity.
    /// Unlike SourceFileFingerprint, path errors from GetFullPath are not caught here.
    /// </summary>
    public static string SourceIdentity(string sourceFile, string sourceSheet, int sourceRow)
        => Hash($"{Path.GetFullPath(sourceFile).ToUpperInvariant()}|{sourceSheet.ToUpperInvariant()}|{sourceRow}");

    public static string SourceFileFingerprint(PackageFileCandidate file) => SourceFileFingerprint(file.FullPath);

    /// <summary>
    /// Returns an empty string for an invalid path, a missing or inaccessible file, or a failed
    /// read. Callers must treat empty as "no fingerprint".
    /// </summary>
    public static string SourceFileFingerprint(string sourceFile)
    {
        string fullPath;
        try { fullPath = Path.GetFullPath(sourceFile); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return string.Empty; }

        FileInfo info;
        try
        {
            info = new FileInfo(fullPath);
            if (!info.Exists) return string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return string.Empty; }

        // Length and write time are read before hashing. A change during the read can therefore
        // store a hash under the older metadata.
        var key = new SourceFileFingerprintCacheKey(fullPath, info.Length, info.LastWriteTimeUtc.Ticks);
        try
        {
            // GetOrAdd's factory may run more than once under contention, but only the stored Lazy
            // is returned. With ExecutionAndPublication the file is read at most once per key. The
            // FileShare flags let other processes read or delete the file while it is hashed.
            return SourceFileFingerprintCache.GetOrAdd(key, value => new Lazy<string>(() =>
            {
                using var stream = new FileStream(value.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan);
                return Convert.ToHexString(SHA256.HashData(stream));
            }, LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A Lazy in this mode caches its exception. Removing the entry lets a later call retry
            // instead of failing forever.
            SourceFileFingerprintCache.TryRemove(key, out _);
            return string.Empty;
        }
    }

    /// <summary>
    /// Decimals keep their scale when formatted, so a quantity of 1.50 and one of 1.5 produce
    /// different fingerprints.
    /// </summary>
    public static string ContentFingerprint(string description, string unit, decimal quantity, decimal rate, decimal amount, string section)
        => Hash(string.Join('|',
            NormalizeDescription(description),
            NormalizeUnit(unit),
            quantity.ToString(CultureInfo.InvariantCulture),
            rate.ToString(CultureInfo.InvariantCulture),
            amount.ToString(CultureInfo.InvariantCulture),
            NormalizeSection(section)));

    /// <summary>
    /// Returns the first number in SizeOrCapacity: "DN50" gives 50 and "300X150MM" gives 300. Items
    /// with no digits get decimal.MaxValue, so they sort last in ascending order.
    /// </summary>
    public static decimal NaturalSortValue(BoqItem item)
    {
        var first = NumberRegex().Match(item.SizeOrCapacity);

        return first.Success &&
            decimal.TryParse(
                first.Value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : decimal.MaxValue;
    }

    /// <summary>
    /// Precedence is: W×H in mm, then DN, then the family size, then a bare diameter, then capacity
    /// units. The first hit wins. For example, "300 x 150 mm" gives "300X150MM".
    /// </summary>
    private static string BuildSizeOrCapacity(string itemText, string familySize)
    {
        var dimensions = DimensionsRegex().Match(itemText);
        if (dimensions.Success)
        {
            return Number(dimensions.Groups["a"].Value) + "X" +
                   Number(dimensions.Groups["b"].Value) + "MM";
        }

        var dn = DnRegex().Match(itemText);
        if (dn.Success)
            return "DN" + Number(dn.Groups["value"].Value);

        if (!string.IsNullOrWhiteSpace(familySize))
            return familySize;

        var diameter = DiameterNoUnitRegex().Match(itemText);
        if (diameter.Success)
            return Number(diameter.Groups["value"].Value) + "MM";

        // Checked in this order, and only the first matching unit is kept, with whitespace
        // removed: "12 kW" becomes "12KW".
        foreach (var regex in new[]
        {
            CfmRegex(),
            TrRegex(),
            KwRegex(),
            HpRegex(),
            FlowRegex(),
            AmpRegex()
        })
        {
            var match = regex.Match(itemText);

            if (match.Success)
            {
                return Regex.Replace(
                    match.Value.ToUpperInvariant(),
                    @"\s+",
                    string.Empty);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Combines the family rating with at most one schedule and one pressure match. "sch 40"
    /// becomes "SCH40". A pressure keeps only its number, so "16 bar" becomes "16".
    /// </summary>
    private static string BuildRating(string text, string familyRating)
    {
        var normalized = TextNormalizer.WesternizeDigits(
            text.Normalize(NormalizationForm.FormKC));

        var values = new List<string>();

        if (!string.IsNullOrWhiteSpace(familyRating))
            values.Add(familyRating);

        AddMatch(values, ScheduleRegex(), normalized, "SCH");
        AddMatch(values, PressureRegex(), normalized, string.Empty);

        // Duplicates are dropped and the rest sorted, so the same values in any order yield the
        // same string, for example "16+SCH40".
        return string.Join(
            '+',
            values
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each regex contributes at most its first match, kept as text. After upper-casing and
    /// stripping spaces, "3 ph" becomes "3PH" and "4 core" becomes "4CORE".
    /// </summary>
    private static string BuildCriticalQualifiers(string text)
    {
        var normalized = TextNormalizer.WesternizeDigits(
            text.Normalize(NormalizationForm.FormKC));

        var values = new List<string>();

        AddRaw(values, VoltageRegex(), normalized);
        AddRaw(values, PhaseRegex(), normalized);
        AddRaw(values, CoreRegex(), normalized);
        AddRaw(values, CableSizeRegex(), normalized);
        AddRaw(values, FireRatingRegex(), normalized);
        AddRaw(values, InsulationRegex(), normalized);
        AddRaw(values, SdrRegex(), normalized);

        return string.Join(
            '+',
            values
                .Select(x => Regex.Replace(x.ToUpperInvariant(), @"\s+", string.Empty))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first matching group wins, so order decides ties. "chilled water" is tested before the
    /// plumbing group, because its "water" term would otherwise classify it as PLUMBING.
    /// </summary>
    private static string InferSystem(string text, MepDiscipline discipline)
    {
        if (Has(text, "fire alarm", "cctv", "data", "telephone", "access control", "public address"))
            return "LOW_CURRENT";

        if (Has(text, "cable", "breaker", "lighting", "distribution board", "conduit", "electrical"))
            return "ELECTRICAL";

        if (Has(text, "fire fighting", "sprinkler", "hydrant", "fire suppression"))
            return "FIRE_FIGHTING";

        if (Has(text, "chilled water"))
            return "HVAC";

        if (Has(text, "drain", "sewage", "soil", "waste", "plumbing", "water", "sanitary"))
            return "PLUMBING";

        if (Has(text, "hvac", "duct", "air conditioning", "chilled water", "refrigerant", "ventilation"))
            return "HVAC";

        // With no keyword hit, only the Electrical discipline maps to ELECTRICAL; every other
        // discipline becomes MECHANICAL.
        return discipline == MepDiscipline.Electrical
            ? "ELECTRICAL"
            : "MECHANICAL";
    }

    /// <summary>
    /// The first phrase found wins, so text that mentions both cold and hot water gives COLD_WATER.
    /// </summary>
    private static string InferApplication(string text)
    {
        if (Has(text, "cold water")) return "COLD_WATER";
        if (Has(text, "hot water")) return "HOT_WATER";
        if (Has(text, "chilled water")) return "CHILLED_WATER";
        if (Has(text, "drain", "sewage", "soil", "waste")) return "DRAINAGE";
        if (Has(text, "fire fighting", "sprinkler", "hydrant")) return "FIRE_FIGHTING";
        if (Has(text, "supply air")) return "SUPPLY_AIR";
        if (Has(text, "return air")) return "RETURN_AIR";
        if (Has(text, "exhaust air")) return "EXHAUST_AIR";
        return string.Empty;
    }

    /// <summary>
    /// Keeps a–z, digits and the U+0600–U+06FF block. Every other run of characters collapses to a
    /// single space.
    /// </summary>
    private static string NormalizeSection(string value)
        => Regex.Replace(
            TextNormalizer.Normalize(value),
            @"[^a-z0-9\u0600-\u06FF]+",
            " ").Trim();

    /// <summary>
    /// "diameter" is replaced before "dia." and "dia", so the longer word is not left behind as
    /// "meter". Dots and slashes survive, which preserves decimals and fractions.
    /// </summary>
    private static string NormalizeDescription(string value)
        => Regex.Replace(
            TextNormalizer.Normalize(value)
                .Replace("diameter", " ", StringComparison.Ordinal)
                .Replace("dia.", " ", StringComparison.Ordinal)
                .Replace("dia", " ", StringComparison.Ordinal)
                .Replace("ø", " ", StringComparison.Ordinal),
            @"[^a-z0-9\u0600-\u06FF./]+",
            " ").Trim();

    /// <summary>
    /// Spaces are removed and dots trimmed from both ends, so "l.s." becomes "l.s" before the
    /// switch. Unlisted units are just upper-cased.
    /// </summary>
    private static string NormalizeUnit(string value)
    {
        var normalized = TextNormalizer.Normalize(value)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Trim('.');

        return normalized switch
        {
            "m2" or "m²" or "sqm" => "M2",
            "m3" or "m³" or "cum" => "M3",
            "no" or "nr" or "عدد" or "each" => "NO",
            "ls" or "l.s" or "l.s." => "LS",
            _ => normalized.ToUpperInvariant()
        };
    }

    private static bool Has(string text, params string[] terms)
        => terms.Any(term => TextNormalizer.ContainsPhrase(text, term));

    /// <summary>
    /// Formats with up to three decimals: "25.50" becomes "25.5" and "100.0" becomes "100". A digit
    /// run too long for decimal makes Parse throw.
    /// </summary>
    private static string Number(string value)
        => decimal.Parse(value, CultureInfo.InvariantCulture)
            .ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Same 32 upper-case hex characters as the truncation in Analyze.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32].ToUpperInvariant();

    private static void AddRaw(
        ICollection<string> values,
        Regex regex,
        string text)
    {
        var match = regex.Match(text);

        if (match.Success)
            values.Add(match.Value);
    }

    /// <summary>
    /// The prefix goes before the formatted number, so Number's trimming applies to the value as
    /// well.
    /// </summary>
    private static void AddMatch(
        ICollection<string> values,
        Regex regex,
        string text,
        string prefix)
    {
        var match = regex.Match(text);

        if (match.Success)
            values.Add(prefix + Number(match.Groups["value"].Value));
    }

    /// <summary>
    /// Both numbers must be followed by mm for the dimension to match at all.
    /// </summary>
    [GeneratedRegex(
        @"(?<a>\d+(?:\.\d+)?)\s*[x×]\s*(?<b>\d+(?:\.\d+)?)\s*mm\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex DimensionsRegex();

    [GeneratedRegex(
        @"\bdn\s*(?<value>\d+(?:\.\d+)?)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex DnRegex();

    /// <summary>
    /// The unit is optional, and the caller always appends MM to the number.
    /// </summary>
    [GeneratedRegex(
        @"(?:ø|\bdia\.?|\bdiameter)\s*(?<value>\d+(?:\.\d+)?)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex DiameterNoUnitRegex();

    [GeneratedRegex(
        @"\d+(?:\.\d+)?\s*cfm\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex CfmRegex();

    [GeneratedRegex(
        @"\d+(?:\.\d+)?\s*tr\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex TrRegex();

    [GeneratedRegex(
        @"\d+(?:\.\d+)?\s*kw\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex KwRegex();

    [GeneratedRegex(
        @"\d+(?:\.\d+)?\s*hp\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex HpRegex();

    [GeneratedRegex(
        @"\d+(?:\.\d+)?\s*(?:l/s|lps|m3/h|m³/h)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex FlowRegex();

    [GeneratedRegex(
        @"\d+(?:\.\d+)?\s*(?:a|amp|amps)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex AmpRegex();

    /// <summary>
    /// Accepts both "sch" and "schedule", with or without a space before the number.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:sch|schedule)\s*(?<value>\d+(?:\.\d+)?)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex ScheduleRegex();

    [GeneratedRegex(
        @"\b(?<value>\d+(?:\.\d+)?)\s*(?:bar|psi|kpa)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex PressureRegex();

    [GeneratedRegex(
        @"\b\d+(?:\.\d+)?\s*(?:v|kv)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex VoltageRegex();

    /// <summary>
    /// Only 1 or 3 are accepted as phase counts.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:1|3)\s*(?:ph|phase)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex PhaseRegex();

    [GeneratedRegex(
        @"\b\d+\s*(?:core|cores|c)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex CoreRegex();

        [GeneratedRegex(
            @"\b\d+(?:\.\d+)?\s*(?:mm2|mm²)\b",
            RegexOptions.IgnoreCase)]
        private static partial Regex CableSizeRegex();

        /// <summary>
        /// Matches forms such as "60 min" and "2 hr fire rated", since the fire and rated words are
        /// optional.
        /// </summary>
        [GeneratedRegex(
            @"\b\d+(?:\.\d+)?\s*(?:min|minute|minutes|hr|hour|hours)\s*(?:fire\s*)?(?:rated|rating)?\b",
            RegexOptions.IgnoreCase)]
        private static partial Regex FireRatingRegex();

        [GeneratedRegex(
            @"\b\d+(?:\.\d+)?\s*mm\s*(?:insulation|insulated)\b",
            RegexOptions.IgnoreCase)]
        private static partial Regex InsulationRegex();

        /// <summary>
        /// The "sdr" word is kept in the raw match, so "SDR 11" becomes "SDR11".
        /// </summary>
        [GeneratedRegex(@"\bsdr\s*\d+(?:\.\d+)?\b", RegexOptions.IgnoreCase)]
        private static partial Regex SdrRegex();

    /// <summary>
    /// Has no word boundary, so it finds digits embedded in tokens like "DN50".
    /// </summary>
    [GeneratedRegex(@"\d+(?:\.\d+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();
}
