/*
 * Domain types for bill-of-quantities estimation: a link from a BOQ item to a breakdown rate,
 * section ranges, hierarchy assignments and breakdown presentation state. BoqRateLink reads rate
 * values live from its owning BoqItem and derives a repeatable item id from the source occurrence.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RenriRio.Core;

namespace RenriRio.Core.Domain;

public sealed class BoqRateLink
{
    private readonly BoqItem owner;
    private readonly SourceOccurrence source;
    public BoqRateLink(BoqItem owner, SourceOccurrence source)
    {
        this.owner = owner;
        this.source = source;
    }
    public Guid BoqItemId => SourceBoqId(source);
    public Guid BreakdownRateId => owner.BreakdownRateId;
    public SourceOccurrence Source => source;
    public decimal FinalUnitRate => owner.FinalUnitRate;
    /// <summary>
    /// Approval is not stored separately; it is true whenever the owner reports an entered rate.
    /// </summary>
    public bool EngineerApproved => owner.HasEnteredRate;

    private static Guid SourceBoqId(SourceOccurrence occurrence)
    {
        // An explicit source id wins; otherwise the id is hashed, so the same source gives the
        // same Guid on every run.
        if (occurrence.SourceBoqItemId != Guid.Empty) return occurrence.SourceBoqItemId;
        // Without an identity string, a source at file "a.xlsx", sheet "M", row 5 hashes
        // "a.xlsx|M|5".
        var identity = occurrence.SourceIdentity.Length > 0 ? occurrence.SourceIdentity
            : $"{occurrence.SourceFile}|{occurrence.SourceSheet}|{occurrence.SourceRow}";
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity));
        // A Guid takes exactly 16 bytes, so only the first half of the 32-byte SHA-256 digest is
        // used.
        return new Guid(bytes[..16]);
    }
}

public sealed record BoqSectionRange(string Sheet, int StartRow, int EndRow, MepDiscipline Discipline, bool IsAuthoritative, string Heading, bool IsStructuralHeading = false);

public sealed record BreakdownHierarchyAssignment(string Fingerprint, MepDiscipline Discipline, string Package, string System, string Family, string Variant, int PackageOrder, int SystemOrder, int FamilyOrder, int VariantOrder, string Status);

public sealed record BreakdownPresentationState(List<BreakdownVisualFamily> Families)
{
    /// <summary>
    /// Each read builds a new instance with its own list, so changes to one Empty never reach
    /// another.
    /// </summary>
    public static BreakdownPresentationState Empty => new([]);
}
public sealed record BreakdownVisualFamily(string Id, MepDiscipline Discipline, string PackageId, string PackageTitle, string Title, string Description, string System, List<BreakdownVisualContext> Contexts, string? TransferOriginId = null);
