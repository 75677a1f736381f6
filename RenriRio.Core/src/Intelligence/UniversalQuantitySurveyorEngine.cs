/*
 * Enumerates six BOQ column concepts and eleven row rejection kinds; Blank (0) is the default
 * rejection kind.
 */
namespace RenriRio.Core.Intelligence;

public enum BoqColumnConcept
{
    ItemCode,
    Description,
    Unit,
    Quantity,
    Rate,
    Amount
}

public enum BoqRowRejectionKind
{
    Blank,
    Note,
    Heading,
    Total,
    RepeatedHeader,
    NotMeasurable,
    OutsideTable,
    TenderExcluded,
    TenderReview,
    CompletedStatus,
    ExcludedStatus
}
