namespace RenriRio.Core.Intelligence;

/// <summary>Carrier DTO for MEP canonicalization input.</summary>
public sealed record MepCanonicalizationInput(
    string OriginalProjectRoot,
    string RelativePath,
    string Building,
    MepSourceFormat SourceFormat,
    bool IsStructuredSource,
    UniversalBoqItem SourceItem,
    MepPricedObjectResult PricedObject,
    MepFamilyClassificationResult Family,
    GeneralMepDiscipline ConfirmedScopeDiscipline = GeneralMepDiscipline.Uncertain,
    bool IsConfirmedMepScope = false,
    string ScopeEvidence = "",
    string GeneralDescription = "",
    string PricingSpecification = "");
