/*
 * Scores how well a candidate cost item's engineering attributes match a query item's and turns
 * that score into a confidence percentage, a match level, a rank label and a readable explanation.
 * Rank runs Compare and CompareNumber over each attribute, passing running score and possible
 * totals by ref and collecting matched and conflict labels into shared lists. It then adds token
 * overlap from TokenSimilarity and an exact normalized-description check. The final confidence is
 * score divided by possible. Penalties are larger than rewards, so one hard mismatch drags the
 * ratio down and also forces rejection.
 */
using System.Globalization;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public static class MepTechnicalMatchRanker
{
    public static MepTechnicalMatch Rank(MepCostIdentity query, MepCostIdentity candidate)
    {
        decimal score = 0;
        decimal possible = 0;
        List<string> matched = [];
        List<string> conflicts = [];

        // Each call passes a reward and a larger penalty. Hard attributes subtract the penalty on
        // mismatch, while System and Service are soft and a mismatch there only loses the reward.
        Compare("Family", query.Family, candidate.Family, 26, 45, true, ref score, ref possible, matched, conflicts);
        Compare("Material", query.Material, candidate.Material, 22, 70, true, ref score, ref possible, matched, conflicts);
        Compare("System", query.System, candidate.System, 8, 12, false, ref score, ref possible, matched, conflicts);
        Compare("Service", query.Service, candidate.Service, 7, 10, false, ref score, ref possible, matched, conflicts);
        // Rating compares the first non-empty value of PressureClass, Rating and Schedule on each
        // side, so a query PressureClass can be compared against a candidate Schedule.
        Compare("Rating", First(query.PressureClass, query.Rating, query.Schedule), First(candidate.PressureClass, candidate.Rating, candidate.Schedule), 14, 38, true, ref score, ref possible, matched, conflicts);
        Compare("Unit", query.Unit, candidate.Unit, 8, 24, true, ref score, ref possible, matched, conflicts);
        Compare("Dimensions", query.Dimensions, candidate.Dimensions, 20, 55, true, ref score, ref possible, matched, conflicts);
        CompareNumber("Nominal size", query.NominalDn, candidate.NominalDn, 23, 58, true, ref score, ref possible, matched, conflicts, "DN");
        // SizeMm is only a fallback when the query has no NominalDn, so the size reward is never
        // counted twice.
        if (query.NominalDn is null)
            CompareNumber("Size", query.SizeMm, candidate.SizeMm, 23, 58, true, ref score, ref possible, matched, conflicts, "mm");
        CompareNumber("Airflow", query.AirflowCfm, candidate.AirflowCfm, 23, 60, true, ref score, ref possible, matched, conflicts, "CFM", 0.03m);
        CompareNumber("Power", query.PowerKw, candidate.PowerKw, 18, 48, true, ref score, ref possible, matched, conflicts, "kW", 0.03m);
        CompareNumber("Voltage", query.VoltageValue, candidate.VoltageValue, 14, 42, true, ref score, ref possible, matched, conflicts, "V", 0.01m);
        CompareNumber("Cores", query.Cores, candidate.Cores, 19, 55, true, ref score, ref possible, matched, conflicts, "C");
        CompareNumber("Cable section", query.CrossSectionMm2, candidate.CrossSectionMm2, 21, 58, true, ref score, ref possible, matched, conflicts, "mm²");

        // The Dice-style overlap (0 to 1) earns up to 18 of the possible points. For example, 0.8
        // adds 14.4.
        var tokenSimilarity = TokenSimilarity(query.SearchTokens, candidate.SearchTokens);
        possible += 18;
        score += tokenSimilarity * 18;
        if (tokenSimilarity >= 0.75m) matched.Add($"Technical terminology {tokenSimilarity:P0}");

        if (query.NormalizedDescriptionEn.Length > 0 && query.NormalizedDescriptionEn == candidate.NormalizedDescriptionEn)
        {
            score += 8; possible += 8; matched.Add("Normalized description");
        }
        else possible += 8;

        // Penalties can push score below zero, which the clamp turns into 0. Example: Family
        // matches (+26) and Material conflicts (−70), with 26+22+18+8 = 74 possible and no token
        // overlap, gives −44/74, which clamps to 0.
        var confidence = possible <= 0 ? 0 : Math.Clamp(decimal.Round(score / possible * 100, 1), 0, 100);
        // Any conflict caps confidence at 44, below the 50 needed for anything but Rejected.
        if (conflicts.Count > 0) confidence = Math.Min(confidence, 44);
        // Exact also requires at least two of these six identity fields to be filled on the query,
        // so a 92%+ score built on one attribute stays Likely.
        var identityFields = new[] { query.Family, query.Material, query.NormalizedSize, query.Dimensions, query.Rating, query.CapacityUnit }.Count(value => value.Length > 0);
        var level = conflicts.Count > 0 || confidence < 50 ? CostMatchConfidence.Rejected
            : confidence >= 92 && identityFields >= 2 ? CostMatchConfidence.Exact : confidence >= 75 ? CostMatchConfidence.Likely : CostMatchConfidence.Possible;
        // A PIPE query with no material cannot be Exact. It is demoted to Possible, not Likely.
        if (query.Material.Length == 0 && query.Family == "PIPE" && level == CostMatchConfidence.Exact) level = CostMatchConfidence.Possible;
        var rank = level is CostMatchConfidence.Exact or CostMatchConfidence.Likely ? "Best Match" : level == CostMatchConfidence.Possible ? "Alternative Match" : "Low Confidence";
        // With conflicts, only the first 6 matched labels are listed so that the conflicts stay
        // visible. Otherwise up to 8 are shown.
        var explanation = conflicts.Count > 0
            ? $"Matched: {string.Join(", ", matched.Take(6))}. Conflicts: {string.Join(", ", conflicts)}."
            : matched.Count > 0 ? "Matched: " + string.Join(", ", matched.Take(8)) + "." : "No reliable engineering attributes matched.";
        return new MepTechnicalMatch(confidence, level, matched, conflicts, explanation, rank);
    }

    /// <summary>
    /// An empty query value is skipped entirely and adds nothing to possible. An empty candidate
    /// value still adds the reward to possible, so missing data lowers confidence without raising a
    /// conflict. Text is compared ordinally, ignoring case.
    /// </summary>
    private static void Compare(string label, string query, string candidate, decimal reward, decimal penalty, bool hard, ref decimal score, ref decimal possible, ICollection<string> matched, ICollection<string> conflicts)
    {
        if (query.Length == 0) return;
        possible += reward;
        if (candidate.Length == 0) return;
        if (string.Equals(query, candidate, StringComparison.OrdinalIgnoreCase)) { score += reward; matched.Add($"{label}: {query}"); }
        else if (hard) { score -= penalty; conflicts.Add($"{label} {query} ≠ {candidate}"); }
    }

    private static void CompareNumber<T>(string label, T? query, T? candidate, decimal reward, decimal penalty, bool hard, ref decimal score,
        ref decimal possible, ICollection<string> matched, ICollection<string> conflicts, string suffix, decimal tolerance = 0m) where T : struct, IConvertible
    {
        if (query is null) return;
        possible += reward;
        if (candidate is null) return;
        var left = Convert.ToDecimal(query, CultureInfo.InvariantCulture);
        var right = Convert.ToDecimal(candidate, CultureInfo.InvariantCulture);
        // Tolerance is relative to the query value, with a floor of 1. With tolerance 0.03, a
        // query of 1000 matches candidates from 970 to 1030, and a query of 0.5 allows an absolute
        // difference of 0.03.
        var same = tolerance == 0 ? left == right : Math.Abs(left - right) <= Math.Max(Math.Abs(left), 1) * tolerance;
        // Trim drops the trailing space when the suffix is empty. Values are shown with at most
        // three decimals.
        if (same) { score += reward; matched.Add($"{label}: {left:0.###} {suffix}".Trim()); }
        else if (hard) { score -= penalty; conflicts.Add($"{label} {left:0.###} ≠ {right:0.###} {suffix}".Trim()); }
    }

    private static decimal TokenSimilarity(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (left.Count == 0 || right.Count == 0) return 0;
        var a = left.ToHashSet(StringComparer.Ordinal);
        var b = right.ToHashSet(StringComparer.Ordinal);
        // The result is 2·|A∩B| / (|A|+|B|) over distinct tokens. For example, {pipe, steel, pn16}
        // against {pipe, steel} gives 4/5 = 0.8. Duplicate tokens are removed first, so they do
        // not inflate the score.
        return 2m * a.Intersect(b).Count() / (a.Count + b.Count);
    }

    /// <summary>
    /// Returns the first non-empty argument, or an empty string when every argument is empty.
    /// </summary>
    private static string First(params string[] values) => values.FirstOrDefault(value => value.Length > 0) ?? string.Empty;
}
