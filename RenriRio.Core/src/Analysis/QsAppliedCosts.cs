using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>
/// Derived-cost output frozen on a BoqItem when an analysis is applied.
/// </summary>
public sealed record QsAppliedCosts(
    Guid InstanceId,
    decimal? TestingCost,
    bool OwnsWastage,
    List<Guid>? SupersededComponents = null)
{
    /// <summary>
    /// Transportation bucket cost when an analysis owns it. Null if the
    /// template has no Transportation component.
    /// </summary>
    public decimal? TransportationCost { get; init; }

    /// <summary>
    /// True for Supply-Only rates (UnitRateScopeRevision above zero with a
    /// SupplyOnly build-up scope).
    /// </summary>
    public bool ExcludeInstallationFactors { get; init; }

    /// <summary>
    /// True when the template names an electrical profile and has an
    /// Equipment component.
    /// </summary>
    public bool OwnsPlantEquipment { get; init; }
}
