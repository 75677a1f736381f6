/*
 * Records holding the outcome of classifying a scanned package file: a discipline, a decision,
 * per-category scores, accepted sheet names and evidence items. A scanned candidate pairs that
 * result with its file, its own id and its scan id. The visual theme is derived from evidence
 * codes first and falls back to the discipline.
 */
namespace RenriRio.Core.Domain;

public sealed record ClassificationEvidence(
    string Code,
    string Message,
    int Weight = 0);

public sealed record BoqClassificationResult(
    MepDiscipline Discipline,
    CandidateDecision Decision,
    int MechanicalScore,
    int ElectricalScore,
    int OtherScore,
    int BoqScore,
    IReadOnlyList<string> AcceptedSheets,
    IReadOnlyList<ClassificationEvidence> Evidence)
{
    public bool IsAccepted => Decision == CandidateDecision.Accepted;

    public DisciplineTheme VisualTheme
    {
        get
        {
            // Theme evidence is checked in fixed order (HVAC, plumbing, electrical, mixed), and
            // the first code found wins even over the discipline. For example, Electrical
            // discipline with plumbing evidence yields Plumbing.
            if (Evidence.Any(item => item.Code == "VISUAL_THEME_HVAC"))
            {
                return DisciplineTheme.HvacMechanical;
            }

            if (Evidence.Any(item => item.Code == "VISUAL_THEME_PLUMBING"))
            {
                return DisciplineTheme.Plumbing;
            }

            if (Evidence.Any(item => item.Code == "VISUAL_THEME_ELECTRICAL"))
            {
                return DisciplineTheme.Electrical;
            }

            if (Evidence.Any(item => item.Code == "VISUAL_THEME_MIXED_MEP"))
            {
                return DisciplineTheme.MixedMep;
            }

            // No discipline maps to Plumbing, so that theme comes only from evidence. Any
            // discipline not listed gives Neutral.
            return Discipline switch
            {
                MepDiscipline.Mechanical => DisciplineTheme.HvacMechanical,
                MepDiscipline.Electrical => DisciplineTheme.Electrical,
                MepDiscipline.Mixed => DisciplineTheme.MixedMep,
                _ => DisciplineTheme.Neutral
            };
        }
    }
}

public sealed record ScannedBoqCandidate(
    Guid Id,
    Guid ScanId,
    PackageFileCandidate File,
    BoqClassificationResult Classification,
    DateTimeOffset ScannedAtUtc);
