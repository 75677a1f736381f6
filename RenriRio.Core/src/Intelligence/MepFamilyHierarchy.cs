using RenriRio.Core.Domain;

namespace RenriRio.Core.Intelligence;

/// <summary>
/// A resolved position in the five-level family tree:
/// Discipline → System → Family → Subfamily → Product Type.
/// </summary>
public sealed record MepFamilyHierarchy(
    GeneralMepDiscipline Discipline,
    string System,
    string Family,
    string Subfamily,
    string ProductType);
