/*
 * Declares the data shapes of a mechanical cost pack: a versioned pack holding cost profiles,
 * contexts, project environments and string-keyed dictionaries, with no behaviour of its own.
 */
namespace RenriRio.Core.Analysis.Dynamic;

public sealed record MechanicalCostProfile(
    string Id,
    string[] Components,
    string Method,
    string[] RequiredInputs,
    string[] References,
    string Status);

public sealed record MechanicalContext(
    string Id,
    string[] Components,
    string Basis);

public sealed record MechanicalProjectEnvironment(
    string Id,
    BilingualText Name,
    string[] Examples,
    string RequiredInputs,
    string Status);

/// <summary>
/// Record equality compares these arrays and dictionaries by reference, so two packs with equal
/// contents are unequal unless they share the same instances.
/// </summary>
public sealed record MechanicalCostPack(
    string Version,
    MechanicalCostProfile[] Profiles,
    Dictionary<string, string> Bindings,
    Dictionary<string, string[]> Methods,
    MechanicalContext[] Contexts,
    Dictionary<string, string> References,
    MechanicalProjectEnvironment[] Environments);
