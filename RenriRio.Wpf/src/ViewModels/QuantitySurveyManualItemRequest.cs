using System.Collections.Generic;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// Describes a survey line entered by hand for a quantity package.
/// </summary>
public sealed record QuantitySurveyManualItemRequest(
    string PackageId,
    MepDiscipline Discipline,
    string Code,
    string Description,
    string Unit,
    decimal Quantity,
    IReadOnlyList<string> Hierarchy);
