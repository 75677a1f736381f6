/*
 * Rebuilds tender family groups into deterministic breakdown families, each holding every one of
 * its items in a fixed order. Build flattens the input into scope/item rows and rejects duplicate
 * IDs. It then resolves each item's family and derives a type key, a size-free specification key
 * and a parsed measurement. Members are nested by family key, scope description, type plus
 * specification, and dimension. Within each level they are sorted by base-unit values, with source
 * position breaking ties. Parse and Clean share the Measurement pattern: Parse extracts one
 * measurement, and Clean swaps that same measurement for "{measure}" so items differing only in
 * size share a specification key.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Decides complete deterministic family partitions before pagination. Names are generated only from governed semantics and exact source invariants.</summary>
public static class BreakdownFamilyOrganization
{
    /// <summary>
    /// Tries mixed fractions such as "1 1/2" first, then plain fractions such as "3/4", then
    /// decimals such as "2.5", so a mixed number is not split into two values.
    /// </summary>
    const string Number = @"(?:\d+\s+\d+/\d+|\d+/\d+|\d+(?:\.\d+)?)";
    /// <summary>
    /// The trailing lookahead in Measurement rejects a unit followed by a word character or slash,
    /// so in "m3/h" the shorter "m" and "m3" alternatives are backtracked past until "m3/h"
    /// matches.
    /// </summary>
    const string Units = "mm2|mm|cm|m|inches|inch|in|\"|kva|va|kw|w|kv|v|ma|a|bar|kpa|mpa|pa|ml|litres|liters|litre|liter|l|m³|m3|hz|khz|kg|g|l/s|m3/h|m³/h";
    /// <summary>
    /// Matches one value or an x/× product such as "100 x 50" followed by a unit. The lookbehind
    /// stops a match from starting inside a word or after a decimal point.
    /// </summary>
    static readonly Regex Measurement = new($"(?<![\\w.])(?<v>{Number}(?:\\s*[x×]\\s*{Number})*)\\s*(?<u>{Units})(?![\\w/])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-field unitless number with an optional DN prefix. It has no "u" group, so Parse sees
    /// an empty unit.
    /// </summary>
    static readonly Regex Bare = new($"^(?:DN\\s*)?(?<v>{Number}(?:\\s*[x×]\\s*{Number})*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Null becomes empty, whitespace runs collapse to one space, and the result is upper-cased
    /// invariantly for stable key comparison.
    /// </summary>
    static string Text(string value) => Regex.Replace(value ?? "", @"\s+", " ").Trim().ToUpperInvariant();
    /// <summary>
    /// JSON array serialization keeps parts from colliding when they contain separators;
    /// Key("A","B") gives ["A","B"].
    /// </summary>
    static string Key(params object[] parts) => System.Text.Json.JsonSerializer.Serialize(parts);
    /// <summary>Persisted pricing inputs for immutable family evidence.</summary>
    public static string Evidence(BoqItem i) => System.Text.Json.JsonSerializer.Serialize((i.Discipline, i.Description, i.GeneralDescription, i.WorkingFamilyTitle, i.WorkingFamilyScope, i.WorkingVariant, i.Family, i.MepFamily, i.MepSubfamily, i.MepProductType, i.ItemType, i.Specification, i.Material, i.TechnicalQualifiers, i.SizeOrCapacity, i.PressureOrRating, i.Unit, i.WorkStage, i.PricingContextOverrides, i.EngineeringOverrides, i.LogicalPackageId, i.LogicalPackageName, i.SourceFile, i.SourceRelativePath, i.SourceSheet, i.SourceSheetOrder, i.SourceRow), new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
    /// <summary>
    /// Zero-padded sheet order and row make ordinal string order match numeric order, so row 9
    /// ("0000000009") sorts before row 10. The item ID is the final tie-break.
    /// </summary>
    static string Source(BoqItem i) => Key(i.SourceRelativePath.Length > 0 ? i.SourceRelativePath : i.SourceFile, i.SourceSheetOrder.ToString("D8"), i.SourceSheet, i.SourceRow.ToString("D10"), i.ItemNumber, i.Id);

    /// <summary>
    /// Throws InvalidDataException on duplicate item IDs or when the output item count differs from
    /// the input row count.
    /// </summary>
    public static IReadOnlyList<TenderFamilyGroup> Build(IEnumerable<TenderFamilyGroup> input, ProjectState? project = null)
    {
        // Candidate may contain chronological review/package fragments. They are flattened here only to rebuild package-aware commercial families.
        var rows = input.SelectMany(f => f.Contexts.Count > 0 ? (IEnumerable<TenderFamilyGroup>)f.Contexts : new[] { f }).SelectMany(f => f.Items.Select(i => (Scope: f, Item: i))).ToArray();
        BreakdownPackagePresentation.ValidateOwnership(rows.Select(r => r.Item));
        if (rows.Select(r => r.Item.Id).Distinct().Count() != rows.Length) throw new InvalidDataException("Breakdown projection received duplicate commercial IDs.");
        var resolver = new RenriRio.Core.PricingIntelligence.GlobalMepPricingContextEngine(project?.QsProfile, project?.PricingCurrency ?? "");
        var members = rows.Select(row =>
        {
            var a = row.Item;
            var resolved = resolver.Resolve(a);
            // Only an approvable resolution uses the semantic family. Otherwise the key becomes
            // "REVIEW:" plus the scope key, so unresolved items stay grouped by their original
            // scope and carry a warning.
            var canonicalFamily = resolved.FamilyResolution?.CanApprove == true;
            var family = canonicalFamily ? resolved.Semantic.Family : "REVIEW:" + row.Scope.Key;
            var warning = canonicalFamily ? "" : "Family confirmation required: " + a.Id;
            // Uses SizeOrCapacity, else PressureOrRating. When both are empty, Parse searches the
            // description instead.
            var size = Parse(a.SizeOrCapacity.Length > 0 ? a.SizeOrCapacity : a.PressureOrRating, a.Description);
            // Warnings are newline-joined here and split back into separate entries when the
            // family is built.
            if (size is null) warning = warning + (warning.Length > 0 ? "\n" : "") + "Engineering order unresolved; source order retained: " + a.Id;
            var type = Key(Text(a.MepSubfamily), Text(a.MepProductType), Text(a.ItemType));
            // Clean removes the selected size, so two pipes differing only in diameter share this
            // key. Without a measure, the full normalized description is used, keeping such rows
            // apart.
            var spec = Key(Text(a.Material), Clean(a.WorkingVariant ?? "", size), Clean(a.Specification, size), Clean(a.TechnicalQualifiers, size), Clean(a.PressureOrRating, size), a.WorkStage, Text(a.Unit), size?.Residual ?? Text(a.Description));
            // The family key joins discipline, package key and family, so one family in two
            // packages stays as two groups. The catalog lookup throws if no definition has the
            // resolved family ID.
            return new Member(row.Scope, a, Key(a.Discipline, BreakdownPackagePresentation.Resolve(a).Key, family), canonicalFamily ? RenriRio.Core.Analysis.Dynamic.DynamicFamilyCatalog.Default.Definitions.First(d => d.Id == resolved.Semantic.Family).Name.En : row.Scope.Title, type, spec, size, warning);
        }).ToArray();
        var working = new List<TenderFamilyGroup>();
        foreach (var byFamily in members.GroupBy(m => m.Family).OrderBy(g => g.First().Item.Discipline).ThenBy(g => BreakdownPackagePresentation.Resolve(g.First().Item).Key, StringComparer.Ordinal).ThenBy(g => g.First().Title, StringComparer.Ordinal).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            // The member with the earliest source position supplies the scope template for the
            // output group and its subgroups.
            var witness = byFamily.OrderBy(m => Source(m.Item), StringComparer.Ordinal).First();
            var subfamilies = new List<TenderFamilyGroup>();
            // Subgroups by scope description with whitespace collapsed but case kept, in ordinal
            // order.
            foreach (var byFamilyDescription in byFamily.GroupBy(m => Regex.Replace(m.Scope.Description, @"\s+", " ").Trim()).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var ordered = new List<BoqItem>();
                foreach (var byTypeSpec in byFamilyDescription.GroupBy(m => Key(m.Type, m.Specification)).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    // Missing/non-characteristic sizes are source-ordered as explicit review rows; they are never
                    // inserted into a numeric sequence.
                    if (byTypeSpec.Any(m => m.Measure is null)) ordered.AddRange(byTypeSpec.OrderBy(m => Source(m.Item), StringComparer.Ordinal).Select(m => m.Item));
                    else foreach (var byDimension in byTypeSpec.GroupBy(m => m.Measure!.Dimension).OrderBy(g => g.Key, StringComparer.Ordinal))
                        {
                            ordered.AddRange(byDimension.OrderBy(m => m.Measure!.Values, Comparer<decimal[]>.Create(Compare)).ThenBy(m => Source(m.Item), StringComparer.Ordinal).Select(m => m.Item));
                        }
                }
                // Subgroup keys combine the family key and description; contexts and variant are
                // cleared in the copy.
                subfamilies.Add(witness.Scope with { Key = Key(byFamily.Key, byFamilyDescription.Key), Description = byFamilyDescription.First().Scope.Description, Items = ordered, Contexts = [], Variant = "" });
            }
            // Each typology is independently ordered, but their package/discipline discriminator is never discarded.
            var warnings = byFamily.SelectMany(m => m.Warning.Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToArray();
            // Number is the 1-based output position. Title comes from the first member with a
            // WorkingFamilyTitle, else the witness scope. Description is kept only when there is
            // one subgroup.
            working.Add(witness.Scope with { Key = "BREAKDOWN-FAMILY:" + byFamily.Key, Number = (working.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Title = byFamily.Any(m => !string.IsNullOrWhiteSpace(m.Item.WorkingFamilyTitle)) ? byFamily.First(m => !string.IsNullOrWhiteSpace(m.Item.WorkingFamilyTitle)).Item.WorkingFamilyTitle! : witness.Title, Package = BreakdownPackagePresentation.Resolve(witness.Item).Title, Variant = "", Description = subfamilies.Count == 1 ? subfamilies[0].Description : "", Items = subfamilies.SelectMany(c => c.Items).ToArray(), Contexts = subfamilies, OrganizationWarnings = warnings });
        }
        // Every input row must land in exactly one output family.
        if (working.Sum(f => f.Items.Count) != rows.Length) throw new InvalidDataException("Breakdown coverage mismatch.");
        return working;
    }
    /// <summary>
    /// Specification and Measure feed the ordering keys; Warning holds newline-separated messages.
    /// </summary>
    sealed record Member(TenderFamilyGroup Scope, BoqItem Item, string Family, string Title, string Type, string Specification, Measure? Measure, string Warning);
    /// <summary>
    /// Values are in base units per dimension; Residual is the description with the measurement
    /// replaced.
    /// </summary>
    sealed record Measure(string Dimension, decimal[] Values, string Residual);
    /// <summary>
    /// Compares element by element, then the shorter array first; [100,50] against [100,50,10]
    /// gives -1.
    /// </summary>
    static int Compare(decimal[] left, decimal[] right)
    {
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++) { var c = left[i].CompareTo(right[i]); if (c != 0) return c; }
        return left.Length.CompareTo(right.Length);
    }
    /// <summary>
    /// "1 1/2" gives 1 + 0.5 = 1.5, and "3/4" gives 0.75. "1/0" throws DivideByZeroException and
    /// malformed text throws FormatException, both caught by callers.
    /// </summary>
    static decimal Value(string text)
    {
        decimal Fraction(string s)
        {
            var p = s.Split('/'); return p.Length == 2 ? decimal.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture) / decimal.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) : decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 ? Fraction(parts[0]) + Fraction(parts[1]) : Fraction(parts[0]);
    }
    static string Clean(string text, Measure? selected)
    {
        text = RenriRio.Core.Classification.EngineeringRecognitionText.NormalizeDimensions(text);
        // With no selected measure or empty text, only normalization happens; this also ends
        // Parse's nested call on an empty description.
        if (selected is null || text.Length == 0) return Text(text);
        // Unitless sizes have no unit to match, so one bare number equal to the selected values is
        // replaced instead. Two or more bare numbers leave the text to the unit pass below.
        if (selected.Dimension.StartsWith("nominal-size:", StringComparison.Ordinal) || selected.Dimension.StartsWith("explicit-size:", StringComparison.Ordinal))
        {
            var exactBare = Regex.Matches(text, $@"(?<![\w.])(?:DN\s*)?(?<v>{Number}(?:\s*[x×]\s*{Number})*)(?![\w.])", RegexOptions.IgnoreCase);
            if (exactBare.Count == 1) try { if (Compare(Regex.Split(exactBare[0].Groups["v"].Value, @"\s*[x×]\s*").Select(Value).ToArray(), selected.Values) == 0) return Text(text.Remove(exactBare[0].Index, exactBare[0].Length).Insert(exactBare[0].Index, "{measure}")); } catch (Exception ex) when (ex is FormatException or DivideByZeroException or OverflowException) { }
        }
        // Any unit measurement converting to the same dimension and values is replaced; with 50 mm
        // selected, "0.05 m" gives 0.05 × 1000 = 50 and becomes "{measure}".
        return Text(Measurement.Replace(text, m => { var q = Parse(m.Value, ""); return q is not null && q.Dimension == selected.Dimension && Compare(q.Values, selected.Values) == 0 ? "{measure}" : m.Value; }));
    }
    static Measure? Parse(string size, string description)
    {
        // An explicit size field must be one whole measurement, while a description may contain
        // exactly one unit measurement anywhere.
        var explicitSize = !string.IsNullOrWhiteSpace(size);
        var field = RenriRio.Core.Classification.EngineeringRecognitionText.NormalizeDimensions(explicitSize ? size.Trim() : description);
        var matches = Measurement.Matches(field);
        // Two or more unit measurements are ambiguous and yield no match.
        Match? m = matches.Count == 1 ? matches[0] : null;
        if (explicitSize && m is null) { var b = Bare.Match(field); if (!b.Success) return null; m = b; }
        if (m is null) return null;
        // Rejects partial matches in an explicit field, so "50 mm approx" returns null.
        if (explicitSize && m.Length != field.Length) return null;
        var unit = m.Groups["u"].Value.ToLowerInvariant();
        // Factors convert to base units: mm, VA, W, V, A, Pa, litres, Hz, g and l/s. For example,
        // "2 kW" gives power 2000, and m3/h × 1000/3600 gives l/s.
        var (dimension, factor) = unit switch { "mm" => ("length", 1m), "cm" => ("length", 10m), "m" => ("length", 1000m), "in" or "inch" or "inches" or "\"" => ("length", 25.4m), "kva" => ("apparent-power", 1000m), "va" => ("apparent-power", 1m), "kw" => ("power", 1000m), "w" => ("power", 1m), "kv" => ("voltage", 1000m), "v" => ("voltage", 1m), "ma" => ("current", 0.001m), "a" => ("current", 1m), "bar" => ("pressure", 100000m), "kpa" => ("pressure", 1000m), "mpa" => ("pressure", 1000000m), "pa" => ("pressure", 1m), "ml" => ("volume", .001m), "litres" or "liters" or "litre" or "liter" or "l" => ("volume", 1m), "m3" or "m³" => ("volume", 1000m), "hz" => ("frequency", 1m), "khz" => ("frequency", 1000m), "kg" => ("mass", 1000m), "g" => ("mass", 1m), "l/s" => ("flow", 1m), "m3/h" or "m³/h" => ("flow", 1000m / 3600m), "mm2" => ("area", 1m), "" => (field.StartsWith("DN", StringComparison.OrdinalIgnoreCase) ? "nominal-size" : "explicit-size", 1m), _ => ("unknown", 1m) };
        // The Residual is built from the description even when the size came from the explicit
        // field. Parse failures return null rather than throwing.
        try { var values = Regex.Split(m.Groups["v"].Value, @"\s*[x×]\s*").Select(v => Value(v) * factor).ToArray(); return new Measure(dimension + ":" + values.Length, values, "") with { Residual = Clean(description, new Measure(dimension + ":" + values.Length, values, "")) }; } catch (Exception ex) when (ex is FormatException or DivideByZeroException or OverflowException) { return null; }
    }
}
