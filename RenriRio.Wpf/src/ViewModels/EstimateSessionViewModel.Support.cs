using RenriRio.Core.Domain;
using RenriRio.Core.Abstractions;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Services;
using WorkStageEnum = RenriRio.Core.Domain.WorkStage;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// Read-only display record for a single imported file shown in the estimate session view.
/// </summary>
public sealed record ImportedFileRow(
    string FileName,
    string RelativePath,
    string Discipline,
    string Sheets,
    string Result,
    int Items,
    string Destination,
    int MechanicalItems,
    int ElectricalItems,
    int NeedsReview,
    string PricingMethod,
    string WorkStages,
    string Coverage,
    string SheetDetails)
{
    /// <summary>
    /// SessionKey defaults to RelativePath, so two rows for the same path share a key; an init
    /// override lets a caller give a distinct key without changing the displayed path.
    /// </summary>
    public string SessionKey { get; init; } = RelativePath;
}

/// <summary>
/// A null Query stands for the unfiltered choice.
/// </summary>
public sealed record BreakdownFilterOption(string DisplayName, string? Query);

/// <summary>
/// A null Value means no work-stage filter; it differs from WorkStage.Unclassified.
/// </summary>
public sealed record WorkStageFilterOption(string DisplayName, WorkStage? Value);

/// <summary>
/// WorkStage falls back to Unknown when the caller omits it.
/// </summary>
public sealed record ManualBreakdownItemRequest(
    MepDiscipline Discipline,
    string Package,
    string System,
    string GeneralDescription,
    string Description,
    string Specification,
    string Location,
    string BuildingType,
    decimal Quantity,
    string Unit,
    decimal MaterialRate,
    decimal LabourRate,
    decimal PlantEquipmentRate,
    WorkStageEnum WorkStage = WorkStageEnum.Unclassified);
