/*
 * Holds the immutable data for breakdown edits and for navigation requests raised by the shell
 * view model. A BreakdownEditTransaction names a discipline, an edit kind and the affected indexed
 * items. It has one optional slot for each kind of change, and any slot not supplied stays null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf.ViewModels;

/// <summary>
/// Each cell edit keeps the property's previous and new value together with the item's final amount
/// before and after.
/// </summary>
internal sealed record BreakdownCellValueEdit(
    Guid ItemId,
    string PropertyName,
    decimal PreviousValue,
    decimal NewValue,
    decimal PreviousFinalAmount,
    decimal NewFinalAmount);

internal sealed record PricingCombinationChange(
    IReadOnlyList<PricingCombination> Groups,
    bool InitiallyCombined);

internal sealed record BreakdownEditTransaction(
    MepDiscipline Discipline,
    BreakdownEditKind Kind,
    IReadOnlyList<IndexedBreakdownItem> Items,
    IReadOnlyList<BreakdownCellValueEdit>? ValueEdits = null,
    EngineeringOverrideChange? EngineeringChange = null,
    EngineeringAnalysisChange? AnalysisChange = null,
    IReadOnlyList<TenderItemChange>? TenderChanges = null,
    CostRateApplication? CostApplication = null,
    QsAnalysisEditChange? QsAnalysis = null,
    PricingCombinationChange? PricingCombination = null,
    DisciplineTransferTransaction? DisciplineTransfer = null,
    BreakdownOrderChange? PresentationOrder = null,
    DisciplineTransferSelection? TransferSelection = null,
    ManualItemTransaction? ManualManagement = null);

/// <summary>
/// ImportWorkspace is false unless the caller passes true, and Discipline may be null.
/// </summary>
public sealed class NavigationRequestedEventArgs(MepDiscipline? discipline, bool importWorkspace = false)
    : EventArgs
{
    public MepDiscipline? Discipline { get; } = discipline;

    public bool ImportWorkspace { get; } = importWorkspace;
}

/// <summary>
/// Records the mechanical and electrical item ids both before and after a transfer between
/// disciplines.
/// </summary>
internal sealed record DisciplineTransferSelection(
    Guid[] MechanicalBefore,
    Guid[] ElectricalBefore,
    Guid[] MechanicalAfter,
    Guid[] ElectricalAfter);
