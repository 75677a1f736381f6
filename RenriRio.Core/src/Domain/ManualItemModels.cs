using System;
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>
/// Specification defaults to empty and Material, Labour and Plant default to zero, so a draft needs
/// only description, unit and quantity.
/// </summary>
public sealed record ManualBoqItemDraft(string Description, string Unit, decimal Quantity, string Specification = "", decimal Material = 0m, decimal Labour = 0m, decimal Plant = 0m);

public sealed record ManualItemBatch(
    MepDiscipline Discipline,
    ManualItemPlacement Placement,
    IReadOnlyList<ManualBoqItemDraft> NewItems,
    IReadOnlyList<ManualBoqDestination> Destinations,
    IReadOnlyList<string> ExistingSourceKeys,
    string Engineer);

/// <summary>
/// InputScale defaults to 1 when not supplied.
/// </summary>
public sealed record ManualNumericInput(
    string Expression,
    decimal ModelValue,
    string ExcelFormula,
    decimal InputScale = 1m)
{
    /// <summary>
    /// No initializer is given, so CellBindings stays null unless set with an init assignment.
    /// </summary>
    public Dictionary<string, BreakdownCellBinding> CellBindings { get; init; }
}

public sealed record BreakdownCellBinding(Guid ItemId, string Property);
