using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// The discipline an item was given, with the taxonomy entry, the rule and local-model scores, the
/// decision tier and the evidence text. EmbeddedScopes and RelatedEquipment come from the subject
/// analysis; contextual scoring leaves them empty.
/// </summary>
public sealed record DisciplineClassificationResult(
    MepDiscipline Discipline,
    string Subdiscipline,
    string Family,
    double Confidence,
    double RuleScore,
    double LocalAiScore,
    DisciplineClassificationDecision Decision,
    string Reason,
    string NormalizedDescription,
    string ClassifierVersion,
    IReadOnlyList<EmbeddedEngineeringScope>? EmbeddedScopes = null,
    string RelatedEquipment = "")
{
    /// <summary>Only an accepted decision for a known discipline may be committed without review.</summary>
    public bool CanAutoCommit =>
        Discipline != MepDiscipline.Unknown
        && Decision is not (DisciplineClassificationDecision.NeedsReview or DisciplineClassificationDecision.SecondaryValidation);
}
