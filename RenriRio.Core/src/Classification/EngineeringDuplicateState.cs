/*
 * Enumerates eight duplicate states with no explicit values, so ExactCanonicalMatch (0) is the
 * default.
 */
namespace RenriRio.Core.Classification;

public enum EngineeringDuplicateState
{
    ExactCanonicalMatch,
    LikelySameItem,
    PossibleDuplicate,
    DifferentVariant,
    DifferentCommercialScope,
    DifferentWorkStage,
    DifferentSpecification,
    EngineerReviewRequired
}
