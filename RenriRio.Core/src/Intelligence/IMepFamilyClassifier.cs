/*
 * Declares single and batch classification, with the batch returning a read-only list, plus
 * validation of a primary object against a hierarchy.
 */
namespace RenriRio.Core.Intelligence;

public interface IMepFamilyClassifier
{
    MepFamilyClassificationResult Classify(MepFamilyClassificationInput input);

    IReadOnlyList<MepFamilyClassificationResult> Classify(IEnumerable<MepFamilyClassificationInput> inputs);

    MepFamilyValidationResult Validate(string primaryObject, MepFamilyHierarchy hierarchy);
}
