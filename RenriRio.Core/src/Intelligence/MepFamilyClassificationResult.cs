/*
 * Records for classifying a priced MEP item into families: a validation outcome, an input pairing
 * a source BOQ item with its priced object, and a result holding hierarchy, confidence, validation
 * issues and source location.
 */
namespace RenriRio.Core.Intelligence;

public sealed record MepFamilyValidationResult(
    bool IsValid,
    IReadOnlyList<string> Issues);

public sealed record MepFamilyClassificationInput(
    UniversalBoqItem SourceItem,
    MepPricedObjectResult PricedObject);

public sealed record MepFamilyClassificationResult(
    MepFamilyHierarchy Hierarchy,
    string Material,
    MepFamilyConfidence FamilyConfidence,
    string FamilyReason,
    bool IsValid,
    IReadOnlyList<string> ValidationIssues,
    string PrimaryObject,
    string Workbook,
    string Sheet,
    int SourceRow,
    string SourcePath)
{
    /// <summary>
    /// These forward to Hierarchy on every read and are not stored, so a `with` copy that swaps
    /// Hierarchy changes all five.
    /// </summary>
    public GeneralMepDiscipline Discipline => Hierarchy.Discipline;
    public string System => Hierarchy.System;
    public string Family => Hierarchy.Family;
    public string Subfamily => Hierarchy.Subfamily;
    public string ProductType => Hierarchy.ProductType;
}
