namespace RenriRio.Core.Domain;

/// <summary>
/// Upper-case names for capture statuses; CAPTURED_ITEM is the default.
/// </summary>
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
    ANNOTATION,
    BLOCK_START,
    CANDIDATE,
    Classified,
    EXCLUDED,
    EXPLAINED_CONTINUATION,
    GRAND_TOTAL,
    HEADER,
    OUT_OF_SCOPE_SOURCE,
    ROUTED,
    SYSTEM_HEADING,
    UnsafeMissing
}
