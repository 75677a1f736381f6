/*
 * Declaration order sets the values, so CAPTURED_ITEM is the default (0), and the mixed-case
 * Classified (21) and UnsafeMissing (22) close the list.
 */
namespace RenriRio.Core.Domain;

public enum SourceCaptureStatus
{
    CAPTURED_ITEM,
    ITEM_CONTINUATION,
    GENERAL_DESCRIPTION,
    SECTION_HEADER,
    SUBHEADER,
    NOTE,
    SUBTOTAL,
    TOTAL,
    NON_ITEM,
    AMBIGUOUS_CANDIDATE,
    ACCEPTED_ITEM,
    EXPLAINED_CONTINUATION,
    CANDIDATE,
    ROUTED,
    OUT_OF_SCOPE_SOURCE,
    ANNOTATION,
    GRAND_TOTAL,
    HEADER,
    BLOCK_START,
    SYSTEM_HEADING,
    EXCLUDED,
    Classified,
    UnsafeMissing
}
