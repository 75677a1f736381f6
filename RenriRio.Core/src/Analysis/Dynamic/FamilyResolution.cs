namespace RenriRio.Core.Analysis.Dynamic;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;

public sealed record FamilyResolution(
    FamilyResolutionState State,
    string? SuggestedFamily,
    IReadOnlyList<FamilyCandidate> Candidates,
    IReadOnlyList<string> Conflicts,
    string Explanation)
{
    /// <summary>
    /// Only an automatically resolved family (the catalog reports it as Confident) or an engineer's
    /// confirmation allows approval; any other state, including one added later, blocks it.
    /// </summary>
    public bool CanApprove => State is FamilyResolutionState.Confident or FamilyResolutionState.AutoResolved or FamilyResolutionState.EngineerConfirmed;

    public static string SourceFingerprint(BoqItem item)
    {
        // Fingerprint must change whenever resolver-relevant inputs change,
        // otherwise engineer approval becomes stale or falsely invalidated.
        var source = new
        {
            Description = item.Description,
            GeneralDescription = item.GeneralDescription,
            Specification = item.Specification,
            Group = item.Group,
            Section = item.Section,
            System = item.System,
            Material = item.Material,
            SizeOrCapacity = item.SizeOrCapacity,
            PressureOrRating = item.PressureOrRating,
            Unit = item.Unit,
            Discipline = item.Discipline,
            WorkStage = item.WorkStage
        };

        // Serialization follows the anonymous type's declared order, so reordering or renaming
        // these properties changes every fingerprint and stales existing approvals.
        var json = JsonSerializer.Serialize(source);
        // The output is 64 uppercase hex characters, since SHA-256 gives 32 bytes and each byte
        // becomes two hex digits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }
}
