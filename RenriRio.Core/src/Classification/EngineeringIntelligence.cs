/*
 * Result records for discipline prediction, duplicate assessment and per-location quantity totals,
 * passed between the classification code and its callers.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// Probabilities sum to one; with no term hits both are 0.5 with zero confidence.
/// </summary>
public sealed record LocalMepPrediction(
    MepDiscipline Discipline,
    double MechanicalProbability,
    double ElectricalProbability,
    double Confidence,
    string ModelVersion);

public sealed record EngineeringDuplicateAssessment(
    EngineeringDuplicateState State,
    bool MayMergeAutomatically,
    string Reason);

public sealed record EngineeringLocationQuantity(
    string Building,
    string Zone,
    string Floor,
    string Area,
    string Package,
    string Location,
    string Unit,
    decimal Quantity,
    IReadOnlyList<SourceOccurrence> Sources);
