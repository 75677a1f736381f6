// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From SupplementaryEngineeringCosts.cs:
// another version of EngineeringCostKind and EngineeringCostParticipation (ThirdPartyContractor, OwnerRisk, ...;
// AdjustBaseDirect, AdditionalDirect, ...). EngineeringCostCatalog.cs declares the ones the program stores and reads.
namespace RenriRio.Core.Domain;

/// <summary>
/// Factual cost character of an engineering cost line.
/// </summary>
public enum EngineeringCostKind
{
    Material,
    Labour,
    ThirdPartyContractor,
    Overhead,
    Contingency,
    OwnerRisk,
    OwnerSupplied,
    LongLeadStorage,
    Startup
}

/// <summary>
/// How an engineering cost contributes to pricing; this is not an accounting ledger ID.
/// </summary>
public enum EngineeringCostParticipation
{
    AdjustBaseDirect,
    AdditionalDirect,
    ReplaceBaseDirect,
    AggregateDirect,
    Exclusion,
    ParityAllowance
}
