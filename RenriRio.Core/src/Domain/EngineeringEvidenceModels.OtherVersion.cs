// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From EngineeringEvidenceModels.cs:
// another version of EngineeringDocumentKind (EngineeringSet, CoordinationModel, RoomData, ...).
// EngineeringCostCatalog.cs declares the one the program uses (Unknown, Boq, Layout, ...).
namespace RenriRio.Core.Domain;

public enum EngineeringDocumentKind
{
    EngineeringSet,
    Schedule,
    Commissioning,
    CoordinationModel,
    Specification,
    RoomData,
    EquipmentData,
    Export,
    Image,
    Other,
}
