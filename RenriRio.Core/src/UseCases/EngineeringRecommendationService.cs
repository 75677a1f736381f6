/*
 * Turns a rule engine evaluation of an engineering context into a recommendation record. It grades
 * confidence from the evidence strength and quality, merges the issues, missing evidence and
 * assumptions, decides whether engineer review is needed, and shortens long explanations. It also
 * stamps the record with a SHA-256 fingerprint of its inputs. Fingerprint is public and static, so
 * callers can recompute the same value from a context and rule id and compare it with a stored
 * recommendation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed class EngineeringRecommendationService
{
    private readonly EngineeringRuleEngine _engine;
    /// <summary>
    /// With no engine supplied, a new engine is built over the rule catalog.
    /// </summary>
    public EngineeringRecommendationService(EngineeringRuleEngine? engine = null) =>
        _engine = engine ?? new EngineeringRuleEngine(EngineeringRuleCatalog.Create());

    public EngineeringRecommendation Evaluate(EngineeringRuleContext context, string? preferredRuleId = null)
    {
        var evaluation = _engine.Evaluate(context, preferredRuleId);
        var evidence = evaluation.Evidence;
        var calculation = evaluation.Calculation;
        var inputs = evidence?.Inputs ?? Array.Empty<EngineeringInput>();
        // Example: strength 4, quality 0.9, all inputs engineer-validated and a rule id without
        // "average" gives VeryHigh. Strength 3 with quality 0.7 gives High. Strength 1, quality
        // below 0.6 or no calculation gives Low.
        var confidence = calculation is not null && evidence is not null && evidence.EvidenceStrength >= 2 && evidence.Quality >= 0.6
            ? evidence.EvidenceStrength == 4 && evidence.Quality >= 0.85
                && inputs.All(input => input.Evidence.EngineerValidated)
                && !(evaluation.SelectedRuleId ?? "").Contains("average", StringComparison.Ordinal)
                ? EngineeringConfidenceLevel.VeryHigh : EngineeringConfidenceLevel.High
            : EngineeringConfidenceLevel.Low;
        // Engine issues come before evidence gaps, and Distinct keeps only the first copy of any
        // repeated text.
        var missing = evaluation.Issues.Concat(evidence?.Missing ?? Array.Empty<string>()).Distinct().ToArray();
        // Empty assumption strings from inputs are dropped, so only real assumptions reach the
        // record.
        var assumptions = (calculation?.Assumptions ?? Array.Empty<string>())
            .Concat(inputs.Select(input => input.Assumption).Where(value => value.Length > 0)).Distinct().ToArray();
        // Review is required at Low confidence; High and VeryHigh results are not flagged for
        // review on confidence alone.
        return new EngineeringRecommendation
        {
            RecommendedQuantity = calculation?.Quantity, RecommendedUnit = calculation?.Unit ?? "",
            RuleId = evaluation.SelectedRuleId ?? "", RuleName = evaluation.SelectedRuleName ?? "",
            CalculationBasis = context.PricingBasis.Basis, CalculationDriver = evaluation.Driver,
            Inputs = inputs, Formula = calculation?.Formula ?? "",
            EvidenceSources = inputs.Select(input => input.Evidence).Distinct().ToArray(),
            Assumptions = assumptions, ConfidenceLevel = confidence,
            RequiresEngineerReview = confidence == EngineeringConfidenceLevel.Low || calculation is null || missing.Length > 0,
            EngineeringComment = calculation is null
                ? "No defensible analysis quantity is available. Confirm the required project inputs before applying a quantity."
                : Concise(calculation.Explanation),
            MissingEvidence = missing, AlternativeBases = evaluation.Candidates,
            InputFingerprint = Fingerprint(context, preferredRuleId), EngineVersion = "1.0-project-evidence",
        };
    }

    /// <summary>
    /// Inputs are sorted by key and geometry features by EntityId, both ordinally, so the hash does
    /// not depend on collection order. The embedded engine version string means that changing it
    /// changes every fingerprint. The result is an uppercase hex string.
    /// </summary>
    public static string Fingerprint(EngineeringRuleContext context, string? preferredRuleId = null)
    {
        var payload = JsonSerializer.Serialize(new
        {
            EngineVersion = "1.0-project-evidence",
            Key = context.Item.CanonicalKey, context.Item.Description, context.Item.Specification,
            context.Item.Discipline, context.Item.WorkStage, context.Item.Unit, context.Item.Quantity,
            context.Item.Engineering, context.PricingBasis, context.ProjectType, PreferredRule = preferredRuleId,
            Inputs = context.Inputs.OrderBy(input => input.Key, StringComparer.Ordinal),
            Geometry = context.Geometry.Features.Select(feature => new
            {
                feature.EntityId, feature.Role, feature.MeasuredLengthMetres, feature.AreaSquareMetres, feature.Evidence
            }).OrderBy(feature => feature.EntityId, StringComparer.Ordinal)
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Text of up to 420 characters is returned as it is. Longer text is cut at the last space at
    /// or before index 415, trailing commas, semicolons and full stops are trimmed, and an ellipsis
    /// is added. If there is no space, only the first character remains.
    /// </summary>
    private static string Concise(string text) =>
        text.Length <= 420 ? text : text[..Math.Max(1, text.LastIndexOf(' ', 415))].TrimEnd(',', ';', '.') + "…";
}
