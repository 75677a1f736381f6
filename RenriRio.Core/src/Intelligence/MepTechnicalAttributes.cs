using System.Collections.Generic;
using System.Linq;

namespace RenriRio.Core.Intelligence;

/// <summary>
/// Every field defaults to "" so that an empty string means "not set"; Populated drops only those.
/// A null field makes Populated throw, because the filter reads Length. EngineeringParameters
/// entries skip that filter, so an empty value there is still returned. Their "Engineering." prefix
/// keeps them from clashing with the field names, which have no dot, so ToDictionary does not throw
/// on a duplicate key. Populated builds a new dictionary on every read.
/// </summary>
public sealed record MepTechnicalAttributes(
    string Material = "",
    string Size = "",
    string Diameter = "",
    string Pn = "",
    string Sdr = "",
    string Schedule = "",
    string PressureClass = "",
    string Capacity = "",
    string Flow = "",
    string Head = "",
    string Cfm = "",
    string Tr = "",
    string Kw = "",
    string Hp = "",
    string Voltage = "",
    string Phase = "",
    string Frequency = "",
    string Amperage = "",
    string BreakerRating = "",
    string CableCores = "",
    string CableSize = "",
    string CableInsulation = "",
    string CableArmour = "",
    string IpRating = "",
    string FireRating = "",
    string Unit = "",
    string SupplyScope = "",
    string InstallationScope = "",
    string WorkStage = "")
{
    /// <summary>
    /// Open-ended bag for engineering context that does not have a dedicated
    /// strongly-typed property above. Material Grade, Valve Class, Drive Type,
    /// Duty, Conductor Type, Mounting Type, Fire Compartment, Maintenance
    /// Access, etc. all belong here.
    /// </summary>
    public IReadOnlyDictionary<string, string> EngineeringParameters { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Returns every populated property exactly once - the strongly-typed
    /// fields AND every <see cref="EngineeringParameters"/> entry prefixed
    /// with "Engineering." so prompt builders can quote them verbatim.
    /// </summary>
    public IReadOnlyDictionary<string, string> Populated =>
        new Dictionary<string, string>
        {
            ["Material"] = Material,
            ["Size"] = Size,
            ["Diameter"] = Diameter,
            ["Pn"] = Pn,
            ["Sdr"] = Sdr,
            ["Schedule"] = Schedule,
            ["PressureClass"] = PressureClass,
            ["Capacity"] = Capacity,
            ["Flow"] = Flow,
            ["Head"] = Head,
            ["Cfm"] = Cfm,
            ["Tr"] = Tr,
            ["Kw"] = Kw,
            ["Hp"] = Hp,
            ["Voltage"] = Voltage,
            ["Phase"] = Phase,
            ["Frequency"] = Frequency,
            ["Amperage"] = Amperage,
            ["BreakerRating"] = BreakerRating,
            ["CableCores"] = CableCores,
            ["CableSize"] = CableSize,
            ["CableInsulation"] = CableInsulation,
            ["CableArmour"] = CableArmour,
            ["IpRating"] = IpRating,
            ["FireRating"] = FireRating,
            ["Unit"] = Unit,
            ["SupplyScope"] = SupplyScope,
            ["InstallationScope"] = InstallationScope,
            ["WorkStage"] = WorkStage,
        }
            .Where(pair => pair.Value.Length > 0)
            .Concat(EngineeringParameters.Select(p => new KeyValuePair<string, string>("Engineering." + p.Key, p.Value)))
            .ToDictionary(p => p.Key, p => p.Value);
}
