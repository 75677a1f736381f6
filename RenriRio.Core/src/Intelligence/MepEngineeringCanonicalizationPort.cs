/*
 * Declares immutable records that carry one extracted MEP line item through interpretation, then
 * group the interpreted items with a canonicalization report.
 */
using System.Collections.Generic;
using System.Runtime;
using System.Security.Cryptography;

namespace RenriRio.Core.Intelligence;

/// <summary>
/// Optional members default to empty strings, null, Uncertain or false, so a caller need only
/// supply the project root, relative path, building, format, structured flag and item.
/// </summary>
public sealed record MepExtractedItemInput(string OriginalProjectRoot, string RelativePath, string Building, MepSourceFormat SourceFormat,
bool IsStructuredSource, UniversalBoqItem Item, string WorkStage = "", GeneralMepDiscipline? EngineerApprovedDiscipline = null, GeneralMepDiscipline ConfirmedScopeDiscipline = GeneralMepDiscipline.Uncertain,
bool IsConfirmedMepScope = false, string ScopeEvidence = "", string GeneralDescription = "", string SourceDivision = "", RenriRio.Core.UseCases.ImportSemanticEvidence? SemanticEvidence = null,
string SemanticSection = "", string PricingSpecification = "");

/// <summary>
/// Keeps the original input beside its validated, priced, classified and canonical forms.
/// </summary>
public sealed record MepInterpretedSourceItem(MepExtractedItemInput Source, UniversalBoqItem ValidatedItem, MepPricedObjectResult PricedObject, MepFamilyClassificationResult Family, MepCanonicalizationInput CanonicalInput, string SourceFingerprint);

public sealed record MepExtractedProcessingResult(IReadOnlyList<MepInterpretedSourceItem> SourceItems, MepCanonicalizationReport Canonicalization);
